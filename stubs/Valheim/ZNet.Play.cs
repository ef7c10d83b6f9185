// Stand-in for Valheim's ZNet, the Play area's part: a connected peer by its id, the session's time, the
// session's routed calls (made at start), ZDOMan's sending to the peers each frame, and the event that a world
// save begins.
using System;

public partial class ZNet
{
    /// <summary>Raised when a world save starts.</summary>
    public static event Action WorldSaveStarted;

    private void Start()
    {
        new ZRoutedRpc();
    }

    private void LateUpdate()
    {
        m_zdoMan.Update(UnityEngine.Time.deltaTime);
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    /// <summary>Seconds since the session started.</summary>
    public double GetTimeSeconds() { return UnityEngine.Time.timeAsDouble; }
}
