// Stand-in for Valheim's ZNet, the Terrain area's part until the Network area's home file has these: the
// reference position (where the player is: zones, navmesh and the map's fog go by it) and whether this is a
// dedicated server.
using UnityEngine;

public partial class ZNet
{
    private Vector3 m_referencePosition;

    public void SetReferencePosition(Vector3 position) { m_referencePosition = position; }

    public bool IsDedicated() { return false; }
}
