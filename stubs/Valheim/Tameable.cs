// Stand-in for Valheim's Tameable: a creature that is tamed by being fed. While it is fed (it ate within its
// fed duration) and not alerted, every few seconds its owner counts its taming time down; at none left it is
// tamed (the time left, the last meal and the tamed flag live in its ZDO).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour
{
    private const float TamingInterval = 3f;
    private static readonly int s_timeLeft = "TameTimeLeft".GetStableHashCode();
    private static readonly int s_lastFeeding = "TameLastFeeding".GetStableHashCode();

    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;

    private ZNetView m_nview;
    private BaseAI m_ai;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_ai = GetComponent<BaseAI>();
        InvokeRepeating("TamingUpdate", TamingInterval, TamingInterval);
    }

    /// <summary>It ate.</summary>
    public void OnConsumedItem()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_lastFeeding, (float)ZNet.instance.GetTimeSeconds());
    }

    public bool IsHungry()
    {
        ZDO zdo = m_nview.GetZDO();
        return (float)ZNet.instance.GetTimeSeconds() - zdo.GetFloat(s_lastFeeding, float.NegativeInfinity) > m_fedDuration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool(ZDOVars.s_tamed) || IsHungry() || m_ai != null && m_ai.IsAlerted()) return;
        float left = zdo.GetFloat(s_timeLeft, m_tamingTime) - TamingInterval;
        zdo.Set(s_timeLeft, Mathf.Max(0f, left));
        if (left <= 0f) zdo.Set(ZDOVars.s_tamed, true);
    }
}
