// Stand-in for Valheim's ZoneSystem, the Terrain area's part: the zone prefab whose heightmap the zones are built
// with, and the ground under a point. Until the Network area's home file has them, this part also holds the zone
// grid (GetZone, GetZonePos: 64 m zones centred on the grid) and the instance.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem
{
    public const float ZoneSize = 64f;

    private static ZoneSystem s_instance;
    public static ZoneSystem instance { get { return s_instance; } }

    public GameObject m_zonePrefab;

    private void Awake()
    {
        s_instance = this;
    }

    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);
    }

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
