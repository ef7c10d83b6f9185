using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;

namespace DorlaVan.Engine
{
    /// <summary>One watched-sector edge, described once for all consumers.</summary>
    public struct ZdoChange
    {
        public ZDO Zdo;
        public ZDOID Id;
        /// <summary>The sector this edge concerns; for MovedIn, where it arrived.</summary>
        public uint Sector;
        /// <summary>MovedIn: the old sector. MovedOut: the new one. Otherwise NoSector.</summary>
        public uint Other;
        public ZdoChangeKind Kind;
        public ZdoEventFlags Flags;
        /// <summary>The row the object carried, captured with the edge.</summary>
        public int Row;
        public int Frame;

        public bool IsCurrent => Zdo != null && Id != ZDOID.None && Zdo.m_uid == Id;
        public bool IsRemote => (Flags & ZdoEventFlags.Remote) != 0;
        /// <summary>True when this edge adds a member to <see cref="Sector"/>.</summary>
        public bool Enters => Kind == ZdoChangeKind.Created || Kind == ZdoChangeKind.MovedIn;
        /// <summary>True when this edge removes a member from <see cref="Sector"/>.</summary>
        public bool Leaves => Kind == ZdoChangeKind.MovedOut || Kind == ZdoChangeKind.Removed
                           || Kind == ZdoChangeKind.Destroyed;

        public override string ToString()
            => $"{Kind}" + (Flags != ZdoEventFlags.None ? $"[{Flags}]" : "")
             + $" {Id} sector {Sector}{(Other != ZdoJournal.NoSector ? (Kind == ZdoChangeKind.MovedIn ? " from " : " to ") + Other : "")}"
             + $" row {Row} frame {Frame}";
    }

    /// <summary>One cursor on the shared journal, and the watched sectors it filters to.</summary>
    /// <remarks>
    ///     A reader is a consumer, not the producer: the journal stores normalised
    ///     edges once and any number of readers may follow it, each with its own
    ///     cursor and watch set.
    /// </remarks>
    public sealed class ZdoJournalReader : IDisposable
    {
        /// <summary>
        /// 262144 sectors / 64 bits = 4096 words.
        /// </summary>
        private const int Words = ZdoJournal.SectorCount / 64;

        private long m_cursor;
        private bool m_open;

        // --- Watch set --------------------------------------------------------------

        private ulong[] m_watch;
        private int m_watched;

        public bool WatchAll; // test/bootstrap: every edge passes
        public long EventsRead;
        public long ChangesOut;
        public long Filtered;
        public long Recoveries;
        public long Resets;
        /// <summary>The journal overflowed and was recovered, and portals must be
        /// rescanned.</summary>
        public bool PortalsDirty { get; private set; }
        /// <summary>Scratch for <see cref="ZdoJournal.Recover"/>, allocated once instead of per drain.</summary>
        private readonly List<int> m_touched = new List<int>();
        /// <summary>Whether portal edges always pass the sector filter, and whether a
        /// recovery marks portals dirty.</summary>
        public bool PortalsAlways = true;
        /// <summary>Sectors the journal changed, set with <see cref="PortalsDirty"/>.</summary>
        public readonly List<int> DirtySectors = new List<int>();

        public ZdoJournalReader()
        {
            // The cursor starts at the head at construction; earlier edges are never seen by this
            // reader.
            m_cursor = ZdoJournal.Subscribe();
            m_open = true;
        }

        /// <summary>False once disposed; a drain then reports NotArmed.</summary>
        public bool IsOpen => m_open;
        public long Cursor => m_cursor;
        public int WatchedSectors => m_watched;

        /// <summary>Events this cursor has not read, or -1 on overflow, or -2 when
        /// the journal is not armed.</summary>
        public int Pending => m_open ? ZdoJournal.Pending(m_cursor) : ZdoJournal.NotArmed;

        // --- Watching ----------------------------------------------------------------

        public void Watch(uint sector)
        {
            if (sector >= ZdoJournal.SectorCount) return;
            m_watch ??= new ulong[Words];
            // Example: sector 130 maps to word 2, bit 2.
            ulong bit = 1UL << (int)(sector & 63);
            ref ulong w = ref m_watch[sector >> 6];
            // Watching a sector twice changes nothing, so m_watched counts distinct sectors.
            if ((w & bit) != 0) return;
            w |= bit;
            m_watched++;
        }

        public void Unwatch(uint sector)
        {
            // Unwatching an out-of-range or never-watched sector is a no-op.
            if (sector >= ZdoJournal.SectorCount || m_watch == null) return;
            ulong bit = 1UL << (int)(sector & 63);
            ref ulong w = ref m_watch[sector >> 6];
            if ((w & bit) == 0) return;
            w &= ~bit;
            m_watched--;
        }

        public void Watch(Vector2s zone) => Watch(ZdoJournal.SectorOf(zone));
        public void Unwatch(Vector2s zone) => Unwatch(ZdoJournal.SectorOf(zone));

        public bool IsWatched(uint sector)
            => WatchAll || (m_watched > 0 && sector < ZdoJournal.SectorCount
                && (m_watch[sector >> 6] & (1UL << (int)(sector & 63))) != 0);

        public void ClearWatch()
        {
            if (m_watch != null) Array.Clear(m_watch, 0, m_watch.Length);
            // The bitmap stays allocated for reuse.
            m_watched = 0;
        }

        /// <summary>Starts over at the current head (say after the caller has
        /// rebuilt its full answer), without waiting for the next drain.</summary>
        public void Restart()
        {
            // No-op after Dispose.
            if (m_open) ZdoJournal.Skip(ref m_cursor);
        }

        /// <summary>
        ///     Reads up to <paramref name="maxEvents"/> edges and hands back the
        ///     ones this reader watches, preserving their order. Events beyond the
        ///     budget stay pending for the next call, so a slow caller is bounded
        ///     in what one call examines but never loses an edge.
        /// </summary>
        public ZdoDrainResult Drain(List<ZdoChange> into, int maxEvents = int.MaxValue)
        {
            // Per-drain outputs are cleared on every call, including one that returns NotArmed.
            DirtySectors.Clear();
            PortalsDirty = false;
            LastEvents = 0;
            if (!m_open || !ZdoJournal.IsArmed) return ZdoDrainResult.NotArmed;

            if (ZdoJournal.Overflowed(m_cursor))
            {
                m_touched.Clear();
                // After recovery the cursor sits at head. Neither outcome reads events; the next
                // drain starts fresh.
                ZdoJournal.Recover(ref m_cursor, m_touched, out bool reset);
                if (reset)
                {
                    // On reset, DirtySectors stays empty and the caller rebuilds everything.
                    m_touched.Clear();
                    Resets++;
                    return ZdoDrainResult.Reset;
                }
                for (int i = 0; i < m_touched.Count; i++)
                    if (IsWatched((uint)m_touched[i])) DirtySectors.Add(m_touched[i]);
                m_touched.Clear();
                PortalsDirty = PortalsAlways;
                Recoveries++;
                return ZdoDrainResult.Recovered;
            }

            int start = into.Count;
            int n = 0;
            while (n < maxEvents && ZdoJournal.Next(ref m_cursor, out ZdoEvent e))
            {
                // Counted before the Reset test, so the marker counts as examined.
                n++;
                if (e.Kind == ZdoEventKind.Reset)
                {
                    // Whatever was gathered before the marker must not be acted on.
                    into.RemoveRange(start, into.Count - start);
                    // Everything after the marker is skipped too; the caller rebuilds from its own
                    // full scan.
                    ZdoJournal.Skip(ref m_cursor);
                    Count(n);
                    Resets++;
                    return ZdoDrainResult.Reset;
                }
                Emit(in e, into);
            }
            Count(n);
            ChangesOut += into.Count - start;
            return ZdoDrainResult.Changes;
        }

        /// <summary>Edges examined by the last drain.</summary>
        public int LastEvents;
        public int MaxEvents;

        private void Count(int n)
        {
            LastEvents = n;
            EventsRead += n;
            if (n > MaxEvents) MaxEvents = n;
        }

        private void Emit(in ZdoEvent e, List<ZdoChange> into)
        {
            // The Portal flag bypasses the sector filter only when PortalsAlways is set.
            bool portal = PortalsAlways && (e.Flags & ZdoEventFlags.Portal) != 0;
            int before = into.Count;
            switch (e.Kind)
            {
                case ZdoEventKind.Added:
                    if (IsWatched(e.NewSector))
                        Put(into, in e, ZdoChangeKind.Created, e.NewSector, ZdoJournal.NoSector);
                    break;
                case ZdoEventKind.Removed:
                    // A Removed edge flagged PortalList never passes.
                    if ((e.Flags & ZdoEventFlags.PortalList) == 0 && IsWatched(e.OldSector))
                        Put(into, in e, ZdoChangeKind.Removed, e.OldSector, ZdoJournal.NoSector);
                    break;
                case ZdoEventKind.Moved:
                    // One move may yield MovedOut, MovedIn, both or neither; it counts as filtered
                    // only when neither is produced.
                    if (IsWatched(e.OldSector))
                        Put(into, in e, ZdoChangeKind.MovedOut, e.OldSector, e.NewSector);
                    if (IsWatched(e.NewSector))
                        Put(into, in e, ZdoChangeKind.MovedIn, e.NewSector, e.OldSector);
                    break;
                case ZdoEventKind.Changed:
                    if (portal || IsWatched(e.NewSector))
                        Put(into, in e, ZdoChangeKind.Changed, e.NewSector, ZdoJournal.NoSector);
                    break;
                case ZdoEventKind.OwnerChanged:
                    if (portal || IsWatched(e.NewSector))
                        Put(into, in e, ZdoChangeKind.OwnerChanged, e.NewSector, ZdoJournal.NoSector);
                    break;
                case ZdoEventKind.Destroyed:
                    if (portal || IsWatched(e.OldSector))
                        Put(into, in e, ZdoChangeKind.Destroyed, e.OldSector, ZdoJournal.NoSector);
                    break;
                case ZdoEventKind.PortalAdded:
                    if (PortalsAlways || IsWatched(e.NewSector))
                        Put(into, in e, ZdoChangeKind.PortalAdded, e.NewSector, ZdoJournal.NoSector);
                    break;
                case ZdoEventKind.PortalRemoved:
                    if (PortalsAlways || IsWatched(e.OldSector))
                        Put(into, in e, ZdoChangeKind.PortalRemoved, e.OldSector, ZdoJournal.NoSector);
                    break;
            }
            // Filtered counts events, not changes. A kind with no case here also counts as
            // filtered.
            if (into.Count == before) Filtered++;
        }

        private static void Put(List<ZdoChange> into, in ZdoEvent e,
                                ZdoChangeKind kind, uint sector, uint other)
        {
            into.Add(new ZdoChange
            {
                Zdo = e.Zdo, Id = e.Id, Sector = sector, Other = other,
                Kind = kind, Flags = e.Flags, Row = e.Row, Frame = e.Frame
            });
        }

        /// <summary>Releases the cursor so the ring can disarm once every reader
        /// has dropped out.</summary>
        public void Dispose()
        {
            // Dispose is idempotent, so a reader unsubscribes exactly once.
            if (!m_open) return;
            m_open = false;
            ZdoJournal.Unsubscribe();
        }

        public string Stats()
            => $"zdo reader: {(m_open ? "open" : "disposed")}, "
             + $"{(WatchAll ? "all sectors" : m_watched + " sector(s)")} watched, "
             + $"pending {Pending}, read {EventsRead} (last {LastEvents}, max {MaxEvents}), "
             + $"changes {ChangesOut}, filtered {Filtered}, recoveries {Recoveries}, "
             + $"resets {Resets}";
    }
}
