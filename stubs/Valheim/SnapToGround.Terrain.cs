// Stand-in for Valheim's SnapToGround, the Terrain area's part: objects that set themselves on the ground once their
// zone's heightmaps are built. SnappAll builds the queued heightmaps first, then moves every snapper onto the ground.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SnapToGround
{
    public static List<SnapToGround> m_allSnappers = new List<SnapToGround>();

    private void Awake()
    {
        m_allSnappers.Add(this);
    }

    private void OnDestroy()
    {
        m_allSnappers.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SnappAll()
    {
        if (m_allSnappers.Count == 0) return;
        Heightmap.ForceGenerateAll();
        foreach (SnapToGround snapper in m_allSnappers.ToArray())
        {
            Vector3 p = snapper.transform.position;
            Heightmap heightmap = Heightmap.FindHeightmap(p);
            if (heightmap != null && heightmap.GetWorldHeight(p, out float h))
                snapper.transform.position = new Vector3(p.x, h, p.z);
        }
    }
}
