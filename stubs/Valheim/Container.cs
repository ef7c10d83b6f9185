// Stand-in for Valheim's Container: a chest (or a cart's hold) with its inventory. It shows its open model
// while in use (the in-use flag lives in the ZDO), its closed one otherwise; one that destroys itself when
// empty goes once it is closed empty. With a root override (a cart's hold), the flag lives in the root's ZDO.
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
    public bool m_autoDestroyEmpty;
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_rootObjectOverride;

    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(name, m_width, m_height);
        UpdateUseVisual();
    }

    public Inventory GetInventory() { return m_inventory; }

    public bool IsInUse() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1; }

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        UpdateUseVisual();
        if (!inUse && m_autoDestroyEmpty && m_inventory.GetAllItems().Count == 0 && m_nview.IsOwner())
            ZNetScene.instance.Destroy(gameObject);
    }

    private void UpdateUseVisual()
    {
        bool open = IsInUse();
        if (m_open != null) m_open.SetActive(open);
        if (m_closed != null) m_closed.SetActive(!open);
    }
}
