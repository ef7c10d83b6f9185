// Stand-in for Valheim's Floating (an object that floats on water):
// it joins MonoUpdaters' Floating pass while enabled; it has no work of its own here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Floating : MonoBehaviour, IMonoUpdater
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
