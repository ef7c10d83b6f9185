using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    /// <summary>
    /// Takes over SlowUpdater's pass with a budget per frame: the objects around the player
    /// first, then the zones handed in through <see cref="ExtraNearZones"/>, then every other
    /// loaded SlowUpdate.
    /// </summary>
    [EngineModule]
    public static class SlowUpdaterBudgetModule
    {
        /// <summary>
        /// Fills in the zones, each with a radius, whose objects get a pass of their own.
        /// </summary>
        /// <remarks>
        /// Called once at the start of every cores' pass. Objects already in the near pass are
        /// left to it; where covers overlap, a zone goes to the nearest core.
        /// </remarks>
        public static Action<List<NearCore>> ExtraNearZones;

        /// <summary>
        /// While true, near updates of objects not last handed out by the cores' or the
        /// full pass run with <see cref="GameLatch"/> up.
        /// </summary>
        public static bool KeepNearLatch;

        /// <summary>Up while a latched near update runs.</summary>
        internal static bool GameLatch;

        /// <summary>Seconds the last near pass took from start to start.</summary>
        internal static float NearCycle;
        /// <summary>Seconds the last full pass took from start to start.</summary>
        internal static float AllCycle;
        /// <summary>Seconds the last cores' pass took from start to start.</summary>
        internal static float CoreCycle;
        /// <summary>Objects in the current near pass.</summary>
        internal static int NearCount;
        /// <summary>Objects in the current cores' pass.</summary>
        internal static int CoreCount;

        private static Feature s_feature;

        // Offers each pass may hand out per frame.
        private const int PerFrame = 100;

        private const float Wait = 0.1f; // pause between two rounds of a pass

        private static Dictionary<SlowUpdate, Entry> s_entries =
            new Dictionary<SlowUpdate, Entry>(new ByReference());

        private static Dictionary<Vector2s, List<Entry>> s_buckets = new Dictionary<Vector2s, List<Entry>>();

        private static readonly List<Entry> s_near = new List<Entry>();

        private static int s_nearAt;

        private static bool s_nearWaiting = true;

        private static float s_nearSince = float.NegativeInfinity;

        private static int s_nearPass; // against Entry.NearPass

        private static float s_nearStarted = -1f;

        private static readonly List<Entry> s_core = new List<Entry>();

        private static readonly List<NearCore> s_cores = new List<NearCore>(); // collecting's scratch

        private static int s_coreAt;

        private static bool s_coreWaiting = true;

        private static float s_coreSince = float.NegativeInfinity;

        private static int s_corePass; // against Entry.CorePass

        private static float s_coreStarted = -1f;

        private static int s_allAt;

        private static bool s_allWaiting;

        private static float s_allSince;

        private static float s_allStarted = -1f;

        private static bool s_hookWarned; // one throw, one warning

        private static int s_frame = -1; // Time.frameCount the budget's frame was spent on

        private static FieldInfo s_current;

        private static bool On
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return s_feature != null && s_feature.On; }
        }

        private static void Install(Harmony harmony)
        {
            var loop = AccessTools.EnumeratorMoveNext(
                AccessTools.Method(typeof(SlowUpdater), "UpdateLoop"));
            s_current = loop == null ? null : AccessTools.Field(loop.DeclaringType, "<>2__current");
            if (loop == null || s_current == null)
            {
                EnginePlugin.Log.LogWarning(
                    "SlowUpdaterBudget: SlowUpdater.UpdateLoop not found as expected, left as it is.");
                return;
            }
            // Patch as we go; on a throw, undo what is already patched and rethrow,
            // so the module is inert rather than half on
            var patched = new List<KeyValuePair<MethodBase, MethodInfo>>();
            try
            {
                // Each patch is recorded once applied, so a throw undoes only those.
                Patch(harmony, patched, loop, "LoopStep", prefix: true);
                Patch(harmony, patched, AccessTools.Method(typeof(SlowUpdate), "OnDestroy"), "BeforeDestroy", prefix: true);
                Patch(harmony, patched, AccessTools.Method(typeof(SlowUpdate), "Awake"), "AfterAwake", prefix: false);
            }
            catch
            {
                foreach (var p in patched)
                {
                    // A failed unpatch is logged and the rest are still undone.
                    try { harmony.Unpatch(p.Key, p.Value); }
                    catch (Exception e) { EnginePlugin.Log.LogError($"SlowUpdaterBudget: {p.Key.DeclaringType?.Name}.{p.Key.Name} could not be unpatched (left inert): {e}"); }
                }
                throw;
            }
            // Until the feature is registered On is false, so the patches already in place pass
            // every call through to the game's code.
            s_feature = Features.Register("SlowUpdaterBudget", true,
                "SlowUpdater visits the objects around the player at the game's own pace however many far-area objects are loaded.");
            s_feature.Switched += Switched;
        }

        private static void Patch(Harmony harmony, List<KeyValuePair<MethodBase, MethodInfo>> done,
            MethodBase original, string patch, bool prefix)
        {
            if (original == null)
            {
                throw new MissingMethodException("SlowUpdaterBudget: a SlowUpdate method for " + patch + " not found");
            }
            // The patch is the private static method of this class with that name.
            var replacement = AccessTools.DeclaredMethod(typeof(SlowUpdaterBudgetModule), patch);
            var method = new HarmonyMethod(replacement);
            if (prefix) { harmony.Patch(original, prefix: method); }
            else { harmony.Patch(original, postfix: method); }
            done.Add(new KeyValuePair<MethodBase, MethodInfo>(original, replacement));
        }

        private sealed class ByReference : IEqualityComparer<SlowUpdate>
        {
            /// <summary>
            /// Equality by reference only, not by whatever Equals the type defines, so a destroyed
            /// instance is still found and removed.
            /// </summary>
            public bool Equals(SlowUpdate a, SlowUpdate b) { return ReferenceEquals(a, b); }
            public int GetHashCode(SlowUpdate o) { return RuntimeHelpers.GetHashCode(o); }
        }

        private sealed class Entry
        {
            public SlowUpdate Obj;
            public Vector2s Zone;
            public int Slot; // index into its bucket, for O(1) removal
            public int NearPass;
            public int CorePass;
            public Vector2s CoreZone; // valid while CorePass is the current one
            public byte Last; // 1: last handed out by the near pass, 2: by the cores' or the full pass
            public bool Alive;
        }

        /// <summary>
        /// A zone whose objects get their update in the cores' pass, handed in through
        /// <see cref="ExtraNearZones"/>.
        /// </summary>
        public struct NearCore
        {
            /// <summary>The cover's centre; its objects are updated against this zone.</summary>
            public Vector2s Zone;

            /// <summary>
            /// The cover's radius in zones around <see cref="Zone"/>; below zero counts as zero.
            /// </summary>
            public int Radius;
        }

        // Switching either way drops every entry; on, every live instance is filed again.
        static void Switched(bool on)
        {
            foreach (Entry e in s_entries.Values) { e.Alive = false; e.Obj = null; }
            s_entries.Clear();
            s_buckets.Clear();
            s_near.Clear();
            s_nearAt = 0;
            s_nearPass++;
            s_nearWaiting = true;
            s_nearSince = float.NegativeInfinity;
            s_allAt = 0;
            // The full pass starts again from index 0 on the next frame, without waiting.
            s_allWaiting = false;
            s_core.Clear();
            s_coreAt = 0;
            s_corePass++;
            s_coreWaiting = true;
            s_coreSince = float.NegativeInfinity;
            GameLatch = false;
            // With -1 the first round after a switch records no cycle time.
            s_coreStarted = s_allStarted = s_nearStarted = -1f;
            CoreCycle = AllCycle = NearCycle = 0f;
            NearCount = CoreCount = 0;
            if (!on) { return; }
            foreach (SlowUpdate su in SlowUpdate.GetAllInstaces())
            {
                if (su != null) { Register(su); }
            }
        }

        static void AfterAwake(SlowUpdate __instance)
        {
            if (!On) { return; }
            Register(__instance);
        }

        static void BeforeDestroy(SlowUpdate __instance)
        {
            Entry e;
            // While nothing is filed, for instance with the feature off, the lookup is skipped.
            if (s_entries.Count == 0 || !s_entries.TryGetValue(__instance, out e)) { return; }
            s_entries.Remove(__instance);
            Lift(e);
            // Passes that still list the entry skip it from here on.
            e.Alive = false;
            e.Obj = null;
            if (s_entries.Count == 0) { Shrink(); }
        }

        // The collections keep their capacity; once the last entry is gone they start afresh.
        static void Shrink()
        {
            // Dictionaries are replaced rather than cleared because Clear keeps their capacity;
            // the comparer is kept so lookups stay by reference.
            s_entries = new Dictionary<SlowUpdate, Entry>(s_entries.Comparer);
            s_buckets = new Dictionary<Vector2s, List<Entry>>();
            s_near.Clear();
            s_near.TrimExcess();
            s_core.Clear();
            s_core.TrimExcess();
        }

        // Idempotent.
        static void Register(SlowUpdate su)
        {
            if (s_entries.ContainsKey(su)) { return; }
            // -1 matches no pass counted so far, so a new entry belongs to no pass until it is
            // collected.
            var e = new Entry { Obj = su, Alive = true, NearPass = -1, CorePass = -1 };
            s_entries.Add(su, e);
            // Filed under the zone it stands in at Awake; Follow moves it later.
            Place(e, ZoneSystem.GetZone(su.transform.position));
        }

        static void Place(Entry e, Vector2s zone)
        {
            e.Zone = zone;
            List<Entry> bucket;
            if (!s_buckets.TryGetValue(zone, out bucket)) { s_buckets.Add(zone, bucket = new List<Entry>()); }
            e.Slot = bucket.Count;
            bucket.Add(e);
        }

        static void Lift(Entry e)
        {
            List<Entry> bucket;
            if (!s_buckets.TryGetValue(e.Zone, out bucket)) { return; }
            int last = bucket.Count - 1;
            Entry moved = bucket[last];
            // Swap with the last entry and drop the tail; when e is the last one, moved is e
            // itself and this write changes nothing.
            bucket[e.Slot] = moved;
            moved.Slot = e.Slot;
            bucket.RemoveAt(last);
            // An emptied bucket is dropped, so s_buckets holds only zones with objects in them.
            if (last == 0) { s_buckets.Remove(e.Zone); }
        }

        // Moves an entry to the bucket of the zone its object now stands in.
        static void Follow(Entry e)
        {
            Vector2s z = ZoneSystem.GetZone(e.Obj.transform.position);
            if (z == e.Zone) { return; }
            Lift(e);
            Place(e, z);
        }

        // Replaces the game's loop step: the loop yields one frame at a time and the
        // budget runs once a frame however many times it is stepped
        static bool LoopStep(object __instance, ref bool __result)
        {
            if (!On) { return true; }
            // Keeping the result true keeps the coroutine alive, and a null current means a plain
            // yield, so Unity steps it again on the next frame.
            __result = true;
            s_current.SetValue(__instance, null);
            // The loop can be stepped more than once in a frame; this guard keeps the whole budget
            // to one Step per frame.
            if (Time.frameCount != s_frame) { s_frame = Time.frameCount; Step(); }
            return false;
        }

        static void Step()
        {
            ZNet znet = ZNet.instance;
            // Without a ZNet nothing is updated, and the game's own loop body is still skipped
            // because LoopStep returns false.
            if (znet == null) { return; }
            float time = Time.time;
            Vector2s zone = ZoneSystem.GetZone(znet.GetReferencePosition());
            StepNear(znet, time, zone);
            StepCores(time);
            StepAll(time, zone);
        }

        // The objects within the simulation distance of the reference position.
        static void StepNear(ZNet znet, float time, Vector2s zone)
        {
            if (s_nearWaiting)
            {
                // s_nearSince starts at negative infinity, so the first collect happens at once.
                if (time - s_nearSince < Wait) { return; }
                s_nearWaiting = false;
                Collect(zone, znet.GetSyncedSimulationDistance().TotalSimulationDistance);
                if (s_nearStarted >= 0f) { NearCycle = time - s_nearStarted; }
                s_nearStarted = time;
                NearCount = s_near.Count;
            }
            // The end is noticed the frame after the last batch, and the pass then waits Wait
            // seconds before collecting again.
            if (s_nearAt >= s_near.Count)
            {
                s_nearWaiting = true;
                s_nearSince = time;
                return;
            }
            int offered = 0;
            // Dead entries are passed over without using up an offer.
            while (offered < PerFrame && s_nearAt < s_near.Count)
            {
                Entry e = s_near[s_nearAt++];
                if (!e.Alive) { continue; }
                // The object may have moved; refiling it puts it in the right bucket for the next
                // collect.
                Follow(e);
                offered++;
                // Read before Last is overwritten: latch only where the cores' or the full pass
                // did not hand the object out last.
                bool latch = KeepNearLatch && e.Last != 2;
                e.Last = 1;
                if (!latch)
                {
                    e.Obj.SUpdate(time, zone);
                    continue;
                }
                GameLatch = true;
                // The latch comes down even if SUpdate throws.
                try { e.Obj.SUpdate(time, zone); }
                finally { GameLatch = false; }
            }
        }

        // The objects in the zones handed in through ExtraNearZones, each against its core's zone.
        static void StepCores(float time)
        {
            if (s_coreWaiting)
            {
                if (time - s_coreSince < Wait) { return; }
                s_coreWaiting = false;
                CollectCores();
                // CoreCycle is measured only between rounds that had objects; an empty round
                // restarts the timing.
                if (s_core.Count > 0)
                {
                    if (s_coreStarted >= 0f) { CoreCycle = time - s_coreStarted; }
                    s_coreStarted = time;
                }
                else
                {
                    s_coreStarted = -1f;
                }
                CoreCount = s_core.Count;
            }
            if (s_coreAt >= s_core.Count)
            {
                s_coreWaiting = true;
                s_coreSince = time;
                return;
            }
            int offered = 0;
            while (offered < PerFrame && s_coreAt < s_core.Count)
            {
                Entry e = s_core[s_coreAt++];
                // The near pass may have collected again since this list was built; an entry it
                // now holds is left to it.
                if (!e.Alive || e.NearPass == s_nearPass) { continue; }
                Follow(e);
                offered++;
                e.Last = 2;
                e.Obj.SUpdate(time, e.CoreZone);
            }
        }

        static void CollectCores()
        {
            s_core.Clear();
            s_coreAt = 0;
            // Same for CorePass; with no hook the round is empty and every earlier CorePass mark
            // is stale.
            s_corePass++;
            Action<List<NearCore>> hook = ExtraNearZones;
            if (hook == null) { return; }
            s_cores.Clear();
            try
            {
                hook(s_cores);
            }
            catch (Exception e)
            {
                // A hook that throws has its partial list thrown away along with it.
                s_cores.Clear();
                if (!s_hookWarned)
                {
                    // Never reset, so even across switches only the first throw is logged.
                    s_hookWarned = true;
                    EnginePlugin.Log.LogWarning(
                        "SlowUpdaterBudget: ExtraNearZones threw, no cores' pass this time (logged once): " + e);
                }
            }
            for (int i = 0; i < s_cores.Count; i++)
            {
                NearCore core = s_cores[i];
                // A negative radius such as -3 covers only the core's own zone.
                int radius = Math.Max(0, core.Radius);
                // A square cover: radius 2 around zone (5,5) walks x and y from 3 to 7, 25 zones.
                for (int y = core.Zone.y - radius; y <= core.Zone.y + radius; y++)
                {
                    for (int x = core.Zone.x - radius; x <= core.Zone.x + radius; x++)
                    {
                        var z = new Vector2s(x, y);
                        List<Entry> bucket;
                        // A zone claimed by a nearer core is skipped, so each zone, and each
                        // object in it, goes to at most one core per round.
                        if (!s_buckets.TryGetValue(z, out bucket) || NearerCore(i, z)) { continue; }
                        foreach (Entry e in bucket)
                        {
                            if (e.NearPass == s_nearPass) { continue; }
                            e.CorePass = s_corePass;
                            e.CoreZone = core.Zone;
                            s_core.Add(e);
                        }
                    }
                }
            }
        }

        // Whether another core covers the zone and stands nearer to it, ties going to the earlier core.
        static bool NearerCore(int index, Vector2s z)
        {
            // Largest axis offset, matching the square cover: zone (7,4) against core (5,5) is
            // max(2,1) = 2 away.
            int own = Math.Max(Math.Abs(z.x - s_cores[index].Zone.x), Math.Abs(z.y - s_cores[index].Zone.y));
            for (int i = 0; i < s_cores.Count; i++)
            {
                if (i == index) { continue; }
                NearCore other = s_cores[i];
                int distance = Math.Max(Math.Abs(z.x - other.Zone.x), Math.Abs(z.y - other.Zone.y));
                // Another core competes only for zones inside its own cover.
                if (distance > Math.Max(0, other.Radius)) { continue; }
                if (distance < own || (distance == own && i < index)) { return true; }
            }
            return false;
        }

        static void Collect(Vector2s zone, int radius)
        {
            s_near.Clear();
            s_nearAt = 0;
            // Bumping the counter makes every earlier NearPass mark stale without touching the
            // entries.
            s_nearPass++;
            for (int y = zone.y - radius; y <= zone.y + radius; y++)
            {
                for (int x = zone.x - radius; x <= zone.x + radius; x++)
                {
                    List<Entry> bucket;
                    if (!s_buckets.TryGetValue(new Vector2s(x, y), out bucket)) { continue; }
                    foreach (Entry e in bucket)
                    {
                        e.NearPass = s_nearPass;
                        s_near.Add(e);
                    }
                }
            }
        }

        // Every loaded instance the near and the cores' passes leave out.
        static void StepAll(float time, Vector2s zone)
        {
            List<SlowUpdate> all = SlowUpdate.GetAllInstaces();
            if (s_allWaiting)
            {
                if (time - s_allSince < Wait) { return; }
                s_allWaiting = false;
                s_allAt = 0;
                if (s_allStarted >= 0f) { AllCycle = time - s_allStarted; }
                s_allStarted = time;
            }
            if (s_allAt >= all.Count)
            {
                s_allWaiting = true;
                s_allSince = time;
                return;
            }
            for (int offered = 0; offered < PerFrame && s_allAt < all.Count; offered++)
            {
                SlowUpdate su = all[s_allAt++];
                Entry e;
                if (s_entries.TryGetValue(su, out e))
                {
                    // Objects skipped here still use up an offer, unlike dead entries in the other
                    // two passes.
                    if (e.NearPass == s_nearPass || e.CorePass == s_corePass) { continue; }
                    Follow(e);
                    e.Last = 2;
                }
                // An instance with no entry is still updated, against the reference zone.
                su.SUpdate(time, zone);
            }
        }
    }
}
