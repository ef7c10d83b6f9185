// Stand-in for Valheim's BiomeEnvSetup: the environments (EnvEntry) one biome draws its weather from; EnvMan holds one
// per biome.
using System;
using System.Collections.Generic;

[Serializable]
public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
