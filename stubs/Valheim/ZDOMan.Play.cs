// Stand-in for Valheim's ZDOMan, the Play area's part: the owners of the objects around a player are settled:
// what he owns outside his active area he lets go, what nobody simulates there he takes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s center = ZoneSystem.GetZone(refPosition);
        SimulationDistance sync = ZNet.instance.GetSyncedSimulationDistance();
        m_tempNearObjects.Clear();
        FindSectorObjects(center, new SimulationDistance(sync.NearSimulationDistance, 0, sync.IsClassic), m_tempNearObjects, null);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            Vector3 pos = zdo.GetPosition();
            if (zdo.GetOwner() == uid)
            {
                if (!ZNetScene.InActiveArea(pos, center)) zdo.SetOwner(0L);
            }
            else if ((!zdo.HasOwner() || !IsInPeerActiveArea(pos, zdo.GetOwner())) && ZNetScene.InActiveArea(pos, center))
            {
                zdo.SetOwner(uid);
            }
        }
    }

    /// <summary>Whether the point lies in the active area of the peer (or this session) with that id.</summary>
    private bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (uid == m_sessionID) return ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(point, peer.GetRefPos());
    }

    /// <summary>Asks for a ZDO this peer lacks. Every ZDO of the stand-in's session lives in this process, so a
    /// ZDO that is not here exists nowhere and there is no one to ask.</summary>
    public void RequestZDO(ZDOID id) { }
}
