// Stand-in for Valheim's ZNetScene, the Env area's part: whether a zone lies in the active area around a reference
// zone: within the near simulation distance, in a square (the classic setting) or a round area.
using UnityEngine;

public partial class ZNetScene
{
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        SimulationDistance sim = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : SimulationDistance.OriginalDistance;
        int near = sim.NearSimulationDistance;
        int d = Mathf.Max(Mathf.Abs(zone.x - refCenterZone.x), Mathf.Abs(zone.y - refCenterZone.y));
        if (d > near) return false;
        return sim.IsClassic || d == 0 || ZoneSystem.instance == null || ZoneSystem.instance.ZonesWithinRadius(refCenterZone, zone, near, false);
    }

    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone) { return InActiveArea(ZoneSystem.GetZone(point), refCenterZone); }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) { return InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint)); }
}
