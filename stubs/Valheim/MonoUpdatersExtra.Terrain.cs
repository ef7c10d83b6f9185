// Stand-in for Valheim's MonoUpdatersExtra, the Terrain area's part: one late update pass over a list of updaters.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static partial class MonoUpdatersExtra
{
    /// <summary>Calls every updater of <paramref name="source"/>, from a copy in <paramref name="container"/> (an updater may leave the list while it runs).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CustomLateUpdate(this List<IMonoUpdater> container, List<IMonoUpdater> source, string profileScope, float deltaTime)
    {
        container.AddRange(source);
        foreach (IMonoUpdater updater in container)
            updater.CustomLateUpdate(deltaTime);
        container.Clear();
    }
}
