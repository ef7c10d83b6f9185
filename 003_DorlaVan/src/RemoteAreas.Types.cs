/*
 * Defines the compact records and comparers RemoteAreas uses to track objects, rank pending work
 * and hold frozen scene objects. Both ordering comparers sort by rank first and then by distance,
 * while the two identity comparers let hash collections key on object references.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DorlaVan;

internal sealed partial class RemoteAreas
{
  private struct BornEntry { internal ZDO Zdo; internal ZDOID Id; internal float At; }
  private struct ClaimEntry { internal ZDO Zdo; internal Area Area; }
  private struct PendingKey { internal ZDO Zdo; internal int Rank; internal float D; }
  private struct Sleeper { internal int Zone; internal float At; internal bool Distant, Mobile; internal ulong Animators; }
  private struct Tracked { internal ZDOID Id; internal float At; internal Area Area; }
  private struct ZoneKey { internal Vector2s Zone; internal int Rank; internal float D; }

  private sealed class ByRef<T> : IEqualityComparer<T> where T : class
  {
    internal static readonly ByRef<T> Instance = new();
    public bool Equals(T x, T y) =>
      ReferenceEquals(x, y);
    /// <summary>
    /// Uses the runtime identity hash so hashing agrees with ReferenceEquals, ignoring any Equals
    /// or GetHashCode the type overrides.
    /// </summary>
    public int GetHashCode(T o) =>
      RuntimeHelpers.GetHashCode(o);
  }
  private sealed class PendingOrder : IComparer<PendingKey>
  {
    internal static readonly PendingOrder Instance = new();
    public int Compare(PendingKey x, PendingKey y)
    {
      if (x.Rank != y.Rank) return x.Rank.CompareTo(y.Rank);
      ZDO.ObjectType kind = x.Zdo.Type, ky = y.Zdo.Type;
      // Within equal rank, the larger ObjectType value comes first because the operands are
      // reversed, and equal types fall back to smaller D first; for example, rank 1 with kinds 2
      // and 0 puts kind 2 ahead.
      return kind != ky ? ((int)ky).CompareTo((int)kind) : x.D.CompareTo(y.D);
    }
  }
  private sealed class Sleepers
  {
    internal readonly List<GameObject> Frozen = [];
    internal readonly List<GameObject> FrozenDistant = [];
    internal readonly List<ParticleSystem> Paused = [];
    internal readonly List<ParticleSystem> PausedDistant = [];
    internal int Index, Slot;
    internal bool Empty => Frozen.Count == 0 && FrozenDistant.Count == 0 && Paused.Count == 0 && PausedDistant.Count == 0;
  }
  private sealed class ZdoRef : IEqualityComparer<ZDO>
  {
    internal static readonly ZdoRef Instance = new();
    public bool Equals(ZDO x, ZDO y) =>
      ReferenceEquals(x, y);
    public int GetHashCode(ZDO z) =>
      RuntimeHelpers.GetHashCode(z);
  }
  private sealed class ZoneOrder : IComparer<ZoneKey>
  {
    internal static readonly ZoneOrder Instance = new();
    /// <summary>
    /// Lower rank sorts first, and only ties on rank are broken by smaller D.
    /// </summary>
    public int Compare(ZoneKey x, ZoneKey y) =>
      x.Rank == y.Rank ? x.D.CompareTo(y.D) : x.Rank.CompareTo(y.Rank);
  }
}
