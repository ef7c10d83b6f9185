// Stand-in for Valheim's Fish (a fish that swims):
// it joins MonoUpdaters' Fish pass while enabled; it has no work of its own here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fish : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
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
