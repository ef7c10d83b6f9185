using System;
using System.Collections.Generic;
using System.Diagnostics;
using DorlaVan.Engine;
using UnityEngine;

namespace DorlaVan;

/// <summary>
/// One sector's record: how many core, near and ring references hold it, its build and
/// queue state, and its revisions. The role is derived from the reference counts.
/// </summary>
internal sealed class SectorRec
{
    internal uint Sector;                // 0 is never buildable
    internal Vector2s Zone;
    internal bool InUse;
    internal int RefCore, RefNear, RefRing;
    internal bool Built;
    internal bool Queued;
    internal int QueueToken;
    internal bool PlayerOwned;

    internal int Count;
    internal ulong RevSum;
    internal uint MemberRev;
    internal uint Rev;

    internal int Refs => RefCore + RefNear + RefRing;
    internal bool Full => RefCore + RefNear > 0;
    internal SectorRole Roles => (RefCore > 0 ? SectorRole.Core : SectorRole.None) | (RefNear > 0 ? SectorRole.Near : SectorRole.None) | (RefRing > 0 ? SectorRole.Ring : SectorRole.None);

    /// <summary>Real sectors -- 0 and anything past the world's sector range are not.</summary>
    internal bool Buildable => Sector != 0 && Sector < 262144u;

    /// <summary>Slot in the registry's columns.</summary>
    internal int Slot = -1;
    internal int[] Rows = Array.Empty<int>();
}

/// <summary>
/// The one shared registry of the far world's sectors. Areas borrow the sectors around their
/// far portal (Acquire, Release); each borrowed sector gets a record and, once built, one row
/// per object in it. The rows follow the game: from the ZDO journal when it is armed, else by
/// scanning the built sectors again in turn. A listener (the proxies) hears of every row and
/// sector that changes.
/// </summary>
internal sealed class SectorRegistry : IDisposable
{
    /// <summary>Milliseconds a frame may spend building sectors; the first build of a frame always runs.</summary>
    private const double BuildBudgetMs = 1.5;

    /// <summary>Seconds over which every built sector is scanned again while no journal follows them.</summary>
    private const float RescanSeconds = 1f;

    /// <summary>
    /// Bit flags of a row; Created is the only bit not taken again from the object on refresh.
    /// </summary>
    private const byte Live = 1, Created = 2, Distant = 4, Portal = 8;

    private static readonly SimulationDistance s_oneSector = new SimulationDistance(0, 0, true);
    private static readonly Dictionary<int, bool> s_portalPrefab = new Dictionary<int, bool>();

    internal readonly int Generation;
    internal ISectorRowListener Listener;
    internal bool Disposed { get; private set; }

    // Records, by slot.
    private readonly List<SectorRec> _recs = new List<SectorRec>();
    private readonly Dictionary<uint, int> _slotOf = new Dictionary<uint, int>();
    private readonly Stack<int> _freeSlots = new Stack<int>();
    private readonly Queue<int> _queue = new Queue<int>();
    private int _queueToken;
    private int _inUse;

    // Rows: one object each, in columns.
    private ZDO[] _rowZdo = new ZDO[256];
    private ZDOID[] _rowId = new ZDOID[256];
    private int[] _rowRec = new int[256];
    private byte[] _rowFlags = new byte[256];
    private Vector3[] _rowPos = new Vector3[256];
    private int _rowHigh;
    private readonly Stack<int> _freeRows = new Stack<int>();
    /// <summary>
    /// Keyed by reference, since a ZDO may be reset and reused under another id; FindRow checks the
    /// id.
    /// </summary>
    private readonly Dictionary<ZDO, int> _rowOf = new Dictionary<ZDO, int>(new ZdoIdentity());

    private readonly List<AreaSectors> _areas = new List<AreaSectors>();
    private readonly ZdoEvents _events;
    private readonly List<ZDO> _scratch = new List<ZDO>();
    private readonly HashSet<ZDO> _seen = new HashSet<ZDO>(new ZdoIdentity());
    private readonly List<uint> _near = new List<uint>(), _ring = new List<uint>();
    private readonly List<SectorRole> _nearRoles = new List<SectorRole>();
    private readonly Stopwatch _clock = new Stopwatch();
    private int _rescanAt;
    private float _rescanCredit;
    private float _rescanClock = -1f;
    private long _portalRevision;

    internal long LabBuilds, LabRescans, LabRowsAdded, LabRowsRemoved;

    private sealed class ZdoIdentity : IEqualityComparer<ZDO>
    {
        public bool Equals(ZDO a, ZDO b) => ReferenceEquals(a, b);
        public int GetHashCode(ZDO z) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(z);
    }

    internal SectorRegistry(int generation)
    {
        Generation = generation;
        if (FarWorld.JournalOn) _events = new ZdoEvents(this);
    }

    // ---- records ----

    internal int RecHigh => _recs.Count;

    /// <summary>Records in use.</summary>
    internal int SectorCount => _inUse;

    /// <summary>Sectors are queued to be built.</summary>
    internal bool WillBuild => _queue.Count > 0;

    internal SectorRec RecAt(int slot) => slot >= 0 && slot < _recs.Count && _recs[slot].InUse ? _recs[slot] : null;

    internal bool TryRec(uint sector, out SectorRec rec)
    {
        // A slot may be stale; RecAt returns null unless the record there is in use.
        rec = _slotOf.TryGetValue(sector, out int slot) ? RecAt(slot) : null;
        return rec != null;
    }

    // ---- rows ----

    internal int RowHigh => _rowHigh;

    internal bool RowLive(int row) => row >= 0 && row < _rowHigh && (_rowFlags[row] & Live) != 0;

    internal ZDO RowZdo(int row) => RowLive(row) ? _rowZdo[row] : null;

    internal ZDOID RowId(int row) => RowLive(row) ? _rowId[row] : ZDOID.None;

    internal bool RowDistant(int row) => RowLive(row) && (_rowFlags[row] & Distant) != 0;

    internal bool RowPortal(int row) => RowLive(row) && (_rowFlags[row] & Portal) != 0;

    internal int RowRecSlot(int row) => RowLive(row) ? _rowRec[row] : -1;

    /// <summary>Whether the row's object stands in the scene: from the instance events when they are exact,
    /// else asked of the object.</summary>
    internal bool RowCreated(int row)
    {
        if (!RowLive(row)) return false;
        // Exact bits come from the instance events; otherwise the object is asked each time.
        return CreatedExact ? (_rowFlags[row] & Created) != 0 : _rowZdo[row].Created;
    }

    /// <summary>The row of an object, or -1.</summary>
    internal int FindRow(ZDO zdo)
    {
        if (zdo == null || !_rowOf.TryGetValue(zdo, out int row)) return -1;
        // Lookup is by reference, so the id must also match: a ZDO object reset and reused for
        // another id no longer owns its old row and gives -1.
        return RowLive(row) && _rowId[row] == zdo.m_uid ? row : -1;
    }

    /// <summary>The created bits follow the instance events exactly.</summary>
    internal bool CreatedExact => _events != null && _events.CreatedExact;

    /// <summary>
    /// Revision counts from the registry's own rows and from the journal's events are added.
    /// </summary>
    internal long PortalRevision => _portalRevision + (_events != null ? _events.PortalRevision : 0);

    // ---- areas ----

    /// <summary>Borrows the sectors of the area around zone: its near sectors with their roles and its ring.
    /// Sectors not held yet get a record and are queued to be built.</summary>
    internal AreaSectors Acquire(Vector2s zone, SimulationDistance sim, object owner)
    {
        if (Disposed) throw new ObjectDisposedException(nameof(SectorRegistry));
        _near.Clear();
        _nearRoles.Clear();
        _ring.Clear();
        ZoneSystem zones = ZoneSystem.instance;
        // The loop covers the larger of the two distances, so near sectors are reached even when
        // the total distance is smaller.
        int total = Math.Max(sim.NearSimulationDistance, sim.TotalSimulationDistance);
        for (int y = -total; y <= total; y++)
        for (int x = -total; x <= total; x++)
        {
            var sector = new Vector2s(zone.x + x, zone.y + y);
            // Square distance: the 3x3 block around the zone (d <= 1) is always core, whatever the
            // simulation distance.
            int d = Math.Max(Math.Abs(x), Math.Abs(y));
            uint id = ZdoJournal.SectorOf(sector);
            if (d <= 1)
            {
                _near.Add(id);
                _nearRoles.Add(SectorRole.Core);
            }
            else if (d <= sim.NearSimulationDistance
                && (sim.IsClassic || zones == null || zones.ZonesWithinRadius(zone, sector, sim.NearSimulationDistance, false)))
            {
                _near.Add(id);
                _nearRoles.Add(SectorRole.Near);
            }
            else if (d <= sim.TotalSimulationDistance
                && (sim.IsClassic || zones == null || zones.ZonesWithinRadius(zone, sector, sim.TotalSimulationDistance, true)))
                _ring.Add(id);
        }
        var a = new AreaSectors(this, zone, sim, owner, _near, _nearRoles, _ring);
        for (int i = 0; i < a.Near.Length; i++)
        {
            // The record exists before its counter is raised; a new record starts with all counts
            // at zero.
            SectorRec rec = Hold(a.Near[i], Unpack(a.Near[i]));
            if (a.NearRoles[i] == SectorRole.Core) rec.RefCore++; else rec.RefNear++;
            a.NearRecs[i] = rec.Slot;
            RolesChanged(rec);
        }
        for (int i = 0; i < a.Ring.Length; i++)
        {
            SectorRec rec = Hold(a.Ring[i], Unpack(a.Ring[i]));
            rec.RefRing++;
            a.RingRecs[i] = rec.Slot;
            RolesChanged(rec);
        }
        // Live is set only once every sector is held, so Followed and Release ignore an area still
        // being set up.
        a.Live = true;
        _areas.Add(a);
        return a;
    }

    /// <summary>Gives an area's sectors back; a sector nobody holds any more is dropped with its rows.</summary>
    internal void Release(AreaSectors a)
    {
        // A released area or one from another registry is ignored, so Release can be called more
        // than once.
        if (a == null || !a.Live || !ReferenceEquals(a.Registry, this)) return;
        a.Live = false;
        _areas.Remove(a);
        for (int i = 0; i < a.NearRecs.Length; i++)
        {
            SectorRec rec = RecAt(a.NearRecs[i]);
            if (rec == null) continue;
            // The counter lowered must be the one Acquire raised, chosen by the same stored role.
            if (a.NearRoles[i] == SectorRole.Core) rec.RefCore--; else rec.RefNear--;
            Settle(rec);
        }
        for (int i = 0; i < a.RingRecs.Length; i++)
        {
            SectorRec rec = RecAt(a.RingRecs[i]);
            if (rec == null) continue;
            rec.RefRing--;
            Settle(rec);
        }
    }

    /// <summary>Every sector of the area is built, so its lists come from the rows.</summary>
    internal bool Followed(AreaSectors a)
    {
        if (a == null || !a.Live || !ReferenceEquals(a.Registry, this)) return false;
        for (int i = 0; i < a.NearRecs.Length; i++) if (!Built(a.NearRecs[i])) return false;
        for (int i = 0; i < a.RingRecs.Length; i++) if (!Built(a.RingRecs[i])) return false;
        return true;
    }

    /// <summary>Changes whenever a row of the area's sectors is added, removed or changed.</summary>
    internal long AreaVersion(AreaSectors a)
    {
        long v = 0;
        // Each record's Rev only grows while the area holds it, so the sum changes whenever any of
        // them changes.
        for (int i = 0; i < a.NearRecs.Length; i++) { SectorRec r = RecAt(a.NearRecs[i]); if (r != null) v += r.Rev; }
        for (int i = 0; i < a.RingRecs.Length; i++) { SectorRec r = RecAt(a.RingRecs[i]); if (r != null) v += r.Rev; }
        return v;
    }

    /// <summary>The area's objects as the game lists them: every object of its near sectors, the distant ones
    /// of its ring. A sector not built yet is built now.</summary>
    internal void Collect(AreaSectors a, List<ZDO> near, List<ZDO> distant)
    {
        near.Clear();
        distant.Clear();
        for (int i = 0; i < a.NearRecs.Length; i++)
        {
            SectorRec rec = BuiltNow(a.NearRecs[i]);
            if (rec == null) continue;
            for (int k = 0; k < rec.Count; k++) near.Add(_rowZdo[rec.Rows[k]]);
        }
        for (int i = 0; i < a.RingRecs.Length; i++)
        {
            SectorRec rec = BuiltNow(a.RingRecs[i]);
            if (rec == null) continue;
            for (int k = 0; k < rec.Count; k++)
            {
                int row = rec.Rows[k];
                if ((_rowFlags[row] & Distant) != 0) distant.Add(_rowZdo[row]);
            }
        }
    }

    /// <summary>Adds every object some area keeps: all of a near sector's, a ring sector's distant ones;
    /// with createdOnly only those standing in the scene.</summary>
    internal void CollectKept(List<ZDO> into, bool createdOnly)
    {
        for (int slot = 0; slot < _recs.Count; slot++)
        {
            SectorRec rec = _recs[slot];
            if (!rec.InUse || !rec.Built) continue;
            for (int k = 0; k < rec.Count; k++)
            {
                int row = rec.Rows[k];
                // A sector held only by ring references keeps just its distant rows; Full means
                // some core or near reference holds it.
                if (!rec.Full && (_rowFlags[row] & Distant) == 0) continue;
                if (createdOnly && !RowCreated(row)) continue;
                into.Add(_rowZdo[row]);
            }
        }
    }

    /// <summary>Whether some area keeps the object.</summary>
    internal bool Keeps(ZDO zdo)
    {
        int row = FindRow(zdo);
        if (row < 0) return false;
        SectorRec rec = RecAt(_rowRec[row]);
        // && binds tighter than ||: kept when a core or near reference holds the sector, or a ring
        // reference holds it and the row is distant.
        return rec != null && (rec.Full || rec.RefRing > 0 && (_rowFlags[row] & Distant) != 0);
    }

    /// <summary>Bytes the area's share of the records and rows takes.</summary>
    internal long AreaBytes(AreaSectors a)
    {
        // Per-row bytes summed from the column sizes: 41 per row.
        const int RowBytes = 8 + 12 + 4 + 1 + 12 + 4;
        long bytes = 96L + 12L * (a.Near.Length + a.Ring.Length);
        for (int i = 0; i < a.NearRecs.Length; i++) bytes += Share(RecAt(a.NearRecs[i]), RowBytes);
        for (int i = 0; i < a.RingRecs.Length; i++) bytes += Share(RecAt(a.RingRecs[i]), RowBytes);
        return bytes;
    }

    private static long Share(SectorRec rec, int rowBytes)
        => rec == null ? 0L : (64L + (long)rec.Rows.Length * 4 + (long)rec.Count * rowBytes) / Math.Max(1, rec.Refs);

    // ---- per frame ----

    internal void Update()
    {
        if (Disposed) return;
        if (_events != null)
        {
            _events.SyncCreated();
            _events.Drain();
        }
        BuildQueued();
        if (_events == null || !_events.Armed) RescanSome();
    }

    private void BuildQueued()
    {
        if (_queue.Count == 0) return;
        _clock.Restart();
        bool built = false;
        // At least one build runs per frame however long it takes; after that, builds stop once
        // 1.5 ms have passed. Stale entries are skipped and do not count as a build.
        while (_queue.Count > 0 && (!built || _clock.Elapsed.TotalMilliseconds < BuildBudgetMs))
        {
            int slot = _queue.Dequeue();
            SectorRec rec = RecAt(slot);
            // A slot may have been dropped or reused since it was queued, or built early by
            // BuiltNow; Queued is false then, so the entry is ignored.
            if (rec == null || !rec.Queued) continue;
            Build(rec);
            built = true;
        }
    }

    // Built sectors scanned again in turn, all of them once per RescanSeconds.
    private void RescanSome()
    {
        float now = Time.unscaledTime;
        // dt is capped at RescanSeconds so a long pause cannot set off a flood of scans; the first
        // call after a reset gets dt 0.
        float dt = _rescanClock < 0f ? 0f : Mathf.Min(now - _rescanClock, RescanSeconds);
        _rescanClock = now;
        int built = 0;
        for (int i = 0; i < _recs.Count; i++) if (_recs[i].InUse && _recs[i].Built) built++;
        if (built == 0) return;
        // Credit per frame is built sectors times the fraction of RescanSeconds elapsed: 60 built
        // sectors at 1/60 s a frame give 1 scan per frame.
        _rescanCredit += built * dt / RescanSeconds;
        int n = Mathf.Min(built, Mathf.Max(1, (int)_rescanCredit));
        // n can exceed the credit because at least one sector is scanned per call; the credit is
        // floored at 0 rather than carried as debt.
        _rescanCredit = Mathf.Max(0f, _rescanCredit - n);
        for (int step = 0; step < _recs.Count && n > 0; step++)
        {
            // The cursor resumes where the last call stopped, so over time every built sector is
            // reached in turn.
            _rescanAt = (_rescanAt + 1) % _recs.Count;
            SectorRec rec = _recs[_rescanAt];
            if (!rec.InUse || !rec.Built) continue;
            Rescan(rec);
            n--;
        }
    }

    // ---- the journal ----

    /// <summary>One change from the journal; true when it changed a row.</summary>
    internal bool Apply(in ZdoChange c)
    {
        if (Disposed) return false;
        // Portal changes bump the revision even in sectors no area holds.
        if (c.Kind == ZdoChangeKind.PortalAdded || c.Kind == ZdoChangeKind.PortalRemoved) _portalRevision++;
        if (!TryRec(c.Sector, out SectorRec rec) || !rec.Built) return false;
        ZDO zdo = c.Zdo;
        int row = FindRow(zdo);
        if (c.Enters)
        {
            if (zdo == null || !c.IsCurrent) return false;
            if (row >= 0)
            {
                // The object already has a row in this sector, so nothing changes.
                if (_rowRec[row] == rec.Slot) return false;
                // The object moved here from another held sector; its old row goes first, so an
                // object has at most one row.
                RemoveRow(row);
            }
            AddRow(rec, zdo);
            return true;
        }
        if (c.Leaves)
        {
            // a destroyed object's ZDO is reset (and may be reused) by now: its row is the one of the change's id
            if (zdo != null && _rowOf.TryGetValue(zdo, out int at) && RowLive(at) && _rowId[at] == c.Id) row = at;
            // A leave only removes a row that belongs to the change's own sector.
            if (row < 0 || _rowRec[row] != rec.Slot) return false;
            RemoveRow(row);
            return true;
        }
        // Any other change refreshes a row the object already has.
        if (row < 0) return false;
        return Refresh(rec, row);
    }

    /// <summary>The journal no longer keeps the rows tidy: the built sectors are scanned again from now on.</summary>
    internal void JournalLost()
    {
        // With the clock reset, the first rescan afterwards gets dt 0 and starts from no credit.
        _rescanCredit = 0f;
        _rescanClock = -1f;
    }

    /// <summary>The journal lost its history: every built sector is scanned again now.</summary>
    internal void JournalReset()
    {
        for (int slot = 0; slot < _recs.Count; slot++)
            if (_recs[slot].InUse && _recs[slot].Built) Rescan(_recs[slot]);
    }

    /// <summary>The journal recovered with these sectors touched: they are scanned again now.</summary>
    internal void JournalRecovered(List<int> sectors)
    {
        if (sectors == null) return;
        for (int i = 0; i < sectors.Count; i++)
            if (TryRec((uint)sectors[i], out SectorRec rec) && rec.Built) Rescan(rec);
    }

    /// <summary>The created bits are put back from the scene's instances.</summary>
    internal void ResyncCreated()
    {
        ZNetScene scene = ZNetScene.instance;
        for (int row = 0; row < _rowHigh; row++)
        {
            if ((_rowFlags[row] & Live) == 0) continue;
            bool created = scene != null && scene.HaveInstance(_rowZdo[row]);
            // unchecked because ~ of a byte is an int.
            if (created) _rowFlags[row] |= Created; else _rowFlags[row] &= unchecked((byte)~Created);
        }
        Listener?.CreatedResynced();
    }

    /// <summary>An instance of the object was made or taken out; true when its row's bit changed.</summary>
    internal bool SetCreated(ZDO zdo, ZDOID id, bool created)
    {
        int row = FindRow(zdo);
        // The id must match too, so an event for a reused ZDO object does not touch the row of its
        // former id.
        if (row < 0 || _rowId[row] != id) return false;
        bool was = (_rowFlags[row] & Created) != 0;
        if (was == created) return false;
        if (created) _rowFlags[row] |= Created; else _rowFlags[row] &= unchecked((byte)~Created);
        Listener?.RowCreated(row, created);
        return true;
    }

    // ---- diagnostics ----

    /// <summary>Nothing is queued and the journal, when one follows, has caught up.</summary>
    internal bool LabSettled => _queue.Count == 0 && (_events == null || !_events.Armed || _events.CaughtUp);

    /// <summary>The area's lists from the rows against the game's own listing, ghosts left out of the game's.</summary>
    internal bool LabCompare(AreaSectors a, out int nearMinus, out int nearPlus, out int distantMinus, out int distantPlus, out int ghosts)
    {
        nearMinus = nearPlus = distantMinus = distantPlus = ghosts = 0;
        if (ZDOMan.instance == null || a == null || !a.Live) return true;
        var mineNear = new List<ZDO>();
        var mineDistant = new List<ZDO>();
        Collect(a, mineNear, mineDistant);
        var gameNear = new List<ZDO>();
        var gameDistant = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(a.Zone, a.Sim, gameNear, gameDistant);
        ghosts = DropGhosts(a, gameNear) + DropGhosts(a, gameDistant);
        Differ(mineNear, gameNear, out nearMinus, out nearPlus);
        Differ(mineDistant, gameDistant, out distantMinus, out distantPlus);
        return nearMinus + nearPlus + distantMinus + distantPlus == 0;
    }

    /// <summary>Takes out of a list the game made for the area what is no object of its sectors any more.</summary>
    internal void LabDropGhosts(AreaSectors a, List<ZDO> near) => DropGhosts(a, near);

    internal string Describe()
    {
        int built = 0, rows = 0;
        for (int i = 0; i < _recs.Count; i++)
        {
            if (!_recs[i].InUse) continue;
            if (_recs[i].Built) built++;
            rows += _recs[i].Count;
        }
        return $"registry generation {Generation}: {_inUse} sectors ({built} built, {_queue.Count} queued) for {_areas.Count} area(s), " +
            $"{rows} rows; {LabBuilds} builds, {LabRescans} scans, rows +{LabRowsAdded} -{LabRowsRemoved}; " +
            (_events != null ? _events.Describe() : "no journal");
    }

    public void Dispose()
    {
        if (Disposed) return;
        Disposed = true;
        // The listener hears of the disposal first; the finally clears everything even if it
        // throws.
        try { Listener?.RegistryDisposed(); }
        finally
        {
            Listener = null;
            _events?.Dispose();
            // Areas are marked not live so a later Release or Followed on them does nothing.
            foreach (AreaSectors a in _areas) a.Live = false;
            _areas.Clear();
            _recs.Clear();
            _slotOf.Clear();
            _freeSlots.Clear();
            _queue.Clear();
            _rowOf.Clear();
            _freeRows.Clear();
            _rowHigh = 0;
            _inUse = 0;
        }
    }

    // ---- inside ----

    private static Vector2s Unpack(uint sector)
        => sector < 262144u ? new Vector2s((int)(sector % 512u) - 256, (int)(sector / 512u) - 256) : new Vector2s(0, 0);

    private SectorRec Hold(uint sector, Vector2s zone)
    {
        // An existing record is returned as it stands; its reference counts are kept.
        if (_slotOf.TryGetValue(sector, out int slot)) return _recs[slot];
        SectorRec rec;
        if (_freeSlots.Count > 0)
        {
            slot = _freeSlots.Pop();
            rec = _recs[slot];
        }
        else
        {
            slot = _recs.Count;
            rec = new SectorRec { Slot = slot };
            _recs.Add(rec);
        }
        rec.Sector = sector;
        rec.Zone = zone;
        rec.InUse = true;
        // A reused slot carries old state: counts, build flag and row count are reset, while its
        // Rows array is kept for reuse.
        rec.RefCore = rec.RefNear = rec.RefRing = 0;
        rec.Built = false;
        rec.Count = 0;
        // Rev is bumped so any sum of revisions over this slot changes.
        rec.Rev++;
        _slotOf[sector] = slot;
        _inUse++;
        // A record that cannot be built is held but never queued; Built(slot) counts it as built
        // so areas are still followed.
        if (rec.Buildable)
        {
            rec.Queued = true;
            rec.QueueToken = ++_queueToken;
            _queue.Enqueue(slot);
        }
        return rec;
    }

    private void RolesChanged(SectorRec rec) => Listener?.RolesChanged(rec);

    // A record nobody holds is dropped with its rows.
    private void Settle(SectorRec rec)
    {
        // Roles are reported first, also for a sector about to be dropped.
        RolesChanged(rec);
        if (rec.Refs > 0) return;
        Listener?.SectorDropped(rec);
        // FreeRow, not RemoveRow: a dropped sector sends no per-row RowRemoved calls, only the
        // SectorDropped above, which the listener hears while the rows still exist.
        for (int k = rec.Count - 1; k >= 0; k--) FreeRow(rec.Rows[k]);
        rec.Count = 0;
        // Only a built sector was given to the journal to watch, in Build.
        if (rec.Built && _events != null) _events.Unwatch(rec.Sector);
        rec.InUse = rec.Built = rec.Queued = false;
        rec.Rev++;
        _slotOf.Remove(rec.Sector);
        _freeSlots.Push(rec.Slot);
        _inUse--;
    }

    private bool Built(int slot)
    {
        SectorRec rec = RecAt(slot);
        return rec != null && (rec.Built || !rec.Buildable);
    }

    private SectorRec BuiltNow(int slot)
    {
        SectorRec rec = RecAt(slot);
        if (rec == null || !rec.Buildable) return null;
        if (!rec.Built) Build(rec);
        return rec;
    }

    // Lists the sector's objects into rows, and has the journal watch it.
    private void Build(SectorRec rec)
    {
        rec.Queued = false;
        // Queued is already cleared, so without a ZDOMan the record stays unbuilt and unqueued;
        // only BuiltNow tries it again.
        if (ZDOMan.instance == null) return;
        _scratch.Clear();
        ZDOMan.instance.FindSectorObjects(rec.Zone, s_oneSector, _scratch, null);
        for (int i = 0; i < _scratch.Count; i++)
        {
            ZDO zdo = _scratch[i];
            if (zdo == null || !zdo.IsValid()) continue;
            int row = FindRow(zdo);
            // An object listed here that still has a row in another sector is moved to this one.
            if (row >= 0) RemoveRow(row);
            // Quiet: no per-row Rev bump or RowAdded; the build ends with one Rev bump and one
            // SectorBuilt.
            AddRow(rec, zdo, quiet: true);
        }
        _scratch.Clear();
        rec.Built = true;
        rec.Rev++;
        LabBuilds++;
        _events?.Watch(rec.Sector);
        Listener?.SectorBuilt(rec);
    }

    // Compares the sector's rows with what stands in it now.
    private void Rescan(SectorRec rec)
    {
        if (ZDOMan.instance == null) return;
        LabRescans++;
        _scratch.Clear();
        _seen.Clear();
        ZDOMan.instance.FindSectorObjects(rec.Zone, s_oneSector, _scratch, null);
        for (int i = 0; i < _scratch.Count; i++)
        {
            ZDO zdo = _scratch[i];
            if (zdo == null || !zdo.IsValid()) continue;
            _seen.Add(zdo);
            int row = FindRow(zdo);
            if (row >= 0 && _rowRec[row] == rec.Slot) Refresh(rec, row);
            else
            {
                if (row >= 0) RemoveRow(row);
                AddRow(rec, zdo);
            }
        }
        // Backwards, because RemoveRow moves the last row into the removed place; a row goes when
        // its ZDO now carries another id or was not seen in this scan.
        for (int k = rec.Count - 1; k >= 0; k--)
        {
            int row = rec.Rows[k];
            ZDO zdo = _rowZdo[row];
            if (zdo == null || zdo.m_uid != _rowId[row] || !_seen.Contains(zdo)) RemoveRow(row);
        }
        _scratch.Clear();
        _seen.Clear();
    }

    // A row's object moved or changed kind: its flags and place are taken again.
    private bool Refresh(SectorRec rec, int row)
    {
        ZDO zdo = _rowZdo[row];
        byte flags = Flags(zdo, _rowFlags[row]);
        Vector3 pos = zdo.GetPosition();
        if (flags == _rowFlags[row] && pos == _rowPos[row]) return false;
        if (((flags ^ _rowFlags[row]) & Portal) != 0) _portalRevision++;
        _rowFlags[row] = flags;
        _rowPos[row] = pos;
        rec.Rev++;
        Listener?.RowChanged(rec, row);
        return true;
    }

    private byte Flags(ZDO zdo, byte old)
    {
        // The Created bit carries over from the old flags; Live, Distant and Portal are taken
        // again from the object.
        byte f = (byte)(Live | (old & Created));
        if (zdo.Distant) f |= Distant;
        if (IsPortal(zdo.GetPrefab())) f |= Portal;
        return f;
    }

    private static bool IsPortal(int prefab)
    {
        // Only answers found from a prefab are cached; without a scene or prefab the answer is
        // false and asked again next time.
        if (s_portalPrefab.TryGetValue(prefab, out bool portal)) return portal;
        ZNetScene scene = ZNetScene.instance;
        GameObject go = scene != null ? scene.GetPrefab(prefab) : null;
        if (go == null) return false;
        portal = go.GetComponent<TeleportWorld>() != null;
        s_portalPrefab[prefab] = portal;
        return portal;
    }

    private void AddRow(SectorRec rec, ZDO zdo, bool quiet = false)
    {
        int row;
        if (_freeRows.Count > 0) row = _freeRows.Pop();
        else
        {
            row = _rowHigh++;
            // All five columns grow together by doubling, so they always have the same length.
            if (row >= _rowZdo.Length) Grow();
        }
        _rowZdo[row] = zdo;
        _rowId[row] = zdo.m_uid;
        _rowRec[row] = rec.Slot;
        _rowPos[row] = zdo.GetPosition();
        ZNetScene scene = ZNetScene.instance;
        bool created = CreatedExact ? scene != null && scene.HaveInstance(zdo) : zdo.Created;
        _rowFlags[row] = Flags(zdo, created ? Created : (byte)0);
        if ((_rowFlags[row] & Portal) != 0) _portalRevision++;
        _rowOf[zdo] = row;
        // A record's Rows grows to at least 16, then doubles.
        if (rec.Count == rec.Rows.Length) Array.Resize(ref rec.Rows, Math.Max(16, rec.Rows.Length * 2));
        rec.Rows[rec.Count++] = row;
        LabRowsAdded++;
        if (quiet) return;
        rec.Rev++;
        Listener?.RowAdded(rec, row);
    }

    private void RemoveRow(int row)
    {
        SectorRec rec = RecAt(_rowRec[row]);
        if (rec != null)
        {
            int k = Array.IndexOf(rec.Rows, row, 0, rec.Count);
            // Swap-remove: the last row takes slot k, so the order of Rows is not kept and loops
            // that remove while iterating must run backwards.
            if (k >= 0) rec.Rows[k] = rec.Rows[--rec.Count];
            rec.Rev++;
        }
        if ((_rowFlags[row] & Portal) != 0) _portalRevision++;
        LabRowsRemoved++;
        // The listener hears of the removal before the row's columns are cleared; rec is null when
        // the row's record is gone.
        Listener?.RowRemoved(rec, row);
        FreeRow(row);
    }

    private void FreeRow(int row)
    {
        ZDO zdo = _rowZdo[row];
        // The mapping is removed only if it still points at this row, because the same ZDO object
        // may already have been given a newer row elsewhere.
        if (zdo != null && _rowOf.TryGetValue(zdo, out int at) && at == row) _rowOf.Remove(zdo);
        _rowZdo[row] = null;
        _rowId[row] = ZDOID.None;
        _rowRec[row] = -1;
        _rowFlags[row] = 0;
        _freeRows.Push(row);
    }

    private void Grow()
    {
        int n = _rowZdo.Length * 2;
        Array.Resize(ref _rowZdo, n);
        Array.Resize(ref _rowId, n);
        Array.Resize(ref _rowRec, n);
        Array.Resize(ref _rowFlags, n);
        Array.Resize(ref _rowPos, n);
    }

    private int DropGhosts(AreaSectors a, List<ZDO> list)
    {
        int before = list.Count;
        // A ghost is null, invalid, or no longer in any sector the area holds.
        list.RemoveAll(z => z == null || !z.IsValid() || !Holds(a, ZdoJournal.SectorOf(z.GetSector())));
        return before - list.Count;
    }

    private static bool Holds(AreaSectors a, uint sector)
        => Array.IndexOf(a.Near, sector) >= 0 || Array.IndexOf(a.Ring, sector) >= 0;

    private static void Differ(List<ZDO> mine, List<ZDO> game, out int minus, out int plus)
    {
        // Compared as sets, so an object listed twice counts once.
        var g = new HashSet<ZDO>(game);
        var m = new HashSet<ZDO>(mine);
        minus = 0;
        plus = 0;
        foreach (ZDO z in m) if (!g.Contains(z)) minus++;
        foreach (ZDO z in g) if (!m.Contains(z)) plus++;
    }
}
