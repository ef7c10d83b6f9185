// Stand-in for Valheim's ZSyncAnimation, the Play area's part: animation values by the hash of their name,
// set by the owner into the object's ZDO, which every peer shares.
using UnityEngine;

public partial class ZSyncAnimation
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public static int GetHash(string name) { return name.GetStableHashCode(); }

    public void SetBool(int hash, bool value)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(hash, value);
    }
}
