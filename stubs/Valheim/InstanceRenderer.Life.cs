// Stand-in for Valheim's InstanceRenderer, the part that MonoUpdaters needs: the instance list it steps and the
// OnEnable/OnDisable that keep it (the engine's modules patch OnDisable).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InstanceRenderer : IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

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
