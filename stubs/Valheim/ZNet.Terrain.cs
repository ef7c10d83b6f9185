// Stand-in for Valheim's ZNet, the Terrain area's part until the Network area's home file has these: the instance,
// the reference position (where the player is: zones, navmesh and the map's fog go by it) and whether this is a
// dedicated server.
using UnityEngine;

public partial class ZNet
{
    private static ZNet s_instance;
    public static ZNet instance { get { return s_instance; } }

    private Vector3 m_referencePosition;

    private void Awake()
    {
        s_instance = this;
    }

    public void SetReferencePosition(Vector3 position) { m_referencePosition = position; }

    public Vector3 GetReferencePosition() { return m_referencePosition; }

    public bool IsDedicated() { return false; }
}
