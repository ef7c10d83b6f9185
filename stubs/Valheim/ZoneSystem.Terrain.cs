// Stand-in for Valheim's ZoneSystem, the Terrain area's part: the zone prefab whose heightmap the zones are built
// with, and the ground under a point.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem
{
    public GameObject m_zonePrefab;

    /// <summary>
    /// The ground under a point: its height (into p.y), slope, biome and heightmap. The game casts a ray 10 km down
    /// onto the terrain; here the heightmap under the point answers, and the world generator where there is none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        if (hmap != null && hmap.GetWorldHeight(p, out float h))
        {
            hmap.GetWorldHeight(p + Vector3.right, out float hx);
            hmap.GetWorldHeight(p + Vector3.forward, out float hz);
            p.y = h;
            normal = Vector3.Cross(new Vector3(0f, hz - h, 1f), new Vector3(1f, hx - h, 0f)).normalized;
            biome = hmap.GetBiome(p);
            biomeArea = hmap.GetBiomeArea();
            return;
        }
        hmap = null;
        p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
        normal = Vector3.up;
        biome = WorldGenerator.instance.GetBiome(p.x, p.z);
        biomeArea = Heightmap.BiomeArea.Everything;
    }
}
