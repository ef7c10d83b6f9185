// Stand-in for Valheim's Growup: a young creature that grows up: once its grow time has passed since it was
// born (the time lives in its ZDO), its owner puts the grown creature in its place, tamed if it was.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Growup : MonoBehaviour
{
    private static readonly int s_spawnTime = "spawntime".GetStableHashCode();

    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(s_spawnTime, -1f) < 0f)
            m_nview.GetZDO().Set(s_spawnTime, (float)ZNet.instance.GetTimeSeconds());
        InvokeRepeating("GrowUpdate", Random.Range(10f, 15f), 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null) return;
        if ((float)ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat(s_spawnTime) < m_growTime) return;
        GrowInto(m_nview, m_grownPrefab, m_nview.GetZDO().GetBool(ZDOVars.s_tamed));
    }

    /// <summary>The grown creature in the place of the young one (or the egg), which goes.</summary>
    internal static void GrowInto(ZNetView young, GameObject grownPrefab, bool tamed)
    {
        GameObject grown = Instantiate(grownPrefab, young.transform.position, young.transform.rotation);
        ZNetView view = grown.GetComponent<ZNetView>();
        if (tamed && view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_tamed, true);
        ZNetScene.instance.Destroy(young.gameObject);
    }
}
