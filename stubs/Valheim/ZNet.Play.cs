// Stand-in for Valheim's ZNet, the Play area's part: a connected peer by its id, the session's routed calls (made
// at start), and the event that a world save begins.
using System;

public partial class ZNet
{
    /// <summary>Raised when a world save starts.</summary>
    public static event Action WorldSaveStarted;

    private void Start()
    {
        new ZRoutedRpc();
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }
}
