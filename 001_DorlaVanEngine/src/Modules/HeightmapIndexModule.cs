using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    /// <summary>
    /// Replaces Heightmap.FindHeightmap()'s scan over every loaded heightmap
    /// with a grid index.
    ///
    /// A heightmap centred on the world's 64 m lattice and no wider than one
    /// zone is filed in the cell of its centre; every other heightmap stays
    /// on a fallback list that is scanned in registration order. A lookup
    /// checks the cells in range and the fallback list, and answers as the
    /// game's own loop would: the earliest registered containing heightmap,
    /// or every containing heightmap in registration order.
    ///
    /// The index follows Heightmap.Awake, OnDestroy and the IsDistantLod
    /// setter, rebuilds whenever the register's count disagrees, and yields
    /// to the game's own loop while another mod patches IsPointInside or
    /// replaces FindHeightmap. Visual-only heightmaps are ranked after every
    /// real one, and TerrainComps bound to a destroyed visual-only heightmap
    /// are bound to the real heightmap at their position.
    /// </summary>
    [EngineModule]
    public static class HeightmapIndexModule
    {
        internal static readonly Feature Feature = Features.Register("HeightmapIndex", true,
            "Find the heightmap under a point (pieces, plants, grass, terrain ops and modifiers) through a per-zone index instead of scanning every loaded heightmap.");

        private const double CellSize = 64.0;                          // 64 m
        private const double HalfCell = CellSize * 0.5;                // 32 m
        /// World coordinates that are not a whole number of cells, in
        /// either axis, leave the heightmap on the fallback list.
        private const double AlignTolerance = 0.25;
        /// Float margin added to every index query's range.
        private const double Margin = 1.0;
        /// Beyond this both the coordinates and the queries fall back to
        /// the game's own loop: the Int32 cell coordinates stay far clear
        /// of overflow.
        private const double MaxCoordinate = 1.0e6;
        /// Query ranges covering more cells fall back to the game's own loop.
        private const int MaxCells = 256;
        private const int ChecksPerQuery = 2;
        /// Frames between two foreign-patch checks: the detections walk
        /// Harmony's patch info, which is too expensive for a hot query.
        private const int ForeignCheckFrames = 1000;
        /// Patch owners this module does not count as foreign.
        private const string LabOwners = "valheim.dorlavan.lab";

        private sealed class Entry
        {
            public Heightmap Map;
            public long Stamp;                  // Heightmap.s_heightmaps order.
            /// <summary>
            /// A chain in Stamp order; its head, the earliest enrolment, is the one s_byMap holds.
            /// </summary>
            public Entry NextOfMap;             // Same object enrolled twice.
            public bool InGrid;
            public long Cell;                   // x << 32 | (uint)z of the centre's cell.
            public Entry NextInCell;            // Cell list: registration order.
            public int GridSlot;                // This entry's index in s_grid.
            // Placement read when filed; Prepare refiles the entry when
            // the heightmap has moved or changed size.
            public float X;
            public float Z;
            public float Half;
            // Visual-only: ranked after every real heightmap.
            public bool Visual;
        }

        /// <summary>
        /// Heightmaps marked visual-only (SetVisualOnly), by reference.
        /// </summary>
        private static readonly HashSet<Heightmap> s_visualOnly = new HashSet<Heightmap>(new ByReference());
        private static int s_visualListed;
        public static int VisualOnlyCount => s_visualOnly.Count;
        /// <summary>
        /// Whether the visual-ranked answers above are live: the lookup
        /// detours that rank them sit behind this module's feature gate and
        /// foreign-patch checks.
        /// </summary>
        public static bool VisualOnlyRanked => s_installed && Feature.On && !s_foreign;

        /// <summary>
        /// Reference equality, bypassing UnityEngine.Object's overloaded
        /// equality.
        /// </summary>
        private sealed class ByReference : IEqualityComparer<Heightmap>
        {
            public bool Equals(Heightmap a, Heightmap b) => ReferenceEquals(a, b);
            /// <summary>
            /// An identity hash that ignores any override.
            /// </summary>
            public int GetHashCode(Heightmap h) => RuntimeHelpers.GetHashCode(h);
        }

        private static readonly Dictionary<Heightmap, Entry> s_byMap
            = new Dictionary<Heightmap, Entry>(new ByReference());

        /// <summary>
        /// Multiplicative spread: the x << 32 | (uint)z keys are sequential
        /// cell coordinates, which the default integer hash would clump into
        /// one bucket.
        /// </summary>
        private sealed class CellKeys : IEqualityComparer<long>
        {
            public bool Equals(long a, long b) => a == b;
            /// <summary>
            /// Keeps the top 32 bits of the key times an odd 64-bit constant. Those bits depend on
            /// every key bit, so neighbouring cells that differ only in low z bits spread over the
            /// buckets.
            /// </summary>
            public int GetHashCode(long k) => (int)((ulong)(k * unchecked((long)0x9E3779B97F4A7C15)) >> 32);
        }

        private static readonly Dictionary<long, Entry> s_cells = new Dictionary<long, Entry>(new CellKeys());
        // Tight flat arrays: the index holds a few dozen heightmaps, so
        // swap-remove and sorted insert beat linked lists here.
        private static readonly List<Entry> s_grid = new List<Entry>();
        private static readonly List<Entry> s_fallback = new List<Entry>();

        private static List<Heightmap> s_heightmaps;  // Heightmap.s_heightmaps.
        private static int s_count;
        private static long s_nextStamp;
        private static bool s_valid;

        private static int s_checkCursor;

        // Counters for the profiling overlay.
        public static int Rebuilds { get; private set; }
        public static int Refiled { get; private set; }
        public static long Answered { get; private set; }
        /// <summary>Index answers that had to rank out visual-only heightmaps.</summary>
        public static long RankedAnswers { get; private set; }
        /// <summary>TerrainComps bound again after their visual-only heightmap was destroyed.</summary>
        public static int Rebound { get; private set; }

        /// <summary>
        /// One line for the profiling overlay.
        /// </summary>
        public static string Describe()
            => "heightmaps " + s_count + " (grid " + s_grid.Count + ", fallback " + s_fallback.Count
               + ", cells " + s_cells.Count + "), valid " + s_valid + ", rebuilds " + Rebuilds
               + ", refiled " + Refiled + ", answered " + Answered + ", foreign patches " + s_foreign + "; "
               + "visual-only " + s_visualOnly.Count + " marked (" + s_visualListed + " listed), "
               + "ranked answers " + RankedAnswers + ", terrain comps rebound " + Rebound;

        /// <summary>
        /// Marks or unmarks a heightmap as visual-only; the index lookups rank
        /// visual-only heightmaps after every real one.
        /// </summary>
        public static void SetVisualOnly(Heightmap map, bool visualOnly)
        {
            // A reference test: a destroyed heightmap can still be marked and unmarked.
            if ((object)map == null)
                return;
            // HashSet Add and Remove return false when nothing changes, so a repeated call cannot
            // count s_visualListed twice.
            if (visualOnly ? !s_visualOnly.Add(map) : !s_visualOnly.Remove(map))
                return;
            if (!s_byMap.TryGetValue(map, out var chain))
                return;
            // Each enrolment of the object counts separately in s_visualListed.
            for (; chain != null; chain = chain.NextOfMap)
            {
                if (chain.Visual != visualOnly)
                {
                    chain.Visual = visualOnly;
                    s_visualListed += visualOnly ? 1 : -1;
                }
            }
        }
        /// <summary>
        /// The Count test spares a hash lookup while nothing is marked.
        /// </summary>
        public static bool IsVisualOnly(Heightmap map) => (object)map != null && s_visualOnly.Count > 0 && s_visualOnly.Contains(map);

        /// <summary>
        /// Reads TerrainComp's instance list and its private m_hmap and
        /// m_neighborGrid fields once.
        /// </summary>
        private static bool TerrainParts()
        {
            if (!s_terrainLooked)
            {
                // Set before the try, so a failure is logged once and never retried.
                s_terrainLooked = true;
                try
                {
                    var inst = AccessTools.DeclaredField(typeof(TerrainComp), "s_instances");
                    var hmap = AccessTools.DeclaredField(typeof(TerrainComp), "m_hmap");
                    var grid = AccessTools.DeclaredField(typeof(TerrainComp), "m_neighborGrid");
                    // Field types are checked so the FieldRefAccess casts below match. Otherwise
                    // no TerrainComp is bound again.
                    if (inst != null && hmap != null && grid != null && inst.IsStatic
                        && inst.FieldType == typeof(List<TerrainComp>)
                        && hmap.FieldType == typeof(Heightmap) && grid.FieldType == typeof(TerrainComp[,]))
                    {
                        s_terrainComps = (List<TerrainComp>)inst.GetValue(null);
                        s_hmapOf = AccessTools.FieldRefAccess<TerrainComp, Heightmap>(hmap);
                        s_neighborGridOf = AccessTools.FieldRefAccess<TerrainComp, TerrainComp[,]>(grid);
                    }
                }
                catch (Exception e)
                {
                    s_terrainComps = null;
                    EnginePlugin.Log?.LogWarning("HeightmapIndex: TerrainComp's fields could not be read: " + e.Message);
                }
                if (s_terrainComps == null)
                    EnginePlugin.Log?.LogWarning("HeightmapIndex: TerrainComp.s_instances/m_hmap/m_neighborGrid not as expected; TerrainComps bound to a destroyed VisualOnly heightmap are not bound again");
            }
            return s_terrainComps != null;
        }

        /// <summary>
        /// Binds every TerrainComp still pointing at <paramref name="from"/>
        /// to the heightmap now found at its position and clears its
        /// neighbour grid.
        /// </summary>
        public static int RebindTerrainComps(Heightmap from)
        {
            if ((object)from == null || !TerrainParts())
                return 0;
            var rebound = 0;
            for (var i = 0; i < s_terrainComps.Count; i++)
            {
                var comp = s_terrainComps[i];
                // Unity's ! skips destroyed TerrainComps.
                if (!comp || !ReferenceEquals(s_hmapOf(comp), from))
                    continue;
                var real = Heightmap.FindHeightmap(comp.transform.position);
                // from can still be answered while it remains registered; null and destroyed
                // results are skipped as well.
                if (real == null || ReferenceEquals(real, from) || !real)
                    continue;
                s_hmapOf(comp) = real;
                s_neighborGridOf(comp) = null;
                rebound++;
            }
            Rebound += rebound;
            return rebound;
        }

        private static bool s_terrainLooked;
        private static List<TerrainComp> s_terrainComps;
        private static AccessTools.FieldRef<TerrainComp, Heightmap> s_hmapOf;
        private static AccessTools.FieldRef<TerrainComp, TerrainComp[,]> s_neighborGridOf;
        private static MethodInfo s_isPointInside;
        private static MethodInfo s_findOne;
        private static MethodInfo s_findAll;

        private static bool s_foreign;
        private static int s_foreignCheckedAt = -1;
        private static bool s_reportedFallback;
        private static bool s_installed;

        private static void Install(Harmony harmony)
        {
            // Cached once: every query reads this same list instance.
            s_heightmaps = (List<Heightmap>)AccessTools.Field(typeof(Heightmap), "s_heightmaps").GetValue(null);

            // The register is tracked as a count delta around Awake, OnDestroy
            // and the IsDistantLod setter; anything unexpected invalidates the
            // index, which rebuilds before the next lookup.
            var countBefore = new HarmonyMethod(typeof(HeightmapIndexModule), nameof(CountBefore));
            var changed = new HarmonyMethod(typeof(HeightmapIndexModule), nameof(ListChanged));
            harmony.Patch(AccessTools.Method(typeof(Heightmap), "Awake"),
                prefix: countBefore, postfix: changed);
            // OnDestroy also releases a visual-only mark and binds the
            // TerrainComps of a destroyed visual-only heightmap again.
            harmony.Patch(AccessTools.Method(typeof(Heightmap), "OnDestroy"),
                prefix: countBefore, postfix: new HarmonyMethod(typeof(HeightmapIndexModule), nameof(Destroyed)));
            harmony.Patch(AccessTools.PropertySetter(typeof(Heightmap), nameof(Heightmap.IsDistantLod)),
                prefix: countBefore, postfix: changed);

            s_isPointInside = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.IsPointInside));
            s_findOne = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.FindHeightmap), new[] { typeof(Vector3) });
            s_findAll = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.FindHeightmap),
                new[] { typeof(Vector3), typeof(float), typeof(List<Heightmap>) });
            // Priority.Last makes this prefix run after every other prefix, so it sees their
            // __runOriginal.
            harmony.Patch(s_findOne,
                prefix: new HarmonyMethod(typeof(HeightmapIndexModule), nameof(FindOne)) { priority = Priority.Last });
            harmony.Patch(s_findAll,
                prefix: new HarmonyMethod(typeof(HeightmapIndexModule), nameof(FindAll)) { priority = Priority.Last });

            // Any feature switch clears the index; s_valid false forces a rebuild on the next
            // query.
            Feature.Switched += _ => Drop();
            s_installed = true;
        }

        /// <summary>
        /// __state carries the register count from prefix to postfix.
        /// </summary>
        private static void CountBefore(out int __state) => __state = s_heightmaps.Count;

        private static void ListChanged(Heightmap __instance, int __state)
        {
            // An invalid index is rebuilt from the register anyway, so there is nothing to track.
            if (!s_valid)
                return;
            int count = s_heightmaps.Count;
            if (count == __state)
                return;
            // The register's own shapes: appended at the end, or removed by
            // object (OnDestroy's list.Remove). Anything else invalidates.
            if (count == __state + 1 && ReferenceEquals(s_heightmaps[count - 1], __instance))
                Add(__instance);
            else if (count == __state - 1 && s_byMap.ContainsKey(__instance))
                Remove(__instance);
            else
                s_valid = false;
        }

        private static void Destroyed(Heightmap __instance, int __state)
        {
            ListChanged(__instance, __state);
            if (s_visualOnly.Count > 0 && s_visualOnly.Contains(__instance))
            {
                SetVisualOnly(__instance, false);
                try { RebindTerrainComps(__instance); }
                catch (Exception e) { EnginePlugin.Log?.LogWarning("HeightmapIndex: binding TerrainComps again after a VisualOnly heightmap went failed: " + e.Message); }
            }
        }

        private static void Drop()
        {
            s_valid = false;
            s_byMap.Clear();
            s_cells.Clear();
            s_grid.Clear();
            s_fallback.Clear();
            s_count = 0;
            s_visualListed = 0;
        }

        private static void Rebuild()
        {
            Drop();
            // Unity's overloaded ! is true for destroyed heightmaps, so their marks are dropped
            // here.
            if (s_visualOnly.Count > 0)
                s_visualOnly.RemoveWhere(m => !m);
            // Stamps restart in register order: index i gets stamp i + 1.
            s_nextStamp = 0;
            s_checkCursor = 0;
            for (int i = 0; i < s_heightmaps.Count; i++)
                Add(s_heightmaps[i]);
            s_valid = true;
            Rebuilds++;
            // Logged at most once per session.
            if (!s_reportedFallback && s_fallback.Count > 16)
            {
                // Say once when many heightmaps lie off the zone grid.
                s_reportedFallback = true;
                EnginePlugin.Log?.LogInfo("HeightmapIndex: " + s_fallback.Count + " of " + s_count + " heightmaps are off the zone grid and are scanned linearly");
            }
        }

        private static void Add(Heightmap map)
        {
            // A GridSlot of -1 means the entry is not in s_grid.
            var entry = new Entry { Map = map, Stamp = ++s_nextStamp, GridSlot = -1 };
            // Null entries are enrolled too, so s_count keeps matching the register's count.
            if (s_visualOnly.Count > 0 && (object)map != null && s_visualOnly.Contains(map))
            {
                entry.Visual = true;
                s_visualListed++;
            }
            if ((object)map != null)
            {
                // The same object enrolled again goes at the chain's end. Its stamp is the newest,
                // so the chain stays in Stamp order.
                if (s_byMap.TryGetValue(map, out var first))
                {
                    var last = first;
                    while (last.NextOfMap != null)
                        last = last.NextOfMap;
                    last.NextOfMap = entry;
                }
                else
                {
                    s_byMap.Add(map, entry);
                }
            }
            File(entry);
            s_count++;
        }

        private static void Remove(Heightmap map)
        {
            // List.Remove drops the first occurrence, which is the earliest-stamped enrolment: the
            // chain's head.
            var entry = s_byMap[map];
            if (entry.NextOfMap != null)
                s_byMap[map] = entry.NextOfMap;
            else
                s_byMap.Remove(map);
            Unfile(entry);
            s_count--;
            if (entry.Visual)
                s_visualListed--;
        }

        /// <summary>
        /// Files an entry on the grid when its centre is on the world 64 m
        /// lattice (within AlignTolerance) and its half-width is at most
        /// 32.25 m, otherwise on the linearly scanned fallback list.
        /// </summary>
        private static void File(Entry e)
        {
            e.InGrid = false;
            var map = e.Map;
            // Both the reference and Unity's liveness are tested; null and destroyed heightmaps go
            // to the fallback list.
            if (map != null && map)
            {
                // Placement kept for Prepare's relocation check.
                var pos = map.transform.position;
                // Example: m_width 64 at m_scale 1 gives a half-width of 32 m, which fits. At
                // scale 1.1 it is 35.2 m, which goes to the fallback list.
                var half = (float)(map.m_width * map.m_scale * 0.5);
                e.X = pos.x;
                e.Z = pos.z;
                e.Half = half;
                // Math.Round rounds half to even, but a centre exactly between two lattice points
                // is 32 m off and fails the tolerance anyway. Example: x = 128.1 gives cell 2, 0.1
                // m off, filed on the grid.
                var cx = Math.Round(pos.x / CellSize);
                var cz = Math.Round(pos.z / CellSize);
                // 15625 cells of 64 m is 1,000,000 m, the same bound as MaxCoordinate, so the int
                // casts below cannot overflow. A half-width up to 32.25 m with the centre within
                // 0.25 m of the lattice reaches at most 32.5 m from its cell centre, inside the 33
                // m span Cells adds.
                if (half >= 0f && half <= HalfCell + 0.25
                    && Math.Abs(cx) < 15625.0 && Math.Abs(cz) < 15625.0
                    && Math.Abs(pos.x - cx * CellSize) <= AlignTolerance
                    && Math.Abs(pos.z - cz * CellSize) <= AlignTolerance)
                {
                    e.InGrid = true;
                    e.Cell = Key((int)cx, (int)cz);
                    InsertInCell(e);
                    e.GridSlot = s_grid.Count;
                    s_grid.Add(e);
                    return;
                }
            }
            // Fallback list in Stamp order, so the game's registration
            // order is preserved.
            int slot = s_fallback.Count;
            // Usually the new entry has the largest stamp and stays at the end. Entries refiled by
            // Prepare carry older stamps and slide back to their place.
            while (slot > 0 && s_fallback[slot - 1].Stamp > e.Stamp)
                slot--;
            s_fallback.Insert(slot, e);
        }

        private static void Unfile(Entry e)
        {
            if (!e.InGrid)
            {
                s_fallback.Remove(e);
                return;
            }
            var head = s_cells[e.Cell];
            if (ReferenceEquals(head, e))
            {
                if (e.NextInCell == null)
                    s_cells.Remove(e.Cell);
                else
                    s_cells[e.Cell] = e.NextInCell;
            }
            else
            {
                var prev = head;
                while (!ReferenceEquals(prev.NextInCell, e))
                    prev = prev.NextInCell;
                prev.NextInCell = e.NextInCell;
            }
            e.NextInCell = null;

            // Swap-remove: the last entry takes the freed slot and its GridSlot follows. Order in
            // s_grid does not matter, because only cell lists carry registration order. When e is
            // itself last, moved is e and its slot is reset below.
            int last = s_grid.Count - 1;
            var moved = s_grid[last];
            s_grid[e.GridSlot] = moved;
            moved.GridSlot = e.GridSlot;
            s_grid.RemoveAt(last);
            e.GridSlot = -1;
            e.InGrid = false;
        }

        /// <summary>
        /// Cell lists stay in registration order (Stamp ascending).
        /// </summary>
        private static void InsertInCell(Entry e)
        {
            // A missing cell leaves head null, so e becomes a one-entry list. A head with a later
            // stamp puts e in front.
            if (!s_cells.TryGetValue(e.Cell, out var head) || head.Stamp > e.Stamp)
            {
                e.NextInCell = head;
                s_cells[e.Cell] = e;
                return;
            }
            var prev = head;
            while (prev.NextInCell != null && prev.NextInCell.Stamp < e.Stamp)
                prev = prev.NextInCell;
            e.NextInCell = prev.NextInCell;
            prev.NextInCell = e;
        }

        /// <summary>
        /// Called at the top of every query: an invalid index or a count
        /// change rebuilds it; otherwise two round-robin checks re-validate
        /// the grid placement, so a relocated heightmap moves cells (or
        /// lands on the fallback list).
        /// </summary>
        private static bool Prepare()
        {
            if (s_heightmaps == null)
                return false;
            // A count mismatch means the register changed outside Awake, OnDestroy and the
            // IsDistantLod setter.
            if (!s_valid || s_count != s_heightmaps.Count)
                Rebuild();
            // At most two entries are checked per query, so the cost stays constant. A moved
            // heightmap is caught within about s_grid.Count / 2 queries. Fallback entries need no
            // check, because they are tested on every query wherever they lie.
            for (int n = 0; n < ChecksPerQuery && s_grid.Count > 0; n++)
            {
                if (s_checkCursor >= s_grid.Count)
                    s_checkCursor = 0;
                var entry = s_grid[s_checkCursor++];
                var map = entry.Map;
                if (!map)
                    continue;
                var pos = map.transform.position;
                var half = (float)(map.m_width * map.m_scale * 0.5);
                // The exact float comparison is deliberate: any change of position or size refiles
                // the entry.
                if (pos.x != entry.X || pos.z != entry.Z || half != entry.Half)
                {
                    Unfile(entry);
                    File(entry);
                    Refiled++;
                }
            }
            return true;
        }

        private static bool ForeignPatched()
        {
            int frame = Time.frameCount;
            // A frame count lower than the last check, or the initial -1, forces a fresh check
            // instead of trusting a stale answer.
            if (s_foreignCheckedAt >= 0 && frame >= s_foreignCheckedAt && frame - s_foreignCheckedAt < ForeignCheckFrames)
                return s_foreign;
            s_foreignCheckedAt = frame;
            bool foreign;
            string reason;
            try
            {
                var info = Harmony.GetPatchInfo(s_isPointInside);
                // && binds tighter than ||, so the FindHeightmap checks run even when
                // IsPointInside has no patch info. Any patch on IsPointInside counts. On
                // FindHeightmap only transpilers and IL manipulators count, because foreign
                // prefixes run before this module's Priority.Last prefix.
                foreign = info != null
                    && (Foreign(info.Prefixes) || Foreign(info.Postfixes)
                        || Foreign(info.Finalizers) || Foreign(info.Transpilers) || Foreign(info.ILManipulators))
                    || LoopReplaced(s_findOne) || LoopReplaced(s_findAll);
                reason = "Heightmap.IsPointInside or FindHeightmap is patched by another mod";
            }
            catch (Exception e)
            {
                foreign = true;
                reason = "reading Harmony patch info failed (" + e.Message + ")";
            }
            if (foreign && !s_foreign)
                EnginePlugin.Log?.LogWarning("HeightmapIndex: " + reason + ", the game's own loop answers");
            else if (!foreign && s_foreign)
                s_valid = false; // We yielded to the game's loop for a while.
            s_foreign = foreign;
            return foreign;
        }

        private static bool LoopReplaced(MethodBase method)
        {
            var info = Harmony.GetPatchInfo(method);
            return info != null && (Foreign(info.Transpilers) || Foreign(info.ILManipulators));
        }

        private static bool Foreign(IEnumerable<Patch> patches)
        {
            if (patches == null)
                return false;
            foreach (var patch in patches)
            {
                if (patch.owner == "valheim.dorlavan.engine")
                    continue;
                if (patch.owner != null && patch.owner.StartsWith(LabOwners, StringComparison.Ordinal))
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inclusive cell range whose heightmaps may contain a point within
        /// <paramref name="reach"/> of (x, z): the reach plus half a cell
        /// plus one metre of float margin. False when the coordinates or the
        /// range are out of bounds, or the range covers too many cells.
        /// </summary>
        private static bool Cells(float x, float z, float reach, out int x0, out int x1, out int z0, out int z1)
        {
            x0 = x1 = z0 = z1 = 0;
            // The tests are negated so a NaN coordinate or reach fails them (every comparison with
            // NaN is false) and the game's loop answers.
            if (!(Math.Abs(x) < MaxCoordinate) || !(Math.Abs(z) < MaxCoordinate) || !(reach < MaxCoordinate))
                return false;
            // A negative radius only narrows the cell range to the point's own; IsPointInside
            // still receives the caller's radius.
            if (reach < 0)
                reach = 0;
            // Example: x = 100 m, reach 0 gives span 33 m, so x0 = ceil(67 / 64) = 2 and x1 =
            // floor(133 / 64) = 2. A heightmap centred on 128 m (cell 2) with half-width 32 m
            // covers 96 to 160 m, which holds the point.
            double span = reach + HalfCell + Margin;
            x0 = (int)Math.Ceiling((x - span) / CellSize);
            x1 = (int)Math.Floor((x + span) / CellSize);
            z0 = (int)Math.Ceiling((z - span) / CellSize);
            z1 = (int)Math.Floor((z + span) / CellSize);
            // Multiplied as long so a wide range cannot overflow Int32. A 17 by 17 range is 289
            // cells, more than MaxCells, so the game's loop answers.
            return (long)(x1 - x0 + 1) * (z1 - z0 + 1) <= MaxCells;
        }

        /// <summary>
        /// FindHeightmap(Vector3): the earliest registered heightmap that
        /// contains the point, answered from the candidate cells and the
        /// fallback list instead of the whole list.
        /// </summary>
        private static bool FindOne(Vector3 point, ref Heightmap __result, bool __runOriginal)
        {
            // __runOriginal false means an earlier prefix has already skipped the original;
            // returning true leaves its decision and __result alone. Returning false skips the
            // game's loop with __result set.
            if (!__runOriginal || !Feature.On || ForeignPatched() || !Prepare()
                || !Cells(point.x, point.z, 0f, out var x0, out var x1, out var z0, out var z1))
                return true;
            if (s_visualListed > 0)
            {
                // Visual-only heightmaps are listed: rank them after every
                // real heightmap.
                __result = FirstRanked(point, x0, x1, z0, z1)?.Map;
                Answered++;
                RankedAnswers++;
                return false;
            }
            Entry found = null;
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    if (!s_cells.TryGetValue(Key(x, z), out var entry))
                        continue;
                    // Cell lists are in Stamp order, so once an entry is not earlier than the best
                    // found so far, nothing after it in this cell can win. The first hit in a cell
                    // is that cell's earliest.
                    while (entry != null && (found == null || entry.Stamp < found.Stamp))
                    {
                        if (entry.Map.IsPointInside(point, 0f))
                        {
                            found = entry;
                            break;
                        }
                        entry = entry.NextInCell;
                    }
                }
            }
            for (int i = 0; i < s_fallback.Count; i++)
            {
                var entry = s_fallback[i];
                // The fallback list is Stamp-sorted, so entries past the grid's best answer cannot
                // be earlier.
                if (found != null && entry.Stamp > found.Stamp)
                    break;
                if (entry.Map.IsPointInside(point, 0f))
                {
                    found = entry;
                    break;
                }
            }
            __result = found != null ? found.Map : null;
            Answered++;
            return false;
        }

        /// <summary>
        /// FindHeightmap(Vector3,float,List&lt;Heightmap&gt;): every
        /// containing heightmap in registration order.
        /// </summary>
        private static bool FindAll(Vector3 point, float radius, List<Heightmap> heightmaps, bool __runOriginal)
        {
            // The results are appended to the caller's list, which is never cleared here. A null
            // list is left to the game's code.
            if (!__runOriginal || !Feature.On || heightmaps == null || ForeignPatched() || !Prepare()
                || !Cells(point.x, point.z, radius, out var x0, out var x1, out var z0, out var z1))
                return true;
            var found = Rent();
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    if (!s_cells.TryGetValue(Key(x, z), out var entry))
                        continue;
                    // There is no early stop here: every containing heightmap is wanted, not only
                    // the earliest.
                    while (entry != null)
                    {
                        if (entry.Map.IsPointInside(point, radius))
                            found.Add(entry);
                        entry = entry.NextInCell;
                    }
                }
            }
            for (int i = 0; i < s_fallback.Count; i++)
            {
                var entry = s_fallback[i];
                if (entry.Map.IsPointInside(point, radius))
                    found.Add(entry);
            }
            // Cells are visited by coordinate, not by stamp, so this sort restores registration
            // order across cells and the fallback list.
            SortByStamp(found);
            if (s_visualListed > 0)
            {
                // Visual-only heightmaps in a cell that also holds a real
                // heightmap are dropped.
                DropOutranked(found);
                RankedAnswers++;
            }
            for (int i = 0; i < found.Count; i++)
                heightmaps.Add(found[i].Map);
            Return(found);
            Answered++;
            return false;
        }

        /// <summary>
        /// The earliest registered real heightmap containing the point, else
        /// the earliest registered visual-only heightmap containing it, else
        /// null.
        /// </summary>
        private static Entry FirstRanked(Vector3 point, int x0, int x1, int z0, int z1)
        {
            Entry realFound = null;
            Entry visualFound = null;
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    if (!s_cells.TryGetValue(Key(x, z), out var entry))
                        continue;
                    // Visual-only entries are only taken while no real one has been found. The
                    // first real hit ends the cell, because it is that cell's earliest real
                    // heightmap.
                    while (entry != null && (realFound == null || entry.Stamp < realFound.Stamp))
                    {
                        if (entry.Visual)
                        {
                            if (realFound == null && (visualFound == null || entry.Stamp < visualFound.Stamp)
                                && entry.Map.IsPointInside(point, 0f))
                                visualFound = entry;
                        }
                        else if (entry.Map.IsPointInside(point, 0f))
                        {
                            realFound = entry;
                            break;
                        }
                        entry = entry.NextInCell;
                    }
                }
            }
            for (int i = 0; i < s_fallback.Count; i++)
            {
                var entry = s_fallback[i];
                if (realFound != null && entry.Stamp > realFound.Stamp)
                    break;
                if (entry.Visual)
                {
                    if (realFound == null && (visualFound == null || entry.Stamp < visualFound.Stamp)
                        && entry.Map.IsPointInside(point, 0f))
                        visualFound = entry;
                }
                else if (entry.Map.IsPointInside(point, 0f))
                {
                    realFound = entry;
                    break;
                }
            }
            return realFound ?? visualFound;
        }

        private static void DropOutranked(List<Entry> found)
        {
            int kept = 0;
            for (int i = 0; i < found.Count; i++)
            {
                var entry = found[i];
                // A visual-only entry stays when it is on the fallback list or its cell holds no
                // real heightmap. It is dropped whenever its cell holds a real one, even if that
                // real one does not contain the point. The compaction keeps order.
                if (!entry.Visual || !entry.InGrid || !RealInCell(entry.Cell))
                    found[kept++] = entry;
            }
            found.RemoveRange(kept, found.Count - kept);
        }

        /// <summary>
        /// Whether the cell holds any real (not visual-only) heightmap.
        /// </summary>
        private static bool RealInCell(long cell)
        {
            if (!s_cells.TryGetValue(cell, out var entry))
                return false;
            while (entry != null)
            {
                if (!entry.Visual)
                    return true;
                entry = entry.NextInCell;
            }
            return false;
        }

        /// <summary>
        /// z goes in as uint so a negative z fills only the low 32 bits; a sign-extended -1 would
        /// set all 64 and wipe x. Example: Key(1, -1) = 0x00000001_FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) | (uint)z;

        /// <summary>
        /// Insertion sort by Stamp: lists are a handful of entries.
        /// </summary>
        private static void SortByStamp(List<Entry> list)
        {
            for (int i = 1; i < list.Count; i++)
            {
                var entry = list[i];
                int j = i - 1;
                while (j >= 0 && list[j].Stamp > entry.Stamp)
                {
                    list[j + 1] = list[j];
                    j--;
                }
                list[j + 1] = entry;
            }
        }

        /// <summary>
        /// Pool for FindAll's candidate lists, so a lookup skips the List
        /// allocation.
        /// </summary>
        private static readonly List<List<Entry>> s_spare = new List<List<Entry>>();

        private static List<Entry> Rent()
        {
            int count = s_spare.Count;
            if (count == 0)
                return new List<Entry>();
            var list = s_spare[count - 1];
            s_spare.RemoveAt(count - 1);
            return list;
        }

        private static void Return(List<Entry> list)
        {
            list.Clear();
            s_spare.Add(list);
        }
    }
}
