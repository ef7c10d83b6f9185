// Stand-in for Valheim's Heightmap, the part that issue 5's modules patch: the MonoUpdaters list and its
// OnEnable/OnDisable (which also follow the graphics settings), the support-cache event that building
// pieces subscribe to, and the collision mesh's index upload.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap : IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public int m_width = 32;
    public float m_scale = 1f;

    private Mesh m_collisionMesh;

    /// <summary>Raised when the terrain under the building pieces changed: their support is measured again.</summary>
    public event Action m_clearConnectedWearNTearCache;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        Instances.Add(this);
        GraphicsSettingsManager.GraphicsSettingsChanged += ApplyGraphicsSettings;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        Instances.Remove(this);
        GraphicsSettingsManager.GraphicsSettingsChanged -= ApplyGraphicsSettings;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        m_collisionMesh = null;
    }

    // the terrain's render settings: nothing is drawn here
    private void ApplyGraphicsSettings()
    {
    }

    /// <summary>The enabled heightmap whose square holds the point (x, z), or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (IMonoUpdater u in Instances)
            if (u is Heightmap h && h.IsPointInside(point)) return h;
        return null;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half
            && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    /// <summary>The collision mesh's triangles over the (m_width + 1)² grid; the pieces on it measure their support again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildCollisionMesh()
    {
        if (m_collisionMesh == null) m_collisionMesh = new Mesh();
        int row = m_width + 1;
        List<int> indices = new List<int>(m_width * m_width * 6);
        for (int z = 0; z < m_width; z++)
        {
            for (int x = 0; x < m_width; x++)
            {
                int i = z * row + x;
                indices.Add(i);
                indices.Add(i + row);
                indices.Add(i + 1);
                indices.Add(i + 1);
                indices.Add(i + row);
                indices.Add(i + row + 1);
            }
        }
        m_collisionMesh.SetIndices(indices.ToArray(), MeshTopology.Triangles, 0);
        m_clearConnectedWearNTearCache?.Invoke();
    }
}
