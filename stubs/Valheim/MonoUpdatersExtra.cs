// Stand-in for Valheim's MonoUpdatersExtra: one pass of MonoUpdaters over a list of components. The list
// is copied into the container first, so a component may leave or join the list while the pass runs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class MonoUpdatersExtra
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAI(List<IUpdateAI> container, List<IUpdateAI> source, string profileScope, float deltaTime)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IUpdateAI ai in container) ai.UpdateAI(deltaTime);
        container.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomFixedUpdate(List<IMonoUpdater> container, List<IMonoUpdater> source, string profileScope, float deltaTime)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IMonoUpdater u in container) u.CustomFixedUpdate(deltaTime);
        container.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomUpdate(List<IMonoUpdater> container, List<IMonoUpdater> source, string profileScope, float deltaTime, float time)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IMonoUpdater u in container) u.CustomUpdate(deltaTime, time);
        container.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomLateUpdate(List<IMonoUpdater> container, List<IMonoUpdater> source, string profileScope, float deltaTime)
    {
        container.Clear();
        container.AddRange(source);
        foreach (IMonoUpdater u in container) u.CustomLateUpdate(deltaTime);
        container.Clear();
    }
}
