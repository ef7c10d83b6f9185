// Stand-in for Valheim's Fermenter: holds one batch (its name and the time it went in live in the ZDO);
// every two seconds its owner looks whether the batch has fermented for its whole duration.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Ready }

    private static readonly int s_content = "Content".GetStableHashCode();
    private static readonly int s_startTime = "StartTime".GetStableHashCode();

    public float m_fermentationDuration = 2400f;

    private ZNetView m_nview;
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("SlowUpdate", 0f, 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetString(s_content) == "") m_status = Status.Empty;
        else m_status = (float)ZNet.instance.GetTimeSeconds() - zdo.GetFloat(s_startTime) >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }
}
