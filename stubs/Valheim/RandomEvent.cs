// Stand-in for Valheim's RandomEvent: an event (a raid) that runs for a while around a place in the world; where it
// runs, in its biomes, it can force an environment.
using System;
using UnityEngine;

[Serializable]
public class RandomEvent
{
    public float m_duration = 60f;
    public float m_eventRange = 60f;
    public Heightmap.Biome m_biome = (Heightmap.Biome)(-1);
    public string m_forceEnvironment = "";
    /// <summary>An event that a boss brings (portals may be closed while it runs).</summary>
    public bool m_bossEvent;

    [NonSerialized] public Vector3 m_pos;
    [NonSerialized] public float m_time;
}
