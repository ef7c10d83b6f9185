// The world's terrain: the world generator and the heightmap builder; zones with their heightmaps around the
// player, loaded as the game's zone system loads them (a zone is made once its heights are built); terrain
// modifiers around the player and around a point far away; the map's fog; the navmesh around both places; and a
// character at each place whose lava check runs each frame. The zones around the far point are DorlaVan's: a far
// area loads them behind a portal pair (World/Far.cs), and its far cores tell the navmesh cap which tiles to cap.
//   --seed N       the world's seed (default 4242)
//   --far X,Z      the far point (default 1200,-9300, in the Ashlands)
// The player walks as the Network area moves him (--walk, --speed); here he is kept on the ground.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DorlaVan.Engine;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        // Zones kept loaded around the player and around the far point.
        public const int NearZones = 2;
        public const int FarZones = 1;
        // Navmesh asked for this far around each place, as the creatures there would.
        private const float NavmeshReach = 64f;
        private const int ModifiersAtEachPlace = 4;
        private const float LoadingSeconds = 30f;

        private static readonly Dictionary<Vector2s, GameObject> s_zones = new Dictionary<Vector2s, GameObject>();
        private static GameObject s_zonePrefab;
        private static Heightmap s_prefabHeightmap;

        public static Vector3 FarPoint { get; private set; }
        /// <summary>The local player.</summary>
        public static Player Walker { get; private set; }
        /// <summary>A creature standing at the far point.</summary>
        public static Character FarCreature { get; private set; }
        public static List<TerrainModifier> Modifiers { get; } = new List<TerrainModifier>();

        static partial void BuildTerrain(Options options)
        {
            FarPoint = options.Vector("--far", new Vector3(1200f, 0f, -9300f));

            ZNet.World.m_seed = options.Int("--seed", 4242);
            WorldGenerator.Initialize(ZNet.World);
            new HeightmapBuilder();
            ZoneSystem zones = ZoneSystem.instance;
            if (Object.FindObjectOfType<MonoUpdaters>() == null) new GameObject("_MonoUpdaters").AddComponent<MonoUpdaters>();
            if (Minimap.instance == null) new GameObject("_Minimap").AddComponent<Minimap>();
            new GameObject("_Pathfinding").AddComponent<Pathfinding>();

            // The zone prefab: a root with the zone's heightmap and its terrain edits, kept inactive as an asset.
            s_zonePrefab = new GameObject("_ZonePrefab");
            s_zonePrefab.SetActive(false);
            var terrain = new GameObject("Terrain");
            terrain.transform.SetParent(s_zonePrefab.transform, false);
            s_prefabHeightmap = terrain.AddComponent<Heightmap>();
            terrain.AddComponent<TerrainComp>();
            zones.m_zonePrefab = s_zonePrefab;

            Walker = Player.m_localPlayer;
            Walker.transform.position = OnGround(Walker.transform.position);
            FarCreature = new GameObject("Far creature").AddComponent<Character>();
            FarCreature.transform.position = OnGround(FarPoint);

            ShowFeatures(true, "FarNavmeshCap", "HeightmapPark");

            var random = new System.Random(options.Int("--seed", 4242));
            foreach (Vector3 place in new[] { Walker.transform.position, FarPoint })
                for (int i = 0; i < ModifiersAtEachPlace; i++)
                    PlaceModifier(place + new Vector3(random.Next(-80, 80), 0f, random.Next(-80, 80)));

            // The loading screen: the zones around the player, once their heights are built.
            Pathfinding.instance.PokeArea(FarPoint, NavmeshReach);
            float until = Time.realtimeSinceStartup + LoadingSeconds;
            while (LoadZones() > 0 && Time.realtimeSinceStartup < until) System.Threading.Thread.Sleep(2);
        }

        static partial void FrameTerrain(int frame)
        {
            float dt = Time.deltaTime;
            Walker.transform.position = OnGround(Walker.transform.position);
            LoadZones();
            Pathfinding.instance.PokeArea(FarPoint, NavmeshReach);
            Pathfinding.instance.PokeArea(Walker.transform.position, NavmeshReach);
            // What each character's fixed update does.
            Walker.UpdateLava(dt);
            FarCreature.UpdateLava(dt);
            // Now and then the player levels the ground where he stands.
            if (frame % 120 == 60) PlaceModifier(Walker.transform.position);
        }

        static partial void ReportTerrain(List<string> lines)
        {
            Vector2s me = ZoneSystem.GetZone(Walker.transform.position), far = ZoneSystem.GetZone(FarPoint);
            int near = s_zones.Keys.Count(z => Near(z, me, NearZones));
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "terrain: {0} zones with heightmaps, {1} around the player at ({2:0}, {3:0}) in {4}, {5} around the far point at ({6:0}, {7:0}) in {8}; {9} terrain modifiers",
                s_zones.Count, near, Walker.transform.position.x, Walker.transform.position.z,
                WorldGenerator.instance.GetBiome(Walker.transform.position),
                Heightmap.GetAllHeightmaps().Count(h => !h.IsDistantLod && Near(ZoneSystem.GetZone(h.transform.position), far, FarZones)),
                FarPoint.x, FarPoint.z, WorldGenerator.instance.GetBiome(FarPoint), TerrainModifier.GetAllInstances().Count));
            lines.Add("heightmap index: " + HeightmapIndexModule.Describe());
            lines.Add("heightmap idle: " + HeightmapIdleModule.Describe());
            lines.Add(HeightmapBuilderModule.Report());
            lines.Add(TerrainModifierIndexModule.Stats());
            lines.Add("lava check: skipped " + LavaCheckCount("Skipped") + ", cast " + LavaCheckCount("Cast"));
            lines.Add("minimap fog: " + MinimapFogModule.Describe());
            lines.Add(FarNavmeshCapModule.Report());
        }

        /// <summary>LavaCheckModule's counters (the module is internal to the engine).</summary>
        public static long LavaCheckCount(string counter) { return LifeStat<long>("LavaCheckModule", counter); }

        /// <summary>A terrain modifier levelling the ground at the point (its height: the generator's ground there).</summary>
        public static TerrainModifier PlaceModifier(Vector3 at)
        {
            var modifier = new GameObject("Terrain modifier").AddComponent<TerrainModifier>();
            modifier.transform.position = OnGround(at);
            Modifiers.Add(modifier);
            return modifier;
        }

        /// <summary>The heightmap of a loaded zone (the far ones are loaded by DorlaVan's far areas), or null.</summary>
        public static Heightmap ZoneHeightmap(Vector2s zone)
        {
            return s_zones.TryGetValue(zone, out GameObject root) ? root.GetComponentInChildren<Heightmap>(true)
                : Heightmap.GetAllHeightmaps().FirstOrDefault(h => !h.IsDistantLod && ZoneSystem.GetZone(h.transform.position) == zone);
        }

        /// <summary>The builder's key of a zone's heightmap.</summary>
        public static HeightmapBuilderModule.Key ZoneKey(Vector2s zone)
        {
            return new HeightmapBuilderModule.Key(ZoneSystem.GetZonePos(zone), s_prefabHeightmap.m_width, s_prefabHeightmap.m_scale,
                false, WorldGenerator.instance);
        }

        /// <summary>The point on the ground below or above it (the world generator's height there).</summary>
        public static Vector3 OnGround(Vector3 p)
        {
            return new Vector3(p.x, WorldGenerator.instance.GetHeight(p.x, p.z), p.z);
        }

        private static bool Near(Vector2s a, Vector2s b, int zones)
        {
            return Math.Abs(a.x - b.x) <= zones && Math.Abs(a.y - b.y) <= zones;
        }

        // Unloads the zones out of reach and makes the wanted ones around the player whose heights are built, through
        // the game's own request. Returns the zones still missing.
        private static int LoadZones()
        {
            Vector2s me = ZoneSystem.GetZone(Walker.transform.position);
            foreach (Vector2s zone in s_zones.Keys.Where(z => !Near(z, me, NearZones)).ToList())
            {
                Object.Destroy(s_zones[zone]);
                s_zones.Remove(zone);
            }
            int missing = 0;
            for (int x = -NearZones; x <= NearZones; x++)
                for (int y = -NearZones; y <= NearZones; y++)
                {
                    var zone = new Vector2s(me.x + x, me.y + y);
                    if (s_zones.ContainsKey(zone)) continue;
                    HeightmapBuilderModule.Key key = ZoneKey(zone);
                    if (!HeightmapBuilder.instance.IsTerrainReady(key.Center, key.Width, key.Scale, key.DistantLod, key.WorldGen))
                    {
                        missing++;
                        continue;
                    }
                    GameObject root = Object.Instantiate(s_zonePrefab, key.Center, Quaternion.identity);
                    root.name = "Zone " + zone;
                    root.SetActive(true);
                    s_zones.Add(zone, root);
                }
            return missing;
        }
    }
}
