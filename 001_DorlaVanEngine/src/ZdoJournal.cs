using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;

namespace DorlaVan.Engine
{
    /// <summary>One normalised ZDO edge.</summary>
    /// <remarks>
    ///     Value semantics. Row is captured with the edge, because a pooled ZDO
    ///     may later hold some other object's row.
    /// </remarks>
    public struct ZdoEvent
    {
        /// <summary>The object the edge is about. Never dereference it when it
        /// is not current: the game pools ZDOs and a removed one is reused.</summary>
        public ZDO Zdo;
        public ZDOID Id;
        public ZdoEventKind Kind;
        public ZdoEventFlags Flags;
        /// <summary>ZoneSystem.GetSectorIndex().Sector, or
        /// <see cref="ZdoJournal.NoSector"/>.</summary>
        public uint OldSector;
        public uint NewSector;
        /// <summary>The rp_row the object carries, or -1 when it has none.</summary>
        public int Row;
        /// <summary>UnityEngine.Time.frameCount. Valid on the main thread only.</summary>
        public int Frame;

        /// <summary>True while the event still names a live, valid ZDO.</summary>
        public bool IsCurrent => Zdo != null && Id != ZDOID.None && Zdo.m_uid == Id;

        public override string ToString()
            => $"{Kind}" + (Flags != ZdoEventFlags.None ? $"[{Flags}]" : "") + $" {Id} {Sector(OldSector)}->{Sector(NewSector)} row {Row} frame {Frame}";
        private static string Sector(uint s) => s == ZdoJournal.NoSector ? "-" : s.ToString();
    }

    /// <summary>Ring buffer of normalised ZDO edges shared by all readers.</summary>
    public static class ZdoJournal
    {
        /// <summary>Ring capacity. A power of two so the slot is id &amp; 0xFFFF.</summary>
        public const int Capacity = 65536;
        /// <summary>
        /// Mask is 65535, so ring position 65537 lands in slot 1.
        /// </summary>
        private const int Mask = Capacity - 1;

        /// <summary>No sector.</summary>
        public const uint NoSector = 0xFFFF_FFFF;
        /// <summary>ZoneSystem.GetSectorIndex().Sector = y * 512 + x over the 512x512 grid.</summary>
        public const int SectorCount = 512 * 512;

        /// <summary>The injected ZDO field. Only the DorlaVan.Preloader under
        /// BepInEx\patchers adds it; without it rows fall back to a side table.</summary>
        public const string RowFieldName = "rp_row";

        /// <summary>What a read returns while the journal is not armed.</summary>
        public const int NotArmed = -2;

        /// <summary>True between Install returning and Uninstall.</summary>
        public static bool IsInstalled => Installed;
        /// <summary>True while events are actually landing in the ring.</summary>
        public static bool IsRecording => Recording;
        /// <summary>True while there is a subscriber, the module is on and the
        /// journal is installed.</summary>
        public static bool IsArmed => s_armed;
        /// <summary>True when the Preloader's ZDO rp_row field was injected.</summary>
        public static bool Preloaded { get; private set; }
        /// <summary>True when rows live in the injected field.</summary>
        public static bool RowsByField => s_rowField != null;
        /// <summary>How many marked methods should carry NoInlining.</summary>
        public const int NoInliningTargets = 6;
        public static int NoInliningMarked { get; private set; }
        /// <summary>False when a marked method sits under Mono's inline limit and
        /// is not marked NoInlining: set MONO_INLINELIMIT or change the marker.</summary>
        public static bool InlineSafe { get; private set; }
        public static string SelfCheck { get; private set; } = "not installed";
        /// <summary>Whether the journal can currently be trusted.</summary>
        public static bool Reliable { get; internal set; }

        public static long Head => s_head;
        public static int Subscribers => s_subscribers;

        /// <summary>Bumped at every arm or recording edge: cached ZDO references
        /// older than this epoch are pool references by definition.</summary>
        internal static int Epoch => s_epoch;

        // --- Counters -----------------------------------------------------------

        public static long Events;
        /// <summary>Edges dropped by folding into a queued event of the same
        /// object and kind. The net state is unchanged.</summary>
        public static long Coalesced;
        /// <summary>Edges that arrived off the main thread and forced a
        /// resynchronisation instead of being journalled.</summary>
        public static long OffThread;
        /// <summary>Reads that found their cursor overflowed.</summary>
        public static long Overruns;
        /// <summary>Drains that asked for a resynchronisation.</summary>
        public static long Recoveries;
        /// <summary>Reset markers written.</summary>
        public static long Resets;
        /// <summary>Arm/disarm edges.</summary>
        public static long Edges;
        /// <summary>Most edges written in one frame.</summary>
        public static int MaxBurst;
        /// <summary>Slowest single resynchronisation, milliseconds.</summary>
        public static double MaxRecoverMs;
        /// <summary>Edges written in the current frame.</summary>
        private static int s_burst;
        /// <summary>
        /// Starts at -1 so the first Write always begins a new burst count.
        /// </summary>
        private static int s_burstFrame = -1;

        /// <summary>Per-kind event count, indexed by the raw kind byte.</summary>
        public static readonly long[] ByKind = new long[10];

        public static void ResetCounters()
        {
            // Statistics only. The ring, head, floor and cursors are untouched.
            Edges = Resets = Recoveries = Overruns = OffThread = Coalesced = Events = 0;
            Array.Clear(ByKind, 0, ByKind.Length);
            MaxBurst = 0;
            MaxRecoverMs = 0;
        }

        /// <summary>One labelled line, as <c>/nz perf zdo</c> prints it.</summary>
        public static string LabStats()
        {
            return $"zdo journal: {State()}, {s_subscribers} subscriber(s), head {s_head}, events {Events} " +
                $"(added {ByKind[(int)ZdoEventKind.Added]}, removed {ByKind[(int)ZdoEventKind.Removed]}, " +
                $"moved {ByKind[(int)ZdoEventKind.Moved]}, changed {ByKind[(int)ZdoEventKind.Changed]}, " +
                $"owner {ByKind[(int)ZdoEventKind.OwnerChanged]}, destroyed {ByKind[(int)ZdoEventKind.Destroyed]}, " +
                $"portal +{ByKind[(int)ZdoEventKind.PortalAdded]}/-{ByKind[(int)ZdoEventKind.PortalRemoved]}, " +
                $"resets {Resets}), folded {Coalesced}, " +
                $"max {MaxBurst}/frame, overruns {Overruns}, recoveries {Recoveries} " +
                $"(slowest {MaxRecoverMs:0.000} ms), edges {Edges}, off-thread {OffThread}, " +
                $"rows {(RowsByField ? "field" : "dictionary " + s_rowMap.Count)}; {SelfCheck}";
        }

        private static string State()
        {
            if (!Installed) return "not installed";
            if (!ZdoJournalModule.Feature.On) return "off";
            if (!s_armed) return "idle (no subscriber)";
            return Recording ? "recording" : "paused (world loading)";
        }

        // --- Subscription -------------------------------------------------------

        /// <summary>Arms the journal, or keeps it recording when already armed.</summary>
        /// <remarks>
        ///     Returns the cursor to read from. The caller owns the cursor from
        ///     here: a stalled one overflows into a resynchronisation, never into
        ///     an unbounded ring.
        /// </remarks>
        public static long Subscribe()
        {
            // Counted before Refresh, so the first subscriber is the one that arms the journal.
            s_subscribers++;
            Refresh();
            if (!Installed)
                EnginePlugin.Log?.LogWarning(
                    "ZdoJournal: subscribed, but the module is not installed (see its install error in the log): " +
                    "nothing is recorded, Read says NotArmed");
            // Pre-arm events were never emitted, so a cursor taken now is current.
            s_readFence = s_head;
            return s_head;
        }

        public static void Unsubscribe()
        {
            // A surplus Unsubscribe cannot drive the count negative.
            if (s_subscribers > 0)
                s_subscribers--;
            Refresh();
        }

        /// <summary>True when <paramref name="cursor"/> has fallen behind the ring
        /// — either overwritten on wrap, or left behind by an arm edge.</summary>
        public static bool Overflowed(long cursor)
            => cursor < s_floor || cursor > s_head || s_head - cursor > Capacity;

        /// <summary>Events a cursor has not read yet, -1 on overflow, or
        /// <see cref="NotArmed"/> while the journal is not armed.</summary>
        public static int Pending(long cursor)
        {
            if (!s_armed) return NotArmed;
            // The int cast holds because Overflowed already rules out a gap larger than Capacity.
            return Overflowed(cursor) ? -1 : (int)(s_head - cursor);
        }

        /// <summary>
        ///     Appends up to <paramref name="max"/> events past <paramref name="cursor"/>
        ///     to <paramref name="into"/> and advances the cursor. Returns -1 when the
        ///     cursor overflowed and the caller must resynchronise.
        /// </summary>
        public static int Read(ref long cursor, List<ZdoEvent> into, int max = int.MaxValue)
        {
            if (!s_armed) return NotArmed;
            if (Overflowed(cursor))
            {
                Overruns++;
                return -1;
            }
            long stop = s_head;
            // Example: head 100, cursor 40, max 25 reads positions 40 to 64 and leaves the cursor
            // at 65.
            if (stop - cursor > max) stop = cursor + max;

            int n = 0;
            for (long i = cursor; i < stop; i++)
            {
                // Events are copied out by value. A later write to the same slot does not change
                // what was handed out.
                into.Add(s_ring[(int)(i & Mask)]);
                n++;
            }
            cursor = stop;
            // The fence only rises. It marks the furthest point any reader has reached, so a
            // slower reader never lowers it.
            if (stop > s_readFence) s_readFence = stop;
            return n;
        }

        /// <summary>
        ///     One event at a time, for a caller whose per-event work may itself
        ///     append to the journal. Copying the batch out first would let the
        ///     read fence fold its edges away unread.
        /// </summary>
        public static bool Next(ref long cursor, out ZdoEvent e)
        {
            // A cursor that has caught up returns false without counting as an overrun.
            if (!s_armed || cursor >= s_head || Overflowed(cursor))
            {
                e = default;
                return false;
            }
            e = s_ring[(int)(cursor & Mask)];
            cursor++;
            // The fence moves per event, so an edge appended while this one is processed cannot
            // fold into an event already handed out.
            if (cursor > s_readFence) s_readFence = cursor;
            return true;
        }

        /// <summary>
        ///     A cursor that can no longer trust a drain: it overflowed, or a Reset
        ///     (load, disarm, the pushed marker) landed between its last read and
        ///     its head. The caller rebuilds whatever it keeps — side state keyed by
        ///     ZDOID invalidates the same way — and then continues from
        ///     <paramref name="cursor"/>, which is advanced past everything
        ///     examined.
        /// </summary>
        /// <param name="reset">True when the caller must rebuild from scratch.
        ///     False when <paramref name="sectors"/> carries the exact changed set.</param>
        public static void Recover(ref long cursor, List<int> sectors, out bool reset)
        {
            long t0 = Stopwatch.GetTimestamp();
            // A rebuild is needed when the cursor is outside floor..head, or a Reset sits at or
            // after the cursor. Example: cursor 10 with the last Reset at 10 gives reset.
            reset = cursor < s_floor || cursor > s_head || !(s_lastReset < cursor);
            long[] touch = s_touch;
            if (sectors != null && touch != null && !reset)
            {
                long after = cursor;
                // Scans all 262144 sectors. touch holds one past the newest write, so a write at
                // position 10 stores 11 and passes for cursor 10. Values from before an arm edge
                // are below the floor and so below any cursor that gets here.
                for (int s = 0; s < touch.Length; s++)
                    if (touch[s] > after) sectors.Add(s);
            }
            // The cursor jumps to head on both outcomes; nothing between is read event by event.
            cursor = s_head;
            if (cursor > s_readFence) s_readFence = cursor;
            Recoveries++;
            // Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (ms > MaxRecoverMs) MaxRecoverMs = ms;
        }

        /// <summary>Advances past the ring without drawing a conclusion: the
        /// caller is about to rebuild from its own full scan.</summary>
        public static void Skip(ref long cursor)
        {
            cursor = s_head;
            if (cursor > s_readFence) s_readFence = cursor;
        }

        // --- Sector conversions --------------------------------------------------

        /// <summary>ZoneSystem.GetSectorIndex for a sector coordinate: the index
        /// over the whole 512x512 grid, not a flattened 64x64 one.</summary>
        public static uint SectorOf(Vector2s zone)
        {
            uint x = (uint)(zone.x + 256), y = (uint)(zone.y + 256);
            return (x | y) >= 512 ? NoSector : y * 512 + x;
        }

        public static Vector2s ZoneOf(uint sector) => ZoneSystem.IndexToSector(sector);

        // --- Rows ------------------------------------------------------------------

        /// <summary>Claims per-object rows for <paramref name="owner"/>.</summary>
        public static bool ClaimRows(object owner)
        {
            // One owner at a time. The current owner may claim again and gets true.
            if (owner == null || (s_rowOwner != null && s_rowOwner != owner)) return false;
            s_rowOwner = owner;
            return true;
        }

        public static void ReleaseRows(object owner)
        {
            // A release by anyone but the owner is ignored. Only the side table is cleared; values
            // already in the injected field stay.
            if (s_rowOwner != owner) return;
            s_rowOwner = null;
            s_rowMap.Clear();
        }

        /// <summary>The row written on <paramref name="zdo"/>, or -1.</summary>
        public static int GetRow(ZDO zdo) => zdo != null ? RowOf(zdo) : -1;

        public static void SetRow(ZDO zdo, int row)
        {
            if (zdo == null || zdo.m_uid == ZDOID.None) return;
            // Every negative row is normalised to -1.
            if (row < 0) row = -1;
            if (s_rowField != null)
            {
                // The field stores -1 as a value, while the side table drops the entry, so the
                // side table only ever holds rows of 0 or more.
                s_rowField(zdo) = row;
                return;
            }
            if (row < 0) s_rowMap.Remove(zdo.m_uid);
            else         s_rowMap[zdo.m_uid] = row;
        }

        internal static int RowOf(ZDO zdo)
        {
            if (s_rowField != null) return s_rowField(zdo);
            // The Count test skips the hash lookup while the side table is empty.
            return s_rowMap.Count != 0 && s_rowMap.TryGetValue(zdo.m_uid, out int row) ? row : -1;
        }

        internal static void ForgetRow(ZDOID id)
        {
            // Only the side table is keyed by ZDOID. With the field, the row lives on the object
            // itself.
            if (s_rowField == null && s_rowMap.Count != 0) s_rowMap.Remove(id);
        }

        internal static void ForgetAllRows() => s_rowMap.Clear();

        // --- Recording internals ---------------------------------------------------

        /// <summary>True while installed, on and subscribed.</summary>
        private static bool s_armed;
        /// <summary>True while edges are recorded: armed and not loading.</summary>
        internal static bool Recording;
        internal static bool Installed;
        /// <summary>Nested load count; nothing is recorded while above zero.</summary>
        internal static int LoadDepth;
        /// <summary>Above zero inside a ZDO Deserialize: edges then carry the
        /// Remote flag.</summary>
        internal static int RemoteDepth;
        /// <summary>Bumped at every Refresh edge: a drain holding references from
        /// an older epoch drops them rather than hang on to pool slots.</summary>
        private static int s_epoch;
        private static int s_subscribers;
        // --- Ring ------------------------------------------------------------------

        private static ZdoEvent[] s_ring;
        /// <summary>Per sector: one past the newest ring slot that changed it.
        /// What <see cref="Recover"/> hands back when the ring has overflowed.</summary>
        private static long[] s_touch;
        private static long s_head;
        /// <summary>Lowest cursor still verified by the ring. Raised at every arm
        /// edge.</summary>
        private static long s_floor;
        /// <summary>Highest position any subscriber has read up to: where the next
        /// edge may coalesce in place.</summary>
        private static long s_readFence;
        /// <summary>Set by an off-thread edge; the next Put writes a Gap reset first.</summary>
        private static volatile bool s_gapPending;
        /// <summary>The most recent written Reset: a cursor at or behind it holds
        /// nothing that can be trusted event by event.</summary>
        private static long s_lastReset = -1;
        // --- Rows ------------------------------------------------------------------

        [ThreadStatic] private static bool t_main;
        private static readonly Dictionary<ZDOID, int> s_rowMap = new Dictionary<ZDOID, int>();
        private static AccessTools.FieldRef<ZDO, int> s_rowField;
        private static object s_rowOwner;

        /// <summary>Marks the calling thread as the main thread.</summary>
        internal static void MarkMainThread() => t_main = true;
        internal static bool IsMainThread => t_main;

        internal static void Refresh()
        {
            // Armed needs all three: installed, feature on, and at least one subscriber.
            bool on = Installed && ZdoJournalModule.Feature.On && s_subscribers > 0;
            if (on != s_armed)
            {
                s_armed = on;
                s_epoch++;
                Edges++;
                ZdoJournalModule.ForgetInFlight();
                // Step past every cursor taken before the edge, so it reads as overflowed.
                s_head++;
                // The floor at the new head also catches a cursor equal to the old head. The fence
                // at head stops folding into any slot written before the edge.
                s_floor = s_head;
                s_readFence = s_head;
                // A pending gap is dropped because the raised floor already forces every reader to
                // resynchronise.
                s_gapPending = false;
                if (on)
                {
                    // The arrays survive a disarm while subscribers remain, for instance while the
                    // feature is off.
                    s_ring ??= new ZdoEvent[Capacity];
                    s_touch ??= new long[SectorCount];
                }
                else
                {
                    // Disarming discards side-table rows; the injected field is left alone.
                    s_rowMap.Clear();
                }
            }
            if (!s_armed && s_subscribers == 0 && s_ring != null)
            {
                // Parked: hand the arrays back, so the feature costs nothing at
                // rest. The next Subscribe reallocates them.
                s_ring = null;
                s_touch = null;
            }
            // Recording requires being armed with no load in progress.
            bool rec = on && LoadDepth == 0;
            if (rec != Recording)
            {
                // A recording edge bumps the epoch but leaves the floor, so existing cursors stay
                // readable across a load.
                s_epoch++;
                ZdoJournalModule.ForgetInFlight();
                Recording = rec;
            }
        }

        /// <summary>False, and raises the gap marker, when the call is off the
        /// main thread and its edge is therefore not journalled.</summary>
        internal static bool OnMainThread()
        {
            // t_main is per thread and false on any thread that never called MarkMainThread.
            if (t_main) return true;
            // Interlocked because this runs off the main thread. The volatile flag is picked up by
            // the next main-thread Put.
            Interlocked.Increment(ref OffThread);
            s_gapPending = true;
            return false;
        }

        /// <summary>UnityEngine.Time.frameCount.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Frame() => UnityEngine.Time.frameCount;

        internal static void PutReset(ZdoEventFlags flags)
        {
            if (!OnMainThread()) return;
            Put(ZdoEventKind.Reset, null, ZDOID.None, NoSector, NoSector, flags, -1);
        }

        internal static void PutChange(ZdoEventKind kind, ZDO zdo, ZdoEventFlags flags)
        {
            if (zdo == null || !OnMainThread()) return;
            ZDOID id = zdo.m_uid;
            if (id == ZDOID.None) return;
            // Remote is set before the fold check, so a folded edge merges it too.
            if (RemoteDepth > 0) flags |= ZdoEventFlags.Remote;

            // Fold into the queued, unread edge of the same object and kind.
            long last = s_head - 1;
            // Folding only happens into the newest slot, and only when no reader has passed it and
            // no gap is pending. With a gap pending, Put must write the Gap reset ahead of this
            // edge.
            if (last >= s_readFence && !s_gapPending)
            {
                ref ZdoEvent e = ref s_ring[(int)(last & Mask)];
                // Both the reference and the Id must match, because a pooled ZDO reused for
                // another object keeps its reference.
                if (e.Kind == kind && e.Zdo == zdo && e.Id == id)
                {
                    // Only flags merge. The queued event keeps its first sector, row and frame.
                    e.Flags |= flags;
                    Coalesced++;
                    return;
                }
            }

            // The portal prefab tag travels with the edge.
            if (kind == ZdoEventKind.Changed && ZdoJournalModule.IsPortalPrefab(zdo.GetPrefab()))
                flags |= ZdoEventFlags.Portal;

            // A change edge has one position, so old and new sector are the same.
            uint sector = ZoneSystem.GetSectorIndex(zdo.GetPosition()).Sector;
            Put(kind, zdo, id, sector, sector, flags, RowOf(zdo));
        }

        internal static void Put(ZdoEventKind kind, ZDO zdo, ZDOID id,
                                 uint from, uint to, ZdoEventFlags flags, int row)
        {
            if (s_gapPending)
            {
                // Cleared before writing, so one lost edge yields exactly one Gap reset.
                s_gapPending = false;
                // An off-thread edge was lost: readers get a Gap reset first.
                Write(ZdoEventKind.Reset, null, ZDOID.None, NoSector, NoSector, ZdoEventFlags.Gap, -1);
            }
            // Reset markers never carry Remote.
            if (RemoteDepth > 0 && kind != ZdoEventKind.Reset) flags |= ZdoEventFlags.Remote;
            Write(kind, zdo, id, from, to, flags, row);
        }

        private static void Write(ZdoEventKind kind, ZDO zdo, ZDOID id,
                                  uint from, uint to, ZdoEventFlags flags, int row)
        {
            long i = s_head;
            int frame = Frame();
            ref ZdoEvent e = ref s_ring[(int)(i & Mask)];
            e.Zdo    = zdo;
            e.Id     = id;
            e.Kind   = kind;
            e.Flags  = flags;
            e.OldSector = from;
            e.NewSector = to;
            e.Row    = row;
            e.Frame  = frame;

            // Head moves first; the touch entries below then equal the new head.
            s_head = i + 1;

            long[] touch = s_touch;
            if (from < touch.Length) touch[from] = i + 1; // == head once written
            if (to   < touch.Length) touch[to]   = i + 1;

            // s_lastReset holds the marker's own position, which Recover compares against a
            // cursor.
            if (kind == ZdoEventKind.Reset) { s_lastReset = i; Resets++; }
            Events++;
            // Indexed by the raw kind byte; ByKind has 10 entries.
            ByKind[(byte)kind]++;

            if (frame != s_burstFrame) { s_burstFrame = frame; s_burst = 0; }
            if (++s_burst > MaxBurst) MaxBurst = s_burst;
        }

        // --- Self-check -------------------------------------------------------------

        /// <summary>Reports what the installed methods and the assembly actually carry.</summary>
        internal static void RunSelfCheck(MethodBase[] marked, MethodBase[] hooked, MethodBase reset)
        {
            var parts = new List<string>();

            // 1. Preloader field + constructor/Reset injection (rows).
            var f = typeof(ZDO).GetField(RowFieldName,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            Preloaded = f != null;
            // Only a non-static int field can hold a row.
            bool fieldOk = f != null && !f.IsStatic && f.FieldType == typeof(int);
            int ctors = 0, ctorsStore = 0;
            bool resetStores = false;
            if (fieldOk)
            {
                resetStores = reset != null && StoresField(reset, f);
                foreach (var c in typeof(ZDO).GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    ctors++;
                    if (StoresField(c, f)) ctorsStore++;
                }
            }
            // Cleared first, so a rerun that fails any test falls back to the side table.
            s_rowField = null;
            // Every constructor and Reset must store the field. ctors > 0 keeps an empty
            // constructor list from passing as 0 == 0.
            if (fieldOk && resetStores && ctors > 0 && ctorsStore == ctors)
            {
                try { s_rowField = AccessTools.FieldRefAccess<ZDO, int>(f); }
                catch (Exception e) { parts.Add($"field access failed: {e.Message}"); }
            }
            if (!Preloaded)
                parts.Add("preloader: no (ZDO has no rp_row; is DorlaVan.Preloader.dll in BepInEx\\patchers?)");
            else if (!fieldOk)
                parts.Add($"preloader: ZDO.rp_row is {(f.IsStatic ? "static " : "")}{f.FieldType.Name}, not usable");
            else
                parts.Add($"preloader: yes (ZDO.{RowFieldName}; -1 in Reset {(resetStores ? "yes" : "NO")}, in {ctorsStore}/{ctors} constructor(s))");
            parts.Add(s_rowField != null ? "rows: field" : "rows: dictionary");

            // 2. NoInlining presence and inlining risk.
            int limit = InlineLimit();
            int n = 0;
            var risky = new List<string>();
            void Check(MethodBase m, bool target)
            {
                if (m == null) return;
                var flags = m.MethodImplementationFlags;
                // NoInlining counts toward the total only for marked methods. Hooked methods just
                // must not look inlinable.
                if ((flags & MethodImplAttributes.NoInlining) != 0) { if (target) n++; return; }
                int il = ILSize(m);
                // AggressiveInlining is listed regardless of size.
                if ((flags & MethodImplAttributes.AggressiveInlining) != 0 || il < limit)
                    risky.Add($"{m.DeclaringType?.Name}.{m.Name} ({il} IL bytes)");
            }
            foreach (var m in marked) Check(m, true);
            foreach (var m in hooked) Check(m, false);

            NoInliningMarked = n;
            InlineSafe = risky.Count == 0;
            parts.Add($"NoInlining {n}/{marked.Length}"
                + (n == marked.Length && !Preloaded ? " (marked by another mod's patch)" : ""));
            parts.Add(InlineSafe ? "inline risk: none" : $"inline risk (Mono inlines below {limit} IL bytes): " + string.Join(", ", risky));
            SelfCheck = string.Join("; ", parts);
        }

        private static int InlineLimit()
        {
            string v = Environment.GetEnvironmentVariable("MONO_INLINELIMIT");
            // A missing, unparsable or non-positive value falls back to 20.
            return int.TryParse(v, out int n) && n > 0 ? n : 20; // Mono's default
        }

        private static int ILSize(MethodBase m)
        {
            // A method without a readable body counts as 0 bytes, which is below any positive
            // limit, so it is reported as a risk.
            try { return m.GetMethodBody()?.GetILAsByteArray()?.Length ?? 0; }
            catch { return 0; }
        }

        /// <summary>Scans <paramref name="m"/>'s IL for a <c>stfld</c> of the field's metadata token.</summary>
        private static bool StoresField(MethodBase m, FieldInfo field)
        {
            byte[] il;
            try { il = m.GetMethodBody()?.GetILAsByteArray(); }
            catch { return false; }
            if (il == null) return false;
            int token = field.MetadataToken;
            // i + 4 < Length leaves four token bytes after the opcode. Example: 5 bytes of IL
            // allow only i = 0.
            for (int i = 0; i + 4 < il.Length; i++)
                if (il[i] == 0x7D /* stfld <token> */ && BitConverter.ToInt32(il, i + 1) == token)
                    return true;
            return false;
        }
    }
}
