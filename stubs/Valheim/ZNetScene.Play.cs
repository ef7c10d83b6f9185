// Stand-in for Valheim's ZNetScene, the Play area's part: whether a point lies outside the active area, and
// prefabs by name.
using UnityEngine;

public partial class ZNetScene
{
    public static bool OutsideActiveArea(Vector3 point, Vector2s zone) { return !InActiveArea(point, zone); }

    /// <summary>Outside the active area around the reference position.</summary>
    public bool OutsideActiveArea(Vector3 point) { return OutsideActiveArea(point, ZoneSystem.GetZone(ZNet.instance.GetReferencePosition())); }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    public bool HasPrefab(int hash) { return m_namedPrefabs.ContainsKey(hash); }
}
