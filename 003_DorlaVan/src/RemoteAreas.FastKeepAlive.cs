/*
 * Keeps the game's removal of far scene objects cheap while remote areas hold objects alive. A
 * per-object reference count (_held) records how many area lists contain each object, and only
 * objects that no list holds (_free) are walked and handed to TakeOut. Each ZDO's one-byte
 * TempRemoveEarmark, taken from the frame count, tells what was already seen in a call. BuildFast
 * fills the counts from scratch, while Hold, Unhold, Recount and InstanceAdded keep them in step
 * as lists and the scene change, and the debug checks recount everything to compare. Around this
 * sit the stats report, teardown in Clear, the read-only area queries, and the sync with
 * FarWorld's sector registry, which ShimSync runs at the start of each fast pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan
{
    internal sealed partial class RemoteAreas
    {
        // Debug.
        // Keep-alive, checked: every instance is marked by what the
        // game listed and by what the areas list, and what differs is
        // counted and logged.
        private void VerifySlice(Dictionary<ZDO, ZNetView> instances, List<ZDO> near, List<ZDO> distant)
        {
            // Three marks one apart are taken from the frame. With frameCount 513, now is 1, kept
            // is 0 and before wraps to 255, because the byte casts make the subtraction wrap
            // instead of going negative.
            LabSliceVerifies++;
            byte now = (byte)(Time.frameCount & 255);
            byte kept = (byte)(now - 1);
            byte before = (byte)(now - 2);
            // Every instance starts at `before`, so a mark of now or kept later in the method can
            // only come from the steps below.
            foreach (KeyValuePair<ZDO, ZNetView> pair in instances) pair.Key.TempRemoveEarmark = before;
            SimulationDistance sim = AreaDistance();
            foreach (Area a in _areas)
            {
                if (a.Draining) continue;
                _verifyNear.Clear(); _verifyDistant.Clear();
                // The shared verify lists are cleared before each area, so one area's result never
                // carries over into the next. Draining areas are not asked.
                ZDOMan.instance.FindSectorObjects(a.Zone, sim, _verifyNear, _verifyDistant);
                Earmark(_verifyNear, now); Earmark(_verifyDistant, now);
            }
            _verifyNear.Clear(); _verifyDistant.Clear();
            foreach (KeyValuePair<ZDO, Tracked> pair in _recent)
            {
                if (Recent(pair.Key)) pair.Key.TempRemoveEarmark = now;
            }
            // The game's lists are marked last, so an object the game listed ends at `kept` even
            // if an area also found it.
            Earmark(near, kept); Earmark(distant, kept);
            foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
            {
                ZDO zdo = pair.Key;
                ZNetView view = pair.Value;
                // Destroyed views (Unity null) and views whose ZDO differs from the key are not
                // compared.
                if (view == null || !view || view.GetZDO() != zdo) continue;
                byte was = zdo.TempRemoveEarmark;
                // wasKept covers anything listed by an area, by the recent pass or by the game.
                // kept2 is what the slices keep: game-listed objects, or whatever Kept or Recent
                // report.
                bool wasKept = was == now || was == kept;
                bool kept2 = was == kept || Kept(zdo) || Recent(zdo);
                if (wasKept == kept2) continue;
                if (wasKept) LabSliceMissed++; else LabSliceExtra++;
                // Both counters are cumulative, so only the first 20 differences ever found are
                // logged.
                if (LabSliceMissed + LabSliceExtra <= 20) Plugin.Log.LogWarning($"Far.KeepAliveVerify: {view.name} {zdo.m_uid} at {zdo.GetPosition():F0} (sector {zdo.GetSector().x},{zdo.GetSector().y}, " + (zdo.Distant ? "distant" : "near") + "): " + (wasKept ? "listed by the game, taken out by the slices" : "not listed by the game, kept by the slices"));
            }
        }
        /// <summary>
        /// Earmark overwrites without checking, so when an object sits in several lists, the list
        /// marked last decides its mark.
        /// </summary>
        private static void Earmark(List<ZDO> list, byte b) { foreach (ZDO z in list) z.TempRemoveEarmark = b; }
        // The keep-alive without the full scan: objects an area holds
        // are counted in _held, all other instances are free and walked.
        // Another mod rewriting the game's remove step, or an error,
        // falls back to the full pass.
        internal int FastHeld { get { return _held.Count; } }
        internal int FastFree { get { return _free.Count; } }
        /// <summary>
        /// Returns true only when Fast ran to its end. A missing game singleton, a foreign rewrite
        /// of the remove step or an exception all return false. An exception also drops the fast
        /// state, so the next successful call rebuilds it. Only the first five errors are logged.
        /// </summary>
        internal bool KeepAliveFast(ZNetScene scene, List<ZDO> near, List<ZDO> distant)
        {
            if (scene == null || ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null) return false;
            if (ForeignRemoval()) { LabFastForeign++; return false; }
            try { Fast(scene, near, distant); return true; }
            catch (Exception e) { if (LabFastErrors++ < 5) Plugin.Log.LogError("Far.KeepAliveFast: " + e); DropFast(); return false; }
        }
        private void Fast(ZNetScene scene, List<ZDO> near, List<ZDO> distant)
        {
            // The clock times the whole call except the verification step, which pauses it.
            _fastClock.Restart();
            Dictionary<ZDO, ZNetView> instances = s_instancesOf(scene);
            if (_snap.Count > 0) DropSnapshot();
            // The registry sync runs first, so the walk below sees the current _shimReg.
            ShimSync();
            Select();
            if (FarFlags.DrainCalm) DrainCalmly();
            else foreach (Area a in _areas)
            {
                if (!a.Draining || a.Keep == null || a.Keep.Count == 0) continue;
                // A kept area the player has let go of is emptied
                // DrainPerTick objects a tick.
                int count = Math.Min(DrainPerTick, a.Keep.Count);
                // Unhold reads the tail entries, so it must run before RemoveRange deletes them.
                // For example, a Keep of 50 with a DrainPerTick of 20 unholds and removes entries
                // 30 to 49. This runs only while fast state is live, because otherwise _held is
                // empty and each Unhold would flag a rebuild.
                if (_fast) UnholdRange(a.Keep, a.Keep.Count - count, count);
                a.Keep.RemoveRange(a.Keep.Count - count, count);
            }
            int frame = Time.frameCount;
            byte now = (byte)(frame & 255);
            // A full build runs when no fast state exists, when a count went wrong, or when the
            // scene object changed.
            if (!_fast || _fastRebuild || scene != _fastScene)
                BuildFast(scene, instances, now);
            else if (frame - _fastFrame >= 256 || frame == _fastFrame)
            {
                // Every 256 frames, and on a second call in one frame,
                // every free object is walked again: its mark is rolled
                // back to the call before's.
                _fastMark = (byte)(now - 1);
                // Marks are one byte, so after 256 frames `now` can equal a stale mark left on a
                // free object. A second call in the same frame would also find every walked object
                // already at `now`. Either way objects would be skipped, so all free marks are set
                // to now - 1 to force a full walk.
                foreach (ZDO z in _free) z.TempRemoveEarmark = _fastMark;
            }
            int marked = near.Count + distant.Count;
            marked += SweepRecent(null, true, now);
            // Game-listed objects get `now` and are skipped by the walk below. They stay free but
            // are not taken out this call.
            Earmark(near, now); Earmark(distant, now);
            if (FarFlags.KeepAliveVerify && ++_fastVerifyTick % VerifyEvery == 0)
            {
                _fastClock.Stop();
                // Verification runs after the marks are set and before the walk, so it compares
                // what the walk is about to decide.
                VerifyFast(instances, now);
                _fastClock.Start();
            }
            // walked is the size of the free set, including objects the walk then skips by their
            // mark.
            _victims.Clear(); _victimZdos.Clear(); _fastDrop.Clear(); int walked = _free.Count;
            SectorRegistry reg = _shimReg;
            foreach (ZDO zdo in _free)
            {
                // The object was already walked this call or listed by the game. Setting the mark
                // stops it being handled twice.
                if (zdo.TempRemoveEarmark == now) continue;
                zdo.TempRemoveEarmark = now;
                ZNetView view;
                // The object is no longer in the scene, so it only leaves the free set.
                if (!instances.TryGetValue(zdo, out view)) { _fastDrop.Add(zdo); continue; }
                // A held object is not supposed to be free. It is counted and dropped from the
                // free set.
                if (_held.ContainsKey(zdo)) { LabFastStale++; _fastDrop.Add(zdo); continue; }
                // Dead or mismatched views stay free and are looked at again on a later walk.
                if (view == null || !view || view.GetZDO() != zdo) continue;
                // On a far world the registry is asked too: what it
                // keeps stays.
                if (reg != null && RegistryKeeps(reg, zdo)) { LabShimKept++; continue; }
                // A victim's view goes to TakeOut, and its ZDO leaves the free set.
                _victims.Add(view); _victimZdos.Add(zdo); _fastDrop.Add(zdo);
            }
            int removed = 0;
            // With no victims, the scene's removed list is still cleared.
            if (_victims.Count > 0) removed = TakeOut(scene, instances);
            else s_removedOf(scene).Clear();
            // Removals wait until the walk ends, because the set cannot change while it is being
            // enumerated.
            foreach (ZDO z in _fastDrop) _free.Remove(z);
            // _fastMark keeps this call's mark, and objects freed or added before the next call
            // receive it. It differs from the next call's `now` unless that call is in the same
            // frame, which the rollback above handles.
            _fastDrop.Clear(); _fastMark = now; _fastFrame = frame;
            double ms = _fastClock.Elapsed.TotalMilliseconds;
            LabFastCalls++; LabFastWalked += walked; LabFastMarked += marked; LabFastRemoved += removed; LabFastMs += ms;
            if (walked > LabFastWalkedMax) LabFastWalkedMax = walked;
            if (ms > LabFastMsMax) LabFastMsMax = ms;
            // The _stat totals reset at each stats window in CountStats; the Lab totals keep
            // growing.
            _statFastCalls++; _statFastWalked += walked; _statFastRemoved += removed; _statFastMs += ms;
            if (ms > _statFastWorst) _statFastWorst = ms;
        }
        private void BuildFast(ZNetScene scene, Dictionary<ZDO, ZNetView> instances, byte now)
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            _held.Clear(); _free.Clear(); _fast = true; _fastRebuild = false; _fastScene = scene;
            // now - 1 stands for the call before, so every free object marked with it differs from
            // `now` and is walked in this same call.
            _fastMark = (byte)(now - 1);
            foreach (Area a in _areas)
            {
                // A draining area holds only its Keep list; the others hold Near and Distant. An
                // object listed several times is counted once per entry.
                if (a.Draining) HoldAll(a.Keep);
                else { HoldAll(a.Near); HoldAll(a.Distant); }
            }
            foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
            {
                if (_held.ContainsKey(pair.Key)) continue;
                _free.Add(pair.Key);
                // Marked as the call before, so this call walks it.
                pair.Key.TempRemoveEarmark = _fastMark;
            }
            LabFastBuilds++;
            // This converts Stopwatch ticks to milliseconds: 3,000,000 ticks at a frequency of 10
            // MHz gives 300 ms.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (ms > LabFastBuildMsMax) LabFastBuildMsMax = ms;
        }
        private void DropFast()
        {
            // With _fast false, the next Fast call runs BuildFast.
            _fast = false; _fastRebuild = false; _fastScene = null;
            _held.Clear(); _free.Clear(); _fastOld.Clear(); _fastDrop.Clear();
        }
        // The game added `zdo` to the scene: unless an area already
        // holds it, it is free and walked.
        internal void InstanceAdded(ZNetScene scene, ZDO zdo)
        {
            // The call is ignored while no fast state exists, for another scene, or when an area
            // already holds the object.
            if (!_fast || zdo == null || scene != _fastScene || _held.ContainsKey(zdo)) return;
            // Giving it _fastMark means the next call walks it.
            _free.Add(zdo); zdo.TempRemoveEarmark = _fastMark;
        }
        // `z` enters an area list (or is repeated inside one): it is
        // counted and no longer free.
        private void Hold(ZDO z)
        {
            if (z == null) return;
            int count;
            // A repeated entry only raises the count. Only the first entry moves the object out of
            // the free set.
            if (_held.TryGetValue(z, out count)) { _held[z] = count + 1; return; }
            _held[z] = 1; _free.Remove(z);
        }
        // `z` leaves an area list: when no other area still holds it,
        // it is free again and checked next call.
        private void Unhold(ZDO z)
        {
            if (z == null) return;
            int count;
            // An object that is not held here means the counts drifted. Nothing changes now, and
            // the next Fast call rebuilds from the lists.
            if (!_held.TryGetValue(z, out count)) { LabFastCountErrors++; _fastRebuild = true; return; }
            if (count > 1) { _held[z] = count - 1; return; }
            // At zero the object is free again and carries the last call's mark, so the next walk
            // checks it.
            _held.Remove(z); _free.Add(z); z.TempRemoveEarmark = _fastMark;
        }
        private void HoldAll(List<ZDO> list) { if (list == null) return; for (int i = 0; i < list.Count; i++) Hold(list[i]); }
        private void UnholdAll(List<ZDO> list) { for (int i = 0; i < list.Count; i++) Unhold(list[i]); }
        /// <summary>
        /// Unholds entries start to start + count - 1.
        /// </summary>
        private void UnholdRange(List<ZDO> list, int start, int count) { for (int i = start; i < start + count; i++) Unhold(list[i]); }
        // An area's lists were made again: the counts follow what came
        // and what went, told apart by marks.
        private void FastRecount(List<ZDO> old, List<ZDO> na, List<ZDO> nb)
        {
            // Any error drops the fast state rather than leaving counts half updated, and the next
            // Fast call rebuilds them.
            try { Recount(old, na, nb); }
            catch (Exception e) { if (LabFastErrors++ < 5) Plugin.Log.LogError("Far.KeepAliveFast: " + e); DropFast(); }
        }
        private void Recount(List<ZDO> old, List<ZDO> na, List<ZDO> nb)
        {
            // Five marks are offset from _fastMark and differ from each other and from it. fresh
            // and stale only wipe old values; was means in the old list, both means in the old and
            // a new list, and came means in a new list only.
            byte fresh = (byte)(_fastMark + 101), stale = (byte)(_fastMark + 102); byte was = (byte)(_fastMark + 103), both = (byte)(_fastMark + 104), came = (byte)(_fastMark + 105);
            // Wiping first means a leftover value equal to was, both or came cannot be misread.
            // Old is marked last, so an object in both old and new starts as stale.
            Earmark(na, fresh); Earmark(nb, fresh); Earmark(old, stale);
            bool twice = false;
            // Finding was already set means the old list holds this object twice.
            for (int i = 0; i < old.Count; i++) { ZDO z = old[i]; twice |= z.TempRemoveEarmark == was; z.TempRemoveEarmark = was; }
            // In Classify, a mark already at both or came means the object repeats within or
            // across the new lists.
            twice |= Classify(na, was, both, came); twice |= Classify(nb, was, both, came);
            // With repeats, a single mark cannot tell how many entries an object has. So every new
            // entry is held and every old one unheld: the counts end right, only with more work.
            if (twice) { LabFastTwice++; HoldAll(na); HoldAll(nb); UnholdAll(old); return; }
            // Otherwise only the changes move counts. Example: with old [A, B] and new [B, C], B
            // becomes both and is left alone, C (came) is held, and A (still was) is unheld.
            HoldMarked(na, came); HoldMarked(nb, came);
            for (int i = 0; i < old.Count; i++) if (old[i].TempRemoveEarmark == was) Unhold(old[i]);
        }
        private static bool Classify(List<ZDO> list, byte was, byte both, byte came)
        {
            bool twice = false;
            for (int i = 0; i < list.Count; i++)
            {
                ZDO z = list[i]; byte m = z.TempRemoveEarmark;
                if (m == both || m == came) twice = true; else z.TempRemoveEarmark = m == was ? both : came;
            }
            return twice;
        }
        private void HoldMarked(List<ZDO> list, byte came) { for (int i = 0; i < list.Count; i++) if (list[i].TempRemoveEarmark == came) Hold(list[i]); }
        // Both area lists, back to back, into one.
        private static void CopyLists(List<ZDO> a, List<ZDO> b, List<ZDO> into)
        {
            // The target is cleared first, and duplicates from the two lists are kept.
            into.Clear();
            for (int i = 0; i < a.Count; i++) into.Add(a[i]);
            for (int i = 0; i < b.Count; i++) into.Add(b[i]);
        }
        // Another mod rewrote the game's remove step: then the full
        // pass runs, checked again every 10 seconds.
        private bool ForeignRemoval()
        {
            float now = Time.realtimeSinceStartup;
            // A _foreignAt below zero means the check has never run. Otherwise the cached answer
            // holds for ForeignCheckEvery seconds of real time.
            if (_foreignAt >= 0f && now - _foreignAt < ForeignCheckEvery) return _foreign;
            _foreignAt = now;
            bool foreign;
            string why = "another mod rewrites ZNetScene.RemoveObjects";
            try
            {
                Patches info = s_removeObjects != null ? Harmony.GetPatchInfo(s_removeObjects) : null;
                // Only transpilers and IL manipulators count; prefixes and postfixes do not. No
                // patch info means no foreign rewrite.
                foreign = info != null && (Foreign(info.Transpilers) || Foreign(info.ILManipulators));
            }
            catch (Exception e) { foreign = true; why = "reading Harmony patch info failed (" + e.Message + ")"; }
            // A message is logged only when the state changes.
            if (foreign && !_foreign) Plugin.Log.LogWarning("Far.KeepAliveFast: " + why + ", the full keep-alive pass runs instead");
            else if (!foreign && _foreign) Plugin.Log.LogInfo("Far.KeepAliveFast: ZNetScene.RemoveObjects is no longer rewritten by another mod");
            _foreign = foreign; return foreign;
        }
        // Patches by DorlaVan itself, its engine or the lab owners do
        // not count; any other owner does.
        private static bool Foreign(IEnumerable<Patch> patches)
        {
            if (patches == null) return false;
            foreach (Patch patch in patches)
                if (patch.owner != Plugin.Guid && patch.owner != Plugin.EngineGuid
                    && (patch.owner == null || !patch.owner.StartsWith(LabOwners, StringComparison.Ordinal))) return true;
            return false;
        }
        // Debug: the counts are made again from the areas' lists and
        // compared with _held, and what the fast pass does with each
        // instance is compared with the lists.
        private void VerifyFast(Dictionary<ZDO, ZNetView> instances, byte now)
        {
            LabFastVerifies++;
            // The count map is created once with the ZdoRef.Instance comparer and reused.
            if (_verifyCount == null) _verifyCount = new Dictionary<ZDO, int>(ZdoRef.Instance);
            _verifyCount.Clear();
            foreach (Area a in _areas)
            {
                if (a.Draining) CountInto(a.Keep, _verifyCount);
                else { CountInto(a.Near, _verifyCount); CountInto(a.Distant, _verifyCount); }
            }
            int diff = 0;
            foreach (KeyValuePair<ZDO, int> pair in _verifyCount)
            {
                int count;
                // Each listed object whose count in _held is missing or different adds one
                // difference. Held objects that no area lists add one each in the next loop.
                if (!_held.TryGetValue(pair.Key, out count) || count != pair.Value) diff++;
            }
            foreach (KeyValuePair<ZDO, int> pair in _held)
            {
                if (!_verifyCount.ContainsKey(pair.Key)) diff++;
            }
            if (diff > 0)
            {
                if (LabFastCountErrors < 20) Plugin.Log.LogWarning($"Far.KeepAliveVerify: {diff} counts differ from the areas' lists ({_held.Count} held, {_verifyCount.Count} listed); made again at the next call");
                // The rebuild flag makes the next Fast call build the counts afresh.
                LabFastCountErrors += diff; _fastRebuild = true;
            }
            SectorRegistry reg = _shimReg;
            foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
            {
                ZDO zdo = pair.Key;
                ZNetView view = pair.Value;
                if (view == null || !view || view.GetZDO() != zdo) continue;
                // At this point only the game lists and the recent sweep have set `now`, since the
                // walk runs after verification.
                bool curWas = zdo.TempRemoveEarmark == now;
                // The registry is asked only about objects the mark does not already keep.
                bool kept = !curWas && reg != null && RegistryKeeps(reg, zdo);
                // wasKept is what the lists say should stay. kept2 is what the fast pass would
                // keep, since it walks only free objects.
                bool wasKept = curWas || kept || _verifyCount.ContainsKey(zdo);
                bool kept2 = curWas || kept || !_free.Contains(zdo) || _held.ContainsKey(zdo);
                if (wasKept == kept2) continue;
                if (wasKept) LabFastMissed++; else LabFastExtra++;
                if (LabFastMissed + LabFastExtra <= 20) { int held; Plugin.Log.LogWarning($"Far.KeepAliveVerify: {view.name} {zdo.m_uid} at {zdo.GetPosition():F0} ({(zdo.Distant ? "distant" : "near")}, " + $"held {(_held.TryGetValue(zdo, out held) ? held : 0)}, free {_free.Contains(zdo)}): " + (wasKept ? "listed, taken out by the fast pass" : "not listed, kept by the fast pass")); }
            }
        }
        private static void CountInto(List<ZDO> list, Dictionary<ZDO, int> counts)
        {
            if (list == null) return;
            // Null entries are skipped; each repeat adds one.
            foreach (ZDO z in list) { if (z == null) continue; int c; counts[z] = counts.TryGetValue(z, out c) ? c + 1 : 1; }
        }
        // The terrain of the area behind `farPortal`; none for an area
        // already on the way out.
        internal FarTerrain TerrainFor(ZDO farPortal)
        {
            Area a;
            // Looks the area up by the portal's uid. Returns null for a null portal, an unknown
            // area or a draining one.
            if (farPortal == null || !_byPortal.TryGetValue(farPortal.m_uid, out a) || a.Draining) return null;
            return a.Terrain;
        }
        internal void HideTerrains()
        {
            // Areas without terrain are skipped.
            foreach (Area a in _areas) a.Terrain?.SetVisible(false);
        }
        // Debug.
        // Steps that took 8 ms or more are counted for the stats line.
        private void NoteSlow(string what, double ms)
        { if (ms < 8.0) return; _slow.TryGetValue(what, out var s); _slow[what] = (s.Item1 + 1, Math.Max(s.Item2, ms)); }
        /// <summary>
        /// Adds each frame's time to the window totals. Once _statNext passes, at most every 10 s
        /// of unscaled time, it logs the report (only with areas present and Verbose on) and resets
        /// the window totals.
        /// </summary>
        private void CountStats(double ms)
        {
            _statFrames++; _statMs += ms; _worstMs = Math.Max(_worstMs, ms);
            // The early return keeps the reset below for window boundaries. The next boundary is
            // set before the report is built.
            if (Time.unscaledTime < _statNext) return; _statNext = Time.unscaledTime + 10f;
            // The objects column is listed minus pending minus deferred, over listed. For example,
            // 400 listed with 30 pending and 10 deferred shows 360/400.
            if (_areas.Count > 0 && Plugin.Verbose.Value) { var sb = new System.Text.StringBuilder($"Remote areas: {_areas.Count}, loading {_statMs / Math.Max(1, _statFrames):0.00} ms/frame (worst {_worstMs:0.0}), " + $"{_statSpawnedZones} zones and {_statCreated} objects in 10 s"); foreach (Area a in _areas) sb.Append($"\n  portal {a.Portal}: {(a.Draining ? "draining" : a.Ready ? "ready" : "loading")}, zones {LoadedZones(a)}/{a.Zones.Count}, " + $"objects {a.Near.Count + a.Distant.Count - a.Pending.Count - a.Deferred}/{a.Near.Count + a.Distant.Count}"); foreach (var line in _slow) sb.Append($"\n  slow step {line.Key}: {line.Value.Item1} x, worst {line.Value.Item2:0.0} ms"); if (FarFlags.LoadPacer) sb.Append($"\n  pacer: {_statHeld} objects held for a later frame; usual zone {_zoneMs:0.0} ms, terrain mesh {_terrainMs:0.0} ms, " + $"relist {_relistMs:0.0} ms, {_prefabMs.Count + _locationMs.Count} object kinds timed"); if (FarFlags.CoreFirst && _coreMs + _fillMs > 0) sb.Append($"\n  core first: filling in got {_fillMs / (_coreMs + _fillMs):P0} of the loading time lately"); if (FarFlags.ZoneSpawnSplit || FarZoneSpawn.LabBegun > 0) sb.Append("\n  " + FarZoneSpawn.Describe()); if (FarFlags.KeepAliveSlice) sb.Append($"\n  keep-alive slices: {_statSliceRemoved} objects taken out, slowest tick {_statSliceWorst:0.00} ms" + (FarFlags.KeepAliveVerify ? $"; verify: {LabSliceVerifies} checks, {LabSliceMissed} listed but taken out, {LabSliceExtra} kept but not listed" : "")); if (FarFlags.KeepAliveFast && _statFastCalls > 0) sb.Append($"\n  keep-alive fast: {_statFastCalls} calls, {_statFastWalked / _statFastCalls} objects walked a call (free {_free.Count}, held {_held.Count}), " + $"{_statFastRemoved} taken out, {_statFastMs / _statFastCalls:0.000} ms a call, slowest {_statFastWorst:0.00} ms" + (FarFlags.KeepAliveVerify ? $"; verify: {LabFastVerifies} checks, {LabFastMissed} listed but taken out, {LabFastExtra} kept but not listed, {LabFastCountErrors} counts off" : "")); if (FarFlags.ArrivalPacer || LabArrivals > 0) sb.Append("\n  " + DescribeArrival()); if (_shimReg != null || LabShimStarts > 0) sb.Append("\n  " + DescribeShim()); Plugin.Log.LogInfo(sb.ToString()); }
            // The reset happens whether or not the report was logged.
            _statFastCalls = 0; _statFastWalked = 0; _statFastRemoved = 0; _statFastMs = 0; _statFastWorst = 0; _statSliceRemoved = 0; _statSliceWorst = 0; _slow.Clear(); _statHeld = 0; _statFrames = 0; _statMs = 0; _worstMs = 0; _statSpawnedZones = 0; _statCreated = 0;
        }

        // --- teardown ----------------------------------------------------
        //
        // Destroys every area and its terrain, leaving the manager
        // empty.
        internal void Clear()
        {
            // The registry is stopped without asking for a relist, since the areas are about to
            // go.
            if (_shimReg != null) ShimStop(false);
            UnhookBorn();
            _relistAll = false;
            FarTerrain.EndHandOff();
            DropSpare();
            foreach (Area a in _areas)
            {
                a.Terrain?.Destroy();
                a.Gone = true;          // anything still on the way to this area stops here.
            }
            _mineKnown = false;
            LabEdgeAreas = 0;
            _areas.Clear();
            _byPortal.Clear();
            _bad.Clear();
            _release.Clear();
            _claimWait.Clear();
            _claimQueued.Clear();
            _claimNew.Clear();
            LabClaimed = LabClaimPending = 0;
            _paused.Clear();
            _frozen.Clear();
            ClearSleepers();
            _watchedAt.Clear();
            _coreMs = _fillMs = 0;
            _refKnown = false;
            _arrivedAt = -1f; _arriving = false;
            // The version bump makes AreasVersion and ActiveAreasVersion change once the list is
            // emptied.
            _areasVersion++;
            DropSnapshot();
            _victims.Clear();
            _victimZdos.Clear();
            // The fast state is dropped, so the next pass rebuilds it.
            DropFast();
        }

        // --- consumers ------------------------------------------------------

        internal int AreasVersion { get { return _areasVersion; } }
        /// <summary>
        /// Areas are read by position; an index outside 0 to Count - 1 throws from the List
        /// indexer.
        /// </summary>
        internal ZDOID AreaPortal(int i) { return _areas[i].Portal; }
        internal Vector2s AreaZone(int i) { return _areas[i].Zone; }
        internal bool AreaDraining(int i) { return _areas[i].Draining; }
        // Zones loaded so far (may grow while loading; versioned with it).
        internal List<Vector2s> AreaZones(int i) { return _areas[i].Zones; }

        // An area is simulated while it is not draining, stands, and
        // is claimed.
        internal bool AreaSimulated(int i)
        { Area a = _areas[i]; return !a.Draining && Stands(a) && a.Claimed.Count > 0; }

        // Milliseconds the remote work took this frame; zero once the
        // frame has moved on.
        internal double TurnedMs
        { get { return _turnFrame == Time.frameCount ? _turnMs : 0; } }
        /// <summary>
        /// The turn budget is the same value as SleepBudgetMs.
        /// </summary>
        internal static double TurnBudgetMs { get { return SleepBudgetMs; } }

        // --- save gating -------------------------------------------------
        // The zones of standing areas that lie outside the player's own
        // near simulation distance.
        internal void CollectFarOnlyZones(HashSet<Vector2s> into)
        {
            // A null set is ignored. Otherwise the set is cleared, so an early return with no
            // network leaves it empty.
            if (into == null) return;
            into.Clear();
            ZNet net = ZNet.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (net == null || zones == null) return;
            Vector2s here = ZoneSystem.GetZone(net.GetReferencePosition());
            SimulationDistance sim = net.GetSyncedSimulationDistance();
            int reach = sim.NearSimulationDistance;
            foreach (Area a in _areas)
            {
                if (a.Draining) continue;
                foreach (Vector2s z in a.Zones)
                {
                    // A zone counts as far when its Chebyshev distance from the player's zone
                    // exceeds the near reach, or, outside classic mode, when ZonesWithinRadius
                    // says no. Example: here (0,0), zone (5,-2), reach 4 gives max(5,2) = 5 > 4,
                    // so it is added. Zones shared by several areas appear once in the set.
                    if (Math.Max(Math.Abs(z.x - here.x), Math.Abs(z.y - here.y)) > reach || !sim.IsClassic && !zones.ZonesWithinRadius(here, z, reach, false))
                        into.Add(z);
                }
            }
        }

        // The cores of awake areas, with whether they were watched in
        // the last 3 seconds.
        internal void CollectAwakeCores(List<(Vector3, Vector2s, int, bool)> into)
        {
            if (into == null) return;
            into.Clear();
            if (ZNet.instance == null) return;
            float now = Time.time;
            foreach (Area a in _areas)
            {
                // Areas whose AwakeState is below 2 are left out.
                if (AwakeState(a) < 2) continue;
                float at;
                // An area counts as watched when _watchedAt holds a game time less than 3 s ago.
                bool watched = _watchedAt.TryGetValue(a.Portal, out at) && now - at < 3f;
                into.Add((a.Center, a.Zone, a.ZoneReach, watched));
            }
        }
        internal bool CoreStands(Vector3 farPortal)
        {
            foreach (Area a in _areas)
            {
                if (a.Draining) continue;
                // The area is matched by its center within 1 m (squared distance under 1). The
                // first non-draining match answers, and it is true when its core or the whole area
                // is ready.
                if ((a.Center - farPortal).sqrMagnitude < 1f) return a.CoreReady || a.Ready;
            }
            return false;
        }
        internal ZDO AreaOf(Vector3 at)
        {
            Vector2s zone; Vector3 center; ZDOID portal;
            // The portal is resolved to its ZDO; the result is null if no area claims the point or
            // ZDOMan is gone.
            if (!AreaOf(at, out zone, out center, out portal) || ZDOMan.instance == null) return null;
            return ZDOMan.instance.GetZDO(portal);
        }
        // The nearest standing area that claims `at`.
        internal bool AreaOf(Vector3 at, out Vector2s zone, out Vector3 center, out ZDOID portal)
        {
            zone = default(Vector2s); center = default(Vector3); portal = ZDOID.None;
            if (_areas.Count == 0 || ZNet.instance == null || ZoneSystem.instance == null) return false;
            EnsureActive();
            Area best = null;
            float bestDistance = float.MaxValue;
            foreach (Area a in _areas)
            {
                if (a.Draining || !Claims(a, at)) continue;
                float distance = Utils.DistanceXZ(a.Center, at);
                // The compare is strict, so on a tie the earlier area wins. Distance is measured
                // on the XZ plane only.
                if (distance < bestDistance) { bestDistance = distance; best = a; }
            }
            if (best == null) return false;
            zone = best.Zone; center = best.Center; portal = best.Portal;
            return true;
        }
        /// <summary>
        /// Uses the same counter as AreasVersion.
        /// </summary>
        internal int ActiveAreasVersion { get { return _areasVersion; } }
        internal void CollectActiveZones(List<Vector2s> into)
        {
            // Appends without clearing. Draining areas are included until they are marked Gone.
            foreach (Area a in _areas) if (!a.Gone) into.Add(a.Zone);
        }
        internal AreaSectors SectorsOf(ZDOID farPortal)
        {
            Area a;
            // Only the live sectors of a non-draining area are handed out.
            if (!_byPortal.TryGetValue(farPortal, out a) || a.Draining || a.Sectors == null || !a.Sectors.Live) return null;
            return a.Sectors;
        }
        // One area asked to be listed again is listed a step.
        private void ProxyRelistStep()
        {
            // At most one area is relisted per step, earliest first. A draining area's request is
            // cleared without a relist, and the search moves on.
            for (int i = 0; i < _areas.Count; i++)
            {
                Area a = _areas[i];
                if (!a.ProxyRelist) continue;
                a.ProxyRelist = false;
                if (a.Draining) continue;
                Relist(a);
                return;
            }
        }

        // --- far-world registry shim (FarWorld's RegistryOn) --------------
        //
        // While FarWorld's registry is on, the areas' sectors are
        // acquired from it; when it goes off, the areas list themselves
        // again.
        internal bool OnFarWorld { get { return _shimReg != null; } }
        internal bool AreaOnRegistry(int i) { return _shimReg != null && OnRegistry(_areas[i], _shimReg); }
        /// <summary>
        /// Packs V2, Registry and Journal into bits 0 to 2 and the generation above them: V2 and
        /// Journal on with generation 2 gives 1 | 4 | 16 = 21. A change in any of them clears the
        /// broken state in ShimSync, so the registry is tried again.
        /// </summary>
        private static int ShimKey
        { get { return (FarFlags.V2 ? 1 : 0) | (FarFlags.Registry ? 2 : 0) | (FarFlags.Journal ? 4 : 0) | (FarWorld.Generation << 3); } }
        private void ShimSync()
        {
            try
            {
                if (_shimBroken && ShimKey != _shimBrokenKey) _shimBroken = false;
                // The registry is used only when it is on, not marked broken, and a network
                // exists.
                SectorRegistry reg = FarWorld.RegistryOn && !_shimBroken && ZNet.instance != null ? FarWorld.Registry : null;
                if (!ReferenceEquals(reg, _shimReg))
                {
                    // Stopping asks for a relist only when no new registry takes over.
                    if (_shimReg != null) ShimStop(reg == null);
                    if (reg != null) ShimStart(reg);
                }
                else if (reg != null) _shimSim = AreaDistance();
            }
            catch (Exception e) { ShimFailed(e); }
            // This sits outside the try, so a pending relist still runs after a shim failure.
            if (_relistAll) RelistAll();
        }
        private void ShimStart(SectorRegistry reg)
        {
            _shimReg = reg;
            _shimSim = AreaDistance();
            // Draining areas acquire no sectors.
            foreach (Area a in _areas) if (!a.Draining) Acquire(a);
            // If _shimReg is null after the acquires, the start ends with no hook and no log.
            if (_shimReg == null) return;
            HookBorn();
            LabShimStarts++;
            Plugin.Log.LogInfo($"RemoteAreas: far areas list from FarWorld's registry ({_areas.Count} area(s), generation {reg.Generation})");
        }
        private void ShimStop(bool listAgain)
        {
            _shimReg = null;
            foreach (Area a in _areas)
            {
                AreaSectors sectors = a.Sectors;
                a.Sectors = null;
                // Each area's ListedVersion is set to -1, and it loses its Sectors.
                a.ListedVersion = -1;
                if (sectors == null || !sectors.Live) continue;
                // A failed release is logged (first five only), and the loop goes on to the next
                // area.
                try { sectors.Registry.Release(sectors); }
                catch (Exception e) { if (LabShimErrors++ < 5) Plugin.Log.LogError("RemoteAreas (FarWorld): giving the sectors back: " + e); }
            }
            UnhookBorn();
            // The relist runs at the end of the next ShimSync.
            if (listAgain && _areas.Count > 0) _relistAll = true;
            LabShimStops++;
            Plugin.Log.LogInfo("RemoteAreas: far areas list themselves" + (listAgain && _areas.Count > 0 ? $" again ({_areas.Count} area(s) listed at once)" : ""));
        }
    }
}
