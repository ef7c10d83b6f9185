using System;
using System.Collections.Generic;
using System.Diagnostics;
using DorlaVan.Engine;
using UnityEngine;

namespace DorlaVan
{
    // Feeds the ZDO registry from the journal instead of walking every ZDO in the
    // simulated region every second. The registry stays the single owner of which
    // sectors are watched; this only reports what the game changed in them.
    internal sealed class ZdoEvents : IDisposable
    {
        /// <summary>
        /// A budget shared by every Drain in the same frame, not a limit per call.
        /// </summary>
        internal const int MaxEventsPerSync = 8192;

        private readonly SectorRegistry _registry;
        private readonly ZdoJournalReader _reader;
        private readonly SectorInstanceIndexModule.InstanceAddedHandler _added;
        private readonly SectorInstanceIndexModule.InstanceRemovedHandler _removed;

        private bool _disposed;
        private int _instanceEpoch;
        private int _drainFrame = -1;
        private int _drainedInFrame;

        internal long PortalRevision;

        internal long LabChanges, LabEnters, LabLeaves, LabData, LabOwner, LabPortal, LabRemote;
        internal long LabResets, LabRecoveries, LabNotArmed, LabCapped;
        internal long LabCreatedSet, LabCreatedCleared, LabCreatedUnmatched, LabEpochSyncs;
        internal int LabMaxEvents;
        internal double LabMaxDrainMs;
        internal double LabLastDrainMs;

        // True while the journal is both present and being followed.
        internal bool Armed { get; private set; }

        // True while the reader holds no undelivered change from the journals it is
        // following. Only meaningful while Armed.
        internal bool CaughtUp { get; private set; }

        // Reused so a busy frame does not allocate.
        private readonly List<ZdoChange> _changes = new List<ZdoChange>(256);

        internal ZdoEvents(SectorRegistry registry)
        {
            _registry = registry;
            _reader = new ZdoJournalReader { PortalsAlways = true };

            // Starts from the journal's state; Drain corrects it on the first result.
            Armed = ZdoJournal.IsArmed;
            CaughtUp = false;

            // The same delegate instances subscribed here are the ones removed in Dispose.
            _added = InstanceAdded;
            _removed = InstanceRemoved;
            SectorInstanceIndexModule.InstanceAdded += _added;
            SectorInstanceIndexModule.InstanceRemoved += _removed;
        }


        internal bool IsOpen { get { return !_disposed; } }

        // How many decoded changes are still waiting for the next Drain.
        internal int Pending { get { return _disposed ? -2 : _reader.Pending; } }

        // Whether the created bits follow the instance index exactly, i.e. the last
        // epoch sync matches the index's current epoch.
        internal bool CreatedExact
        {
            get
            {
                // An epoch of 0 means never synced, so the created bits cannot count as exact
                // before SyncCreated has run.
                return !_disposed && _instanceEpoch != 0
                    && SectorInstanceIndexModule.InstanceEventsLive
                    && _instanceEpoch == SectorInstanceIndexModule.InstanceEpoch;
            }
        }

        internal string ReaderStats { get { return _reader.Stats(); } }

        internal void Watch(uint sector) { _reader.Watch(sector); }
        internal void Unwatch(uint sector) { _reader.Unwatch(sector); }

        // Called from the registry's sync, so the decode is capped per frame.
        // Anything left over is picked up by the next sync.
        internal void Drain()
        {
            if (_disposed) return;

            int pending = _reader.Pending;
            // Only stops early while armed; an empty reader that is not armed still drains, so a
            // Reset or Recovered result can arm it again.
            if (pending == 0 && Armed)
            {
                CaughtUp = true;
                return;
            }
            if (pending == -2 && !Armed)
            {
                // The reader has overflowed and the journal is not armed, so there is
                // nothing to drain until it comes back.
                CaughtUp = false;
                return;
            }

            int frame = UnityEngine.Time.frameCount;
            // The first Drain of a new frame resets the shared count.
            if (frame != _drainFrame)
            {
                _drainFrame = frame;
                _drainedInFrame = 0;
            }
            // If a first sync handles 5000 events, a second sync in the same frame gets 3192.
            int room = MaxEventsPerSync - _drainedInFrame;
            if (room <= 0)
            {
                // Left for a later sync. The journal keeps the rest, so nothing is lost.
                CaughtUp = false;
                return;
            }

            long start = Stopwatch.GetTimestamp();
            // Starts empty so that only this drain's changes are applied.
            _changes.Clear();

            ZdoDrainResult result = _reader.Drain(_changes, room);
            switch (result)
            {
                case ZdoDrainResult.NotArmed:
                    LabNotArmed++;
                    CaughtUp = false;
                    // JournalLost runs only when the journal goes from armed to not armed.
                    // Repeated NotArmed results do not call it again.
                    if (Armed)
                    {
                        // The journal is what kept the registry tidy; without it the
                        // registry has to go back to walking the watched region.
                        Armed = false;
                        _registry.JournalLost();
                    }
                    break;

                case ZdoDrainResult.Reset:
                    // The journal was truncated behind the reader, so its offset is
                    // meaningless.
                    LabResets++;
                    Armed = true;
                    // Portal changes may have been dropped with the truncated part, so portal
                    // state is treated as changed.
                    PortalRevision++;
                    _registry.JournalReset();
                    CaughtUp = _reader.Pending == 0;
                    break;

                case ZdoDrainResult.Recovered:
                    // Rescan the dirty sectors through the registry's normal diff
                    // before accepting new changes from the reader.
                    LabRecoveries++;
                    Armed = true;
                    if (_reader.PortalsDirty) PortalRevision++;
                    _registry.JournalRecovered(_reader.DirtySectors);
                    CaughtUp = _reader.Pending == 0;
                    break;

                default:
                    if (!Armed)
                    {
                        Armed = true;
                    }

                    for (int i = 0; i < _changes.Count; i++)
                    {
                        // Applied in the order the reader gave them.
                        bool applied = _registry.Apply(_changes[i]);
                        Count(applied, _changes[i]);
                    }

                    CaughtUp = _reader.Pending == 0;
                    if (!CaughtUp) LabCapped++;
                    break;
            }

            _changes.Clear();

            // The frame budget is charged with the reader's own event count on every path,
            // including Reset and Recovered.
            int handled = _reader.LastEvents;
            _drainedInFrame += handled;
            if (handled > LabMaxEvents) LabMaxEvents = handled;

            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            LabLastDrainMs = ms;
            if (ms > LabMaxDrainMs) LabMaxDrainMs = ms;
        }

        private void Count(bool applied, in ZdoChange c)
        {
            LabChanges++;
            if (c.IsRemote) LabRemote++;
            // Portal changes bump the revision even when the registry did not apply them.
            if ((c.Flags & ZdoEventFlags.Portal) != 0
                || c.Kind == ZdoChangeKind.PortalAdded || c.Kind == ZdoChangeKind.PortalRemoved)
            {
                PortalRevision++;
                LabPortal++;
            }
            // Each applied change falls into exactly one category, and enter and leave are checked
            // first.
            if (!applied) return;

            if (c.Enters) LabEnters++;
            else if (c.Leaves) LabLeaves++;
            else if (c.Kind == ZdoChangeKind.Changed) LabData++;
            else if (c.Kind == ZdoChangeKind.OwnerChanged) LabOwner++;
        }

        #region Instance-index lifecycle

        // Disposal has to unsubscribe the module's static events: leaving a delegate
        // on them would both pin this object forever and keep feeding a registry the
        // mod is no longer using.

        internal void SyncCreated()
        {
            if (_disposed) return;

            if (!SectorInstanceIndexModule.InstanceEventsLive)
            {
                // Clearing the epoch makes CreatedExact false. It also forces a resync once the
                // events are live again, whatever epoch they come back with.
                _instanceEpoch = 0;
                return;
            }

            int epoch = SectorInstanceIndexModule.InstanceEpoch;

            // When the index's epoch moves, the created bits are put back from the
            // index rather than guessed.
            if (_instanceEpoch == epoch) return;

            // The registry is resynced before the epoch is recorded, so a failure here is retried
            // on the next call.
            _registry.ResyncCreated();
            _instanceEpoch = epoch;
            LabEpochSyncs++;
        }

        private void InstanceAdded(ZDO zdo, ZNetView view)
        {
            // Module events are static; one arriving after disposal is ignored.
            if (_disposed || zdo == null) return;

            if (_registry.SetCreated(zdo, zdo.m_uid, true)) LabCreatedSet++;
        }

        private void InstanceRemoved(ZDO zdo, ZDOID id)
        {
            if (_disposed) return;

            // A removal whose ZDO is gone or carries another id leaves the created bit unchanged.
            if (zdo == null || zdo.m_uid != id)
            {
                // Counted so a removal that does not match its ZDO is visible rather
                // than silently ignored.
                LabCreatedUnmatched++;
                return;
            }

            if (_registry.SetCreated(zdo, id, false)) LabCreatedCleared++;
        }

        #endregion

        public void Dispose()
        {
            if (_disposed) return;
            // Set before unsubscribing, so a static event that is still in flight is ignored. A
            // second Dispose does nothing.
            _disposed = true;

            SectorInstanceIndexModule.InstanceAdded -= _added;
            SectorInstanceIndexModule.InstanceRemoved -= _removed;

            _reader.Dispose();
            _changes.Clear();
            Armed = false;
            CaughtUp = false;
            _instanceEpoch = 0;
        }

        internal string Describe()
        {
            return $"journal {(_disposed ? "closed" : Armed ? (CaughtUp ? "following" : "catching up") : "not armed")}, " +
                $"changes {LabChanges} (in {LabEnters}, out {LabLeaves}, data {LabData}, owner {LabOwner}, portal {LabPortal}, from peers {LabRemote}), " +
                $"resets {LabResets}, recoveries {LabRecoveries}, not armed {LabNotArmed}, capped {LabCapped}, " +
                $"max {LabMaxEvents} events / {LabMaxDrainMs:0.000} ms a drain; created bits {(CreatedExact ? "exact" : "from ZDO.Created")} " +
                $"(+{LabCreatedSet} -{LabCreatedCleared}, unmatched {LabCreatedUnmatched}, epoch syncs {LabEpochSyncs}); " +
                _reader.Stats();
        }
    }
}
