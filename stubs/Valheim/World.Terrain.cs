// Stand-in for Valheim's World, the Terrain area's part: the seed the generator starts from and the biome map it
// fills.
public partial class World
{
    public int m_seed;
    public AltBiomeWorldData m_biomeData;
}
