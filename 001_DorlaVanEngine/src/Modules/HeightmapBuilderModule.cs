/*
 * Builds terrain heightmap data on a pool of background threads and answers the game's
 * HeightmapBuilder requests from its own table of entries, through Harmony prefixes on
 * IsTerrainReady, RequestTerrain and RequestTerrainSync. Each request becomes an Entry keyed by
 * position, size, scale, LOD flag and generator; under s_lock it moves from Queued through
 * Building to Ready and ends Dead when taken, expired, evicted or dropped. Workers wait on a
 * semaphore, pick the most urgent eligible entry from twelve queues in DequeueNext, build it
 * outside the lock, and store the result until a caller takes it. Synchronous requests take a
 * ready result, wait for one being built, or build it on the calling thread. Other plugins queue
 * work on priority lanes and pin results through the public Request, IsReady, Pin, TryTake and
 * Release methods, while a periodic scan of other mods' Harmony patches decides how many threads
 * may build and whether to defer to the game entirely.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    [EngineModule]
    public static class HeightmapBuilderModule
    {
        /// <summary>
        /// Master switch. When it is switched off, OnSwitched drops queued and unpinned ready
        /// entries, but the prefixes still serve any entries left while s_count is above zero.
        /// </summary>
        public static readonly Feature Feature = Features.Register(
            "HeightmapBuilder", true,
            "Terrain heights are built by several threads, finished results are kept " +
            "until taken, and a synchronous request never waits behind the queue (no " +
            "multi-second freezes while many zones load). Off: the game's builder.");

        /// <summary>
        /// Switching this only reapplies the worker limit; ApplyWorkerLimit also requires TreeSafe
        /// before it lets more than one thread build.
        /// </summary>
        public static readonly Feature ParallelFeature = Features.Register(
            "HeightmapBuilderParallel", true,
            "With HeightmapBuilder on: build on several threads, and build synchronous " +
            "requests on the calling thread. Off: one worker thread, as in the game " +
            "(still without its sleeps, evictions and spin).");

        /// <summary>
        /// Switching this off runs OnLanesSwitched, which drops queued lane requests and releases
        /// API pins; the public methods then fall back to Poll.
        /// </summary>
        public static readonly Feature LanesFeature = Features.Register(
            "HeightmapLanes", true,
            "With HeightmapBuilder on: other plugins (DorlaVan's far world) queue " +
            "terrain builds on priority lanes (player, far core, far visual, far " +
            "terrain, prefetch) and pin finished results until they take them. Off: " +
            "their requests poll IsTerrainReady like the game's own callers.");

        /// <summary>
        /// Cleared by LookAtOtherMods when another mod's patches touch the methods a build runs;
        /// while false, ApplyWorkerLimit keeps building to one thread and turns off inline builds.
        /// </summary>
        public static bool TreeSafe = true;

        // --- reflection -------------------------------------------------

        delegate HeightmapBuilder.HMBuildData RequestTerrainFn(HeightmapBuilder self,
            Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen);
        /// <summary>
        /// Matches GetWeight's signature including its out parameters, so GetRiverWeightPrefix can
        /// call it directly with a river point array it looked up itself.
        /// </summary>
        delegate void GetWeightFn(WorldGenerator self, WorldGenerator.RiverPoint[] points,
            float wx, float wy, out float weight, out float width);

        /// <summary>
        /// Kept so ScanPatches can recognise patches on Build itself as touching the generation
        /// code.
        /// </summary>
        static MethodInfo s_buildMethod;
        /// <summary>
        /// Calls Build on a given builder instance; BuildData always passes s_builder.
        /// </summary>
        static Action<HeightmapBuilder, HeightmapBuilder.HMBuildData> s_build;
        /// <summary>
        /// Calling this delegate runs the patched RequestTerrain, so RequestTerrainPrefix answers
        /// it; the synchronous path relies on that to take ready entries.
        /// </summary>
        static RequestTerrainFn s_requestTerrain;
        static GetWeightFn s_getWeight;
        /// <summary>
        /// The generator's table of river points per river grid cell, read by workers in
        /// GetRiverWeightPrefix instead of the generator's shared cache.
        /// </summary>
        static AccessTools.FieldRef<WorldGenerator,
            Dictionary<Vector2i, WorldGenerator.RiverPoint[]>> s_riverPoints;
        /// <summary>
        /// The game builder's own list of finished results and the lock guarding it, used by
        /// TakeFromGame to claim a result the game built.
        /// </summary>
        static AccessTools.FieldRef<HeightmapBuilder,
            List<HeightmapBuilder.HMBuildData>> s_gameReady;
        static AccessTools.FieldRef<HeightmapBuilder, object> s_gameLock;

        // --- engine state -----------------------------------------------

        enum State { Queued, Building, Ready, Dead }

        /// <summary>
        /// Lower values are more urgent; the value indexes s_laneQueue, s_laneWanted and the
        /// per-lane counters, and ToLane only ever moves an entry to a smaller value.
        /// </summary>
        public enum Lane { Player, FarCore, FarVisual, FarTerrain, Prefetch }

        // Queues, most urgent first.
        const int Urgent = 0;
        /// <summary>
        /// Holds the game's requests within NearRadius of the player and the Player lane's API
        /// requests; it is both the plain and the wanted queue of that lane.
        /// </summary>
        const int Near = 1;
        /// <summary>
        /// Game requests that are asked about again while still queued are moved here, ahead of the
        /// far lanes and the plain Normal queue.
        /// </summary>
        const int Wanted = 2;
        /// <summary>
        /// Each queue ending in W holds entries of that lane asked about within WantedSeconds;
        /// NextOnLane serves it before the lane's plain queue and ignores the lane's soft cap for
        /// it.
        /// </summary>
        const int CoreW = 3;
        const int Core = 4;
        const int VisualW = 5;
        const int Visual = 6;
        const int TerrainW = 7;
        const int Terrain = 8;
        /// <summary>
        /// Unasked game requests away from the player; DequeueNext serves them only while fewer
        /// than SoftCap game results wait unasked.
        /// </summary>
        const int Normal = 9;
        const int PrefetchW = 10;
        const int Prefetch = 11;
        /// <summary>
        /// QueueCount also serves as the Lane value of an entry that sits in no queue, and each
        /// queue index is a bit of Entry.Refs.
        /// </summary>
        const int QueueCount = 12;
        const int LaneCount = 5;

        /// <summary>
        /// Map a Lane to its plain queue and its wanted queue; the Player lane maps to Near for
        /// both, so asking again never moves its entries.
        /// </summary>
        static readonly int[] s_laneQueue = { Near, Core, Visual, Terrain, Prefetch };
        static readonly int[] s_laneWanted = { Near, CoreW, VisualW, TerrainW, PrefetchW };

        /// <summary>
        /// Guards the entry tables, the queues, the state counters and the scheduling fields;
        /// workers hold it only to pick and to finish a build, never while building.
        /// </summary>
        static readonly object s_lock = new object();
        /// <summary>
        /// s_entries finds an entry by its exact key; s_cells buckets entries by their rounded x
        /// and z so FindNear can find one whose position differs by a rounding step.
        /// </summary>
        static readonly Dictionary<Key, Entry> s_entries = new Dictionary<Key, Entry>();
        static readonly Dictionary<long, Entry> s_cells = new Dictionary<long, Entry>();
        /// <summary>
        /// API entries killed by Drop are remembered here with their lane and API pin, so a later
        /// request for the same key requeues them through Revive.
        /// </summary>
        static readonly Dictionary<Key, Dropped> s_dropped = new Dictionary<Key, Dropped>();
        /// <summary>
        /// Indexed by the queue constants; an entry can sit in several queues at once, and copies
        /// left behind in other queues are skipped once the entry is no longer Queued.
        /// </summary>
        static readonly Queue<Entry>[] s_lanes = NewQueues();
        /// <summary>
        /// Scratch list reused under s_lock to collect entries before killing them, since Kill
        /// removes them from the dictionary being walked.
        /// </summary>
        static readonly List<Entry> s_temp = new List<Entry>();
        /// <summary>
        /// Holds one permit for each newly queued entry plus each owed wake-up released later;
        /// every worker takes one permit before looking for work.
        /// </summary>
        static readonly SemaphoreSlim s_signal = new SemaphoreSlim(0);
        /// <summary>
        /// Set while all workers may build; workers whose index is at or above s_limit block on it.
        /// </summary>
        static readonly ManualResetEventSlim s_gate = new ManualResetEventSlim(false);

        /// <summary>
        /// The game's builder instance captured on first start; every build runs through its Build
        /// method.
        /// </summary>
        static HeightmapBuilder s_builder;
        static Thread[] s_threads;
        static Entry[] s_current;                      // the builds being worked on, by thread
        /// <summary>
        /// Number of threads in Monitor.Wait on s_lock inside InitializePrefix; workers pulse the
        /// lock after a build only when it is above zero.
        /// </summary>
        static int s_idleWaiters;
        /// <summary>
        /// A worker that finds nothing eligible while more entries are queued than wake-ups are
        /// owed adds one; Room and Enqueue pay it back by releasing a permit when the caps change.
        /// </summary>
        static int s_owed;                             // wake-ups owed to held-back workers
        static volatile int s_count;                   // entries, readable without the lock
        /// <summary>
        /// Workers with an index below this may build; it is either the full thread count or one.
        /// </summary>
        static volatile int s_limit = 1;
        static volatile bool s_inline;                 // synchronous requests are built on the caller's thread
        static volatile bool s_inactive = true;        // nothing runs any more
        static volatile bool s_stop;
        static volatile bool s_stepAside;              // another mod rewrites the entry points
        static volatile bool s_riverLocal;             // workers replicate rivers against their own state
        static volatile bool s_disposed;
        /// <summary>
        /// Timestamp of the next Sweep; Sweep pushes it one second ahead each time it runs.
        /// </summary>
        static long s_nextSweep;
        /// <summary>
        /// Earliest expiry among API pins, refreshed by Sweep, so Pin can force an early sweep when
        /// all MaxPins slots are taken and one of them has run out.
        /// </summary>
        static long s_pinsRunOut = long.MaxValue;
        /// <summary>
        /// Worker errors are parked here and logged later by a caller thread in EnsureStarted;
        /// CompareExchange keeps only the first message until it is flushed.
        /// </summary>
        static string s_pendingLog;
        /// <summary>
        /// When the patches of other mods are scanned again; InitializePrefix sets it to zero so
        /// the next request rescans.
        /// </summary>
        static long s_nextPatchCheck;
        /// <summary>
        /// Joined lists from the last patch scan, compared so each change is acted on and logged
        /// once; a null tree signature marks that no scan has run yet.
        /// </summary>
        static string s_treeSig;
        static string s_entrySig = "";
        static string s_afterSig = "";

        /// <summary>
        /// True only on worker threads, so GetRiverWeightPrefix leaves every other caller to the
        /// game's code.
        /// </summary>
        [ThreadStatic] static bool t_worker;
        /// <summary>
        /// True while RequestTerrainSyncPrefix runs on this thread; its nested RequestTerrain calls
        /// then neither queue nor lane anything.
        /// </summary>
        [ThreadStatic] static bool t_inSync;
        /// <summary>
        /// Each worker's one-slot cache of the last river grid it looked up, cleared before each
        /// build so a result from another generator is never reused.
        /// </summary>
        [ThreadStatic] static WorldGenerator t_riverGen;
        [ThreadStatic] static Vector2i t_riverGrid;
        [ThreadStatic] static WorldGenerator.RiverPoint[] t_riverPoints;

        /// <summary>
        /// Caches the zone prefab's Heightmap component, looked up again only when the prefab
        /// object changes or the cached component reads as null.
        /// </summary>
        static GameObject s_zonePrefab;
        static Heightmap s_zoneHeightmap;

        // Methods of the generator the workers run concurrently.
        static readonly HashSet<string> s_treeMethods = new HashSet<string>
        {
            "GetBiomeSector", "GetBiome", "GetBiomeHeight", "GetBaseHeight", "AddRivers",
            "GetRiverWeight", "GetRiverGrid", "GetWeight", "GetMarshHeight", "GetMeadowsHeight",
            "GetForestHeight", "GetMistlandsHeight", "GetPlainsHeight", "GetMenuHeight",
            "GetAshlandsHeight", "GetSnowMountainHeight", "BaseHeightTilt", "GetOceanHeight",
            "GetDeepNorthHeight", "CreateAshlandsGap", "CreateDeepNorthGap", "IsAshlands",
            "IsDeepnorth", "WorldAngle", "GetHeightMultiplier",
        };

        // Patch owners known to be safe on the worker threads.
        static readonly HashSet<string> s_safeOwners = new HashSet<string> { "example.BifrostBridge" };

        // --- measurements -----------------------------------------------

        public static int Workers;
        /// <summary>
        /// Mirrors s_limit for reports; Workers is the number of threads started.
        /// </summary>
        public static int ActiveWorkers;
        /// <summary>
        /// QueueLength, Building and Ready are kept by SetState and count entries in each state,
        /// not queue copies.
        /// </summary>
        public static int QueueLength;
        public static int Building;
        public static int Ready;
        public static int Ahead;                       // ready builds not yet asked for
        /// <summary>
        /// Builds counts worker builds and InlineBuilds those on a caller's thread; both feed
        /// TotalBuildMs, so the reported average divides by their sum.
        /// </summary>
        public static long Builds;
        public static long InlineBuilds;
        public static long SyncCalls;
        public static long SyncHits;
        public static long SyncWaits;
        public static double MaxSyncWaitMs;
        public static double TotalSyncMs;
        public static double MaxBuildMs;
        public static double TotalBuildMs;
        public static long Taken;
        public static long Evicted;
        public static long Expired;                    // finished, never taken
        public static long DroppedStale;               // expired before they were built
        public static long Superseded;                 // rebuilt outside, old entry left out
        public static long StaleBiomes;                // biome table changed, result dropped
        public static long VanillaTakeovers;           // taken from the game's own ready list
        public static long Errors;
        public static long WaitTimeouts;
        public static long WantedBuilds;               // built from the wanted queue
        public static long HeldBack;                   // workers idled with work queued but held back
        public static int LanesAhead;
        public static int LanesReady;
        /// <summary>
        /// Number of entries holding an API pin, capped at MaxPins by Pin and Revive.
        /// </summary>
        public static int Pins;
        public static long PinsRefused;
        public static long LaneFallbacks;
        public static long Released;
        public static long Requeued;

        /// <summary>
        /// Indexed by Lane. LaneBuilt and the wait times cover only entries that carry an API lane,
        /// with the wait measured from the first API request to the finished build.
        /// </summary>
        public static readonly long[] LaneQueued = new long[LaneCount];
        public static readonly long[] LaneBuilt = new long[LaneCount];
        public static readonly long[] LaneTaken = new long[LaneCount];
        public static readonly long[] LaneExpired = new long[LaneCount];
        public static readonly double[] LaneMaxWaitMs = new double[LaneCount];
        public static readonly double[] LaneTotalWaitMs = new double[LaneCount];
        public static readonly int[] LaneAhead = new int[LaneCount];

        // API counters, kept apart from the game's own requests above.
        public static long LanePlayerQueued => LaneQueued[0];
        public static long LanePlayerBuilt => LaneBuilt[0];
        public static long LanePlayerTaken => LaneTaken[0];
        public static long LanePlayerExpired => LaneExpired[0];
        public static int LanePlayerAhead => LaneAhead[0];
        public static double LanePlayerWaitAvgMs => WaitAvgMs(0);
        public static double LanePlayerWaitMaxMs => LaneMaxWaitMs[0];
        public static long LaneFarCoreQueued => LaneQueued[1];
        public static long LaneFarCoreBuilt => LaneBuilt[1];
        public static long LaneFarCoreTaken => LaneTaken[1];
        public static long LaneFarCoreExpired => LaneExpired[1];
        public static int LaneFarCoreAhead => LaneAhead[1];
        public static double LaneFarCoreWaitAvgMs => WaitAvgMs(1);
        public static double LaneFarCoreWaitMaxMs => LaneMaxWaitMs[1];
        public static long LaneFarVisualQueued => LaneQueued[2];
        public static long LaneFarVisualBuilt => LaneBuilt[2];
        public static long LaneFarVisualTaken => LaneTaken[2];
        public static long LaneFarVisualExpired => LaneExpired[2];
        public static int LaneFarVisualAhead => LaneAhead[2];
        public static double LaneFarVisualWaitAvgMs => WaitAvgMs(2);
        public static double LaneFarVisualWaitMaxMs => LaneMaxWaitMs[2];
        public static long LaneFarTerrainQueued => LaneQueued[3];
        public static long LaneFarTerrainBuilt => LaneBuilt[3];
        public static long LaneFarTerrainTaken => LaneTaken[3];
        public static long LaneFarTerrainExpired => LaneExpired[3];
        public static int LaneFarTerrainAhead => LaneAhead[3];
        public static double LaneFarTerrainWaitAvgMs => WaitAvgMs(3);
        public static double LaneFarTerrainWaitMaxMs => LaneMaxWaitMs[3];
        public static long LanePrefetchQueued => LaneQueued[4];
        public static long LanePrefetchBuilt => LaneBuilt[4];
        public static long LanePrefetchTaken => LaneTaken[4];
        public static long LanePrefetchExpired => LaneExpired[4];
        public static int LanePrefetchAhead => LaneAhead[4];
        public static double LanePrefetchWaitAvgMs => WaitAvgMs(4);
        public static double LanePrefetchWaitMaxMs => LaneMaxWaitMs[4];

        /// <summary>
        /// Average wait per built entry of the lane, zero before any build; for example three
        /// builds with 90 ms of total wait give 30 ms.
        /// </summary>
        static double WaitAvgMs(int l) => LaneBuilt[l] > 0 ? LaneTotalWaitMs[l] / LaneBuilt[l] : 0;

        /// <summary>
        /// Zeroes only the cumulative counters; the gauges such as QueueLength, Ready, Ahead, Pins,
        /// LaneAhead and LanesReady track live entries and are left alone, since SetState adjusts
        /// them by increments.
        /// </summary>
        public static void ResetCounters()
        {
            lock (s_lock)
            {
                SyncWaits = SyncHits = SyncCalls = InlineBuilds = Builds = 0;
                TotalBuildMs = MaxBuildMs = TotalSyncMs = MaxSyncWaitMs = 0;
                WaitTimeouts = Errors = VanillaTakeovers = StaleBiomes = Superseded = 0;
                DroppedStale = Expired = Evicted = Taken = 0;
                WantedBuilds = HeldBack = 0;
                Array.Clear(LaneQueued, 0, LaneCount);
                Array.Clear(LaneBuilt, 0, LaneCount);
                Array.Clear(LaneTaken, 0, LaneCount);
                Array.Clear(LaneExpired, 0, LaneCount);
                Array.Clear(LaneMaxWaitMs, 0, LaneCount);
                Array.Clear(LaneTotalWaitMs, 0, LaneCount);
                Requeued = Released = LaneFallbacks = PinsRefused = 0;
            }
        }

        public static string Report()
        {
            lock (s_lock)
            {
                // The ahead figure is shown against SoftCap, the number of unasked game results
                // DequeueNext tolerates before it stops building the Normal queue.
                string s = "heightmap builder " + (!Feature.On ? "off" : s_stepAside ? "stepped aside (other mods rewrite its entry points)" : "on") + ": " +
                    $"workers {ActiveWorkers}/{Workers}{(TreeSafe ? "" : " (other mods patch the generator)")}, " +
                    $"queue {QueueLength}, building {Building}, ready {Ready} (ahead {Ahead}/{SoftCap}) | " +
                    $"builds {Builds} ({(Builds + InlineBuilds > 0 ? TotalBuildMs / (Builds + InlineBuilds) : 0):F1} ms avg, " +
                    $"max {MaxBuildMs:F1}), inline {InlineBuilds}, wanted {WantedBuilds}, held back {HeldBack} | " +
                    $"sync {SyncCalls}: ready {SyncHits}, waited {SyncWaits}, max {MaxSyncWaitMs:F1} ms, total {TotalSyncMs:F0} ms | " +
                    $"taken {Taken}, evicted {Evicted}, expired {Expired}, stale {DroppedStale}, superseded {Superseded}, " +
                    $"biome-stale {StaleBiomes}, from game {VanillaTakeovers}, errors {Errors}, wait timeouts {WaitTimeouts}";
                // The lane section is appended only once any lane counter has moved, so a run
                // without API users keeps the short report.
                return LanesUsed() ? s + " | " + LaneReport() : s;
            }
        }

        public static string LaneReport()
        {
            lock (s_lock)
            {
                var s = new StringBuilder("lanes " + (LanesFeature.On ? "on" : "off") + ":");
                for (int l = 0; l < LaneCount; l++)
                    s.Append($" {(Lane)l} {LaneQueued[l]}/{LaneBuilt[l]}/{LaneTaken[l]}/{LaneExpired[l]} ahead {LaneAhead[l]}" +
                        $"{(l == 0 ? "" : $"/{LaneSoftCap} held cap {LaneHeldCap(l)}")} wait {WaitAvgMs(l):F0}/{LaneMaxWaitMs[l]:F0} ms;");
                s.Append($" held {LanesReady}/{LaneHardCap}, pinned {Pins}/{MaxPins} (refused {PinsRefused}), released {Released}, requeued {Requeued}, fallbacks {LaneFallbacks}");
                return s.ToString();
            }
        }

        static bool LanesUsed()
        {
            for (int l = 0; l < LaneCount; l++)
                if (LaneQueued[l] != 0 || LaneBuilt[l] != 0 || LaneTaken[l] != 0 || LaneExpired[l] != 0 || LaneAhead[l] != 0)
                    return true;
            // Also true when only the pin and fallback counters have moved.
            return Pins != 0 || PinsRefused != 0 || LaneFallbacks != 0 || Released != 0 || Requeued != 0;
        }

        // How many finished results each lane may keep ahead of being asked for, and how
        // many held results the lanes may keep in all.
        const int LaneSoftCap = 64;
        const int LaneHardCap = 512;

        // Each lane further down may hold one soft cap less.
        static int LaneHeldCap(int l) => LaneHardCap - (l - 1) * LaneSoftCap;

        // Room left for the core lane's asked builds once the lanes hold their cap.
        static bool CoreWantedRoom() => Ready < HardCap - SoftCap;

        // How long a result that was asked for stays pinned.
        const double PinSeconds = 60;

        // Finished results untouched this long are dropped.
        const double ReadyTtlSeconds = 120;

        // Queued requests nobody asks about any more are dropped.
        const double StaleQueuedSeconds = 30;

        // A request asked for within this time counts as wanted.
        const double WantedSeconds = 0.5;

        // How often the patches of other mods are looked at again.
        const double PatchCheckSeconds = 2;

        // Ready entries kept in memory; unpinned ones beyond the hard cap are evicted.
        const int SoftCap = 128;
        const int HardCap = 1024;
        // Requests this close to the player are queued ahead of the rest.
        const float NearRadius = 160f;
        // How long a synchronous request waits for a worker before building it itself.
        const int WaitInlineMs = 500;
        /// <summary>
        /// Used instead of WaitInlineMs when a single worker builds and synchronous requests are
        /// not built inline, since the entry may wait behind that worker's current build.
        /// </summary>
        const int WaitOneWorkerMs = 10000;

        /// <summary>
        /// Pin clamps each API pin to MaxPinSeconds and refuses new pins beyond MaxPins; Drop
        /// clears the whole remembered set once it holds MaxDropped keys.
        /// </summary>
        const int MaxPins = 256;
        const float MaxPinSeconds = 600f;
        const int MaxDropped = 4096;
        /// <summary>
        /// Cells are 1/1024 m wide. MatchSlack is searched on each side of a position: x = 100
        /// gives cell 102400 on both sides, while a position whose scaled value is 102400.49 spans
        /// cells 102400 and 102401, so both are searched.
        /// </summary>
        const double CellsPerMetre = 1024;
        /// <summary>
        /// Slightly wider than the position tolerance of Unity's Vector3 equality used by
        /// Key.Matches, so any position Matches accepts lies in one of the searched cells.
        /// </summary>
        const double MatchSlack = 2e-05;

        static readonly double s_msPerTick = 1000d / Stopwatch.Frequency;
        static readonly long s_pinTicks = Ticks(PinSeconds);
        static readonly long s_readyTtl = Ticks(ReadyTtlSeconds);
        static readonly long s_staleQueued = Ticks(StaleQueuedSeconds);
        static readonly long s_wantedTicks = Ticks(WantedSeconds);
        static readonly long s_patchCheckTicks = Ticks(PatchCheckSeconds);

        /// <summary>
        /// Converts seconds to Stopwatch ticks; with a 10 MHz frequency, 0.5 s becomes 5,000,000
        /// ticks.
        /// </summary>
        static long Ticks(double seconds) => (long)(seconds * Stopwatch.Frequency);

        static Queue<Entry>[] NewQueues()
        {
            var queues = new Queue<Entry>[QueueCount];
            for (int i = 0; i < QueueCount; i++)
                queues[i] = new Queue<Entry>();
            return queues;
        }

        static Heightmap ZonePrefabHeightmap()
        {
            ZoneSystem zs = ZoneSystem.instance;
            GameObject prefab = zs == null ? null : zs.m_zonePrefab;
            if (prefab == null)
                return null;
            // Unity's null comparison is also true for a destroyed component, so a destroyed
            // cached heightmap is looked up again.
            if (!ReferenceEquals(prefab, s_zonePrefab) || s_zoneHeightmap == null)
            {
                s_zoneHeightmap = prefab.GetComponentInChildren<Heightmap>();
                s_zonePrefab = prefab;
            }
            return s_zoneHeightmap;
        }

        // --- installation -----------------------------------------------

        static void Install(Harmony harmony)
        {
            // Every method and field is resolved before any patch is applied, so a missing one
            // throws before the game's builder is changed at all.
            Type builder = typeof(HeightmapBuilder);
            s_buildMethod = AccessTools.Method(builder, "Build");
            MethodInfo requestTerrain = AccessTools.Method(builder, "RequestTerrain");
            if (requestTerrain != null)
                s_requestTerrain = AccessTools.MethodDelegate<RequestTerrainFn>(requestTerrain);
            MethodInfo getWeight = AccessTools.Method(typeof(WorldGenerator), "GetWeight");
            if (s_buildMethod == null || requestTerrain == null || getWeight == null)
                throw new MissingMethodException("HeightmapBuilder.Build/RequestTerrain or WorldGenerator.GetWeight not found");
            s_build = AccessTools.MethodDelegate<Action<HeightmapBuilder, HeightmapBuilder.HMBuildData>>(s_buildMethod);
            s_getWeight = AccessTools.MethodDelegate<GetWeightFn>(getWeight);
            s_riverPoints = AccessTools.FieldRefAccess<WorldGenerator, Dictionary<Vector2i, WorldGenerator.RiverPoint[]>>("m_riverPoints");
            s_gameReady = AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_ready");
            s_gameLock = AccessTools.FieldRefAccess<HeightmapBuilder, object>("m_lock");

            // The request prefixes run last among prefixes and check __runOriginal, so a prefix of
            // another mod that already answered the call is left alone.
            Patch(harmony, AccessTools.Method(builder, "IsTerrainReady"), nameof(IsTerrainReadyPrefix), Priority.Last);
            Patch(harmony, requestTerrain, nameof(RequestTerrainPrefix), Priority.Last);
            Patch(harmony, AccessTools.Method(builder, "RequestTerrainSync"), nameof(RequestTerrainSyncPrefix), Priority.Last);
            Patch(harmony, AccessTools.Method(typeof(WorldGenerator), "GetRiverWeight"), nameof(GetRiverWeightPrefix), Priority.Last);
            Patch(harmony, AccessTools.Method(typeof(WorldGenerator), "Initialize"), nameof(InitializePrefix), Priority.Normal);
            // Dispose gets a postfix, so the workers are stopped only after the game's builder has
            // disposed itself.
            harmony.Patch(AccessTools.Method(builder, "Dispose"),
                postfix: new HarmonyMethod(typeof(HeightmapBuilderModule), nameof(DisposePostfix)));

            Feature.Switched += OnSwitched;
            ParallelFeature.Switched += _ => ApplyWorkerLimit();
            LanesFeature.Switched += OnLanesSwitched;
            // Cleared last, so the prefixes act only once every delegate, patch and handler is in
            // place.
            s_inactive = false;
        }

        /// <summary>
        /// Throws when a target is missing, so a renamed game method stops installation rather than
        /// leaving one entry point unpatched.
        /// </summary>
        static void Patch(Harmony harmony, MethodInfo target, string prefix, int priority)
        {
            if (target == null)
                throw new MissingMethodException("patch target for " + prefix + " not found");
            harmony.Patch(target, new HarmonyMethod(typeof(HeightmapBuilderModule), prefix) { priority = priority });
        }

        // --- the game's entry points ------------------------------------

        static bool IsTerrainReadyPrefix(HeightmapBuilder __instance, Vector3 center, int width, float scale,
            bool distantLod, WorldGenerator worldGen, ref bool __result, bool __runOriginal)
        {
            // Returning true lets the game's own code run; it does so for requests another prefix
            // already answered and once this module has stopped.
            if (!__runOriginal || worldGen == null || s_inactive)
                return true;
            bool on = Feature.On;
            // Even when switched off, entries left from earlier must still be served, so the
            // game's code runs alone only when no entries remain.
            if (!on && s_count == 0)
                return true;
            long now = Stopwatch.GetTimestamp();
            // Starts the workers on the first request; if they cannot start, the game's builder
            // answers.
            if (on && !EnsureStarted(__instance, now))
                return true;
            // Stepping aside for another mod is treated like switching off: existing ready entries
            // are still served, new requests go to the game.
            on &= !s_stepAside;
            if (!on && s_count == 0)
                return true;

            var key = new Key(center, width, scale, distantLod, worldGen);
            // The lane is chosen outside the lock since LaneFor reads the player's position from
            // the game.
            int queue = on ? LaneFor(in key) : Normal;
            lock (s_lock)
            {
                // Sweeps at most once a second, from whichever request comes first.
                if (now >= s_nextSweep)
                    Sweep(now);
                Entry e = Find(in key, now);
                // A ready result gets an ordinary pin so it survives until RequestTerrain takes
                // it, and the pin also removes it from the ahead counts.
                if (e != null && e.State == State.Ready)
                {
                    Pin(e, now);
                    e.LastTouched = now;
                    __result = true;
                    return false;
                }
                // Switched off and not ready: the game checks and builds it itself.
                if (!on)
                    return true;
                if (e == null)
                {
                    e = Add(in key, now);
                    Enqueue(e, queue);
                }
                else
                {
                    // Asking again about a queued game request moves it to Wanted; a Near or lane
                    // entry is already at least as urgent and Enqueue leaves it where it is.
                    e.LastAsked = now;
                    if (e.State == State.Queued)
                        Enqueue(e, queue == Normal ? Wanted : queue);
                }
            }
            // Answers false and skips the game's code, so the game never queues the same build
            // itself.
            __result = false;
            return false;
        }

        static bool RequestTerrainPrefix(HeightmapBuilder __instance, Vector3 center, int width, float scale,
            bool distantLod, WorldGenerator worldGen, ref HeightmapBuilder.HMBuildData __result, bool __runOriginal)
        {
            if (!__runOriginal || worldGen == null || s_inactive)
                return true;
            bool on = Feature.On;
            if (!on && s_count == 0)
                return true;
            long now = Stopwatch.GetTimestamp();
            if (on && !EnsureStarted(__instance, now))
                return true;
            on &= !s_stepAside;
            if (!on && s_count == 0)
                return true;

            var key = new Key(center, width, scale, distantLod, worldGen);
            // A call nested in RequestTerrainSyncPrefix only takes a ready result; queueing and
            // waiting are left to MakeReady.
            int queue = on && !t_inSync ? LaneFor(in key) : Normal;
            lock (s_lock)
            {
                Entry e = Find(in key, now);
                if (e != null && e.State == State.Ready)
                {
                    // Take removes the entry, so each result is handed out once.
                    __result = Take(e);
                    return false;
                }
                if (!on)
                    return true;
                if (e != null)
                {
                    e.LastAsked = now;
                    if (!t_inSync && e.State == State.Queued)
                        Enqueue(e, queue == Normal ? Wanted : queue);
                }
                else if (!t_inSync)
                {
                    Enqueue(Add(in key, now), queue);
                }
            }
            __result = null;
            return false;
        }

        static bool RequestTerrainSyncPrefix(HeightmapBuilder __instance, Vector3 center, int width, float scale,
            bool distantLod, WorldGenerator worldGen, ref HeightmapBuilder.HMBuildData __result, bool __runOriginal)
        {
            if (!__runOriginal || worldGen == null || s_inactive)
                return true;
            var key = new Key(center, width, scale, distantLod, worldGen);
            if (Feature.On && !EnsureStarted(__instance, Stopwatch.GetTimestamp()))
                return true;
            // Switched off or stepped aside: an entry of ours already being built is waited for
            // and returned through RequestTerrain; otherwise the game builds the request itself.
            if (!Feature.On || s_stepAside)
            {
                if (s_count == 0 || !WaitIfOurs(in key))
                    return true;
                __result = s_requestTerrain(__instance, center, width, scale, distantLod, worldGen);
                // If RequestTerrain found nothing, returning true lets the game's synchronous
                // build run.
                return __result == null;
            }

            long start = Stopwatch.GetTimestamp();
            SyncCalls++;
            HeightmapBuilder.HMBuildData data = null;
            t_inSync = true;
            try
            {
                // Up to three rounds: take a ready result, otherwise MakeReady either returns data
                // built here or null once the entry is ready, and the next round takes it; another
                // caller may take it in between, hence the retries.
                for (int attempt = 0; attempt < 3 && data == null; attempt++)
                {
                    data = s_requestTerrain(__instance, center, width, scale, distantLod, worldGen);
                    if (data != null)
                    {
                        // Only a result that was ready on the first try counts as a hit.
                        if (attempt == 0)
                            SyncHits++;
                    }
                    else
                    {
                        data = MakeReady(__instance, in key);
                    }
                }
                // After three misses the build runs on this thread with no entry, and its data is
                // returned directly.
                if (data == null)
                    data = BuildInline(in key, null);
            }
            finally
            {
                // Reset in finally, so an exception from a build does not leave this thread
                // treated as inside a synchronous request.
                t_inSync = false;
            }
            double ms = (Stopwatch.GetTimestamp() - start) * s_msPerTick;
            TotalSyncMs += ms;
            if (ms > MaxSyncWaitMs)
                MaxSyncWaitMs = ms;
            __result = data;
            return false;
        }

        // Returns the data when built here, null when the entry is ready to be taken.
        static HeightmapBuilder.HMBuildData MakeReady(HeightmapBuilder hb, in Key key)
        {
            // The game's builder may already hold a finished result, for instance one queued while
            // this module was off; claiming it avoids a second build.
            HeightmapBuilder.HMBuildData fromGame = TakeFromGame(hb, in key);
            if (fromGame != null)
                return fromGame;

            long now = Stopwatch.GetTimestamp();
            Entry e;
            ManualResetEventSlim done = null;
            bool build = false;
            bool inline = s_inline;
            lock (s_lock)
            {
                e = Find(in key, now);
                // Null tells RequestTerrainSyncPrefix to take the ready entry on its next round.
                if (e != null && e.State == State.Ready)
                    return null;
                if (e == null)
                    e = Add(in key, now);
                // Pinned so a Sweep or Evict cannot remove the result between this wait and the
                // caller's next take.
                Pin(e, now);
                e.LastAsked = now;
                if (e.State == State.Building)
                {
                    // A worker is building it already, so only the completion event is needed; it
                    // is created on first demand.
                    done = e.Done ?? (e.Done = new ManualResetEventSlim(false));
                }
                else if (inline)
                {
                    // Set to Building before the lock is released, so no worker picks the same
                    // entry while it is built here.
                    SetState(e, State.Building);
                    build = true;
                }
                else
                {
                    // Without inline building the entry jumps to the Urgent queue, which
                    // DequeueNext serves first and which Sweep and Next never drop as stale.
                    Enqueue(e, Urgent);
                    done = e.Done ?? (e.Done = new ManualResetEventSlim(false));
                }
            }
            if (build)
                return BuildInline(in key, e);

            SyncWaits++;
            int waitMs = inline ? WaitInlineMs : WaitOneWorkerMs;
            // Done is set by Complete and by Kill, so this returns null in both cases; if the
            // entry was killed, the next round finds nothing and adds it again.
            if (done.Wait(waitMs))
                return null;
            // Only the first three timeouts are logged, and the entry is still passed on, so
            // BuildInline can complete it.
            if (++WaitTimeouts <= 3)
                EnginePlugin.Log?.LogWarning($"[HeightmapBuilder] waited {waitMs} ms for a terrain build at {key.Center}, building it on the main thread");
            return BuildInline(in key, e);
        }

        static HeightmapBuilder.HMBuildData BuildInline(in Key key, Entry e)
        {
            long start = Stopwatch.GetTimestamp();
            HeightmapBuilder.HMBuildData data;
            AltBiomeWorldData biomes;
            bool biomesReady;
            try
            {
                // The build runs outside the lock, like a worker's build.
                data = BuildData(in key, out biomes, out biomesReady);
            }
            catch
            {
                // The entry is dropped only if it is still Building, so threads waiting on its
                // Done event wake up; the exception then reaches the caller.
                if (e != null)
                {
                    lock (s_lock)
                    {
                        if (e.State == State.Building)
                            Drop(e);
                    }
                }
                throw;
            }
            long end = Stopwatch.GetTimestamp();
            lock (s_lock)
            {
                InlineBuilds++;
                CountBuild(end - start);
                // A build without an entry belongs to the caller alone.
                if (e == null)
                    return data;
                // Still Building or Queued: this result completes the entry, even one a worker is
                // also building, whose result the worker then counts as superseded; null sends the
                // caller to take it.
                if (e.State == State.Building || e.State == State.Queued)
                {
                    Complete(e, data, biomes, biomesReady, end);
                    return null;
                }
                // Another build finished first; the caller takes that one.
                if (e.State == State.Ready)
                    return null;
                // The entry died meanwhile, so this data is handed straight to the caller instead
                // of being stored.
                return data;
            }
        }

        static bool WaitIfOurs(in Key key)
        {
            Entry e;
            ManualResetEventSlim done;
            lock (s_lock)
            {
                e = Find(in key, Stopwatch.GetTimestamp());
                // Queued and dead entries are not waited for; only a build in progress or a ready
                // result counts as ours.
                if (e == null || e.State == State.Queued || e.State == State.Dead)
                    return false;
                if (e.State == State.Ready)
                    return true;
                done = e.Done ?? (e.Done = new ManualResetEventSlim(false));
            }
            // Waits at most WaitInlineMs, then reports whether the entry became ready by then.
            done.Wait(WaitInlineMs);
            lock (s_lock)
                return e.State == State.Ready;
        }

        static HeightmapBuilder.HMBuildData TakeFromGame(HeightmapBuilder hb, in Key key)
        {
            List<HeightmapBuilder.HMBuildData> ready = s_gameReady(hb);
            object gameLock = s_gameLock(hb);
            if (ready == null || gameLock == null || ready.Count == 0)
                return null;
            // The game's list is searched and changed under the game's own lock; removing the
            // match keeps the game from handing the same result out again.
            lock (gameLock)
            {
                for (int i = 0; i < ready.Count; i++)
                {
                    if (ready[i].IsEqual(key.Center, key.Width, key.Scale, key.DistantLod, key.WorldGen))
                    {
                        HeightmapBuilder.HMBuildData data = ready[i];
                        ready.RemoveAt(i);
                        VanillaTakeovers++;
                        return data;
                    }
                }
            }
            return null;
        }

        static int LaneFor(in Key key)
        {
            // Distant LOD requests and requests made before the network object exists go to the
            // Normal queue.
            if (key.DistantLod)
                return Normal;
            ZNet net = ZNet.instance;
            if (net is null)
                return Normal;
            Vector3 reference = net.GetReferencePosition();
            float dx = key.Center.x - reference.x;
            float dz = key.Center.z - reference.z;
            // Compared on x and z only; for example dx = 100 and dz = 120 give 24400, below 160
            // squared = 25600, so the request goes to Near.
            return dx * dx + dz * dz < NearRadius * NearRadius ? Near : Normal;
        }

        // --- the interface for other plugins ----------------------------

        public static bool Request(in Key key, Lane lane)
        {
            // The unsigned cast also rejects negative lane values.
            int l = (int)lane;
            if ((uint)l >= LaneCount)
                throw new ArgumentOutOfRangeException(nameof(lane));
            // Keys for another generator, with zero or negative width, or with non-finite
            // coordinates are refused with false and never queued.
            if (!Current(in key))
                return false;
            long now = Stopwatch.GetTimestamp();
            // With lanes inactive the request becomes a plain IsTerrainReady call on the game's
            // builder, which the prefix above may still answer.
            if (!LanesActive(now))
                return Poll(in key);
            lock (s_lock)
            {
                if (now >= s_nextSweep)
                    Sweep(now);
                Entry e = Ask(in key, l, now);
                // Asks first, then applies a remembered drop, which requeues the entry on its
                // earlier lane and restores a pin that has not run out.
                if (s_dropped.Count > 0)
                    Revive(in key, now);
                return e.State == State.Ready;
            }
        }

        static Entry Ask(in Key key, int l, long now)
        {
            // A ready result is pinned, touched and moved to this lane if that lane is more
            // urgent; it is not queued again.
            Entry e = Find(in key, now);
            if (e != null && e.State == State.Ready)
            {
                Pin(e, now);
                e.LastTouched = now;
                ToLane(e, l, now);
                return e;
            }
            if (e == null)
            {
                e = Add(in key, now);
                ToLane(e, l, now);
                // A new entry goes straight onto the lane's plain queue; its first lane also
                // stamps ApiAsked for the wait statistics.
                Enqueue(e, s_laneQueue[l]);
                LaneQueued[l]++;
                return e;
            }
            e.LastAsked = now;
            // A queued entry moved to a more urgent lane is queued there as well; a building entry
            // only changes its lane for the counters.
            if (ToLane(e, l, now) && e.State == State.Queued)
            {
                Enqueue(e, s_laneQueue[l]);
                LaneQueued[l]++;
            }
            // Every request for a still queued entry also places it on its lane's wanted queue,
            // where NextOnLane builds it ahead of requests not asked again.
            if (e.State == State.Queued)
                Enqueue(e, s_laneWanted[e.ApiLane]);
            return e;
        }

        static bool Revive(in Key key, long now)
        {
            if (s_dropped.Count == 0 || !s_dropped.TryGetValue(key, out Dropped dropped))
                return false;
            Requeued++;
            Entry e = Ask(in key, dropped.Lane, now);
            s_dropped.Remove(key);
            // A remembered pin is restored only while it still lies ahead, the entry holds no pin
            // of its own and a pin slot is free.
            if (dropped.PinnedUntil > now && e.ApiPinnedUntil == 0 && Pins < MaxPins)
                PinUntil(e, dropped.PinnedUntil, now);
            return true;
        }

        public static bool IsReady(in Key key)
        {
            if (!Current(in key))
                return false;
            long now = Stopwatch.GetTimestamp();
            if (!LanesActive(now))
                return Poll(in key);
            lock (s_lock)
            {
                if (now >= s_nextSweep)
                    Sweep(now);
                // FindAsked also revives a request that was dropped since, so polling it puts it
                // back in the queue.
                Entry e = FindAsked(in key, now);
                if (e == null)
                    return false;
                if (e.State == State.Ready)
                {
                    Pin(e, now);
                    e.LastTouched = now;
                    return true;
                }
                // Not ready yet: a queued entry moves to its lane's wanted queue, so polling keeps
                // it urgent.
                Polled(e, now);
                return false;
            }
        }

        public static bool Pin(in Key key, float seconds)
        {
            if (!Current(in key))
                return false;
            long now = Stopwatch.GetTimestamp();
            // Written so that zero, negative and NaN seconds all unpin; the remembered drop keeps
            // its lane but loses its pin, and true means the key was known.
            if (!(seconds > 0f))
            {
                lock (s_lock)
                {
                    Entry e = Find(in key, now);
                    bool wasDropped = false;
                    if (s_dropped.Count > 0 && s_dropped.TryGetValue(key, out Dropped dropped))
                    {
                        s_dropped[key] = new Dropped(dropped.Lane, 0);
                        wasDropped = true;
                    }
                    if (e == null)
                        return wasDropped;
                    if (e.ApiPinnedUntil != 0)
                        Unpin(e);
                    return true;
                }
            }

            if (!LanesActive(now))
                return false;
            lock (s_lock)
            {
                // Besides the usual once a second, a sweep also runs when all pin slots are taken
                // and the earliest pin has run out, freeing that slot first.
                if (now >= s_nextSweep || Pins >= MaxPins && now >= s_pinsRunOut)
                    Sweep(now);
                Entry e = FindAsked(in key, now);
                if (e == null)
                    return false;
                // Re-pinning an entry that already holds a pin only moves its expiry, so it is
                // allowed even when all slots are taken.
                if (e.ApiPinnedUntil == 0 && Pins >= MaxPins)
                {
                    PinsRefused++;
                    return false;
                }
                // Clamped to MaxPinSeconds, so a 1000 s request pins for 600 s.
                PinUntil(e, now + Ticks(Math.Min(seconds, MaxPinSeconds)), now);
                return true;
            }
        }

        static void PinUntil(Entry e, long until, long now)
        {
            // Only an entry's first API pin takes a slot.
            if (e.ApiPinnedUntil == 0)
                Pins++;
            e.ApiPinnedUntil = until;
            if (until < s_pinsRunOut)
                s_pinsRunOut = until;
            // An API pin also gives the ordinary 60 s pin and counts as an ask, which keeps a
            // queued entry from going stale.
            Pin(e, now);
            e.LastAsked = now;
            if (e.State == State.Ready)
                e.LastTouched = now;
        }

        public static bool TryTake(in Key key, out HeightmapBuilder.HMBuildData data)
        {
            data = null;
            if (!Current(in key))
                return false;
            long now = Stopwatch.GetTimestamp();
            if (!LanesActive(now))
            {
                // With lanes inactive the result is fetched from RequestTerrain, which this
                // module's prefix may answer; a remembered drop of the key is forgotten once data
                // arrives.
                if (!Poll(in key) || s_requestTerrain == null)
                    return false;
                data = s_requestTerrain(HeightmapBuilder.instance, key.Center, key.Width, key.Scale, key.DistantLod, key.WorldGen);
                if (data != null && s_dropped.Count > 0)
                {
                    lock (s_lock)
                        s_dropped.Remove(key);
                }
                return data != null;
            }
            lock (s_lock)
            {
                Entry e = FindAsked(in key, now);
                if (e == null)
                    return false;
                if (e.State == State.Ready)
                {
                    // Take kills the entry and counts it as taken on its lane.
                    data = Take(e);
                    return true;
                }
                Polled(e, now);
                return false;
            }
        }

        public static bool Release(in Key key)
        {
            if (!Current(in key))
                return false;
            lock (s_lock)
            {
                Entry e = Find(in key, Stopwatch.GetTimestamp());
                bool dropped = s_dropped.Count > 0 && s_dropped.Remove(key);
                // Entries nobody requested through the API are left for the game's callers; Kill
                // with taken set keeps a release out of the expired count.
                if (e == null || e.ApiLane < 0)
                    return dropped;
                Released++;
                Kill(e, true);
                return true;
            }
        }

        /// <summary>
        /// A key is current only for the live generator, with positive width and finite centre and
        /// scale.
        /// </summary>
        static bool Current(in Key key) =>
            key.WorldGen != null && key.WorldGen == WorldGenerator.instance && key.Width > 0 &&
            Finite(key.Center.x) && Finite(key.Center.y) && Finite(key.Center.z) && Finite(key.Scale);

        static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        static bool LanesActive(long now)
        {
            if (!LanesFeature.On || !Feature.On || s_inactive || s_stepAside)
                return false;
            HeightmapBuilder hb = HeightmapBuilder.instance;
            // EnsureStarted may scan the patches and step aside, so that flag is checked again
            // afterwards.
            return hb != null && EnsureStarted(hb, now) && !s_stepAside;
        }

        static bool Poll(in Key key)
        {
            // After the game's builder was disposed there is nothing to poll.
            if (s_disposed)
                return false;
            LaneFallbacks++;
            HeightmapBuilder hb = HeightmapBuilder.instance;
            return hb != null && hb.IsTerrainReady(key.Center, key.Width, key.Scale, key.DistantLod, key.WorldGen);
        }

        // --- entries ----------------------------------------------------

        static Entry Find(in Key key, long now)
        {
            // Exact key first, then the same request a rounding step away.
            if (!s_entries.TryGetValue(key, out Entry e) && (e = FindNear(in key)) == null)
                return null;
            // A ready result built against a different biome table, or before that table was
            // ready, no longer fits; Drop remembers an API request so it is built again on the
            // next ask.
            if (e.State == State.Ready && !BiomesSame(e))
            {
                StaleBiomes++;
                Drop(e);
                return null;
            }
            return e;
        }

        static Entry FindAsked(in Key key, long now)
        {
            Entry e = Find(in key, now);
            // When a remembered drop was revived, the lookup runs again to return the new entry.
            if (s_dropped.Count <= 0 || !Revive(in key, now))
                return e;
            return Find(in key, now);
        }

        // The same request at a position a rounding step away.
        static Entry FindNear(in Key key)
        {
            double x = key.Center.x;
            double z = key.Center.z;
            // Cells on each side of the position; they differ only when the position lies within
            // MatchSlack of a cell boundary, so one to four cells are searched.
            long x0 = Cell(x - MatchSlack);
            long x1 = Cell(x + MatchSlack);
            long z0 = Cell(z - MatchSlack);
            long z1 = Cell(z + MatchSlack);
            Entry e = InCell(x0, z0, in key);
            if (e == null && z1 != z0)
                e = InCell(x0, z1, in key);
            if (e == null && x1 != x0)
            {
                e = InCell(x1, z0, in key);
                if (e == null && z1 != z0)
                    e = InCell(x1, z1, in key);
            }
            return e;
        }

        static Entry InCell(long cx, long cz, in Key key)
        {
            if (s_cells.TryGetValue(CellKey(cx, cz), out Entry e))
            {
                // Several entries can share a cell or a cell key, so the chain is walked until one
                // matches the full request.
                for (; e != null; e = e.CellNext)
                    if (e.Key.Matches(in key))
                        return e;
            }
            return null;
        }

        static long Cell(double v)
        {
            double cell = Math.Floor(v * CellsPerMetre + 0.5);
            // Rounds to the nearest 1/1024 m; values out of long range map to cell 0, and NaN
            // fails both comparisons and maps there too.
            return cell > -9e18 && cell < 9e18 ? (long)cell : 0;
        }

        /// <summary>
        /// Packs x into the high and z into the low 32 bits; for example cx = 1 and cz = -1 give
        /// 0x1FFFFFFFF. Keys that collide only share a chain, since InCell matches the full
        /// request.
        /// </summary>
        static long CellKey(long cx, long cz) => (cx << 32) ^ (cz & 0xFFFFFFFFL);

        static void Link(Entry e)
        {
            // Pushes the entry onto the front of its cell's chain and remembers the cell so Unlink
            // can find it.
            e.Cell = CellKey(Cell(e.Key.Center.x), Cell(e.Key.Center.z));
            s_cells.TryGetValue(e.Cell, out e.CellNext);
            s_cells[e.Cell] = e;
        }

        static void Unlink(Entry e)
        {
            if (!s_cells.TryGetValue(e.Cell, out Entry head))
                return;
            if (head == e)
            {
                if (e.CellNext == null)
                    s_cells.Remove(e.Cell);
                else
                    s_cells[e.Cell] = e.CellNext;
            }
            else
            {
                // Not at the head: the predecessor is found by walking the chain and bypasses the
                // entry.
                for (Entry p = head; p.CellNext != null; p = p.CellNext)
                {
                    if (p.CellNext == e)
                    {
                        p.CellNext = e.CellNext;
                        break;
                    }
                }
            }
            e.CellNext = null;
        }

        static bool BiomesSame(Entry e)
        {
            AltBiomeWorldData biomes = e.Key.WorldGen.m_world?.m_biomeData;
            // Same means the same biome table object and the same readiness as when the build
            // started.
            return ReferenceEquals(biomes, e.Biomes) && (biomes != null && biomes.IsReady) == e.BiomesReady;
        }

        static Entry Add(in Key key, long now)
        {
            var e = new Entry { Key = key, LastAsked = now, LastTouched = now };
            // Overwrites any older entry under the same key; Kill later removes a key only while
            // it still maps to the entry being killed.
            s_entries[key] = e;
            Link(e);
            // The new entry's state stays Dead until Enqueue or SetState gives it one, and s_count
            // publishes the table size for the lock-free checks in the prefixes.
            s_count = s_entries.Count;
            return e;
        }

        static void SetState(Entry e, State s)
        {
            // Each state change first undoes the old state's counts, then adds the new ones; Ready
            // counts in LanesReady only for lanes after Player, and in the ahead counts only until
            // it is reported.
            bool wasReady = e.State == State.Ready;
            switch (e.State)
            {
                case State.Queued:
                    QueueLength--;
                    break;
                case State.Building:
                    Building--;
                    break;
                case State.Ready:
                    Ready--;
                    if (e.ApiLane > 0)
                        LanesReady--;
                    if (!e.Reported)
                        CountAhead(e, -1);
                    break;
            }
            e.State = s;
            switch (s)
            {
                case State.Queued:
                    QueueLength++;
                    break;
                case State.Building:
                    Building++;
                    break;
                case State.Ready:
                    Ready++;
                    if (e.ApiLane > 0)
                        LanesReady++;
                    if (!e.Reported)
                        CountAhead(e, 1);
                    break;
            }
            // Leaving Ready frees room under the caps, so a held-back worker may be woken.
            if (wasReady)
                Room();
        }

        static void CountAhead(Entry e, int n)
        {
            // Game requests count in Ahead, API requests in their lane's count and in LanesAhead.
            if (e.ApiLane < 0)
            {
                Ahead += n;
                return;
            }
            LaneAhead[e.ApiLane] += n;
            LanesAhead += n;
        }

        static void Pin(Entry e, long now)
        {
            e.PinnedUntil = now + s_pinTicks;
            // Reported is set once, on the first pin; a ready result leaves the ahead counts then,
            // and one pinned earlier never enters them.
            if (e.Reported)
                return;
            e.Reported = true;
            if (e.State == State.Ready)
            {
                CountAhead(e, -1);
                Room();
            }
        }

        static void Unpin(Entry e)
        {
            e.ApiPinnedUntil = 0;
            Pins--;
        }

        // Moves the entry to a more urgent lane; false when it already is on one.
        static bool ToLane(Entry e, int l, long now)
        {
            // A smaller lane number is more urgent, so an entry never moves to a less urgent lane.
            if (e.ApiLane >= 0 && e.ApiLane <= l)
                return false;
            // Moving a ready entry moves its ahead count and its held count to the new lane; the
            // Player lane is never counted in LanesReady.
            bool ready = e.State == State.Ready;
            bool ahead = ready && !e.Reported;
            if (ahead)
                CountAhead(e, -1);
            if (ready && e.ApiLane > 0)
                LanesReady--;
            if (e.ApiLane < 0)
                e.ApiAsked = now;
            e.ApiLane = l;
            if (ready && l > 0)
                LanesReady++;
            if (ahead)
                CountAhead(e, 1);
            if (ready)
                Room();
            return true;
        }

        static void Polled(Entry e, long now)
        {
            e.LastAsked = now;
            // Game entries keep their queue; only API entries move to their lane's wanted queue.
            if (e.State == State.Queued && e.ApiLane >= 0)
                Enqueue(e, s_laneWanted[e.ApiLane]);
        }

        // --- scheduling -------------------------------------------------

        static void Room()
        {
            // Pays an owed wake-up only when a held-back worker could now find work: results are
            // below the hard cap and game results are under the soft cap, a Wanted entry waits, or
            // a lane has room.
            if (s_owed > 0 && Ready < HardCap &&
                (Ahead < SoftCap || s_lanes[Wanted].Count > 0 || LaneRoom()))
                WakeOne();
        }

        static bool LaneRoom()
        {
            int ahead = 0;
            for (int l = 1; l < LaneCount; l++)
            {
                // Applies the same cumulative checks as NextOnLane; for example with 400 lane
                // results held, lanes FarCore and FarVisual still have room but FarTerrain, capped
                // at 384, stops the walk.
                if (LanesReady >= LaneHeldCap(l))
                    return l == 1 && s_lanes[CoreW].Count > 0 && CoreWantedRoom();
                ahead += LaneAhead[l];
                if (s_lanes[s_laneWanted[l]].Count > 0 || ahead < LaneSoftCap && s_lanes[s_laneQueue[l]].Count > 0)
                    return true;
            }
            return false;
        }

        static void WakeOne()
        {
            if (s_owed == 0)
                return;
            s_owed--;
            s_signal.Release();
        }

        static void Enqueue(Entry e, int lane)
        {
            // An entry already queued moves only to a more urgent queue; its old copy stays behind
            // and is skipped once the entry is no longer Queued.
            bool fresh = e.State != State.Queued;
            if (!fresh && lane >= e.Lane)
                return;
            if (fresh)
                SetState(e, State.Queued);
            e.Lane = lane;
            // Records every queue holding a copy, so NextWanted knows whether a stale entry still
            // sits elsewhere.
            e.Refs |= 1 << lane;
            s_lanes[lane].Enqueue(e);
            // A new entry brings its own permit; a move only pays an owed wake-up, since its
            // permit was given when it was first queued.
            if (fresh)
                s_signal.Release();
            else
                WakeOne();
        }

        static Entry DequeueNext(long now)
        {
            // Urgent and Near are served even when the hard cap is reached; everything else waits
            // until results are taken or dropped.
            Entry e = Next(s_lanes[Urgent], now) ?? Next(s_lanes[Near], now);
            if (e != null || Ready >= HardCap)
                return e;
            if ((e = NextWanted(Wanted, now)) != null)
            {
                WantedBuilds++;
                return e;
            }
            int ahead = 0;
            // The far lanes are tried in order of urgency, each adding its unasked results to a
            // running total, so a busy lane uses up the soft cap of the lanes after it.
            if ((e = NextOnLane(Lane.FarCore, now, ref ahead)) != null ||
                (e = NextOnLane(Lane.FarVisual, now, ref ahead)) != null ||
                (e = NextOnLane(Lane.FarTerrain, now, ref ahead)) != null)
                return e;
            // Unasked game requests come after the far lanes and stop once SoftCap unasked game
            // results wait.
            if (Ahead < SoftCap && (e = Next(s_lanes[Normal], now)) != null)
                return e;
            // Prefetch comes last, with the running total of all far lanes.
            return NextOnLane(Lane.Prefetch, now, ref ahead);
        }

        static Entry NextOnLane(Lane lane, long now, ref int ahead)
        {
            int l = (int)lane;
            ahead += LaneAhead[l];
            // Lanes further down reach their held cap sooner: FarCore stops at 512, FarVisual at
            // 448, FarTerrain at 384 and Prefetch at 320 held results.
            if (LanesReady >= LaneHeldCap(l))
                return lane == Lane.FarCore && CoreWantedRoom() ? NextWanted(CoreW, now) : null;
            Entry e = NextWanted(s_laneWanted[l], now);
            // Wanted entries ignore the soft cap; plain queued ones are built only while the
            // running total stays below it, so with 40 core and 30 visual results ahead only
            // wanted visual entries are built.
            if (e == null && ahead < LaneSoftCap)
                return Next(s_lanes[s_laneQueue[l]], now);
            return e;
        }

        static Entry NextWanted(int queue, long now)
        {
            Queue<Entry> q = s_lanes[queue];
            while (q.Count > 0)
            {
                Entry e = q.Dequeue();
                if (e.State != State.Queued)
                    continue;
                // Wanted means asked within WantedSeconds; older entries lose this queue's bit.
                if (now - e.LastAsked <= s_wantedTicks)
                    return e;
                e.Refs &= ~(1 << queue);
                if (e.Refs == 0)
                {
                    // When no other queue holds the entry any more it goes back to its lane's
                    // plain queue, or Normal for a game request, so it is not lost.
                    int back = e.ApiLane >= 0 ? s_laneQueue[e.ApiLane] : Normal;
                    e.Refs = 1 << back;
                    s_lanes[back].Enqueue(e);
                }
                if (e.Lane == queue)
                {
                    // If this was its most urgent queue, Lane becomes the lowest bit left in Refs;
                    // for example with Refs holding Wanted and Normal, Lane becomes Normal.
                    e.Lane = 0;
                    while ((e.Refs & (1 << e.Lane)) == 0)
                        e.Lane++;
                }
            }
            return null;
        }

        static Entry Next(Queue<Entry> q, long now)
        {
            while (q.Count > 0)
            {
                Entry e = q.Dequeue();
                if (e.State != State.Queued)
                    continue;
                // Entries nobody asked about for StaleQueuedSeconds are dropped as they come up,
                // unless they are urgent or hold an API pin.
                if (e.Lane != Urgent && now - e.LastAsked > s_staleQueued && e.ApiPinnedUntil <= now)
                {
                    DroppedStale++;
                    Kill(e, false);
                }
                else
                {
                    return e;
                }
            }
            return null;
        }

        static HeightmapBuilder.HMBuildData Take(Entry e)
        {
            HeightmapBuilder.HMBuildData data = e.Data;
            Taken++;
            if (e.ApiLane >= 0)
                LaneTaken[e.ApiLane]++;
            // A taken key is also forgotten as dropped, so a later request is not revived with an
            // old lane and pin.
            if (s_dropped.Count > 0)
                s_dropped.Remove(e.Key);
            Kill(e, true);
            return data;
        }

        static void Complete(Entry e, HeightmapBuilder.HMBuildData data, AltBiomeWorldData biomes, bool biomesReady, long now)
        {
            e.Data = data;
            // The biome table seen at build start is kept for the staleness check in Find.
            e.Biomes = biomes;
            e.BiomesReady = biomesReady;
            e.LastTouched = now;
            if (e.ApiLane >= 0)
            {
                int l = e.ApiLane;
                // Lane wait runs from the first API request to the finished build.
                double waitMs = (now - e.ApiAsked) * s_msPerTick;
                LaneBuilt[l]++;
                LaneTotalWaitMs[l] += waitMs;
                if (waitMs > LaneMaxWaitMs[l])
                    LaneMaxWaitMs[l] = waitMs;
            }
            SetState(e, State.Ready);
            // Wakes synchronous callers waiting in MakeReady or WaitIfOurs.
            e.Done?.Set();
            if (Ready > HardCap)
                Evict(now);
        }

        static void Kill(Entry e, bool taken = false)
        {
            if (e.State == State.Dead)
                return;
            // A newer entry may have replaced this one under the same key, and it stays.
            if (s_entries.TryGetValue(e.Key, out Entry current) && current == e)
                s_entries.Remove(e.Key);
            Unlink(e);
            s_count = s_entries.Count;
            // Copies still in queues are skipped from now on, and Done wakes any waiter, which
            // then finds the entry gone.
            SetState(e, State.Dead);
            e.Data = null;
            e.Done?.Set();
            // Counted as expired only on API lanes and only when not taken or released.
            if (e.ApiLane >= 0 && !taken)
                LaneExpired[e.ApiLane]++;
            if (e.ApiPinnedUntil != 0)
                Unpin(e);
        }

        // Kills the entry, remembering API requests so that asking again revives them.
        static void Drop(Entry e)
        {
            if (e.State == State.Dead)
                return;
            if (e.ApiLane >= 0)
            {
                // When the remembered set is full it is emptied at once rather than trimmed.
                if (s_dropped.Count >= MaxDropped)
                    s_dropped.Clear();
                s_dropped[e.Key] = new Dropped(e.ApiLane, e.ApiPinnedUntil);
            }
            Kill(e, false);
        }

        static void LetGo(Entry e, long now)
        {
            // Removes the API pin; a ready result keeps a fresh ordinary 60 s pin so a consumer
            // can still take it.
            Unpin(e);
            if (e.State == State.Ready)
                Pin(e, now);
        }

        static void Evict(long now)
        {
            while (Ready > HardCap)
            {
                Entry oldestAsked = null;
                Entry newestUnasked = null;
                Entry lowestLane = null;
                foreach (Entry e in s_entries.Values)
                {
                    // Results holding an API pin are never evicted; an ordinary pin does not
                    // protect them.
                    if (e.State != State.Ready || e.ApiPinnedUntil > now)
                        continue;
                    if (e.Reported)
                    {
                        if (oldestAsked == null || e.LastTouched < oldestAsked.LastTouched)
                            oldestAsked = e;
                    }
                    else if (e.ApiLane < 0)
                    {
                        if (newestUnasked == null || e.LastTouched > newestUnasked.LastTouched)
                            newestUnasked = e;
                    }
                    else if (lowestLane == null || e.ApiLane > lowestLane.ApiLane ||
                             e.ApiLane == lowestLane.ApiLane && e.LastTouched > lowestLane.LastTouched)
                    {
                        lowestLane = e;
                    }
                }
                // Victims in order: the least recently touched asked result, then the newest
                // unasked game result, then the newest result on the least urgent lane. When only
                // API-pinned results remain the loop stops, leaving Ready above HardCap.
                Entry victim = oldestAsked ?? newestUnasked ?? lowestLane;
                if (victim == null)
                    return;
                Evicted++;
                Drop(victim);
            }
        }

        static void Sweep(long now)
        {
            // Next sweep one second from now.
            s_nextSweep = now + Stopwatch.Frequency;
            s_temp.Clear();
            long runOut = long.MaxValue;
            foreach (Entry e in s_entries.Values)
            {
                // API pins that have run out are released first, so their entries can expire in
                // this same pass.
                if (e.ApiPinnedUntil != 0 && e.ApiPinnedUntil <= now)
                    Unpin(e);
                if (e.ApiPinnedUntil != 0)
                {
                    if (e.ApiPinnedUntil < runOut)
                        runOut = e.ApiPinnedUntil;
                }
                else if (e.State == State.Ready
                    ? e.PinnedUntil <= now && now - e.LastTouched > s_readyTtl
                    : e.State == State.Queued && e.Lane != Urgent && now - e.LastAsked > s_staleQueued)
                {
                    s_temp.Add(e);
                }
            }
            // Recorded as the earliest remaining API pin, or MaxValue when none remain.
            s_pinsRunOut = runOut;
            // Killed after the walk, since Kill changes s_entries.
            foreach (Entry e in s_temp)
            {
                if (e.State == State.Ready)
                    Expired++;
                else
                    DroppedStale++;
                Kill(e, false);
            }
            s_temp.Clear();
        }

        static void CountBuild(long ticks)
        {
            double ms = ticks * s_msPerTick;
            TotalBuildMs += ms;
            if (ms > MaxBuildMs)
                MaxBuildMs = ms;
        }

        static HeightmapBuilder.HMBuildData BuildData(in Key key, out AltBiomeWorldData biomes, out bool biomesReady)
        {
            // The biome table is read before the build, so a table swapped during the build makes
            // the result stale rather than appear current.
            biomes = key.WorldGen.m_world?.m_biomeData;
            biomesReady = biomes != null && biomes.IsReady;
            // A fresh build data object for the key, filled in by the game's Build on the captured
            // builder.
            var data = new HeightmapBuilder.HMBuildData(key.Center, key.Width, key.Scale, key.DistantLod, key.WorldGen);
            s_build(s_builder, data);
            return data;
        }

        // --- workers ----------------------------------------------------

        static bool EnsureStarted(HeightmapBuilder hb, long now)
        {
            if (s_threads != null)
            {
                // Later calls flush any worker error to the log from this thread and rescan the
                // patches every PatchCheckSeconds; the scan, which can drop built entries or step
                // aside, is put off while this thread is inside a synchronous request.
                if (s_pendingLog != null)
                    FlushLog();
                if (now >= s_nextPatchCheck && !t_inSync)
                    LookAtOtherMods(now);
                return true;
            }
            try
            {
                s_builder = hb;
                // The first scan runs before any thread starts, so the worker limit and river mode
                // are known from the first build.
                LookAtOtherMods(now);
                // Two processors fewer than the machine has, between one and six threads; for
                // example 8 processors give 6, 4 give 2 and 2 give 1.
                int count = Math.Max(1, Math.Min(6, Environment.ProcessorCount - 2));
                s_current = new Entry[count];
                var threads = new Thread[count];
                for (int i = 0; i < count; i++)
                {
                    threads[i] = new Thread(Worker) { IsBackground = true, Name = "DorlaVan terrain builder " + i };
                    // Threads block on the semaphore until something is queued, so starting them
                    // before s_threads is set is harmless.
                    threads[i].Start(i);
                }
                s_threads = threads;
                Workers = count;
                ApplyWorkerLimit();
                EnginePlugin.Log?.LogInfo($"[HeightmapBuilder] {count} worker threads, {ActiveWorkers} building" +
                    (s_riverLocal ? "" : ", shared river cache"));
                return true;
            }
            catch (Exception ex)
            {
                // Marked inactive for good, so every prefix defers to the game's builder from now
                // on.
                s_inactive = true;
                EnginePlugin.Log?.LogError("[HeightmapBuilder] could not start, the game's builder is used: " + ex);
                return false;
            }
        }

        static void ApplyWorkerLimit()
        {
            if (s_threads == null)
                return;
            // Parallel building and inline synchronous builds require both the switch and no
            // foreign patch on the generation code.
            if (ParallelFeature.On && TreeSafe)
            {
                s_limit = s_threads.Length;
                s_inline = true;
                s_gate.Set();
            }
            else
            {
                // The gate is reset before the limit drops, so workers above index 0 block on it
                // the next time they get a permit.
                s_gate.Reset();
                s_inline = false;
                s_limit = 1;
            }
            ActiveWorkers = s_limit;
        }

        static void Worker(object arg)
        {
            int index = (int)arg;
            t_worker = true;
            while (true)
            {
                // One permit per turn; a turn that finds nothing eligible simply waits for the
                // next permit.
                s_signal.Wait();
                if (s_stop)
                    return;
                // A held-back worker hands its permit back for a worker that may build, then waits
                // for the gate.
                if (index >= s_limit)
                {
                    s_signal.Release();
                    s_gate.Wait();
                    continue;
                }

                Entry e = null;
                try
                {
                    lock (s_lock)
                    {
                        e = DequeueNext(Stopwatch.GetTimestamp());
                        if (e == null)
                        {
                            // Work is queued but capped; an owed wake-up is recorded, at most one
                            // per queued entry, so a later Room can release a permit.
                            if (QueueLength > s_owed)
                            {
                                s_owed++;
                                HeldBack++;
                            }
                            continue;
                        }
                        // Marked Building under the lock, so no other thread builds the same
                        // entry; s_current lets InitializePrefix see which generator is in use.
                        SetState(e, State.Building);
                        s_current[index] = e;
                    }

                    HeightmapBuilder.HMBuildData data = null;
                    AltBiomeWorldData biomes = null;
                    bool biomesReady = false;
                    Exception error = null;
                    // The river cache is cleared since this build may use another generator.
                    t_riverGen = null;
                    long start = Stopwatch.GetTimestamp();
                    try
                    {
                        data = BuildData(in e.Key, out biomes, out biomesReady);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    long end = Stopwatch.GetTimestamp();
                    long errors = 0;
                    lock (s_lock)
                    {
                        s_current[index] = null;
                        // Wakes InitializePrefix if it waits for builds on an old generator to
                        // finish.
                        if (s_idleWaiters > 0)
                            Monitor.PulseAll(s_lock);
                        Builds++;
                        CountBuild(end - start);
                        if (error != null)
                        {
                            errors = ++Errors;
                            // A failed build is dropped only if nothing else has finished or
                            // killed the entry meanwhile.
                            if (e.State == State.Building)
                                Drop(e);
                        }
                        else if (e.State == State.Building)
                        {
                            Complete(e, data, biomes, biomesReady, end);
                        }
                        else
                        {
                            // The entry was completed by an inline build or killed while this
                            // build ran, so this result is discarded.
                            Superseded++;
                        }
                        // A finished build may have freed room for a held-back worker.
                        Room();
                    }
                    // Only the first five errors are parked for the log, and only while no other
                    // message waits.
                    if (error != null && errors <= 5)
                        Interlocked.CompareExchange(ref s_pendingLog, $"terrain build at {e.Key.Center} failed: {error}", null);
                }
                catch (Exception ex)
                {
                    // Any other failure clears this worker's slot and drops its entry, so waiters
                    // wake and the worker keeps running.
                    lock (s_lock)
                    {
                        s_current[index] = null;
                        if (s_idleWaiters > 0)
                            Monitor.PulseAll(s_lock);
                        if (e != null && e.State == State.Building)
                            Drop(e);
                        Room();
                    }
                    Interlocked.CompareExchange(ref s_pendingLog, "terrain worker: " + ex, null);
                }
            }
        }

        static void FlushLog()
        {
            // Exchange takes the message and clears the slot in one step, so each message is
            // logged once.
            string message = Interlocked.Exchange(ref s_pendingLog, null);
            if (message != null)
                EnginePlugin.Log?.LogWarning("[HeightmapBuilder] " + message);
        }

        // Workers look rivers up in the generator's table without touching its shared cache.
        static bool GetRiverWeightPrefix(WorldGenerator __instance, float wx, float wy, ref float weight, ref float width, bool __runOriginal)
        {
            // Only workers, and only while no other mod patches the river lookup, take this path;
            // everyone else runs the game's method.
            if (!t_worker || !s_riverLocal || !__runOriginal)
                return true;
            Vector2i grid = __instance.GetRiverGrid(wx, wy);
            // Consecutive lookups in the same river grid of the same generator reuse the array
            // found last time.
            if (t_riverGen != __instance || grid != t_riverGrid)
            {
                s_riverPoints(__instance).TryGetValue(grid, out WorldGenerator.RiverPoint[] points);
                t_riverGen = __instance;
                t_riverGrid = grid;
                t_riverPoints = points;
            }
            if (t_riverPoints != null)
            {
                s_getWeight(__instance, t_riverPoints, wx, wy, out weight, out width);
            }
            else
            {
                // A grid with no river points gives zero weight and width.
                weight = 0f;
                width = 0f;
            }
            return false;
        }

        // --- other mods -------------------------------------------------

        static void LookAtOtherMods(long now)
        {
            s_nextPatchCheck = now + s_patchCheckTicks;
            var tree = new List<string>();
            var rewrites = new List<string>();
            var after = new List<string>();
            bool river = ScanPatches(tree, rewrites, after);

            // The river flag joins the signature, so a change in river patches alone also counts
            // as a change.
            string treeSig = string.Join(", ", tree) + (river ? " [river]" : "");
            if (treeSig != s_treeSig)
            {
                bool first = s_treeSig == null;
                bool wasSafe = TreeSafe;
                bool wasLocal = s_riverLocal;
                s_treeSig = treeSig;
                s_riverLocal = !river;
                TreeSafe = tree.Count == 0;
                // Except on the first scan, results built or being built under the old set of
                // patches are dropped.
                if (!first)
                    DropBuilt();
                ApplyWorkerLimit();
                if (!TreeSafe)
                    EnginePlugin.Log?.LogWarning("[HeightmapBuilder] other mods patch terrain generation, building on one thread: " + string.Join(", ", tree));
                else if (!wasSafe)
                    EnginePlugin.Log?.LogInfo($"[HeightmapBuilder] no other mod patches terrain generation any more, building on {ActiveWorkers} threads");
                if (!first && river && wasLocal)
                    EnginePlugin.Log?.LogInfo("[HeightmapBuilder] another mod patches the river lookup, workers use the game's river cache");
            }

            string entrySig = string.Join(", ", rewrites);
            if (entrySig != s_entrySig)
            {
                s_entrySig = entrySig;
                if (rewrites.Count > 0)
                {
                    EnginePlugin.Log?.LogWarning("[HeightmapBuilder] other mods rewrite the terrain requests, the game's builder is used: " + entrySig);
                    if (!s_stepAside)
                    {
                        s_stepAside = true;
                        if (Feature.On)
                            Deactivate();
                    }
                }
                else if (s_stepAside)
                {
                    s_stepAside = false;
                    EnginePlugin.Log?.LogInfo("[HeightmapBuilder] no other mod rewrites the terrain requests any more, building them here again");
                }
            }

            string afterSig = string.Join(", ", after);
            if (afterSig != s_afterSig)
            {
                s_afterSig = afterSig;
                // Only logged; such prefixes are not stepped aside for.
                if (after.Count > 0)
                    EnginePlugin.Log?.LogWarning("[HeightmapBuilder] prefixes of other mods run after ours on the terrain requests (they see the request already answered, and override it unless they check __runOriginal): " + afterSig);
            }
        }

        // Returns whether another mod patches the river lookup.
        static bool ScanPatches(List<string> tree, List<string> rewrites, List<string> after)
        {
            bool river = false;
            try
            {
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                {
                    Type type = method.DeclaringType;
                    // The three request methods are checked for rewrites and prefix order; the
                    // generation methods for any foreign patch.
                    bool entry = type == typeof(HeightmapBuilder) &&
                        (method.Name == "IsTerrainReady" || method.Name == "RequestTerrain" || method.Name == "RequestTerrainSync");
                    bool inTree = method == s_buildMethod || type == typeof(FastNoise) || type == typeof(DUtils) ||
                        type == typeof(WorldGenerator) && s_treeMethods.Contains(method.Name) ||
                        type == typeof(AltBiomeWorldData) && method.Name == "WorldSpaceToMapSpace";
                    if (!inTree && !entry)
                        continue;

                    Patches info = Harmony.GetPatchInfo(method);
                    if (info == null)
                        continue;
                    if (entry)
                    {
                        ScanEntry(method, info, rewrites, after);
                        continue;
                    }

                    var patches = new List<HarmonyLib.Patch>();
                    patches.AddRange(info.Prefixes);
                    patches.AddRange(info.Postfixes);
                    patches.AddRange(info.Transpilers);
                    patches.AddRange(info.Finalizers);
                    patches.AddRange(info.ILManipulators);
                    foreach (HarmonyLib.Patch p in patches)
                    {
                        // This module's own patches, including the river prefix, do not count.
                        if (Ours(p))
                            continue;
                        // A foreign patch on the river lookup sends workers back to the game's
                        // shared river cache.
                        if (type == typeof(WorldGenerator) &&
                            (method.Name == "GetRiverWeight" || method.Name == "GetWeight" || method.Name == "GetRiverGrid"))
                            river = true;
                        // Owners in s_safeOwners still set the river flag but do not force
                        // building onto one thread.
                        if (!s_safeOwners.Contains(p.owner))
                            tree.Add(Describe(p, method));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed scan counts as foreign patches and a patched river lookup, so building
                // falls back to one thread and the game's river cache.
                tree.Add("patch scan failed: " + ex.Message);
                river = true;
            }
            return river;
        }

        static void ScanEntry(MethodBase method, Patches info, List<string> rewrites, List<string> after)
        {
            // Transpilers and IL manipulators of other mods change the request methods themselves,
            // so they count as rewrites.
            foreach (HarmonyLib.Patch p in info.Transpilers)
                if (!Ours(p))
                    rewrites.Add(Describe(p, method));
            foreach (HarmonyLib.Patch p in info.ILManipulators)
                if (!Ours(p))
                    rewrites.Add(Describe(p, method));

            // With fewer than two prefixes there can be no prefix after this module's.
            if (info.Prefixes.Count < 2)
                return;
            var prefixes = new HarmonyLib.Patch[info.Prefixes.Count];
            info.Prefixes.CopyTo(prefixes, 0);
            List<MethodInfo> sorted;
            try
            {
                // Sorted as Harmony orders prefixes, so the ones listed run after this module's
                // prefix.
                sorted = PatchProcessor.GetSortedPatchMethods(method, prefixes);
            }
            catch (Exception ex)
            {
                after.Add("prefix order on " + method.Name + " unknown: " + ex.Message);
                return;
            }
            bool oursSeen = false;
            foreach (MethodInfo m in sorted)
            {
                if (m.DeclaringType == typeof(HeightmapBuilderModule))
                {
                    oursSeen = true;
                }
                else if (oursSeen)
                {
                    foreach (HarmonyLib.Patch p in prefixes)
                        if (p.PatchMethod == m)
                            after.Add(Describe(p, method));
                }
            }
        }

        static bool Ours(HarmonyLib.Patch p) => p.PatchMethod?.DeclaringType == typeof(HeightmapBuilderModule);

        static string Describe(HarmonyLib.Patch p, MethodBase m) =>
            p.owner + " (" + p.PatchMethod?.DeclaringType?.Name + "." + p.PatchMethod?.Name + ") -> " +
            m.DeclaringType?.Name + "." + m.Name;

        // --- switching and lifetime -------------------------------------

        static void DropBuilt()
        {
            // Building entries are dropped too, so their workers discard the result as superseded.
            lock (s_lock)
            {
                s_temp.Clear();
                foreach (Entry e in s_entries.Values)
                    if (e.State == State.Ready || e.State == State.Building)
                        s_temp.Add(e);
                foreach (Entry e in s_temp)
                    Drop(e);
                s_temp.Clear();
            }
        }

        static void OnSwitched(bool on)
        {
            // Switching on needs no work here; the next request starts the workers if needed.
            if (!on)
                Deactivate();
        }

        static void Deactivate()
        {
            long now = Stopwatch.GetTimestamp();
            lock (s_lock)
            {
                s_temp.Clear();
                foreach (Entry e in s_entries.Values)
                {
                    // Queued entries and ready ones without an ordinary or API pin are dropped;
                    // pinned ready ones lose their API pin but stay for their taker, and building
                    // ones finish.
                    if (e.State == State.Queued || e.State == State.Ready && e.PinnedUntil <= now && e.ApiPinnedUntil <= now)
                        s_temp.Add(e);
                    else if (e.ApiPinnedUntil != 0)
                        LetGo(e, now);
                }
                foreach (Entry e in s_temp)
                    Drop(e);
                s_temp.Clear();
                // Every queue is emptied, since nothing queued survives, and owed wake-ups are
                // forgotten with them.
                foreach (Queue<Entry> q in s_lanes)
                    q.Clear();
                s_owed = 0;
            }
        }

        static void OnLanesSwitched(bool on)
        {
            if (on)
                return;
            long now = Stopwatch.GetTimestamp();
            lock (s_lock)
            {
                s_temp.Clear();
                foreach (Entry e in s_entries.Values)
                {
                    // Queued lane requests are dropped, except urgent ones a synchronous caller
                    // waits for; the rest only lose their API pins.
                    if (e.State == State.Queued && e.ApiLane >= 0 && e.Lane != Urgent)
                        s_temp.Add(e);
                    else if (e.ApiPinnedUntil != 0)
                        LetGo(e, now);
                }
                foreach (Entry e in s_temp)
                    Drop(e);
                s_temp.Clear();
            }
        }

        // A new world: forget everything and let the builds on the old generator finish first.
        static void InitializePrefix()
        {
            // Before the workers exist there is nothing to forget.
            if (s_threads == null)
                return;
            // Read before the game initializes, so this is still the old generator.
            WorldGenerator gen = WorldGenerator.instance;
            lock (s_lock)
            {
                // Forgets every entry, queue and pin while holding the lock.
                DropAll();
                if (gen != null)
                {
                    // Waits at most five seconds; Monitor.Wait releases the lock, so workers can
                    // finish their builds and pulse it.
                    long deadline = Stopwatch.GetTimestamp() + Ticks(5);
                    s_idleWaiters++;
                    try
                    {
                        while (BuildingWith(gen))
                        {
                            int ms = (int)((deadline - Stopwatch.GetTimestamp()) * s_msPerTick);
                            if (ms <= 0 || !Monitor.Wait(s_lock, ms))
                                break;
                        }
                    }
                    finally
                    {
                        s_idleWaiters--;
                    }
                }
            }
            // Rescans at once for the new world and marks the next check as due now.
            LookAtOtherMods(Stopwatch.GetTimestamp());
            ApplyWorkerLimit();
            s_nextPatchCheck = 0;
        }

        static bool BuildingWith(WorldGenerator gen)
        {
            // Reads the worker slots, which change only under s_lock.
            foreach (Entry e in s_current)
                if (e != null && e.Key.WorldGen == gen)
                    return true;
            return false;
        }

        static void DisposePostfix()
        {
            // Set first, so Poll and every prefix stop at once.
            s_disposed = true;
            s_inactive = true;
            Thread[] threads = s_threads;
            if (threads == null)
                return;
            s_stop = true;
            // The gate lets held-back workers out and one permit per thread wakes each, so every
            // worker sees s_stop; each is waited for at most 200 ms.
            s_gate.Set();
            s_signal.Release(threads.Length);
            foreach (Thread t in threads)
                t.Join(200);
            // Entries are forgotten only after the workers were told to stop.
            lock (s_lock)
                DropAll();
        }

        static void DropAll()
        {
            s_temp.Clear();
            // Copied first since Kill removes entries from the dictionary.
            s_temp.AddRange(s_entries.Values);
            foreach (Entry e in s_temp)
                Kill(e, false);
            s_temp.Clear();
            s_entries.Clear();
            s_cells.Clear();
            s_dropped.Clear();
            // The tables are cleared outright, which also removes entries whose key was already
            // replaced, and the pin count starts again at zero.
            s_count = 0;
            foreach (Queue<Entry> q in s_lanes)
                q.Clear();
            s_owed = 0;
            Pins = 0;
            s_pinsRunOut = long.MaxValue;
        }

        // --- keys and entries -------------------------------------------

        public readonly struct Key : IEquatable<Key>
        {
            /// <summary>
            /// The full identity of a heightmap request; Equals compares exactly and Matches with
            /// Unity's position tolerance, and the generator is always compared by reference.
            /// </summary>
            public readonly Vector3 Center;
            public readonly int Width;
            public readonly float Scale;
            public readonly bool DistantLod;
            public readonly WorldGenerator WorldGen;

            public Key(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
            {
                Center = center;
                Width = width;
                Scale = scale;
                DistantLod = distantLod;
                WorldGen = worldGen;
            }

            // The request of a zone, with the zone prefab's heightmap settings; default
            // when there is no zone prefab.
            public static Key ForZone(Vector2s zone)
            {
                // Returns the default key when there is no zone prefab heightmap, and Current
                // rejects that key since its width is zero.
                var z = ZonePrefabHeightmap();
                return z == null ? default
                    : new Key(ZoneSystem.GetZonePos(zone), z.m_width, z.m_scale, z.IsDistantLod, WorldGenerator.instance);
            }

            /// <summary>
            /// Takes the heightmap's current position, settings and the live generator.
            /// </summary>
            public static Key ForHeightmap(Heightmap hm) =>
                new Key(hm.transform.position, hm.m_width, hm.m_scale, hm.IsDistantLod, WorldGenerator.instance);

            /// <summary>
            /// Exact comparison for the dictionary lookup; near positions are left to FindNear.
            /// </summary>
            public bool Equals(Key o) =>
                Center.x == o.Center.x && Center.y == o.Center.y && Center.z == o.Center.z &&
                Width == o.Width && Scale == o.Scale && DistantLod == o.DistantLod &&
                ReferenceEquals(WorldGen, o.WorldGen);

            public override bool Equals(object obj) => obj is Key k && Equals(k);

            /// <summary>
            /// Hashes the same fields Equals compares, with the generator by identity.
            /// </summary>
            public override int GetHashCode() =>
                (((((H(Center.x) * 31 + H(Center.z)) * 31 + H(Center.y)) * 31 + Width) * 31 + H(Scale)) * 2 +
                 (DistantLod ? 1 : 0)) * 31 + RuntimeHelpers.GetHashCode(WorldGen);

            /// <summary>
            /// Zero and negative zero compare equal, so both hash to 0.
            /// </summary>
            static int H(float f) => f == 0f ? 0 : f.GetHashCode();

            // The same request, with Unity's tolerance on the position.
            public bool Matches(in Key o) =>
                Center == o.Center && Width == o.Width && Scale == o.Scale && DistantLod == o.DistantLod &&
                ReferenceEquals(WorldGen, o.WorldGen);
        }

        /// <summary>
        /// A request and everything the scheduler tracks about it, read and changed only under
        /// s_lock.
        /// </summary>
        sealed class Entry
        {
            public Key Key;
            public HeightmapBuilder.HMBuildData Data;
            /// <summary>
            /// Last time anyone asked while it was not ready; drives the wanted queues and the
            /// stale check.
            /// </summary>
            public long LastAsked;
            /// <summary>
            /// When the build finished or the ready result was last asked for; drives expiry and
            /// eviction.
            /// </summary>
            public long LastTouched;
            /// <summary>
            /// End of the ordinary pin; Sweep does not expire a ready result before it.
            /// </summary>
            public long PinnedUntil;
            /// <summary>
            /// Set on the first pin; a reported result no longer counts as ahead.
            /// </summary>
            public bool Reported;
            /// <summary>
            /// One bit per queue index holding a copy of the entry.
            /// </summary>
            public int Refs;
            /// <summary>
            /// First API request, the start of the lane wait statistics.
            /// </summary>
            public long ApiAsked;
            /// <summary>
            /// End of the API pin, or 0 when there is none; only these pins count in Pins and
            /// protect from eviction.
            /// </summary>
            public long ApiPinnedUntil;
            /// <summary>
            /// Created only when someone waits; set when the entry completes or dies.
            /// </summary>
            public ManualResetEventSlim Done;
            public AltBiomeWorldData Biomes;
            public bool BiomesReady;
            /// <summary>
            /// Cell key and the next entry in that cell's chain, kept by Link and Unlink.
            /// </summary>
            public long Cell;
            public Entry CellNext;
            /// <summary>
            /// Dead until first queued or claimed, so the counters start from a state that counts
            /// nothing.
            /// </summary>
            public State State = State.Dead;
            /// <summary>
            /// The most urgent queue holding a copy; QueueCount while it sits in none.
            /// </summary>
            public int Lane = QueueCount;
            /// <summary>
            /// The most urgent API lane it was requested on, or -1 for a request only the game
            /// made.
            /// </summary>
            public int ApiLane = -1;
        }

        readonly struct Dropped
        {
            /// <summary>
            /// The lane and API pin end of a dropped API request, reapplied by Revive.
            /// </summary>
            public readonly int Lane;
            public readonly long PinnedUntil;

            public Dropped(int lane, long pinnedUntil)
            {
                Lane = lane;
                PinnedUntil = pinnedUntil;
            }
        }
    }
}
