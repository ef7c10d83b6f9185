using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// The far world forms as a pipeline of small steps instead of one action in a single frame
    /// (<see cref="FarFlags.ZoneSpawnSplit"/>).
    ///
    /// A zone's root and heightmap are spawned first, without anything placed on them. Its
    /// location (together with every vegetation kind) or one vegetation kind at a time is then
    /// placed per part, and the zone is finished with its zone control and handed over to the
    /// game. A zone the game asks for while it is under way is completed at once.
    /// </summary>
    [HarmonyPatch]
    internal static class FarZoneSpawn
    {
        // While another mod patches zone spawning the game's code belongs to it, so the answer
        // about that is asked again every so often.
        private const float ForeignCheckEvery = 10f;

        /// <summary>
        /// A delegate type of its own, because SpawnZone returns the root through an out parameter.
        /// </summary>
        private delegate bool SpawnZoneCall(ZoneSystem zs, Vector2s zoneID, ZoneSystem.SpawnMode mode, out GameObject root);

        /// <summary>Harmony owners that also patch zone spawning but call nothing of a concern.</summary>
        private const string LabOwners = "valheim.dorlavan.lab";

        /// <summary>
        /// How long a zone may be under way before its parts are placed without waiting.
        /// </summary>
        private const float StallSeconds = 5f;

        private static int s_init; // 0 not yet, 1 ready, -1 failed.

        /// <summary><c>ZoneSystem.SpawnZone</c>, made callable.</summary>
        private static SpawnZoneCall s_spawnZone;

        /// <summary><c>PokeLocalZone</c>: hands a finished spawn over to the game.</summary>
        private static Func<ZoneSystem, Vector2s, bool> s_pokeZone;

        private static Func<ZoneSystem, Vector2s, bool> s_isGenerated;
        private static Action<ZoneSystem, Vector2s> s_setGenerated;

        /// <summary>Whether a location can be placed where it wants to be.</summary>
        private static Func<ZoneSystem, ZoneSystem.ZoneLocation, bool, bool> s_canSpawnLocation;

        /// <summary>The passes of the call; the clear areas are passed untyped.</summary>
        private static Action<ZoneSystem, Vector2s, Vector3, ZoneSystem.SpawnMode, List<GameObject>> s_placeZoneCtrl;
        private static Action<ZoneSystem, Vector2s, Vector3, Transform, Heightmap, object, List<GameObject>> s_placeLocations;
        private static Action<ZoneSystem, Vector2s, Vector3, Transform, Heightmap, object, List<GameObject>> s_placeVegetation;

        /// <summary>The game's <c>List&lt;ClearArea&gt;</c> type.</summary>
        private static Type s_clearList;
        private static MethodBase[] s_watched;

        private static ZoneSystem s_zs;
        private static bool s_self;                 // our own SpawnZone call passes through the prefix
        private static bool s_saveHooked;
        private static bool s_foreign;              // another mod patches zone spawning
        private static float s_foreignAt = -1f;

        private static readonly Action s_onSave = OnWorldSave;

        /// <summary>
        /// What one kind of vegetation (or a location) costs to place once, as a moving average.
        /// </summary>
        private static readonly Dictionary<ZoneSystem.ZoneVegetation, float> s_vegMs =
            new Dictionary<ZoneSystem.ZoneVegetation, float>();
        private static readonly Dictionary<ZoneSystem.ZoneLocation, float> s_locationMs =
            new Dictionary<ZoneSystem.ZoneLocation, float>();

        /// <summary>
        /// What finishing a zone costs (its zone control and marking it generated), as a moving average.
        /// </summary>
        private static float s_finishMs;

        private sealed class Job
        {
            public Vector2s Zone;
            public Vector3 Pos;
            public GameObject Root;
            public Heightmap Hmap;
            public ZoneSystem.ZoneLocation Location; // the zone's unplaced location when it was begun, if any
            public int Next;                         // index in Veg; -1 means the location

            /// <summary>The zone's <c>List&lt;ClearArea&gt;</c>, shared by its passes.</summary>
            public object ClearAreas;
            public IList ClearList;
            /// <summary>
            /// SeenFrame is the frame of the last Attend. BegunAt, in real seconds, drives the
            /// stall limit.
            /// </summary>
            public int SeenFrame;
            public float BegunAt;

            /// <summary>Set while the finished zone is handed over to the game.</summary>
            public bool Handing;
            public readonly List<ZoneSystem.ZoneVegetation> Veg = new List<ZoneSystem.ZoneVegetation>();
        }

        private static readonly List<Job> s_jobs = new List<Job>();

        /// <summary>Jobs handed back: a zone never pays for a list of its own more than once.</summary>
        private static readonly List<Job> s_pool = new List<Job>();
        private static readonly List<ZoneSystem.ZoneVegetation> s_one = new List<ZoneSystem.ZoneVegetation>(1);
        /// <summary>
        /// Receives what a place call spawned and is cleared after each call; nothing is read from
        /// it.
        /// </summary>
        private static readonly List<GameObject> s_spawned = new List<GameObject>();

        // Counters, read out by Describe.
        internal static int LabBegun, LabStood;          // zones begun / finished
        internal static int LabParts, LabKinds;          // everything placed a part at a time
        internal static int LabLocations;
        internal static int LabAsked, LabForced, LabLeft; // asked for by the game / forced / left by their area
        internal static int LabKeptWhole;                // spawned whole
        internal static int LabErrors;
        internal static double LabPartMs, LabPartMsMax;  // per part
        internal static double LabOpenSecondsMax;

        /// <summary><see cref="Begin"/>'s answer: the caller spawns the zone whole.</summary>
        internal const int Whole = -2;

        internal static int Count => s_jobs.Count;

        internal static bool Holds(Vector2s zone) => Find(zone) != null;

        /// <summary>The zone granted time first; false while none are under way.</summary>
        internal static bool Current(out Vector2s zone)
        {
            zone = s_jobs.Count > 0 ? s_jobs[0].Zone : default(Vector2s);
            return s_jobs.Count > 0;
        }

        /// <summary>Keeps the zone's place at the front of the queue; false for one that is not open.</summary>
        internal static bool Attend(Vector2s zone)
        {
            Job j = Find(zone);
            if (j == null) return false;
            j.SeenFrame = Time.frameCount;
            return true;
        }

        /// <summary>What placing this zone's next part is expected to cost; 0 for one not open.</summary>
        internal static float NextCost(Vector2s zone)
        {
            Job j = Find(zone);
            float ms = 0f;
            if (j == null) return ms;
            // A part never measured costs 0.
            if (j.Next < 0) { if (j.Location != null) s_locationMs.TryGetValue(j.Location, out ms); }
            else if (j.Next < j.Veg.Count) s_vegMs.TryGetValue(j.Veg[j.Next], out ms);
            else ms = s_finishMs; // finishing the zone itself
            return ms;
        }

        /// <summary>
        /// Takes a zone's spawn over before the game places anything. 1: queued,
        /// <see cref="Whole"/>: the caller spawns it whole, otherwise a negative decline.
        /// </summary>
        internal static int Begin(ZoneSystem zs, Vector2s zone)
        {
            int plan = Plan(zs, zone);
            if (plan < 2)
            {
                if (plan == 1) LabKeptWhole++;
                return Whole;
            }

            GameObject root;
            // Client mode yields the root and heightmap with nothing placed. The job is not yet
            // listed, so the prefix lets this call through.
            if (!s_spawnZone(zs, zone, ZoneSystem.SpawnMode.Client, out root)) return -1;
            Heightmap hm = root != null ? root.GetComponentInChildren<Heightmap>() : null;
            if (hm == null)
            {
                // Without a heightmap no part can be placed, so the bare root is destroyed and the
                // caller spawns the zone whole.
                if (root != null) UnityEngine.Object.Destroy(root);
                LabKeptWhole++;
                return Whole;
            }

            Job j;
            if (s_pool.Count > 0)
            {
                j = s_pool[s_pool.Count - 1];
                s_pool.RemoveAt(s_pool.Count - 1);
            }
            else
            {
                j = new Job();
                // The clear-area list is made once per Job by reflection, since its type is
                // private, and is reused through the pool.
                j.ClearAreas = Activator.CreateInstance(s_clearList);
                j.ClearList = (IList)j.ClearAreas;
            }

            j.Zone = zone;
            j.Pos = ZoneSystem.GetZonePos(zone);
            j.Root = root;
            j.Hmap = hm;
            j.ClearList.Clear();
            ZoneSystem.LocationInstance instance;
            // A location already placed is not placed again. With none, Next starts at 0 and the
            // location pass is skipped.
            j.Location = zs.m_locationInstances.TryGetValue(zone, out instance) && !instance.m_placed
                ? instance.m_location
                : null;
            j.Next = j.Location != null ? -1 : 0;
            // Only enabled kinds whose biome the heightmap contains are queued, in the game's list
            // order.
            j.Veg.Clear();
            foreach (ZoneSystem.ZoneVegetation veg in zs.m_vegetation)
                if (veg.m_enable && hm.HaveBiome(veg.m_biome)) j.Veg.Add(veg);

            j.SeenFrame = Time.frameCount;
            j.BegunAt = Time.realtimeSinceStartup;
            j.Handing = false;

            s_zs = zs;
            s_jobs.Add(j);
            LabBegun++;

            // The save handler is added once and kept. The stored delegate keeps it a single
            // subscription.
            if (!s_saveHooked)
            {
                s_saveHooked = true;
                ZNet.WorldSaveStarted += s_onSave;
            }
            return 1;
        }

        /// <summary>
        /// Places the zone's next part, or finishes the zone and hands it over. 0: progressed,
        /// -1: it waits (its location cannot be placed yet), 1: done or not open.
        /// </summary>
        internal static int Part(Vector2s zone)
        {
            Job j = Find(zone);
            if (j == null) return 1;
            // Finishing is not a part: once every kind is placed, the next call finishes and hands
            // over.
            if (j.Next < j.Veg.Count) return PlacePart(j, false);

            Finish(j, true);
            return 1;
        }

        /// <summary>Retires what the switch, the split or the world no longer holds.</summary>
        internal static void Tend(ZoneSystem zs)
        {
            if (s_jobs.Count == 0) return;
            // A different or missing ZoneSystem means another world: its jobs are dropped, with
            // nothing placed or handed over.
            if (zs != s_zs || s_zs == null)
            {
                Drop();
                return;
            }
            string loss = null;
            if (!FarFlags.ZoneSpawnSplit) loss = "switched off";
            else if (ZNet.instance != null && ZNet.instance.GetPeers().Count > 0) loss = "another player connected";
            else if (Foreign()) loss = "another mod patches zone spawning";
            // Any of these ends splitting at once: every open zone is completed and handed over.
            if (loss != null) FinishAll(loss);
        }

        /// <summary>
        /// A zone that was not attended this frame is completed at once and handed over to the game.
        /// </summary>
        internal static void Sweep()
        {
            for (int i = s_jobs.Count - 1; i >= 0; i--)
            {
                // Completing a job removes it and runs game code in the hand-over, so the index is
                // checked against the list's current length.
                if (i >= s_jobs.Count) continue;
                Job j = s_jobs[i];
                // Only jobs attended this frame stay open. Attend must be called every frame for a
                // zone to keep splitting.
                if (j.SeenFrame == Time.frameCount) continue;
                LabLeft++;
                Complete(j, true);
            }
        }

        internal static string Describe()
        {
            return $"zone split: {LabBegun} begun, {LabStood} stood, {s_jobs.Count} under way; " +
                   $"{LabParts} parts ({LabKinds} vegetation kinds, {LabLocations} locations), " +
                   $"{LabPartMs / Math.Max(1, LabParts):0.00} ms a part, slowest {LabPartMsMax:0.0} ms; " +
                   $"finished at once: {LabAsked} asked for by the game, {LabLeft} left by their area, " +
                   $"{LabForced} forced; {LabKeptWhole} spawned whole, longest {LabOpenSecondsMax:0.0} s under way, " +
                   $"{LabErrors} errors";
        }

        /// <param name="now">Places the part without waiting for its location.</param>
        /// <returns>0 progressed, -1 waiting.</returns>
        private static int PlacePart(Job j, bool now)
        {
            ZoneSystem zs = s_zs;
            // After StallSeconds (5 s) every part is forced, so a location that keeps waiting
            // cannot hold the zone open.
            now |= Time.realtimeSinceStartup - j.BegunAt > StallSeconds;
            if (j.Root == null && !Reroot(j)) // destroyed under us and not spawned again
            {
                // Without a root nothing can be placed. An unforced part waits; a forced one skips
                // the location and every kind, so Finish runs next.
                if (!now) return -1;
                j.Next = j.Veg.Count;
                return 0;
            }
            long t0 = Stopwatch.GetTimestamp();
            if (j.Next < 0) // the location first, then every vegetation kind with it
            {
                ZoneSystem.LocationInstance instance;
                // Only a location still unplaced in the game's instances is asked about. A forced
                // part places it regardless.
                if (!now && zs.m_locationInstances.TryGetValue(j.Zone, out instance) && !instance.m_placed &&
                    !s_canSpawnLocation(zs, instance.m_location, true))
                    return -1; // its location cannot be placed yet
                // Next moves on before the call, so a location that throws is not tried again. The
                // clear areas it adds are in the shared list before any vegetation kind is placed.
                j.Next = 0;
                try { s_placeLocations(zs, j.Zone, j.Pos, j.Root.transform, j.Hmap, j.ClearAreas, s_spawned); }
                catch (Exception e) { Error("its location", e); }
                s_spawned.Clear();
                while (j.Next < j.Veg.Count) PlaceKind(j);
                // The location's cost includes every vegetation kind placed with it, since t0 was
                // taken before both.
                if (j.Location != null) Learn(s_locationMs, j.Location, t0);
                LabLocations++;
            }
            else
            {
                Learn(s_vegMs, PlaceKind(j), t0);
            }
            LabParts++;
            return 0;
        }

        private static ZoneSystem.ZoneVegetation PlaceKind(Job j)
        {
            ZoneSystem zs = s_zs;
            ZoneSystem.ZoneVegetation veg = j.Veg[j.Next++];
            List<ZoneSystem.ZoneVegetation> all = zs.m_vegetation;
            // The game's list is swapped for a one-entry list only for this call. The finally puts
            // it back even when placing throws; otherwise every later zone would see a single
            // kind.
            s_one.Add(veg);
            zs.m_vegetation = s_one; // PlaceVegetation iterates the field itself
            try { s_placeVegetation(zs, j.Zone, j.Pos, j.Root.transform, j.Hmap, j.ClearAreas, s_spawned); }
            catch (Exception e) { Error(veg.m_name, e); }
            finally { zs.m_vegetation = all; s_one.Clear(); }
            s_spawned.Clear();
            LabKinds++;
            return veg;
        }

        /// <param name="handOver">the finished zone goes over to the game</param>
        /// <returns>the zone's root; the pool never gets it</returns>
        private static GameObject Finish(Job j, bool handOver)
        {
            ZoneSystem zs = s_zs;
            long t0 = Stopwatch.GetTimestamp();
            try { s_placeZoneCtrl(zs, j.Zone, j.Pos, ZoneSystem.SpawnMode.Full, s_spawned); }
            catch (Exception e) { Error("its zone control", e); }
            finally { s_spawned.Clear(); }
            // The zone is marked generated before the hand-over. Plan declines a generated zone,
            // so it is never begun again.
            s_setGenerated(zs, j.Zone);
            // This measure covers the zone control and the generated mark, not the hand-over.
            float finishMs = (float)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
            s_finishMs = Ema(s_finishMs, finishMs);
            LabStood++;
            LabOpenSecondsMax = Math.Max(LabOpenSecondsMax, Time.realtimeSinceStartup - j.BegunAt);

            GameObject root = j.Root;
            if (!handOver)
            {
                Remove(j);
                return root;
            }
            // handed starts false, so a zone the game refused is destroyed below. A throwing
            // hand-over counts as handed, so a root the game may already hold is kept.
            bool handed = false;
            j.Handing = true;
            try { handed = s_pokeZone(zs, j.Zone); }
            catch (Exception e) { handed = true; Error("its hand-over", e); }
            finally
            {
                j.Handing = false;
                Remove(j);
            }
            // A zone the game did not take is destroyed.
            if (!handed && root != null) UnityEngine.Object.Destroy(root);
            return root;
        }

        /// <returns>the zone's root</returns>
        private static GameObject Complete(Job j, bool handOver)
        {
            while (j.Next < j.Veg.Count) PlacePart(j, true);
            return Finish(j, handOver);
        }

        private static void FinishAll(string why)
        {
            Plugin.Debug($"Far.ZoneSpawnSplit: {s_jobs.Count} far zone spawn(s) finished at once ({why})");
            // Complete removes the job it finishes, so the loop ends once every zone is handed
            // over.
            while (s_jobs.Count > 0)
            {
                LabForced++;
                Complete(s_jobs[s_jobs.Count - 1], true);
            }
        }

        /// <summary>
        /// Every unfinished spawn finishes before a world save, so none is missing from the file.
        /// </summary>
        private static void OnWorldSave()
        {
            try
            {
                // Runs only when the jobs belong to the current ZoneSystem.
                if (s_jobs.Count > 0 && ZoneSystem.instance == s_zs && s_zs != null) FinishAll("a world save");
            }
            catch (Exception e) { Error("what was left before a world save", e); }
        }

        /// <summary>The game asks for a zone under way: it is completed at once.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), "SpawnZone")]
        [HarmonyPriority(Priority.First)] // do the work before anything rewrites its inputs
        private static bool SpawnZoneBefore(ZoneSystem __instance, Vector2s zoneID, ZoneSystem.SpawnMode mode,
            ref GameObject root, ref bool __result)
        {
            if (s_jobs.Count == 0 || s_self || __instance != s_zs) return true;
            Job j = Find(zoneID);
            if (j == null) return true;
            if (j.Handing) // our own hand-over call: the zone is complete
            {
                // Answering with the prepared root keeps the hand-over from spawning the zone a
                // second time.
                root = j.Root;
                __result = true;
                return false;
            }

            LabAsked++;
            if (mode == ZoneSystem.SpawnMode.Ghost) // a ghost spawn returns no root
            {
                Complete(j, true);
                root = null;
                __result = true;
                return false;
            }
            // Finished without a hand-over: the root goes back through SpawnZone's out parameter
            // as the zone the caller spawned.
            root = Complete(j, false);
            __result = true;
            return false;
        }

        /// <returns>2 split, 1 spawn whole, 0 declined</returns>
        private static int Plan(ZoneSystem zs, Vector2s zone)
        {
            ZNet net = ZNet.instance;
            // A zone already generated is never split.
            if (!FarFlags.ZoneSpawnSplit || !Init() || net == null || !net.IsServer() ||
                s_isGenerated(zs, zone)) return 0; // declined: the game places it itself
            // Only one zone is ever under way. Begin adds a job only while none is open, so Find
            // scans at most one.
            if (s_jobs.Count > 0 || net.GetPeers().Count > 0 || zs.m_zonePrefab == null) return 1;

            // Within the simulation ring the zone is spawned whole; beyond it too while another
            // mod patches zone spawning.
            Vector2s origin = ZoneSystem.GetZone(net.GetReferencePosition());
            // The ring is the simulation distance plus one, compared per axis. With a distance of
            // 4 the ring is 5: a zone 5 off on both axes spawns whole, while one 6 off on either
            // axis may split.
            int ring = net.GetSyncedSimulationDistance().TotalSimulationDistance + 1;
            if (Math.Abs(zone.x - origin.x) <= ring && Math.Abs(zone.y - origin.y) <= ring) return 1;
            return Foreign() ? 1 : 2;
        }

        private static Job Find(Vector2s zone)
        {
            for (int i = 0; i < s_jobs.Count; i++)
                if (s_jobs[i].Zone == zone) return s_jobs[i];
            return null;
        }

        /// <summary>Spawns the zone's root again after it was destroyed.</summary>
        private static bool Reroot(Job j)
        {
            // Without this flag the prefix would take our own SpawnZone call for the game asking
            // for a zone under way, and would complete the job in the middle of a part.
            s_self = true;
            try
            {
                GameObject root;
                if (!s_spawnZone(s_zs, j.Zone, ZoneSystem.SpawnMode.Client, out root) || root == null) return false;
                j.Root = root;
                j.Hmap = root.GetComponentInChildren<Heightmap>();
                return j.Hmap != null;
            }
            finally { s_self = false; }
        }

        private static void Remove(Job j)
        {
            s_jobs.Remove(j);
            // References are dropped before pooling, so a pooled Job holds nothing of the zone it
            // finished.
            j.Root = null;
            j.Hmap = null;
            j.Location = null;
            j.Veg.Clear();
            j.ClearList.Clear();
            s_pool.Add(j);
        }

        private static void Drop()
        {
            while (s_jobs.Count > 0) Remove(s_jobs[s_jobs.Count - 1]);
            s_zs = null;
        }

        /// <summary>Measures a placement and folds it into its kind's moving average.</summary>
        private static void Learn<T>(Dictionary<T, float> costs, T key, long t0)
        {
            float ms = (float)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
            float ema;
            costs.TryGetValue(key, out ema);
            costs[key] = Ema(ema, ms);
            LabPartMs += ms;
            LabPartMsMax = Math.Max(LabPartMsMax, ms);
        }

        /// <summary>
        /// A value of 0 or less means no sample yet, so the first measure is taken as is. After
        /// that each sample moves it 30%: 10 ms and a 20 ms sample give 13 ms.
        /// </summary>
        private static float Ema(float ema, float ms) => ema <= 0f ? ms : ema + (ms - ema) * 0.3f;

        /// <summary>
        /// A place method throwing mid-part is taken as placed and the work goes on. Only the
        /// first few are logged.
        /// </summary>
        private static void Error(string what, Exception e)
        {
            // The counter rises on every error, but only the first five (0 to 4) are logged.
            if (LabErrors++ < 5)
                Plugin.Log.LogWarning($"Far.ZoneSpawnSplit: placing {what} threw ({e.GetType().Name}: {e.Message}); taken as placed");
        }

        /// <summary>
        /// Another Harmony owner patches the calls splitting relies on - except our own and the
        /// lab's, whose patches call nothing of a concern.
        /// </summary>
        private static bool Foreign()
        {
            float now = Time.realtimeSinceStartup;
            // s_foreignAt starts at -1, so the first call always checks. Later answers are reused
            // for ForeignCheckEvery seconds.
            if (s_foreignAt >= 0f && now - s_foreignAt < ForeignCheckEvery) return s_foreign;
            s_foreignAt = now;

            string desc = null;
            try
            {
                foreach (MethodBase m in s_watched)
                {
                    Patches info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    desc = Owner(info.Prefixes) ?? Owner(info.Postfixes) ?? Owner(info.Transpilers) ??
                           Owner(info.Finalizers) ?? Owner(info.ILManipulators);
                    if (desc != null)
                    {
                        desc = desc + " patches ZoneSystem." + m.Name;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Patch info that cannot be read counts as foreign, so zones spawn whole.
                desc = "reading Harmony patch info failed (" + e.Message + ")";
            }
            bool foreign = desc != null;
            // Logged only when the answer changes.
            if (foreign && !s_foreign) Plugin.Log.LogWarning($"Far.ZoneSpawnSplit: {desc}; far zones spawn whole, as without the switch");
            else if (!foreign && s_foreign) Plugin.Log.LogInfo("Far.ZoneSpawnSplit: zone spawning is no longer patched by another mod");
            s_foreign = foreign;
            return foreign;
        }

        /// <returns>a patch's owner outside DorlaVan and its lab; null if it is one of those</returns>
        private static string Owner(IEnumerable<Patch> patches)
        {
            if (patches == null) return null;
            // Our own owners and any owner starting with LabOwners are skipped. A patch without an
            // owner counts as foreign and is reported as "?".
            foreach (Patch p in patches)
                if (p.owner != "valheim.dorlavan" && p.owner != "valheim.dorlavan.engine" &&
                    (p.owner == null || !p.owner.StartsWith(LabOwners, StringComparison.Ordinal)))
                    return p.owner ?? "?";
            return null;
        }

        /// <summary>
        /// Resolves <c>ZoneSystem</c>'s privates once a game runs; on failure the switch does
        /// nothing, which is the whole fallback (never a half-spliced zone).
        /// </summary>
        private static bool Init()
        {
            if (s_init != 0) return s_init > 0;
            // Set to failed before trying, so a throw leaves it failed and Init never tries again.
            s_init = -1;
            try
            {
                Type zt = typeof(ZoneSystem);
                Type mode = typeof(ZoneSystem.SpawnMode);
                Type clear = AccessTools.Inner(zt, "ClearArea") ??
                             throw new MissingMemberException("ZoneSystem.ClearArea");
                s_clearList = typeof(List<>).MakeGenericType(clear);

                MethodInfo spawnZone = Need(zt, "SpawnZone",
                    new[] { typeof(Vector2s), mode, typeof(GameObject).MakeByRefType() });
                MethodInfo locations = Need(zt, "PlaceLocations", new[]
                    { typeof(Vector2s), typeof(Vector3), typeof(Transform), typeof(Heightmap), s_clearList, mode, typeof(List<GameObject>) });
                MethodInfo vegetation = Need(zt, "PlaceVegetation", new[]
                    { typeof(Vector2s), typeof(Vector3), typeof(Transform), typeof(Heightmap), s_clearList, mode, typeof(List<GameObject>) });
                MethodInfo zoneCtrl = Need(zt, "PlaceZoneCtrl", new[]
                    { typeof(Vector2s), typeof(Vector3), typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>) });

                s_spawnZone = AccessTools.MethodDelegate<SpawnZoneCall>(spawnZone);
                s_pokeZone = AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(
                    Need(zt, "PokeLocalZone", new[] { typeof(Vector2s) }));
                s_isGenerated = AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(
                    Need(zt, "IsZoneGenerated", new[] { typeof(Vector2s) }));
                s_setGenerated = AccessTools.MethodDelegate<Action<ZoneSystem, Vector2s>>(
                    Need(zt, "SetZoneGenerated", new[] { typeof(Vector2s) }));
                s_canSpawnLocation = AccessTools.MethodDelegate<Func<ZoneSystem, ZoneSystem.ZoneLocation, bool, bool>>(
                    Need(zt, "PokeCanSpawnLocation", new[] { typeof(ZoneSystem.ZoneLocation), typeof(bool) }));
                s_placeZoneCtrl = AccessTools.MethodDelegate<Action<ZoneSystem, Vector2s, Vector3, ZoneSystem.SpawnMode, List<GameObject>>>(zoneCtrl);
                s_placeLocations = PlaceCall(locations);
                s_placeVegetation = PlaceCall(vegetation);

                // These are the methods Foreign inspects for other owners' patches.
                s_watched = new MethodBase[] { spawnZone, locations, vegetation, zoneCtrl };
                s_init = 1;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Far.ZoneSpawnSplit: the game's zone spawning is not as expected ({e.Message}); far zones spawn whole");
            }
            return s_init > 0;
        }

        private static MethodInfo Need(Type t, string name, params Type[] args)
        {
            // DeclaredMethod looks only at ZoneSystem itself, with exactly these argument types.
            // Anything else throws and fails Init.
            return AccessTools.DeclaredMethod(t, name, args) ?? throw new MissingMethodException(t.Name, name);
        }

        /// <summary>Calls a place method with its clear areas passed untyped and a full spawn mode.</summary>
        private static Action<ZoneSystem, Vector2s, Vector3, Transform, Heightmap, object, List<GameObject>> PlaceCall(MethodInfo m)
        {
            // The last argument skips visibility checks, so the emitted body may call ZoneSystem's
            // private place methods.
            DynamicMethod d = new DynamicMethod("DorlaVan_" + m.Name, typeof(void),
                new[] { typeof(ZoneSystem), typeof(Vector2s), typeof(Vector3), typeof(Transform),
                        typeof(Heightmap), typeof(object), typeof(List<GameObject>) },
                typeof(FarZoneSpawn).Module, true);
            ILGenerator il = d.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Ldarg_3);
            il.Emit(OpCodes.Ldarg_S, (byte)4);
            il.Emit(OpCodes.Ldarg_S, (byte)5);
            // The game's clear-area list type is private, so the delegate takes object and this
            // cast restores the exact type. A list of any other type throws InvalidCastException
            // here.
            il.Emit(OpCodes.Castclass, s_clearList);
            // The spawn mode is not a parameter: every split placement runs as a full spawn.
            il.Emit(OpCodes.Ldc_I4, (int)ZoneSystem.SpawnMode.Full);
            il.Emit(OpCodes.Ldarg_S, (byte)6);
            il.Emit(OpCodes.Call, m);
            il.Emit(OpCodes.Ret);
            return (Action<ZoneSystem, Vector2s, Vector3, Transform, Heightmap, object, List<GameObject>>)
                   d.CreateDelegate(typeof(Action<ZoneSystem, Vector2s, Vector3, Transform, Heightmap, object, List<GameObject>>));
        }
    }
}
