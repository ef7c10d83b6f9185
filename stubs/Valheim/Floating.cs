// Stand-in for Valheim's Floating (an object that floats on water): it joins MonoUpdaters' Floating pass while
// enabled; once a second its owner puts it back on the terrain if it sank through it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Floating : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("TerrainCheck", Random.Range(1f, 2f), 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TerrainCheck()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 p = transform.position;
        if (ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y < ground - 1f) transform.position = new Vector3(p.x, ground + 0.5f, p.z);
    }

    private void OnEnable()
    {
        Instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        Instances.Remove(this);
    }
}
