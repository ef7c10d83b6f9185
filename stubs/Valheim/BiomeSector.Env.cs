// Stand-in for Valheim's BiomeSector, the Env area's part: the alternative biomes that lie over the sector, each of
// which may force an environment there.
using System.Collections.Generic;

public sealed partial class BiomeSector
{
    public sealed class AltBiome
    {
        public string m_forceEnvironment = "";
    }

    public readonly List<AltBiome> AltBiomes = new List<AltBiome>();
}
