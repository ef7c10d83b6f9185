/*
 * Builds and maintains a grid of effect-area bounds so the patched EffectArea queries can answer
 * 'no area' without the game's search, and times StealthSystem.GetLightLevel on the side. Harmony
 * patches on Awake, OnDestroy, OnEnable and CraftingStation.GetExtensions register, drop and wake
 * per-area records, and each record moves between Pending, Loose, Pinned and Dormant. Resample
 * pins a record after two equal samples at least StableSeconds apart, and pinned boxes go into
 * 32-unit XZ cells or a huge list. The queues, audits and sweeps advance only inside Maintain,
 * which the first query of each frame runs under per-frame budgets, and MayHit then decides from
 * the grid, the huge list and the live bounds of unpinned records. Break and StandDown share the
 * state: the first clears it for the session, the second only forces a reseed at the next query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine;

/// <summary>
/// EffectArea.IsPointInsideArea and GetBaseValue answer 'no area here' from a grid of the loaded
/// effect areas where no area can be reached; any possible hit still runs the game's query.
///
/// Areas whose pose or colliders change, or that carry a rigidbody, are resampled and kept out of the
/// grid until they are still again. Areas whose GameObject is inactive and whose colliders are empty
/// are set aside until they come back. Other mods patching IsPointInsideArea or GetBaseValue send the
/// queries back to the game. StealthSystem.GetLightLevel is timed with Stopwatch.
///
/// A lab only, switched off by default:
///- AreaIndexVerify runs the game's query too on every 'no area' answer, compares it, uses the game's answer and counts the difference
/// </summary>
[EngineModule]
public static class AreaIndexModule
{
    /// <summary>
    /// Switching this feature runs StandDown through the Switched handler that Install adds, so the
    /// queues empty and the first query after it is on again reseeds every area.
    /// </summary>
    internal static readonly Feature Index = Features.Register(
        "AreaIndex", true,
        "EffectArea.IsPointInsideArea/GetBaseValue answer 'no area here' from a grid of the loaded effect " +
        "areas instead of a physics overlap plus GetComponent per hit; any possible hit still runs the " +
        "game's query.");
    internal static readonly Feature Verify = Features.Register(
        "AreaIndexVerify", false,
        "Lab: after every 'no area' answer of AreaIndex the game's query runs too, its answer is used and " +
        "any difference is counted and logged.");
    /// <summary>
    /// The grid is keyed on world X and Z only, in squares of this many units; height is checked
    /// later by Hits against each box.
    /// </summary>
    private const float CellSize = 32f;
    /// <summary>
    /// An area is resampled this long after a sample that differed, and two equal samples are
    /// needed before it is pinned.
    /// </summary>
    private const float StableSeconds = 1f;
    /// <summary>
    /// Loose areas, which have or once had a rigidbody, are only resampled at this interval and are
    /// never pinned.
    /// </summary>
    private const float LooseResampleSeconds = 10f;
    /// <summary>
    /// Extra reach used in MayHit around the live collider bounds of unpinned areas, since those
    /// may move between samples.
    /// </summary>
    private const float LooseMargin = 8f;
    /// <summary>
    /// One budget per frame shared by the three queues, drained in the order first, stable, loose.
    /// </summary>
    private const int PendingPerFrame = 128;
    private const int AuditPerFrame = 64;
    /// <summary>
    /// Pinned areas earn audit credit at Count / AuditCycleSeconds per second, so each is
    /// re-measured about once per cycle while the credit is not capped.
    /// </summary>
    private const float AuditCycleSeconds = 4f;
    /// <summary>
    /// Every 'no area' answer adds this much audit credit, so a busy query path audits more often.
    /// </summary>
    private const int AuditPerAnswer = 4;
    private const int DormantAuditPerFrame = 32;
    private const int SweepPerFrame = 16;
    /// <summary>
    /// Past this many unpinned areas MayHit stops scanning and reports a possible hit.
    /// </summary>
    private const int UnpinnedScanLimit = 256;
    /// <summary>
    /// MayHit gives up after this many unpinned areas of the asked type with non-empty bounds.
    /// </summary>
    private const int UnpinnedMatchLimit = 16;
    /// <summary>
    /// A pinned box spanning more grid cells than this goes into s_huge instead of the cells.
    /// </summary>
    private const int MaxCellsPerArea = 64;
    private const float ForeignCheckSeconds = 10f;
    /// <summary>
    /// With the gate on, ExtensionsBefore reads the radius only when the station's update timer has
    /// reached this value.
    /// </summary>
    private const float ExtensionPeriod = 2f;
    /// <summary>
    /// Owner ids starting with this prefix are not counted as foreign patches.
    /// </summary>
    private const string LabOwners = "valheim.dorlavan.lab";

    /// <summary>
    /// Pending and Loose records sit in s_unpinned, Pinned ones in s_pinned and the grid, Dormant
    /// ones in s_dormant; Rec.Slot is the index in whichever of these lists holds the record.
    /// </summary>
    private const int Pending = 0, Pinned = 1, Loose = 2, Dormant = 3;
    /// <summary>
    /// Every known area maps to one Rec; Drop removes the entry.
    /// </summary>
    private static readonly Dictionary<EffectArea, Rec> s_recs = new(ByReference.Instance);
    /// <summary>
    /// Maps Key(CellOf(x), CellOf(z)) to the pinned records whose grown box overlaps that cell;
    /// lists that become empty are removed and recycled through s_freeLists.
    /// </summary>
    private static readonly Dictionary<long, List<Rec>> s_cells = new();
    private static readonly List<Rec> s_pinned = new();
    private static readonly List<Rec> s_unpinned = new();
    private static readonly List<Rec> s_dormant = new();
    /// <summary>
    /// Pinned records too large for the grid; MayHit tests every one of them on each query.
    /// </summary>
    private static readonly List<Rec> s_huge = new();
    /// <summary>
    /// s_firstQ holds first samples due at once, s_stableQ re-checks due after StableSeconds,
    /// s_looseQ re-checks due after LooseResampleSeconds; an entry whose stamp no longer matches
    /// its record is skipped.
    /// </summary>
    private static readonly Queue<Queued> s_firstQ = new(), s_stableQ = new(), s_looseQ = new();
    /// <summary>
    /// Scratch lists reused for GetComponents calls and emptied after each use.
    /// </summary>
    private static readonly List<Collider> s_cols = new();
    private static readonly List<EffectArea> s_areaBuf = new();
    private static readonly Stack<List<Rec>> s_freeLists = new();
    /// <summary>
    /// Cursors of the round-robin audits and sweeps, and the number of 'no area' answers since the
    /// last Maintain.
    /// </summary>
    private static int s_auditAt, s_dormantAt, s_sweepAt, s_sweepAllAt, s_answered;
    /// <summary>
    /// The credits are fractional so a small per-frame share accumulates until a whole audit is
    /// due.
    /// </summary>
    private static float s_lastUpkeep, s_auditCredit, s_dormantCredit;
    private static int s_frame = -1;
    /// <summary>
    /// s_seeded false makes the next Maintain reseed; s_broken, once set by Break, is never
    /// cleared; s_canDorm is true only when the OnEnable postfix was installed.
    /// </summary>
    private static bool s_seeded, s_foreign, s_extGated = true, s_installed, s_broken, s_canDorm;
    private static float s_nextForeignCheck;
    private static System.Reflection.MethodInfo s_inside, s_baseValue, s_getExtensions;
    private static AccessTools.FieldRef<CraftingStation, float> s_extTimer;
    private static int s_mismatchLogs;
    private static AccessTools.FieldRef<StealthSystem, float> s_lightUpdate;
    private static AccessTools.FieldRef<StealthSystem, Light[]> s_lights;
    private static long s_stealthRefreshTicks, s_stealthPlainTicks, s_stealthMaxTicks;
    private static float s_stampBefore;

    /// <summary>
    /// These counters are only incremented here and do not steer the index.
    /// </summary>
    public static long Queries, Proven, Fallbacks, Unpins, Audits, Wakes, Reshapes, LateRegistered;
    public static long VerifyChecks, VerifyMismatches;
    public static long StealthCalls, StealthRefreshCalls;
    public static int StealthLights;
    public static int Areas => s_recs.Count;
    public static int PinnedAreas => s_pinned.Count;
    public static int UnpinnedAreas => s_unpinned.Count;
    public static int DormantAreas => s_dormant.Count;
    public static int Cells => s_cells.Count;
    public static bool ForeignPatched => s_foreign;
    public static bool ExtensionsGated => s_extGated;
    /// <summary>
    /// Average milliseconds per call in which the light list was refreshed: 50,000 ticks over 10
    /// such calls with a 10,000,000 Hz Stopwatch give 5 ms in total, 0.5 ms each.
    /// </summary>
    public static double StealthRefreshMs => StealthRefreshCalls <= 0 ? 0
        : s_stealthRefreshTicks * 1000.0 / Stopwatch.Frequency / StealthRefreshCalls;
    /// <summary>
    /// Same average for the calls that did not refresh the list; zero when there were none.
    /// </summary>
    public static double StealthPlainMs => StealthCalls - StealthRefreshCalls <= 0 ? 0
        : s_stealthPlainTicks * 1000.0 / Stopwatch.Frequency / (StealthCalls - StealthRefreshCalls);
    public static double StealthMaxMs => s_stealthMaxTicks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// One-line status of the index, its counters and the light timing.
    /// </summary>
    public static string Describe() =>
        $"AreaIndex: on {Index.On}, foreign {s_foreign}, areas {s_recs.Count} (pinned {s_pinned.Count}, " +
        $"unpinned {s_unpinned.Count}, dormant {s_dormant.Count}, huge {s_huge.Count}), cells {s_cells.Count}, " +
        $"queries {Queries}, none answered {Proven}, to the game {Fallbacks}, audits {Audits}, unpins {Unpins}, " +
        $"wakes {Wakes}, reshapes {Reshapes} (gated {s_extGated}), late {LateRegistered}, " +
        $"verify {VerifyChecks}/{VerifyMismatches} mismatches; stealth light: calls {StealthCalls}, " +
        $"refreshes {StealthRefreshCalls}, lights {StealthLights}, refresh {StealthRefreshMs:F3} ms, " +
        $"plain {StealthPlainMs:F3} ms, max {StealthMaxMs:F3} ms";

    /// <summary>
    /// Looks up every method and field by reflection first; the index patches go in only when all
    /// the required EffectArea and CraftingStation members exist, and the light timing is tried on
    /// its own afterwards.
    /// </summary>
    private static void Install(Harmony harmony)
    {
        Type own = typeof(AreaIndexModule);
        s_inside = AccessTools.DeclaredMethod(typeof(EffectArea), nameof(EffectArea.IsPointInsideArea));
        s_baseValue = AccessTools.DeclaredMethod(typeof(EffectArea), nameof(EffectArea.GetBaseValue));
        System.Reflection.MethodInfo awake = AccessTools.DeclaredMethod(typeof(EffectArea), "Awake");
        System.Reflection.MethodInfo destroy = AccessTools.DeclaredMethod(typeof(EffectArea), "OnDestroy");
        System.Reflection.MethodInfo enable = AccessTools.DeclaredMethod(typeof(EffectArea), "OnEnable");
        s_getExtensions = AccessTools.DeclaredMethod(typeof(CraftingStation), nameof(CraftingStation.GetExtensions));
        try
        {
            System.Reflection.FieldInfo timer = AccessTools.DeclaredField(
                typeof(CraftingStation), "m_updateExtensionTimer");
            // The field ref is built only for a float field; otherwise s_extTimer stays null and
            // the second branch below leaves the game's queries alone.
            if (timer is { FieldType: { } type } && type == typeof(float))
                s_extTimer = AccessTools.FieldRefAccess<CraftingStation, float>("m_updateExtensionTimer");
        }
        catch (Exception)
        {
            s_extTimer = null;
        }

        // OnEnable is not required here; without it no area ever goes dormant.
        if (s_inside is null || s_baseValue is null || awake is null || destroy is null)
        {
            EnginePlugin.Log.LogWarning("AreaIndex: an EffectArea method is missing (game update?), " +
                "effect area queries stay as in the game.");
        }
        else if (s_getExtensions is null || s_extTimer is null)
        {
            EnginePlugin.Log.LogWarning("AreaIndex: CraftingStation.GetExtensions or " +
                "m_updateExtensionTimer is missing (game update?), effect area queries stay as in the game.");
        }
        else
        {
            harmony.Patch(awake, postfix: new HarmonyMethod(own, nameof(AwakeAfter)));
            harmony.Patch(destroy, prefix: new HarmonyMethod(own, nameof(DestroyBefore)) { priority = Priority.First });
            // The prefix runs first and the postfix last, so the two radius readings bracket
            // whatever other patches on GetExtensions change too.
            harmony.Patch(s_getExtensions,
                prefix: new HarmonyMethod(own, nameof(ExtensionsBefore)) { priority = Priority.First },
                postfix: new HarmonyMethod(own, nameof(ExtensionsAfter)) { priority = Priority.Last });
            if (enable is not null)
            {
                try
                {
                    // s_canDorm is set only after this patch succeeded, so CanDorm lets an area
                    // sleep only when OnEnable can wake it.
                    harmony.Patch(enable, postfix: new HarmonyMethod(own, nameof(EnableAfter)));
                    s_canDorm = true;
                }
                catch (Exception e)
                {
                    EnginePlugin.Log.LogWarning("AreaIndex: EffectArea.OnEnable not patched, inactive areas " +
                        "are tested like pending ones: " + e.Message);
                }
            }

            harmony.Patch(s_inside,
                prefix: new HarmonyMethod(own, nameof(InsideBefore)),
                postfix: new HarmonyMethod(own, nameof(InsideAfter)));
            harmony.Patch(s_baseValue,
                prefix: new HarmonyMethod(own, nameof(BaseValueBefore)),
                postfix: new HarmonyMethod(own, nameof(BaseValueAfter)));
            // s_installed is set after the query patches are in, and Usable checks it before any
            // query is answered from the grid.
            s_installed = true;
            Index.Switched += static _ => StandDown();
        }

        // A failure here only loses the timing; the index above is unaffected.
        try
        {
            System.Reflection.MethodInfo light = AccessTools.DeclaredMethod(typeof(StealthSystem), "GetLightLevel");
            s_lightUpdate = AccessTools.FieldRefAccess<StealthSystem, float>("m_lastLightListUpdate");
            s_lights = AccessTools.FieldRefAccess<StealthSystem, Light[]>("m_allLights");
            if (light is not null)
            {
                harmony.Patch(light,
                    prefix: new HarmonyMethod(own, nameof(LightBefore)) { priority = Priority.First },
                    postfix: new HarmonyMethod(own, nameof(LightAfter)) { priority = Priority.Last });
            }
        }
        catch (Exception e)
        {
            EnginePlugin.Log.LogWarning("AreaIndex: StealthSystem.GetLightLevel timing not installed: " + e.Message);
        }
    }

    // ---- the index ---------------------------------------------------------------------------

    private static void AwakeAfter(EffectArea __instance)
    {
        // After Break no new record is made; queries go to the game anyway.
        if (s_broken) return;
        try { Register(__instance, false); }
        catch (Exception e) { Break(e); }
    }

    private static void DestroyBefore(EffectArea __instance)
    {
        if (s_broken) return;
        try
        {
            // Unity's null check skips an already destroyed object, and an area with no record
            // needs nothing.
            if (__instance != null && s_recs.TryGetValue(__instance, out Rec r))
                Drop(r);
        }
        catch (Exception e) { Break(e); }
    }

    private static void EnableAfter(EffectArea __instance)
    {
        // Before the first reseed every record is queued by Reseed anyway, so an enable has
        // nothing to add.
        if (!s_seeded || s_broken) return;
        try
        {
            if (__instance != null && s_recs.TryGetValue(__instance, out Rec r))
                Wake(r);
        }
        catch (Exception e) { Break(e); }
    }

    // The radius of the station's area collider is read before and after GetExtensions; when it
    // changed, the areas on that collider are woken.
    private static void ExtensionsBefore(CraftingStation __instance, out float __state)
    {
        // NaN tells ExtensionsAfter that no radius was read, so it skips the comparison.
        __state = float.NaN;
        if (!s_seeded || s_broken) return;
        try
        {
            // While no other mod patches GetExtensions, calls whose timer is below ExtensionPeriod
            // return here without reading the radius.
            if (s_extGated && s_extTimer(__instance) < ExtensionPeriod) return;
            __state = RadiusOf(__instance.m_effectAreaCollider);
        }
        catch (Exception e) { Break(e); }
    }

    private static void ExtensionsAfter(CraftingStation __instance, float __state)
    {
        if (float.IsNaN(__state) || !s_seeded || s_broken) return;
        try
        {
            Collider c = __instance.m_effectAreaCollider;
            // A radius equal to the one read before means no reshape, and nothing is woken.
            if (c == null || RadiusOf(c).Equals(__state)) return;
            Reshapes++;
            s_areaBuf.Clear();
            // Every EffectArea on the collider's GameObject is woken if known, or registered as
            // late if not.
            c.GetComponents(s_areaBuf);
            for (int i = 0; i < s_areaBuf.Count; i++)
            {
                EffectArea a = s_areaBuf[i];
                if (s_recs.TryGetValue(a, out Rec r)) Wake(r);
                else Register(a, true);
            }
            s_areaBuf.Clear();
        }
        catch (Exception e) { s_areaBuf.Clear(); Break(e); }
    }

    /// <summary>
    /// Only sphere and capsule radii are compared; any other collider reads NaN, and
    /// ExtensionsBefore then stores NaN so the pair is skipped.
    /// </summary>
    private static float RadiusOf(Collider c)
    {
        if (c == null) return float.NaN;
        if (c is SphereCollider sphere) return sphere.radius;
        if (c is CapsuleCollider capsule) return capsule.radius;
        return float.NaN;
    }

    /// <summary>
    /// Per-area record: Pose, Raw and RawEmpty hold the latest sample, GoodPose and GoodRaw the
    /// latest sample with non-empty bounds, PinRaw the bounds it was pinned with and Box those
    /// bounds grown for the grid.
    /// </summary>
    private sealed class Rec
    {
        internal EffectArea Area;
        internal Transform Tr;
        internal GameObject Go;
        internal Collider[] Cols = Array.Empty<Collider>();
        internal int State;
        /// <summary>
        /// EverRigid, once set, keeps the record Loose for good.
        /// </summary>
        internal bool Sampled, EverRigid;
        internal Matrix4x4 Pose, GoodPose;
        internal Bounds Raw, GoodRaw, PinRaw, Box;
        internal bool RawEmpty, HasGood;
        internal bool Huge;
        /// <summary>
        /// AuditCount picks every eighth audit for a full Sample.
        /// </summary>
        internal int AuditCount;
        /// <summary>
        /// Index in s_unpinned, s_pinned or s_dormant; -1 when in none.
        /// </summary>
        internal int Slot = -1;
        /// <summary>
        /// Time at which the queued sample is due; only the entry carrying the current Stamp uses
        /// it.
        /// </summary>
        internal float Due;
        internal int Stamp; // bumps on every queueing and sleep; queued entries carry the stamp they were queued at
        /// <summary>
        /// Set by Drop; queued entries of a dead record are discarded in Drain.
        /// </summary>
        internal bool Dead;
        /// <summary>
        /// Grid keys the record was added under, so Unindex removes it from exactly those cells.
        /// </summary>
        internal readonly List<long> Keys = new();
    }

    /// <summary>
    /// Clears every structure and sets s_broken, which every patch checks first, so the index stays
    /// off for the rest of the session.
    /// </summary>
    private static void Break(Exception e)
    {
        if (s_broken) return;
        s_broken = true;
        s_seeded = false;
        EnginePlugin.Log?.LogError("AreaIndex: index failed, effect area queries go to the game for the rest of the session: " + e);
        s_firstQ.Clear(); s_stableQ.Clear(); s_looseQ.Clear();
        s_recs.Clear(); s_cells.Clear();
        s_pinned.Clear(); s_unpinned.Clear(); s_dormant.Clear(); s_huge.Clear();
        s_freeLists.Clear();
    }

    /// <summary>
    /// Leaves the records in place; clearing s_seeded makes the next Maintain reseed and requeue
    /// every one of them.
    /// </summary>
    private static void StandDown()
    {
        s_seeded = false;
        s_firstQ.Clear(); s_stableQ.Clear(); s_looseQ.Clear();
    }

    /// <summary>
    /// New areas start Pending in s_unpinned, so MayHit treats them as a possible hit until they
    /// are sampled.
    /// </summary>
    private static void Register(EffectArea area, bool late)
    {
        if (area == null || s_recs.ContainsKey(area)) return;
        Rec r = new() { Area = area, Tr = area.transform, State = Pending };
        s_recs.Add(area, r);
        Add(s_unpinned, r);
        if (late) LateRegistered++;
        // Before the first Reseed nothing is queued; Reseed queues every record itself.
        if (s_seeded) Queue(s_firstQ, r, 0f);
    }

    /// <summary>
    /// Dead makes any queue entries stale, and the record leaves whichever list its state puts it
    /// in.
    /// </summary>
    private static void Drop(Rec r)
    {
        r.Dead = true;
        s_recs.Remove(r.Area);
        // Loose and Pending records are both kept in s_unpinned.
        if (r.State == Pinned) Unindex(r);
        else if (r.State == Dormant) RemoveAt(s_dormant, r);
        else RemoveAt(s_unpinned, r);
    }

    /// <summary>
    /// Puts a known area back to Pending with an immediate sample, undoing a pin or a sleep; a
    /// Loose area stays in s_unpinned and turns Loose again at its next sample since EverRigid
    /// stays set.
    /// </summary>
    private static void Wake(Rec r)
    {
        if (!s_seeded || r.Dead) return;
        if (r.State == Pending && !r.Sampled) return; // its first measurement is already queued
        if (r.State == Pinned) { Unindex(r); Add(s_unpinned, r); }
        else if (r.State == Dormant) { RemoveAt(s_dormant, r); Add(s_unpinned, r); }
        r.State = Pending; r.Sampled = false;
        Wakes++;
        Queue(s_firstQ, r, 0f);
    }

    // Only for an area whose colliders were just measured empty while its GameObject is inactive;
    // EffectArea.OnEnable or the dormant audit wakes it again.
    private static void Sleep(Rec r) { r.State = Dormant; r.Stamp++; Add(s_dormant, r); }

    /// <summary>
    /// Only an enabled area on an inactive GameObject may sleep, and only when OnEnable was patched
    /// to wake it.
    /// </summary>
    private static bool CanDorm(Rec r) => s_canDorm && r.Go is not null && !r.Go.activeInHierarchy
        && r.Area.enabled;

    /// <summary>
    /// Takes a pinned area out of the grid, records the new sample and waits StableSeconds for a
    /// second, equal one.
    /// </summary>
    private static void Repend(Rec r, Matrix4x4 pose, Bounds raw, bool empty, float now)
    {
        Unindex(r);
        Add(s_unpinned, r);
        Note(r, pose, raw, empty);
        Queue(s_stableQ, r, now + StableSeconds);
    }

    /// <summary>
    /// Empty samples leave GoodPose and GoodRaw unchanged, so the last non-empty bounds stay
    /// available for pinning.
    /// </summary>
    private static void Note(Rec r, Matrix4x4 pose, Bounds raw, bool empty)
    {
        r.Sampled = true;
        r.Pose = pose;
        r.Raw = raw;
        r.RawEmpty = empty;
        if (!empty) { r.GoodPose = pose; r.GoodRaw = raw; r.HasGood = true; }
    }

    /// <summary>
    /// Bumping Stamp makes every earlier queue entry of the record stale, so a record has at most
    /// one live entry across the three queues.
    /// </summary>
    private static void Queue(Queue<Queued> queue, Rec r, float due)
    {
        r.Due = due;
        r.Stamp++;
        queue.Enqueue(new Queued { Rec = r, Stamp = r.Stamp });
    }

    /// <summary>
    /// Reads every collider on the area's GameObject and unions their world bounds into raw; rigid
    /// is set when any collider has an attached rigidbody.
    /// </summary>
    private static void Sample(Rec r, out Matrix4x4 pose, out Bounds raw, out bool empty, out bool rigid)
    {
        r.Go ??= r.Area.gameObject;
        s_cols.Clear();
        r.Area.GetComponents(s_cols);
        // The array is replaced only when the collider set or its order changed, and Peek keeps
        // reading the same array between full samples.
        if (!SameColliders(r.Cols, s_cols)) r.Cols = s_cols.ToArray();
        s_cols.Clear();
        // The pose is the full local-to-world matrix, so any move, turn or scale change makes it
        // unequal.
        pose = r.Tr.localToWorldMatrix;
        raw = default;
        empty = true;
        rigid = false;
        foreach (Collider c in r.Cols)
        {
            if (c == null) continue;
            if (c.attachedRigidbody != null) rigid = true;
            Bounds b = c.bounds;
            // Bounds reported as zero-size at the world origin are treated as no bounds at all.
            if (IsEmpty(b)) continue;
            if (empty) { raw = b; empty = false; }
            else raw.Encapsulate(b);
        }
    }

    // Same reading as Sample without the collider lookup and the rigidbody test.
    private static void Peek(Rec r, out Matrix4x4 pose, out Bounds raw, out bool empty)
    {
        pose = r.Tr.localToWorldMatrix;
        raw = default;
        empty = true;
        foreach (Collider c in r.Cols)
        {
            if (c == null) continue;
            Bounds b = c.bounds;
            if (IsEmpty(b)) continue;
            if (empty) { raw = b; empty = false; }
            else raw.Encapsulate(b);
        }
    }

    /// <summary>
    /// Checks the area's own transform and its parents, inactive ones included, for a rigidbody.
    /// </summary>
    private static bool RigidOutOfScene(Rec r) => r.Tr.GetComponentInParent<Rigidbody>(true) != null;

    /// <summary>
    /// Order-sensitive reference comparison of the cached array with the current GetComponents
    /// result.
    /// </summary>
    private static bool SameColliders(Collider[] have, List<Collider> now)
    {
        if (have.Length != now.Count) return false;
        for (int i = 0; i < have.Length; i++)
            if (!ReferenceEquals(have[i], now[i])) return false;
        return true;
    }

    /// <summary>
    /// Only exactly zero extents at exactly the origin count as empty; a zero-size bound anywhere
    /// else still counts.
    /// </summary>
    private static bool IsEmpty(Bounds b)
    {
        Vector3 e = b.extents;
        Vector3 c = b.center;
        return e.x == 0f && e.y == 0f && e.z == 0f && c.x == 0f && c.y == 0f && c.z == 0f;
    }

    /// <summary>
    /// Runs at most once per frame, from the first query in it, and does all the index upkeep.
    /// </summary>
    private static void Maintain()
    {
        int frame = Time.frameCount;
        if (frame == s_frame) return;
        s_frame = frame;
        float now = Time.unscaledTime;
        // Reseed leaves every area Pending, so queries go to the game until the areas are pinned
        // again.
        if (!s_seeded) Reseed(now);

        int budget = PendingPerFrame;
        Drain(s_firstQ, now, ref budget);
        Drain(s_stableQ, now, ref budget);
        Drain(s_looseQ, now, ref budget);

        float dt = now - s_lastUpkeep;
        s_lastUpkeep = now;
        // !(dt >= 0f) also catches NaN.
        if (!(dt >= 0f)) dt = 0f;
        else if (dt > 1f) dt = 1f; // a hitch does not turn into a burst of checks
        // For example, 200 pinned areas and a 0.02 s frame earn 200 * 0.02 / 4 = 1 audit, plus 4
        // for each 'no area' answer since the last Maintain, with the total capped at
        // AuditPerFrame.
        s_auditCredit = Math.Min(AuditPerFrame,
            s_auditCredit + s_pinned.Count * dt / AuditCycleSeconds + AuditPerAnswer * s_answered);
        s_dormantCredit = Math.Min(DormantAuditPerFrame, s_dormantCredit + s_dormant.Count * dt / AuditCycleSeconds);
        s_answered = 0;
        AuditPinned(now);
        AuditDormant();
        Sweep(EffectArea.Instances, ref s_sweepAt);
        SweepAll(EffectArea.GetAllAreas(), ref s_sweepAllAt);
    }

    private static void AuditPinned(float now)
    {
        // Only whole credits are spent; the fraction carries over to the next frame.
        int budget = Math.Min((int)s_auditCredit, s_pinned.Count);
        s_auditCredit -= budget;
        while (budget-- > 0)
        {
            if (s_auditAt >= s_pinned.Count) s_auditAt = 0;
            Rec r = s_pinned[s_auditAt++];
            // Drop swaps the last record into this slot, so the cursor steps back to measure that
            // one.
            if (r.Area == null) { Drop(r); s_auditAt--; continue; }
            Audits++;
            // One audit in eight samples the area fully, the others only peek at its pose and bounds.
            Matrix4x4 p;
            Bounds b;
            bool e;
            bool rigid = false;
            // Peek reuses r.Cols and skips the rigidbody test, so an added collider or an attached
            // rigidbody is only seen at the full sample.
            if ((++r.AuditCount & 7) == 0)
                Sample(r, out p, out b, out e, out rigid);
            else
                Peek(r, out p, out b, out e);
            // Unchanged means the same pose, no rigidbody, and bounds equal to the pinned ones or
            // empty; empty counts too because an area may have been pinned with its last good
            // bounds.
            if (!rigid && p.Equals(r.Pose) && (e || b.Equals(r.PinRaw)))
            {
                // A pinned area whose colliders went empty while its GameObject is inactive goes dormant.
                if (!e || !CanDorm(r)) continue;
                Unindex(r);
                Sleep(r);
                s_auditAt--; // the entry that took this slot is the next one to measure
                continue;
            }
            // Any change puts the area back to Pending with this sample as the first of the two
            // equal ones it needs.
            Unpins++;
            Repend(r, p, b, e, now);
            s_auditAt--;
        }
    }

    // Dormant areas that may no longer sleep are woken, bounded by DormantAuditPerFrame through the budget.
    private static void AuditDormant()
    {
        // Only whole credits are spent, and the cursor wraps to the start of the list.
        int budget = Math.Min((int)s_dormantCredit, s_dormant.Count);
        s_dormantCredit -= budget;
        while (budget-- > 0)
        {
            if (s_dormantAt >= s_dormant.Count) s_dormantAt = 0;
            Rec r = s_dormant[s_dormantAt++];
            if (r.Area == null) { Drop(r); s_dormantAt--; continue; }
            // An area that may still sleep stays; one whose GameObject is active again or whose
            // EffectArea was disabled is woken.
            if (CanDorm(r)) continue;
            Wake(r);
            s_dormantAt--; // its slot was filled from the end of the list
        }
    }

    /// <summary>
    /// Each resample uses one unit of the shared budget; stale entries are discarded without using
    /// any.
    /// </summary>
    private static void Drain(Queue<Queued> queue, float now, ref int budget)
    {
        while (queue.Count > 0 && budget > 0)
        {
            Queued q = queue.Peek();
            if (q.Rec.Dead || q.Stamp != q.Rec.Stamp) { queue.Dequeue(); continue; } // stale
            // Within one queue every entry gets the same delay from a non-decreasing time, so
            // entries are in due order and the first one not yet due ends the drain.
            if (q.Rec.Due > now) break;
            queue.Dequeue();
            budget--;
            Resample(q.Rec, now);
        }
    }

    /// <summary>
    /// Compares a fresh sample with the previous one and picks the next state: Dormant, Loose,
    /// Pinned or Pending again.
    /// </summary>
    private static void Resample(Rec r, float now)
    {
        if (r.Area == null) { Drop(r); return; }
        Sample(r, out Matrix4x4 pose, out Bounds raw, out bool empty, out bool rigid);
        // Same needs an earlier sample with an equal pose and either both samples empty or both
        // non-empty with equal bounds.
        bool same = r.Sampled && pose.Equals(r.Pose)
            && (empty ? r.RawEmpty : !r.RawEmpty && raw.Equals(r.Raw));
        Note(r, pose, raw, empty);
        // RemoveAt comes before Sleep here because a record being resampled sits in s_unpinned.
        if (empty && CanDorm(r)) // a switched off EffectArea
        {
            RemoveAt(s_unpinned, r);
            Sleep(r);
            return;
        }

        // When no collider gave bounds, the sample says nothing about a rigidbody, so the
        // transform and its parents are searched instead; once EverRigid is set this search is not
        // repeated.
        if (!rigid && empty && !r.EverRigid && RigidOutOfScene(r)) rigid = true;
        if (rigid) r.EverRigid = true; // sticky: a switch that only turns the collider on stays loose
        // Loose records stay in s_unpinned and are resampled every LooseResampleSeconds, so MayHit
        // tests their live bounds with LooseMargin.
        if (r.EverRigid)
        {
            r.State = Loose;
            Queue(s_looseQ, r, now + LooseResampleSeconds);
        }
        else if (same && !empty) Pin(r, raw);
        else if (same && r.HasGood && r.GoodPose.Equals(pose)) Pin(r, r.GoodRaw);
        else { r.State = Pending; Queue(s_stableQ, r, now + StableSeconds); }
    }

    /// <summary>
    /// Grows the bounds a little, then files the record under every XZ cell the grown box touches,
    /// or in s_huge.
    /// </summary>
    private static void Pin(Rec r, Bounds raw)
    {
        RemoveAt(s_unpinned, r);
        r.State = Pinned;
        r.PinRaw = raw;
        r.AuditCount = 0;
        Bounds grown = raw;
        // Bounds.Expand grows the size by the amount, half on each side: extents (10, 10, 10) have
        // magnitude about 17.32, so the size grows by 0.1 + 0.069 = 0.169.
        grown.Expand(0.1f + 0.004f * raw.extents.magnitude);
        r.Box = grown;
        Add(s_pinned, r);
        // CellOf floors, so -0.5 lands in cell -1 and 40 in cell 1.
        int minX = CellOf(grown.min.x), maxX = CellOf(grown.max.x);
        int minZ = CellOf(grown.min.z), maxZ = CellOf(grown.max.z);
        // The product is taken in long so a vast box cannot overflow int; a box from -150 to 150
        // in X and Z covers cells -5 to 4, 10 by 10 = 100 cells, and goes to s_huge.
        if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > MaxCellsPerArea)
        {
            r.Huge = true;
            s_huge.Add(r);
            return;
        }
        for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                long key = Key(x, z);
                if (!s_cells.TryGetValue(key, out List<Rec> list))
                {
                    // Emptied cell lists from Unindex are reused before a new list is made.
                    list = s_freeLists.Count > 0 ? s_freeLists.Pop() : new List<Rec>();
                    s_cells.Add(key, list);
                }
                list.Add(r);
                r.Keys.Add(key);
            }
    }

    /// <summary>
    /// Removes the record from s_pinned, s_huge and each of its cells, leaving it in no list;
    /// callers that keep the record add it to s_unpinned or put it to sleep afterwards.
    /// </summary>
    private static void Unindex(Rec r)
    {
        RemoveAt(s_pinned, r);
        if (r.Huge) { s_huge.Remove(r); r.Huge = false; }
        foreach (long key in r.Keys)
            if (s_cells.TryGetValue(key, out List<Rec> list))
            {
                list.Remove(r);
                if (list.Count == 0) { s_cells.Remove(key); s_freeLists.Push(list); }
            }
        r.Keys.Clear();
        r.State = Pending;
    }

    /// <summary>
    /// Registers every area the game lists, then returns every record to Pending with an immediate
    /// sample.
    /// </summary>
    private static void Reseed(float now)
    {
        s_seeded = true;
        s_firstQ.Clear(); s_stableQ.Clear(); s_looseQ.Clear();
        s_auditCredit = 0f; s_dormantCredit = 0f; s_answered = 0;
        s_lastUpkeep = now;
        foreach (EffectArea a in EffectArea.GetAllAreas()) Register(a, false);
        foreach (IMonoUpdater u in EffectArea.Instances) if (u is EffectArea a) Register(a, false);
        // The values are copied because Drop removes entries from s_recs during the loop.
        foreach (Rec r in new List<Rec>(s_recs.Values))
        {
            if (r.Area == null) { Drop(r); continue; }
            if (r.State == Pinned) { Unindex(r); Add(s_unpinned, r); }
            else if (r.State == Dormant) { RemoveAt(s_dormant, r); Add(s_unpinned, r); }
            r.State = Pending;
            r.Sampled = false;
            // Register above may already have queued this record; the new stamp makes that entry
            // stale.
            Queue(s_firstQ, r, 0f);
        }
    }

    /// <summary>
    /// Walks up to SweepPerFrame entries of EffectArea.Instances each frame, wrapping around, and
    /// registers any area the patches missed as late.
    /// </summary>
    private static void Sweep(List<IMonoUpdater> list, ref int at)
    {
        int n = Math.Min(SweepPerFrame, list.Count);
        while (n-- > 0)
        {
            if (at >= list.Count) at = 0;
            if (list[at++] is EffectArea a && a != null && !s_recs.ContainsKey(a))
                Register(a, true);
        }
    }

    /// <summary>
    /// The same walk over EffectArea.GetAllAreas with its own cursor.
    /// </summary>
    private static void SweepAll(List<EffectArea> list, ref int at)
    {
        int n = Math.Min(SweepPerFrame, list.Count);
        while (n-- > 0)
        {
            if (at >= list.Count) at = 0;
            EffectArea a = list[at++];
            if (a != null && !s_recs.ContainsKey(a)) Register(a, true);
        }
    }

    // ---- queries -------------------------------------------------------------------------------

    private static bool MayHit(Vector3 p, float radius, EffectArea.Type type)
    {
        // The slack grows with the point's distance from the origin: at p = (5000, 30, -3000) and
        // radius 0, reach is 0.02 + 2e-6 * 8030, about 0.036.
        float reach = radius + 0.02f + 2e-6f * (Math.Abs(p.x) + Math.Abs(p.y) + Math.Abs(p.z));

        // Only the cells touched in X and Z by the square of side 2 * reach around p are looked
        // up.
        int x0 = CellOf(p.x - reach), x1 = CellOf(p.x + reach);
        int z0 = CellOf(p.z - reach), z1 = CellOf(p.z + reach);
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
                if (s_cells.TryGetValue(Key(x, z), out List<Rec> list))
                    for (int i = 0; i < list.Count; i++)
                    {
                        Rec r = list[i];
                        // Any bit shared between the area's type and the asked type makes the area
                        // relevant.
                        if ((r.Area.m_type & type) != 0 && Hits(r.Box, p, reach)) return true;
                    }

        for (int i = 0; i < s_huge.Count; i++)
        {
            Rec r = s_huge[i];
            if ((r.Area.m_type & type) != 0 && Hits(r.Box, p, reach)) return true;
        }

        // Unpinned areas have no grid entry, so the live collider bounds of each one are tested
        // directly, within the limits here.
        if (s_unpinned.Count > UnpinnedScanLimit) return true; // mid startup flood or a mod's burst
        int matched = 0;
        for (int i = 0; i < s_unpinned.Count; i++)
        {
            Rec r = s_unpinned[i];
            if ((r.Area.m_type & type) == 0) continue;
            // An area not sampled since its registration or last wake has no measured colliders
            // yet and counts as a possible hit.
            if (!r.Sampled) return true;
            bool counted = false;
            foreach (Collider c in r.Cols)
            {
                if (c == null) continue;
                Bounds b = c.bounds;
                if (IsEmpty(b)) continue;
                // Each area with at least one non-empty collider counts once toward
                // UnpinnedMatchLimit.
                if (!counted && ++matched > UnpinnedMatchLimit) return true;
                counted = true;
                if (Hits(b, p, reach + LooseMargin)) return true;
            }
        }

        // Dormant areas are never tested; reaching here means no pinned, huge or unpinned area of
        // this type is within reach.
        return false;
    }

    /// <summary>
    /// Squared distance from p to the nearest point of the box, zero inside it, against reach
    /// squared: with max.x 10, p.x 13 and the other axes inside, 9 &lt;= 9 for reach 3 is a hit.
    /// </summary>
    private static bool Hits(Bounds box, Vector3 p, float reach)
    {
        Vector3 lo = box.min, hi = box.max;
        float dx = p.x < lo.x ? lo.x - p.x : p.x > hi.x ? p.x - hi.x : 0f;
        float dy = p.y < lo.y ? lo.y - p.y : p.y > hi.y ? p.y - hi.y : 0f;
        float dz = p.z < lo.z ? lo.z - p.z : p.z > hi.z ? p.z - hi.z : 0f;
        return dx * dx + dy * dy + dz * dz <= reach * reach;
    }

    // True where the grid may answer: installed, not broken, a sane point and radius, and no
    // foreign patches on the two questions.
    private static bool Usable(Vector3 p, float radius)
    {
        // NaN compares false with anything, Infinity passes most comparisons: a caller's bug
        // neither of the two can decide.
        if (!s_installed || s_broken || !(radius >= 0f) || float.IsInfinity(radius)
            || float.IsNaN(p.x + p.y + p.z) || float.IsInfinity(p.x + p.y + p.z))
            return false;
        // Foreign patches are looked up at most once every ForeignCheckSeconds.
        float now = Time.unscaledTime;
        if (now >= s_nextForeignCheck) CheckForeign(now);
        return !s_foreign;
    }

    // Returning true runs the game's query; false answers 'no area' without it.
    private static bool InsideBefore(Vector3 p, EffectArea.Type type, float radius,
        ref EffectArea __result, out bool __state)
    {
        // __state tells the postfix whether this call is a Verify comparison.
        __state = false;
        // Burning queries with a radius of exactly 0.25 always run the game's query.
        if (!Index.On || (type == EffectArea.Type.Burning && radius.Equals(0.25f))
            || !Usable(p, radius))
            return true;
        Queries++;
        try
        {
            // Maintain runs before MayHit so this frame's samples and audits are already in the
            // grid.
            Maintain();
            if (MayHit(p, radius, type))
            {
                Fallbacks++;
                return true;
            }
        }
        catch (Exception e) { Break(e); return true; }
        // Each answered query adds AuditPerAnswer to the next Maintain's audit credit.
        s_answered++;
        // Lab: the game's query runs too, its answer is used, and the two are compared.
        if (Verify.On)
        {
            __state = true;
            return true;
        }
        Proven++;
        // A false return skips the game's method, and the null __result becomes its answer.
        __result = null;
        return false;
    }

    /// <summary>
    /// Runs after every call; when the prefix answered, __result is null and __state false, so
    /// nothing happens.
    /// </summary>
    private static void InsideAfter(EffectArea __result, bool __state, Vector3 p, EffectArea.Type type, float radius)
    {
        if (__state)
        {
            VerifyChecks++;
            if (__result is not null) Mismatch($"IsPointInsideArea({p}, {type}, {radius}) returned '{__result}' where the index found none");
        }

        // An area the game found that the index does not know yet is registered.
        if (__result is not null && Index.On && !s_broken && __result != null && !s_recs.ContainsKey(__result))
        {
            // Reaching here needs an area that passes both the reference and Unity's null test and
            // that has no record yet.
            try { Register(__result, true); }
            catch (Exception e) { Break(e); }
        }
    }

    /// <summary>
    /// Same flow as InsideBefore for the PlayerBase type, answering 0 when no such area is within
    /// reach.
    /// </summary>
    private static bool BaseValueBefore(Vector3 p, float radius, ref int __result, out bool __state)
    {
        __state = false;
        if (!Index.On || !Usable(p, radius)) return true;
        Queries++;
        try
        {
            Maintain();
            if (MayHit(p, radius, EffectArea.Type.PlayerBase))
            {
                Fallbacks++;
                return true;
            }
        }
        catch (Exception e) { Break(e); return true; }
        s_answered++;
        if (Verify.On)
        {
            __state = true;
            return true;
        }
        Proven++;
        // 0 becomes the result of the skipped game method.
        __result = 0;
        return false;
    }

    private static void BaseValueAfter(int __result, bool __state, Vector3 p, float radius)
    {
        if (!__state) return;
        VerifyChecks++;
        if (__result != 0) Mismatch($"GetBaseValue({p}, {radius}) returned {__result} where the index found none");
    }

    private static void Mismatch(string what)
    {
        VerifyMismatches++;
        // Only the first 20 mismatches are logged; the count keeps going.
        if (s_mismatchLogs++ < 20) EnginePlugin.Log?.LogWarning("AreaIndexVerify: " + what);
    }

    /// <summary>
    /// Reads the Harmony patch lists of the two queries and of GetExtensions; if reading throws,
    /// queries go to the game and every GetExtensions call is watched.
    /// </summary>
    private static void CheckForeign(float now)
    {
        s_nextForeignCheck = now + ForeignCheckSeconds;
        bool foreign;
        bool extGated;
        try
        {
            foreign = Foreign(Harmony.GetPatchInfo(s_inside)) || Foreign(Harmony.GetPatchInfo(s_baseValue));
            extGated = s_getExtensions != null && !Foreign(Harmony.GetPatchInfo(s_getExtensions));
        }
        catch (Exception) { foreign = true; extGated = false; }
        if (foreign != s_foreign)
            EnginePlugin.Log?.LogWarning(foreign
                ? "AreaIndex: another mod patches EffectArea.IsPointInsideArea or GetBaseValue; queries go to the game."
                : "AreaIndex: no foreign patches any more; every area is re-checked before it is used.");
        // Turning foreign stands the index down, so when the foreign patches leave, the next query
        // reseeds and every area is sampled again before it is used.
        if (foreign && !s_foreign) StandDown();
        s_foreign = foreign;
        if (extGated != s_extGated)
            EnginePlugin.Log?.LogInfo(extGated
                ? "AreaIndex: CraftingStation.GetExtensions is the game's again; its reshape branch is watched."
                : "AreaIndex: another mod patches CraftingStation.GetExtensions; every call of it is watched for a reshape.");
        s_extGated = extGated;
    }

    // Patches of this plugin and of its lab do not count as foreign.
    private static bool Foreign(Patches info)
    {
        // A method with no patch info has no foreign patches.
        if (info == null) return false;
        return Foreign(info.Prefixes) || Foreign(info.Postfixes) || Foreign(info.Transpilers)
            || Foreign(info.Finalizers) || Foreign(info.ILManipulators);
    }

    private static bool Foreign(IEnumerable<Patch> patches)
    {
        if (patches == null) return false;
        // A patch with no owner id counts as foreign.
        foreach (Patch p in patches)
            if (p.owner != "valheim.dorlavan.engine" &&
                (p.owner == null || !p.owner.StartsWith(LabOwners, StringComparison.Ordinal)))
                return true;
        return false;
    }

    // ---- time of the light loop ------------------------------------------------------------------

    private static void LightBefore(StealthSystem __instance, out long __state)
    {
        // The light-list update stamp from before the call is kept so LightAfter can tell whether
        // this call refreshed the list.
        s_stampBefore = s_lightUpdate != null && __instance != null ? s_lightUpdate(__instance) : 0f;
        __state = Stopwatch.GetTimestamp();
    }

    private static void LightAfter(StealthSystem __instance, long __state)
    {
        if (__instance == null) return;
        // Raw Stopwatch ticks; the properties divide by Stopwatch.Frequency to get milliseconds.
        long ticks = Stopwatch.GetTimestamp() - __state;
        StealthCalls++;
        if (ticks > s_stealthMaxTicks) s_stealthMaxTicks = ticks;
        Light[] lights = s_lights == null ? null : s_lights(__instance);
        if (lights != null) StealthLights = lights.Length;
        // A changed stamp marks a call that rebuilt the light list, and its time goes to the
        // refresh total.
        if (s_lightUpdate != null && s_lightUpdate(__instance) != s_stampBefore)
        {
            StealthRefreshCalls++;
            s_stealthRefreshTicks += ticks;
        }
        else
        {
            s_stealthPlainTicks += ticks;
        }
    }

    // ---- helpers -------------------------------------------------------------------------------

    private static int CellOf(float v) => (int)Math.Floor(v / CellSize);
    /// <summary>
    /// X fills the high 32 bits and z, cast to uint, the low 32, so distinct cell pairs give
    /// distinct keys: Key(1, -1) is 0x1FFFFFFFF.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

    /// <summary>
    /// Records the index the record will have, for RemoveAt.
    /// </summary>
    private static void Add(List<Rec> list, Rec r)
    {
        r.Slot = list.Count;
        list.Add(r);
    }

    /// <summary>
    /// Swap-removal: the last record moves into the freed slot and gets its new Slot, so removal
    /// costs O(1) but changes the order.
    /// </summary>
    private static void RemoveAt(List<Rec> list, Rec r)
    {
        int i = r.Slot;
        // A slot that does not hold this record means the record is not in this list, and nothing
        // changes.
        if (i < 0 || i >= list.Count || list[i] != r) return;
        int last = list.Count - 1;
        if (i != last)
        {
            list[i] = list[last];
            list[i].Slot = i;
        }
        list.RemoveAt(last);
        r.Slot = -1;
    }

    /// <summary>
    /// A queue entry is live only while Stamp equals its record's Stamp.
    /// </summary>
    private struct Queued
    {
        internal Rec Rec;
        internal int Stamp;
    }

    /// <summary>
    /// Keys match by object identity and the runtime's identity hash rather than by
    /// UnityEngine.Object's overridden Equals and GetHashCode.
    /// </summary>
    private sealed class ByReference : IEqualityComparer<EffectArea>
    {
        internal static readonly ByReference Instance = new();
        public bool Equals(EffectArea a, EffectArea b) => ReferenceEquals(a, b);
        public int GetHashCode(EffectArea a) => RuntimeHelpers.GetHashCode(a);
    }
}
