// Stand-in for Valheim's ZoneSystem, the least that issue 5's modules read: zones of 64 m and the sector
// index of the network's sector tables (sectors -256 .. 255 on each axis).
using UnityEngine;

public partial class ZoneSystem
{
    public const float c_ZoneSize = 64f;

    public struct SectorIndex
    {
        public int Sector;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize),
            Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public static SectorIndex SectorToIndex(int x, int y)
    {
        return new SectorIndex { Sector = (y + 256) * 512 + (x + 256) };
    }
}
