// Stand-in for Valheim's TerrainComp (a MonoBehaviour): the stored terrain edits of one zone, bound to the heightmap
// under it when it wakes. The members that DorlaVan calls, reads or patches.
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private Heightmap m_hmap;
    // The comps of the zones around this one, looked up when first needed.
    private TerrainComp[,] m_neighborGrid;

    private void Awake()
    {
        s_instances.Add(this);
        m_hmap = Heightmap.FindHeightmap(transform.position);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }
}
