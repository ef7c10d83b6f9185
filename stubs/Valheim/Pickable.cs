// Stand-in for Valheim's Pickable: something to pick (a berry bush, a mushroom). Whether it is picked, and
// when, lives in its ZDO; picked, it hides its model; every minute or so its owner makes it
// grow back once its respawn time has passed (never when that is zero).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Pickable : MonoBehaviour
{
    private static readonly int s_pickedTime = "picked_time".GetStableHashCode();

    public GameObject m_hideWhenPicked;
    public bool m_defaultPicked;
    public float m_respawnTimeMinutes;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateRespawn", 60f, 60f);
    }

    private void Start()
    {
        UpdatePicked();
    }

    public bool IsPicked() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked); }

    private void SetPicked(bool picked)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked) m_nview.GetZDO().Set(s_pickedTime, (float)ZNet.instance.GetTimeSeconds());
        UpdatePicked();
    }

    private void UpdatePicked()
    {
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!IsPicked());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRespawn()
    {
        if (m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !IsPicked()) return;
        float since = (float)ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat(s_pickedTime);
        if (since > m_respawnTimeMinutes * 60f) SetPicked(false);
    }
}
