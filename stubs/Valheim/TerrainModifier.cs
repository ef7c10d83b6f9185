// Stand-in for Valheim's TerrainModifier (a MonoBehaviour): levels the ground around it. It joins the list of all
// modifiers when it wakes and pokes the heightmaps it reaches when it starts and when it goes, so they rebuild with
// or without it. The members that DorlaVan calls, reads or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TerrainModifier : MonoBehaviour
{
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public float m_levelRadius = 2f;
    public float m_smoothRadius = 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instances.Add(this);
    }

    private void Start()
    {
        PokeHeightmaps();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_instances.Remove(this);
        PokeHeightmaps(true);
    }

    public static List<TerrainModifier> GetAllInstances()
    {
        return s_instances;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RemoveAll()
    {
        s_instances.Clear();
    }

    /// <summary>How far from its centre it changes the ground.</summary>
    public float GetRadius()
    {
        return Mathf.Max(m_levelRadius, m_smoothRadius);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PokeHeightmaps(bool forceDelay = false)
    {
        foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
        {
            if (heightmap.TerrainVSModifier(this))
                heightmap.Poke(forceDelay);
        }
    }
}
