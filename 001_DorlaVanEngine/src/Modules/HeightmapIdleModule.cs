using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    /// <summary>
    /// Keeps idle heightmaps off Unity's MonoUpdaters LateUpdate list.
    ///
    /// MonoUpdaters.CustomLateUpdate walks every attached updater and skips the ones that have nothing to do: a
    /// Heightmap's body starts with `if (m_doLateUpdate == 0) return;`. m_doLateUpdate is 2 while a rebuild of the
    /// heightmap is queued and 0 while it is idle. In a settled world every loaded heightmap is idle, so the dispatch
    /// only pays for walking the list.
    ///
    /// This module hands the dispatch a list of just the heightmaps that have a job. Poke is caught so that a rebuild
    /// queued while filtering is on joins the queue, and the queue is rebuilt from a scan every two seconds and
    /// whenever a Heightmap is enabled. While a foreign CustomLateUpdate patch is installed the module stands down and
    /// the vanilla dispatch runs.
    ///
    /// When the host sets PlaceOf, heightmaps it reports as Far are held out of the pass and rebuilt afterwards, one
    /// at least per frame and more while the pass is within FarBudgetMs; heightmaps reported as Unloading are held
    /// out for a short while so their rebuild is not spent on a tile that is being destroyed. The same hook keeps
    /// unloading heightmaps, and far ones away from any snapper, out of Heightmap.ForceGenerateAll.
    ///
    /// With HeightmapPark on, idle heightmap components are disabled so Unity stops calling their LateUpdate.
    /// </summary>
    [EngineModule]
    public static class HeightmapIdleModule
    {
        /// <summary>
        /// Any value PlaceOf returns outside these three is treated as Near.
        /// </summary>
        public enum Place { Near, Far, Unloading }

        /// <summary>
        /// Idle replaces the dispatch list; Park toggles components. The two work independently.
        /// </summary>
        internal static readonly Feature Idle = Features.Register("HeightmapIdle", true,
            "MonoUpdaters calls CustomLateUpdate only on heightmaps that have a queued rebuild instead of on every loaded heightmap every frame.");

        internal static readonly Feature Park = Features.Register("HeightmapPark", false,
            "Experimental: disable idle heightmap components so Unity stops calling their LateUpdate (heightmap.enabled reads false while idle).");

        const float SweepSeconds = 2f;
        const float ParkSweepSeconds = 0.5f;
        const float ForeignCheckSeconds = 10f;
        const int ParksPerFrame = 128;

        // Harmony owner prefix of this mod's own patches; they do not count as foreign.
        const string LabOwners = "valheim.dorlavan.lab";

        static readonly HashSet<Heightmap> s_pending = new HashSet<Heightmap>(new ByReference());
        static readonly List<IMonoUpdater> s_due = new List<IMonoUpdater>();
        static readonly List<IMonoUpdater> s_none = new List<IMonoUpdater>();
        static readonly HashSet<Heightmap> s_parked = new HashSet<Heightmap>(new ByReference());
        static readonly List<Heightmap> s_toPark = new List<Heightmap>();
        static readonly List<Heightmap> s_temp = new List<Heightmap>();

        // Time budget for the far rebuilds that follow the pass, measured against the pass clock.
        public static double FarBudgetMs = 2.0;

        static List<IMonoUpdater> s_instances;
        static System.Reflection.MethodInfo s_customLateUpdate, s_lateUpdate, s_onEnable, s_onDisable;
        static Action<Heightmap> s_callOnDisable;
        static bool s_filtering;
        static float s_nextSweep;
        static bool s_toggling;
        static float s_nextParkSweep;
        static bool s_foreignLate;
        static bool s_foreignToggle;
        static float s_nextForeignCheck;
        static bool s_installed;

        // Filled by the host: where a heightmap at the given position stands relative to the player.
        public static Func<Vector3, Place> PlaceOf;

        // How long a PlaceOf that threw is not asked again: a broken hook would otherwise throw once per heightmap
        // per frame while Idle is on.
        const float HookRetrySeconds = 10f;

        // How long a heightmap PlaceOf reported as Unloading is held before it is asked again.
        const float UnloadingRecheckSeconds = 0.5f;

        // Heightmaps whose update flag is cleared for the length of a ForceGenerateAll call and restored afterwards.
        static int s_forceDepth;
        static AccessTools.FieldRef<List<SnapToGround>> s_snappers;
        static bool s_snapping;

        static readonly List<Heightmap> s_hidden = new List<Heightmap>();
        static readonly HashSet<int> s_snapZones = new HashSet<int>();
        public static long ForceHidden, ForceDeferred;

        // Held Far heightmaps, in the order the walks announced them, and which of them this walk has reported.
        static readonly List<Heightmap> s_farOrder = new List<Heightmap>();
        static readonly HashSet<Heightmap> s_farIn = new HashSet<Heightmap>(new ByReference());
        static readonly HashSet<Heightmap> s_farSeen = new HashSet<Heightmap>(new ByReference());

        // Heightmaps PlaceOf reported Unloading, with the unscaled time of the first such reply.
        static Dictionary<Heightmap, float> s_unloading = new Dictionary<Heightmap, float>(new ByReference());
        static Dictionary<Heightmap, float> s_unloadingNext = new Dictionary<Heightmap, float>(new ByReference());
        public static long FarRebuilds, FarHeld, UnloadingHeld, UnloadedUnbuilt;
        public static long PassRebuilds;
        public static double PassMs, FarMs, PassMsMax, FarMsMax;
        public static long HookCalls, HookErrors;

        static bool s_passOpen;
        static int s_passCount;
        static readonly Stopwatch s_passClock = new Stopwatch();

        public static int Pending { get { return s_pending.Count; } }
        public static int Parked { get { return s_parked.Count; } }
        public static int FarQueued { get { return s_farOrder.Count; } }
        public static int UnloadingQueued { get { return s_unloading.Count; } }

        static Func<Vector3, Place> s_brokenHook;
        static float s_brokenAt;

        public static string Describe()
            => $"idle filtering {s_filtering} (pending {s_pending.Count}, foreign CustomLateUpdate patches {s_foreignLate}), " +
               $"parked {s_parked.Count} (queued {s_toPark.Count}, foreign toggle patches {s_foreignToggle}); " +
               $"far hook {(PlaceOf != null ? "set" : "unset")}: rebuilt in the pass {PassRebuilds}, far {FarRebuilds} ({FarMs:0} ms, slowest {FarMsMax:0.0}), far held {FarHeld} (queued now {s_farOrder.Count}), " +
               $"unloading held {UnloadingHeld} (now {s_unloading.Count}, destroyed unbuilt {UnloadedUnbuilt}), kept out of ForceGenerateAll {ForceHidden} unloading and {ForceDeferred} far, " +
               $"slowest pass {PassMsMax:0.0} ms, hook errors {HookErrors}";

        static void Install(Harmony harmony)
        {
            s_instances = Heightmap.Instances;
            var own = typeof(HeightmapIdleModule);
            s_customLateUpdate = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.CustomLateUpdate));
            s_lateUpdate = AccessTools.Method(typeof(Heightmap), "LateUpdate");
            s_onEnable = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.OnEnable));
            s_onDisable = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.OnDisable));

            harmony.Patch(AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Poke)),
                postfix: new HarmonyMethod(own, nameof(Poked)));
            harmony.Patch(s_onEnable,
                prefix: new HarmonyMethod(own, nameof(EnableBefore)) { priority = Priority.First },
                postfix: new HarmonyMethod(own, nameof(EnableAfter)));
            harmony.Patch(s_onDisable,
                prefix: new HarmonyMethod(own, nameof(DisableBefore)) { priority = Priority.First });
            harmony.Patch(AccessTools.Method(typeof(Heightmap), nameof(Heightmap.OnDestroy)),
                prefix: new HarmonyMethod(own, nameof(DestroyBefore)) { priority = Priority.First });
            s_callOnDisable = AccessTools.MethodDelegate<Action<Heightmap>>(s_onDisable);
            harmony.Patch(AccessTools.Method(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomLateUpdate)),
                prefix: new HarmonyMethod(own, nameof(LateUpdatePass)) { priority = Priority.First },
                postfix: new HarmonyMethod(own, nameof(LateUpdatePassDone)));

            // Set before the optional patches, so their failure does not stop parking from queuing
            // newly enabled heightmaps.
            s_installed = true;

            // Forced rebuilds skip held heightmaps; without these patches they rebuild them as the game does.
            try
            {
                harmony.Patch(AccessTools.Method(typeof(Heightmap), nameof(Heightmap.ForceGenerateAll)),
                    prefix: new HarmonyMethod(own, nameof(ForceBefore)), finalizer: new HarmonyMethod(own, nameof(ForceAfter)));
                s_snappers = AccessTools.StaticFieldRefAccess<List<SnapToGround>>(
                    AccessTools.Field(typeof(SnapToGround), nameof(SnapToGround.m_allSnappers)));
                harmony.Patch(AccessTools.Method(typeof(SnapToGround), nameof(SnapToGround.SnappAll)),
                    prefix: new HarmonyMethod(own, nameof(SnapBefore)), finalizer: new HarmonyMethod(own, nameof(SnapAfter)));
            }
            catch (Exception ex)
            {
                // Without the accessor, SnapBefore never marks snapping, so far heightmaps are
                // never deferred.
                s_snappers = null;
                EnginePlugin.Log?.LogWarning("HeightmapIdle: Heightmap.ForceGenerateAll or SnapToGround.SnappAll not patched, " +
                                             "they rebuild held far heightmaps as well: " + ex.Message);
            }

            // A switch reruns the foreign-patch check on the next pass; switching Park on queues every heightmap for
            // parking, switching it off unparks them all.
            Idle.Switched += _ => s_nextForeignCheck = 0;
            Park.Switched += on =>
            {
                s_nextForeignCheck = 0;
                if (on) QueueAll(); else UnparkAll();
            };
        }

        static void LateUpdatePass(ref List<IMonoUpdater> source)
        {
            s_passOpen = false;
            // Only the heightmap list is filtered. Calls for other updater lists run untouched,
            // and s_passOpen is cleared first so the postfix does nothing after them.
            if (!ReferenceEquals(source, s_instances)) return;

            s_passClock.Restart();
            float now = Time.unscaledTime;

            // Another mod's CustomLateUpdate patch must be called every frame, so the filter stands down while one
            // is installed; another mod's Enable/Disable or LateUpdate patch stops parking.
            if (now >= s_nextForeignCheck)
            {
                s_nextForeignCheck = now + ForeignCheckSeconds;
                bool foreignToggle;
                try
                {
                    s_foreignLate = Foreign(s_customLateUpdate, transpilersToo: true);
                    foreignToggle = Foreign(s_onEnable, transpilersToo: false) ||
                                    Foreign(s_onDisable, transpilersToo: false) ||
                                    Foreign(s_lateUpdate, transpilersToo: true);
                }
                catch (Exception ex)
                {
                    EnginePlugin.Log?.LogWarning("HeightmapIdle: reading Harmony patch info failed, idle heightmaps are " +
                                                 "called as in the game: " + ex.Message);
                    // When patch info cannot be read, both checks count as foreign, so the filter
                    // and parking stand down.
                    s_foreignLate = foreignToggle = true;
                }
                // A foreign toggle patch that went away means every heightmap is queued for
                // parking again.
                if (s_foreignToggle && !foreignToggle && Park.On) QueueAll(); // another mod stopped managing state: park again
                s_foreignToggle = foreignToggle;
            }

            if (s_parked.Count > 0 || s_toPark.Count > 0) ParkStep(now);

            bool filter = Idle.On && !s_foreignLate;
            if (filter != s_filtering)
            {
                s_filtering = filter;
                s_pending.Clear();
                // On a switch, held far and unloading heightmaps are released and dispatched
                // normally.
                ForgetHeld(); // a rebuild still waiting gets its own call again, far or not
                if (filter) Sweep();
            }
            if (filter)
            {
                var dueList = Due(now);
                // The ref parameter swaps the list the original walks, so vanilla dispatch runs
                // only over the returned heightmaps. The list object is reused every frame.
                source = dueList;
                s_passCount = dueList.Count;
                // The postfix does work only when something was handed out or far heightmaps are
                // waiting. An empty pass with far work still opens it.
                s_passOpen = dueList.Count > 0 || s_farOrder.Count > 0;
            }
        }

        /// <summary>
        /// __runOriginal is false when another prefix skipped the dispatch. Held far heightmaps
        /// then stay queued for the next frame rather than being rebuilt on their own.
        /// </summary>
        static void LateUpdatePassDone(float deltaTime, bool __runOriginal)
        {
            if (!s_passOpen) return;
            s_passOpen = false;
            if (__runOriginal)
            {
                PassRebuilds += s_passCount;
                if (s_farOrder.Count > 0) RunFar(deltaTime);
            }
            double spent = s_passClock.Elapsed.TotalMilliseconds;
            PassMs += spent;
            if (spent > PassMsMax) PassMsMax = spent;
        }

        // Collects the heightmaps with a queued rebuild, holding back the ones PlaceOf reports as Far or Unloading.
        static List<IMonoUpdater> Due(float now)
        {
            // The periodic sweep picks up rebuilds flagged without going through Poke.
            if (now >= s_nextSweep) { s_nextSweep = now + SweepSeconds; Sweep(); }
            if (s_pending.Count == 0)
            {
                // With nothing pending, any held state is stale.
                if (s_farOrder.Count > 0 || s_unloading.Count > 0) ForgetHeld();
                return s_none;
            }

            // A cheap check over the pending set spares the full list walk when nothing is due.
            bool due = false;
            foreach (var h in s_pending)
                if (h.m_doLateUpdate == 2) { due = true; break; }
            if (!due) // every queued entry came out of its queue (destroyed, parked or the flag changed)
            {
                s_pending.Clear();
                ForgetHeld();
                return s_none;
            }

            var callHook = Hook(now);
            s_due.Clear();
            s_pending.Clear();
            s_farSeen.Clear();
            s_unloadingNext.Clear();
            var list = s_instances;
            for (int i = 0; i < list.Count; i++)
            {
                // The full list is walked so the due list follows the updater order, and s_pending
                // is rebuilt from what is actually flagged.
                if (!(list[i] is Heightmap h) || h.m_doLateUpdate != 2) continue;
                s_pending.Add(h);
                Place place = Place.Near;
                float since = now;
                if (callHook != null)
                {
                    // A heightmap reported Unloading is held without asking PlaceOf for up to
                    // UnloadingRecheckSeconds from the first reply. now >= first drops entries
                    // stamped in the future. If the hook answers Unloading again, the hold
                    // restarts with a new timestamp.
                    if (s_unloading.TryGetValue(h, out float first) && now >= first && now - first < UnloadingRecheckSeconds)
                    {
                        place = Place.Unloading;
                        since = first;
                    }
                    else place = Ask(ref callHook, h, now);
                }
                if (place == Place.Far)
                {
                    s_farSeen.Add(h);
                    if (s_farIn.Add(h)) s_farOrder.Add(h); // first sighting keeps its place in the order
                }
                else if (place == Place.Unloading) s_unloadingNext[h] = since;
                else s_due.Add(h);
            }

            (s_unloading, s_unloadingNext) = (s_unloadingNext, s_unloading);
            s_unloadingNext.Clear();

            // In-place compaction keeps the announced order. A far heightmap not reported Far in
            // this walk (built, near again or gone) leaves the queue and s_farIn.
            if (s_farOrder.Count > 0)
            {
                int q = 0;
                for (int i = 0; i < s_farOrder.Count; i++)
                {
                    var h = s_farOrder[i];
                    if (s_farSeen.Contains(h)) s_farOrder[q++] = h;
                    else s_farIn.Remove(h);
                }
                s_farOrder.RemoveRange(q, s_farOrder.Count - q);
            }

            // Counts heightmap-frames held, not distinct heightmaps.
            UnloadingHeld += s_unloading.Count;
            return s_due;
        }

        static void Sweep()
        {
            var list = s_instances;
            for (int i = 0; i < list.Count; i++)
                if (list[i] is Heightmap h && h.m_doLateUpdate == 2) s_pending.Add(h);
        }

        static void Poked(Heightmap __instance)
        {
            int flag = __instance.m_doLateUpdate;
            if (flag == 2)
            {
                // While not filtering, pending is not kept. The sweep on switching fills it.
                if (s_filtering) s_pending.Add(__instance);
                return;
            }
            // A parked heightmap whose flag becomes 1 is re-enabled and queued to be parked again
            // once the flag leaves 1.
            if (flag == 1 && s_parked.Count > 0 && s_parked.Contains(__instance))
            {
                Unpark(__instance);
                s_toPark.Add(__instance);
            }
        }

        // Rebuilds held far heightmaps after the pass: always the first one, the rest while the pass clock is within
        // the budget; what is left carries over to the next frame.
        static void RunFar(float deltaTime)
        {
            double start = s_passClock.Elapsed.TotalMilliseconds;
            var budget = FarBudgetMs;
            int i = 0, done = 0;
            try
            {
                for (; i < s_farOrder.Count; i++)
                {
                    var h = s_farOrder[i];
                    if (h.m_doLateUpdate != 2 || !h) continue;
                    // The first rebuild always runs. Later ones run only while the pass clock,
                    // which started before the pass itself, is under FarBudgetMs. A pass that
                    // already overran the budget gets exactly one far rebuild. A NaN budget also
                    // fails the comparison, giving one per frame.
                    if (done > 0 && !(s_passClock.Elapsed.TotalMilliseconds < budget)) return;
                    done++;
                    h.CustomLateUpdate(deltaTime);
                }
            }
            finally
            {
                // This also runs when a rebuild throws or the budget returns early. Entries before
                // i are dropped, and the entry at i stays at the front and is tried again next
                // frame.
                for (int j = 0; j < i; j++) s_farIn.Remove(s_farOrder[j]);
                s_farOrder.RemoveRange(0, i);
                FarRebuilds += done;
                for (int j = 0; j < s_farOrder.Count; j++)
                    if (s_farOrder[j].m_doLateUpdate == 2) FarHeld++;
                double spent = s_passClock.Elapsed.TotalMilliseconds - start;
                FarMs += spent;
                if (spent > FarMsMax) FarMsMax = spent;
            }
        }

        static void ForgetHeld()
        {
            s_farOrder.Clear();
            s_farIn.Clear();
            s_farSeen.Clear();
            s_unloading.Clear();
        }

        public static void ForgetPlaces()
        {
            ForgetHeld();
        }

        static Func<Vector3, Place> Hook(float now)
        {
            var hook = PlaceOf;
            // Only the same delegate that threw is skipped, for HookRetrySeconds. Assigning a new
            // PlaceOf is asked at once.
            if (hook != null && ReferenceEquals(hook, s_brokenHook) && now - s_brokenAt < HookRetrySeconds) return null;
            return hook;
        }

        static Place Ask(ref Func<Vector3, Place> hook, Heightmap h, float now)
        {
            HookCalls++;
            try
            {
                var place = hook(h.transform.position);
                // Any other value, including undefined enum values, counts as Near.
                return place == Place.Far || place == Place.Unloading ? place : Place.Near;
            }
            catch (Exception ex)
            {
                HookErrors++;
                if (!ReferenceEquals(s_brokenHook, hook))
                    EnginePlugin.Log?.LogWarning(string.Format(
                        "HeightmapIdle: PlaceOf threw, far heightmaps are rebuilt as in the game until it is replaced (asked again every {0:F0} s): {1}",
                        HookRetrySeconds, ex));
                s_brokenHook = hook;
                s_brokenAt = now;
                // Clearing the caller's hook stops further calls for the rest of this walk.
                hook = null;
                return Place.Near;
            }
        }

        static void ForceBefore()
        {
            // Nested ForceGenerateAll calls are counted so only the outermost one hides heightmaps
            // and only the outermost finalizer restores them.
            if (++s_forceDepth != 1 || !s_filtering || s_pending.Count == 0) return;
            float now = Time.unscaledTime;
            var hook = Hook(now);
            if (hook == null) return;
            bool snapping = s_snapping;
            foreach (var h in s_pending)
            {
                if (hook == null) break;
                if (h.m_doLateUpdate != 2 || !h) continue;
                var place = Ask(ref hook, h, now);
                if (place == Place.Near) continue;
                // Heightmaps a snapper may land on are left buildable, so snapping sees their
                // terrain.
                if (snapping && UnderSnapper(h)) continue;
                if (place == Place.Unloading) ForceHidden++;
                else
                {
                    if (!snapping) continue; // far ones are held only while SnappAll runs
                    ForceDeferred++;
                }
                s_hidden.Add(h);
            }
            // Flags are cleared only after the loop has finished reading s_pending.
            for (int i = 0; i < s_hidden.Count; i++) s_hidden[i].m_doLateUpdate = 0;
        }

        static Exception ForceAfter(Exception __exception)
        {
            // The finalizer passes the exception through unchanged. Only heightmaps whose flag is
            // still 0 get 2 back, so one rebuilt or re-flagged meanwhile is left as it is.
            if (--s_forceDepth > 0) return __exception;
            s_forceDepth = 0;
            for (int i = 0; i < s_hidden.Count; i++)
                if (s_hidden[i].m_doLateUpdate == 0) s_hidden[i].m_doLateUpdate = 2;
            s_hidden.Clear();
            return __exception;
        }

        // Captures the zones of every live snapper before SnappAll runs; heightmaps in or next to one are built as usual.
        static void SnapBefore()
        {
            s_snapping = false;
            s_snapZones.Clear();
            if (!s_filtering || s_pending.Count == 0 || s_snappers == null || PlaceOf == null) return;
            var snappers = s_snappers();
            if (snappers == null || snappers.Count == 0) return;
            for (int i = 0; i < snappers.Count; i++)
            {
                var snapper = snappers[i];
                // A destroyed snapper leaves s_snapping false. Far heightmaps are then built as in
                // the game for that SnappAll.
                if (!snapper)
                {
                    s_snapZones.Clear();
                    return;
                }
                s_snapZones.Add(ZoneKey(ZoneSystem.GetZone(snapper.transform.position)));
            }
            s_snapping = true;
        }

        static Exception SnapAfter(Exception __exception)
        {
            s_snapping = false;
            s_snapZones.Clear();
            return __exception;
        }

        static bool UnderSnapper(Heightmap h)
        {
            // Distant LOD tiles and tiles wider than 64.5 units always count as under a snapper,
            // so they are never kept out.
            if (h.IsDistantLod || h.m_width * h.m_scale > 64.5f) return true;
            var zone = ZoneSystem.GetZone(h.transform.position);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    if (s_snapZones.Contains(ZoneKey(new Vector2s(zone.x + x, zone.y + y)))) return true;
            return false;
        }

        /// <summary>
        /// Packs x into the upper 16 bits and y as unsigned into the lower 16. For example, (1, -1)
        /// gives 65536 | 65535 = 131071.
        /// </summary>
        static int ZoneKey(Vector2s zone) => zone.x << 16 | (ushort)zone.y;

        static bool EnableBefore(Heightmap __instance)
        {
            // While this module toggles enabled itself, the game's OnEnable and OnDisable are
            // skipped entirely.
            if (s_toggling) return false;
            // Enabling a parked heightmap from outside unparks it. Its OnDisable never ran, so its
            // OnEnable is skipped as well, and it is queued to park again.
            if (s_parked.Count > 0 && s_parked.Remove(__instance))
            {
                s_toPark.Add(__instance);
                return false;
            }
            return true;
        }

        static void EnableAfter(Heightmap __instance, bool __runOriginal)
        {
            if (!__runOriginal || s_toggling) return;
            if (s_filtering && __instance.m_doLateUpdate == 2) s_pending.Add(__instance);
            if (Park.On && s_installed) s_toPark.Add(__instance);
        }

        static bool DisableBefore() => !s_toggling;

        static void DestroyBefore(Heightmap __instance)
        {
            if (s_unloading.Count > 0 && s_unloading.Remove(__instance) && __instance.m_doLateUpdate == 2) UnloadedUnbuilt++;
            // Destroying a parked heightmap runs the OnDisable that parking skipped.
            if (s_parked.Count > 0 && s_parked.Remove(__instance)) s_callOnDisable(__instance);
        }

        static void ParkStep(float now)
        {
            // Every ParkSweepSeconds, parked heightmaps whose flag is 1 are re-enabled and
            // requeued.
            if (s_parked.Count > 0 && now >= s_nextParkSweep)
            {
                s_nextParkSweep = now + ParkSweepSeconds;
                s_temp.Clear();
                foreach (var h in s_parked)
                    if (h.m_doLateUpdate == 1) s_temp.Add(h);
                foreach (var h in s_temp)
                {
                    Unpark(h);
                    s_toPark.Add(h);
                }
            }

            // With Park off or a foreign toggle patch present, everything is unparked and the
            // queue is dropped.
            if (!Park.On || s_foreignToggle)
            {
                if (s_parked.Count > 0) UnparkAll();
                s_toPark.Clear();
                return;
            }

            int budget = ParksPerFrame;
            // The backward walk with swap-removal moves only entries already visited. At most
            // ParksPerFrame are parked per frame, and the rest wait. Duplicates and already parked
            // entries are simply removed.
            for (int i = s_toPark.Count - 1; i >= 0 && budget > 0; i--)
            {
                var h = s_toPark[i];
                if (h != null && !s_parked.Contains(h))
                {
                    if (h.m_doLateUpdate == 1) continue; // still busy: stays queued
                    // Inactive or disabled heightmaps leave the queue without being parked.
                    if (h.isActiveAndEnabled)
                    {
                        ParkOne(h);
                        budget--;
                    }
                }
                int last = s_toPark.Count - 1;
                s_toPark[i] = s_toPark[last];
                s_toPark.RemoveAt(last);
            }
        }

        static void ParkOne(Heightmap h)
        {
            s_toggling = true;
            try { h.enabled = false; }
            finally { s_toggling = false; }
            s_parked.Add(h);
        }

        static void Unpark(Heightmap h)
        {
            if (!s_parked.Remove(h) || !h) return;
            // Unity calls neither OnEnable nor OnDisable on a component of an inactive object.
            if (!h.gameObject.activeInHierarchy)
            {
                // Unity calls neither OnEnable nor OnDisable for it now, so its skipped OnDisable is run here.
                try { s_callOnDisable(h); }
                catch (Exception ex)
                {
                    EnginePlugin.Log?.LogError("HeightmapPark: OnDisable of a deactivated parked heightmap failed: " + ex);
                }
            }
            s_toggling = true;
            try { h.enabled = true; }
            finally { s_toggling = false; }
        }

        static void UnparkAll()
        {
            s_temp.Clear();
            // Unpark removes from s_parked, so the set is copied before it is walked.
            s_temp.AddRange(s_parked);
            foreach (var h in s_temp) Unpark(h);
            s_parked.Clear();
            s_toPark.Clear();
        }

        static void QueueAll()
        {
            var list = s_instances;
            for (int i = 0; i < list.Count; i++)
                if (list[i] is Heightmap h) s_toPark.Add(h);
        }

        static bool Foreign(System.Reflection.MethodBase method, bool transpilersToo)
        {
            if (method == null) return false;
            var info = Harmony.GetPatchInfo(method);
            if (info == null) return false;
            // Transpilers and IL manipulators count only where transpilersToo is set, as for
            // CustomLateUpdate and LateUpdate.
            return Foreign(info.Prefixes) || Foreign(info.Postfixes) || Foreign(info.Finalizers) ||
                   transpilersToo && (Foreign(info.Transpilers) || Foreign(info.ILManipulators));
        }

        static bool Foreign(IEnumerable<Patch> patches)
        {
            if (patches == null) return false;
            foreach (var patch in patches)
            {
                // This module's own patches are skipped. A patch with no owner, or one whose owner
                // lacks the LabOwners prefix, counts as foreign.
                if (patch.PatchMethod?.DeclaringType == typeof(HeightmapIdleModule)) continue;
                if (patch.owner == null || !patch.owner.StartsWith(LabOwners, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reference identity and the runtime hash keep set lookups independent of
        /// UnityEngine.Object's overridden equality, so destroyed heightmaps can still be found and
        /// removed.
        /// </summary>
        sealed class ByReference : IEqualityComparer<Heightmap>
        {
            public bool Equals(Heightmap a, Heightmap b) => ReferenceEquals(a, b);
            public int GetHashCode(Heightmap h) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(h);
        }
    }
}
