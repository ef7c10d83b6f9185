// Stand-in for Valheim's ZNet, the part that the engine's modules read: the connected peers.
using System.Collections.Generic;

public partial class ZNet
{
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }
}
