// Stand-in for Valheim's ZoneSystem, the Env area's part: how a zone is spawned (SpawnMode), the vegetation and the
// locations a zone may hold, where the locations stand (placed once, from the world's seed, in zones of their biomes),
// the zone size and water level, the ground height under a point, and which zones lie within a round simulation radius.
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public class ZoneVegetation
    {
        public string m_name = "";
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        public int m_quantity = 1;
        public float m_exteriorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public readonly float m_zoneSize = ZoneSize;
    public readonly float m_waterLevel = WorldGenerator.WaterLevel;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public GameObject m_locationProxyPrefab;
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    public bool LocationsGenerated { get; private set; }

    private void Start()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer() && WorldGenerator.instance != null) GenerateLocations();
    }

    /// <summary>Places each location's quantity in zones of its biome, one location a zone, drawn from the world's seed.</summary>
    private void GenerateLocations()
    {
        var random = new System.Random(WorldGenerator.instance.m_world != null ? WorldGenerator.instance.m_world.m_seed : 0);
        int edge = (int)(WorldGenerator.WorldRadius / ZoneSize);
        foreach (ZoneLocation location in m_locations)
        {
            if (!location.m_enable) continue;
            int placed = 0;
            for (int tries = 0; placed < location.m_quantity && tries < location.m_quantity * 1000; tries++)
            {
                var zone = new Vector2s(random.Next(-edge, edge + 1), random.Next(-edge, edge + 1));
                Vector3 at = GetZonePos(zone);
                if (m_locationInstances.ContainsKey(zone) || at.magnitude > WorldGenerator.WorldRadius
                    || (WorldGenerator.instance.GetBiome(at) & location.m_biome) == Heightmap.Biome.None) continue;
                at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
                m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = at };
                placed++;
            }
        }
        LocationsGenerated = true;
    }

    /// <summary>The location whose prefab name has the hash.</summary>
    private ZoneLocation GetLocation(int hash)
    {
        return m_locations.Find(location => location.m_prefabName.GetStableHashCode() == hash);
    }

    /// <summary>The ground height under the point from the heightmap there; false where no ground is built.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        return heightmap != null && heightmap.GetWorldHeight(p, out height);
    }

    /// <summary>Whether a zone lies within the radius (in zones) of the centre zone, the distance measured between their
    /// middles; with the edge, also a zone whose middle lies within half a zone past it.</summary>
    public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool edge)
    {
        float dx = zone.x - center.x, dy = zone.y - center.y, reach = radius + (edge ? 0.5f : 0f);
        return dx * dx + dy * dy <= reach * reach;
    }
}
