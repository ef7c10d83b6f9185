// Stand-in for Valheim's World, the Terrain area's part: the biome map the generator fills, and (until the Network
// area's home file has it) the seed the generator starts from.
public partial class World
{
    public int m_seed;
    public AltBiomeWorldData m_biomeData;
}
