// Stand-in for Valheim's ZoneSystem (a MonoBehaviour): the 64 m zone grid, the sector index over it, the
// zones loaded around the reference position (a zone that left the area unloads once nothing stands in
// it), and the world's global keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    /// <summary>The sector grid: GridWidth x GridWidth zones centred on zone 0,0.</summary>
    public const int GridWidth = 512;
    /// <summary>Save chunks are ChunkZones x ChunkZones zones.</summary>
    public const int ChunkZones = 4;

    public static ZoneSystem instance { get; private set; }

    /// <summary>A zone's place in the sector grid: y * GridWidth + x, both counted from the grid's corner.</summary>
    public readonly struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly uint Sector;

        public SectorIndex(uint sector) { Sector = sector; }

        public static bool operator ==(SectorIndex a, SectorIndex b) { return a.Sector == b.Sector; }
        public static bool operator !=(SectorIndex a, SectorIndex b) { return a.Sector != b.Sector; }
        public bool Equals(SectorIndex other) { return Sector == other.Sector; }
        public override bool Equals(object obj) { return obj is SectorIndex other && Equals(other); }
        public override int GetHashCode() { return (int)Sector; }
    }

    /// <summary>A save chunk: a square of ChunkZones x ChunkZones zones.</summary>
    public readonly struct ChunkIndex : IEquatable<ChunkIndex>
    {
        public readonly int x;
        public readonly int y;

        public ChunkIndex(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(ChunkIndex other) { return x == other.x && y == other.y; }
        public override bool Equals(object obj) { return obj is ChunkIndex other && Equals(other); }
        public override int GetHashCode() { return (x << 16) ^ (y & 0xFFFF); }
        public override string ToString() { return x + "_" + y; }
    }

    private readonly Dictionary<Vector2s, List<ZDO>> m_loadingObjectsInZones = new Dictionary<Vector2s, List<ZDO>>();
    private readonly HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();
    private readonly List<Vector2s> m_tempUnload = new List<Vector2s>();
    private readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s zone) { return new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize); }

    public static SectorIndex GetSectorIndex(Vector3 point) { return SectorToIndex(GetZone(point)); }

    public static SectorIndex SectorToIndex(int x, int y) { return SectorToIndex(new Vector2s(x, y)); }

    public static SectorIndex SectorToIndex(Vector2s zone)
    {
        int x = Mathf.Clamp(zone.x + GridWidth / 2, 0, GridWidth - 1), y = Mathf.Clamp(zone.y + GridWidth / 2, 0, GridWidth - 1);
        return new SectorIndex((uint)(y * GridWidth + x));
    }

    public static Vector2s IndexToSector(uint sector)
    {
        return new Vector2s((int)(sector % GridWidth) - GridWidth / 2, (int)(sector / GridWidth) - GridWidth / 2);
    }

    public static ChunkIndex GetChunkIndex(Vector2s zone)
    {
        return new ChunkIndex(Mathf.FloorToInt(zone.x / (float)ChunkZones), Mathf.FloorToInt(zone.y / (float)ChunkZones));
    }

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsZoneLoaded(Vector2s zone) { return m_loadedZones.Contains(zone); }

    /// <summary>An object can be made once its zone is loaded.</summary>
    public bool IsZoneReadyForType(Vector2s zone, ZDO.ObjectType type) { return IsZoneLoaded(zone); }

    /// <summary>Every zone of the active area around the reference position is loaded.</summary>
    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        int near = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        for (int y = -near; y <= near; y++)
            for (int x = -near; x <= near; x++)
                if (!IsZoneLoaded(new Vector2s(center.x + x, center.y + y))) return false;
        return true;
    }

    /// <summary>Whether the key is set, and its value as a number (0 when it has none).</summary>
    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!m_globalKeysValues.TryGetValue(key.ToString().ToLower(), out string text)) return false;
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return true;
    }

    // Loads the zones within the simulated area; a loaded zone outside it unloads once nothing stands in it.
    private void Update()
    {
        if (ZNet.instance == null || ZNetScene.instance == null) return;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        int total = ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance;
        for (int y = -total; y <= total; y++)
            for (int x = -total; x <= total; x++)
                m_loadedZones.Add(new Vector2s(center.x + x, center.y + y));
        m_tempUnload.Clear();
        foreach (Vector2s zone in m_loadedZones)
            if (Math.Abs(zone.x - center.x) > total || Math.Abs(zone.y - center.y) > total) m_tempUnload.Add(zone);
        foreach (Vector2s zone in m_tempUnload)
            if (!ZNetScene.instance.HaveInstanceInSector(zone)) m_loadedZones.Remove(zone);
        UpdateTTL(Time.deltaTime);
    }
}
