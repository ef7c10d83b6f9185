// Stand-in for Valheim's AltBiomeWorldData: the world's biome map, one BiomeSector per square of map space, computed
// from the world generator once. The members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class AltBiomeWorldData
{
    public const float SectorSize = 64f;
    // Sectors from the centre to the map's edge, which lies a little past the world's.
    private const int Half = 165;
    private const int Size = Half * 2;

    private BiomeSector[] m_sectors;

    public bool IsReady { get; private set; }

    public static int WorldSpaceToMapSpace(float w) { return Mathf.FloorToInt(w / SectorSize) + Half; }

    /// <summary>The world coordinate of the middle of a map row or column.</summary>
    public static float MapSpaceToWorldSpace(int m) { return (m - Half + 0.5f) * SectorSize; }

    public void Build(WorldGenerator generator)
    {
        var sectors = new BiomeSector[Size * Size];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                sectors[y * Size + x] = new BiomeSector(generator.GetBiome(MapSpaceToWorldSpace(x), MapSpaceToWorldSpace(y)));
        m_sectors = sectors;
        IsReady = true;
    }

    /// <summary>The sector at a map position; EmptyEdge off the map.</summary>
    public BiomeSector GetSector(int mx, int my)
    {
        if (!IsReady || mx < 0 || my < 0 || mx >= Size || my >= Size) return BiomeSector.EmptyEdge;
        return m_sectors[my * Size + mx];
    }
}
