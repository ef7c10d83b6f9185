// Stand-in for Valheim's Plant: a crop planted at a time kept in its ZDO; on SlowUpdater's visits its owner
// grows it into its grown prefab once its grow time has passed. The plant takes a visit only within 10 s of
// the one before.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Plant : SlowUpdate
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    private ZNetView m_nview;
    private float m_updateTime;

    public override void Awake()
    {
        base.Awake();
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && m_nview.GetZDO().GetFloat("plantTime", -1f) < 0f) m_nview.GetZDO().Set("plantTime", Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SUpdate(float time, Vector2s referenceZone)
    {
        if (!m_nview.IsValid()) return;
        if (m_updateTime > 0f && time - m_updateTime > 10f) return;
        m_updateTime = time;
        if (m_nview.IsOwner() && time - m_nview.GetZDO().GetFloat("plantTime", time) >= m_growTime) Grow();
    }

    private void Grow()
    {
        if (m_grownPrefab != null)
        {
            GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
            grown.name = m_grownPrefab.name;
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
