// Stand-in for Valheim's ZNetScene, the Play area's part: whether a point lies in the active area around a
// zone (the zones within the synced near distance), around the reference position, and prefabs by name.
using UnityEngine;

public partial class ZNetScene
{
    public static bool InActiveArea(Vector3 point, Vector2s zone)
    {
        int near = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance
            : SimulationDistance.OriginalDistance.NearSimulationDistance;
        Vector2s at = ZoneSystem.GetZone(point);
        return System.Math.Abs(at.x - zone.x) <= near && System.Math.Abs(at.y - zone.y) <= near;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) { return InActiveArea(point, ZoneSystem.GetZone(refPoint)); }

    public static bool OutsideActiveArea(Vector3 point, Vector2s zone) { return !InActiveArea(point, zone); }

    /// <summary>Outside the active area around the reference position.</summary>
    public bool OutsideActiveArea(Vector3 point) { return OutsideActiveArea(point, ZoneSystem.GetZone(ZNet.instance.GetReferencePosition())); }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public bool HasPrefab(int hash) { return m_namedPrefabs.ContainsKey(hash); }
}
