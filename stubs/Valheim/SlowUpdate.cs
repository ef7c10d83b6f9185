// Stand-in for Valheim's SlowUpdate: an object that SlowUpdater visits now and then instead of every frame.
// The registry keeps each object's index in it (m_myIndex), and a leaving object's place goes to the last one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SlowUpdate : MonoBehaviour
{
    private static readonly List<SlowUpdate> s_allInstances = new List<SlowUpdate>();

    private int m_myIndex = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_myIndex = s_allInstances.Count;
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy()
    {
        if (m_myIndex < 0 || m_myIndex >= s_allInstances.Count || s_allInstances[m_myIndex] != this) return;
        SlowUpdate last = s_allInstances[s_allInstances.Count - 1];
        s_allInstances[m_myIndex] = last;
        last.m_myIndex = m_myIndex;
        s_allInstances.RemoveAt(s_allInstances.Count - 1);
        m_myIndex = -1;
    }

    /// <summary>A visit at <paramref name="time"/>, with the zone of the reference position.</summary>
    public virtual void SUpdate(float time, Vector2s referenceZone)
    {
    }

    public static List<SlowUpdate> GetAllInstaces() { return s_allInstances; }
}
