// Stand-in for Valheim's SapCollector: fills with sap over time, as the beehive makes honey: every five seconds
// its owner adds the sap gathered since the last look, up to the most it holds.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SapCollector : MonoBehaviour
{
    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_lastTime = "lastTime".GetStableHashCode();

    public float m_secPerUnit = 10f;
    public int m_maxLevel = 4;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateTick", 0f, 5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTick()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Beehive.Produce(m_nview.GetZDO(), s_level, s_lastTime, m_secPerUnit, m_maxLevel);
    }
}
