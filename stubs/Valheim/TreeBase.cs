// Stand-in for Valheim's TreeBase: a standing tree; its health is kept in its ZDO, and a tree with none left is
// felled (the object goes).
using UnityEngine;

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 30f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}
