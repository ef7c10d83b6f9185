// Stand-in for Valheim's VisEquipment (the visible equipment of a character):
// it joins MonoUpdaters' VisEquipment pass while enabled; it has no work of its own here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour, IMonoUpdater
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
