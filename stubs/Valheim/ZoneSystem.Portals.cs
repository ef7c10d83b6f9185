// Stand-in for Valheim's ZoneSystem, the Portals area's part: zone generation, as DorlaVan's far ends and its server
// call it. A zone is spawned from the zone prefab once its heights are built (SpawnZone); a full or ghost spawn of a
// zone not generated yet places its location, its vegetation and its zone control, and marks it generated; a client
// spawn places nothing (the server sends its objects). PokeLocalZone keeps a zone loaded, spawning it when missing;
// a zone nobody pokes unloads once its time to live has run out outside the active area. CreateGhostZones generates,
// one a call, the zones around a point that are not generated yet (on a server, every loaded zone is; on a client, as
// the server is played in this process too, a zone it loaded by a client spawn waits for the server's): their objects
// keep their ZDOs, the objects themselves and the zone's root go.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem
{
    /// <summary>A loaded zone: its root and the seconds since it was last poked.</summary>
    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    /// <summary>Ground that a location keeps clear of vegetation.</summary>
    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;

        public ClearArea(Vector3 center, float radius)
        {
            m_center = center;
            m_radius = radius;
        }
    }

    /// <summary>Seconds a zone stays loaded outside the active area after its last poke.</summary>
    public float m_zoneTTL = 4f;
    /// <summary>Instances of each vegetation kind tried in a zone.</summary>
    private const int VegetationTries = 8;

    public GameObject m_zoneCtrlPrefab;
    private readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly List<Vector2s> m_tempExpired = new List<Vector2s>();

    public bool IsZoneGenerated(Vector2s zoneID) { return m_generatedZones.Contains(zoneID); }

    public void SetZoneGenerated(Vector2s zoneID) { m_generatedZones.Add(zoneID); }

    /// <summary>Keeps the zone loaded; spawns it (a client spawn on a client) when it is not. False while its heights are not built.</summary>
    public bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out ZoneData data))
        {
            data.m_ttl = 0f;
            return true;
        }
        SpawnMode mode = ZNet.instance != null && !ZNet.instance.IsServer() ? SpawnMode.Client : SpawnMode.Full;
        if (!SpawnZone(zoneID, mode, out GameObject root)) return false;
        m_zones[zoneID] = new ZoneData { m_root = root };
        m_loadedZones.Add(zoneID);
        return true;
    }

    /// <summary>Generates the first zone around the point that is not generated yet; false when there is none.</summary>
    public bool CreateGhostZones(Vector3 refPoint)
    {
        Vector2s center = GetZone(refPoint);
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 1;
        for (int y = -area; y <= area; y++)
            for (int x = -area; x <= area; x++)
            {
                var zone = new Vector2s(center.x + x, center.y + y);
                if (IsZoneGenerated(zone)) continue; // a server's loaded zones are; a client's (a client spawn) wait for it
                SpawnZone(zone, SpawnMode.Ghost, out GameObject _);
                return true;
            }
        return false;
    }

    /// <summary>The zone's root from the zone prefab, and what a full or ghost spawn of an ungenerated zone places on it;
    /// a ghost spawn keeps no root. False (and no root) while the zone's heights are not built.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        root = null;
        Heightmap shape = m_zonePrefab != null ? m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
        Vector3 pos = GetZonePos(zoneID);
        if (shape == null || HeightmapBuilder.instance == null
            || !HeightmapBuilder.instance.IsTerrainReady(pos, shape.m_width, shape.m_scale, shape.IsDistantLod, WorldGenerator.instance))
            return false;
        root = Instantiate(m_zonePrefab, pos, Quaternion.identity);
        root.name = "Zone " + zoneID.x + "," + zoneID.y;
        root.SetActive(true);
        if (mode == SpawnMode.Client || IsZoneGenerated(zoneID)) return true;

        Heightmap hmap = root.GetComponentInChildren<Heightmap>();
        var clearAreas = new List<ClearArea>();
        var spawned = new List<GameObject>();
        PlaceLocations(zoneID, pos, root.transform, hmap, clearAreas, mode, spawned);
        PlaceVegetation(zoneID, pos, root.transform, hmap, clearAreas, mode, spawned);
        PlaceZoneCtrl(zoneID, pos, mode, spawned);
        SetZoneGenerated(zoneID);
        if (mode == SpawnMode.Ghost)
        {
            foreach (GameObject go in spawned) Destroy(go);
            Destroy(root);
            root = null;
        }
        return true;
    }

    /// <summary>Every location asset is at hand here: an enabled location can spawn.</summary>
    public bool PokeCanSpawnLocation(ZoneLocation location, bool isFirstSpawn) { return location.m_enable; }

    /// <summary>The zone's location, unless placed: its prefab (when the scene has one of that name), and its ground kept clear.</summary>
    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap,
        List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out LocationInstance instance) || instance.m_placed) return;
        if (!PokeCanSpawnLocation(instance.m_location, true)) return;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(instance.m_location.m_prefabName.GetStableHashCode()) : null;
        if (prefab != null) spawnedObjects.Add(Instantiate(prefab, instance.m_position, Quaternion.identity));
        clearAreas.Add(new ClearArea(instance.m_position, instance.m_location.m_exteriorRadius));
        instance.m_placed = true;
        m_locationInstances[zoneID] = instance;
    }

    /// <summary>Each enabled vegetation kind of the zone's biomes (the scene's prefab of its name) at points drawn from the
    /// world's seed and the zone, on the ground of its biome and outside the clear areas; objects without a view go under the root.</summary>
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap,
        List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        int seed = WorldGenerator.instance != null && WorldGenerator.instance.m_world != null ? WorldGenerator.instance.m_world.m_seed : 0;
        foreach (ZoneVegetation veg in m_vegetation)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(veg.m_name.GetStableHashCode()) : null;
            if (!veg.m_enable || prefab == null || !hmap.HaveBiome(veg.m_biome)) continue;
            var random = new System.Random(seed ^ (zoneID.x * 73856093) ^ (zoneID.y * 19349663) ^ veg.m_name.GetStableHashCode());
            for (int i = 0; i < VegetationTries; i++)
            {
                var p = new Vector3(zoneCenterPos.x + (float)(random.NextDouble() - 0.5) * ZoneSize, 0f,
                    zoneCenterPos.z + (float)(random.NextDouble() - 0.5) * ZoneSize);
                float yaw = (float)random.NextDouble() * 360f;
                if ((hmap.GetBiome(p) & veg.m_biome) == Heightmap.Biome.None || InsideClearArea(clearAreas, p)
                    || !hmap.GetWorldHeight(p, out p.y)) continue;
                GameObject go = Instantiate(prefab, p, Quaternion.Euler(0f, yaw, 0f));
                if (go.GetComponent<ZNetView>() == null) go.transform.SetParent(parent, true);
                spawnedObjects.Add(go);
            }
        }
    }

    /// <summary>The zone's control object (its spawner) at the zone's centre.</summary>
    public void PlaceZoneCtrl(Vector2s zoneID, Vector3 zoneCenterPos, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (m_zoneCtrlPrefab != null) spawnedObjects.Add(Instantiate(m_zoneCtrlPrefab, zoneCenterPos, Quaternion.identity));
    }

    private static bool InsideClearArea(List<ClearArea> areas, Vector3 point)
    {
        foreach (ClearArea area in areas)
            if (Utils.DistanceXZ(point, area.m_center) < area.m_radius) return true;
        return false;
    }

    // The poked zones age; one past its time to live outside the active area unloads, the others stay loaded.
    private void UpdateTTL(float dt)
    {
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        int total = ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance;
        m_tempExpired.Clear();
        foreach (KeyValuePair<Vector2s, ZoneData> zone in m_zones)
        {
            zone.Value.m_ttl += dt;
            bool inArea = System.Math.Abs(zone.Key.x - center.x) <= total && System.Math.Abs(zone.Key.y - center.y) <= total;
            if (zone.Value.m_ttl > m_zoneTTL && !inArea) m_tempExpired.Add(zone.Key);
            else m_loadedZones.Add(zone.Key);
        }
        foreach (Vector2s zone in m_tempExpired)
        {
            Destroy(m_zones[zone].m_root);
            m_zones.Remove(zone);
        }
    }
}
