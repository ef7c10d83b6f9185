// Stand-in for Valheim's Beehive: makes honey over time: every five seconds its owner adds the honey made since
// the last look, up to the most it holds (the level and the last look's time live in its ZDO).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Beehive : MonoBehaviour
{
    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_product = "product".GetStableHashCode();

    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateBees", 0f, 5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Produce(m_nview.GetZDO(), s_level, s_product, m_secPerUnit, m_maxHoney);
    }

    /// <summary>Adds the units made since the last look (one every secPerUnit seconds of session time) to the
    /// level, up to max; the time left over is kept for the next look.</summary>
    internal static void Produce(ZDO zdo, int levelKey, int timeKey, float secPerUnit, int max)
    {
        float now = (float)ZNet.instance.GetTimeSeconds();
        float since = now - zdo.GetFloat(timeKey, now);
        int level = zdo.GetInt(levelKey);
        int made = Mathf.FloorToInt(since / secPerUnit);
        if (level >= max) made = 0;
        zdo.Set(levelKey, Mathf.Min(max, level + made));
        zdo.Set(timeKey, level + made >= max ? now : now - (since - made * secPerUnit));
    }
}
