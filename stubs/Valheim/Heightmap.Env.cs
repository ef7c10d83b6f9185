// Stand-in for Valheim's Heightmap, the Env area's part: its material, mesh filter and renderer (made when it wakes;
// nothing is drawn), whether it has a biome, whether a rebuild is waiting, and Regenerate, which rebuilds it now.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap
{
    public Material m_material;

    private MeshFilter m_meshFilter;
    private MeshRenderer m_meshRenderer;

    private void MakeMeshObjects()
    {
        if (!TryGetComponent(out m_meshFilter)) m_meshFilter = gameObject.AddComponent<MeshFilter>();
        if (!TryGetComponent(out m_meshRenderer)) m_meshRenderer = gameObject.AddComponent<MeshRenderer>();
    }

    /// <summary>Whether one of its corners is of the biome (of one of the biomes).</summary>
    public bool HaveBiome(Biome biome)
    {
        if (m_cornerBiomes == null) return false;
        foreach (Biome corner in m_cornerBiomes)
            if ((corner & biome) != Biome.None) return true;
        return false;
    }

    /// <summary>Whether a rebuild is queued or invoked.</summary>
    public bool HaveQueuedRebuild()
    {
        return m_doLateUpdate != 0 || IsInvoking(nameof(Regenerate));
    }

    /// <summary>Whether a heightmap within the radius of the point waits for a rebuild.</summary>
    public static bool HaveQueuedRebuild(Vector3 point, float radius)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap.IsPointInside(point, radius) && heightmap.HaveQueuedRebuild()) return true;
        return false;
    }

    /// <summary>Rebuilds it now from the builder (waiting for its heights when they are not ready).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        CancelInvoke(nameof(Regenerate));
        Generate(HeightmapBuilder.instance.RequestTerrainSync(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance));
    }
}
