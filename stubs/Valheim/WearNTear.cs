// Stand-in for Valheim's WearNTear (a MonoBehaviour): a building piece's support, snow and wear. Every
// loaded piece is listed (GetAllInstances, m_myIndex) for WearNTearUpdater, which gives each its cover pass
// once a cycle and its wear pass within the cycle.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
    }

    /// <summary>Seconds of open sky until a snow-taking piece is fully covered.</summary>
    private const float SnowFillSeconds = 600f;
    /// <summary>Health that a wet wooden piece loses in a wear pass.</summary>
    private const float RainDamage = 0.5f;

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public MaterialType m_materialType;
    public float m_health = 100f;
    /// <summary>The piece's looks as it wears (shown one at a time), and its snow (it takes snow when it has one).</summary>
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    /// <summary>New pieces start with some damage (a world setting).</summary>
    public static bool m_randomInitialDamage;
    public float m_snowBuildup;
    /// <summary>How worn the piece looks (0 new, 1 about to break), for its Ashlands material.</summary>
    public float m_ashlandsWear;

    private ZNetView m_nview;
    private float m_support;
    private bool m_wet;
    private int m_myIndex = -1;

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_support = GetMaxSupport();
        m_myIndex = s_allInstances.Count;
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_connectedHeightMap != null)
        {
            m_connectedHeightMap.m_clearConnectedWearNTearCache -= ClearCachedSupport;
        }
        if (m_myIndex < 0 || m_myIndex >= s_allInstances.Count || s_allInstances[m_myIndex] != this) return;
        WearNTear last = s_allInstances[s_allInstances.Count - 1];
        s_allInstances[m_myIndex] = last;
        last.m_myIndex = m_myIndex;
        s_allInstances.RemoveAt(s_allInstances.Count - 1);
        m_myIndex = -1;
    }

    public float GetMaxSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 1000f;
            case MaterialType.Iron: return 1500f;
            case MaterialType.HardWood: return 140f;
            default: return 100f;
        }
    }

    /// <summary>The cover pass: snow builds up on a snow-taking piece under the open sky, and rain wets it (there are
    /// no roofs here: every piece stands under the open sky).</summary>
    public void UpdateCover(float dt)
    {
        if (m_snow) m_snowBuildup = Mathf.Min(m_snowBuildup + dt / SnowFillSeconds, 1f);
        m_wet = EnvMan.IsWet();
    }

    /// <summary>The owner's wear pass: the piece's support (a standing piece carries its full support) and snow go to its ZDO.</summary>
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        m_support = GetMaxSupport();
        zdo.Set(ZDOVars.s_support, m_support);
        // in the active area a wooden piece that rain wets wears
        if (!ZNetScene.instance.OutsideActiveArea(transform.position) && m_wet && EnvMan.IsWet() && m_materialType == MaterialType.Wood)
            zdo.Set(ZDOVars.s_health, Mathf.Max(zdo.GetFloat(ZDOVars.s_health, m_health) - RainDamage, 0f));
        // the weather's snow cover is the least that a snow-taking piece shows
        if (m_snow) zdo.Set(ZDOVars.s_snow, Mathf.Max(m_snowBuildup, EnvMan.instance != null ? EnvMan.instance.GetSnowBuildup() : 0f));
    }

    public void UpdateAshlandsMaterialValues(float time)
    {
        float health = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
        m_ashlandsWear = 1f - Mathf.Clamp01(health / m_health);
    }
}
