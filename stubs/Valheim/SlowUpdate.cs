// Stand-in for Valheim's SlowUpdate: an object that SlowUpdater visits now and then instead of every frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SlowUpdate : MonoBehaviour
{
    private static readonly List<SlowUpdate> s_allInstances = new List<SlowUpdate>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    /// <summary>A visit at <paramref name="time"/>, with the zone of the reference position.</summary>
    public virtual void SUpdate(float time, Vector2s referenceZone)
    {
    }

    public static List<SlowUpdate> GetAllInstaces() { return s_allInstances; }
}
