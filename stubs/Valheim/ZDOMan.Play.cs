// Stand-in for Valheim's ZDOMan, the Play area's part: the owners of the objects around a player are settled
// (what he owns outside his active area he lets go, what nobody simulates there he takes), and the server's
// sending to its peers: twenty times a second each peer gets the ZDOs around him that changed since he last
// got them (first those forced, then the near ones, highest type and nearest and longest unsent first, then
// the distant ones), at most a batch a pass. The stand-in's peers live in this process, so a ZDO sent is one
// the peer is taken to have; what a peer got of an object that left his area is forgotten.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    private const int SendBatch = 10;

    /// <summary>What the server has sent one peer.</summary>
    private sealed class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;
            public float m_syncTime;
        }

        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();

        /// <summary>Whether the peer lacks this revision of the ZDO.</summary>
        public bool ShouldSend(ZDO zdo)
        {
            return !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info)
                || zdo.DataRevision > info.m_dataRevision || zdo.OwnerRevision != info.m_ownerRevision;
        }

        public void ZDOSent(ZDO zdo)
        {
            m_zdos[zdo.m_uid] = new PeerZDOInfo { m_dataRevision = zdo.DataRevision, m_ownerRevision = zdo.OwnerRevision, m_syncTime = Time.time };
            m_forceSend.Remove(zdo.m_uid);
        }

        /// <summary>The ZDO moved to another sector: what the peer got of it is forgotten once it is outside his area.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ZDOSectorInvalidated(ZDO zdo)
        {
            if (zdo.GetOwner() == m_peer.m_uid) return;
            if (!ZNetScene.InActiveArea(zdo.GetPosition(), m_peer.GetRefPos())) m_zdos.Remove(zdo.m_uid);
        }
    }

    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly List<ZDO> m_tempToSync = new List<ZDO>();
    private readonly List<ZDO> m_tempSectorObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempDistantObjects = new List<ZDO>();
    private float m_sendTimer;

    /// <summary>Called by ZNet each frame.</summary>
    public void Update(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        m_sendTimer = 0f;
        List<ZNetPeer> connected = ZNet.instance.GetPeers();
        m_peers.RemoveAll(p => !connected.Contains(p.m_peer));
        foreach (ZNetPeer net in connected)
            if (!m_peers.Exists(p => p.m_peer == net)) m_peers.Add(new ZDOPeer { m_peer = net });
        foreach (ZDOPeer peer in m_peers) SendZDOs(peer);
    }

    internal void ZDOSectorInvalidated(ZDO zdo)
    {
        foreach (ZDOPeer peer in m_peers) peer.ZDOSectorInvalidated(zdo);
    }

    private void SendZDOs(ZDOPeer peer)
    {
        m_tempToSync.Clear();
        CreateSyncList(peer, m_tempToSync);
        for (int i = 0; i < m_tempToSync.Count && i < SendBatch; i++) peer.ZDOSent(m_tempToSync[i]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        Vector3 refPos = peer.m_peer.GetRefPos();
        m_tempSectorObjects.Clear();
        m_tempDistantObjects.Clear();
        FindSectorObjects(ZoneSystem.GetZone(refPos), ZNet.instance.GetSyncedSimulationDistance(), m_tempSectorObjects, m_tempDistantObjects);
        foreach (ZDO zdo in m_tempSectorObjects)
            if (peer.ShouldSend(zdo)) toSync.Add(zdo);
        ServerSortSendZDOS(toSync, refPos, peer);
        foreach (ZDO zdo in m_tempDistantObjects)
            if (peer.ShouldSend(zdo)) toSync.Add(zdo);
        AddForceSendZdos(peer, toSync);
    }

    /// <summary>Orders the ZDOs to send: highest type first, then by distance from the peer less 1.5 m for each
    /// second unsent (up to 100 s; never sent counts as 100).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        float now = Time.time;
        foreach (ZDO zdo in objects)
        {
            float unsent = peer.m_zdos.TryGetValue(zdo.m_uid, out ZDOPeer.PeerZDOInfo info) ? Mathf.Clamp(now - info.m_syncTime, 0f, 100f) : 100f;
            zdo.m_tempSortValue = Vector3.Distance(zdo.GetPosition(), refPos) - unsent * 1.5f;
        }
        objects.Sort(ServerSendCompare);
    }

    private static int ServerSendCompare(ZDO x, ZDO y)
    {
        int type = ((int)y.Type).CompareTo((int)x.Type);
        return type != 0 ? type : x.m_tempSortValue.CompareTo(y.m_tempSortValue);
    }

    /// <summary>The ZDOs forced to the peer go at the head of the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddForceSendZdos(ZDOPeer peer, List<ZDO> syncList)
    {
        int at = 0;
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo == null) continue;
            syncList.Remove(zdo);
            syncList.Insert(at++, zdo);
        }
    }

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
