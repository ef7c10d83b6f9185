// Stand-in for Valheim's Fireplace: a fire burning the fuel kept in its ZDO (one unit every m_secPerFuel
// seconds, looked at every 2 s), and checking every 4 s whether a roof covers it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_secPerFuel = 30f;

    private const int c_roofMask = 1;

    private ZNetView m_nview;
    private bool m_roofed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f) m_nview.GetZDO().Set("fuel", m_startFuel);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
        InvokeRepeating("CheckEnv", 4f, 4f);
    }

    private void UpdateFireplace()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        // Time.time is used here; Valheim measures burnt fuel by the world's network time.
        float now = Time.time;
        float elapsed = now - zdo.GetFloat("lastTime", now);
        zdo.Set("lastTime", now);
        zdo.Set("fuel", Mathf.Max(0f, zdo.GetFloat("fuel") - elapsed / m_secPerFuel));
    }

    private void CheckEnv()
    {
        m_roofed = Physics.RaycastAll(transform.position + Vector3.up, Vector3.up, 10f, c_roofMask).Length > 0;
    }
}
