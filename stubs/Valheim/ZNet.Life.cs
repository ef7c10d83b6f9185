// Stand-in for Valheim's ZNet, the least that issue 5's modules read: the instance, the reference position
// (the local player's), the synced simulation distance and the connected peers.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet
{
    public static ZNet instance { get; private set; }

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public int m_nearSimulationDistance = 2;

    private void Awake()
    {
        instance = this;
    }

    public Vector3 GetReferencePosition()
    {
        return m_referencePosition;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        return new SimulationDistance(m_nearSimulationDistance, 0, true);
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }
}
