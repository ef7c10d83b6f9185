// Stand-in for Valheim's Character, the Terrain area's part: the lava check, which asks for the ground under the
// character each fixed step and heats it while it stands on Ashlands ground.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public Vector3 m_lastGroundHeight;
    // 0 cool, 1 burning.
    private float m_lavaHeatLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLava(float dt)
    {
        m_lastGroundHeight = transform.position;
        ZoneSystem.instance.GetGroundData(ref m_lastGroundHeight, out Vector3 normal, out Heightmap.Biome biome,
            out Heightmap.BiomeArea biomeArea, out Heightmap hmap);
        bool onLava = biome == Heightmap.Biome.AshLands && hmap != null;
        m_lavaHeatLevel = Mathf.MoveTowards(m_lavaHeatLevel, onLava ? 1f : 0f, dt);
    }
}
