// Stand-in for Valheim's EggGrow: an egg that hatches when kept warm: while a heat area holds it (or it needs
// none) its growing time runs (its start lives in the ZDO); cold, it starts over. Hatched, a tamed creature
// takes its place.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EggGrow : MonoBehaviour
{
    private static readonly int s_growStart = "GrowStart".GetStableHashCode();

    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_requireNearbyFire = true;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("GrowUpdate", Random.Range(2.5f, 3f), 2.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null) return;
        ZDO zdo = m_nview.GetZDO();
        bool warm = !m_requireNearbyFire || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 0.5f) != null;
        float now = (float)ZNet.instance.GetTimeSeconds();
        float start = zdo.GetFloat(s_growStart, -1f);
        if (!warm)
        {
            zdo.Set(s_growStart, -1f);
            return;
        }
        if (start < 0f) zdo.Set(s_growStart, now);
        else if (now - start >= m_growTime) Growup.GrowInto(m_nview, m_grownPrefab, true);
    }
}
