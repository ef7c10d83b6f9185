// Stand-in for Valheim's RandomFlyingBird (a bird that flies around):
// it joins MonoUpdaters' RandomFlyingBird pass while enabled; it has no work of its own here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class RandomFlyingBird : MonoBehaviour, IMonoUpdater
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
