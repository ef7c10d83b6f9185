// Stand-in for Valheim's EnvEntry: one environment a biome can have, with its weight in the draw, and whether it rules
// wherever the Ashlands or the Deep North are.
using System;

[Serializable]
public class EnvEntry
{
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}
