// Stand-in for Valheim's BiomeSector: one square of the biome map (AltBiomeWorldData) and its biome, with the shared
// placeholder sectors that stand where the map has nothing. The members that DorlaVan calls, reads or patches.
public sealed partial class BiomeSector
{
    public static readonly BiomeSector Empty = new BiomeSector(Heightmap.Biome.None);
    public static readonly BiomeSector EmptyMeadows = new BiomeSector(Heightmap.Biome.Meadows);
    public static readonly BiomeSector EmptyBlackForest = new BiomeSector(Heightmap.Biome.BlackForest);
    public static readonly BiomeSector EmptyEdge = new BiomeSector(Heightmap.Biome.Ocean);

    public readonly Heightmap.Biome Biome;

    public BiomeSector(Heightmap.Biome biome)
    {
        Biome = biome;
    }
}
