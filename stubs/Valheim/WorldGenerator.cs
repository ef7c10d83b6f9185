// Stand-in for Valheim's WorldGenerator: the world's biomes and ground heights from its seed (Perlin noise, rivers
// laid between land points, Ashlands in the far south and the Deep North in the far north). Safe to call from several
// threads: the one shared state, the river cache, is locked. The members that DorlaVan calls, reads or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WorldGenerator
{
    public struct RiverPoint
    {
        public Vector2 p;
        public float w;

        public RiverPoint(Vector2 p, float w)
        {
            this.p = p;
            this.w = w;
        }
    }

    public const float WorldRadius = 10000f;
    public const float WaterLevel = 30f;
    private const float RiverGridSize = 64f;
    private const int Rivers = 12;
    // Ashlands lie beyond this distance from a centre this far north (the Deep North the same way south).
    private const float CapOffset = 4000f;
    private const float CapDistance = 12000f;

    private static WorldGenerator m_instance;
    public static WorldGenerator instance { get { return m_instance; } }

    public World m_world;
    private readonly float m_offset0, m_offset1, m_offset2, m_offset3;
    private readonly Dictionary<Vector2i, RiverPoint[]> m_riverPoints = new Dictionary<Vector2i, RiverPoint[]>();
    private readonly object m_riverCacheLock = new object();
    private Vector2i m_cachedRiverGrid = new Vector2i(int.MinValue, int.MinValue);
    private RiverPoint[] m_cachedRiverPoints;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
        world.m_biomeData = new AltBiomeWorldData();
        world.m_biomeData.Build(m_instance);
    }

    private WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        m_offset0 = random.Next(-10000, 10000);
        m_offset1 = random.Next(-10000, 10000);
        m_offset2 = random.Next(-10000, 10000);
        m_offset3 = random.Next(-10000, 10000);
        PlaceRivers(random);
    }

    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        float baseHeight = GetBaseHeight(wx, wy);
        if (baseHeight <= 0.02f) return Heightmap.Biome.Ocean;
        float r = Length(wx, wy) + WorldAngle(wx, wy) * 100f;
        if (r > 6000f && Noise(wx, wy, m_offset2, 0.001f) > 0.5f) return Heightmap.Biome.Mistlands;
        if (baseHeight > 0.25f) return Heightmap.Biome.Mountain;
        if (r > 3000f && Noise(wx, wy, m_offset3, 0.001f) > 0.55f) return Heightmap.Biome.Plains;
        if (r > 2000f && baseHeight < 0.05f) return Heightmap.Biome.Swamp;
        if (r > 600f && Noise(wx, wy, m_offset1, 0.002f) > 0.45f) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }

    /// <summary>The map's sector at the point; while the map is not ready a sector computed now when asked for, else Empty.</summary>
    public BiomeSector GetBiomeSector(float wx, float wy, bool computeMissing)
    {
        AltBiomeWorldData map = m_world?.m_biomeData;
        if (map != null && map.IsReady)
            return map.GetSector(AltBiomeWorldData.WorldSpaceToMapSpace(wx), AltBiomeWorldData.WorldSpaceToMapSpace(wy));
        return computeMissing ? new BiomeSector(GetBiome(wx, wy)) : BiomeSector.Empty;
    }

    public static bool IsAshlands(float x, float y)
    {
        return y < 0f && Length(x, y - CapOffset) > CapDistance + WorldAngle(x, y) * 100f;
    }

    public static bool IsDeepnorth(float x, float y)
    {
        return y > 0f && Length(x, y + CapOffset) > CapDistance + WorldAngle(x, y) * 100f;
    }

    // A slow wave around the centre that keeps the biome borders from being circles.
    public static float WorldAngle(float wx, float wy) { return Mathf.Sin(Mathf.Atan2(wx, wy) * 20f); }

    /// <summary>The ground height in metres.</summary>
    public float GetHeight(float wx, float wy) { return GetBiomeHeight(GetBiome(wx, wy), wx, wy); }

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy)
    {
        float h = WaterLevel + (GetBaseHeight(wx, wy) - 0.05f) * 200f;
        switch (biome)
        {
            case Heightmap.Biome.Ocean: return h;
            case Heightmap.Biome.Mountain: h += Noise(wx, wy, m_offset3, 0.01f) * 60f; break;
            case Heightmap.Biome.Swamp: h = Mathf.Lerp(h, WaterLevel - 1f, 0.6f); break;
            case Heightmap.Biome.Plains: h = Mathf.Lerp(h, WaterLevel + 5f, 0.5f); break;
            default: h += Noise(wx, wy, m_offset1, 0.02f) * 8f; break;
        }
        return AddRivers(wx, wy, h);
    }

    // Below 0.02 the sea, 0.05 the shore, rising inland; low land around the centre, the sea past the world's edge.
    public float GetBaseHeight(float wx, float wy)
    {
        float r = Length(wx, wy);
        float h = Noise(wx, wy, m_offset0, 0.0004f) - 0.45f + (Noise(wx, wy, m_offset1, 0.002f) - 0.5f) * 0.2f;
        h = Mathf.Lerp(0.08f + h * 0.2f, h, r / 2000f);
        if (r > WorldRadius - 500f) h *= Mathf.Clamp01((WorldRadius - r) / 500f);
        return h;
    }

    private float AddRivers(float wx, float wy, float h)
    {
        GetRiverWeight(wx, wy, out float weight, out float width);
        if (weight <= 0f) return h;
        return Mathf.Lerp(h, WaterLevel - Mathf.Min(width * 0.1f, 6f), weight);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetRiverWeight(float wx, float wy, out float weight, out float width)
    {
        Vector2i grid = GetRiverGrid(wx, wy);
        lock (m_riverCacheLock)
        {
            if (grid != m_cachedRiverGrid)
            {
                m_cachedRiverGrid = grid;
                m_riverPoints.TryGetValue(grid, out m_cachedRiverPoints);
            }
            if (m_cachedRiverPoints == null)
            {
                weight = 0f;
                width = 0f;
                return;
            }
            GetWeight(m_cachedRiverPoints, wx, wy, out weight, out width);
        }
    }

    public Vector2i GetRiverGrid(float wx, float wy)
    {
        return new Vector2i(Mathf.FloorToInt(wx / RiverGridSize), Mathf.FloorToInt(wy / RiverGridSize));
    }

    // The strongest pull of the nearby river points: 1 on a point, falling smoothly to 0 at its width.
    private void GetWeight(RiverPoint[] points, float wx, float wy, out float weight, out float width)
    {
        weight = 0f;
        width = 0f;
        var at = new Vector2(wx, wy);
        foreach (RiverPoint point in points)
        {
            float t = 1f - Vector2.Distance(at, point.p) / point.w;
            if (t <= weight) continue;
            weight = t;
            width = point.w;
        }
        weight = weight * weight * (3f - 2f * weight);
    }

    // Rivers run straight between two land points, sampled every few metres and filed in each grid cell they reach.
    private void PlaceRivers(System.Random random)
    {
        var cells = new Dictionary<Vector2i, List<RiverPoint>>();
        for (int river = 0, tries = 0; river < Rivers && tries < 1000; tries++)
        {
            var a = new Vector2(random.Next(-8000, 8000), random.Next(-8000, 8000));
            var b = a + new Vector2(random.Next(-1500, 1500), random.Next(-1500, 1500));
            if (GetBaseHeight(a.x, a.y) < 0.1f || GetBaseHeight(b.x, b.y) < 0.1f) continue;
            river++;
            float w = random.Next(20, 60);
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b) / 8f);
            for (int i = 0; i <= steps; i++)
            {
                var point = new RiverPoint(Vector2.Lerp(a, b, (float)i / steps), w);
                Vector2i lo = GetRiverGrid(point.p.x - w, point.p.y - w), hi = GetRiverGrid(point.p.x + w, point.p.y + w);
                for (int gx = lo.x; gx <= hi.x; gx++)
                    for (int gy = lo.y; gy <= hi.y; gy++)
                    {
                        var key = new Vector2i(gx, gy);
                        if (!cells.TryGetValue(key, out List<RiverPoint> list)) cells[key] = list = new List<RiverPoint>();
                        list.Add(point);
                    }
            }
        }
        foreach (KeyValuePair<Vector2i, List<RiverPoint>> cell in cells) m_riverPoints[cell.Key] = cell.Value.ToArray();
    }

    private static float Noise(float wx, float wy, float offset, float frequency)
    {
        return Mathf.PerlinNoise((wx + offset) * frequency, (wy + offset) * frequency);
    }

    private static float Length(float x, float y) { return Mathf.Sqrt(x * x + y * y); }
}
