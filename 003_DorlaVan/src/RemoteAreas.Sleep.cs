using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace DorlaVan
{
    internal sealed partial class RemoteAreas
    {
        // wake a far area before it shows: ZDO data usually answers already when its portal stands on a window page, but a portal
        // first rendered after the area went to sleep asks the streaming directly, and its surroundings need the area awake first
        internal void WakeFor(ZDO farPortal)
        {
            if (farPortal == null) return;
            SyncSleepMode();
            _watchedAt[farPortal.m_uid] = Time.time;
            if (_sectorOn) { WakeForSector(farPortal); return; }
            Area area;
            if (_shimReg != null && _byPortal.TryGetValue(farPortal.m_uid, out area) && !area.Draining
                && WatchMates(area, Time.time, true) && !_paused.ContainsKey(farPortal.m_uid))
            {
                if (FarFlags.SleepBudget) TurnSome(null);
                return;
            }
            Area a;
            // No pause record means the area is already awake, so there is nothing to wake.
            if (!_paused.ContainsKey(farPortal.m_uid) || !_byPortal.TryGetValue(farPortal.m_uid, out a)) return;
            if (FarFlags.SleepBudget && !a.Draining)
            {
                // The area is set to waking and handed to TurnSome first, so it gets the frame's
                // grant ahead of the others.
                a.Turn = -1;
                TurnSome(a);
            }
            else Wake(a);
        }

        // ParticleHost pauses a far portal's simulation itself; the record belongs to the area, and an asleep area keeps new ones frozen
        internal bool AdoptPaused(ZDOID farPortal, ParticleSystem ps, float pausedAt = -1f)
        {
            SyncSleepMode();
            if (_sectorOn) return AdoptPausedSector(farPortal, ps, pausedAt);
            List<ParticleSystem> list;
            // Without a pause record the area is awake and the caller keeps the system. True means
            // the area now holds it and wakes it with the rest.
            if (!_paused.TryGetValue(farPortal, out list)) return false;
            list.Add(ps);
            return true;
        }

        // which far portals are about to show, where the player is already looking, and how long a far area has run with nobody watching it
        private void UpdateSightSpread()
        {
            float now = Time.time;
            Camera eye = Utils.GetMainCamera();
            Vector3 eyePos = Vector3.zero;
            Vector3 eyeFwd = Vector3.forward;
            float spreadCos = 1f;
            float reach = WindowReach.Render + 10f;
            if (eye != null)
            {
                eyePos = eye.transform.position;
                eyeFwd = eye.transform.forward;
                // This is half the wider of the vertical and horizontal field of view, plus
                // WakeLead, capped at 179 degrees before the cosine. A 60 degree vertical view at
                // 16:9 is about 91.5 degrees across, so the cone is about 45.75 degrees plus the
                // lead.
                spreadCos = Mathf.Cos(Mathf.Min(Mathf.Max(eye.fieldOfView, Camera.VerticalToHorizontalFieldOfView(eye.fieldOfView, eye.aspect)) * 0.5f + WakeLead, 179f)
                    * Mathf.Deg2Rad);
            }
            foreach (PortalLink link in PortalLink.All)
            {
                ZDO partner = link.PartnerZdo;
                Area area;
                if (partner == null || !_byPortal.TryGetValue(partner.m_uid, out area) || area.Draining) continue;
                bool watched = link.Watched;
                if (!watched && eye != null && link.IsActive)
                {
                    Vector3 offset = link.Frame.Center - eyePos;
                    float dist = offset.magnitude;
                    // Anything within 5 units counts as watched whatever the direction, which also
                    // keeps the division by dist away from zero.
                    watched = dist <= reach && (dist < 5f || Vector3.Dot(offset / dist, eyeFwd) > spreadCos);
                }
                if (!watched) continue;
                _watchedAt[area.Portal] = now;
                // A seen area that has a pause record and is asleep or going to sleep is turned
                // around to wake; a wake already running keeps its place.
                if (area.Turn >= 0 && _paused.ContainsKey(area.Portal)) area.Turn = -1;
                if (_shimReg != null) WatchMates(area, now, true);
            }
            foreach (Area a in _areas)
            {
                if (a.Draining || !Stands(a)) continue;
                // The first check is put off by 0 to 1023/1024 s taken from the portal's hash, so
                // areas spread their checks across one second instead of landing on the same
                // frame.
                if (a.SightAt <= 0f) a.SightAt = now + (a.Portal.GetHashCode() & 1023) / 1024f;
                if (now < a.SightAt) continue;
                // After that each area is checked once a second. After a long stall the next check
                // is set a second from now, rather than firing every frame until the schedule
                // catches up.
                a.SightAt++;
                if (a.SightAt <= now) a.SightAt = now + 1f;
                float seen;
                // An area seen in the last 3 seconds stays as it is.
                if (_watchedAt.TryGetValue(a.Portal, out seen) && now - seen < 3f) continue;
                // A Turn below zero is a wake in progress, and it is reversed. A standing area
                // only starts to sleep once it has been scanned and holds no pause record yet.
                if (a.Turn < 0 || (a.Turn == 0 && !_paused.ContainsKey(a.Portal) && a.ScannedAt > 0f)) StartSleep(a);
            }
            // no change of mind is lost between them, and a wide camera or a window wall never ends a frame with a hitch still queued
            TurnSome(null);
        }

        // the first step of a sleep: the record is ready, and the frame's one grant banks for the steps that follow;
        // an area that never held anything and has already found nothing needs no record until something is spawned near it
        private void StartSleep(Area a)
        {
            a.Turn = 1;
            a.TurnAt = 0;
            // Sector mode keeps no per-area record: Asleep stands in for it, and the entries are
            // filed by zone.
            if (_sectorOn) { a.Asleep = true; return; }
            if (!_paused.ContainsKey(a.Portal))
            {
                // The area's own lists are reused and cleared, so repeated sleeps allocate nothing
                // after the first.
                List<ParticleSystem> systems = a.PausedList ?? (a.PausedList = new List<ParticleSystem>());
                systems.Clear();
                _paused[a.Portal] = systems;
            }
            if (!_frozen.ContainsKey(a.Portal))
            {
                List<GameObject> list = a.FrozenList ?? (a.FrozenList = new List<GameObject>());
                list.Clear();
                _frozen[a.Portal] = list;
            }
        }

        // wake-up work is banked a little for each window frame or model edit it overlaps, so that frame stays inside its own time instead of
        // stacking the banked share on top; a pass that runs dry keeps its place when any are left, and waits for the next frame when none are
        private void TurnSome(Area first)
        {
            int frame = Time.frameCount;
            // The time spent and the first-step grant reset once per frame, so several calls in
            // one frame share one budget.
            if (frame != _turnFrame)
            {
                _turnFrame = frame;
                _turnMs = 0;
                _turned = false;
            }
            if (_sectorOn) EnsureAwakeSet();
            _turnClock.Restart();
            // The caller's area is turned before any other; if it runs the budget out, the passes
            // are skipped.
            bool going = first == null || TurnArea(first);
            // wakes in the order portals stand, then the sleeps, one step each in turn
            for (int pass = 0; pass < 2 && going; pass++)
            {
                foreach (Area a in _areas)
                {
                    if (a.Draining) continue;
                    // Pass 0 takes only waking areas (Turn below zero) and pass 1 only sleeping
                    // ones, so wakes always go first.
                    if (pass == 0 ? a.Turn >= 0 : a.Turn <= 0) continue;
                    if (!TurnArea(a)) { going = false; break; }
                }
            }
            _turnMs += _turnClock.Elapsed.TotalMilliseconds;
            if (_turnMs > LabTurnMsMax) LabTurnMsMax = _turnMs;
        }

        // a sleep turned by a door is re-entered from its record, so the clock only counts what one frame did
        private bool TurnArea(Area a)
        {
            while (a.Turn != 0)
            {
                // The first step of a frame always runs, even over budget, so no frame passes
                // without progress. After that a step runs only while the time counted across this
                // frame's calls stays under SleepBudgetMs.
                if (_turned && _turnMs + _turnClock.Elapsed.TotalMilliseconds >= SleepBudgetMs) return false;
                _turned = true;
                if (a.Turn < 0)
                {
                    if (_sectorOn) WakeStepSector(a);
                    else WakeStep(a);
                }
                else if (_sectorOn) SleepStepSector(a);
                else SleepStep(a);
            }
            // True means this area reached standing and the caller may move on to the next.
            return true;
        }

        // one wake-up step: a frozen object comes back first, then a paused one keeps playing; once the record runs dry the area is awake
        private void WakeStep(Area a)
        {
            List<GameObject> frozen;
            List<ParticleSystem> systems;
            // Frozen objects come back before paused systems resume. Each is taken from the end of
            // its list, one per step.
            if (_frozen.TryGetValue(a.Portal, out frozen) && frozen.Count > 0)
            {
                GameObject g = frozen[frozen.Count - 1];
                frozen.RemoveAt(frozen.Count - 1);
                if (g != null && !g.activeSelf) g.SetActive(true);
                LabTurned++;
                return;
            }
            if (_paused.TryGetValue(a.Portal, out systems) && systems.Count > 0)
            {
                ParticleSystem ps = systems[systems.Count - 1];
                systems.RemoveAt(systems.Count - 1);
                if (ps != null && ps.isPaused) ps.Play(false);
                LabTurned++;
                return;
            }
            // Dropping both records is what marks the area awake, since the other paths test
            // _paused for asleep.
            _frozen.Remove(a.Portal);
            _paused.Remove(a.Portal);
            a.Turn = 0;
        }
        // one sleep step: one behaviour node pauses its playing particle systems and, when it may be frozen, is switched off
        private void SleepStep(Area a)
        {
            // TurnAt walks Lively once; reaching its end finishes the sleep with whatever was
            // paused and frozen so far.
            if (a.TurnAt >= a.Lively.Count)
            {
                a.Turn = 0;
                return;
            }
            ZNetView owner = a.Lively[a.TurnAt++];
            // A destroyed entry uses up the step without counting.
            if (owner == null) return;
            // mates the shim holds for this area ride along: they belong to the same walk and are told apart by their own holds
            if (_shimReg != null && !ShimHolds(a, owner)) return;
            LabTurned++;
            List<ParticleSystem> systems;
            // a paused system stops emitting but keeps its particles; without that the tinted copies of a remote scene rot in place
            if (!FarFlags.ParticleWindowGate && _paused.TryGetValue(a.Portal, out systems))
            {
                owner.GetComponentsInChildren(false, s_systems);
                foreach (ParticleSystem ps in s_systems)
                {
                    if (!ps.isPlaying) continue;
                    ps.Pause(false);
                    systems.Add(ps);
                }
            }
            List<GameObject> frozenList;
            // An object is switched off only after its particles are paused, and only when the
            // frozen record exists to list it.
            if (Freezable(owner, a) && _frozen.TryGetValue(a.Portal, out frozenList))
            {
                owner.gameObject.SetActive(false);
                frozenList.Add(owner.gameObject);
            }
        }

        // the turning records, by the far areas that hold still (managed mode only; the shim keeps the far area's own sleep flag)
        internal int LabFrozenNow { get { return _frozenAt.Count; } }
        internal int LabPausedNow { get { return _pausedAt.Count; } }
        internal int LabSleepZones { get { return _sleeperZones.Count; } }
        internal int LabAsleepIn(ZDO farPortal)
        {
            Area a;
            if (farPortal == null || ZNet.instance == null || _sleepers.Count == 0 || !_byPortal.TryGetValue(farPortal.m_uid, out a)) return 0;
            SimulationDistance sim = AreaDistance();
            int near = sim.NearSimulationDistance;
            int total = sim.TotalSimulationDistance;
            // span covers every sector within total rings of the area's zone, so total 2 gives 5 x
            // 5 = 25; ring order puts the zone itself first.
            int span = (2 * total + 1) * (2 * total + 1);
            int held = 0;
            for (int k = 0; k < span; k++)
            {
                RingOffset(k, out int dx, out int dy, out int ring);
                Sleepers s;
                if (!_sleepers.TryGetValue(ZoneIndex(a.Zone.x + dx, a.Zone.y + dy), out s)) continue;
                // Distant entries count anywhere in the span, near ones only within the near
                // rings. Held skips entries whose record names another zone, so an entry rehomed
                // to a new bucket is counted once.
                held += Held(_frozenAt, s.FrozenDistant, s.Index) + Held(_pausedAt, s.PausedDistant, s.Index);
                if (ring <= near) held += Held(_frozenAt, s.Frozen, s.Index) + Held(_pausedAt, s.Paused, s.Index);
            }
            return held;
        }
        private static int Held<T>(Dictionary<T, Sleeper> at, List<T> list, int zone) where T : UnityEngine.Object
        {
            int held = 0;
            foreach (T entry in list)
            {
                Sleeper rec;
                if (entry != null && at.TryGetValue(entry, out rec) && rec.Zone == zone) held++;
            }
            return held;
        }
        internal string DescribeSleep()
        {
            return "sector sleep: " + (_sectorOn ? "on" : "off") + ", " + _frozenAt.Count + " frozen and " + _pausedAt.Count + " paused in " + _sleeperZones.Count + " zones; "
                + "areas woken at once for a window " + LabSyncWakes + " (longest " + LabSyncWakeMsMax.ToString("0.00") + " ms), "
                + "entries woken as their zones joined " + LabJoinWoken + ", "
                + "objects left awake " + LabSpared;
        }

        // whether an anchor zone is being simulated now, by this area's or any other source's hold
        internal bool IsAwakeZone(Vector2s zone)
        {
            return _awakeLv != null && (_awakeLv[ZoneIndex(zone.x, zone.y)] & AllAwake) != 0;
        }
        // the game lays sectors out as one long x-major strip, so the coordinates pack into the one id its checks already trust
        private static int ZoneIndex(int x, int y) { return (int)ZoneSystem.SectorToIndex(x, y).Sector; }
        private static int ZoneIndex(Vector3 at) { return (int)ZoneSystem.GetSectorIndex(at).Sector; }
        // the sleep mode may change between frames: entries turned on their own are woken before the other side takes over, and
        // every area is put back to standing, so a shared record is never read one way while it was filled another
        private void SyncSleepMode()
        {
            bool wanted = FarFlags.SectorSleep;
            if (wanted == _sectorOn) return;
            // The old mode's records are emptied while _sectorOn still names the mode that filled
            // them, and only then is it flipped.
            if (_sectorOn) WakeAllSleepers();
            else foreach (Area a in _areas)
            {
                if (_paused.ContainsKey(a.Portal) || _frozen.ContainsKey(a.Portal)) Wake(a);
            }
            _sectorOn = wanted;
            // Every area restarts standing in the new mode, so a sleep half done in the old one
            // begins again from scratch.
            foreach (Area a in _areas)
            {
                a.Turn = 0;
                a.Asleep = false;
                a.WakeAt = 0;
                a.WakePhase = 0;
            }
        }

        // the per-area clock for the zone-sleep mode: each area is left awake after the last window or camera seen of its portal,
        // turns a stationary one off when both pass, back when a window or the camera reaches its portal again, and sweeps the
        // sectors that hold turned away nobody as their entries show up again
        private void UpdateSightSector()
        {
            float now = Time.time;
            // With the budget off, sleeps run to the end at once and seen areas wake in one pass.
            bool spread = FarFlags.SleepBudget;
            foreach (PortalLink link in PortalLink.All)
            {
                ZDO partner = link.PartnerZdo;
                Area area;
                if (partner == null || !_byPortal.TryGetValue(partner.m_uid, out area) || area.Draining) continue;
                if (!link.Watched && (!link.IsActive || !WindowReach.AboutToShow(link))) continue;
                _watchedAt[area.Portal] = now;
                if (area.Asleep) { if (spread) BeginWake(area); else WakeZones(area); }
            }
            foreach (Area a in _areas)
            {
                if (a.Draining || !Stands(a)) continue;
                if (a.SightAt <= 0f) a.SightAt = now + (a.Portal.GetHashCode() & 1023) / 1024f;
                if (now < a.SightAt) continue;
                a.SightAt++;
                if (a.SightAt <= now) a.SightAt = now + 1f;
                float seen;
                if (_watchedAt.TryGetValue(a.Portal, out seen) && now - seen < 3f) continue;
                if (a.Turn < 0 || (a.Turn == 0 && !a.Asleep && a.ScannedAt > 0f))
                {
                    StartSleep(a);
                    // The awake marks are set up before the steps, because AwakeFor reads them to
                    // spare entries in sectors that are still simulated.
                    if (!spread) { EnsureAwakeSet(); while (a.Turn > 0) SleepStepSector(a); }
                }
            }
            EnsureAwakeSet();
            foreach (PortalLink link in PortalLink.All)
            {
                ZDO partner = link.PartnerZdo;
                Area area;
                if (partner == null || !link.IsActive || !_byPortal.TryGetValue(partner.m_uid, out area)) continue;
                // A portal that is actually on screen cannot wait for the budget while its area is
                // asleep or mid-wake, so everything is woken in this frame.
                if ((area.Asleep || area.Turn < 0) && WindowReach.OnScreen(link)) SyncWake(area);
            }
            if (spread) TurnSome(null);
            SweepSleepers(now);
        }
        // a portal is coming onto the screen over a sector that is still turned away: stand the area up from the door, and
        // instead of an overlay a settling mate's own taps walk the record one step after another a little at a time,
        // dropping the mate's screen before the scene the far side of its frame is filled with arrives
        private void BeginWake(Area a)
        {
            // A wake already in progress keeps its place in the ring walk.
            if (a.Turn < 0) return;
            a.Turn = -1;
            a.Asleep = false;
            a.WakeAt = 0;
            a.WakePhase = 0;
        }
        // what a lookup onto a window calls first: the sector it is after is woken for at once, whatever the frame has left to give
        private void WakeForSector(ZDO farPortal)
        {
            Area a;
            // Nothing to do for an area that is standing and not mid-wake.
            if (!_byPortal.TryGetValue(farPortal.m_uid, out a) || (!a.Asleep && a.Turn >= 0)) return;
            // During window rendering, or while the portal is on screen, the wake is synchronous
            // because the frame is about to read that sector.
            if (WindowTextures.InWindow || PortalRenderer.InWindowRender || OnScreenOnto(farPortal)) { SyncWake(a); return; }
            if (FarFlags.SleepBudget && !a.Draining) { BeginWake(a); TurnSome(a); return; }
            WakeZones(a);
        }

        // whether a portal's window or the camera is on it now, by the first-hand test the window work uses: the per-frame splits when
        // a portal is a window here at all, so a wider required-frustum test is only asked of a record or a mate just by him
        private static bool OnScreenOnto(ZDO farPortal)
        {
            foreach (PortalLink link in PortalLink.All)
            {
                if (link.PartnerZdo != null && link.PartnerZdo.m_uid == farPortal.m_uid && WindowReach.OnScreen(link)) return true;
            }
            return false;
        }

        // a window has put a far portal on the screen: every zone whose simulation was turned away is woken for it in one pass, so
        // entries the road leading to it crosses are not left frozen (hard-ready misses until the camera parks, and a door there demands
        // what the window already drew); the zones far out in the simulation range have their objects back the same way
        private void SyncWake(Area a)
        {
            long mark = Stopwatch.GetTimestamp();
            WakeZones(a);
            // Stopwatch ticks convert to milliseconds as ticks * 1000 / Frequency.
            double ms = (Stopwatch.GetTimestamp() - mark) * 1000.0 / Stopwatch.Frequency;
            LabSyncWakes++;
            if (ms > LabSyncWakeMsMax) LabSyncWakeMsMax = ms;
        }

        // the whole area meant to run from here: every entry still held asleep is turned back on in one pass, entries that
        // watching turns on, as on the first hand
        private void WakeZones(Area a)
        {
            a.Turn = 0;
            a.Asleep = false;
            a.WakeAt = 0;
            a.WakePhase = 0;
            // With nothing filed or no network, the state is reset and the walk is skipped.
            if (_sleepers.Count == 0 || ZNet.instance == null) return;
            SimulationDistance sim = AreaDistance();
            int near = sim.NearSimulationDistance;
            int total = sim.TotalSimulationDistance;
            int span = (2 * total + 1) * (2 * total + 1);
            float now = Time.time;
            // The span is walked twice, with part 1 and then part 2 as the parts mask, so one kind
            // of entry comes back across every sector before the other.
            for (int part = 1; part <= 2; part++)
            {
                // The walk stops early once the last bucket is released.
                for (int k = 0; k < span && _sleepers.Count > 0; k++)
                {
                    RingOffset(k, out int dx, out int dy, out int ring);
                    Sleepers bucket;
                    if (!_sleepers.TryGetValue(ZoneIndex(a.Zone.x + dx, a.Zone.y + dy), out bucket)) continue;
                    WakeBucket(bucket, ring <= near, part, now);
                }
            }
        }
        // the spread wake-up: a record's sectors are woken a few per pass, each sector's entries fully (the client reads a sector's
        // own state, so it is taken off whole), and a parked far portal's surroundings are the last to come back
        private void WakeStepSector(Area a)
        {
            if (ZNet.instance != null)
            {
                SimulationDistance sim = AreaDistance();
                int near = sim.NearSimulationDistance;
                int total = sim.TotalSimulationDistance;
                int span = (2 * total + 1) * (2 * total + 1);
                float now = Time.time;
                while (a.WakePhase < 2 && _sleepers.Count > 0)
                {
                    // WakePhase 0 brings frozen objects back across the whole span and phase 1 the
                    // paused systems; WakeAt is the ring index within the phase.
                    if (a.WakeAt >= span) { a.WakePhase++; a.WakeAt = 0; continue; }
                    RingOffset(a.WakeAt, out int dx, out int dy, out int ring);
                    Sleepers bucket;
                    if (!_sleepers.TryGetValue(ZoneIndex(a.Zone.x + dx, a.Zone.y + dy), out bucket)) { a.WakeAt++; continue; }
                    // A sector with nothing left advances without returning, so empty stretches
                    // cost no step. Only a real wake ends the step and counts.
                    if (!WakeOne(bucket, ring <= near, a.WakePhase == 0, now)) { a.WakeAt++; continue; }
                    LabTurned++;
                    return;
                }
            }
            // This is reached when both phases are done, no bucket is left, or there is no
            // network: the area is standing.
            a.Turn = 0;
            a.WakeAt = 0;
            a.WakePhase = 0;
        }
        // the k-th sector of a ring brim, counted from the near corner of each side
        private static void RingOffset(int k, out int dx, out int dy, out int ring)
        {
            // Ring t holds k from (2t-1)^2 up to (2t+1)^2-1. The square-root guess is only a
            // start, and the two loops settle it exactly against float rounding: k 0 is the
            // centre, k 1..8 ring 1, k 9..24 ring 2.
            int t = (int)((Math.Sqrt(k) + 1) * 0.5);
            while (t > 0 && (2 * t - 1) * (2 * t - 1) > k) t--;
            while ((2 * t + 1) * (2 * t + 1) <= k) t++;
            ring = t;
            if (t == 0) { dx = dy = 0; return; }
            // A ring is read as bottom row, top row, then the left and right columns without their
            // corners. For ring 1, k 1..3 give (-1,-1) (0,-1) (1,-1), k 4..6 the top row, k 7
            // gives (-1,0) and k 8 gives (1,0).
            int r = k - (2 * t - 1) * (2 * t - 1), side = 2 * t + 1;
            if (r < side) { dx = r - t; dy = -t; return; }
            if ((r -= side) < side) { dx = r - t; dy = t; return; }
            if ((r -= side) < side - 2) { dx = -t; dy = r - t + 1; return; }
            dx = t; dy = r - (side - 2) - t + 1;
        }
        // the budgeted actor step for the zone-sleep mode: one entry per sector; its particles follow the same rules as before,
        // and its main object goes to the bucket of whatever sector it is being simulated in now, near or far
        private void SleepStepSector(Area a)
        {
            if (a.TurnAt >= a.Lively.Count) { a.Turn = 0; return; }
            ZNetView owner = a.Lively[a.TurnAt++];
            if (owner == null) return;
            // mates the shim holds for this area ride along: they belong to the same walk and are told apart by their own holds
            if (_shimReg != null && !ShimHolds(a, owner)) return;
            LabTurned++;
            int zone = ZoneIndex(owner.transform.position);
            ZDO zdo = owner.GetZDO();
            bool distant = zdo != null && zdo.Distant;
            // Entries in a sector that is still simulated for this side are left running and
            // counted as spared.
            if (AwakeFor(zone, distant)) { LabSpared++; return; }
            // particles are paused unless the entry is a character that stays active
            bool freeze = Freezable(owner, a);
            float now = Time.time;
            if (!FarFlags.ParticleWindowGate)
            {
                // A character that is not frozen keeps its particles playing.
                if (freeze || !owner.TryGetComponent<Character>(out _))
                {
                    owner.GetComponentsInChildren(false, s_systems);
                    // Only a system left on an active object can move away from its sector, so
                    // only those are marked for the sweep to re-place.
                    bool mobile = !freeze && Mobile(owner);
                    foreach (ParticleSystem ps in s_systems)
                    {
                        if (!ps.isPlaying) continue;
                        ps.Pause(false);
                        FilePaused(ps, zone, distant, mobile, now);
                    }
                }
            }
            if (freeze)
            {
                GameObject g = owner.gameObject;
                // live animators lose their current key and would land inside a different clip; every one of them holds its own key
                // across the walk, and the bookkeeping carries those holds from one walk to the next
                ulong kept = KeepAnimators(g);
                g.SetActive(false);
                Sleeper held;
                if (_frozenAt.TryGetValue(g, out held)) kept |= held.Animators;
                _frozenAt[g] = new Sleeper { Zone = zone, At = now, Distant = distant, Animators = kept };
                Sleepers bucket = BucketOf(zone);
                (distant ? bucket.FrozenDistant : bucket.Frozen).Add(g);
            }
        }

        // a particle the host pauses is filed by the sector it is simulated in now: the far set when the sector is turned away,
        // and whether anything that can lift it away is riding on it, so its sector is checked again when that is no longer true
        private void FilePaused(ParticleSystem ps, int zone, bool distant, bool mobile, float at)
        {
            _pausedAt[ps] = new Sleeper { Zone = zone, At = at, Distant = distant, Mobile = mobile };
            Sleepers bucket = BucketOf(zone);
            (distant ? bucket.PausedDistant : bucket.Paused).Add(ps);
        }
        // anything with a body the game can lift the object away with rides outside the sector the scene is in
        private static bool Mobile(ZNetView v)
        {
            return v.TryGetComponent<Rigidbody>(out Rigidbody body) && !body.isKinematic;
        }
        // particles the host pauses themselves (their owner dropped off and the portal's simulation carried on) are filed with the
        // same record, so a zone that wakes finds them too; the owner is what tells the sector apart, and the record is kept when
        // the owner turns out not to be asleep
        private bool AdoptPausedSector(ZDOID farPortal, ParticleSystem ps, float pausedAt)
        {
            Area a;
            // Only an asleep area adopts; false leaves the system with the caller.
            if (ps == null || !_byPortal.TryGetValue(farPortal, out a) || !a.Asleep) return false;
            ZNetView owner = ps.GetComponentInParent<ZNetView>(true);
            ZDO zdo = owner != null ? owner.GetZDO() : null;
            bool distant = zdo != null && zdo.Distant;
            int zone = ZoneIndex((owner != null ? owner.transform : ps.transform).position);
            // The system is not held if its sector is still simulated.
            if (AwakeFor(zone, distant)) return false;
            float now = Time.time;
            // A pause time later than now, or left at -1, is taken as now, so the catch-up on
            // waking is never negative or dated from an unset time.
            FilePaused(ps, zone, distant, owner != null && Mobile(owner), pausedAt >= 0f && pausedAt <= now ? pausedAt : now);
            return true;
        }

        // the zone record, made when the first entry turned off, and dropped again when the last one was woken
        private Sleepers BucketOf(int zone)
        {
            Sleepers bucket;
            if (_sleepers.TryGetValue(zone, out bucket)) return bucket;
            bucket = _sleeperPool.Count > 0 ? _sleeperPool.Pop() : new Sleepers();
            bucket.Index = zone;
            // Slot is the bucket's place in _sleeperZones, so ReleaseBucket can remove it in
            // constant time.
            bucket.Slot = _sleeperZones.Count;
            _sleeperZones.Add(bucket);
            _sleepers[zone] = bucket;
            return bucket;
        }
        private void ReleaseBucket(Sleepers bucket)
        {
            _sleepers.Remove(bucket.Index);
            // This is a swap-remove: the tail bucket takes the freed slot and its Slot is updated.
            // When the bucket is the tail itself, it rewrites its own slot and is then dropped.
            int last = _sleeperZones.Count - 1;
            Sleepers tail = _sleeperZones[last];
            _sleeperZones[bucket.Slot] = tail;
            tail.Slot = bucket.Slot;
            _sleeperZones.RemoveAt(last);
            // The lists are cleared before pooling so a reused bucket carries no stale entries.
            bucket.Frozen.Clear();
            bucket.FrozenDistant.Clear();
            bucket.Paused.Clear();
            bucket.PausedDistant.Clear();
            _sleeperPool.Push(bucket);
        }
        // a whole sector of entries comes back; `parts` keeps the far-only and drain passes apart, `all` takes the sector outright
        private int WakeBucket(Sleepers bucket, bool all, int parts, float now)
        {
            int woken = 0;
            if ((parts & FrozenPart) != 0)
            {
                while (PopFrozen(bucket.FrozenDistant, bucket.Index)) woken++;
                if (all) while (PopFrozen(bucket.Frozen, bucket.Index)) woken++;
            }
            if ((parts & PausedPart) != 0)
            {
                while (PopPaused(bucket.PausedDistant, bucket.Index, now)) woken++;
                if (all) while (PopPaused(bucket.Paused, bucket.Index, now)) woken++;
            }
            // A bucket released here is gone from _sleeperZones, so callers walking that list read
            // it again from the end.
            if (bucket.Empty) ReleaseBucket(bucket);
            return woken;
        }
        private bool WakeOne(Sleepers bucket, bool all, bool frozen, float now)
        {
            bool any = frozen ? PopFrozen(bucket.FrozenDistant, bucket.Index) || (all && PopFrozen(bucket.Frozen, bucket.Index))
                : PopPaused(bucket.PausedDistant, bucket.Index, now) || (all && PopPaused(bucket.Paused, bucket.Index, now));
            if (!any && bucket.Empty) ReleaseBucket(bucket);
            return any;
        }
        private bool PopFrozen(List<GameObject> list, int zone)
        {
            while (list.Count > 0)
            {
                int last = list.Count - 1;
                GameObject g = list[last];
                list.RemoveAt(last);
                Sleeper s;
                // Entries whose record is gone or names another zone were already woken or
                // rehomed; they are dropped without counting as a wake.
                if (!_frozenAt.TryGetValue(g, out s) || s.Zone != zone) continue;
                _frozenAt.Remove(g);
                WakeFrozen(g, s);
                return true;
            }
            return false;
        }
        private bool PopPaused(List<ParticleSystem> list, int zone, float now)
        {
            while (list.Count > 0)
            {
                int last = list.Count - 1;
                ParticleSystem ps = list[last];
                list.RemoveAt(last);
                Sleeper s;
                if (!_pausedAt.TryGetValue(ps, out s) || s.Zone != zone) continue;
                _pausedAt.Remove(ps);
                WakePaused(ps, s, now);
                return true;
            }
            return false;
        }
        private static void WakeFrozen(GameObject g, Sleeper s)
        {
            ZNetView owner;
            // An object with no ZNetView or no ZDO is left as it is.
            if (g == null || !g.TryGetComponent(out owner) || owner.GetZDO() == null) return;
            if (!g.activeSelf) g.SetActive(true);
            RestoreAnimators(g, s.Animators);
            // a woken creature was filed by the animator hash it was asleep in; his standing pose is corrected the same way a
            // from-scratch turn-on is, so he does not keep the closed eyes he was given to sleep in
            EnsureSleepAccess();
            MonsterAI ai;
            if (s_aiAnimator == null || !g.TryGetComponent(out ai)) return;
            try
            {
                ZSyncAnimation anim = s_aiAnimator(ai);
                if (anim != null) anim.SetBool(s_sleepingHash, ai.IsSleeping());
            }
            catch (Exception e)
            {
                // Only the first three failures are logged.
                if (s_sleepPoseErrors++ < 3) Plugin.Log.LogWarning("Far.SectorSleep: a woken creature's sleeping pose: " + e.Message);
            }
        }
        private static void WakePaused(ParticleSystem ps, Sleeper s, float now)
        {
            if (ps == null || !ps.isPaused) return;
            // short pauses leave sub emitters and trails with particles in flight; stepping the outcome would stop them at their state when the pause began
            if (!FarFlags.ParticleWindowGate && now > s.At && ps.gameObject.activeInHierarchy) ps.Simulate(Mathf.Min(now - s.At, SleepCatchUpMax), false, false, false);
            ps.Play(false);
        }
        // the pass that looks at a few sectors each frame: ones nobody watches and ones nobody watches any longer (streamed out, log
        // self-update) are woken as they come back into being, a bucket a whole sector away is rehomed by where it is being simulated,
        // and a sector whose object is returning is woken for as the object comes into being
        // deep in the simulation range and down to a mate's distance both count as near to this far area, so a sector only far as seen
        // from the portal is left turned off
        private void SweepSleepers(float now)
        {
            if (_sleeperZones.Count == 0) return;
            // One bucket is looked at per frame, round robin; the index wraps when releases have
            // shrunk the list.
            if (_sweepAt >= _sleeperZones.Count) _sweepAt = 0;
            Sleepers bucket = _sleeperZones[_sweepAt];
            int awake = _awakeLv != null ? _awakeLv[bucket.Index] & AnyAwake : 0;
            // Distant entries follow NowAwake and near ones AwakeAll, both read from the bits
            // under AnyAwake.
            bool nearDone = (awake & AwakeAll) != 0, nearAgain = (awake & NowAwake) != 0;
            SweepFrozen(bucket.FrozenDistant, bucket.Index, nearAgain);
            SweepFrozen(bucket.Frozen, bucket.Index, nearDone);
            SweepPaused(bucket.PausedDistant, bucket.Index, true, nearAgain, now);
            SweepPaused(bucket.Paused, bucket.Index, false, nearDone, now);
            if (bucket.Empty) ReleaseBucket(bucket);
            else _sweepAt++;
        }
        private void SweepFrozen(List<GameObject> list, int zone, bool wake)
        {
            int keep = 0;
            for (int i = 0; i < list.Count; i++)
            {
                GameObject g = list[i];
                Sleeper s;
                if (!_frozenAt.TryGetValue(g, out s) || s.Zone != zone) continue;
                // The non-short-circuit or drops destroyed objects as well as woken ones;
                // WakeFrozen itself returns for a null object.
                if (g == null | wake)
                {
                    _frozenAt.Remove(g);
                    WakeFrozen(g, s);
                }
                else list[keep++] = g;
            }
            // Kept entries were compacted to the front, and the rest is cut off in one call.
            list.RemoveRange(keep, list.Count - keep);
        }
        private void SweepPaused(List<ParticleSystem> list, int zone, bool distant, bool wake, float now)
        {
            int keep = 0;
            for (int i = 0; i < list.Count; i++)
            {
                ParticleSystem ps = list[i];
                Sleeper s;
                if (!_pausedAt.TryGetValue(ps, out s) || s.Zone != zone) continue;
                if (ps == null) { _pausedAt.Remove(ps); continue; }
                // the sector a still-paused particle is simulated in may have moved on its own (the object wanders off) while nothing
                // could wake it; whoever stopped it checks what is up with it when what stopped it no longer stands
                int at = zone;
                // Only mobile systems are re-placed, and only while their sector is not waking
                // anyway.
                if (!wake && s.Mobile)
                {
                    ZNetView v = ps.GetComponentInParent<ZNetView>(true);
                    at = ZoneIndex(v != null ? v.transform.position : ps.transform.position);
                }
                if (wake || (at != zone && AwakeFor(at, distant)))
                {
                    _pausedAt.Remove(ps);
                    WakePaused(ps, s, now);
                    continue;
                }
                // A system still asleep but simulated in another sector has its record moved to
                // that zone's bucket, keeping its near or distant list.
                if (at != zone)
                {
                    s.Zone = at;
                    _pausedAt[ps] = s;
                    Sleepers nb = BucketOf(at);
                    (distant ? nb.PausedDistant : nb.Paused).Add(ps);
                    continue;
                }
                list[keep++] = ps;
            }
            list.RemoveRange(keep, list.Count - keep);
        }
        // a passing section wipe loses the whole sector of objects at once (and the streamed-out mode turns the far area off):
        // every record is woken and dropped; a far area that turns asleep again begins a fresh walk
        private void WakeAllSleepers()
        {
            float now = Time.time;
            while (_sleeperZones.Count > 0) WakeBucket(_sleeperZones[_sleeperZones.Count - 1], true, FrozenPart | PausedPart, now);
            _frozenAt.Clear();
            _pausedAt.Clear();
            _sweepAt = 0;
        }
        // the sector mode is being left again: every turned-away sector it ever turned is handed back to the dispatcher, marks and all
        private void ClearSleepers()
        {
            WakeAllSleepers();
            if (_awakeLv != null)
            {
                // Only the marked zones are reset, instead of clearing the whole table.
                foreach (int z in _awakeMarked) _awakeLv[z] = 0;
                foreach (int z in _awakeMarkedOld) _awakeLv[z] = 0;
            }
            _awakeMarked.Clear();
            _awakeMarkedOld.Clear();
            _awakeStates.Clear();
            _awakeAreas = -1;
        }
        // whether entries being simulated in a sector are held turned off: near entries while the sector is woken to the brim, and
        // only the far ones while the sector is woken to the distant distance alone
        private bool AwakeFor(int zone, bool distant)
        {
            // Distant entries test any awake bit; near ones need AllAwake.
            return _awakeLv != null && (_awakeLv[zone] & (distant ? AnyAwake : AllAwake)) != 0;
        }
        // which way an area's record turns the simulation: turned off as it sleeps, turned back on as it wakes, or held to the distance
        private byte AwakeState(Area a)
        {
            // The states are 0 draining, 2 waking, 1 asleep and 3 standing.
            if (a.Draining) return 0;
            if (a.Turn < 0) return 2;
            return (_sectorOn ? a.Asleep : _paused.ContainsKey(a.Portal)) ? (byte)1 : (byte)3;
        }
    }
}
