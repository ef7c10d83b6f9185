// Stand-in for Valheim's WearNTear, the part that the engine's modules patch: a building piece subscribes to
// its heightmap's support-cache event when it starts (OnDestroy, in WearNTear.cs, leaves it).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear
{
    private Heightmap m_connectedHeightMap;

    // the colliders this piece leans on, looked up again after the terrain under it changed
    private readonly List<Collider> m_supportColliders = new List<Collider>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_connectedHeightMap = Heightmap.FindHeightmap(transform.position);
        if (m_connectedHeightMap != null)
        {
            m_connectedHeightMap.m_clearConnectedWearNTearCache += ClearCachedSupport;
        }
    }

    private void ClearCachedSupport()
    {
        m_supportColliders.Clear();
    }
}
