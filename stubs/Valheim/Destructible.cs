// Stand-in for Valheim's Destructible: an object that can be destroyed; one with a time to live destroys itself
// once that has run out (its owner does).
using UnityEngine;

public partial class Destructible : MonoBehaviour
{
    public float m_ttl;

    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
    }

    private void Update()
    {
        if (m_ttl > 0f && Time.time - m_spawnTime > m_ttl && m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            ZNetScene.instance.Destroy(gameObject);
    }
}
