/*
 * Sorts the remote areas each update into awake and sleeping cores, and gives FarNavmeshCapModule
 * two hooks that judge world positions against them. Update installs the hooks once and rebuilds
 * both zone lists into spare buffers. Only when either list changed does it swap the buffers in
 * and call HooksChanged. IsFarCore and ClusterOf share Nearest, which measures zone distance as
 * the larger of the x and y gaps.
 */
using System;
using System.Collections.Generic;
using DorlaVan.Engine;
using UnityEngine;

namespace DorlaVan;

internal static class FarCores
{
  /// <summary>
  /// Largest zone distance at which a core claims a position. An awake zone within it overrides
  /// every sleeping core.
  /// </summary>
  private const int Reach = 3;

  private static bool s_known;
  private static bool s_hooked;

  private static List<Vector2s> s_cores = new List<Vector2s>();
  private static List<Vector2s> s_next = new List<Vector2s>();

  private static List<Vector2s> s_awakeZones = new List<Vector2s>();
  private static List<Vector2s> s_nextAwake = new List<Vector2s>();
  private static readonly List<(Vector3 center, Vector2s zone, int reach, bool built)> s_awake = [];
  private static readonly Func<Vector3, bool> s_isFarCore = IsFarCore;
  private static readonly Func<Vector3, int> s_clusterOf = ClusterOf;

  internal static long LabNavFarCapped;
  internal static int LabNavAsleep;
  internal static int LabNavAwake;

  internal static void Update(RemoteAreas areas)
  {
    if (!s_hooked)
    {
      s_hooked = true;
      DorlaVan.Engine.FarNavmeshCapModule.IsFarCore = s_isFarCore;
      DorlaVan.Engine.FarNavmeshCapModule.FarClusterOf = s_clusterOf;
    }

    areas.CollectAwakeCores(s_awake);
    s_nextAwake.Clear();
    foreach (var (_, zone, _, _) in s_awake)
      s_nextAwake.Add(zone);

    s_next.Clear();
    for (int i = 0; i < areas.Count; i++)
    {
      // Draining areas and areas whose zone is awake are skipped, so s_next holds only sleeping
      // cores.
      if (areas.AreaDraining(i)) continue;
      Vector2s zone = areas.AreaZone(i);
      if (Awake(zone)) continue;
      s_next.Add(zone);
    }

    LabNavAsleep = s_next.Count;
    LabNavAwake = s_awake.Count;
    // Both comparisons depend on order, so the same zones in a new order still count as a change
    // and are published again.
    if (s_known && Same(s_next, s_cores) && Same(s_nextAwake, s_awakeZones)) return;

    s_known = true;
    (s_cores, s_next) = (s_next, s_cores);
    (s_awakeZones, s_nextAwake) = (s_nextAwake, s_awakeZones);
    DorlaVan.Engine.FarNavmeshCapModule.HooksChanged();
  }

  private static bool Awake(Vector2s zone)
  {
    foreach (var a in s_awake)
      if (a.zone == zone) return true;
    return false;
  }

  private static bool Same(List<Vector2s> a, List<Vector2s> b)
  {
    if (a.Count != b.Count) return false;
    for (int i = 0; i < a.Count; i++)
      if (a[i] != b[i]) return false;
    return true;
  }

  internal static void Clear()
  {
    s_known = false;
    s_awake.Clear();
    s_awakeZones.Clear();
    LabNavAsleep = LabNavAwake = 0;
    // HooksChanged fires here only if sleeping cores had been published. Clearing s_known makes
    // the next Update publish regardless.
    if (s_cores.Count == 0) return;
    s_cores.Clear();
    DorlaVan.Engine.FarNavmeshCapModule.HooksChanged();
  }

  private static bool IsFarCore(Vector3 at)
  {
    if (!Nearest(at, out _)) return false;
    LabNavFarCapped++;
    return true;
  }

  private static int ClusterOf(Vector3 at)
  {
    if (!Nearest(at, out var core)) return 0;
    // Puts x in the high 16 bits and the low 16 bits of y below it. For example, core (2, -1)
    // gives 131072 | 65535 = 196607.
    return core.x << 16 | core.y & 0xFFFF;
  }

  private static bool Nearest(Vector3 at, out Vector2s core)
  {
    core = default;
    var zone = ZoneSystem.GetZone(at);
    foreach (var c in s_awakeZones)
      if (Math.Max(Math.Abs(zone.x - c.x), Math.Abs(zone.y - c.y)) <= Reach) return false;
    int best = int.MaxValue;
    foreach (var c in s_cores)
    {
      int d = Math.Max(Math.Abs(zone.x - c.x), Math.Abs(zone.y - c.y));
      // The strict d < best test keeps the earlier core on ties. With cores at distances 2, 1 and
      // 1, the second one wins.
      if (d > Reach || d >= best) continue;
      best = d; core = c;
    }
    return best != int.MaxValue;
  }
}
