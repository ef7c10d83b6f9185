/*
 * Replaces the per-frame work of the game's wear updater with a pass over a chosen subset of
 * pieces, while keeping the updater's own cycle timing and quota logic. Pieces live in three
 * linked structures: a reference-keyed registry of Piece records, sector buckets whose Active flag
 * decides membership, and an active list split by a cursor into swept and unswept parts. Place,
 * Lift, Activate and Deactivate keep each record's Slot and ActiveSlot equal to its list
 * positions. Each frame UpdatePrefix checks patch ownership, then Step runs Window, Rebuild or
 * Refresh, Audit and Run in that order, and Run calls Visit on up to the quota of active pieces.
 * An exception that escapes the per-piece handlers in Step or in the awake and destroy patches
 * goes to GiveUp, after which the game's updater runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    /// <summary>
    /// The game's WearNTearUpdater runs its cover / material / wear pass over every loaded WearNTear, including
    /// DorlaVan's far cores, so with far areas loaded the player's own pieces are reached far less often.
    /// With the feature on, a Harmony prefix on WearNTearUpdater.Update skips the game's pass and runs the game's
    /// cycle timing and quota over the pieces in the window around the reference position and in the registered
    /// sectors only.
    ///
    /// How it works: WearNTear's awake finalizer and destroy prefix keep a registry of the pieces, bucketed by
    /// network sector. Each frame's quota walks the active pieces; a piece that missed whole cycles gets its
    /// snow buildup reloaded from the network and the elapsed cover clock in one pass. An audit walks the
    /// instance list so every piece is checked within a few seconds: it registers missed pieces, drops dead
    /// ones, follows sector moves and gives owned pieces outside the active set their own wear pass. When
    /// another mod patches the updater, after an internal error, or with the feature off, WearNTearUpdater.Update
    /// runs as in the game.
    /// </summary>
    [EngineModule]
    public static class WearNTearActiveModule
    {
        /// <summary>
        /// Off by default; Install subscribes Switched to it, so every switch resets the registry
        /// and clears GaveUp before the next Step rebuilds.
        /// </summary>
        public static readonly Feature Feature = Features.Register("WearNTearActiveSectors", false,
            "WearNTearUpdater's cover/material/wear passes run over the pieces around the player and registered sectors "
            + "(DorlaVan's awake far cores) only, and the once-a-cycle cover pass is spread over the cycle instead of "
            + "one frame. With far areas loaded the player's own pieces get wear (snow, ash, lava, support) every ~1 s "
            + "again instead of every ~17 s, as in the game without them: off by default in the engine, DorlaVan's "
            + "Window.Quality=Continuation turns it on. Off: the game's updater over every loaded piece.");

        /// <summary>
        /// Gauges written at the end of each Step from the registry, the active list and the bucket
        /// count; Reset sets them back to zero.
        /// </summary>
        public static int AllPieces;
        public static int ActivePieces;
        public static int Sectors;
        public static int ActiveSectors;
        /// <summary>The gauges come from the game's updater, not ours.</summary>
        public static bool GameGauges;
        /// <summary>
        /// Our perFrame after a Step of ours, or the game's m_updatesPerFrame while Watch mirrors
        /// the game's updater.
        /// </summary>
        public static int Quota;
        /// <summary>
        /// Time between the starts of two consecutive cycles, either ours in Run or the game's as
        /// seen by Watch.
        /// </summary>
        public static float CycleSeconds;
        /// <summary>
        /// Time from a cycle's start to the frame its sweep finished, with SweepFrames counting the
        /// frames that sweep took.
        /// </summary>
        public static float SweepSeconds;
        public static int SweepFrames;
        /// <summary>
        /// Game time one full walk of the instance list by Audit took.
        /// </summary>
        public static float AuditSeconds;
        /// <summary>Another mod patches WearNTearUpdater; the game's updater runs while it does.</summary>
        public static bool SteppedAside;
        /// <summary>
        /// Set by GiveUp; only Switched clears it, so the game's updater stays in charge until the
        /// feature is toggled.
        /// </summary>
        public static bool GaveUp;
        /// <summary>
        /// Highest number of Visit calls made in a single frame since the counters were last reset.
        /// </summary>
        public static int MaxVisitsPerFrame;
        /// <summary>
        /// Running totals zeroed only by ResetCounters; Reset leaves them untouched so they survive
        /// switches and step-asides.
        /// </summary>
        public static long Cycles;
        public static long Visits;
        /// <summary>Visits to pieces that missed at least one whole cycle.</summary>
        public static long CatchUps;
        /// <summary>UpdateWear calls on owned pieces outside the active set whose support is below its maximum.</summary>
        public static long OutsideWear;
        /// <summary>UpdateWear calls on owned pieces outside the active set because another mod patches
        /// WearNTear.UpdateWear.</summary>
        public static long OutsideModWear;
        /// <summary>Another mod patches WearNTear.UpdateWear: owned outside pieces then get it every outside wear cycle.</summary>
        public static bool WearPatched;
        /// <summary>
        /// Moved counts rebucketings by Follow, Missed counts pieces Audit had to register, Dead
        /// counts destroyed pieces dropped by Visit or Audit.
        /// </summary>
        public static long Moved;
        public static long Missed;
        public static long Dead;
        public static long Errors;
        /// <summary>
        /// Rebuilds counts full registry builds; Activated and Deactivated count moves into and out
        /// of the active list.
        /// </summary>
        public static long Rebuilds;
        public static long Activated;
        public static long Deactivated;
        /// <summary>
        /// Steps, MaxStepMs and TotalStepMs give the per-Step cost; Report divides TotalStepMs by
        /// Steps for the average.
        /// </summary>
        public static long Steps;
        public static double MaxStepMs;
        public static double TotalStepMs;

        /// <summary>
        /// Seconds a paced audit takes to walk the whole list: with 12000 instances at 60 fps it
        /// adds 12000 × (1/60) / 6 ≈ 33.3 entries of budget per frame.
        /// </summary>
        const float AuditCycle = 6f;
        /// <summary>
        /// Cap on a paced audit batch; AuditHurryPerFrame caps each batch of a hurried walk.
        /// </summary>
        const int AuditMaxPerFrame = 2048;
        const int AuditHurryPerFrame = 8192;
        /// <summary>
        /// Zones added around the simulation distance to form the window's radius.
        /// </summary>
        const int WindowMargin = 1;
        /// <summary>
        /// Real-time seconds between two reads of Harmony's patch info, so the lookups do not run
        /// every frame.
        /// </summary>
        const float PatchCheckSeconds = 5f;
        /// <summary>
        /// Seconds between outside UpdateWear calls made for another mod's patch on a piece whose
        /// support does not call for one.
        /// </summary>
        const float OutsideWearCycle = 20f;
        /// <summary>
        /// Bounds for perFrame, applied when the game's quota is copied and after every quota
        /// adjustment.
        /// </summary>
        const int MinQuota = 5;
        const int MaxQuota = 100;

        /// <summary>
        /// True only when the patches are in place, the feature is on, and neither a step-aside nor
        /// an internal error has handed control back to the game.
        /// </summary>
        public static bool Running => installed && Feature.On && !SteppedAside && !GaveUp;

        /// <summary>
        /// Zeroes the running totals and step timings; registry state and gauges are left alone.
        /// </summary>
        public static void ResetCounters()
        {
            Deactivated = Activated = Rebuilds = Errors = Dead = Missed = Moved = OutsideModWear = OutsideWear = CatchUps = Visits = Cycles = Steps = 0;
            MaxStepMs = TotalStepMs = 0;
            MaxVisitsPerFrame = 0;
        }

        public static string Report()
        {
            // State precedence: not installed, then off, then gave up, then stepped aside,
            // otherwise on.
            return "wear updater " + (!installed ? "not installed" : (Feature.On ? (GaveUp ? "gave up (internal error)" : (SteppedAside ? "stepped aside (other mods patch the updater)" : "on")) : "off"))
                + ": "
                + $"active {ActivePieces}/{AllPieces} pieces in {ActiveSectors}/{Sectors} sectors (window {(windowValid ? $"{center} r{radius}" : "none")}, " +
$"registered {WearNTearActive.Count}) | "
                + $"{(GameGauges ? "game's updater (all pieces)" : "ours (active set)")}: quota {Quota}, cycle {CycleSeconds:F2} s, "
                + $"sweep {SweepSeconds:F2} s in {SweepFrames} frames | max {MaxVisitsPerFrame}/frame, "
                + $"cycles {Cycles}, visits {Visits}, catch-ups {CatchUps}, outside wear {OutsideWear} + {OutsideModWear} for mods{(WearPatched ? "" : " (none patch it)")}, audit pass {AuditSeconds:F1} s | "
                + $"moved {Moved}, missed {Missed}, dead {Dead}, errors {Errors}, rebuilds {Rebuilds}, in {Activated}, out {Deactivated} | "
                + $"step {(Steps > 0 ? TotalStepMs / Steps : 0):F3} ms avg, max {MaxStepMs:F2} ms";
        }

        /// <summary>
        /// Set only after all three patches applied; until then every prefix returns to the game's
        /// code.
        /// </summary>
        static bool installed;
        /// <summary>
        /// Uses reference identity and the runtime's identity hash, bypassing the equality and hash
        /// the engine's object type defines.
        /// </summary>
        static Dictionary<WearNTear, Piece> pieces = new Dictionary<WearNTear, Piece>(new ByRef());
        /// <summary>
        /// Buckets keyed by Key(zone), one per network sector that holds at least one registered
        /// piece.
        /// </summary>
        static Dictionary<int, Bucket> buckets = new Dictionary<int, Bucket>();
        /// <summary>The active pieces; those before the cursor have been visited in the current sweep.</summary>
        static List<Piece> active = new List<Piece>();
        /// <summary>
        /// False until the first Step calls Rebuild; before that the awake and destroy patches
        /// ignore pieces, since Rebuild reads the full instance list.
        /// </summary>
        static bool built;
        /// <summary>
        /// The window box: center zone and Chebyshev radius, valid once Window has read a reference
        /// position.
        /// </summary>
        static bool windowValid;
        static Vector2s center;
        static int radius;
        /// <summary>
        /// WearNTearActive.Version at the last Rebuild or Refresh; -1 never matches, and a mismatch
        /// in Step triggers Refresh.
        /// </summary>
        static int registrySeen = -1;
        /// <summary>
        /// Set by Window when the center or radius changed, so Step runs Refresh.
        /// </summary>
        static bool refresh;
        /// <summary>
        /// Keeps the missing-distance warning to one log line.
        /// </summary>
        static bool distanceWarned;
        /// <summary>
        /// The one updater instance driven by us; any other live instance runs the game's pass.
        /// </summary>
        static WearNTearUpdater updater;
        /// <summary>
        /// Next index in the active list; entries before it have been visited in the current sweep.
        /// </summary>
        static int cursor;
        /// <summary>
        /// Visits per frame; starts at 50 until TakeOver copies the game's quota.
        /// </summary>
        static int perFrame = 50;
        /// <summary>
        /// Our copies of the updater's timing: while time is below sleepUntil Run does nothing, and
        /// equal values mark the start of a cycle.
        /// </summary>
        static float sleepUntil;
        static float sleepUntilNext;
        /// <summary>
        /// -1 means no cycle has started yet, so the first start records no CycleSeconds.
        /// </summary>
        static float cycleStart = -1;
        static float watchStart = -1;
        static float auditStart = -1;
        /// <summary>
        /// Sum of the frame delta added at each cycle start; a piece's missed cover time is the
        /// difference from its stamp.
        /// </summary>
        static double coverClock;
        /// <summary>
        /// Count of cycle starts, compared with Piece.Cycle to detect pieces that missed whole
        /// cycles.
        /// </summary>
        static long cycle;
        static int sweepFrames;
        /// <summary>
        /// Sweep number; a piece whose Swept equals it has been visited in the current sweep.
        /// </summary>
        static long sweep;
        /// <summary>
        /// The game updater being mirrored by Watch, with its last seen sleep time, frame time,
        /// sweep frame count and whether the last frame was a sweep frame.
        /// </summary>
        static WearNTearUpdater watched;
        static float watchUntil;
        static float watchTime;
        static int watchFrames;
        static bool watchSwept;
        /// <summary>
        /// Next index into the instance list for Audit, with the fractional budget carried between
        /// frames.
        /// </summary>
        static int auditAt;
        static float auditBudget;
        /// <summary>
        /// Entries left to walk in hurried batches; lastGap is the instance count minus the
        /// registered count at the last audit.
        /// </summary>
        static int hurry;
        static int lastGap;
        /// <summary>
        /// Real time of the next patch-info check.
        /// </summary>
        static float nextPatchCheck;
        /// <summary>
        /// Private copy of WearPatched read by Outside.
        /// </summary>
        static bool wearPatched;
        static int ashTextureId;
        static bool haveAshTextureId;
        /// <summary>
        /// Owner ID that Ours treats as not foreign.
        /// </summary>
        const string DorlaVanGuid = "valheim.dorlavan";

        /// <summary>
        /// Accessors to the game's private fields and GetMaxSupport, bound in Install; Install
        /// throws before patching if any is missing or has another type.
        /// </summary>
        static AccessTools.FieldRef<WearNTear, ZNetView> viewOf;
        static AccessTools.FieldRef<WearNTear, float> supportOf;
        static AccessTools.FieldRef<WearNTear, int> indexOf;
        static Func<WearNTear, float> maxSupportOf;
        static AccessTools.FieldRef<WearNTearUpdater, float> sleepUntilOf;
        static AccessTools.FieldRef<WearNTearUpdater, float> sleepUntilNextOf;
        static AccessTools.FieldRef<WearNTearUpdater, int> perFrameOf;
        /// <summary>
        /// The methods whose Harmony patch info is checked for other owners.
        /// </summary>
        static MethodBase updateMethod;
        static MethodBase innerMethod;
        static MethodBase wearMethod;

        /// <summary>
        /// One registered piece; W is set to null when it is dropped or on Reset, which tells Visit
        /// a piece went away during its own calls.
        /// </summary>
        sealed class Piece
        {
            public WearNTear W;
            public ZNetView View;
            public Bucket Bucket;
            /// <summary>Index in the bucket's list (for O(1) removal).</summary>
            public int Slot;
            /// <summary>Index in the active prefix, or -1 when outside it.</summary>
            public int ActiveSlot = -1;
            /// <summary>CoverClock at the piece's last visit or registration.</summary>
            public double CoverClock;
            /// <summary>Cycle counter at the last visit (catch-up detection).</summary>
            public long Cycle;
            /// <summary>Sweep that last visited it (swept-prefix membership).</summary>
            public long Swept = -1;
            /// <summary>Time from which the next outside wear pass for other mods is due.</summary>
            public float NextWear;
        }

        /// <summary>
        /// The pieces of one network sector; Active caches IsActive and is changed only by Refresh.
        /// </summary>
        sealed class Bucket
        {
            public readonly int Key;
            public readonly Vector2s Zone;
            public bool Active;
            public readonly List<Piece> Items = new List<Piece>();
            public Bucket(int key, Vector2s zone) { Key = key; Zone = zone; }
        }

        /// <summary>
        /// Reference identity for the registry, so lookups depend on nothing but the object itself.
        /// </summary>
        sealed class ByRef : IEqualityComparer<WearNTear>
        {
            public bool Equals(WearNTear a, WearNTear b) => ReferenceEquals(a, b);
            public int GetHashCode(WearNTear o) => RuntimeHelpers.GetHashCode(o);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int Key(Vector2s zone)
        {
            // Packs x into the high 16 bits and y's low 16 bits as unsigned: zone (3, -2) gives
            // 196608 | 65534 = 262142.
            return (zone.x << 16) | (ushort)zone.y;
        }

        /// <summary>
        /// Resolves every method and field by exact name and signature first, so a missing one
        /// throws before anything is patched; installed is set only when all patches went in.
        /// </summary>
        static void Install(Harmony harmony)
        {
            Type tWear = typeof(WearNTear);
            Type tUpdater = typeof(WearNTearUpdater);
            var update = Need(AccessTools.DeclaredMethod(tUpdater, "Update", Type.EmptyTypes), "WearNTearUpdater.Update");
            var inner = Need(AccessTools.DeclaredMethod(tUpdater, "UpdateWearNTear",
                new[] { typeof(float), typeof(float) }), "WearNTearUpdater.UpdateWearNTear");
            var awake = Need(AccessTools.DeclaredMethod(tWear, "Awake", Type.EmptyTypes), "WearNTear.Awake");
            var destroyed = Need(AccessTools.DeclaredMethod(tWear, "OnDestroy", Type.EmptyTypes), "WearNTear.OnDestroy");
            var maxSupport = Need(AccessTools.DeclaredMethod(tWear, "GetMaxSupport", Type.EmptyTypes), "WearNTear.GetMaxSupport");
            Need(AccessTools.DeclaredMethod(tWear, "UpdateCover", new[] { typeof(float) }), "WearNTear.UpdateCover");
            var wear = Need(AccessTools.DeclaredMethod(tWear, "UpdateWear", new[] { typeof(float) }), "WearNTear.UpdateWear");
            Need(AccessTools.DeclaredMethod(tWear, "UpdateAshlandsMaterialValues", new[] { typeof(float) }), "WearNTear.UpdateAshlandsMaterialValues");
            viewOf = AccessTools.FieldRefAccess<WearNTear, ZNetView>(Field(tWear, "m_nview", typeof(ZNetView)));
            supportOf = AccessTools.FieldRefAccess<WearNTear, float>(Field(tWear, "m_support", typeof(float)));
            indexOf = AccessTools.FieldRefAccess<WearNTear, int>(Field(tWear, "m_myIndex", typeof(int)));
            sleepUntilOf = AccessTools.FieldRefAccess<WearNTearUpdater, float>(Field(tUpdater, "m_sleepUntil", typeof(float)));
            sleepUntilNextOf = AccessTools.FieldRefAccess<WearNTearUpdater, float>(Field(tUpdater, "m_sleepUntilNext", typeof(float)));
            perFrameOf = AccessTools.FieldRefAccess<WearNTearUpdater, int>(Field(tUpdater, "m_updatesPerFrame", typeof(int)));
            // The delegate below needs a float return, so another return type fails here instead
            // of at bind time.
            if (maxSupport.ReturnType != typeof(float))
            {
                throw new MissingMethodException("WearNTear", "GetMaxSupport (float)");
            }
            maxSupportOf = AccessTools.MethodDelegate<Func<WearNTear, float>>(maxSupport);
            updateMethod = update;
            innerMethod = inner;
            wearMethod = wear;
            Feature.Switched += Switched;
            Type me = typeof(WearNTearActiveModule);
            var attempted = new List<KeyValuePair<MethodBase, MethodInfo>>();

            // Records each prefix and finalizer before patching, so the rollback also covers a
            // patch whose Patch call threw midway.
            void Apply(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod finalizer = null)
            {
                foreach (var m in new[] { prefix, finalizer })
                {
                    if (m != null)
                    {
                        attempted.Add(new KeyValuePair<MethodBase, MethodInfo>(original, m.method));
                    }
                }
                harmony.Patch(original, prefix, finalizer: finalizer);
            }

            try
            {
                Apply(awake, null, new HarmonyMethod(me, nameof(AwakeFinalizer)));
                Apply(destroyed, new HarmonyMethod(me, nameof(DestroyPrefix)));
                // Last priority makes this prefix run after other prefixes, so __runOriginal shows
                // whether one of them already skipped the game's method.
                Apply(update, new HarmonyMethod(me, nameof(UpdatePrefix)) { priority = Priority.Last });
            }
            catch
            {
                // Takes back each recorded patch on failure, logging each one that cannot be
                // removed, then rethrows so the failure reaches the caller.
                foreach (var patch in attempted)
                {
                    try
                    {
                        harmony.Unpatch(patch.Key, patch.Value);
                    }
                    catch (Exception e)
                    {
                        EnginePlugin.Log?.LogWarning("WearNTearActive: could not take back " + patch.Value.Name + " on " + patch.Key.Name + ": " + e.Message);
                    }
                }
                throw;
            }
            installed = true;
        }

        static MethodInfo Need(MethodInfo m, string name)
        {
            return m ?? throw new MissingMethodException(name);
        }

        /// <summary>
        /// Accepts only a field declared on the type itself, non-static and of exactly the expected
        /// type.
        /// </summary>
        static FieldInfo Field(Type type, string name, Type fieldType)
        {
            var f = AccessTools.DeclaredField(type, name);
            return f != null && !f.IsStatic && f.FieldType == fieldType ? f : throw new MissingFieldException(type.Name, name);
        }

        /// <summary>
        /// Any switch, on or off, starts from an empty registry; the next Step with the feature on
        /// rebuilds it.
        /// </summary>
        static void Switched(bool on)
        {
            GaveUp = false;
            Reset();
        }

        /// <summary>
        /// Allocates fresh collections instead of clearing so grown capacity is released;
        /// SteppedAside, perFrame, the sweep number and the counters are kept.
        /// </summary>
        static void Reset()
        {
            foreach (var p in pieces.Values)
            {
                // Nulling W on the old records makes a Visit still running on one of them stop
                // before Follow.
                p.W = null;
            }
            pieces = new Dictionary<WearNTear, Piece>(pieces.Comparer);
            buckets = new Dictionary<int, Bucket>();
            active = new List<Piece>();
            built = false;
            windowValid = false;
            refresh = false;
            registrySeen = -1;
            updater = null;
            cursor = 0;
            cycleStart = -1;
            auditAt = 0;
            auditBudget = 0;
            hurry = 0;
            lastGap = 0;
            auditStart = -1;
            ActiveSectors = Sectors = ActivePieces = AllPieces = 0;
            watched = null;
            GameGauges = false;
            Quota = SweepFrames = 0;
            CycleSeconds = SweepSeconds = 0;
        }

        /// <summary>
        /// Resets and stays given up until the feature is switched; UpdatePrefix then lets the
        /// game's pass run.
        /// </summary>
        static void GiveUp(Exception e)
        {
            GaveUp = true;
            Reset();
            EnginePlugin.Log?.LogError("WearNTearActive: internal error, the game's updater runs from now on "
                + "(switch WearNTearActiveSectors off and on to try again): " + e);
        }

        /// <summary>
        /// Registers every live instance; lastGap is set to the current gap so Audit does not start
        /// a hurried walk for pieces Rebuild just skipped.
        /// </summary>
        static void Rebuild(List<WearNTear> all)
        {
            Rebuilds++;
            built = true;
            registrySeen = WearNTearActive.Version;
            refresh = false;
            for (int i = 0; i < all.Count; i++)
            {
                var w = all[i];
                if (w != null && w)
                {
                    Register(w);
                }
            }
            lastGap = all.Count - pieces.Count;
            ActiveSectors = CountActiveSectors();
        }

        /// <summary>Files a new piece in its sector's bucket, stamped with the current cover clock and cycle.</summary>
        static void Register(WearNTear w)
        {
            // A piece reached twice, by the awake finalizer and then by the audit or a rebuild,
            // keeps its first record.
            if (pieces.ContainsKey(w))
            {
                return;
            }
            var view = viewOf(w);
            ZDO zdo = view?.GetZDO();
            // The sector comes from the piece's network object when it has one, otherwise from its
            // position.
            var zone = zdo != null ? zdo.GetSector() : ZoneSystem.GetZone(w.transform.position);
            // Stamping with the current clock and cycle means a new piece gets no cover catch-up
            // for earlier time and is not late on its first visit.
            var piece = new Piece { W = w, View = view, CoverClock = coverClock, Cycle = cycle };
            pieces.Add(w, piece);
            Place(piece, Key(zone), zone);
        }

        /// <summary>
        /// Removes the record from the registry, then the active list, then its bucket; W is nulled
        /// last as the dropped marker.
        /// </summary>
        static void Drop(Piece p)
        {
            pieces.Remove(p.W);
            Deactivate(p);
            Lift(p);
            p.W = null;
            if (pieces.Count == 0)
            {
                Shrink();
            }
        }

        /// <summary>A cycle's churn holds the lists' peak capacity; at rest a world shouldn't.</summary>
        static void Shrink()
        {
            // Also rewinds the cursor and the audit position, since both index into collections
            // that were replaced or may have shrunk.
            pieces = new Dictionary<WearNTear, Piece>(pieces.Comparer);
            buckets = new Dictionary<int, Bucket>();
            active = new List<Piece>();
            cursor = 0;
            auditAt = 0;
        }

        /// <summary>
        /// Creates the sector's bucket on first use with its activity worked out then, appends the
        /// piece, and puts it in or out of the active list to match.
        /// </summary>
        static void Place(Piece p, int key, Vector2s zone)
        {
            Bucket bucket;
            if (!buckets.TryGetValue(key, out bucket))
            {
                bucket = new Bucket(key, zone) { Active = IsActive(key, zone) };
                buckets.Add(key, bucket);
                if (bucket.Active)
                {
                    ActiveSectors++;
                }
            }
            p.Bucket = bucket;
            p.Slot = bucket.Items.Count;
            bucket.Items.Add(p);
            if (bucket.Active)
            {
                Activate(p);
            }
            else
            {
                Deactivate(p);
            }
        }

        /// <summary>
        /// Swap-remove: the bucket's last item takes the lifted slot. Lifting A from [A, B, C]
        /// moves C to slot 0 and leaves [C, B]. When the lifted piece is the last item it swaps
        /// with itself. The active list is not touched here.
        /// </summary>
        static void Lift(Piece p)
        {
            var b = p.Bucket;
            if (b == null)
            {
                return;
            }
            p.Bucket = null;
            var items = b.Items;
            int last = items.Count - 1;
            var moved = items[last];
            items[p.Slot] = moved;
            moved.Slot = p.Slot;
            items.RemoveAt(last);
            // An emptied bucket is removed and the active sector gauge follows it.
            if (last == 0)
            {
                buckets.Remove(b.Key);
                if (b.Active)
                {
                    ActiveSectors--;
                }
            }
        }

        /// <summary>Moves the piece to the bucket of its network sector when that changed, O(1).</summary>
        static void Follow(Piece p, ZDO zdo)
        {
            var zone = zdo.GetSector();
            int key = Key(zone);
            // A piece with no bucket gives null, which never equals a key, so it gets placed.
            if (key == p.Bucket?.Key)
            {
                return;
            }
            Lift(p);
            Place(p, key, zone);
            Moved++;
        }

        /// <summary>Inside the window box or a registered sector.</summary>
        static bool IsActive(int key, Vector2s zone)
        {
            // && binds before ||: a sector is active inside the square box, e.g. center (10, 10)
            // with radius 5 covers x and y 5..15, or when it is registered.
            return windowValid && Math.Abs(zone.x - center.x) <= radius && Math.Abs(zone.y - center.y) <= radius
                || WearNTearActive.Contains(key);
        }

        /// <summary>
        /// Appends at the end of the unswept part unless the piece already has a slot.
        /// </summary>
        static void Activate(Piece p)
        {
            if (p.ActiveSlot >= 0)
            {
                return;
            }
            int i = active.Count;
            p.ActiveSlot = i;
            active.Add(p);
            Activated++;
            // A piece already visited in the current sweep joins the swept prefix at the cursor, so it is not
            // visited twice in one sweep.
            if (p.Swept != sweep)
            {
                return;
            }
            // Example: active [A, B, C, D] with cursor 2 and E already swept: E is appended at 4,
            // swapped with C, giving [A, B, E, D, C] and cursor 3.
            int c = cursor;
            if (c != i)
            {
                var shifted = active[c];
                active[c] = p;
                p.ActiveSlot = c;
                active[i] = shifted;
                shifted.ActiveSlot = i;
            }
            cursor = c + 1;
        }

        /// <summary>
        /// Removes a piece while keeping the swept part [0, cursor) and the unswept rest both
        /// contiguous.
        /// </summary>
        static void Deactivate(Piece p)
        {
            int i = p.ActiveSlot;
            if (i < 0)
            {
                return;
            }
            p.ActiveSlot = -1;
            Deactivated++;
            int last = active.Count - 1;
            if (i < cursor)
            {
                // Fill the hole with the swept prefix's last member, and that slot with the list's last.
                int e = cursor - 1;
                if (i != e)
                {
                    var shifted = active[e];
                    active[i] = shifted;
                    shifted.ActiveSlot = i;
                }
                if (e != last)
                {
                    var moved = active[last];
                    active[e] = moved;
                    moved.ActiveSlot = e;
                }
                cursor = e;
            }
            else if (i != last)
            {
                var moved = active[last];
                active[i] = moved;
                moved.ActiveSlot = i;
            }
            active.RemoveAt(last);
        }

        /// <summary>
        /// Recomputes every bucket's activity for the current window and registry; only buckets
        /// whose flag changed move their pieces.
        /// </summary>
        static void Refresh()
        {
            refresh = false;
            registrySeen = WearNTearActive.Version;
            int n = 0;
            foreach (var b in buckets.Values)
            {
                bool a = IsActive(b.Key, b.Zone);
                if (a)
                {
                    n++;
                }
                if (a != b.Active)
                {
                    b.Active = a;
                    var items = b.Items;
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (a)
                        {
                            Activate(items[i]);
                        }
                        else
                        {
                            Deactivate(items[i]);
                        }
                    }
                }
            }
            ActiveSectors = n;
        }

        /// <summary>
        /// Walks every bucket; used after Rebuild, where Place counted only the buckets it created.
        /// </summary>
        static int CountActiveSectors()
        {
            int n = 0;
            foreach (var b in buckets.Values)
            {
                if (b.Active)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Registers a new piece once it has joined the game's instance list: one index check tells it is there.
        /// </summary>
        static void AwakeFinalizer(WearNTear __instance)
        {
            // Before the first build, Rebuild reads the instance list and will pick the piece up.
            if (!built)
            {
                return;
            }
            try
            {
                var all = WearNTear.GetAllInstances();
                int i = indexOf(__instance);
                // The piece's own index must point back to it; otherwise it is left for the audit
                // to find.
                if (i >= 0 && i < all.Count && ReferenceEquals(all[i], __instance))
                {
                    Register(__instance);
                }
            }
            catch (Exception e)
            {
                GiveUp(e);
            }
        }

        /// <summary>
        /// Takes a destroyed piece out of the registry, the active set and its bucket before the game's cleanup runs.
        /// </summary>
        static void DestroyPrefix(WearNTear __instance)
        {
            if (!built)
            {
                return;
            }
            try
            {
                if (pieces.TryGetValue(__instance, out var piece))
                {
                    Drop(piece);
                }
            }
            catch (Exception e)
            {
                GiveUp(e);
            }
        }

        /// <summary>The prefix: the game's own pass never runs while we own the updater.</summary>
        static bool UpdatePrefix(WearNTearUpdater __instance, bool __runOriginal)
        {
            // Another prefix already skipped the game's method, or the patches are not all in: do
            // nothing.
            if (!__runOriginal || !installed)
            {
                return true;
            }
            // Off or given up: the game's pass runs and Watch keeps the gauges showing its timing.
            if (!Feature.On || GaveUp)
            {
                Watch(__instance, Time.time);
                return true;
            }
            // Real time, which a time scale of zero does not stop, paces the patch checks.
            float rt = Time.realtimeSinceStartup;
            if (rt >= nextPatchCheck)
            {
                nextPatchCheck = rt + PatchCheckSeconds;
                // Only affects outside wear in Outside; it does not make ours step aside.
                var patchOwner = Foreign(Harmony.GetPatchInfo(wearMethod), true);
                if ((patchOwner != null) != wearPatched)
                {
                    WearPatched = wearPatched = patchOwner != null;
                    EnginePlugin.Log?.LogInfo(wearPatched
                        ? "WearNTearActive: " + patchOwner + " patches WearNTear.UpdateWear; owned pieces outside the active set "
                            + "get it every " + OutsideWearCycle.ToString("F0") + " s"
                        : "WearNTearActive: no other mod patches WearNTear.UpdateWear any more");
                }
                // A change either way resets, so taking over again starts from a fresh build.
                bool stepped = OtherModsPatch(out string who);
                if (stepped != SteppedAside)
                {
                    SteppedAside = stepped;
                    Reset();
                    EnginePlugin.Log?.LogWarning(stepped
                        ? "WearNTearActive: " + who + " patches WearNTearUpdater; the game's updater runs while it does"
                        : "WearNTearActive: no other mod patches WearNTearUpdater any more; taking over again");
                }
            }
            if (SteppedAside)
            {
                Watch(__instance, Time.time);
                return true;
            }
            // A second live updater runs the game's pass; once ours is destroyed, the next
            // instance is taken over.
            if (!ReferenceEquals(__instance, updater))
            {
                if (updater)
                {
                    return true;
                }
                updater = __instance;
                TakeOver(__instance);
            }
            try
            {
                Step(__instance);
            }
            catch (Exception e)
            {
                GiveUp(e);
            }
            // Skips the game's pass for this frame, also on the frame GiveUp ran.
            return false;
        }

        /// <summary>Any other mod's patch on WearNTearUpdater.UpdateWearNTear, or its transpiler or IL manipulator on
        /// WearNTearUpdater.Update: ours then steps aside.</summary>
        static bool OtherModsPatch(out string who)
        {
            who = Foreign(Harmony.GetPatchInfo(innerMethod), true) ?? Foreign(Harmony.GetPatchInfo(updateMethod), false);
            return who != null;
        }

        /// <summary>
        /// The owner of the first patch not made by the engine, DorlaVan or its lab.
        /// <paramref name="any"/> is whether prefixes, postfixes and finalizers count, or transpiling is all we need to know.
        /// </summary>
        static string Foreign(Patches info, bool any)
        {
            if (info == null)
            {
                return null;
            }
            // Transpilers and IL manipulators are checked first since they count for both methods.
            foreach (var p in info.Transpilers)
            {
                if (!Ours(p.owner)) { return p.owner; }
            }
            foreach (var p in info.ILManipulators)
            {
                if (!Ours(p.owner)) { return p.owner; }
            }
            if (!any)
            {
                return null;
            }
            foreach (var p in info.Prefixes)
            {
                if (!Ours(p.owner)) { return p.owner; }
            }
            foreach (var p in info.Postfixes)
            {
                if (!Ours(p.owner)) { return p.owner; }
            }
            foreach (var p in info.Finalizers)
            {
                if (!Ours(p.owner)) { return p.owner; }
            }
            return null;
        }

        /// <summary>
        /// The engine, the DorlaVan GUID and any owner starting with the lab prefix count as ours.
        /// </summary>
        static bool Ours(string owner)
        {
            return owner == "valheim.dorlavan.engine" || owner == DorlaVanGuid
                || owner != null && owner.StartsWith("valheim.dorlavan.lab", StringComparison.Ordinal);
        }

        /// <summary>Takes over the updater's timing and quota and starts a new sweep.</summary>
        static void TakeOver(WearNTearUpdater u)
        {
            sleepUntil = sleepUntilOf(u);
            sleepUntilNext = sleepUntilNextOf(u);
            perFrame = Mathf.Clamp(perFrameOf(u), MinQuota, MaxQuota);
            cursor = 0;
            // Bumping the sweep makes every Swept stamp stale, so all active pieces count as
            // unswept.
            sweep++;
            // The next cycle start records no CycleSeconds from stale timing.
            cycleStart = -1;
        }

        /// <summary>
        /// While the game's updater owns the pieces, its quota and sweep timing still show in the gauges.
        /// </summary>
        static void Watch(WearNTearUpdater u, float time)
        {
            float until = sleepUntilOf(u), untilNext = sleepUntilNextOf(u);
            // Only the first updater seen is mirrored while it lives; others are ignored.
            if (!ReferenceEquals(u, watched))
            {
                if (watched)
                {
                    return;
                }
                watched = u;
                watchStart = -1;
                watchSwept = false;
            }
            else if (watchSwept && !until.Equals(watchUntil) && watchStart >= 0)
            {
                SweepSeconds = watchTime - watchStart;
                SweepFrames = watchFrames;
            }
            GameGauges = true;
            Quota = perFrameOf(u);
            watchSwept = false;
            watchUntil = until;
            watchTime = time;
            if (time < until)
            {
                return;
            }
            // Equal sleep times mark a cycle start in the game's updater: record the cycle length
            // and restart the sweep frame count.
            if (untilNext.Equals(until))
            {
                if (watchStart >= 0)
                {
                    CycleSeconds = time - watchStart;
                }
                watchStart = time;
                watchFrames = 0;
                return;
            }
            // Past the sleep time with differing values: a sweep frame of the game's pass.
            watchFrames++;
            watchSwept = true;
        }

        static void Step(WearNTearUpdater updater)
        {
            // Order matters: Window sets the box before Rebuild or Refresh read it, and Audit
            // registers and rebuckets pieces before Run visits them.
            long w0 = Stopwatch.GetTimestamp();
            float time = Time.time;
            float dt = Time.deltaTime;
            var all = WearNTear.GetAllInstances();
            Window();
            if (!built)
            {
                Rebuild(all);
            }
            else if (refresh || registrySeen != WearNTearActive.Version)
            {
                Refresh();
            }
            Audit(all, time, dt);
            Run(updater, time, dt);
            AllPieces = pieces.Count;
            ActivePieces = active.Count;
            Sectors = buckets.Count;
            GameGauges = false;
            Quota = perFrame;
            double ms = (Stopwatch.GetTimestamp() - w0) * 1000.0 / Stopwatch.Frequency;
            Steps++;
            TotalStepMs += ms;
            if (ms > MaxStepMs)
            {
                MaxStepMs = ms;
            }
        }

        /// <summary>The window box around the reference position: the simulation distance (at least 2) plus one zone.</summary>
        static void Window()
        {
            var net = ZNet.instance;
            if (net == null)
            {
                return;
            }
            // The window center is the zone of the network's reference position.
            var zone = ZoneSystem.GetZone(net.GetReferencePosition());
            int distance;
            try
            {
                distance = net.GetSyncedSimulationDistance().TotalSimulationDistance;
            }
            catch (Exception e)
            {
                // Falls back to the stored original distance and warns once.
                distance = SimulationDistance.OriginalDistance.TotalSimulationDistance;
                if (!distanceWarned)
                {
                    distanceWarned = true;
                    EnginePlugin.Log?.LogWarning($"WearNTearActive: no simulation distance ({e.Message}); assuming {distance} zones");
                }
            }
            // Example: simulation distance 4 gives radius 5, an 11 × 11 zone box; distance 1 is
            // raised to 2, giving radius 3.
            int r = Math.Max(distance, 2) + WindowMargin;
            // An unchanged window needs no refresh.
            if (windowValid && zone == center && r == radius)
            {
                return;
            }
            windowValid = true;
            center = zone;
            radius = r;
            refresh = true;
        }

        /// <summary>The game's cycle timing and quota adjustment, over the active pieces only.</summary>
        static void Run(WearNTearUpdater updater, float time, float dt)
        {
            // Sleeping between the end of a sweep and the next cycle start.
            if (time < sleepUntil)
            {
                return;
            }
            if (sleepUntilNext.Equals(sleepUntil))
            {
                // Start of a cycle: set the shared ash wear texture and advance the cover clock.
                sleepUntilNext = time + 1f;
                if (!haveAshTextureId)
                {
                    ashTextureId = Shader.PropertyToID("_AshlandsWearTexture");
                    haveAshTextureId = true;
                }
                Shader.SetGlobalTexture(ashTextureId, updater.m_ashlandsWearTexture);
                // A piece visited every cycle gets about this one frame's delta as cover time; one
                // that missed cycles gets the sum since its stamp.
                coverClock += dt;
                cycle++;
                Cycles++;
                if (cycleStart >= 0)
                {
                    CycleSeconds = time - cycleStart;
                }
                cycleStart = time;
                sweepFrames = 0;
                return;
            }
            sweepFrames++;
            int budget = 0;
            // An empty active list skips the loop, so the sweep ends on its first frame.
            while (budget < perFrame && cursor < active.Count)
            {
                var p = active[cursor++];
                budget++;
                Visit(p, time);
            }
            Visits += budget;
            if (budget > MaxVisitsPerFrame)
            {
                MaxVisitsPerFrame = budget;
            }
            if (cursor < active.Count)
            {
                return;
            }
            // A finished sweep starts the next one and tunes the quota from how far from the
            // one-second mark it ended.
            cursor = 0;
            sweep++;
            // dv is positive when the sweep ended early: ending 0.5 s after the cycle start gives
            // dv 0.5 and lowers the quota by 10; ending 0.3 s late gives dv -0.3 and raises it by
            // 10.
            float dv = sleepUntilNext - time;
            // Within 0.1 s either way the quota stays as it is.
            if (Utils.Abs(dv) >= 0.1f)
            {
                if (dv < -0.8f)
                {
                    perFrame += 20;
                }
                else if (dv < -0.4f)
                {
                    perFrame += 15;
                }
                else if (dv < -0.2f)
                {
                    perFrame += 10;
                }
                else if (dv < 0f)
                {
                    perFrame += 5;
                }
                else if (dv > 0.8f)
                {
                    perFrame -= 20;
                }
                else if (dv > 0.6f)
                {
                    perFrame -= 15;
                }
                else if (dv > 0.3f)
                {
                    perFrame -= 10;
                }
                else if (dv > 0.2f)
                {
                    perFrame -= 5;
                }
            }
            // Sleeping until sleepUntilNext makes the two values equal, which the next call reads
            // as a cycle start.
            sleepUntil = sleepUntilNext;
            perFrame = Mathf.Max(perFrame, MinQuota);
            perFrame = Mathf.Min(perFrame, MaxQuota);
            if (cycleStart >= 0)
            {
                SweepSeconds = time - cycleStart;
            }
            SweepFrames = sweepFrames;
        }

        /// <summary>One piece's turn: its cover catch-up, the game's ash and wear passes, then the bookkeeping.</summary>
        static void Visit(Piece p, float time)
        {
            var w = p.W;
            // A destroyed piece still in the list is dropped on its turn.
            if (!w)
            {
                Drop(p);
                Dead++;
                return;
            }
            // Example: last stamped at a clock of 3.00 and now at 3.05, the piece gets 0.05 s of
            // cover.
            double missed = coverClock - p.CoverClock;
            p.CoverClock = coverClock;
            // A piece visited once per cycle differs by one; stamped at cycle 7 and visited in
            // cycle 9, it missed a whole cycle.
            bool late = cycle - p.Cycle > 1;
            if (late)
            {
                CatchUps++;
            }
            p.Cycle = cycle;
            p.Swept = sweep;
            try
            {
                bool enabled = w.enabled;
                // After missed cycles the snow buildup is reloaded from the network before the cover catch-up.
                if (enabled && late && w.m_snow && p.View is ZNetView view && view.IsValid())
                {
                    w.m_snowBuildup = view.GetZDO().GetFloat(ZDOVars.s_snow, 0f);
                }
                if (enabled && missed > 0)
                {
                    w.UpdateCover((float)missed);
                }
                // The ash material pass runs even when the component is disabled; cover and wear
                // do not.
                w.UpdateAshlandsMaterialValues(time);
                if (enabled)
                {
                    w.UpdateWear(time);
                }
            }
            catch (Exception e)
            {
                // One failing piece is counted and logged, and the sweep continues with the next.
                PieceError(e, w);
            }
            // The calls can destroy the piece, and the destroy prefix then has dropped it.
            if (p.W is null)
            {
                return;
            }
            // Rebucketing after the visit can move the piece out of the active list; it sits
            // before the cursor, which Deactivate handles.
            var zdo = p.View?.GetZDO();
            if (zdo != null)
            {
                Follow(p, zdo);
            }
        }

        /// <summary>
        /// The exactness audit, walking the instance list so every piece is examined within AuditCycle seconds:
        /// it registers pieces the registration missed, drops dead ones, follows pieces whose network sector
        /// moved and gives owned pieces outside the active set their own pass. When the number of unregistered
        /// pieces changes, the whole list is walked in hurried batches.
        /// </summary>
        static void Audit(List<WearNTear> all, float time, float dt)
        {
            int n = all.Count;
            int gap = n - pieces.Count;
            // A changed count of unregistered instances starts a hurried walk of the whole list.
            if (gap != lastGap)
            {
                lastGap = gap;
                if (gap != 0)
                {
                    hurry = n;
                }
            }
            // An empty list rewinds the position and does no work.
            if (n == 0)
            {
                auditAt = 0;
                return;
            }
            int budget;
            if (hurry > 0)
            {
                budget = Math.Min(hurry, AuditHurryPerFrame);
                hurry -= budget;
            }
            else
            {
                // Capping the frame delta at 0.25 s keeps one long frame from building a huge
                // batch; the fraction carries to the next frame.
                auditBudget += n * Mathf.Min(dt, 0.25f) / AuditCycle;
                budget = (int)auditBudget;
                auditBudget -= budget;
                budget = Math.Min(budget, Math.Min(n, AuditMaxPerFrame));
            }
            for (int k = 0; k < budget; k++)
            {
                // Wrapping past the end records how long the pass took and starts the next from
                // index 0.
                if (auditAt >= all.Count)
                {
                    if (auditStart >= 0)
                    {
                        AuditSeconds = time - auditStart;
                    }
                    auditStart = time;
                    auditAt = 0;
                    if (all.Count == 0)
                    {
                        break;
                    }
                }
                AuditOne(all[auditAt++], time);
            }
        }

        static void AuditOne(WearNTear w, float time)
        {
            // A null slot in the instance list is skipped.
            if (w is null)
            {
                return;
            }
            if (!pieces.TryGetValue(w, out var p))
            {
                // A live piece the registration missed is registered now and counted.
                if (w)
                {
                    Register(w);
                    Missed++;
                }
                return;
            }
            // Active pieces get their passes from Run; the audit only checks the others.
            if (p.ActiveSlot >= 0)
            {
                return;
            }
            if (!w)
            {
                Drop(p);
                Dead++;
                return;
            }
            var view = p.View;
            ZDO zdo = view?.GetZDO();
            // Without a network object there is no sector to follow and no ownership to check.
            if (zdo == null)
            {
                return;
            }
            Follow(p, zdo);
            // Follow can move the piece into an active sector, in which case Run handles it from
            // now on.
            if (p.ActiveSlot < 0)
            {
                Outside(p, p.W, view, zdo, time);
            }
        }

        /// <summary>
        /// An outside piece's own pass. An owned piece gets UpdateWear when its support differs from its maximum
        /// both locally and on the network, or every OutsideWearCycle seconds while another mod patches
        /// WearNTear.UpdateWear. UpdateAshlandsMaterialValues runs on every audit of the piece.
        /// </summary>
        static void Outside(Piece p, WearNTear w, ZNetView view, ZDO zdo, float time)
        {
            try
            {
                if (w.enabled && view.IsOwner())
                {
                    float max = maxSupportOf(w), support = supportOf(w);
                    // The network default is NaN, which never equals max, so a missing value
                    // counts as differing.
                    bool due = !support.Equals(max) && !zdo.GetFloat(ZDOVars.s_support, float.NaN).Equals(max);
                    if (due || wearPatched && time >= p.NextWear)
                    {
                        // Either path pushes the next timed pass OutsideWearCycle seconds ahead.
                        p.NextWear = time + OutsideWearCycle;
                        w.UpdateWear(time);
                        if (due)
                        {
                            OutsideWear++;
                        }
                        else
                        {
                            OutsideModWear++;
                        }
                    }
                }
                w.UpdateAshlandsMaterialValues(time);
            }
            catch (Exception e)
            {
                PieceError(e, w);
            }
        }

        static void PieceError(Exception e, WearNTear w)
        {
            Errors++;
            // Only the first ten errors are logged, the tenth saying so; later ones are just
            // counted.
            if (Errors <= 10)
            {
                string name;
                // Getting the name is itself guarded, since the piece may be destroyed or failing.
                try { name = w ? w.name : "a destroyed piece"; } catch { name = "a piece"; }
                EnginePlugin.Log?.LogWarning("WearNTearActive: " + name + " threw in the game's own update; skipped, the sweep goes on "
                    + "(the game's updater would stop on it every frame)" + (Errors == 10 ? "; further ones are only counted" : "") + ": " + e.ToString());
            }
        }
    }
}
