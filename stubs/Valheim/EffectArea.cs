// Stand-in for Valheim's EffectArea: a trigger volume that marks an area (heat, fire, a player's base,
// no monsters...). The questions "which area is at this point" and "how much base is around it" are asked
// of the physics, as the game does. It joins MonoUpdaters' EffectArea pass while enabled.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EffectArea : MonoBehaviour, IMonoUpdater
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128,
    }

    /// <summary>The layer of the areas' trigger colliders.</summary>
    public const int c_layer = 14;

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    private static readonly Collider[] s_tempColliders = new Collider[128];

    public Type m_type = Type.None;

    private Collider m_collider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        Instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        Instances.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static List<EffectArea> GetAllAreas() { return s_allAreas; }

    /// <summary>The first area of one of the given types whose collider reaches within radius of the point, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        int count = Physics.OverlapSphereNonAlloc(p, radius, s_tempColliders, 1 << c_layer, QueryTriggerInteraction.Collide);
        EffectArea found = null;
        for (int i = 0; i < count && found == null; i++)
        {
            EffectArea area = s_tempColliders[i].GetComponent<EffectArea>();
            if (area != null && (area.m_type & type) != 0) found = area;
        }
        Array.Clear(s_tempColliders, 0, count);
        return found;
    }

    /// <summary>How many player-base areas reach within radius of the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetBaseValue(Vector3 p, float radius)
    {
        int count = Physics.OverlapSphereNonAlloc(p, radius, s_tempColliders, 1 << c_layer, QueryTriggerInteraction.Collide);
        int value = 0;
        for (int i = 0; i < count; i++)
        {
            EffectArea area = s_tempColliders[i].GetComponent<EffectArea>();
            if (area != null && (area.m_type & Type.PlayerBase) != 0) value++;
        }
        Array.Clear(s_tempColliders, 0, count);
        return value;
    }
}
