// Stand-in for Valheim's HeightmapBuilder: builds the heights of a heightmap from the world generator on a thread
// of its own. Requests queue up, finished builds wait in a ready list until they are taken (the oldest dropped past
// a cap), and a synchronous request spins until its build is ready. The members that DorlaVan calls, reads or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public partial class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public float[] m_baseHeights;
        public Heightmap.Biome[] m_cornerBiomes;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            return m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
        }
    }

    // Finished builds kept until taken.
    private const int MaxReady = 16;

    private static HeightmapBuilder m_instance;
    public static HeightmapBuilder instance { get { return m_instance; } }

    private readonly List<HMBuildData> m_toBuild = new List<HMBuildData>();
    private readonly List<HMBuildData> m_ready = new List<HMBuildData>();
    private object m_lock = new object();
    private readonly Thread m_builder;
    private volatile bool m_stop;

    public HeightmapBuilder()
    {
        m_instance = this;
        m_builder = new Thread(BuildThread) { IsBackground = true, Name = "Heightmap builder" };
        m_builder.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
        m_stop = true;
        m_builder.Join();
        if (m_instance == this) m_instance = null;
    }

    private void BuildThread()
    {
        while (!m_stop)
        {
            HMBuildData data = null;
            lock (m_lock)
            {
                if (m_toBuild.Count > 0)
                {
                    data = m_toBuild[0];
                    m_toBuild.RemoveAt(0);
                }
            }
            if (data == null)
            {
                Thread.Sleep(10);
                continue;
            }
            Build(data);
            lock (m_lock)
            {
                m_ready.Add(data);
                if (m_ready.Count > MaxReady) m_ready.RemoveAt(0);
            }
        }
    }

    // The heights of every vertex of the heightmap and the biomes at its corners.
    private void Build(HMBuildData data)
    {
        // This stub fills only each vertex's height from GetHeight and the biomes at the four
        // corners, whereas Valheim's build also fills the colour mask that the heightmap's terrain
        // is painted with.
        int n = data.m_width + 1;
        float half = data.m_width * data.m_scale * 0.5f;
        float x0 = data.m_center.x - half, z0 = data.m_center.z - half;
        var heights = new float[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                heights[z * n + x] = data.m_worldGen.GetHeight(x0 + x * data.m_scale, z0 + z * data.m_scale);
        float x1 = x0 + 2f * half, z1 = z0 + 2f * half;
        data.m_cornerBiomes = new[]
        {
            data.m_worldGen.GetBiome(x0, z0), data.m_worldGen.GetBiome(x1, z0),
            data.m_worldGen.GetBiome(x0, z1), data.m_worldGen.GetBiome(x1, z1)
        };
        data.m_baseHeights = heights;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            if (Find(m_ready, center, width, scale, distantLod, worldGen) >= 0) return true;
            if (Find(m_toBuild, center, width, scale, distantLod, worldGen) < 0)
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return false;
        }
    }

    /// <summary>The finished build, taken off the ready list; null (and queued) while it is not built.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrain(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            int i = Find(m_ready, center, width, scale, distantLod, worldGen);
            if (i >= 0)
            {
                HMBuildData data = m_ready[i];
                m_ready.RemoveAt(i);
                return data;
            }
            if (Find(m_toBuild, center, width, scale, distantLod, worldGen) < 0)
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        HMBuildData data;
        while ((data = RequestTerrain(center, width, scale, distantLod, worldGen)) == null)
            Thread.Sleep(1);
        return data;
    }

    private static int Find(List<HMBuildData> list, Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i].IsEqual(center, width, scale, distantLod, worldGen)) return i;
        return -1;
    }
}
