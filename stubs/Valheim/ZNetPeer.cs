// Stand-in for Valheim's ZNetPeer: another player's session as the server knows it: its id and the position
// its world is simulated around.
using UnityEngine;

public partial class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;

    public Vector3 GetRefPos() { return m_refPos; }
}
