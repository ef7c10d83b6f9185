// Stand-in for Valheim's TeleportWorld: a portal. Its tag is kept in its ZDO; twice a second the client that
// owns it pairs it with the one other portal of the same tag (the portals ZDOMan lists), connecting the two
// ZDOs to each other, and drops a connection whose partner is gone or now has another tag.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TeleportWorld : MonoBehaviour
{
    /// <summary>The portal's model (its mesh).</summary>
    public MeshRenderer m_model;
    /// <summary>Whether anything may be carried through, whatever the items say.</summary>
    public bool m_allowAllItems;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdatePortal", 0.5f, 0.5f);
    }

    private void UpdatePortal()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZDOMan.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        string tag = zdo.GetString(ZDOVars.s_tag);
        ZDO partner = ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (partner != null && partner.GetString(ZDOVars.s_tag) == tag) return;
        if (partner != null && partner.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == zdo.m_uid)
            partner.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        ZDO other = FindFree(zdo, tag);
        if (other == null) return;
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
        other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
    }

    // another portal of the tag that is connected to none (or to this one)
    private static ZDO FindFree(ZDO zdo, string tag)
    {
        foreach (System.Collections.Generic.List<ZDO> portals in ZDOMan.instance.GetPortals().Values)
            foreach (ZDO other in portals)
            {
                if (other == zdo || !other.IsValid() || other.GetString(ZDOVars.s_tag) != tag) continue;
                ZDOID connected = other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (connected == ZDOID.None || connected == zdo.m_uid || ZDOMan.instance.GetZDO(connected) == null) return other;
            }
        return null;
    }
}
