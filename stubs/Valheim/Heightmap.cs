// Stand-in for Valheim's Heightmap (a MonoBehaviour): the ground of one zone. Its heights come from the world
// generator through HeightmapBuilder, the terrain modifiers that reach it are applied on top; MonoUpdaters calls
// CustomLateUpdate while a rebuild is queued. The members that DorlaVan calls, reads or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap : MonoBehaviour, IMonoUpdater
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    [System.Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    // Seconds a delayed poke waits before the rebuild is queued.
    private const float PokeDelay = 1f;

    // The real (not distant LOD) heightmaps, in the order they woke.
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    // The enabled heightmaps, which MonoUpdaters' LateUpdate pass walks.
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public int m_width = 32;
    public float m_scale = 2f;
    public bool m_isDistantLod;

    // 0: idle; 1: poked with a delay, Update queues the rebuild; 2: a rebuild is queued for the LateUpdate pass.
    [System.NonSerialized] public int m_doLateUpdate;

    private float[] m_heights;
    private Biome[] m_cornerBiomes;
    private float m_pokedUntil;

    public bool IsDistantLod
    {
        get { return m_isDistantLod; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            if (value == m_isDistantLod) return;
            m_isDistantLod = value;
            if (value) s_heightmaps.Remove(this);
            else s_heightmaps.Add(this);
            Poke(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        MakeMeshObjects();
        if (!m_isDistantLod) s_heightmaps.Add(this);
        m_doLateUpdate = 2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        Instances.Add(this);
        GraphicsSettingsManager.GraphicsSettingsChanged += ApplyGraphicsSettings;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        Instances.Remove(this);
        GraphicsSettingsManager.GraphicsSettingsChanged -= ApplyGraphicsSettings;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
        m_collisionMesh = null;
    }

    // the terrain's render settings: nothing is drawn here
    private void ApplyGraphicsSettings()
    {
    }

    /// <summary>Raised when the terrain under the building pieces changed: their support is measured again.</summary>
    public event System.Action m_clearConnectedWearNTearCache;

    private Mesh m_collisionMesh;

    /// <summary>The collision mesh's triangles over the (m_width + 1)² grid; the pieces on it measure their support again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildCollisionMesh()
    {
        if (m_collisionMesh == null) m_collisionMesh = new Mesh();
        int row = m_width + 1;
        List<int> indices = new List<int>(m_width * m_width * 6);
        for (int z = 0; z < m_width; z++)
        {
            for (int x = 0; x < m_width; x++)
            {
                int i = z * row + x;
                indices.Add(i);
                indices.Add(i + row);
                indices.Add(i + 1);
                indices.Add(i + 1);
                indices.Add(i + row);
                indices.Add(i + row + 1);
            }
        }
        m_collisionMesh.SetIndices(indices.ToArray(), MeshTopology.Triangles, 0);
        m_clearConnectedWearNTearCache?.Invoke();
    }

    private void Update()
    {
        if (m_doLateUpdate == 1 && Time.time >= m_pokedUntil) Poke(false);
    }

    public static List<Heightmap> GetAllHeightmaps()
    {
        return s_heightmaps;
    }

    /// <summary>The earliest registered heightmap that holds the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap.IsPointInside(point)) return heightmap;
        return null;
    }

    /// <summary>Every heightmap within the radius of the point, in registration order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap.IsPointInside(point, radius)) heightmaps.Add(heightmap);
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float reach = m_width * m_scale * 0.5f + radius;
        Vector3 centre = transform.position;
        return Mathf.Abs(point.x - centre.x) <= reach && Mathf.Abs(point.z - centre.z) <= reach;
    }

    /// <summary>Queues a rebuild: at once, or after a short delay when <paramref name="delayed"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Poke(bool delayed)
    {
        if (!delayed)
        {
            m_doLateUpdate = 2;
            return;
        }
        if (m_doLateUpdate == 0) m_doLateUpdate = 1;
        m_pokedUntil = Time.time + PokeDelay;
    }

    /// <summary>Builds a queued rebuild once the builder has its heights; until then it is asked again each pass.</summary>
    public void CustomLateUpdate(float deltaTime)
    {
        if (m_doLateUpdate != 2) return;
        HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.RequestTerrain(transform.position, m_width, m_scale,
            m_isDistantLod, WorldGenerator.instance);
        if (data != null) Generate(data);
    }

    /// <summary>Builds every queued rebuild now (objects are about to be placed on the ground).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ForceGenerateAll()
    {
        foreach (Heightmap heightmap in s_heightmaps.ToArray())
            if (heightmap.m_doLateUpdate != 0)
                heightmap.Generate(HeightmapBuilder.instance.RequestTerrainSync(heightmap.transform.position, heightmap.m_width,
                    heightmap.m_scale, heightmap.m_isDistantLod, WorldGenerator.instance));
    }

    private void Generate(HeightmapBuilder.HMBuildData data)
    {
        m_heights = (float[])data.m_baseHeights.Clone();
        m_cornerBiomes = data.m_cornerBiomes;
        ApplyModifiers();
        m_doLateUpdate = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyModifiers()
    {
        foreach (TerrainModifier modifier in TerrainModifier.GetAllInstances())
        {
            if (modifier.enabled && TerrainVSModifier(modifier))
                ApplyModifier(modifier);
        }
    }

    /// <summary>Whether the modifier reaches into this heightmap.</summary>
    public bool TerrainVSModifier(TerrainModifier modifier)
    {
        return IsPointInside(modifier.transform.position, modifier.GetRadius());
    }

    // Levels the ground to the modifier's height within its level radius and blends out to its full radius.
    private void ApplyModifier(TerrainModifier modifier)
    {
        Vector3 at = modifier.transform.position;
        float radius = modifier.GetRadius();
        int n = m_width + 1;
        Vector3 corner = Corner();
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                float d = Vector2.Distance(new Vector2(corner.x + x * m_scale, corner.z + z * m_scale), new Vector2(at.x, at.z));
                if (d > radius) continue;
                float t = d <= modifier.m_levelRadius ? 1f : 1f - (d - modifier.m_levelRadius) / (radius - modifier.m_levelRadius);
                m_heights[z * n + x] = Mathf.Lerp(m_heights[z * n + x], at.y, t);
            }
    }

    private Vector3 Corner()
    {
        float half = m_width * m_scale * 0.5f;
        return transform.position - new Vector3(half, 0f, half);
    }

    /// <summary>The ground height under a world point, bilinear between the built heights; false before the first build or outside.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos)) return false;
        Vector3 corner = Corner();
        float fx = Mathf.Clamp((worldPos.x - corner.x) / m_scale, 0f, m_width);
        float fz = Mathf.Clamp((worldPos.z - corner.z) / m_scale, 0f, m_width);
        int x = Mathf.Min((int)fx, m_width - 1), z = Mathf.Min((int)fz, m_width - 1), n = m_width + 1;
        float near = Mathf.Lerp(m_heights[z * n + x], m_heights[z * n + x + 1], fx - x);
        float far = Mathf.Lerp(m_heights[(z + 1) * n + x], m_heights[(z + 1) * n + x + 1], fx - x);
        height = Mathf.Lerp(near, far, fz - z);
        return true;
    }

    /// <summary>The biome of the corner nearest the point.</summary>
    public Biome GetBiome(Vector3 point)
    {
        if (m_cornerBiomes == null) return Biome.None;
        Vector3 centre = transform.position;
        return m_cornerBiomes[(point.x < centre.x ? 0 : 1) + (point.z < centre.z ? 0 : 2)];
    }

    /// <summary>Median when all four corners are of one biome, Edge where biomes meet.</summary>
    public BiomeArea GetBiomeArea()
    {
        if (m_cornerBiomes == null) return BiomeArea.Everything;
        foreach (Biome b in m_cornerBiomes)
            if (b != m_cornerBiomes[0]) return BiomeArea.Edge;
        return BiomeArea.Median;
    }
}
