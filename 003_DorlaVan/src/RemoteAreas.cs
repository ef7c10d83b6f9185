/*
 * Keeps scenery, objects and ownership alive around the far side of linked portals, driven by
 * Update once per frame. Update restarts one stopwatch that all budget checks read. It orders the
 * listed areas, then for each one pokes or spawns zones, relists, builds terrain and creates
 * pending objects, and raises CoreReady and then Ready. After that it drops drained areas and runs
 * the claim step and the release pass. Under the load pacer, each kind of step is admitted by Fits
 * against its measured cost, kept as a smoothed average by Ema, and the first step of a frame
 * always gets through. Claiming goes from ClaimIn or ClaimStep, through the deduplicated wait
 * queue, to TakeClaims, which sets ownership under a per-frame cap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    // Areas kept loaded around the far side of linked portals. Zones are poked and spawned,
    // pending objects are created and terrain is built within a frame budget, and the
    // creatures inside are claimed.
    internal sealed partial class RemoteAreas
    {
        // An area claims while it stands and is not draining.
        private static bool Claiming(Area a) { return !a.Draining && Stands(a); }

        // Inside the area's active zones. An edge area leaves alone what lies in our own
        // active area.
        private bool Claims(Area a, Vector3 at) { return a.Active.Holds(at)
            && (!a.Edge || !_mineActive.Holds(at)); }

        // Drops the claims the area no longer holds and takes in what it now covers. With the
        // live far side off, everything claimed is released.
        private void ClaimListed(Area a, long me)
        {
            // An area that is draining or not standing keeps its Claimed and ClaimSet untouched
            // until it claims again.
            if (!Claiming(a)) return;
            // Every claimed object goes on the release list without checking its current owner,
            // and both lists are emptied.
            if (!Plugin.LiveFarSide.Value) { foreach (var z in a.Claimed) _release.Add(z); a.Claimed.Clear(); a.ClaimSet.Clear(); return; }
            // Every method here that tests Claims calls EnsureActive first.
            EnsureActive();

            // Release what left.
            _claimDrop.Clear();
            // Drops are gathered in _claimDrop first, because removing from a.Claimed inside its
            // own foreach would break the enumeration.
            foreach (var z in a.Claimed)
                if (!z.IsValid() || z.GetOwner() != me || !Claims(a, z.GetPosition())) _claimDrop.Add(z);
            foreach (var z in _claimDrop)
            { a.Claimed.Remove(z); if (z.IsValid() && z.GetOwner() == me) _release.Add(z); }
            _claimDrop.Clear();

            // Rebuilds ClaimSet from the current neighborhood, so objects that have just come into
            // the area are picked up.
            ClaimIn(a);
        }

        // One full pass over the neighborhood: every persistent object inside the area's claim
        // is listed, the ones already ours are kept and the unowned ones are queued.
        private void ClaimIn(Area a)
        {
            var near = a.Near;
            // ClaimSet is rebuilt from scratch and its cursor set to 0, so ClaimStep's sliced walk
            // over this area starts again from the first entry.
            a.ClaimSet.Clear();
            a.ClaimAt = 0;
            for (int i = 0; i < near.Count; i++)
            {
                ZDO z = near[i];
                if (z == null || !z.Persistent || !Claims(a, z.GetPosition())) continue;
                a.ClaimSet.Add(z);
                // An object we already own is recorded and taken off the release list, so a queued
                // release cannot undo it. Objects owned by another peer stay only in ClaimSet, and
                // ClaimStep queues them if they later lose their owner.
                if (z.IsOwner()) { a.Claimed.Add(z); _release.Remove(z); }
                else if (!z.HasOwner()) QueueClaim(z, a);
            }
        }

        // Claims the area at once; true when nothing is left waiting.
        private bool ClaimCore(Area a)
        {
            // With the live far side off there is nothing to claim, so the core is reported done
            // and readiness is not held back.
            if (!Plugin.LiveFarSide.Value) return true;
            EnsureActive();
            ClaimIn(a);
            TakeClaims();
            // The wait queue is shared by all areas, so this is true only when no area has
            // anything left waiting.
            return _claimWait.Count == 0;
        }

        // The steady claim: new objects are sorted into the areas that claim them, then each
        // area's claim list is walked a bounded slice per frame. Persistent only.
        private void ClaimStep()
        {
            // With claiming off, new objects and queued claims are discarded. Claimed lists are
            // left as they are, and ClaimListed handles their release.
            if (!FarFlags.ClaimLikeGame || !Plugin.LiveFarSide.Value)
            {
                _claimNew.Clear();
                if (_claimWait.Count > 0) { _claimWait.Clear(); _claimQueued.Clear(); }
                LabClaimPending = 0;
                return;
            }
            EnsureActive();
            for (int i = 0; i < _claimNew.Count; i++)
            {
                // Each new object is recorded with its id. When the ZDO no longer carries that id,
                // the entry is skipped.
                var (z, uid) = _claimNew[i];
                if (z.m_uid != uid || !z.IsValid() || !z.Persistent) continue;
                // Objects owned by another peer are never taken from here.
                if (z.HasOwner() && !z.IsOwner()) continue;
                var p = z.GetPosition();
                // An owned object is recorded in every claiming area that covers it. An unowned
                // one is queued once, for the first such area, and the search stops.
                foreach (var a in _areas)
                    if (Claiming(a) && Claims(a, p))
                    {
                        if (z.IsOwner()) a.Claimed.Add(z);
                        else { QueueClaim(z, a); break; }
                    }
            }
            _claimNew.Clear();
            // A single check budget is shared by all areas in the frame. _claimArea keeps the
            // round-robin position across frames. Example: with a cap of 100 and a ClaimSet of
            // 250, the walk takes 100, 100 and 50 entries over three frames, and 50 checks are
            // then left for the next area.
            int left = ClaimChecksPerFrame;
            for (int n = 0; n < _areas.Count && left > 0; n++)
            {
                // Areas can be removed between frames, so an index past the end wraps to the first
                // area.
                if (_claimArea >= _areas.Count) _claimArea = 0;
                var a = _areas[_claimArea];
                if (!Claiming(a))
                {
                    // A non-claiming area loses its cursor, so its walk starts over once it claims
                    // again.
                    a.ClaimAt = 0;
                    _claimArea++;
                    continue;
                }
                // A cursor past the end of a shrunken list starts over at 0.
                var set = a.ClaimSet;
                // The area's whole list is walked before the scanning moves on.
                if (a.ClaimAt > set.Count) a.ClaimAt = 0;
                while (left > 0 && a.ClaimAt < set.Count)
                {
                    ZDO z = set[a.ClaimAt++];
                    left--;
                    // Entries are rechecked because the owner or position may have changed since
                    // ClaimIn listed them.
                    if (!z.HasOwner() && z.Persistent && z.IsValid() && Claims(a, z.GetPosition()))
                        QueueClaim(z, a);
                }
                // The budget ran out partway through this area. _claimArea is left unchanged, so
                // the walk resumes at this area and cursor next frame.
                if (a.ClaimAt < set.Count) break; // the rest next frame
                a.ClaimAt = 0;
                _claimArea++;
            }
            TakeClaims();
            int claimed = 0;
            // An object held in the Claimed lists of two areas is counted once for each area.
            foreach (var a in _areas) if (!a.Draining) claimed += a.Claimed.Count;
            LabClaimed = claimed; LabClaimPending = _claimWait.Count;
        }

        private void QueueClaim(ZDO z, Area a)
        {
            // _claimQueued keeps an object in the queue only once, tied to the first area that
            // queued it. Later calls with another area are ignored until Unqueue releases it.
            if (_claimQueued.Add(z)) _claimWait.Add(new ClaimEntry { Zdo = z, Area = a });
        }

        // Ownership applied within a per-frame cap in multiplayer, characters first.
        private void TakeClaims()
        {
            if (_claimWait.Count == 0 || ZDOMan.instance == null) return;
            int frame = Time.frameCount;
            // The cap is reset once per frame, so ClaimCore and ClaimStep calls in the same frame
            // share it. A server with no peers has no cap.
            if (_claimFrame != frame) { _claimFrame = frame; _claimLeft = Multiplayer() ? ClaimCapMp : int.MaxValue; }
            EnsureActive();
            long me = ZDOMan.GetSessionID();
            // Pass 0 takes only characters. Pass 1 walks the whole queue again, where taken
            // entries are already blank and are skipped.
            for (int pass = 0; pass < 2 && _claimLeft > 0; pass++)
            for (int i = 0; i < _claimWait.Count && _claimLeft > 0; i++)
            {
                ClaimEntry e = _claimWait[i];
                ZDO z = e.Zdo;
                // Unqueue blanks slots instead of removing them, so a null Zdo marks an entry
                // handled earlier in this frame.
                if (z == null) continue; // already taken
                if (pass == 0 && !IsCharacter(z)) continue;
                var a = e.Area;
                // Entries that can no longer be claimed leave the queue without costing the cap.
                if (!z.IsValid() || a.Draining || a.Gone || (z.HasOwner() && !z.IsOwner())
                    || !Claims(a, z.GetPosition()))
                { Unqueue(i, z); continue; }
                // Only a real ownership change uses the cap. An object we already own is just
                // recorded.
                if (!z.IsOwner()) { z.SetOwner(me); _claimLeft--; LabClaimTook++; }
                a.Claimed.Add(z);
                // Owned by this side now: no longer on the release list.
                _release.Remove(z);
                Unqueue(i, z);
            }
            // Compacts the queue in place and keeps its order. Example: [A, blank, B, blank] gives
            // keep = 2 and leaves [A, B].
            int keep = 0;
            for (int i = 0; i < _claimWait.Count; i++)
                if (_claimWait[i].Zdo != null) _claimWait[keep++] = _claimWait[i];
            _claimWait.RemoveRange(keep, _claimWait.Count - keep);
        }

        private void Unqueue(int i, ZDO z)
        {
            // The slot is blanked rather than removed, so index i stays valid for the loops in
            // TakeClaims.
            _claimWait[i] = default;
            _claimQueued.Remove(z);
        }

        private static bool Multiplayer()
        {
            var zn = ZNet.instance;
            // True on a client, or on a server that has at least one peer.
            return zn != null && (!zn.IsServer() || zn.GetPeers().Count > 0);
        }

        // Cached per prefab: the character hangs on the prefab's main GameObject, so the prefab
        // alone decides it. A prefab unknown to the scene is answered false and not cached.
        private static bool IsCharacter(ZDO z)
        {
            int hash = z.GetPrefab();
            // The cache is static, so every RemoteAreas instance shares its answers.
            if (s_characterPrefab.TryGetValue(hash, out bool yes)) return yes;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            // Not cached, so a later call can still find the prefab once the scene knows it.
            if (prefab == null) return false;
            yes = prefab.GetComponent<Character>() != null;
            s_characterPrefab[hash] = yes;
            return yes;
        }

        // Counts for the labs: what the area claims, what of it is owned, and the owned objects
        // around the far portal that no active area holds.
        internal void LabClaimCensus(ZDO farPortal, out int inside, out int ownedInside,
            out int characters, out int charactersOwned, out int ownedOutside)
        {
            // All counts stay 0 when the portal is unknown or the game systems are missing.
            inside = ownedInside = characters = charactersOwned = ownedOutside = 0;
            if (farPortal == null || ZNet.instance == null || ZoneSystem.instance == null
                || !_byPortal.TryGetValue(farPortal.m_uid, out var a)) return;
            EnsureActive();
            // The reference position centers the player's own active area in the ownedOutside
            // test.
            Vector3 zp = ZNet.instance.GetReferencePosition();
            foreach (var z in a.Near)
            {
                if (z == null || !z.Persistent) continue;
                Vector3 p = z.GetPosition();
                bool owned = z.IsOwner();
                // Objects outside this area's claim count as ownedOutside only when we own them,
                // they are outside our own active area, and InAnyActiveArea(p, true) is false.
                if (Claims(a, p))
                {
                    inside++;
                    if (owned) ownedInside++;
                    if (IsCharacter(z)) { characters++; if (owned) charactersOwned++; }
                }
                else if (owned && !ZNetScene.InActiveArea(p, zp) && !InAnyActiveArea(p, true))
                    ownedOutside++;
            }
        }
        #region Update

        internal void Update()
        {
            // Without any one of the core game systems, Clear() runs and no work is done this
            // frame.
            if (ZNet.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null
                || ZDOMan.instance == null) { Clear(); return; }
            ShimSync();

            // A proxy version change relists the proxies of the areas already listed.
            if (FarProxies.RealizeVersion != _proxyRealize)
            {
                // The version is stored so that each change sets ProxyRelist only once. Draining
                // areas are given false.
                _proxyRealize = FarProxies.RealizeVersion;
                foreach (var a in _areas) a.ProxyRelist = !a.Draining;
            }

            SyncSleepMode();
            Select();
            if (FarFlags.SideReady || FarFlags.VisibleNear) SeeLinks(null);

            // Every budget check in this frame compares against the time elapsed since this
            // restart, so the budget is in milliseconds per frame.
            _clock.Restart();
            double budget = Budget();
            bool zoneWork = false, zoneBegun = false, relisted = false;
            var zs = ZoneSystem.instance;
            var zones = (IDictionary)s_zones.GetValue(zs);
            float now = Time.time;
            bool pacer = FarFlags.LoadPacer;
            bool coreFirst = FarFlags.CoreFirst;
            // built records that a paced terrain step ran this frame. _stepped records that any
            // paced step ran, which makes Fits start charging measured costs.
            bool built = false;
            _stepped = false;

            if (FarZoneSpawn.Count > 0) FarZoneSpawn.Tend(zs);
            if (pacer || _arriving) CreateArea(now);

            // Core of every area before any of its shell, unless the shell has fallen far
            // behind the core in the time it got.
            bool frontFirst = false;
            if (coreFirst)
            {
                // Both timings decay by 5% per frame, so recent frames weigh most.
                _coreMs *= 0.95;
                _fillMs *= 0.95;
                // Example: core 9 ms and fill 2 ms gives 2 < 2.75, so the shell goes first. Fill 4
                // ms gives 4 < 3.25, which is false, so the core keeps its lead.
                frontFirst = _fillMs < 0.25 * (_coreMs + _fillMs);
            }

            _order.Clear();
            for (int k = 0; k < 3; k++)
            {
                // Levels are 0 for areas whose front does not stand, 1 for a standing front that
                // is not Ready, and 2 for Ready areas. frontFirst swaps the first two, giving the
                // order 1, 0, 2.
                int level = frontFirst && k < 2 ? 1 - k : k;
                // Within a level, areas keep the order of _wanted.
                foreach (var (z, _) in _wanted)
                {
                    if (!_byPortal.TryGetValue(z.m_uid, out var a) || a.Draining) continue;
                    bool ok = level == 0 ? !FrontStands(a)
                            : level == 1 ? FrontStands(a) && !a.Ready
                            : a.Ready;
                    if (ok) _order.Add(a);
                }
            }
            // Listed areas missing from _wanted still get their turn, after all the others.
            foreach (var a in _areas) if (!a.Draining && !_order.Contains(a)) _order.Add(a);

            // Relist candidates in a single pass over the listed areas.
            Area oldest = null, overdue = null, longIdle = null;
            if (pacer)
            {
                foreach (var a in _order)
                {
                    if (a.Ready)
                    {
                        // A Ready area idle longer than LoadedOverdue is kept only as a fallback,
                        // used when no loading area is overdue.
                        if (now - a.ListedAt > LoadedOverdue && (longIdle == null || a.ListedAt < longIdle.ListedAt)) longIdle = a;
                        continue;
                    }
                    // Loading areas listed within the last RelistEvery seconds are not candidates.
                    if (now - a.ListedAt <= RelistEvery) continue;
                    if (oldest == null || a.ListedAt < oldest.ListedAt) oldest = a;
                    // Overdue requires a zone spawned since the last relist, or a negative
                    // ListedAt, plus more than RelistOverdue seconds since the listing.
                    if ((a.ZoneMade || a.ListedAt < 0f) && now - a.ListedAt > RelistOverdue
                        && (overdue == null || a.ListedAt < overdue.ListedAt)) overdue = a;
                }
                if (overdue == null) overdue = longIdle;
                // Only taken when no paced step has run yet this frame, so the forced relist is
                // this frame's first step.
                if (overdue != null && !_stepped) { relisted = true; RelistTimed(overdue); }
            }

            // The parts of a zone left half spawned come first.
            if (FarZoneSpawn.Count > 0 && FarZoneSpawn.Current(out Vector2s rem)
                && (pacer || _clock.Elapsed.TotalMilliseconds < budget))
            {
                // Captured before ZoneParts runs, because finishing the zone clears _zoneArea.
                var held = _zoneArea;
                double z0 = _clock.Elapsed.TotalMilliseconds;
                zoneWork = ZoneParts(held, rem, budget, pacer);
                // The part time counts as shell time when the area's front stands, and as core
                // time otherwise.
                if (coreFirst && held != null && !held.Draining && !held.Ready)
                {
                    if (FrontStands(held)) _fillMs += _clock.Elapsed.TotalMilliseconds - z0;
                    else _coreMs += _clock.Elapsed.TotalMilliseconds - z0;
                }
            }

            for (int n = 0; n < _order.Count; n++)
            {
                var a = _order[n];
                bool loading = !a.Ready;
                bool core = !FrontStands(a);
                bool coreOnly = coreFirst & core;
                double tstart = _clock.Elapsed.TotalMilliseconds;

                // Loaded zones are kept alive; one missing zone at most is spawned per frame.
                if (loading || now >= a.NextPoke)
                {
                    // Pokes are staggered along the order. Example: the fifth area (n = 4) is next
                    // poked 1.2 s from now.
                    a.NextPoke = now + 1f + n * 0.05f;
                    foreach (Vector2s zone in a.Zones)
                    {
                        // Loaded zones are poked on every visit, which keeps them loaded.
                        if (zones.Contains(zone)) { s_pokeZone.Invoke(zs, zone); continue; }
                        if (FarZoneSpawn.Count > 0 && FarZoneSpawn.Attend(zone)) continue;
                        // Only loading areas spawn zones, and only while no zone work has run this
                        // frame. Under coreOnly, zones for which InFront is false wait.
                        if (!loading || zoneWork || (coreOnly && !InFront(a, zone))) continue;
                        // No new zone is begun while a split spawn is in progress.
                        if (FarZoneSpawn.Count != 0 || ArrivalHoldsZone()) continue;
                        // Under the pacer, a zone needs no terrain built this frame and its
                        // measured cost must fit. Otherwise only the elapsed time is checked.
                        bool fits = pacer ? !built && Fits(budget, _zoneMs)
                            : _clock.Elapsed.TotalMilliseconds < budget;
                        if (!fits) continue;
                        double t0 = _clock.Elapsed.TotalMilliseconds;
                        int begun = FarFlags.ZoneSpawnSplit ? FarZoneSpawn.Begin(zs, zone) : FarZoneSpawn.Whole;
                        // When Begin gives FarZoneSpawn.Whole, the zone is spawned in one go
                        // through the poke call and that call's result decides. Any other result
                        // counts as begun when positive.
                        if (begun == FarZoneSpawn.Whole ? s_pokeZone.Invoke(zs, zone) : begun > 0)
                        {
                            // Remembers which area owns the split zone, so its later parts are
                            // timed against that area.
                            if (begun > 0) _zoneArea = a;
                            zoneWork = true;
                            zoneBegun = true;
                            _statSpawnedZones++;
                            double ms = _clock.Elapsed.TotalMilliseconds - t0;
                            NoteSlow("zone " + zone.x + "," + zone.y, ms);
                            if (pacer)
                            {
                                _zoneMs = Ema(_zoneMs, ms);
                                _stepped = true;
                                // ZoneMade keeps the area from Ready and makes it an overdue
                                // relist candidate until RelistTimed clears it.
                                a.ZoneMade = true;
                            }
                        }
                    }
                }

                if (pacer)
                {
                    // Under the pacer at most one relist runs per frame. For loading areas it is
                    // only the oldest candidate, and for loaded ones any area listed over 5 s ago,
                    // in both cases only when the measured relist cost fits.
                    if (loading ? a == oldest && !relisted && Fits(budget, _relistMs)
                             : !relisted && now - a.ListedAt > 5f && Fits(budget, _relistMs))
                    { relisted = true; RelistTimed(a); }
                }
                else if (loading ? now - a.ListedAt > RelistEvery : !relisted && now - a.ListedAt > 5f)
                {
                    // Without the pacer, loading areas relist freely once RelistEvery has passed.
                    // Only a loaded area sets relisted, which limits loaded relists to one per
                    // frame.
                    relisted |= !loading;
                    double t0 = _clock.Elapsed.TotalMilliseconds;
                    Relist(a);
                    NoteSlow("relist", _clock.Elapsed.TotalMilliseconds - t0);
                }

                // With core-first loading, terrain is built before objects are created; otherwise
                // after.
                if (coreFirst) TerrainStep(a, budget, pacer, zoneBegun, ref built);
                if (loading || a.Pending.Count > 0)
                    CreateSome(a, zs, loading ? budget : Math.Min(budget, 1d), coreOnly);
                if (!coreFirst) TerrainStep(a, budget, pacer, zoneBegun, ref built);
                if (coreFirst && loading)
                {
                    if (core) _coreMs += _clock.Elapsed.TotalMilliseconds - tstart;
                    else _fillMs += _clock.Elapsed.TotalMilliseconds - tstart;
                }

                // Under ClaimLikeGame, CoreReady also waits for ClaimCore to empty the shared
                // claim queue.
                if (!a.CoreReady && CoreLoaded(a) && (a.Terrain == null || a.Terrain.Built)
                    && (!FarFlags.ClaimLikeGame || ClaimCore(a)))
                {
                    a.CoreReady = true;
                    if (!FarFlags.SideReady) a.Stood = true;
                    Plugin.Debug($"Remote area for portal {a.Portal}: the place around it stands in {now - a.StartedAt:0.0} s, {a.Created} objects created");
                }
                // Under the pacer, Ready also needs ZoneMade false, meaning a relist has run since
                // the last zone spawned.
                if (!a.Ready && a.Pending.Count == 0 && LoadedZones(a) == a.Zones.Count
                    && (a.Terrain == null || a.Terrain.Built) && CoreLoaded(a)
                    && (!pacer || !a.ZoneMade) && (!FarFlags.ClaimLikeGame || a.CoreReady))
                {
                    a.Ready = true;
                    if (!FarFlags.SideReady) a.Stood = true;
                    Plugin.Debug($"Remote area for portal {a.Portal} ready in {now - a.StartedAt:0.0} s: {a.Zones.Count} zones, {a.Created} objects created");
                }
                if (FarFlags.SideReady && (!a.HalfPlus || !a.HalfMinus)) CheckHalves(a, now, pacer);
            }

            SpareStep(budget, pacer, zoneBegun, ref built);
            FarTerrain.HandOffStep(ZNet.instance.GetReferencePosition());
            MarkNearMaps();
            PortalServer.ClientTick();
            if (FarZoneSpawn.Count > 0) FarZoneSpawn.Sweep();

            // Drained areas without a keep leave the list, and their claims go back.
            for (int i = _areas.Count - 1; i >= 0; i--)
            {
                // The loop runs backward so that RemoveAt does not skip the next area.
                if (!_areas[i].Draining) continue;
                if (_areas[i].Keep == null || _areas[i].Keep.Count == 0)
                {
                    // Paused or frozen areas are woken before they are dropped.
                    if (_paused.ContainsKey(_areas[i].Portal) || _frozen.ContainsKey(_areas[i].Portal)) Wake(_areas[i]);
                    foreach (var z in _areas[i].Claimed) _release.Add(z);
                    _areas[i].Claimed.Clear();
                    _areas[i].ClaimSet.Clear();
                    // Gone makes TakeClaims drop any queued claims for this area.
                    _areas[i].Gone = true;
                    _byPortal.Remove(_areas[i].Portal);
                    _areas.RemoveAt(i);
                    _areasVersion++;
                }
            }

            ProxyRelistStep();
            // Claiming runs after removal and before ReleaseSome, so claims handed back by removed
            // areas are released in the same frame.
            ClaimStep();
            ReleaseSome(budget);
            ScanLively();
            UpdateSight();
            double t = _clock.Elapsed.TotalMilliseconds;
            CountStats(t);
        }

        // Pending objects created in order while the budget lasts. Under the pacer each
        // creation is admitted against the measured cost of its prefab or location.
        private void CreateSome(Area a, ZoneSystem zs, double budget, bool coreOnly)
        {
            if (a.Pending.Count == 0) return;
            bool pacer = FarFlags.LoadPacer;
            // The location proxy hash is computed once, under the pacer, when the prefab is set.
            if (pacer && _locationProxy == 0 && zs.m_locationProxyPrefab != null)
                _locationProxy = zs.m_locationProxyPrefab.name.GetStableHashCode();
            int done = 0, waiting = 0;
            bool proxying = FarProxies.Proxying;
            for (int i = 0; i < a.Pending.Count; i++)
            {
                ZDO z = a.Pending[i];
                // Created or failed objects are blanked and counted toward the cleanup at the end.
                if (z.Created || _bad.Contains(z)) { a.Pending[i] = null; done++; continue; }
                if (proxying)
                {
                    ProxyState state = FarProxies.StateOf(z);
                    if (state == ProxyState.Proxy) { a.Pending[i] = null; done++; continue; }
                    if (state == ProxyState.Waiting)
                    {
                        // Waiting proxy objects are skipped, up to ProxyWaitScan of them; after
                        // that the scan stops.
                        if (++waiting < ProxyWaitScan) continue;
                        break;
                    }
                }
                if (_clock.Elapsed.TotalMilliseconds >= budget) break;
                Vector2s sector = z.GetSector();
                // Under coreOnly the scan stops at the first object outside the core, or outside
                // rank 1 with SideReady, instead of skipping it.
                if (coreOnly && !(FarFlags.SideReady ? Rank(a, z, a.SortedHalf) <= 1 : InCore(a, sector))) break;
                // Distant objects do not need their zone loaded, only ready for their type.
                if (!z.Distant && !zs.IsZoneLoaded(sector)) continue;
                if (!zs.IsZoneReadyForType(sector, z.Type)) continue;

                Dictionary<int, float> costs = null;
                int key = 0;
                float cost = 0f;
                if (pacer)
                {
                    key = z.GetPrefab();
                    costs = _prefabMs;
                    // Location proxies are costed by their location id rather than by the shared
                    // proxy prefab.
                    if (_locationProxy != 0 && key == _locationProxy)
                    {
                        key = z.GetInt(ZDOVars.s_location, 0);
                        costs = _locationMs;
                    }
                    costs.TryGetValue(key, out cost);
                    // An unknown key costs 0, so only the elapsed time is checked.
                    if (!Fits(budget, cost)) { _statHeld++; break; }
                }
                double t0 = _clock.Elapsed.TotalMilliseconds;
                GameObject go = s_createObject.Invoke(ZNetScene.instance, z);
                double ms = _clock.Elapsed.TotalMilliseconds - t0;
                NoteSlow(go != null ? go.name : "invalid", ms);
                // Every creation refines the cost for its key.
                if (pacer) { costs[key] = Ema(cost, ms); _stepped = true; }
                // A failed object goes into _bad and is never tried again.
                if (go == null) _bad.Add(z);
                else { a.Created++; _statCreated++; }
                a.Pending[i] = null;
                done++;
            }
            // Blanked slots are removed in one pass after the loop, so indexes stay valid while it
            // runs.
            if (done > 0) a.Pending.RemoveAll(z => z == null);
        }
        #endregion
        #region Tools

        private void TerrainStep(Area a, double budget, bool pacer, bool zoneBegun, ref bool built)
        {
            BuildTerrain(a.Terrain, budget, pacer, zoneBegun, ref built);
        }

        // One terrain build step. Under the pacer none is taken in a frame that began a zone,
        // or when its measured cost does not fit.
        private void BuildTerrain(FarTerrain t, double budget, bool pacer, bool zoneBegun, ref bool built)
        {
            if (t == null || t.Built) return;
            if (!pacer)
            {
                if (_clock.Elapsed.TotalMilliseconds < budget) t.BuildStep();
                return;
            }
            // A frame that began a zone takes no paced terrain step.
            if (zoneBegun || !Fits(budget, _terrainMs)) return;
            double t0 = _clock.Elapsed.TotalMilliseconds;
            // Only a step that reports true updates the timing and marks the frame as stepped.
            if (t.BuildStep())
            {
                _terrainMs = Ema(_terrainMs, _clock.Elapsed.TotalMilliseconds - t0);
                built = true;
                _stepped = true;
            }
        }

        // The parts of a split zone spawn, as many as the budget admits; true when any ran.
        private bool ZoneParts(Area a, Vector2s z, double budget, bool pacer)
        {
            bool any = false;
            while (FarZoneSpawn.Holds(z))
            {
                // Without the pacer, at least one part always runs, even past the budget.
                if (pacer ? !Fits(budget, FarZoneSpawn.NextCost(z))
                    : any && _clock.Elapsed.TotalMilliseconds >= budget) break;
                double t0 = _clock.Elapsed.TotalMilliseconds;
                int result = FarZoneSpawn.Part(z);
                if (result < 0) break;
                double ms = _clock.Elapsed.TotalMilliseconds - t0;
                // Only parts that take 8 ms or more are logged.
                if (ms >= 8d) NoteSlow("zone part " + z.x + "," + z.y, ms);
                any = true;
                if (pacer)
                {
                    _stepped = true;
                    if (a != null) a.ZoneMade = true;
                }
                // A positive result means the zone is finished, so no area holds it any longer.
                if (result > 0) { _zoneArea = null; break; }
            }
            return any;
        }

        private void RelistTimed(Area a)
        {
            bool loading = !a.Ready;
            double t0 = _clock.Elapsed.TotalMilliseconds;
            Relist(a);
            double ms = _clock.Elapsed.TotalMilliseconds - t0;
            NoteSlow("relist", ms);
            // Only relists of loading areas feed the relist cost.
            if (loading) _relistMs = Ema(_relistMs, ms);
            // Clears ZoneMade, which Ready and the overdue test read.
            a.ZoneMade = false;
            _stepped = true;
        }

        // The first step of a frame always fits; later ones need their measured cost.
        private bool Fits(double budget, float ms)
        {
            // Example: budget 4, elapsed 1, cost 10. As the first step, 1 < 4 fits. After a step
            // has run, 11 < 4 does not. While arriving, the cost is always charged.
            return _clock.Elapsed.TotalMilliseconds + (_stepped || _arriving ? ms : 0f) < budget;
        }

        private static float Ema(float ema, double ms)
        {
            // The first sample seeds the average. Example: average 2 and a sample of 6 give 2 + 4
            // × 0.3 = 3.2.
            if (ema <= 0f) return (float)ms;
            return ema + ((float)ms - ema) * 0.3f;
        }

        // Every core zone loaded, the core arrived, and no pending object left in the core.
        private bool CoreLoaded(Area a)
        {
            foreach (Vector2s zone in a.Zones)
                if (InCore(a, zone) && !ZoneSystem.instance.IsZoneLoaded(zone)) return false;
            if (!Arrived(a)) return false;
            // Only the first non-null pending object decides: the result is true when it lies
            // outside the core.
            foreach (ZDO z in a.Pending)
                if (z != null) return !InCore(a, z.GetSector());
            return true;
        }

        private bool Arrived(Area a)
        {
            // Edge areas count as arrived at once.
            if (a.Edge) return true;
            // The area waits for the server's core while MpParity is set or ArriveTimeout has not
            // yet passed since it started.
            if (!PortalServer.CoreArrived(a.Zone)
                && (FarFlags.MpParity || Time.time - a.StartedAt < Readiness.ArriveTimeout))
            {
                a.ArrivedAt = -1f;
                return false;
            }
            // ArrivedAt is stamped once. With a server, the area also needs a listing made after
            // that moment.
            if (a.ArrivedAt < 0f) a.ArrivedAt = Time.time;
            return !PortalServer.FromServer || a.ListedAt > a.ArrivedAt;
        }

        // The frame budget: raised on the loading screen, and to the activation budget while
        // the player approaches a portal whose far side does not stand yet.
        private double Budget()
        {
            double budget = Plugin.LoadBudgetMs.Value;
            // Example: a configured budget of 4 ms becomes 30 ms on the loading screen.
            if (LoadingScreen()) return Math.Max(budget, 30d);
            if (_arriving) return budget;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                foreach (PortalLink link in PortalLink.All)
                {
                    ZDO far = link.IsReal ? link.PartnerZdo : null;
                    bool sides = FarFlags.SideReady;
                    if (far == null || !_byPortal.TryGetValue(far.m_uid, out var a) || a.Draining) continue;
                    int shown = sides ? ShownOf(link) : 0;
                    // Links whose shown half, or with SideReady off whose core, already stands do
                    // not raise the budget.
                    if (sides ? shown == 0 || HalfStands(a, shown) : a.CoreReady) continue;
                    // A link raises the budget when the player is within 40 m and approaching it
                    // (or the pacer is off or boosts all links), or, with SideReady, when the link
                    // is about to show.
                    if (Utils.DistanceXZ(player.transform.position, link.transform.position) < 40f
                            && (!FarFlags.LoadPacer || FarFlags.PacerBoostAll || Approached(player, link))
                        || sides && WindowReach.AboutToShow(link))
                    {
                        budget = Math.Max(budget, Plugin.ActivationBudgetMs.Value);
                        break;
                    }
                }
            }
            return budget;
        }

        private static bool Approached(Player p, PortalLink link)
        {
            Vector3 d = link.transform.position - p.transform.position;
            d.y = 0f;
            float dist = d.magnitude;
            // Within StallSeconds of distance the player counts as approaching.
            if (dist <= StallSeconds) return true;
            Vector3 v = p.GetVelocity();
            // Otherwise it needs a horizontal speed toward the portal of more than 0.5 per second.
            return (v.x * d.x + v.z * d.z) / dist > 0.5f;
        }

        internal bool LabHalfReady(ZDO farPortal, out float front, out float behind)
        {
            // Both values stay at -1 when the portal has no area.
            front = behind = -1f;
            if (farPortal == null || !_byPortal.TryGetValue(farPortal.m_uid, out var a)) return false;
            front = a.HalfPlusAt;
            behind = a.HalfMinusAt;
            return true;
        }

        internal bool SideRechecks(ZDO farPortal)
        {
            return FarFlags.SideReady && farPortal != null
                && _byPortal.TryGetValue(farPortal.m_uid, out var a) && !a.Draining && a.Stood
                && (!a.HalfPlus || !a.HalfMinus);
        }

        // Which side of each far portal the player sees, from the nearest link showing it.
        // Areas whose shown half changed are ordered for it again.
        private void SeeLinks(Area only)
        {
            Camera cam = Utils.GetMainCamera();
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            // Visibility is reset first, so only links seen in this call set it again.
            if (only != null) Unsee(only);
            else foreach (var a in _areas) Unsee(a);
            foreach (PortalLink link in PortalLink.All)
            {
                ZDO far = link.PartnerZdo;
                if (far == null) continue;
                Area a;
                if (only != null)
                {
                    if (far.m_uid != only.Portal) continue;
                    a = only;
                }
                else if (!_byPortal.TryGetValue(far.m_uid, out a) || a.Draining) continue;
                PortalFrame frame = link.FarFrame;
                if (frame != null)
                {
                    a.Plane.Center = frame.Center;
                    a.Plane.Rotation = frame.Rotation;
                }
                bool about = WindowReach.AboutToShow(link);
                a.LiveLink |= link.IsActive;
                a.About |= about;
                if (cam == null || !link.FrameSet) continue;
                Vector3 eye = EyeOf(link, camPos);
                int shown = ShownFrom(link, eye);
                if (shown == 0) continue;
                // Links about to show have 1e9 subtracted, so they win over any closer link.
                float d = (link.Frame.Center - eye).sqrMagnitude - (about ? 1e9f : 0f);
                if (d < a.SeenAt)
                {
                    a.SeenAt = d;
                    a.Shown = shown;
                }
            }
            // Halves are reordered only in a full pass with SideReady, and at most every 0.5 s
            // once sorted.
            if (only != null || !FarFlags.SideReady) return;
            float now = Time.time;
            foreach (var a in _areas)
                if (!a.Draining && a.SortedHalf != a.Shown && (!a.HalfPlus || !a.HalfMinus)
                    && (a.SortedHalf == 0 || now - a.SortedAt > 0.5f))
                    OrderForHalf(a);
        }

        private static void Unsee(Area a)
        {
            a.LiveLink = a.About = false;
            // float.MaxValue lets the first distance found win.
            a.SeenAt = float.MaxValue;
        }

        // Pending objects and zones sorted for the shown half: core first, then the half,
        // then the rest, nearest first within each rank.
        private void OrderForHalf(Area a)
        {
            int half = a.Shown;
            a.SortedHalf = half;
            a.SortedAt = Time.time;
            Vector3 center = a.Center;
            // Reused buffers are cleared before and after use, so nothing carries over between
            // calls.
            var keys = _pendingKeys;
            keys.Clear();
            foreach (ZDO z in a.Pending)
                if (z != null)
                    keys.Add(new PendingKey { Zdo = z, Rank = Rank(a, z, half), D = Utils.DistanceSqr(center, z.GetPosition()) });
            keys.Sort(PendingOrder.Instance);
            a.Pending.Clear();
            for (int i = 0; i < keys.Count; i++) a.Pending.Add(keys[i].Zdo);
            keys.Clear();

            Vector3 home = ZoneSystem.GetZonePos(a.Zone);
            _zoneKeys.Clear();
            // Zone ranks: 0 for core zones, 1 for zones in the shown half, 2 for the rest, each
            // sorted by distance from the home zone.
            foreach (Vector2s zone in a.Zones)
                _zoneKeys.Add(new ZoneKey
                {
                    Zone = zone,
                    Rank = InCore(a, zone) ? 0 : ZoneInHalf(a, zone, half) ? 1 : 2,
                    D = (ZoneSystem.GetZonePos(zone) - home).sqrMagnitude
                });
            _zoneKeys.Sort(ZoneOrder.Instance);
            a.Zones.Clear();
            for (int i = 0; i < _zoneKeys.Count; i++) a.Zones.Add(_zoneKeys[i].Zone);
            _zoneKeys.Clear();
        }
        #endregion
    }
}
