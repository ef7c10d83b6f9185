/*
 * Reorders which navmesh tile the game's Buildtiles pass builds, and can rate-limit tiles that
 * external hooks mark as lying in far cores. Install finds Buildtiles, BuildTile and the private
 * tile type by reflection, closes Picker<T> and Choose<T> over that type, and patches Buildtiles
 * so each pass routes its pick through Choose. Choose handles errors and rewrites by other mods,
 * then Picker.Decide either keeps a near pick or calls Scan, which walks every tile, sorts the due
 * ones into classes and picks one by priority. Per-cluster build times, the last outside rebuild,
 * the quiet deadline and the hook answer cache persist between passes, and Reset clears them
 * whenever the feature is switched. Report formats the counters that Scan and CountNear feed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    // Pathfinding.Buildtiles builds one navmesh tile per pass. The patch hands the game's pick to
    // Choose, which may replace it: new tiles near the player (within NearZones of the reference
    // position) first, then new tiles elsewhere, then the player's rebuilds, then rebuilds
    // elsewhere (a rebuild elsewhere takes a near rebuild's turn once OutsideShareSeconds have
    // passed since the last one). Tiles the hooks place in a far core are built at most once per
    // FarClusterSeconds per cluster; without the hooks only the order changes.
    //
    // The patch: the transpiler loads the game's pick, calls Choose and stores the result back
    // into the same local before the game calls BuildTile. If another mod rewrites Buildtiles,
    // the game's pick is left alone.
    [EngineModule]
    public static class FarNavmeshCapModule
    {
        /// <summary>
        /// While the feature is off, Choose returns the game's pick unchanged. Each switch runs
        /// Reset through the handler that Install adds, which also lifts an earlier step-aside
        /// caused by errors.
        /// </summary>
        public static readonly Feature Feature = Features.Register("FarNavmeshCap", false,
            "Navmesh tiles (Pathfinding.Buildtiles): the player's own new tiles first, then new " +
            "tiles elsewhere, then the player's rebuilds, then rebuilds elsewhere; tiles of Real " +
            "Portal's far cores at most once per 2 s per core (only while DorlaVan sets " +
            "IsFarCore and FarClusterOf, which it does for its sleeping far areas: the core " +
            "grown by two zones; awake ones are not capped; without the hooks only the order " +
            "changes). Off by default in the engine, DorlaVan's Window.Quality=Continuation " +
            "turns it on. Off: the game's order.");

        // The hooks DorlaVan can set. Without them no cap is applied.
        public static Func<Vector3, bool> IsFarCore;
        // Equal values for one core.
        public static Func<Vector3, int> FarClusterOf;

        /// <summary>
        /// Upper bound on the quiet window set after a scan finds no uncapped rebuild elsewhere;
        /// during that window near rebuilds bypass the scan.
        /// </summary>
        private const float QuietSeconds = 1f;
        /// <summary>
        /// A hook delegate that threw is skipped for this long, but only while that same delegate
        /// instance is still assigned.
        /// </summary>
        private const float HookRetrySeconds = 10f;
        /// <summary>
        /// Harmony's patch info for Buildtiles is reread at most once per this many frames; between
        /// rereads the cached s_foreign is returned.
        /// </summary>
        private const int ForeignCheckFrames = 1000;
        /// <summary>
        /// Once this many exceptions from the picker accumulate since the last Reset, Choose stops
        /// calling it and returns the game's pick.
        /// </summary>
        private const int MaxErrors = 3;
        /// <summary>
        /// Harmony owner prefix that Foreign does not count as another mod, alongside the engine's
        /// own owner id.
        /// </summary>
        private const string LabOwners = "valheim.dorlavan.lab";

        // How long a far cluster's tile counts as just built (not due for another one).
        public static float FarClusterSeconds = 2f;
        // How long after a rebuild elsewhere the player's rebuilds keep the pick before a
        // rebuild elsewhere may take it again.
        public static float OutsideShareSeconds = 4f;
        // Zones around the reference (at least 1) whose tiles count as near.
        public static int NearZones = 3;
        // The hook results are cached this long.
        public static float HookCacheSeconds = 5f;

        /// <summary>
        /// Set by InsertChoice: true only when exactly one build site was found and rewritten.
        /// </summary>
        public static bool Patched;
        /// <summary>
        /// True only when the call into Choose is in place, the feature is on, and the module has
        /// stepped aside neither for errors nor for another mod's rewrite.
        /// </summary>
        public static bool Active => Patched && Feature.On && !s_aside && !s_foreign;

        // Counters (reset by ResetCounters).
        public static long Picks;
        public static long Scans;
        public static long ScannedTiles;
        public static double TotalScanUs;
        public static double MaxScanUs;
        public static long NearBuilds;
        public static long NearNewBuilds;
        public static long NearRebuilds;
        public static double TotalNearOverdueS;
        public static double MaxNearOverdueS;
        public static long MidBuilds;         // outside the near zones, not in a far core
        public static long MidNewBuilds;
        public static long FarBuilds;         // in a far core
        public static long FarNewBuilds;
        public static long ShareBuilds;       // rebuilds elsewhere that took a near rebuild's turn
        public static long Overridden;        // picks other than the game's
        public static long Deferred;          // passes with nothing due
        public static long CappedSeen;        // capped far tiles seen
        public static long HookCalls;
        public static bool CapHooks;          // whether the last scan had valid hooks
        public static int TileCount;          // last scan
        public static int DueNew;
        public static int DueNear;
        public static int DueMid;
        public static int DueFar;
        public static int CappedFar;
        public static int ActiveClusters;
        public static int KeptAnswers;        // last scan's cache size
        public static long HookErrors;
        public static long Errors;

        /// <summary>
        /// s_buildtiles is also the method whose patch info ForeignPatched reads; InsertChoice uses
        /// s_buildTile's name and declaring type to recognise the call site.
        /// </summary>
        private static MethodInfo s_buildtiles;
        private static MethodInfo s_buildTile;
        /// <summary>
        /// Choose closed over the game's tile type; InsertChoice emits this exact method into
        /// Buildtiles.
        /// </summary>
        private static MethodInfo s_choose;
        private static Type s_tileType;
        /// <summary>
        /// Count of picker exceptions toward MaxErrors; only Reset sets it back to zero.
        /// </summary>
        private static int s_errors;
        /// <summary>
        /// Set once MaxErrors is reached; Choose then returns early without calling the picker.
        /// </summary>
        private static bool s_aside;
        /// <summary>
        /// Result of the last ForeignPatched check, also read by Active and Report.
        /// </summary>
        private static bool s_foreign;

        /// <summary>
        /// Clears only the cumulative totals. The last-scan snapshot fields (TileCount, the Due
        /// counts, CappedFar, ActiveClusters, KeptAnswers, CapHooks) keep their values until the
        /// next scan overwrites them.
        /// </summary>
        public static void ResetCounters()
        {
            Picks = Scans = ScannedTiles = 0;
            TotalScanUs = MaxScanUs = 0d;
            NearBuilds = NearNewBuilds = NearRebuilds = 0;
            TotalNearOverdueS = MaxNearOverdueS = 0d;
            MidBuilds = MidNewBuilds = FarBuilds = FarNewBuilds = 0;
            ShareBuilds = Overridden = Deferred = CappedSeen = 0;
            HookCalls = HookErrors = Errors = 0;
        }

        /// <summary>
        /// The state is taken in order: not patched, off, foreign, errors, on. The averages guard
        /// against division by zero; for example, TotalScanUs 300 over 4 scans prints "75.0 us
        /// avg", and the overdue average divides by NearRebuilds, not NearBuilds.
        /// </summary>
        public static string Report()
        {
            string state = !Patched ? "not inserted"
                : !Feature.On ? "off"
                : s_foreign ? "stepped aside (another mod rewrites Buildtiles)"
                : s_aside ? "stepped aside (errors)"
                : "on";
            return string.Format("far navmesh cap {0}: picks {1}, scans {2} ({3:F1} us avg, max {4:F1}, ",
                       state, Picks, Scans, Scans > 0 ? TotalScanUs / Scans : 0d, MaxScanUs)
                 + string.Format("{0:F0} tiles) | near {1} (new {2}, rebuilt {3} ",
                       Scans > 0 ? (double)ScannedTiles / Scans : 0d, NearBuilds, NearNewBuilds, NearRebuilds)
                 + string.Format("{0:F2} s past due avg, max {1:F2}), mid {2} (new {3}), ",
                       NearRebuilds > 0 ? TotalNearOverdueS / NearRebuilds : 0d, MaxNearOverdueS,
                       MidBuilds, MidNewBuilds)
                 + string.Format("far {0} (new {1}), share {2}, overridden {3}, deferred {4}, capped seen {5} | ",
                       FarBuilds, FarNewBuilds, ShareBuilds, Overridden, Deferred, CappedSeen)
                 + string.Format("last scan: {0}, tiles {1}, due new {2}, near {3} mid {4} ",
                       CapHooks ? "hooks set" : "hooks unset, no cap", TileCount, DueNew, DueNear, DueMid)
                 + string.Format("far {0} (capped {1}), clusters {2}, ", DueFar, CappedFar, ActiveClusters)
                 + string.Format("kept answers {0} | hook calls {1}, hook errors {2}, errors {3}",
                       KeptAnswers, HookCalls, HookErrors, Errors);
        }

        /// <summary>
        /// Each lookup throws if its member is missing, so the patch is never registered with null
        /// handles.
        /// </summary>
        private static void Install(Harmony harmony)
        {
            Type pf = typeof(Pathfinding);
            s_tileType = AccessTools.Inner(pf, "NavMeshTile")
                ?? throw new MissingMemberException("Pathfinding", "NavMeshTile");
            s_buildtiles = AccessTools.DeclaredMethod(pf, "Buildtiles", Type.EmptyTypes)
                ?? throw new MissingMethodException("Pathfinding", "Buildtiles");
            s_buildTile = AccessTools.DeclaredMethod(pf, "BuildTile", new[] { s_tileType })
                ?? throw new MissingMethodException("Pathfinding", "BuildTile");
            // The game's tile type is private nested in Pathfinding, so the picker is closed over
            // it by reflection.
            typeof(Picker<>).MakeGenericType(s_tileType)
                .GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, null);
            s_choose = AccessTools.DeclaredMethod(typeof(FarNavmeshCapModule), nameof(Choose))
                .MakeGenericMethod(s_tileType);
            // Any switch clears all pass-to-pass state, so a cap or share timer never carries
            // across an off/on cycle.
            Feature.Switched += _ => Reset();
            harmony.Patch(s_buildtiles,
                transpiler: new HarmonyMethod(typeof(FarNavmeshCapModule),
                    nameof(InsertChoice)) { priority = Priority.Last });
            // InsertChoice runs inside harmony.Patch and sets Patched, so this check reads the
            // transpiler's own verdict.
            if (!Patched)
            {
                EnginePlugin.Log?.LogWarning(
                    "FarNavmeshCap: Pathfinding.Buildtiles is not of the expected shape (game " +
                    "update or another mod), left as it is.");
            }
        }

        /// <summary>
        /// Clears the cluster build times, both timers, the error step-aside, the hook answer cache
        /// and the broken-hook records. Setting s_foreignCheckedAt to -1 makes the next
        /// ForeignPatched reread Harmony instead of trusting s_foreign. s_hookGeneration is left
        /// alone.
        /// </summary>
        private static void Reset()
        {
            s_clusterBuilt.Clear();
            s_lastOutsideRebuild = float.NegativeInfinity;
            s_quietUntil = float.NegativeInfinity;
            s_errors = 0;
            s_aside = false;
            s_foreignCheckedAt = -1;
            s_answers.Clear();
            s_answersIsFar = null;
            s_answersClusterOf = null;
            s_brokenIsFar = null;
            s_brokenClusterOf = null;
        }

        // Hooks were reassigned; the new ones must be asked from the very next pass.
        public static void HooksChanged()
        {
            // Bumping the generation makes Scan empty the answer cache even when the same delegate
            // instances are assigned again, which the reference comparisons alone would not catch.
            ++s_hookGeneration;
            // a broken hook gets a new chance too
            s_brokenIsFar = null;
            s_brokenClusterOf = null;
        }

        /// <summary>
        /// Looks for the five-instruction shape ending in the BuildTile call. The loop starts at 4
        /// so that list[k - 4] is always in range. Zero matches, or more than one, leave the IL
        /// untouched and Patched false.
        /// </summary>
        private static IEnumerable<CodeInstruction> InsertChoice(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Rewriting Buildtiles may coincide with other patches, so the next pass rereads
            // Harmony's patch info instead of using a cached answer.
            s_foreignCheckedAt = -1;
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int site = -1;
            int matched = 0;
            for (int k = 4; k < list.Count; k++)
            {
                // ldloc tile; brfalse; ldarg.0; ldloc tile; call BuildTile
                if (list[k].opcode != OpCodes.Call && list[k].opcode != OpCodes.Callvirt) continue;
                // The name and declaring type are compared rather than the MethodInfo instance.
                if (!(list[k].operand is MethodInfo mi) || mi.Name != s_buildTile.Name) continue;
                if (mi.DeclaringType != s_buildTile.DeclaringType) continue;
                CodeInstruction arg = list[k - 4];
                CodeInstruction brfalse = list[k - 3];
                CodeInstruction ldarg0 = list[k - 2];
                CodeInstruction ldloc = list[k - 1];
                // Both loads must address the same local, and LocalIndex returns -1 for anything
                // that is not a local load, which rejects the candidate.
                int local = LocalIndex(arg);
                if (local < 0) continue;
                if (local != LocalIndex(ldloc)) continue;
                if (brfalse.opcode != OpCodes.Brfalse && brfalse.opcode != OpCodes.Brfalse_S)
                    continue;
                if (ldarg0.opcode != OpCodes.Ldarg_0) continue;
                // The local must be typed as the game's tile, so a same-shaped sequence over
                // another local type does not match.
                if (LocalType(original, arg, local) != s_tileType) continue;
                site = k - 4;
                matched++;
            }
            if (matched != 1)
            {
                Patched = false;
                EnginePlugin.Log?.LogWarning(
                    "FarNavmeshCap: " + matched
                    + " build sites of the expected shape in Pathfinding.Buildtiles (expected 1).");
                return list;
            }

            // The first load instruction object is reused as ldarg.0, so any labels or blocks
            // attached to it stay at the start of the new sequence. The result is: ldarg.0, ldloc
            // tile, call Choose, dup, stloc tile, then the game's own brfalse. A null from Choose
            // therefore takes the game's branch and skips BuildTile.
            CodeInstruction original0 = list[site];
            var ldOriginal = new CodeInstruction(original0.opcode, original0.operand);
            CodeInstruction store = StoreTo(original0);
            // this, the pick -> Choose -> stored back and left for the null check
            original0.opcode = OpCodes.Ldarg_0;
            original0.operand = null;
            list.InsertRange(site + 1, new[]
            {
                ldOriginal,
                new CodeInstruction(OpCodes.Call, s_choose),
                new CodeInstruction(OpCodes.Dup, null),
                store
            });
            Patched = true;
            return list;
        }

        /// <summary>
        /// Handles both the short opcodes and Ldloc/Ldloc_S, whose operand may be a LocalBuilder or
        /// a raw byte, short or int index.
        /// </summary>
        private static int LocalIndex(CodeInstruction ci)
        {
            OpCode op = ci.opcode;
            if (op == OpCodes.Ldloc_0) return 0;
            if (op == OpCodes.Ldloc_1) return 1;
            if (op == OpCodes.Ldloc_2) return 2;
            if (op == OpCodes.Ldloc_3) return 3;
            if (op == OpCodes.Ldloc_S || op == OpCodes.Ldloc)
            {
                if (ci.operand is LocalBuilder b) return b.LocalIndex;
                if (ci.operand is byte lb) return lb;
                if (ci.operand is short ls) return ls;
                if (ci.operand is int li) return li;
            }
            return -1;
        }

        /// <summary>
        /// Prefers the LocalBuilder's type. Otherwise it reads the original method's local table,
        /// returning null when the body or the index is unavailable, which fails the type check.
        /// </summary>
        private static Type LocalType(MethodBase original, CodeInstruction ci, int index)
        {
            if (ci.operand is LocalBuilder b) return b.LocalType;
            var variables = original?.GetMethodBody()?.LocalVariables;
            return variables != null && index < variables.Count
                ? variables[index].LocalType : null;
        }

        /// <summary>
        /// Mirrors the load: the short forms map to their stloc twins, and Ldloc_S/Ldloc map to
        /// Stloc_S/Stloc with the same operand, so the store targets the same local.
        /// </summary>
        private static CodeInstruction StoreTo(CodeInstruction load)
        {
            OpCode op = load.opcode;
            if (op == OpCodes.Ldloc_0) return new CodeInstruction(OpCodes.Stloc_0);
            if (op == OpCodes.Ldloc_1) return new CodeInstruction(OpCodes.Stloc_1);
            if (op == OpCodes.Ldloc_2) return new CodeInstruction(OpCodes.Stloc_2);
            if (op == OpCodes.Ldloc_3) return new CodeInstruction(OpCodes.Stloc_3);
            return new CodeInstruction(op == OpCodes.Ldloc_S ? OpCodes.Stloc_S : OpCodes.Stloc, load.operand);
        }

        // Called from the patched Buildtiles with the game's pick; T is the game's tile type.
        private static T Choose<T>(Pathfinding pf, T pick) where T : class
        {
            // A null pick is returned unchanged, so the game's null check still decides that
            // nothing is built.
            if (!Feature.On || pick == null || s_aside) return pick;
            try { return ForeignPatched() ? pick : Picker<T>.Choose(pf, pick); }
            catch (Exception e)
            {
                Errors++;
                if (++s_errors >= MaxErrors)
                {
                    s_aside = true;
                    EnginePlugin.Log?.LogError($"FarNavmeshCap: {s_errors} errors, the game's order is " +
                        $"kept until the feature is switched again. Last: {e}");
                }
                else EnginePlugin.Log?.LogWarning($"FarNavmeshCap: error, the game's pick is kept: {e}");
                return pick;
            }
        }

        /// <summary>
        /// Uses the zone-grid Chebyshev distance: with reach 3, a 7×7 block of zones centred on the
        /// reference zone counts as near.
        /// </summary>
        private static bool IsNear(Vector3 centre, Vector2s me, int reach)
        {
            Vector2s z = ZoneSystem.GetZone(centre);
            return Math.Abs(z.x - me.x) <= reach && Math.Abs(z.y - me.y) <= reach;
        }

        // A broken hook is asked again after HookRetrySeconds.
        private static D Usable<D>(D hook, Delegate broken, float brokenAt, float now) where D : class
            => hook != null && ReferenceEquals(hook, broken) && now - brokenAt < HookRetrySeconds
                ? null : hook;

        // The hooks' answer for one tile: false on an error (the hooks are not read again this pass).
        private static bool Ask(ref Func<Vector3, bool> isFar, ref Func<Vector3, int> clusterOf,
                                Vector3 centre, float now, out Answer answer)
        {
            answer = default;
            ++HookCalls;
            try { if (!isFar(centre)) return true; }
            catch (Exception e)
            {
                Broke(ref s_brokenIsFar, ref s_brokenIsFarAt, isFar, now, nameof(IsFarCore),
                    "tiles outside count as not in a far core", e);
                isFar = null; clusterOf = null;
                return false;
            }
            ++HookCalls;
            try
            {
                // The int cluster id is widened to long, the key type of s_clusterBuilt.
                answer = new Answer { Far = true, Cluster = clusterOf(centre) };
                return true;
            }
            catch (Exception e)
            {
                Broke(ref s_brokenClusterOf, ref s_brokenClusterOfAt, clusterOf, now,
                    nameof(FarClusterOf), "no tile counts as in a far core", e);
                isFar = null; clusterOf = null;
                return false;
            }
        }

        /// <summary>
        /// Warns only the first time a given delegate fails. Repeated throws from the same delegate
        /// only refresh the time, which restarts its retry delay.
        /// </summary>
        private static void Broke(ref Delegate broken, ref float at, Delegate hook, float now,
                                  string name, string meaning, Exception e)
        {
            ++HookErrors;
            if (!ReferenceEquals(broken, hook))
                EnginePlugin.Log?.LogWarning($"FarNavmeshCap: {name} threw, {meaning} until it " +
                    $"is replaced (asked again every {HookRetrySeconds:F0} s): {e}");
            broken = hook; at = now;
        }

        /// <summary>
        /// Collects the keys first, because a Dictionary cannot be modified while it is enumerated.
        /// The removal test (now - built &gt;= window) is the complement of Scan's cap test, so
        /// only clusters that no longer cap anything are dropped.
        /// </summary>
        private static void Expire(float now, float window)
        {
            if (s_clusterBuilt.Count == 0) return;
            s_expired.Clear();
            foreach (var kv in s_clusterBuilt)
                if (now - kv.Value >= window) s_expired.Add(kv.Key);
            foreach (long id in s_expired) s_clusterBuilt.Remove(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float Now() => Time.time;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Frame() => Time.frameCount;

        /// <summary>
        /// A frame count below the cached one (for example after a restart of the count) forces a
        /// reread. A failure to read patch info counts as foreign. The log fires only when the
        /// answer changes, not on every reread.
        /// </summary>
        private static bool ForeignPatched()
        {
            int frame = Frame();
            if (s_foreignCheckedAt >= 0 && frame >= s_foreignCheckedAt
                && frame - s_foreignCheckedAt < ForeignCheckFrames) return s_foreign;
            s_foreignCheckedAt = frame;
            bool foreign;
            string reason = "another mod rewrites Pathfinding.Buildtiles";
            try
            {
                Patches info = Harmony.GetPatchInfo(s_buildtiles);
                foreign = info != null && (Foreign(info.Transpilers) || Foreign(info.ILManipulators));
            }
            catch (Exception e)
            {
                foreign = true;
                reason = $"reading Harmony patch info failed ({e.Message})";
            }
            if (foreign && !s_foreign)
                EnginePlugin.Log?.LogWarning($"FarNavmeshCap: {reason}, the game's pick is kept");
            else if (!foreign && s_foreign)
                EnginePlugin.Log?.LogInfo(
                    "FarNavmeshCap: Pathfinding.Buildtiles is no longer rewritten by another mod, " +
                    "cap active again");
            s_foreign = foreign;
            return foreign;
        }

        /// <summary>
        /// Any transpiler or IL manipulator whose owner is neither the engine's id nor starts with
        /// LabOwners counts as foreign, including one with a null owner. Prefixes and postfixes are
        /// not examined.
        /// </summary>
        private static bool Foreign(IEnumerable<Patch> patches)
        {
            if (patches == null) return false;
            foreach (Patch p in patches)
                if (p.owner != "valheim.dorlavan.engine"
                    && (p.owner == null || !p.owner.StartsWith(LabOwners, StringComparison.Ordinal)))
                    return true;
            return false;
        }

        /// <summary>
        /// Cluster id mapped to the time a tile of that cluster was last picked. A scan caps that
        /// cluster's tiles while now - time &lt; FarClusterSeconds.
        /// </summary>
        private static readonly Dictionary<long, float> s_clusterBuilt = new Dictionary<long, float>();
        private static readonly List<long> s_expired = new List<long>();
        /// <summary>
        /// Time of the last rebuild picked outside the near zones. New tiles elsewhere do not move
        /// it. It gates both Decide's fast path and the share in Scan.
        /// </summary>
        private static float s_lastOutsideRebuild = float.NegativeInfinity;
        /// <summary>
        /// Until this time, near rebuilds skip the scan. It is set when a scan finds no uncapped
        /// rebuild elsewhere.
        /// </summary>
        private static float s_quietUntil = float.NegativeInfinity;
        /// <summary>
        /// -1 means that the next ForeignPatched call must reread Harmony.
        /// </summary>
        private static int s_foreignCheckedAt = -1;
        // The hook answers per tile, kept for HookCacheSeconds and dropped when the hooks change.
        private static readonly Dictionary<long, Answer> s_answers = new Dictionary<long, Answer>();
        private static Func<Vector3, bool> s_answersIsFar;
        private static Func<Vector3, int> s_answersClusterOf;
        private static int s_answersGeneration;            // which hooks s_answers was filled for
        /// <summary>
        /// The time the cache was last emptied. The whole cache expires at once after
        /// HookCacheSeconds rather than entry by entry.
        /// </summary>
        private static float s_answersSince;
        private static int s_hookGeneration;
        /// <summary>
        /// The delegate that last threw for each hook and when, as read by Usable. HooksChanged and
        /// Reset clear them.
        /// </summary>
        private static Delegate s_brokenIsFar, s_brokenClusterOf;
        private static float s_brokenIsFarAt, s_brokenClusterOfAt;

        // Closed over the game's tile type by Install; the field accessors are fetched once.
        internal static class Picker<T> where T : class
        {
            /// <summary>
            /// Tiles are read from the game's m_tiles. A tile is due when m_pokeTime minus
            /// m_buildTime exceeds the pass's update interval, and a negative m_buildTime marks a
            /// tile never built.
            /// </summary>
            internal static AccessTools.FieldRef<Pathfinding, Dictionary<Vector3Int, T>> Tiles;
            internal static AccessTools.FieldRef<T, float> Poke;
            internal static AccessTools.FieldRef<T, float> Built;
            internal static AccessTools.FieldRef<T, Vector3> Center;

            private static void Init()
            {
                Tiles = AccessTools.FieldRefAccess<Pathfinding, Dictionary<Vector3Int, T>>("m_tiles");
                Poke = AccessTools.FieldRefAccess<T, float>("m_pokeTime");
                Built = AccessTools.FieldRefAccess<T, float>("m_buildTime");
                Center = AccessTools.FieldRefAccess<T, Vector3>("m_center");
            }

            /// <summary>
            /// With no ZNet, no Pathfinding, or on a dedicated server, the game's pick stands.
            /// Otherwise nearness is measured from the zone of the reference position, with reach
            /// at least 1.
            /// </summary>
            internal static T Choose(Pathfinding pf, T pick)
            {
                ZNet net = ZNet.instance;
                if (net == null || pf == null || net.IsDedicated()) return pick;
                Vector2s me = ZoneSystem.GetZone(net.GetReferencePosition());
                return Decide(Tiles(pf), pf.m_updateInterval, pick,
                              Now(), me, Math.Max(1, NearZones));
            }

            /// <summary>
            /// A near pick that is new is kept outright. A near rebuild is kept while the last
            /// outside rebuild is under OutsideShareSeconds old or the quiet window is open. For
            /// example, with a last outside rebuild at 10 s and now 12 s, the near rebuild is kept;
            /// at 15 s with no quiet window, Scan runs and may hand the turn elsewhere. A pick
            /// outside the near zones always goes to Scan.
            /// </summary>
            internal static T Decide(Dictionary<Vector3Int, T> tiles, float interval,
                                     T pick, float now, Vector2s me, int reach)
            {
                FarNavmeshCapModule.Picks++;
                if (FarNavmeshCapModule.IsNear(Center(pick), me, reach))
                {
                    // a near new tile is taken as it is; so is a near rebuild unless a rebuild
                    // elsewhere is owed its share and the last scan was not quiet
                    if (Built(pick) < 0f
                        || now - FarNavmeshCapModule.s_lastOutsideRebuild < FarNavmeshCapModule.OutsideShareSeconds
                        || now < FarNavmeshCapModule.s_quietUntil)
                    {
                        CountNear(pick, now, interval);
                        return pick;
                    }
                }
                return Scan(tiles, interval, pick, now, me, reach);
            }

            /// <summary>
            /// Walks every tile once. Among due tiles it keeps the most overdue (largest
            /// poke-minus-build gap) per class: near new, near rebuild, new elsewhere, rebuild
            /// elsewhere. Capped far tiles are excluded from the last two classes.
            /// </summary>
            private static T Scan(Dictionary<Vector3Int, T> tiles, float interval, T pick,
                                  float now, Vector2s me, int reach)
            {
                long t0 = Stopwatch.GetTimestamp();
                Func<Vector3, bool> isFarHook = Usable(FarNavmeshCapModule.IsFarCore,
                    FarNavmeshCapModule.s_brokenIsFar, FarNavmeshCapModule.s_brokenIsFarAt, now);
                Func<Vector3, int> clusterHook = isFarHook == null ? null
                    : Usable(FarNavmeshCapModule.FarClusterOf,
                             FarNavmeshCapModule.s_brokenClusterOf,
                             FarNavmeshCapModule.s_brokenClusterOfAt, now);
                if (clusterHook == null) isFarHook = null;     // one hook alone reads nothing
                bool cache = isFarHook != null && FarNavmeshCapModule.HookCacheSeconds > 0f;
                // The cache is emptied when either hook instance changed, HooksChanged ran since
                // it was filled, or it is HookCacheSeconds old, so answers never outlive the hooks
                // that gave them.
                if (cache)
                {
                    if (!ReferenceEquals(isFarHook, FarNavmeshCapModule.s_answersIsFar)
                        || !ReferenceEquals(clusterHook, FarNavmeshCapModule.s_answersClusterOf)
                        || FarNavmeshCapModule.s_answersGeneration
                            != FarNavmeshCapModule.s_hookGeneration
                        || now - FarNavmeshCapModule.s_answersSince >= FarNavmeshCapModule.HookCacheSeconds)
                    {
                        FarNavmeshCapModule.s_answers.Clear();
                        FarNavmeshCapModule.s_answersIsFar = isFarHook;
                        FarNavmeshCapModule.s_answersClusterOf = clusterHook;
                        FarNavmeshCapModule.s_answersGeneration = FarNavmeshCapModule.s_hookGeneration;
                        FarNavmeshCapModule.s_answersSince = now;
                    }
                }
                float window = FarNavmeshCapModule.FarClusterSeconds;
                T pickNearNew = null, pickFarNew = null, pickRebuild = null, pickFarRebuild = null;
                float poPickNearNew = 0f, poPickFarNew = 0f, poPickRebuild = 0f, poPickFarRebuild = 0f;
                bool ownerFarNew = false, ownerFarRebuild = false;
                long clusterFarNew = 0, clusterFarRebuild = 0;
                int dueNew = 0, dueNear = 0, dueMid = 0, dueFar = 0, capped = 0, othersLeft = 0;
                // The earliest time a capped far rebuild comes off its cap; it bounds the quiet
                // window below.
                float dueUntil = float.PositiveInfinity;
                foreach (KeyValuePair<Vector3Int, T> e in tiles)
                {
                    T t = e.Value;
                    // For example, poked at 20 s, built at 19.2 s, and an interval of 0.5 s gives
                    // 0.8 > 0.5, so the tile is due. Tiles that are not due are skipped before any
                    // hook call.
                    float po = Poke(t) - Built(t);
                    if (po <= interval) continue;
                    bool neverBuilt = Built(t) < 0f;
                    if (neverBuilt) dueNew++;
                    Vector3 c = Center(t);
                    Vector2s tz = ZoneSystem.GetZone(c);
                    // Near tiles never reach the hooks or the cap. They only compete for the two
                    // near picks.
                    if (Math.Abs(tz.x - me.x) <= reach && Math.Abs(tz.y - me.y) <= reach)
                    {
                        dueNear++;
                        if (neverBuilt)
                        { if (pickNearNew == null || po > poPickNearNew) { pickNearNew = t; poPickNearNew = po; } }
                        else
                        { if (pickRebuild == null || po > poPickRebuild) { pickRebuild = t; poPickRebuild = po; } }
                        continue;
                    }
                    Answer ans = default;
                    if (isFarHook != null)
                    {
                        // x goes in the high 32 bits and y in the low 32 bits. The uint cast stops
                        // a negative y from sign-extending over x: x=1, y=-1 gives
                        // 0x00000001FFFFFFFF. z is not part of the key, so tiles differing only in
                        // z share one cached answer.
                        long key = (long)e.Key.x << 32 | (uint)e.Key.y;
                        if (!cache || !FarNavmeshCapModule.s_answers.TryGetValue(key, out ans))
                        {
                            bool ok = FarNavmeshCapModule.Ask(ref isFarHook, ref clusterHook, c,
                                                              now, out ans);
                            if (ok && cache) FarNavmeshCapModule.s_answers[key] = ans;
                            else if (!ok) cache = false;
                        }
                    }
                    if (ans.Far)
                    {
                        dueFar++;
                        // A new tile in a capped cluster is counted and skipped but does not move
                        // dueUntil; only capped rebuilds set when the quiet window ends.
                        if (FarNavmeshCapModule.s_clusterBuilt.TryGetValue(ans.Cluster, out float builtAt)
                            && now - builtAt < window)
                        {
                            // the cluster was built within the window: its tiles wait
                            capped++;
                            float eligible = builtAt + window;
                            if (!neverBuilt && eligible < dueUntil)
                                dueUntil = eligible;
                            continue;
                        }
                    }
                    else dueMid++;

                    // Mid tiles and uncapped far tiles compete together for the two picks
                    // elsewhere, ranked only by how overdue they are.
                    if (neverBuilt)
                    {
                        if (pickFarNew == null || po > poPickFarNew)
                        { pickFarNew = t; poPickFarNew = po; ownerFarNew = ans.Far; clusterFarNew = ans.Cluster; }
                    }
                    else
                    {
                        // Counts only uncapped rebuilds elsewhere. Zero here is what opens the
                        // quiet window.
                        othersLeft++;
                        if (pickFarRebuild == null || po > poPickFarRebuild)
                        { pickFarRebuild = t; poPickFarRebuild = po; ownerFarRebuild = ans.Far; clusterFarRebuild = ans.Cluster; }
                    }
                }

                // Priority: near new, new elsewhere, near rebuild (yielding to a rebuild elsewhere
                // once OutsideShareSeconds have passed since the last one), then rebuild
                // elsewhere. For example, with no new tiles due, a near rebuild, a mid rebuild and
                // the last outside rebuild 5 s ago, the mid rebuild wins and share is set.
                bool share = false;
                T chosen;
                if (pickNearNew != null) chosen = pickNearNew;
                else if (pickFarNew != null) chosen = pickFarNew;
                else if (pickRebuild != null)
                {
                    share = pickFarRebuild != null
                        && now - FarNavmeshCapModule.s_lastOutsideRebuild >= FarNavmeshCapModule.OutsideShareSeconds;
                    chosen = share ? pickFarRebuild : pickRebuild;
                }
                else chosen = pickFarRebuild;

                // A null choice is returned to Buildtiles, whose own null check then skips
                // BuildTile for this pass.
                if (chosen == null)
                    FarNavmeshCapModule.Deferred++;
                else if (ReferenceEquals(chosen, pickNearNew) || ReferenceEquals(chosen, pickRebuild))
                    CountNear(chosen, now, interval);
                else
                {
                    bool isNew = ReferenceEquals(chosen, pickFarNew);
                    // Only a rebuild elsewhere restarts the share timer; a new tile elsewhere does
                    // not use up the share.
                    if (!isNew) FarNavmeshCapModule.s_lastOutsideRebuild = now;
                    if (share) FarNavmeshCapModule.ShareBuilds++;
                    if (isNew ? ownerFarNew : ownerFarRebuild)
                    {
                        // The cluster's time is recorded for new tiles and rebuilds alike, so any
                        // build in a far core caps the rest of that cluster for the window.
                        FarNavmeshCapModule.s_clusterBuilt[isNew ? clusterFarNew : clusterFarRebuild] = now;
                        FarNavmeshCapModule.FarBuilds++;
                        if (isNew) FarNavmeshCapModule.FarNewBuilds++;
                    }
                    else
                    {
                        FarNavmeshCapModule.MidBuilds++;
                        if (isNew) FarNavmeshCapModule.MidNewBuilds++;
                    }
                }
                // A deferred pass (chosen null) is not counted as overridden, even though the
                // game's pick is then not built.
                if (chosen != null && !ReferenceEquals(chosen, pick)) FarNavmeshCapModule.Overridden++;
                // no rebuild elsewhere due: near rebuilds keep the pick until a capped one comes due
                if (othersLeft == 0) FarNavmeshCapModule.s_quietUntil = Math.Min(now + QuietSeconds, dueUntil);
                // expire stale clusters so the bookkeeping stays bounded for a long session
                FarNavmeshCapModule.Expire(now, window);
                FarNavmeshCapModule.Scans++;
                FarNavmeshCapModule.ScannedTiles += tiles.Count;
                FarNavmeshCapModule.TileCount = tiles.Count;
                // False when the hooks were unset, broken, or failed during this pass.
                FarNavmeshCapModule.CapHooks = isFarHook != null;
                FarNavmeshCapModule.DueNew = dueNew;
                FarNavmeshCapModule.DueNear = dueNear;
                FarNavmeshCapModule.DueMid = dueMid;
                FarNavmeshCapModule.DueFar = dueFar;
                FarNavmeshCapModule.CappedFar = capped;
                FarNavmeshCapModule.CappedSeen += capped;
                FarNavmeshCapModule.ActiveClusters = FarNavmeshCapModule.s_clusterBuilt.Count;
                FarNavmeshCapModule.KeptAnswers = FarNavmeshCapModule.s_answers.Count;

                // Stopwatch ticks are converted to microseconds through Stopwatch.Frequency, so
                // the figure does not depend on the timer's resolution.
                double us = (Stopwatch.GetTimestamp() - t0) * 1e6 / Stopwatch.Frequency;
                FarNavmeshCapModule.TotalScanUs += us;
                if (us > FarNavmeshCapModule.MaxScanUs) FarNavmeshCapModule.MaxScanUs = us;
                return chosen;
            }

            /// <summary>
            /// New tiles are counted without an overdue figure. For a rebuild, overdue = now -
            /// built - interval, clamped at zero: built at 10 s with an interval of 1 s and now
            /// 12.5 s gives 1.5 s.
            /// </summary>
            private static void CountNear(T tile, float now, float interval)
            {
                FarNavmeshCapModule.NearBuilds++;
                float b = Built(tile);
                if (b < 0f) { FarNavmeshCapModule.NearNewBuilds++; return; }
                double overdue = Math.Max(0d, now - b - interval);
                FarNavmeshCapModule.NearRebuilds++;
                FarNavmeshCapModule.TotalNearOverdueS += overdue;
                if (overdue > FarNavmeshCapModule.MaxNearOverdueS) FarNavmeshCapModule.MaxNearOverdueS = overdue;
            }
        }

        /// <summary>
        /// The default value (Far false, Cluster 0) is what tiles get when the hooks are absent or
        /// failed, which makes them count as mid.
        /// </summary>
        private struct Answer       // the hooks' per-tile answer
        {
            public bool Far;
            public long Cluster;
        }
    }
}
