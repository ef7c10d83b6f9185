/*
 * Reshapes the game's object streaming with Harmony patches on ZNetScene. NearPrefix and
 * DistantPrefix take over the game's creation passes: uncreated ZDOs are gathered into a bounded
 * selection in the game's order and created under a per-frame time budget. UpdatePostfix continues
 * the remainder each frame through Between. A transpiler turns RemoveObjects' Destroy call into
 * Retire, which queues deferrable objects; the finalizer deactivates them and unlists them from
 * registries, and Drain destroys them oldest first. All state is static and shared, and
 * CheckForeign makes either half step aside while another owner patches the same methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan.Engine;

// Keeps the creation of objects coming into range (the game's CreateObject, incl. their Instantiate) within
// a time budget per frame instead of a count per pass, and defers the destruction of objects going out of
// range to a queue that destroys a few per frame.
[EngineModule]
public static class SpawnBudgetModule
{
    /// <summary>
    /// Gates the creation half: CreationActive requires it, and switching it either way (handler in
    /// Install) resets all pass state; switching it on also clears the give-up flag.
    /// </summary>
    private static readonly Feature s_spawn = Features.Register("SpawnBudget", false,
        "Objects coming into range are made nearest-first (the game's order) under a time budget per frame "
        + "instead of max(pending/100, 10) per 30 Hz pass after a full sort (ZNetScene.CreateObjectsSorted/CreateDistantObjects).");

    /// <summary>
    /// Gates the removal half; switching it off flushes the queue at once, and switching it on
    /// clears the give-up flag.
    /// </summary>
    private static readonly Feature s_despawn = Features.Register("DespawnBudget", false,
        "Objects going out of range leave the game's table at once, as in the game, but are deactivated and "
        + "then destroyed a few per frame instead of all in one frame (ZNetScene.RemoveObjects).");

    /// <summary>
    /// Verify runs from DistantPostfix only while this is on; switching it clears the starve
    /// bookkeeping and schedules the next check immediately.
    /// </summary>
    private static readonly Feature s_verify = Features.Register("SpawnBudgetVerify", false,
        "Lab: once a second checks every near/distant ZDO the game would instantiate has an instance after "
        + "settling, none waits too long, and queued removals are deactivated and never coexist with a new "
        + "instance; counts and logs differences.");

    // Three budgets: while loading (no local player or teleporting) LoadingBudgetMs; while the nearest pending
    // object is within ArrivalRadius ArrivalBudgetMs; elsewhere BudgetMs.
    public static float BudgetMs = 3f;
    public static float ArrivalBudgetMs = 8f;
    public static float ArrivalRadius = 32f;     // the arrival budget applies when the nearest pending object is closer
    public static float LoadingBudgetMs = 50f;   // no local player yet or teleporting
    public static float DestroyBudgetMs = 2f;            // removal queue: time per frame
    public static float DestroyLoadingBudgetMs = 50f;
    /// <summary>
    /// Ceiling for the catch-up term in DrainBudget only; the hurry-scaled base budget can exceed
    /// it, e.g. loading with a head two seconds old gives 50 × 4 = 200 ms.
    /// </summary>
    public static float DrainCatchUpMaxMs = 16f;
    /// <summary>
    /// Resolved at type load; Install throws if any of the first four is null, and the transpiler
    /// matches call sites against them.
    /// </summary>
    private static readonly MethodInfo s_getGameObject = AccessTools.PropertyGetter(typeof(Component), nameof(Component.gameObject));
    private static readonly MethodInfo s_objectDestroy = AccessTools.Method(typeof(Object), nameof(Object.Destroy), new[] { typeof(Object) });
    private static readonly MethodInfo s_getZdo = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.GetZDO));
    private static readonly MethodInfo s_retire = AccessTools.Method(typeof(SpawnBudgetModule), nameof(Retire));
    /// <summary>
    /// Read by reflection in Unlabeled; if it is null, every instruction counts as unlabeled.
    /// </summary>
    private static readonly FieldInfo s_labels = AccessTools.Field(typeof(CodeInstruction), "labels");

    /// <summary>
    /// HaveTime lets this many creations through per frame whatever the budget, so a single
    /// creation slower than the budget still makes progress.
    /// </summary>
    private const int MinCreatePerFrame = 1;
    /// <summary>
    /// Drain destroys at least this many before it consults the budget, and its overdue cap never
    /// falls below this.
    /// </summary>
    private const int MinDestroyPerFrame = 4;
    /// <summary>
    /// Lower and upper clamp of SelectCap's K, the selection size per pass.
    /// </summary>
    private const int MinSelect = 32;
    private const int MaxSelect = 16384;
    /// <summary>
    /// Between only continues the last pass's buffers within this many seconds of that pass.
    /// </summary>
    private const float PassStale = 0.25f;
    private const float PatchCheckSeconds = 5f;
    /// <summary>
    /// DrainBudget thresholds: a queue head at least 2 s old multiplies the base budget by 4; at 10
    /// s entries count as overdue, and Drain may exceed its budget for them.
    /// </summary>
    private const float DrainHurryAge = 2f;
    private const float DrainHurryFactor = 4f;
    private const float DrainAllAge = 10f;
    /// <summary>
    /// Tick clamps each frame's advance of the drain clock to this, so a long stall ages queued
    /// objects by at most half a second.
    /// </summary>
    private const float MaxClockStep = 0.5f;
    /// <summary>
    /// VerifyQueue scans the components of at most this many queued objects per check.
    /// </summary>
    private const int VerifyDeepPerCheck = 256;
    private const float VerifyPeriod = 1f;
    private const float VerifyIdle = 1f;

    // Running average of one creation's cost; kept across scenes.
    public static double LabAvgCreateMs = 0.25;
    /// <summary>
    /// Destroy-cost average, weight 0.02 per object in Drain; DrainBudget turns it into a catch-up
    /// budget.
    /// </summary>
    public static double LabAvgDestroyMs = 0.1;

    private static MethodInfo s_sortedMethod;
    private static MethodInfo s_distantMethod;
    private static MethodInfo s_removeMethod;
    /// <summary>
    /// Delegate over the game's CreateObject; CreateOne calls it directly instead of the game's
    /// pass loop.
    /// </summary>
    private static Func<ZNetScene, ZDO, GameObject> s_createObject;
    /// <summary>
    /// Null when the field is missing; Gather then asks zone readiness for every near object.
    /// </summary>
    private static AccessTools.FieldRef<ZoneSystem, Dictionary<Vector2s, List<ZDO>>>? s_loadingOf;

    /// <summary>
    /// Set only after all patches were applied; UpdatePostfix, SceneEndPostfix, DistantPostfix and
    /// the two Active checks return early without it.
    /// </summary>
    private static bool s_installed;
    private static bool s_transpiled;          // RemoveObjects has exactly the shape we rewrite
    private static bool s_createAside;          // a foreign patch is on ZNetScene.CreateObjectsSorted/CreateDistantObjects
    private static bool s_destroyAside;         // a foreign transpiler rewrites ZNetScene.RemoveObjects
    /// <summary>
    /// Harmony's IL-manipulator list, read by reflection so Foreign can inspect it alongside
    /// transpilers; null when the field does not exist.
    /// </summary>
    private static readonly FieldInfo s_ilManipulators = AccessTools.Field(typeof(Patches), "ILManipulators");
    /// <summary>
    /// s_createGaveUp and s_destroyGaveUp stay set until the matching feature is switched on again.
    /// </summary>
    private static bool s_createGaveUp;
    private static bool s_destroyGaveUp;
    private static float s_nextPatchCheck;

    // Counters (LabStats):
    public static long LabPasses, LabCreated, LabCreatedInPass/* made during the game's passes */, LabCreatedBetween /* made between the game's passes */, LabDistantCreated, LabNull, LabInvalidDestroyed, LabStale, LabNotReady, LabOverflowPasses, LabRanDry;
    public static long LabCreateErrors, LabFramesOverBudget;
    public static double LabCreateMs, LabCreateMaxMs, LabFrameCreateMaxMs, LabGatherMs, LabGatherMaxMs, LabInvalidMs;
    public static int LabPendingNow, LabDistantPendingNow, LabSelectK, LabSelectedLeft, LabBacklogPeak;
    public static double LabLastSettleSeconds, LabMaxSettleSeconds; // pending lists nonempty -> all empty, last settle / slowest so far
    public static long LabRetired, LabSyncDestroyed, LabRetireInactive, LabBehindSync, LabDrained, LabForced, LabRevived, LabFlushes, LabUnlisted, LabTimersCancelled;
    public static double LabDeactivateMs, LabDeactivateMaxMs, LabDrainMs, LabDrainFrameMaxMs, LabDrainBudgetMs;
    public static int LabQueuedNow, LabBatchMax, LabForcedFrameMax;
    public static double LabOldestWaitNow, LabWaitMax;
    public static long LabVerifyChecks, LabVerifyMissing, LabVerifyStarved, LabVerifyFlag, LabVerifyZombie, LabVerifyTimers, LabVerifyListed;

    // Pass state. The selection is a max-heap by priority (the game's order: types descending, distance
    // ascending within), at most K entries, K from the time budget and the average cost per object; the
    // overflow flag marks candidates left out of the selection.
    private static ZNetScene s_scene;
    /// <summary>
    /// Grown in Gather to max(K, twice its length) and never shrunk; only the first s_selCount
    /// entries may hold ZDO references.
    /// </summary>
    private static Cand[] s_sel = new Cand[256];
    /// <summary>
    /// s_selCap is this pass's K; s_selCount is the number of filled entries.
    /// </summary>
    private static int s_selCount, s_selCap;
    private static int s_readyAt;            // entries before this one are done
    private static bool s_overflow;          // more candidates than the selection fits; stays until the game's next pass
    /// <summary>
    /// Near ZDOs with no prefab hash or a prefab the scene does not know, collected in Gather and
    /// handed to CreateOne right after it.
    /// </summary>
    private static readonly List<ZDO> s_invalid = new();
    private static bool s_nearSkipped;       // the game's near pass would skip this frame (outdoor area not loaded)

    /// <summary>
    /// Distant candidates and their uids at gather time, in parallel arrays; CreateAll skips an
    /// entry whose ZDO no longer carries the saved uid.
    /// </summary>
    private static ZDO[] s_far = new ZDO[256];
    private static ZDOID[] s_farUid = new ZDOID[256];
    private static int s_farCount, s_farAt;
    /// <summary>
    /// False after each near pass until DistantPrefix gathers; while it is false, Settle reports
    /// busy and the distant half of CreateAll does nothing.
    /// </summary>
    private static bool s_farGathered;
    /// <summary>
    /// Frame, time and zone of the last near pass: DistantPrefix runs only in that frame, and
    /// Between only within PassStale seconds and while the reference position stays in that zone.
    /// </summary>
    private static int s_passFrame = -1;
    private static float s_passAt = -100f;
    private static Vector2s s_passZone;
    private static float s_nearestSqr = float.MaxValue;     // nearest pending object's squared distance at the last gather
    /// <summary>
    /// Pending counts from the last gathers, used by Settle; s_lastNearFrame pairs s_lastNear with
    /// the frame it was recorded, so Verify gets the list only in that frame.
    /// </summary>
    private static int s_pendingNear, s_pendingFar, s_lastNearFrame = -1;
    /// <summary>
    /// Loading state sampled at each pass and each Between call; Budget and SelectCap read it.
    /// </summary>
    private static bool s_loading;
    private static List<ZDO>? s_lastNear;
    private static double s_kScale = 1.5;   // adaptive: up (x2, max 32) after a dry pass, down (x0.9, min 1.5) otherwise
    /// <summary>
    /// Set when the selection ran out with time left while overflow held; the next near pass then
    /// doubles s_kScale.
    /// </summary>
    private static bool s_ranDry;
    /// <summary>
    /// Creation time and number of charged CreateOne calls in the current frame, reset by
    /// FrameStart; s_overFrame keeps a frame over budget from being counted twice.
    /// </summary>
    private static double s_frameMs;
    private static int s_frame = -1, s_overFrame = -1;
    private static int s_frameCalls;
    private static bool s_inGame;               // the CreateObject call in progress is the game's (real) work
    /// <summary>
    /// Caps the warnings from Between at LogCap.
    /// </summary>
    private static int s_errorsLogged;

    // Verification: once a second, the near list and the distant list are checked against the object table.
    private static float s_nextVerify;
    private static readonly Dictionary<ZDOID, float> s_firstSeen = new(); // uid -> first check it was missing; cleared when an instance appears
    /// <summary>
    /// Uids found missing an instance in the current check; entries of s_firstSeen not seen again
    /// are dropped afterwards.
    /// </summary>
    private static readonly HashSet<ZDOID> s_seen = new();
    private static readonly HashSet<ZDOID> s_starvedReported = new();      // reported once
    private static readonly List<ZDOID> s_drop = new();
    private static readonly List<MonoBehaviour> s_verifyParts = new();
    private static float s_busySince = -1f;        // last transition of (pending lists not empty) false -> true, -1 if not busy
    private static float s_idleSince = -1f;        // last transition of (pending lists not empty) true -> false, -1 if busy
    private const float StarveSeconds = 120f;      // nothing stays pending that long
    private const int LogCap = 20;                 // per counter and log kind

    // Despawn side. Out-of-range objects leave the game's table at once (RemoveObjects), as in the game, but
    // the Destroy calls are deferred: the object is deactivated and destroyed a few per frame.
    private static readonly Queue<Zombie> s_zombies = new();
    /// <summary>
    /// Keyed by reference identity through ByRef, so a lookup finds the record for this exact ZDO
    /// object; CreateObjectPrefix still compares the uid saved in the record.
    /// </summary>
    private static readonly Dictionary<ZDO, Zombie> s_zombieByZdo = new(ByRef<ZDO>.Instance);
    /// <summary>
    /// Pool of finished Zombie records, refilled by Free and popped by Retire.
    /// </summary>
    private static readonly Stack<Zombie> s_free = new();
    /// <summary>
    /// Objects queued during the current RemoveObjects call; the finalizer deactivates them after
    /// the call and clears the list.
    /// </summary>
    private static readonly List<Retiring> s_retiring = new();
    /// <summary>
    /// Removal kind per prefab hash, computed once by ComputeKind and cleared at scene end.
    /// </summary>
    private static readonly Dictionary<int, Kind> s_kinds = new();
    /// <summary>
    /// Scratch list shared by ComputeKind and TakeOut; each clears it in a finally, so no component
    /// references stay behind.
    /// </summary>
    private static readonly List<MonoBehaviour> s_components = new();
    /// <summary>
    /// Queued objects not yet Done; the queue itself may also hold Done records, so its Count can
    /// be larger.
    /// </summary>
    private static int s_zombieCount;
    /// <summary>
    /// s_batchNow counts Retire calls in the current RemoveObjects call; s_batchMax is the largest
    /// batch seen, which sets Drain's overdue cap.
    /// </summary>
    private static int s_batchNow, s_batchMax;
    /// <summary>
    /// Frame and number of objects Retire destroyed at once; Drain counts these against its overdue
    /// cap in the same frame.
    /// </summary>
    private static int s_syncFrame = -1, s_syncCount;
    /// <summary>
    /// Drain clock in seconds, advanced by Tick in clamped steps; queue ages are measured on it,
    /// not on real time.
    /// </summary>
    private static double s_clock;
    private static float s_clockStep;
    private static float s_clockReal = -1f;
    /// <summary>
    /// True while the queue head is at least DrainAllAge old; Retire then destroys at once instead
    /// of queueing.
    /// </summary>
    private static bool s_behind;
    private static int s_takeOutErrors;
    private static bool s_reportedTranspile;
    /// <summary>
    /// Set by GiveUpRemoval; UpdatePostfix flushes the queue on its next run.
    /// </summary>
    private static bool s_flushPending;

    private static bool s_registries; // the three WearNTear/SlowUpdate/Piece registries could be read
    private static AccessTools.FieldRef<WearNTear, int> s_wearIndex;
    private static AccessTools.FieldRef<SlowUpdate, int> s_slowIndex;
    private static AccessTools.FieldRef<Piece, int> s_pieceIndex;
    private static FieldInfo s_allPiecesField, s_comfortPiecesField;
    private static List<Piece>? s_allPieces;                      // cached lazily
    private static HashSet<Piece>? s_comfortPieces;

    private static Action<WearNTear>? s_wearActiveDrop;          // WearNTearActiveModule.DestroyPrefix, may be null
    private static Action<SlowUpdate>? s_slowBudgetDrop;         // SlowUpdaterBudgetModule.BeforeDestroy, may be null

    /// <summary>
    /// UsesTimers result per type, base types included.
    /// </summary>
    private static readonly Dictionary<Type, bool> s_timerTypes = new();
    /// <summary>
    /// Per module: call tokens already resolved, and whether each names
    /// MonoBehaviour.InvokeRepeating.
    /// </summary>
    private static readonly Dictionary<Module, Dictionary<int, bool>> s_timerTokens = new();
    private static int s_timerScanErrors;
    /// <summary>
    /// Members declared on the type itself, of any visibility; UsesTimers walks base types
    /// separately.
    /// </summary>
    private const BindingFlags DeclaredMembers = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// The first matching reason wins for each half, e.g. creation switched on but given up reads
    /// "gave up" even while another mod patches it.
    /// </summary>
    public static string State => !s_installed ? "not installed"
        : "create " + (!s_spawn.On ? "off" : s_createGaveUp ? "gave up" : s_createAside ? "stepped aside" : "on")
        + ", remove " + (!s_despawn.On ? "off" : !s_transpiled ? "not inserted" : s_destroyGaveUp ? "gave up" : s_destroyAside ? "stepped aside" : "on");

    /// <summary>
    /// Snapshot line of all counters; VerifyOne appends it to its warnings.
    /// </summary>
    public static string LabStats() =>
        $"spawn budget: {State}; passes {LabPasses}, made {LabCreated} ({LabCreatedInPass} in passes, {LabCreatedBetween} between, "
        + $"{LabDistantCreated} distant), nothing made {LabNull} (destroyed as invalid {LabInvalidDestroyed}), stale {LabStale}, "
        + $"zone not ready {LabNotReady}, overflow passes {LabOverflowPasses}, ran dry {LabRanDry}, errors {LabCreateErrors}; "
        + $"pending {LabPendingNow} near + {LabDistantPendingNow} distant (peak {LabBacklogPeak}), K {LabSelectK} ({LabSelectedLeft} left); "
        + $"create {LabCreateMs:0.0} ms total, {LabAvgCreateMs:0.000} ms/object, slowest {LabCreateMaxMs:0.00} ms, most in a frame "
        + $"{LabFrameCreateMaxMs:0.00} ms, frames over budget {LabFramesOverBudget}; unknown prefabs {LabInvalidMs:0.0} ms; "
        + $"gather {LabGatherMs:0.000} ms (max {LabGatherMaxMs:0.000}); "
        + $"settle {LabLastSettleSeconds:0.0} s (max {LabMaxSettleSeconds:0.0}); removal: queued {LabRetired}, at once {LabSyncDestroyed} "
        + $"(inactive {LabRetireInactive}, queue behind {LabBehindSync}), destroyed from queue {LabDrained} (overdue {LabForced}, "
        + $"most in a frame {LabForcedFrameMax}, cap {LabBatchMax}), revived {LabRevived}, flushes {LabFlushes}, unlisted {LabUnlisted}, "
        + $"timers cancelled {LabTimersCancelled}, waiting {LabQueuedNow} (oldest {LabOldestWaitNow:0.0} s, max {LabWaitMax:0.0} s), "
        + $"deactivate {LabDeactivateMs:0.0} ms (max {LabDeactivateMaxMs:0.0} in a call), destroy {LabDrainMs:0.0} ms "
        + $"(max {LabDrainFrameMaxMs:0.0} in a frame, {LabAvgDestroyMs:0.000} ms/object, budget {LabDrainBudgetMs:0.0} ms)"
        + (s_verify.On
            ? $"; verify: checks {LabVerifyChecks}, missing {LabVerifyMissing}, starved {LabVerifyStarved}, "
              + $"flag {LabVerifyFlag}, zombie {LabVerifyZombie}, timers {LabVerifyTimers}, listed {LabVerifyListed}"
            : "");

    /// <summary>
    /// Resolves and checks every game method before patching, so a changed signature fails with
    /// MissingMethodException and nothing is patched. Patches are applied one method at a time. If
    /// any throws, every patch recorded so far is unpatched and the exception is rethrown, which
    /// leaves s_installed false.
    /// </summary>
    private static void Install(Harmony harmony)
    {
        var t = typeof(SpawnBudgetModule);
        s_sortedMethod = Need(AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted)), "CreateObjectsSorted");
        s_distantMethod = Need(AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.CreateDistantObjects)), "CreateDistantObjects");
        s_removeMethod = Need(AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects)), "RemoveObjects");
        var create = Need(AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.CreateObject), new[] { typeof(ZDO) }), "CreateObject");
        var update = Need(AccessTools.DeclaredMethod(typeof(ZNetScene), "Update"), "Update");
        var shutdown = Need(AccessTools.DeclaredMethod(typeof(ZNetScene), "Shutdown"), "Shutdown");
        var onDestroy = Need(AccessTools.DeclaredMethod(typeof(ZNetScene), "OnDestroy"), "OnDestroy");
        // Parameter types must match exactly, by-ref int included, because NearPrefix and
        // DistantPrefix take these parameters and write created through ref.
        ExpectParams(s_sortedMethod, typeof(List<ZDO>), typeof(int), typeof(int).MakeByRefType());
        ExpectParams(s_distantMethod, typeof(List<ZDO>), typeof(int), typeof(int).MakeByRefType());
        ExpectParams(s_removeMethod, typeof(List<ZDO>), typeof(List<ZDO>));
        if (create.ReturnType != typeof(GameObject)) throw new MissingMethodException("ZNetScene", "CreateObject returns " + create.ReturnType);
        if (s_getGameObject == null || s_objectDestroy == null || s_getZdo == null || s_retire == null)
            throw new MissingMethodException("SpawnBudget: Component.gameObject, Object.Destroy, ZNetView.GetZDO or Retire not found");
        // Bound once, so CreateOne can call CreateObject without reflection per object.
        s_createObject = AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(create);
        // Optional: without it Gather cannot tell whether any zone is still loading, so it tests
        // readiness per object.
        try { s_loadingOf = AccessTools.FieldRefAccess<ZoneSystem, Dictionary<Vector2s, List<ZDO>>>("m_loadingObjectsInZones"); }
        catch (Exception e) { s_loadingOf = null; EnginePlugin.Log?.LogWarning("SpawnBudget: ZoneSystem.m_loadingObjectsInZones not found, zone readiness is asked per object: " + e.Message); }

        // The switch handlers reset state, so a feature switched off and on starts from empty
        // buffers and a cleared give-up flag.
        s_spawn.Switched += on => { ResetCreation(); if (on) s_createGaveUp = false; };
        s_despawn.Switched += on => { if (!on) { FlushAll(); } else s_destroyGaveUp = false; };
        s_verify.Switched += on => { s_firstSeen.Clear(); s_seen.Clear(); s_starvedReported.Clear(); s_nextVerify = 0f; };

        // Registry accessors and the other modules' hooks are resolved before any patch can reach
        // TakeOut.
        FindRegistries();
        var attempted = new List<KeyValuePair<MethodBase, MethodInfo>>();
        try
        {
            // Prefixes run last, so __runOriginal shows whether an earlier prefix already
            // cancelled the game's pass.
            CreatePatch(s_sortedMethod, Method(nameof(NearPrefix), Priority.Last));
            CreatePatch(s_distantMethod, Method(nameof(DistantPrefix), Priority.Last), Method(nameof(DistantPostfix), Priority.Last));
            // Removal patches.
            CreatePatch(s_removeMethod, transpiler: Method(nameof(RemoveObjectsTranspiler), Priority.Last), finalizer: Method(nameof(RemoveObjectsFinalizer)));
            // First among prefixes, so a waiting old object is destroyed before the ZDO's new
            // object is made.
            CreatePatch(create, prefix: Method(nameof(CreateObjectPrefix), Priority.First));
            CreatePatch(update, postfix: Method(nameof(UpdatePostfix), Priority.Last));
            // Both scene-ending paths flush and reset all state.
            CreatePatch(shutdown, postfix: Method(nameof(SceneEndPostfix)));
            CreatePatch(onDestroy, postfix: Method(nameof(SceneEndPostfix)));
        }
        catch
        {
            // Rollback: each recorded method is unpatched on its own, and a failure is logged
            // without stopping the rest.
            foreach (var (o, p) in attempted)
                try { harmony.Unpatch(o, p); }
                catch (Exception e) { EnginePlugin.Log?.LogWarning("SpawnBudget: could not take back " + p.Name + " on " + o.Name + ": " + e.Message); }
            throw;
        }
        s_installed = true;
        // First foreign check right after install, which also arms the five-second timer.
        CheckForeign(Time.realtimeSinceStartup);
        return;

        // A priority of -1 leaves Harmony's default.
        HarmonyMethod Method(string name, int priority = -1)
        {
            var m = new HarmonyMethod(t, name);
            if (priority >= 0) m.priority = priority;
            return m;
        }

        // Records every patch method before applying it, so the rollback also covers a patch whose
        // application threw. A transpiler plus a finalizer go through two Patch calls; any other
        // combination goes through one.
        void CreatePatch(MethodBase original, HarmonyMethod? prefix = null, HarmonyMethod? postfix = null, HarmonyMethod? transpiler = null, HarmonyMethod? finalizer = null)
        {
            foreach (var m in new[] { prefix, postfix, transpiler, finalizer })
                if (m != null) attempted.Add(new(original, m.method));
            if (finalizer == null) harmony.Patch(original, prefix, postfix, transpiler);
            else if (transpiler == null) harmony.Patch(original, prefix, postfix, finalizer: finalizer);
            else { harmony.Patch(original, prefix, postfix, transpiler); harmony.Patch(original, finalizer: finalizer); }
        }
    }

    private static MethodInfo Need(MethodInfo? m, string name) =>
        m ?? throw new MissingMethodException("ZNetScene", name);

    private static void ExpectParams(MethodInfo m, params Type[] types)
    {
        var ps = m.GetParameters();
        bool ok = ps.Length == types.Length; for (int i = 0; ok && i < ps.Length; i++) ok = ps[i].ParameterType == types[i];
        if (!ok) throw new MissingMethodException("ZNetScene", m.Name + " has a different signature");
    }

    // ---- other mods' patches --------------------------------------------
    // Someone else's patch on the creation methods or a foreign transpiler on RemoveObjects makes the
    // module step aside: creation and removal run as in the game while it is there (checked every 5 s).
    private static void MaybeCheckForeign()
    {
        float now = Time.realtimeSinceStartup;
        if (now >= s_nextPatchCheck) CheckForeign(now);
    }

    /// <summary>
    /// Re-arms the timer, then compares the current foreign state with the stored one and acts only
    /// on a change. If reading patch info throws, both halves count as foreign and step aside.
    /// Creation stepping either way resets its buffers; removal stepping aside flushes the queue,
    /// so no object waits while another mod owns RemoveObjects.
    /// </summary>
    private static void CheckForeign(float now)
    {
        s_nextPatchCheck = now + PatchCheckSeconds;
        string? create, remove;
        try
        {
            create = Foreign(s_sortedMethod, true) ?? Foreign(s_distantMethod, true);
            remove = Foreign(s_removeMethod, false);
        }
        catch (Exception e)
        {
            create = remove = "unknown (reading Harmony patch info failed: " + e.Message + ")";
        }
        bool createAside = create != null;
        if (createAside != s_createAside)
        {
            s_createAside = createAside;
            ResetCreation();
            if (createAside) EnginePlugin.Log?.LogWarning("SpawnBudget: " + create + " patches ZNetScene.CreateObjectsSorted/CreateDistantObjects; the game's creation runs while it does");
            else EnginePlugin.Log?.LogInfo("SpawnBudget: no other mod patches the creation methods any more; budgeted creation again");
        }
        bool destroyAside = remove != null;
        if (destroyAside != s_destroyAside)
        {
            s_destroyAside = destroyAside;
            if (destroyAside)
            {
                FlushAll();
                EnginePlugin.Log?.LogWarning("SpawnBudget: " + remove + " rewrites ZNetScene.RemoveObjects; removed objects are destroyed as in the game while it does");
                return;
            }
            EnginePlugin.Log?.LogInfo("SpawnBudget: no other mod rewrites RemoveObjects any more; budgeted removal again");
        }
    }

    /// <summary>
    /// Returns the owner of the first patch whose id is not this code's own, or null. Transpilers
    /// and IL manipulators always count; prefixes, postfixes and finalizers count only when any is
    /// true, which is how CheckForeign asks for the creation methods but not for RemoveObjects.
    /// </summary>
    private static string? Foreign(MethodBase method, bool any)
    {
        var info = Harmony.GetPatchInfo(method);
        if (info == null) return null;
        foreach (var p in info.Transpilers) if (!Ours(p.owner)) return p.owner;
        if (s_ilManipulators?.GetValue(info) is IEnumerable<Patch> manipulators)
            foreach (var p in manipulators) if (!Ours(p.owner)) return p.owner;
        if (!any) return null;
        foreach (var p in info.Prefixes) if (!Ours(p.owner)) return p.owner;
        foreach (var p in info.Postfixes) if (!Ours(p.owner)) return p.owner;
        foreach (var p in info.Finalizers) if (!Ours(p.owner)) return p.owner;
        return null;
    }

    /// <summary>
    /// Owners that match the engine id exactly or start with the lab prefix count as this code's
    /// own.
    /// </summary>
    private static bool Ours(string owner) =>
        owner == "valheim.dorlavan.engine" || owner != null && owner.StartsWith("valheim.dorlavan.lab", StringComparison.Ordinal);

    /// <summary>
    /// Cheap flags first; the foreign check runs at most every PatchCheckSeconds.
    /// </summary>
    private static bool CreationActive()
    {
        if (!s_installed || !s_spawn.On || s_createGaveUp) return false;
        MaybeCheckForeign();
        return !s_createAside;
    }

    /// <summary>
    /// Removal also needs the transpiler to have matched; otherwise RemoveObjects keeps the game's
    /// Destroy call.
    /// </summary>
    private static bool RemovalActive()
    {
        if (!s_installed || !s_transpiled || !s_despawn.On || s_destroyGaveUp) return false;
        MaybeCheckForeign();
        return !s_destroyAside;
    }

    /// <summary>
    /// No local player, or a teleporting one, counts as loading, which selects the loading budgets.
    /// </summary>
    private static bool Loading()
    {
        var player = Player.m_localPlayer;
        return player == null || player.IsTeleporting();
    }

    /// <summary>
    /// Milliseconds since a Stopwatch timestamp.
    /// </summary>
    private static double Ms(long t0) => (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// Clears the full arrays, not only the used prefix, and forgets pass, pending and settle
    /// state, so the next near pass starts from scratch.
    /// </summary>
    private static void ResetCreation()
    {
        Array.Clear(s_sel, 0, s_sel.Length);
        Array.Clear(s_far, 0, s_far.Length);
        s_selCount = s_readyAt = 0;
        s_overflow = false;
        s_nearSkipped = false;
        s_farCount = s_farAt = 0;
        s_farGathered = false;
        s_invalid.Clear();
        s_passAt = -100f;
        s_pendingNear = s_pendingFar = 0;
        s_nearestSqr = float.MaxValue;
        s_busySince = s_idleSince = -1f;
        s_lastNear = null;
        s_lastNearFrame = -1;
    }

    /// <summary>
    /// Sets the give-up flag before resetting, so CreationActive is false from here on and the
    /// game's own passes run.
    /// </summary>
    private static void GiveUpCreation(Exception e)
    {
        s_createGaveUp = true;
        ResetCreation();
        EnginePlugin.Log?.LogError("SpawnBudget: creation failed, the game's creation runs for the rest of this session (switch SpawnBudget off and on to retry): " + e);
    }

    /// <summary>
    /// Resets per-frame creation accounting on the first call in a frame; later calls that frame
    /// share the same budget.
    /// </summary>
    private static void FrameStart()
    {
        int frame = Time.frameCount;
        if (frame == s_frame) return;
        s_frame = frame;
        s_frameMs = 0;
        s_frameCalls = 0;
    }

    /// <summary>
    /// Example: with ArrivalRadius 32, a nearest pending object at 20 m (400 ≤ 1024 squared) gives
    /// 8 ms and one at 40 m (1600) gives 3 ms; loading overrides both with 50 ms.
    /// </summary>
    private static float Budget() =>
        s_loading ? LoadingBudgetMs : s_nearestSqr <= ArrivalRadius * ArrivalRadius ? ArrivalBudgetMs : BudgetMs;

    /// <summary>
    /// The first charged creation of a frame always passes: with a 3 ms budget and a 5 ms object,
    /// one object is made and the rest wait.
    /// </summary>
    private static bool HaveTime(float budget) => s_frameCalls < MinCreatePerFrame || s_frameMs < budget;

    // ---- prefixes: the game's passes --------------------------------------
    private static bool NearPrefix(ZNetScene __instance, List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created, bool __runOriginal)
    {
        // Replaces the game's near pass while creation is active. It regathers the selection,
        // creates invalid-prefab ZDOs uncharged, then creates from the selection within the
        // budget. It returns false, so the game's pass is skipped.
        if (!__runOriginal) return true; // another prefix has decided
        // Recorded before the active check, so Verify sees the near list even when creation is
        // off.
        s_lastNear = currentNearObjects; s_lastNearFrame = Time.frameCount;
        if (!CreationActive()) return true;
        var zs = ZoneSystem.instance; var net = ZNet.instance;
        if (zs == null || net == null || currentNearObjects == null || __instance == null) return true; // game handles nulls
        // The catch below takes only exceptions raised outside CreateObject, where s_inGame is
        // false; one thrown inside the game's CreateObject fails the filter and leaves the prefix.
        s_inGame = false;
        try
        {
            FrameStart();
            s_scene = __instance; s_passFrame = Time.frameCount; s_passAt = Time.realtimeSinceStartup;
            s_passZone = ZoneSystem.GetZone(net.GetReferencePosition()); s_loading = Loading();
            // Every near pass invalidates the distant buffers; DistantPrefix gathers them again in
            // the same frame.
            s_farGathered = false; s_farCount = s_farAt = 0; s_pendingFar = 0;
            LabPasses++;
            // Example: after a dry pass 1.5 becomes 3; passes that do not run dry then shrink it 3
            // → 2.7 → 2.43, never below 1.5; doubling stops at 32.
            s_kScale = s_ranDry ? Math.Min(s_kScale * 2, 32) : Math.Max(1.5, s_kScale * 0.9);
            s_ranDry = false;
            // Returning false here keeps the game's pass from running, and that pass would do
            // nothing anyway; near state is emptied so distant work may proceed.
            if (!zs.IsActiveAreaLoaded()) // the game's pass does nothing until the outdoor area is loaded
            {
                s_nearSkipped = true; Array.Clear(s_sel, 0, s_selCount); s_selCount = s_readyAt = 0; s_overflow = false; s_pendingNear = 0; s_nearestSqr = float.MaxValue;
                return false; // the game's pass finds nothing either
            }
            s_nearSkipped = false;
            Gather(__instance, zs, net, currentNearObjects);
            long c0 = LabCreated; long t0 = Stopwatch.GetTimestamp();
            // Unknown-prefab ZDOs in a ready zone go to CreateOne uncharged, so they cost no
            // budget; on a server, CreateOne destroys their ZDO when nothing is made.
            foreach (var z in s_invalid) if (zs.IsZoneReadyForType(z.GetSector(), z.Type)) CreateOne(__instance, z, true, true, false);
            if (s_invalid.Count > 0) LabInvalidMs += Ms(t0);
            s_invalid.Clear();
            CreateAll(__instance, true, true, false);
            // Reports only what this pass made, measured through the global counter.
            created = (int)(LabCreated - c0);
            // Example: with maxCreatedPerFrame 10 and entries left or overflow, created becomes at
            // least 11.
            if (!NearDone()) created = Math.Max(created, maxCreatedPerFrame + 1); // tells the game the near pass has work left
            return false;
        }
        catch (Exception ex) when (!s_inGame)
        {
            GiveUpCreation(ex);
            return true;
        }
    }

    /// <summary>
    /// Runs only right after a budgeted near pass on the same scene. While the near selection
    /// overflows, the distant list is not gathered. CreateAll then does near work only, and
    /// s_farGathered stays false, which Settle counts as busy.
    /// </summary>
    private static bool DistantPrefix(ZNetScene __instance, List<ZDO> objects, int maxCreatedPerFrame, ref int created, bool __runOriginal)
    {
        if (!__runOriginal || !CreationActive() || s_passFrame != Time.frameCount || __instance != s_scene || objects == null) return true;
        s_inGame = false;
        try
        {
            if (!s_overflow) GatherFar(__instance, objects);
            CreateAll(__instance, true, true, true);
            // Settle is sampled once per pass, after both lists have had their slice.
            Settle(Time.realtimeSinceStartup);
            return false;
        }
        catch (Exception ex) when (!s_inGame)
        {
            GiveUpCreation(ex);
            return true;
        }
    }

    /// <summary>
    /// Verification rides on the distant pass; the near list is passed only when it was recorded
    /// this frame.
    /// </summary>
    private static void DistantPostfix(ZNetScene __instance, List<ZDO> objects)
    {
        if (!s_installed || !s_verify.On) return;
        try { Verify(__instance, s_lastNearFrame == Time.frameCount ? s_lastNear : null, objects, Time.realtimeSinceStartup); }
        catch (Exception e) { EnginePlugin.Log?.LogWarning("SpawnBudgetVerify: check failed: " + e.Message); }
    }

    /// <summary>
    /// Near work is done when every selected entry was handled and no candidate was left out.
    /// </summary>
    private static bool NearDone() => s_readyAt >= s_selCount && !s_overflow;

    /// <summary>
    /// K = budget × frames per 30 Hz pass ÷ average cost × s_kScale + 16, clamped to [32, 16384].
    /// Example: not loading, 8 ms arrival budget, 60 fps (2 frames per pass), 0.25 ms per object,
    /// scale 1.5: 8 × 2 ÷ 0.25 × 1.5 + 16 = 112.
    /// </summary>
    private static int SelectCap()
    {
        double c = Math.Max(LabAvgCreateMs, 0.01); // per object
        float b = s_loading ? LoadingBudgetMs : Math.Max(BudgetMs, ArrivalBudgetMs);
        float dt = Math.Max(Time.deltaTime, 0.001f);
        int perFrame = Mathf.Clamp(Mathf.CeilToInt(1f / 30 / dt), 1, 16); // frames per 30 Hz pass
        return (int)Math.Min(Math.Max(b * perFrame / c * s_kScale + 16, MinSelect), MaxSelect);
    }

    /// <summary>
    /// Rebuilds the near selection from the full near list each pass. Created ZDOs are skipped and
    /// unknown prefabs go to s_invalid. The rest, if their zone is ready, are offered to the heap,
    /// which keeps the best K and sets s_overflow when any is left out. The result is sorted into
    /// creation order, and the pending count and nearest distance are published for Budget and
    /// Settle.
    /// </summary>
    private static void Gather(ZNetScene scene, ZoneSystem zs, ZNet net, List<ZDO> near)
    {
        long t0 = Stopwatch.GetTimestamp();
        Vector3 pos = net.GetReferencePosition();
        var loading = s_loadingOf != null ? s_loadingOf(zs) : null;
        // An empty loading table means no zone is loading, so the per-object readiness test is
        // skipped here; CreateAll still tests each entry before creating it.
        bool readyFrom = loading == null || loading.Count > 0;      // the per-object readiness test only while zones are loading (or unknown)
        int K = SelectCap();
        // Growing replaces the array, which then holds nothing to clear; reusing it clears only
        // the previously filled prefix.
        if (s_sel.Length < K) s_sel = new Cand[Math.Max(K, s_sel.Length * 2)];
        else Array.Clear(s_sel, 0, s_selCount); // only the first selCount entries can hold references
        s_selCap = K; s_selCount = 0; s_readyAt = 0;
        s_overflow = false;
        s_invalid.Clear();
        int pending = 0;
        float nearSqr = float.MaxValue;
        for (int i = 0; i < near.Count; i++)
        {
            var z = near[i];
            if (z.Created) continue; // currentNearObjects keeps ZDOs whose objects already exist
            float d = Utils.DistanceSqr(pos, z.GetPosition()); // game's pass compares the same way
            z.m_tempSortValue = d; // game stores the same per pass
            int hash = z.GetPrefab();
            if (hash == 0 || scene.GetPrefab(hash) == null) { s_invalid.Add(z); continue; } // handed to CreateObject after the gather, as the game's pass does
            // Not-ready ZDOs are neither pending nor selected; the next pass sees them again.
            if (readyFrom && !zs.IsZoneReadyForType(z.GetSector(), z.Type)) { LabNotReady++; continue; }
            pending++;
            if (d < nearSqr) nearSqr = d;
            var c = new Cand { Zdo = z, Uid = z.m_uid, D = d, Type = (int)z.Type };
            Offer(ref c);
        }
        if (s_overflow) LabOverflowPasses++;
        // The heap array is not sorted end to end; creation order is the game's batch order.
        Array.Sort(s_sel, 0, s_selCount, BestFirst.Instance);
        s_pendingNear = pending; s_nearestSqr = nearSqr; LabPendingNow = pending; LabSelectK = K;
        double g = Ms(t0); LabGatherMs = g; if (g > LabGatherMaxMs) LabGatherMaxMs = g;
    }

    /// <summary>
    /// Heap with the worst candidate at the root: sift-up swaps while the parent comes before the
    /// child. Once the heap is full, a newcomer replaces the root only if it comes before it, and
    /// is then sifted down toward the worse child. Example: cap 2 holding distances 4 and 9 of one
    /// type, root 9; offering 1 evicts 9, offering 16 is dropped; either way s_overflow becomes
    /// true.
    /// </summary>
    private static void Offer(ref Cand c)
    {
        if (s_selCount < s_selCap)
        {
            int i2 = s_selCount++;
            s_sel[i2] = c;
            while (i2 > 0 && Before(ref s_sel[(i2 - 1) / 2], ref s_sel[i2])) { int p = (i2 - 1) / 2; (s_sel[p], s_sel[i2]) = (s_sel[i2], s_sel[p]); i2 = p; }
            return;
        }
        s_overflow = true;
        if (!Before(ref c, ref s_sel[0])) return;
        // replace the worst: it waits for the next pass
        s_sel[0] = c;
        int n = s_selCount, i = 0;
        while (true)
        {
            int l = 2 * i + 1; if (l >= n) break;
            int r = l + 1;
            int m = r < n && Before(ref s_sel[l], ref s_sel[r]) ? r : l;
            if (!Before(ref s_sel[i], ref s_sel[m])) break;
            (s_sel[i], s_sel[m]) = (s_sel[m], s_sel[i]);
            i = m;
        }
    }

    private sealed class BestFirst : IComparer<Cand>
    {
        public static readonly BestFirst Instance = new();
        /// <summary>
        /// Higher object type first, then nearer; this is the order Before uses, so sorting the
        /// heap gives the creation sequence.
        /// </summary>
        public int Compare(Cand x, Cand y) => x.Type != y.Type ? y.Type.CompareTo(x.Type) : Utils.CompareFloats(x.D, y.D);
    }
    private static bool Before(ref Cand a, ref Cand b) => a.Type != b.Type ? a.Type > b.Type : a.D < b.D;

    /// <summary>
    /// Copies every uncreated distant ZDO in list order, with its uid, for CreateAll to take in
    /// turn; no readiness test or sort is applied. Only ZDOs with a known prefab count as pending.
    /// Unknown ones still stay in the buffer and reach CreateOne, which destroys their ZDO on a
    /// server.
    /// </summary>
    private static void GatherFar(ZNetScene scene, List<ZDO> far)
    {
        s_farCount = s_farAt = 0;
        int p = 0;
        for (int i = 0; i < far.Count; i++)
        {
            var z = far[i];
            if (z.Created) continue;
            // Both arrays double together, so indices stay paired.
            if (s_farCount == s_far.Length)
            {
                Array.Resize(ref s_far, s_far.Length * 2);
                Array.Resize(ref s_farUid, s_far.Length);
            }
            s_far[s_farCount] = z;
            s_farUid[s_farCount] = z.m_uid;
            s_farCount++;
            int hash = z.GetPrefab();
            if (hash != 0 && scene.GetPrefab(hash) != null) p++; // only these become creatable
        }
        s_farGathered = true;
        s_pendingFar = p; LabDistantPendingNow = p;
    }

    /// <summary>
    /// Near entries go first, in selection order, then distant ones; both stop when HaveTime fails.
    /// Distant work starts only after near work is finished and the selection did not overflow.
    /// Each consumed slot is cleared before use, so the buffers keep no reference to a handled ZDO.
    /// </summary>
    private static void CreateAll(ZNetScene scene, bool inPass, bool nearAllowed, bool farAllowed)
    {
        float b = Budget();
        var zs = ZoneSystem.instance;
        if (!s_nearSkipped)
        {
            // Only Between passes nearAllowed false, when the active area is not loaded; nothing
            // runs then, because distant creation waits behind unfinished near work.
            if (!nearAllowed && s_readyAt < s_selCount) return; // near work waits, distant work waits behind it
            while (s_readyAt < s_selCount)
            {
                if (!HaveTime(b)) { Gauges(); return; } // the rest waits for the next frame
                var c = s_sel[s_readyAt];
                s_sel[s_readyAt].Zdo = null;
                s_readyAt++;
                var z = c.Zdo;
                // Stale when the ZDO object now carries another uid, became invalid, or already
                // has an instance.
                if (z.m_uid != c.Uid || !z.IsValid() || z.Created) { LabStale++; continue; }
                if (!zs.IsZoneReadyForType(z.GetSector(), z.Type)) { LabNotReady++; continue; }
                CreateOne(scene, z, true, inPass);
            }
            // With overflow, the selection is all that is allowed this pass. Finishing it with
            // time left marks the pass dry, so the next K grows, and distant work keeps waiting.
            if (s_overflow) { if (HaveTime(b)) { s_ranDry = true; LabRanDry++; } Gauges(); return; } // stays the same until the game's next pass
        }
        if (farAllowed && s_farGathered)
        {
            while (s_farAt < s_farCount)
            {
                if (!HaveTime(b)) break;
                var z = s_far[s_farAt];
                var uid = s_farUid[s_farAt];
                s_far[s_farAt] = null;
                s_farAt++;
                if (z.m_uid != uid || !z.IsValid() || z.Created) { LabStale++; continue; }
                CreateOne(scene, z, false, inPass);
            }
        }
        Gauges();
    }

    private static void Gauges()
    {
        LabSelectedLeft = s_selCount - s_readyAt;
        if (s_frameMs > LabFrameCreateMaxMs) LabFrameCreateMaxMs = s_frameMs;
    }

    /// <summary>
    /// Times one CreateObject call. Charged calls add to the frame's spent time, and a frame whose
    /// total exceeds 1.5 × budget is counted once. Success feeds the average cost; a null result on
    /// a server destroys the ZDO.
    /// </summary>
    private static void CreateOne(ZNetScene scene, ZDO z, bool near, bool inPass, bool charge = true)
    {
        long t0 = Stopwatch.GetTimestamp();
        // Marks the call as the game's, so the exception filters upstream let its exceptions
        // through instead of treating them as this module's failure.
        s_inGame = true;
        var go = s_createObject(scene, z);
        s_inGame = false;
        double dt = Ms(t0);
        if (charge)
        {
            s_frameMs += dt; s_frameCalls++;
            if (s_frameMs > Budget() * 1.5f && s_overFrame != s_frame) { s_overFrame = s_frame; LabFramesOverBudget++; }
        }
        if (go != null)
        {
            LabCreated++;
            if (inPass) LabCreatedInPass++;
            else LabCreatedBetween++;
            if (!near) LabDistantCreated++;
            LabCreateMs += dt; if (dt > LabCreateMaxMs) LabCreateMaxMs = dt;
            // Example: an average of 0.25 and a 1.05 ms creation give 0.25 × 0.95 + 1.05 × 0.05 =
            // 0.29.
            LabAvgCreateMs = LabAvgCreateMs * 0.95 + dt * 0.05;
            return;
        }
        LabNull++;
        // As the game's passes do: a ZDO whose object could not be made is destroyed on the server.
        var net = ZNet.instance;
        if (net != null && net.IsServer())
        {
            z.SetOwner(ZDOMan.GetSessionID());
            if (near) ZLog.Log("Destroyed invalid prefab ZDO:" + z.m_uid);
            else ZLog.Log("Destroyed invalid predab ZDO:" + z.m_uid + "  prefab hash:" + z.GetPrefab());
            ZDOMan.instance.DestroyZDO(z);
            LabInvalidDestroyed++;
        }
    }

    // ---- between passes: one slice per frame, budget-limited -------------

    private static void Between(ZNetScene scene, float now)
    {
        // Continues the last pass's buffers in the frames between the game's passes, for the same
        // scene and from the same zone, and returns at once when all work is finished. Near
        // entries are allowed when the near pass was skipped or the active area is loaded.
        if (scene != s_scene || now - s_passAt > PassStale) return; // only while the last pass's buffers are fresh
        if (s_readyAt >= s_selCount && (!s_farGathered || s_farAt >= s_farCount)) return;
        var net = ZNet.instance; var zs = ZoneSystem.instance;
        if (net == null || zs == null) return;
        if (ZoneSystem.GetZone(net.GetReferencePosition()) != s_passZone) return; // moved to another zone since the pass
        FrameStart();
        s_loading = Loading();
        bool nearAllowed = s_nearSkipped || zs.IsActiveAreaLoaded();
        s_inGame = false;
        // Only an exception from inside CreateObject is caught and counted, and the failing
        // entry's slot is already consumed. Any other exception reaches UpdatePostfix, which gives
        // up creation.
        try { CreateAll(scene, false, nearAllowed, true); }
        catch (Exception ex) when (s_inGame)
        {
            s_inGame = false; LabCreateErrors++;
            if (s_errorsLogged++ < LogCap) EnginePlugin.Log?.LogWarning("SpawnBudget: CreateObject threw between passes, left to the next pass: " + ex);
        }
    }

    /// <summary>
    /// Busy while the near pass is skipped, anything is pending, or the distant list is not
    /// gathered yet. Example: busy from t = 10 s with the first idle sample at t = 13.5 s gives a
    /// settle time of 3.5 s.
    /// </summary>
    private static void Settle(float now)
    {
        bool busy = s_nearSkipped || s_pendingNear > 0 || !s_farGathered || s_pendingFar > 0;
        int backlog = s_pendingNear + s_pendingFar;
        if (backlog > LabBacklogPeak) LabBacklogPeak = backlog;
        if (busy)
        {
            s_idleSince = -1f;
            if (s_busySince < 0) s_busySince = now;
        }
        else
        {
            if (s_idleSince < 0) s_idleSince = now;
            if (s_busySince >= 0)
            {
                LabLastSettleSeconds = now - s_busySince;
                if (LabLastSettleSeconds > LabMaxSettleSeconds) LabMaxSettleSeconds = LabLastSettleSeconds;
                s_busySince = -1f;
            }
        }
    }

    // ---- lab: verification ------------------------------------------------
    // Once a second: an object on the near or distant list the game would instantiate (prefab in the scene,
    // for near objects the zone ready) must have an instance once creation has been idle for a second, and
    // none may wait longer than StarveSeconds. Plus table flag == instance existence and queued removals.
    private static void Verify(ZNetScene scene, List<ZDO>? near, List<ZDO>? far, float now)
    {
        // Throttled to VerifyPeriod. idle requires creation to be active and idle for VerifyIdle
        // seconds, so missing instances are counted only once nothing is left to make.
        if (now < s_nextVerify || scene == null) return;
        s_nextVerify = now + VerifyPeriod;
        var zs = ZoneSystem.instance;
        if (zs == null) return;
        LabVerifyChecks++;
        bool idle = CreationActive() && s_idleSince >= 0 && now - s_idleSince >= VerifyIdle;
        s_seen.Clear();
        // Near entries are checked only with the active area loaded, since the game's near pass
        // does nothing before then.
        if (near != null && zs.IsActiveAreaLoaded())
            for (int i = 0; i < near.Count; i++) VerifyOne(scene, zs, near[i], true, idle, now);
        if (far != null)
            for (int i = 0; i < far.Count; i++) VerifyOne(scene, zs, far[i], false, idle, now);
        // Forget uids that left the lists without an instance: the starve timer restarts when one is missing again.
        s_drop.Clear();
        foreach (var kv in s_firstSeen) if (!s_seen.Contains(kv.Key)) s_drop.Add(kv.Key);
        foreach (var u in s_drop) s_firstSeen.Remove(u);
        VerifyQueue(scene);
    }

    /// <summary>
    /// Skips ZDOs the game would not instantiate, then compares the Created flag with the scene
    /// table. Uncreated ones start or continue a starve timer, reported once past StarveSeconds,
    /// and count as missing only when creation is idle.
    /// </summary>
    private static void VerifyOne(ZNetScene scene, ZoneSystem zs, ZDO z, bool near, bool idle, float now)
    {
        int hash = z.GetPrefab();
        if (hash == 0 || scene.GetPrefab(hash) == null) return; // invalid ZDO
        if (near && !zs.IsZoneReadyForType(z.GetSector(), z.Type)) return; // the game leaves these in the list
        bool have = scene.HaveInstance(z);
        if (z.Created != have)
        {
            LabVerifyFlag++;
            if (LabVerifyFlag <= LogCap) EnginePlugin.Log?.LogWarning($"SpawnBudgetVerify: {z.m_uid} ({StringUtils.StringFromHash(hash)}) Created={z.Created} but in the table={have}");
        }
        if (have || z.Created) return;
        var uid = z.m_uid; s_seen.Add(uid);
        if (!s_firstSeen.TryGetValue(uid, out var since)) s_firstSeen[uid] = now;
        else if (now - since > StarveSeconds && s_starvedReported.Add(uid))
        {
            LabVerifyStarved++;
            if (LabVerifyStarved <= LogCap) EnginePlugin.Log?.LogWarning($"SpawnBudgetVerify: {uid} ({StringUtils.StringFromHash(hash)}, {(near ? "near" : "distant")}) has waited {now - since:0} s for an instance. {LabStats()}");
        }
        if (!idle) return;
        LabVerifyMissing++;
        if (LabVerifyMissing <= LogCap) EnginePlugin.Log?.LogWarning($"SpawnBudgetVerify: {uid} ({StringUtils.StringFromHash(hash)}, {(near ? "near" : "distant")}) has no instance although nothing is left to make. " + LabStats());
    }

    /// <summary>
    /// Walks the queue, checking that each waiting object stays inactive, has no ZDO on its view
    /// and has no new instance beside it. A reactivated object is unmapped, marked Done and
    /// destroyed at once. The others get a component scan, at most VerifyDeepPerCheck per check.
    /// </summary>
    private static void VerifyQueue(ZNetScene scene)
    {
        int deep = 0;
        foreach (var z in s_zombies)
        {
            if (z.Done || z.Go == null) continue;
            string? problem = null;
            bool revived = z.Go.activeSelf;
            if (revived) problem = "is active (again), destroyed now as the game would have it";
            else if (z.View != null && z.View.GetZDO() != null) problem = "holds a ZDO again";
            else if (z.Zdo != null && z.Zdo.m_uid == z.Uid && scene.HaveInstance(z.Zdo)) problem = "waits next to a new instance of its ZDO";
            if (problem != null)
            {
                LabVerifyZombie++;
                if (LabVerifyZombie <= LogCap) EnginePlugin.Log?.LogWarning($"SpawnBudgetVerify: queued removal {z.Go.name} ({z.Uid}) {problem}");
                if (revived)
                {
                    var revivedGo = z.Go;
                    Unmap(z); z.Done = true; z.Go = null; z.View = null;
                    // Done keeps Drain from touching the record again; it is freed when it reaches
                    // the queue head.
                    s_zombieCount--; Object.DestroyImmediate(revivedGo);
                    continue;
                }
            }
            if (deep++ < VerifyDeepPerCheck) VerifyParts(z);
        }
    }

    /// <summary>
    /// Flags a queued object whose components still have Invoke timers running or still hold a
    /// registry index; the registry test needs s_registries.
    /// </summary>
    private static void VerifyParts(Zombie z)
    {
        bool timers = false, listed = false; string? who = null;
        z.Go!.GetComponentsInChildren(true, s_verifyParts);
        try
        {
            foreach (var mb in s_verifyParts)
            {
                if (!mb) continue;
                if (!timers && mb.IsInvoking()) { timers = true; who = mb.GetType().Name; }
                if (!listed && s_registries && (mb is WearNTear w && s_wearIndex(w) != -1 || mb is Piece p && s_pieceIndex(p) >= 0 || mb is SlowUpdate u && s_slowIndex(u) != -1)) { listed = true; who = mb.GetType().Name; }
            }
        }
        finally { s_verifyParts.Clear(); } // the list keeps object references
        if (timers) { LabVerifyTimers++; if (LabVerifyTimers <= LogCap) EnginePlugin.Log?.LogWarning($"SpawnBudgetVerify: queued removal {z.Go.name} ({z.Uid}) has a timer still running ({who})"); }
        if (listed) { LabVerifyListed++; if (LabVerifyListed <= LogCap) EnginePlugin.Log?.LogWarning($"SpawnBudgetVerify: queued removal {z.Go.name} ({z.Uid}) is still in a registry ({who})"); }
    }

    // ---- removal: RemoveObjects transpiler -------------------------------
    // RemoveObjects' single Destroy(view.gameObject) call is replaced with Retire(view, zdo): objects that
    // may wait are deactivated in the finalizer and destroyed from a queue a few per frame; the rest are
    // destroyed at once, as before.
    private static IEnumerable<CodeInstruction> RemoveObjectsTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        // Finds the single place where get_gameObject is immediately followed by Destroy, and the
        // nearest earlier store of a local right after a GetZDO call. The pair is rewritten in
        // place: get_gameObject becomes a load of that local, and Destroy becomes a call to
        // Retire. The view already on the stack and the loaded ZDO then form Retire's two
        // arguments. No instruction is added or removed, so existing labels keep their targets.
        var list = new List<CodeInstruction>(instructions);
        int site = -1, sites = 0;
        for (int i = 0; i + 1 < list.Count; i++)
            if (list[i].Calls(s_getGameObject) && list[i + 1].Calls(s_objectDestroy)) { site = i; sites++; }
        int local = -1;
        if (sites == 1)
            for (int i = site - 1; i >= 1; i--)
                if (IsStloc(list[i]) && list[i - 1].Calls(s_getZdo)) { local = i; break; }
        var load = OpCodes.Nop;
        // The Destroy instruction must carry no label, because a branch landing there would arrive
        // with a GameObject on the stack rather than the view and ZDO that Retire takes.
        bool ok = sites == 1 && local >= 0 && Unlabeled(list[site + 1]) && LoadFor(list[local], out load);
        if (ok)
        {
            list[site].opcode = load;
            list[site].operand = list[local].operand;
            list[site + 1].opcode = OpCodes.Call;
            list[site + 1].operand = s_retire;
        }
        // Logs on the first run and whenever the outcome differs from the previous one.
        if (ok != s_transpiled || !s_reportedTranspile)
        {
            s_reportedTranspile = true;
            if (ok) EnginePlugin.Log?.LogInfo("SpawnBudget: RemoveObjects' Destroy call goes through the removal queue");
            else EnginePlugin.Log?.LogWarning($"SpawnBudget: RemoveObjects not as expected ({sites} Destroy sites, ZDO local {(local >= 0 ? "found" : "not found")}; "
                + "changed by another mod or an update?), removal stays the game's");
        }
        s_transpiled = ok;
        return list;
    }

    private static bool Unlabeled(CodeInstruction ci) => s_labels?.GetValue(ci) is not ICollection l || l.Count == 0;

    private static bool IsStloc(CodeInstruction ci)
    {
        var op = ci.opcode;
        return op == OpCodes.Stloc_0 || op == OpCodes.Stloc_1 || op == OpCodes.Stloc_2 || op == OpCodes.Stloc_3
            || op == OpCodes.Stloc_S || op == OpCodes.Stloc;
    }

    /// <summary>
    /// Maps a store opcode to its load; the operand is copied separately, so short and long forms
    /// keep their local index.
    /// </summary>
    private static bool LoadFor(CodeInstruction store, out OpCode load)
    {
        var op = store.opcode;
        if (op == OpCodes.Stloc_0) load = OpCodes.Ldloc_0;
        else if (op == OpCodes.Stloc_1) load = OpCodes.Ldloc_1;
        else if (op == OpCodes.Stloc_2) load = OpCodes.Ldloc_2;
        else if (op == OpCodes.Stloc_3) load = OpCodes.Ldloc_3;
        else if (op == OpCodes.Stloc_S) load = OpCodes.Ldloc_S;
        else if (op == OpCodes.Stloc) load = OpCodes.Ldloc;
        else { load = OpCodes.Nop; return false; }
        return true;
    }

    /// <summary>
    /// Called in place of Destroy for each object RemoveObjects removes. With removal active, the
    /// active object of a deferrable prefab is queued and recorded for the finalizer instead of
    /// destroyed. An inactive object, a queue running behind, a non-deferrable kind, a null ZDO or
    /// a failure falls through to Destroy and is counted as destroyed at once. With removal
    /// inactive, this is plain Destroy.
    /// </summary>
    public static void Retire(ZNetView view, ZDO zdo)
    {
        var go = view.gameObject;
        if (RemovalActive())
        {
            s_batchNow++;
            if (zdo != null)
            {
                try
                {
                    var kind = KindOf(zdo);
                    if ((kind & Kind.Defer) != 0)
                    {
                        if (!go.activeSelf) LabRetireInactive++;
                        else if (s_behind) LabBehindSync++;
                        else
                        {
                            // Records are reused from the pool; all fields are set here because
                            // Free leaves Uid and At as they were.
                            var z = s_free.Count > 0 ? s_free.Pop() : new Zombie();
                            z.Go = go;
                            z.View = view;
                            z.Zdo = zdo;
                            z.Uid = zdo.m_uid;
                            z.At = s_clock;
                            z.Done = false;
                            s_zombies.Enqueue(z);
                            // A later Retire for the same ZDO object overwrites this mapping;
                            // Unmap removes a mapping only while it still points at its own
                            // record.
                            s_zombieByZdo[zdo] = z;
                            s_retiring.Add(new Retiring { Go = go, Kind = kind });
                            s_zombieCount++;
                            LabRetired++;
                            return;
                        }
                    }
                }
                catch (Exception e) { GiveUpRemoval(e); }
            }
            LabSyncDestroyed++;
            int frame = Time.frameCount;
            if (frame != s_syncFrame) { s_syncFrame = frame; s_syncCount = 0; }
            s_syncCount++;
        }
        Object.Destroy(go);
    }

    /// <summary>
    /// Prioritized and terrain ZDOs are always destroyed at once; other kinds are cached per prefab
    /// hash.
    /// </summary>
    private static Kind KindOf(ZDO zdo)
    {
        var type = zdo.Type;
        if (type == ZDO.ObjectType.Prioritized || type == ZDO.ObjectType.Terrain) return Kind.Keep;
        int hash = zdo.GetPrefab();
        if (!s_kinds.TryGetValue(hash, out var kind))
        {
            kind = ComputeKind(hash);
            s_kinds[hash] = kind;
        }
        return kind;
    }

    // Prefabs with any of these components are destroyed at once, as in the game.
    private static Kind ComputeKind(int hash)
    {
        // Unknown prefabs stay Keep. Otherwise the result starts as Defer and gains flags. A
        // WearNTear, Piece or SlowUpdate on the root sets its own flag, while one on a child or a
        // second of the same kind sets Deep. Any component type that calls InvokeRepeating,
        // StaticPhysics excepted, also sets Deep.
        var scene = ZNetScene.instance;
        var prefab = scene != null ? scene.GetPrefab(hash) : null;
        if (prefab == null) return Kind.Keep;
        var root = prefab.transform;
        var kind = Kind.Defer;
        s_components.Clear();
        prefab.GetComponentsInChildren(true, s_components);
        try
        {
            foreach (var mb in s_components)
            {
                if (!mb) continue;
                if (mb is Character || mb is TerrainModifier || mb is TerrainComp || mb is LocationProxy || mb is DungeonGenerator
                    || mb is EffectArea || mb is CraftingStation || mb is Fire || mb is ShieldGenerator || mb is SpawnSystem
                    || mb is CreatureSpawner || mb is SpawnArea || mb is TriggerSpawner || mb is ItemDrop || mb is Vine || mb is WispSpawner)
                    return Kind.Keep;
                bool onRoot = mb.transform == root;
                if (mb is WearNTear) kind |= Registry(kind, Kind.Wear, onRoot);
                else if (mb is Piece) kind |= Registry(kind, Kind.Piece, onRoot);
                else if (mb is SlowUpdate) kind |= Registry(kind, Kind.Slow, onRoot);
                var type = mb.GetType();
                if (type != typeof(StaticPhysics) && UsesTimers(type)) kind |= Kind.Deep;
            }
        }
        finally { s_components.Clear(); }
        return kind;
    }

    /// <summary>
    /// Example: a WearNTear on the root with none seen before gives Wear; a second WearNTear, or
    /// one on a child, gives Deep.
    /// </summary>
    private static Kind Registry(Kind kind, Kind flag, bool onRoot) =>
        !onRoot || (kind & flag) != 0 ? Kind.Deep : flag;

    /// <summary>
    /// Runs as a Harmony finalizer, so it also runs when RemoveObjects throws. It records the batch
    /// size, then deactivates each queued object and takes it out of registries and timers; a
    /// failure on one object is logged and the rest continue.
    /// </summary>
    private static void RemoveObjectsFinalizer()
    {
        if (s_batchNow > s_batchMax) LabBatchMax = s_batchMax = s_batchNow;
        s_batchNow = 0;
        if (s_retiring.Count == 0) return;
        long t0 = Stopwatch.GetTimestamp();
        try
        {
            for (int i = 0; i < s_retiring.Count; i++)
            {
                var r = s_retiring[i];
                var go = r.Go;
                if (!go) continue;
                try
                {
                    go.SetActive(false);
                    TakeOut(go, r.Kind);
                }
                catch (Exception e)
                {
                    if (s_takeOutErrors++ < LogCap) EnginePlugin.Log?.LogError($"SpawnBudget: deactivating removed object {go.name} failed: {e}");
                }
            }
        }
        finally { s_retiring.Clear(); }
        double ms = Ms(t0);
        LabDeactivateMs += ms;
        if (ms > LabDeactivateMaxMs) LabDeactivateMaxMs = ms;
    }

    // Takes a deactivated object out of the game's registries and stops its timers.
    private static void TakeOut(GameObject go, Kind kind)
    {
        // Deep kinds scan every component, unlisting each registry member and cancelling timers; a
        // StaticPhysics loses its timers only while falling. Other kinds handle only the root
        // component their flags name.
        if ((kind & Kind.Deep) != 0)
        {
            go.GetComponentsInChildren(true, s_components);
            try
            {
                foreach (var mb in s_components)
                {
                    if (!mb) continue;
                    if (s_registries)
                    {
                        if (mb is WearNTear w) UnlistWear(w);
                        else if (mb is Piece p) UnlistPiece(p);
                        else if (mb is SlowUpdate s) UnlistSlow(s);
                    }
                    var type = mb.GetType();
                    if (type == typeof(StaticPhysics)) CancelFall(mb);
                    else if (UsesTimers(type)) { mb.CancelInvoke(); LabTimersCancelled++; }
                }
            }
            finally { s_components.Clear(); }
            return;
        }
        if ((kind & Kind.Wear) != 0 && s_registries && go.TryGetComponent<WearNTear>(out var wear)) UnlistWear(wear);
        if ((kind & Kind.Piece) != 0 && s_registries && go.TryGetComponent<Piece>(out var piece)) UnlistPiece(piece);
        // CancelFall acts on this component only if its exact type is StaticPhysics.
        if ((kind & Kind.Slow) != 0 && go.TryGetComponent<SlowUpdate>(out var slow))
        {
            if (s_registries) UnlistSlow(slow);
            CancelFall(slow);
        }
    }

    /// <summary>
    /// Exact type match only: a falling StaticPhysics has its invokes cancelled, and anything else
    /// is left alone.
    /// </summary>
    private static void CancelFall(MonoBehaviour mb)
    {
        if (mb.GetType() == typeof(StaticPhysics) && ((StaticPhysics)mb).IsFalling)
        {
            mb.CancelInvoke();
            LabTimersCancelled++;
        }
    }

    /// <summary>
    /// Binds the index fields and static lists of the three registries; s_registries is true only
    /// if both Piece lists exist as static fields of the expected types. It also looks up optional
    /// hooks on two sibling modules in this assembly. Each hook is reached through a delegate and
    /// left null when absent or mismatched.
    /// </summary>
    private static void FindRegistries()
    {
        try
        {
            s_wearIndex = AccessTools.FieldRefAccess<WearNTear, int>("m_myIndex");
            s_slowIndex = AccessTools.FieldRefAccess<SlowUpdate, int>("m_myIndex");
            s_pieceIndex = AccessTools.FieldRefAccess<Piece, int>("m_myListIndex");
            s_allPiecesField = AccessTools.Field(typeof(Piece), "s_allPieces");
            s_comfortPiecesField = AccessTools.Field(typeof(Piece), "s_allComfortPieces");
            s_registries = s_allPiecesField != null && s_allPiecesField.IsStatic && s_allPiecesField.FieldType == typeof(List<Piece>)
                && s_comfortPiecesField != null && s_comfortPiecesField.IsStatic && s_comfortPiecesField.FieldType == typeof(HashSet<Piece>);
        }
        catch (Exception e)
        {
            s_registries = false;
            EnginePlugin.Log?.LogWarning("SpawnBudget: " + e.Message);
        }
        if (!s_registries)
            EnginePlugin.Log?.LogWarning("SpawnBudget: the WearNTear/SlowUpdate/Piece registries are not as expected; waiting objects stay listed until destroyed (the wear and slow-update sweeps take longer while pieces wait)");

        var slowBudget = typeof(SpawnBudgetModule).Assembly.GetType("DorlaVan.Engine.SlowUpdaterBudgetModule");
        if (slowBudget != null)
        {
            try
            {
                var m = AccessTools.DeclaredMethod(slowBudget, "BeforeDestroy", new[] { typeof(SlowUpdate) });
                if (m != null && m.IsStatic && m.ReturnType == typeof(void))
                    s_slowBudgetDrop = AccessTools.MethodDelegate<Action<SlowUpdate>>(m);
            }
            catch (Exception e)
            {
                s_slowBudgetDrop = null;
                EnginePlugin.Log?.LogWarning("SpawnBudget: " + e.Message);
            }
            if (s_slowBudgetDrop == null)
                EnginePlugin.Log?.LogWarning("SpawnBudget: SlowUpdaterBudget's OnDestroy hook not found; while SlowUpdaterBudget is on, its near pass may still visit waiting objects until they are destroyed");
        }

        var wearActive = typeof(SpawnBudgetModule).Assembly.GetType("DorlaVan.Engine.WearNTearActiveModule");
        if (wearActive == null) return;
        try
        {
            var m = AccessTools.DeclaredMethod(wearActive, "DestroyPrefix", new[] { typeof(WearNTear) });
            if (m != null && m.IsStatic && m.ReturnType == typeof(void))
                s_wearActiveDrop = AccessTools.MethodDelegate<Action<WearNTear>>(m);
        }
        catch (Exception e)
        {
            s_wearActiveDrop = null;
            EnginePlugin.Log?.LogWarning("SpawnBudget: " + e.Message);
        }
        if (s_wearActiveDrop == null)
            EnginePlugin.Log?.LogWarning("SpawnBudget: WearNTearActive's OnDestroy hook not found; while WearNTearActiveSectors is on, waiting pieces stay in its files until destroyed");
    }

    /// <summary>
    /// Swap-removes from the game's list, then lets the WearNTearActive hook drop the piece if that
    /// hook was found.
    /// </summary>
    private static void UnlistWear(WearNTear w)
    {
        if (Unlist(WearNTear.GetAllInstances(), w, s_wearIndex)) LabUnlisted++;
        s_wearActiveDrop?.Invoke(w);
    }

    private static void UnlistSlow(SlowUpdate s)
    {
        if (Unlist(SlowUpdate.GetAllInstaces(), s, s_slowIndex)) LabUnlisted++;
        s_slowBudgetDrop?.Invoke(s);
    }

    private static void UnlistPiece(Piece p)
    {
        // The lists are cached on first use and reused for the rest of the session.
        if (s_allPieces == null)
        {
            s_allPieces = (List<Piece>)s_allPiecesField.GetValue(null);
            s_comfortPieces = (HashSet<Piece>)s_comfortPiecesField.GetValue(null);
        }
        if (Unlist(s_allPieces, p, s_pieceIndex)) LabUnlisted++;
        // Comfort pieces are also removed from the comfort set.
        if (p.m_comfort > 0) s_comfortPieces!.Remove(p);
    }

    // Swap-remove as the game's registries do: the last entry takes the removed one's place and index.
    internal static bool Unlist<T>(List<T> list, T item, AccessTools.FieldRef<T, int> indexOf) where T : class
    {
        // Example: list [A, B, C] with A at 0: C moves to 0 and gets index 0, the tail is removed
        // and A's index becomes -1, giving [C, B]. If the item is last, it moves onto itself, and
        // the final -1 overrides the index just set. Returns false when the stored index does not
        // point at the item.
        ref int index = ref indexOf(item);
        int i = index;
        int last = list.Count - 1;
        if (i < 0 || i > last || !ReferenceEquals(list[i], item)) return false;
        var moved = list[last];
        list[i] = moved;
        indexOf(moved) = i;
        list.RemoveAt(last);
        index = -1;
        return true;
    }

    /// <summary>
    /// Walks base types up to MonoBehaviour, caching each answer; a null base ends the walk as
    /// false.
    /// </summary>
    internal static bool UsesTimers(Type t)
    {
        if (t == null || t == typeof(MonoBehaviour) || t == typeof(object)) return false;
        if (s_timerTypes.TryGetValue(t, out var uses)) return uses;
        uses = DeclaresTimer(t) || UsesTimers(t.BaseType);
        s_timerTypes[t] = uses;
        return uses;
    }

    /// <summary>
    /// A type whose IL cannot be read counts as using timers, so its timers are cancelled rather
    /// than left running.
    /// </summary>
    private static bool DeclaresTimer(Type t)
    {
        try
        {
            foreach (var m in t.GetMethods(DeclaredMembers))
                if (CallsInvokeRepeating(m)) return true;
            foreach (var c in t.GetConstructors(DeclaredMembers))
                if (CallsInvokeRepeating(c)) return true;
            return false;
        }
        catch (Exception e)
        {
            if (s_timerScanErrors++ < LogCap)
                EnginePlugin.Log?.LogWarning("SpawnBudget: could not read " + t.FullName + "'s IL, its timers are cancelled on removal: " + e.Message);
            return true;
        }
    }

    /// <summary>
    /// Scans the raw IL bytes at every offset for a call or callvirt opcode followed by a
    /// little-endian token of a MemberRef or MethodDef. Offsets inside other operands are tested
    /// too; IsInvokeRepeating resolves each candidate and treats failures as no.
    /// </summary>
    private static bool CallsInvokeRepeating(MethodBase m)
    {
        if (m.IsAbstract) return false;
        var il = m.GetMethodBody()?.GetILAsByteArray();
        if (il == null) return false;
        var module = m.Module;
        for (int i = 0; i + 4 < il.Length; i++)
        {
            byte op = il[i];
            if (op != 0x28 && op != 0x6F) continue; // call, callvirt
            int token = il[i + 1] | il[i + 2] << 8 | il[i + 3] << 16 | il[i + 4] << 24;
            int table = token >> 24 & 0xFF;
            if ((table == 0x0A || table == 0x06) && IsInvokeRepeating(module, token)) return true; // MemberRef, MethodDef
        }
        return false;
    }

    /// <summary>
    /// Caches each token per module with its result, failures included, so each token is resolved
    /// once.
    /// </summary>
    private static bool IsInvokeRepeating(Module module, int token)
    {
        if (!s_timerTokens.TryGetValue(module, out var tokens))
            s_timerTokens[module] = tokens = new Dictionary<int, bool>();
        if (tokens.TryGetValue(token, out var result)) return result;
        result = false;
        try
        {
            var method = module.ResolveMethod(token);
            result = method != null && method.DeclaringType == typeof(MonoBehaviour) && method.Name == "InvokeRepeating";
        }
        catch (Exception)
        {
            // not a method token after all
        }
        tokens[token] = result;
        return result;
    }

    // A ZDO that comes back into range while its old object still waits: the old object goes first.
    private static void CreateObjectPrefix(ZDO zdo)
    {
        // An empty map lets the usual case return without a lookup. The record is unmapped and
        // marked Done, and the old object is destroyed immediately, so it is gone before the new
        // instance is made. Drain frees the record when it reaches the head.
        if (s_zombieByZdo.Count == 0 || zdo == null) return;
        try
        {
            if (!s_zombieByZdo.TryGetValue(zdo, out var z) || z.Uid != zdo.m_uid) return;
            s_zombieByZdo.Remove(zdo);
            z.Done = true;
            s_zombieCount--;
            LabRevived++;
            if (z.Go) Object.DestroyImmediate(z.Go);
            z.Go = null;
            z.View = null;
        }
        catch (Exception e)
        {
            EnginePlugin.Log?.LogError("SpawnBudget: destroying the old object of a returning ZDO failed: " + e);
        }
    }

    /// <summary>
    /// Clears references so pooled records hold no objects; Uid and At keep their old values until
    /// reuse.
    /// </summary>
    private static void Free(Zombie z)
    {
        z.Go = null;
        z.View = null;
        z.Zdo = null;
        z.Done = false;
        s_free.Push(z);
    }

    /// <summary>
    /// Removes the mapping only if it still points at this record.
    /// </summary>
    private static void Unmap(Zombie z)
    {
        if (z.Zdo != null && s_zombieByZdo.TryGetValue(z.Zdo, out var mapped) && mapped == z)
            s_zombieByZdo.Remove(z.Zdo);
    }

    /// <summary>
    /// The first tick after a reset advances nothing; later ones add real time clamped to [0,
    /// MaxClockStep]. Example: a 2 s hitch adds 0.5 s.
    /// </summary>
    private static void Tick(float now)
    {
        float step = s_clockReal < 0 ? 0f : Mathf.Clamp(now - s_clockReal, 0f, MaxClockStep);
        s_clockReal = now;
        s_clockStep = step;
        s_clock += step;
    }

    /// <summary>
    /// Base budget by loading state, times 4 once the head is 2 s old, raised toward a catch-up
    /// rate that would clear the queue by the time the head is 10 s old, at most DrainCatchUpMaxMs.
    /// Example: 5000 queued at 0.1 ms, head 9.5 s old, 1/60 s steps: 500 ms over 30 frames is 16.7,
    /// capped to 16, above the hurried 8.
    /// </summary>
    internal static double DrainBudget(bool loading, double wait, int queued, double avgMs, double step)
    {
        double budget = loading ? DestroyLoadingBudgetMs : DestroyBudgetMs;
        if (wait >= DrainHurryAge) budget *= DrainHurryFactor;
        if (queued <= 0) return budget;
        double left = DrainAllAge - wait;
        double catchUp = left <= 0 ? DrainCatchUpMaxMs : queued * avgMs / Math.Max(1, left / Math.Max(step, 1.0 / 240));
        return Math.Max(budget, Math.Min(catchUp, DrainCatchUpMaxMs));
    }

    /// <summary>
    /// Runs once per frame from UpdatePostfix. It frees finished records at the head, derives the
    /// budget from the head's age, then destroys oldest first with DestroyImmediate. Past the
    /// minimum of four and the budget, it continues only for overdue entries (10 s or older). It
    /// also stops once this frame's destroys plus Retire's immediate ones reach the largest batch
    /// size seen.
    /// </summary>
    private static void Drain()
    {
        while (s_zombies.Count > 0 && s_zombies.Peek().Done) Free(s_zombies.Dequeue());
        if (s_zombies.Count == 0)
        {
            s_behind = false;
            LabQueuedNow = 0;
            LabOldestWaitNow = 0;
            return;
        }
        double wait = s_clock - s_zombies.Peek().At;
        if (wait > LabWaitMax) LabWaitMax = wait;
        double budget = DrainBudget(Loading(), wait, s_zombieCount, LabAvgDestroyMs, s_clockStep);
        LabDrainBudgetMs = budget;
        int sync = s_syncFrame == Time.frameCount ? s_syncCount : 0;
        int cap = Math.Max(s_batchMax, MinDestroyPerFrame);
        double spent = 0;
        int destroyed = 0, forced = 0;
        while (s_zombies.Count > 0)
        {
            var z = s_zombies.Peek();
            if (z.Done) { Free(s_zombies.Dequeue()); continue; }
            bool over = destroyed >= MinDestroyPerFrame && spent >= budget;
            if (over && (s_clock - z.At < DrainAllAge || destroyed + sync >= cap)) break;
            s_zombies.Dequeue();
            Unmap(z);
            s_zombieCount--;
            var go = z.Go;
            Free(z);
            // An object already destroyed elsewhere is skipped without being counted.
            if (!go) continue;
            long t0 = Stopwatch.GetTimestamp();
            Object.DestroyImmediate(go);
            double ms = Ms(t0);
            spent += ms;
            destroyed++;
            if (over) forced++;
            LabDrained++;
            LabAvgDestroyMs = LabAvgDestroyMs * 0.98 + ms * 0.02;
        }
        LabDrainMs += spent;
        if (spent > LabDrainFrameMaxMs) LabDrainFrameMaxMs = spent;
        LabForced += forced;
        if (forced > LabForcedFrameMax) LabForcedFrameMax = forced;
        while (s_zombies.Count > 0 && s_zombies.Peek().Done) Free(s_zombies.Dequeue());
        double oldest = s_zombies.Count > 0 ? s_clock - s_zombies.Peek().At : 0;
        // s_behind makes Retire destroy at once until the head is younger than DrainAllAge again.
        s_behind = oldest >= DrainAllAge;
        LabQueuedNow = s_zombieCount;
        LabOldestWaitNow = oldest;
    }

    /// <summary>
    /// Destroys every waiting object with the deferred Object.Destroy, recycles all records, and
    /// empties the map and the finalizer list. Objects in s_retiring are also in the queue, so none
    /// of them is skipped.
    /// </summary>
    private static void FlushAll()
    {
        s_behind = false;
        if (s_zombies.Count == 0 && s_retiring.Count == 0) return;
        LabFlushes++;
        while (s_zombies.Count > 0)
        {
            var z = s_zombies.Dequeue();
            if (!z.Done && z.Go) Object.Destroy(z.Go);
            Free(z);
        }
        s_zombieByZdo.Clear();
        s_retiring.Clear();
        s_zombieCount = 0;
        LabQueuedNow = 0;
        LabOldestWaitNow = 0;
    }

    /// <summary>
    /// Only flags the flush; UpdatePostfix performs it outside the RemoveObjects call that raised
    /// the error.
    /// </summary>
    private static void GiveUpRemoval(Exception e)
    {
        s_destroyGaveUp = true;
        EnginePlugin.Log?.LogError("SpawnBudget: removal queue failed, removed objects are destroyed as in the game for the rest of this session (switch DespawnBudget off and on to retry): " + e);
        s_flushPending = true;
    }

    /// <summary>
    /// Every frame it advances the drain clock, checks for foreign patches, flushes when needed,
    /// drains the queue, then continues creation between passes. A removal failure here gives up
    /// removal and flushes; a creation failure gives up creation.
    /// </summary>
    private static void UpdatePostfix(ZNetScene __instance)
    {
        if (!s_installed) return;
        float now = Time.realtimeSinceStartup;
        try
        {
            Tick(now);
            MaybeCheckForeign();
            // A queue left over after removal became inactive is flushed, but not while a
            // RemoveObjects batch still awaits its finalizer.
            if (s_flushPending || (s_zombies.Count > 0 && !RemovalActive() && s_retiring.Count == 0))
            {
                s_flushPending = false;
                FlushAll();
            }
            Drain();
        }
        catch (Exception e)
        {
            s_destroyGaveUp = true;
            EnginePlugin.Log?.LogError("SpawnBudget: removal queue failed, destroyed as in the game from now on: " + e);
            try { FlushAll(); }
            catch (Exception e2) { EnginePlugin.Log?.LogError("SpawnBudget: flushing the removal queue failed too: " + e2); }
        }
        if (!CreationActive()) return;
        try { Between(__instance, now); }
        catch (Exception e) { GiveUpCreation(e); }
    }

    /// <summary>
    /// Flushes removal, resets creation, and drops the per-scene caches and the drain clock, so the
    /// next scene starts fresh; the cost averages and s_kScale carry over.
    /// </summary>
    private static void SceneEndPostfix(ZNetScene __instance)
    {
        if (!s_installed) return;
        try { FlushAll(); ResetCreation(); s_scene = null; s_kinds.Clear(); s_firstSeen.Clear(); s_starvedReported.Clear(); s_batchNow = s_batchMax = 0; s_syncFrame = -1; s_clockReal = -1f; }
        catch (Exception e) { EnginePlugin.Log?.LogWarning("SpawnBudget: cleanup at scene end failed: " + e.Message); }
    }

    /// <summary>
    /// Queue record for a removed object waiting to be destroyed; Done marks one already handled
    /// elsewhere, which stays in the queue until it reaches the head.
    /// </summary>
    private sealed class Zombie
    {
        public GameObject? Go;
        public ZNetView? View;
        public ZDO? Zdo;
        public ZDOID Uid;
        public double At;
        public bool Done;
    }

    /// <summary>
    /// Identity comparer, so a ZDO's own equality members play no part in the map.
    /// </summary>
    private sealed class ByRef<T> : IEqualityComparer<T> where T : class
    {
        public static readonly ByRef<T> Instance = new();
        public bool Equals(T x, T y) => ReferenceEquals(x, y);
        public int GetHashCode(T o) => RuntimeHelpers.GetHashCode(o);
    }

    /// <summary>
    /// Selection entry; Uid is the ZDO's uid at gather time, compared again before creation.
    /// </summary>
    private struct Cand
    {
        public ZDO Zdo;
        public ZDOID Uid;
        public float D;
        public int Type;
    }

    /// <summary>
    /// Keep means destroy at once, and Defer allows queueing. Wear, Piece and Slow name a root
    /// component to unlist, and Deep asks TakeOut to scan every component.
    /// </summary>
    [Flags]
    private enum Kind : byte
    {
        Keep = 0,
        Defer = 1,
        Wear = 2,
        Piece = 4,
        Slow = 8,
        Deep = 16,
    }

    /// <summary>
    /// Object queued in the current RemoveObjects call, with its kind, for the finalizer.
    /// </summary>
    private struct Retiring
    {
        public GameObject Go;
        public Kind Kind;
    }
}
