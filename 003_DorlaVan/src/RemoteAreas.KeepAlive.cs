/*
 * Keeps the objects of far, portal-linked areas alive through the game's object-removal pass, and
 * tracks which zones are awake around the player and each area. Sector masks (one byte per sector)
 * are rebuilt only when the area list version, the player's zone or a simulation distance changes,
 * and each rebuild clears just the indices recorded in a companion list. The removal prefix picks
 * one of three paths: a fast pass run on every sixth call, a sliced pass over a snapshot of the
 * scene's instances, or a full pass that adds the area objects to the game's near list. The full
 * pass also shrinks draining areas bit by bit, and the sliced pass hands removal back to the full
 * pass while any draining area still holds objects. Newly added instances are recorded so they
 * survive until an area lists them, and animator helpers keep creature animators' state across a
 * disable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using DorlaVan.Engine;
using UnityEngine;

namespace DorlaVan
{
    internal sealed partial class RemoteAreas
    {
        /// <summary>
        /// Rebuilds the awake marks only when the area list version, the player's zone, either
        /// simulation distance, the sector flag or any area's awake state has changed. The previous
        /// marks are shifted up by four bits, so after re-marking `v &gt;&gt; 4` still reads last
        /// pass's bits. Sectors that have only now gained AwakeAll or NowAwake wake their sleepers.
        /// Calls before ZNet and ZoneSystem exist do nothing.
        /// </summary>
        private void EnsureAwakeSet()
        {
            ZNet net = ZNet.instance;
            if (net == null || ZoneSystem.instance == null) return;
            Vector2s zone = ZoneSystem.GetZone(net.GetReferencePosition());
            SimulationDistance sim = net.GetSyncedSimulationDistance();
            SimulationDistance ours = AreaDistance();
            // The per-area loop below runs even when this is already true, because it also brings
            // _awakeStates up to date.
            bool changed = _awakeLv == null || _awakeAreas != _areasVersion || zone != _awakeZone || !sim.Equals(_awakeSim)
                || !ours.Equals(_awakeArea) || _awakeSector != _sectorOn || _awakeStates.Count != _areas.Count;
            // Trims the cached states when areas were removed so that indices line up with _areas
            // again.
            if (_awakeStates.Count > _areas.Count) _awakeStates.RemoveRange(_areas.Count, _awakeStates.Count - _areas.Count);
            for (int i = 0; i < _areas.Count; i++)
            {
                byte state = AwakeState(_areas[i]);
                // A new area appends its state and an unchanged one hits `continue`, so only an
                // added or changed state sets `changed`.
                if (i == _awakeStates.Count) _awakeStates.Add(state);
                else if (_awakeStates[i] != state) _awakeStates[i] = state;
                else continue;
                changed = true;
            }
            if (!changed) return;
            _awakeAreas = _areasVersion;
            _awakeZone = zone;
            _awakeSim = sim;
            _awakeArea = ours;
            _awakeSector = _sectorOn;
            if (_awakeLv == null)
            {
                _awakeLv = new byte[SectorCount];
            }
            // Moves each sector marked last pass into the upper nibble before the new marks are
            // ORed in below.
            foreach (int i in _awakeMarked) _awakeLv[i] = (byte)(_awakeLv[i] << 4);
            // The two lists are swapped instead of reallocated. `marked` keeps last pass's indices
            // for the cleanup at the end, and the emptied list collects this pass.
            List<int> marked = _awakeMarked;
            _awakeMarked = _awakeMarkedOld;
            _awakeMarkedOld = marked;
            _awakeMarked.Clear();
            // The player's own reach is one zone wider than the synced near and total distances.
            MarkAwake(zone, sim.NearSimulationDistance + 1, AwakeAll);
            MarkAwake(zone, sim.TotalSimulationDistance + 1, AwakeDistant);
            for (int i = 0; i < _areas.Count; i++)
            {
                byte state = _awakeStates[i];
                // States 0 and 1 mark nothing. State 3 marks the awake bits and state 2 the waking
                // bits.
                if (state < 2) continue;
                Vector2s c = _areas[i].Zone;
                MarkAwake(c, ours.NearSimulationDistance, state == 3 ? AwakeAll : WakingAll);
                MarkAwake(c, ours.TotalSimulationDistance, state == 3 ? AwakeDistant : WakingDistant);
            }
            if (_sectorOn && _sleepers.Count > 0)
            {
                float now = Time.time;
                foreach (int i in _awakeMarked)
                {
                    byte v = _awakeLv[i];
                    int lv = v >> 4;
                    // A sector wakes its sleepers only on the pass where it first gains the bit:
                    // with AwakeAll set now and clear in the shifted copy, `near` is true, and on
                    // the next unchanged rebuild it is false.
                    bool near = (v & AwakeAll) != 0 && (lv & AwakeAll) == 0;
                    bool any = (v & NowAwake) != 0 && (lv & NowAwake) == 0;
                    if ((near || any) && _sleepers.TryGetValue(i, out Sleepers got))
                        LabJoinWoken += WakeBucket(got, near, FrozenPart | PausedPart, now);
                }
            }
            // Masks last pass's sectors with AnyAwake, which removes the shifted history once the
            // wake checks above have read it.
            foreach (int i in marked) _awakeLv[i] &= AnyAwake;
        }

        /// Marks a square of zones around one.
        private void MarkAwake(Vector2s c, int r, byte bit)
        {
            for (int y = c.y - r; y <= c.y + r; y++)
            {
                for (int x = c.x - r; x <= c.x + r; x++)
                {
                    int i = ZoneIndex(x, y);
                    byte v = _awakeLv[i];
                    if ((v & AnyAwake) == 0) _awakeMarked.Add(i);
                    _awakeLv[i] = (byte)(v | bit);
                }
            }
        }

        /// Looks up, once, how to read and set whether an animator keeps its state while
        /// disabled, and how to reach a creature's synced animator.
        private static void EnsureSleepAccess()
        {
            // The lookup runs at most once per process, even if it fails.
            if (s_sleepLooked) return;
            s_sleepLooked = true;
            try
            {
                // The animator type comes from the field type of Character.m_animator. Two
                // property names are tried in turn, and a missing getter or setter goes to the
                // catch below.
                Type animatorType = AccessTools.Field(typeof(Character), "m_animator")?.FieldType;
                PropertyInfo keep = animatorType == null ? null : AccessTools.Property(animatorType, "keepAnimatorStateOnDisable")
                    ?? AccessTools.Property(animatorType, "keepAnimatorControllerStateOnDisable");
                MethodInfo get = keep?.GetGetMethod();
                MethodInfo set = keep?.GetSetMethod();
                if (get == null || set == null) throw new MissingMemberException("Animator", "keepAnimatorStateOnDisable");
                // Each dynamic method takes a Behaviour, casts it to the animator type and calls
                // the property accessor. This lets the caller hold the accessor as a plain
                // delegate over Behaviour without naming the animator type.
                DynamicMethod g = new DynamicMethod("DorlaVan_AnimatorKeepGet", typeof(bool), new[] { typeof(Behaviour) }, typeof(RemoteAreas).Module, true);
                ILGenerator gi = g.GetILGenerator();
                gi.Emit(OpCodes.Ldarg_0);
                gi.Emit(OpCodes.Castclass, animatorType);
                gi.Emit(OpCodes.Callvirt, get);
                gi.Emit(OpCodes.Ret);
                DynamicMethod st = new DynamicMethod("DorlaVan_AnimatorKeepSet", typeof(void), new[] { typeof(Behaviour), typeof(bool) }, typeof(RemoteAreas).Module, true);
                ILGenerator si = st.GetILGenerator();
                si.Emit(OpCodes.Ldarg_0);
                si.Emit(OpCodes.Castclass, animatorType);
                si.Emit(OpCodes.Ldarg_1);
                si.Emit(OpCodes.Callvirt, set);
                si.Emit(OpCodes.Ret);
                s_keepGet = (Func<Behaviour, bool>)g.CreateDelegate(typeof(Func<Behaviour, bool>));
                s_keepSet = (Action<Behaviour, bool>)st.CreateDelegate(typeof(Action<Behaviour, bool>));
                s_animatorType = animatorType;
            }
            catch (Exception e)
            {
                // On any failure all three are cleared together, so later callers only need to
                // check s_keepSet.
                s_keepGet = null;
                s_keepSet = null;
                s_animatorType = null;
                Plugin.Log.LogWarning("Far.SectorSleep: animators restart after a freeze (" + e.Message + ")");
            }

            try
            {
                // Handled separately from the animator lookup, so one can fail while the other
                // still works.
                s_aiAnimator = AccessTools.FieldRefAccess<BaseAI, ZSyncAnimation>("m_animator");
                s_sleepingHash = ZSyncAnimation.GetHash("sleeping");
            }
            catch (Exception e)
            {
                s_aiAnimator = null;
                Plugin.Log.LogWarning("Far.SectorSleep: a woken creature is not told again whether it sleeps (" + e.Message + ")");
            }
        }

        /// Every animator of a game object, made to keep its state while disabled; the ones
        /// this touched, as a mask over the first sixty-four.
        private static ulong KeepAnimators(GameObject g)
        {
            // Only components whose exact type is the animator type are counted, so the bit
            // positions follow their order in GetComponentsInChildren (active ones only).
            // RestoreAnimators relies on the same order, so the hierarchy must not change between
            // the two calls. Animators past the sixty-fourth are counted but left untouched, and a
            // failed lookup returns 0.
            EnsureSleepAccess();
            if (s_keepSet == null) return 0;
            g.GetComponentsInChildren(false, s_behaviours);
            ulong kept = 0;
            int n = 0;
            foreach (Behaviour b in s_behaviours)
            {
                if (b == null || b.GetType() != s_animatorType) continue;
                // Animators that already kept their state get no bit, so restoring later never
                // clears a setting this code did not make.
                if (n < 64 && !s_keepGet(b))
                {
                    s_keepSet(b, true);
                    kept |= 1UL << n;
                }
                n++;
            }
            // s_behaviours is a shared static buffer and is emptied after each use.
            s_behaviours.Clear();
            return kept;
        }

        /// <summary>
        /// Reverses KeepAnimators using its mask. It turns the setting back off only on the
        /// animators whose bit is set, counted in the same order. A mask of 0 returns at once.
        /// </summary>
        private static void RestoreAnimators(GameObject g, ulong set)
        {
            if (set == 0 || s_keepSet == null) return;
            g.GetComponentsInChildren(false, s_behaviours);
            int n = 0;
            foreach (Behaviour b in s_behaviours)
            {
                if (b == null || b.GetType() != s_animatorType) continue;
                if (n < 64 && (set & 1UL << n) != 0) s_keepSet(b, false);
                n++;
            }
            s_behaviours.Clear();
        }

        /// <summary>
        /// Collects the live game objects behind the Near and Distant lists of every non-draining
        /// area. ZDOs with no instance in the scene are skipped.
        /// </summary>
        internal List<GameObject> LabFarObjects()
        {
            List<GameObject> found = new List<GameObject>();
            foreach (Area area in _areas)
            {
                if (area.Draining) continue;
                foreach (List<ZDO> list in new[] { area.Near, area.Distant })
                {
                    foreach (ZDO zdo in list)
                    {
                        ZNetView view = ZNetScene.instance.FindInstance(zdo);
                        if (view != null) found.Add(view.gameObject);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Sets every instanced object of the non-draining areas active or inactive and returns how
        /// many actually changed state.
        /// </summary>
        internal int LabSetActive(bool on)
        {
            int changed = 0;
            foreach (Area area in _areas)
            {
                if (area.Draining) continue;
                foreach (List<ZDO> list in new[] { area.Near, area.Distant })
                {
                    foreach (ZDO zdo in list)
                    {
                        ZNetView view = ZNetScene.instance.FindInstance(zdo);
                        if (view != null && view.gameObject.activeSelf != on)
                        {
                            view.gameObject.SetActive(on);
                            changed++;
                        }
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Builds one bracketed entry per area describing how z relates to it: membership in Near
        /// and Distant, seconds since the area was listed, and z's sector against the area's zone.
        /// A null z gives "-".
        /// </summary>
        internal string LabListed(ZDO z)
        {
            if (z == null) return "-";
            StringBuilder sb = new StringBuilder();
            foreach (Area area in _areas)
            {
                sb.Append(string.Format("[{0} {1} near {2} distant {3} listed {4:0.0} s ago, sector {5},{6} vs {7},{8}] ",
                    area.Portal, area.Draining ? "draining" : "", area.Near.Contains(z), area.Distant.Contains(z),
                    Time.time - area.ListedAt, z.GetSector().x, z.GetSector().y, area.Zone.x, area.Zone.y));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Records a newly seen ZDO so it is not removed before an area lists it. When a sector
        /// registry is in use, only instanced ZDOs are queued, and only once the spawn hook is in
        /// place. Otherwise the ZDO is tracked under the first non-draining area whose zones
        /// contain it, and ZDOs outside all areas are only counted. Calls with no areas return
        /// before anything is recorded.
        /// </summary>
        internal void Track(ZDO z)
        {
            if (z == null || _areas.Count == 0) return;
            if (FarFlags.ClaimLikeGame) _claimNew.Add((z, z.m_uid));
            if (_shimReg != null)
            {
                ZNetScene scene = ZNetScene.instance;
                if (_bornHooked && scene != null && scene.HaveInstance(z)) Enqueue(z, Time.time);
                return;
            }
            Vector2s zone = ZoneSystem.GetZone(z.GetPosition());
            foreach (Area area in _areas)
            {
                if (!area.Draining && area.Zones.Contains(zone))
                {
                    _recent[z] = new Tracked { Id = z.m_uid, At = Time.time, Area = area };
                    LabTracked++;
                    return;
                }
            }
            LabUntracked++;
        }

        private static bool TrackKeeps(ZDO z, in Tracked t, float now)
        {
            // A changed m_uid means the ZDO object now stands for another object, so the entry is
            // dropped.
            if (!z.IsValid() || z.m_uid != t.Id) return false;
            float age = now - t.At;
            if (age <= TrackSeconds) return true;
            Area area = t.Area;
            // After TrackSeconds an entry is held only if TrackUntilListed is on and its age is
            // within TrackHoldMax. Its area must also still exist without draining, and it must
            // not have been listed since the entry was made (ListedAt later than At).
            return FarFlags.TrackUntilListed && age <= TrackHoldMax && area != null && !area.Draining && !area.Gone && !(area.ListedAt > t.At);
        }

        /// <summary>
        /// Drops expired entries and returns how many remain. The remaining ZDOs are added to
        /// `into` when it is not null and given the earmark when `earmark` is set. LabTrackHeld
        /// counts the entries held past TrackSeconds.
        /// </summary>
        private int SweepRecent(List<ZDO> into, bool earmark, byte mark)
        {
            if (_recent.Count == 0)
            {
                LabTrackHeld = 0;
                return 0;
            }
            float now = Time.time;
            int kept = 0;
            int held = 0;
            _recentDrop.Clear();
            foreach (KeyValuePair<ZDO, Tracked> entry in _recent)
            {
                Tracked t = entry.Value;
                if (!TrackKeeps(entry.Key, in t, now))
                {
                    // Expired keys are collected and removed after the loop, because the
                    // dictionary cannot change while it is being enumerated.
                    _recentDrop.Add(entry.Key);
                    continue;
                }
                kept++;
                float age = now - t.At;
                if (age > TrackSeconds)
                {
                    held++;
                    if (age > LabTrackLongest) LabTrackLongest = age;
                }
                into?.Add(entry.Key);
                if (earmark) entry.Key.TempRemoveEarmark = mark;
            }
            foreach (ZDO z in _recentDrop) _recent.Remove(z);
            LabTrackHeld = held;
            return kept;
        }

        // The game's removal pass: the far areas' objects are kept alive through it (Far.KeepAliveFast or
        // Far.KeepAliveSlice take the pass over, the full keep-alive adds them to what the game keeps), and
        // each instance the game adds is made known to the fast pass.
        [HarmonyPatch(typeof(ZNetScene))]
        private static class KeepAliveHook
        {
            private static int s_tick;

            [HarmonyPrefix, HarmonyPatch("RemoveObjects")]
            private static bool Remove(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
            {
                // Returning true lets the game's RemoveObjects run, and returning false skips it
                // for this call.
                RemoteAreas areas = PortalSystem.Instance != null ? PortalSystem.Instance.Areas : null;
                if (areas == null || !Plugin.Enabled.Value) return true;
                FarWorld.Update(); // the registry keeps what came into the far areas since the last frame
                if (FarFlags.KeepAliveFast)
                {
                    // Unless KeepAliveEveryTick is set, the fast pass runs on one call in six, and
                    // the game removes nothing on the other five.
                    if (!FarFlags.KeepAliveEveryTick && ++s_tick % 6 != 0) return false;
                    // If the fast or sliced pass reports false, control falls through to the full
                    // keep-alive, which feeds the game's own pass.
                    if (areas.KeepAliveFast(__instance, currentNearObjects, currentDistantObjects)) return false;
                }
                else if (FarFlags.KeepAliveSlice && areas.KeepAliveSliced(__instance, currentNearObjects, currentDistantObjects)) return false;
                areas.KeepAlive(currentNearObjects);
                return true;
            }

            [HarmonyPostfix, HarmonyPatch("AddInstance")]
            private static void Added(ZNetScene __instance, ZDO zdo)
            {
                // Every instance the game adds is reported to the areas.
                if (PortalSystem.Instance != null) PortalSystem.Instance.Areas.InstanceAdded(__instance, zdo);
            }
        }

        /// <summary>
        /// Adds the far areas' objects to the game's near list so its removal pass keeps them. Any
        /// slice snapshot and fast-pass state are dropped first because this pass replaces them.
        /// Recently tracked ZDOs are added too. Draining areas give up part of their Keep list each
        /// call, and areas handled by the sector registry are kept in one call after the loop.
        /// </summary>
        internal void KeepAlive(List<ZDO> near)
        {
            if (_snap.Count > 0) DropSnapshot();
            if (_fast) DropFast();
            if (_areas.Count == 0 && PortalLink.All.Count == 0) return;
            ShimSync();
            Select();
            SweepRecent(near, false, 0);
            bool calm = FarFlags.DrainCalm;
            if (calm) DrainCalmly();
            SectorRegistry registry = _shimReg;
            bool bySector = false;
            foreach (Area area in _areas)
            {
                if (area.Draining)
                {
                    if (area.Keep != null)
                    {
                        // Removes the last min(DrainPerTick, Count) entries. With 5 entries and a
                        // per-tick amount of 3, entries 2 to 4 go and 2 remain. In calm mode
                        // DrainCalmly has already trimmed the lists.
                        if (!calm) area.Keep.RemoveRange(Math.Max(0, area.Keep.Count - DrainPerTick), Math.Min(DrainPerTick, area.Keep.Count));
                        near.AddRange(area.Keep);
                    }
                }
                else if (registry != null && OnRegistry(area, registry))
                {
                    bySector = true;
                }
                else
                {
                    near.AddRange(area.Near);
                    near.AddRange(area.Distant);
                }
            }
            if (bySector) KeepBySector(registry, near);
        }

        /// <summary>
        /// Orders draining areas that still hold objects from farthest to nearest the player by XZ
        /// distance. It then trims the ends of their Keep lists within one shared budget, the
        /// smaller of DrainCalmPerTick and DrainPerTick per such area. The farthest area is emptied
        /// first before the next one is touched.
        /// </summary>
        private void DrainCalmly()
        {
            _drainOrder.Clear();
            _drainDistance.Clear();
            Vector3 me = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
            foreach (Area area in _areas)
            {
                if (!area.Draining || area.Keep == null || area.Keep.Count == 0) continue;
                float distance = Utils.DistanceXZ(me, area.Center);
                int at = _drainOrder.Count;
                while (at > 0 && _drainDistance[at - 1] < distance) at--;
                _drainOrder.Insert(at, area);
                _drainDistance.Insert(at, distance);
            }
            int budget = Math.Min(DrainCalmPerTick, DrainPerTick * _drainOrder.Count);
            foreach (Area area in _drainOrder)
            {
                int take = Math.Min(budget, area.Keep.Count);
                // In fast mode the entries about to be removed are released first, while they are
                // still in the list.
                if (_fast) UnholdRange(area.Keep, area.Keep.Count - take, take);
                area.Keep.RemoveRange(area.Keep.Count - take, take);
                budget -= take;
                if (budget == 0) return;
            }
        }

        /// <summary>
        /// True only when the position lies in a draining area's zones, is not within one zone of
        /// any live area's zones, and lies outside the player's near distance plus one. For
        /// example, with a near distance of 2 the reach is 3, so a zone 4 zones away on x counts as
        /// quiet.
        /// </summary>
        internal bool UnloadsQuietly(Vector3 at)
        {
            if (_areas.Count == 0 || ZNet.instance == null) return false;
            Vector2s zone = ZoneSystem.GetZone(at);
            bool inDraining = false;
            foreach (Area area in _areas)
            {
                if (!area.Draining)
                {
                    if (NextToZones(area, zone)) return false;
                    continue;
                }
                if (!inDraining) inDraining = area.Zones.Contains(zone);
            }
            if (!inDraining) return false;
            Vector2s mine = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            int reach = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance + 1;
            return Math.Abs(zone.x - mine.x) > reach || Math.Abs(zone.y - mine.y) > reach;
        }

        /// <summary>
        /// First rejects zones beyond ZoneReach + 1 of the area's centre. It then checks whether
        /// the zone is one of the area's zones or any of their eight neighbours.
        /// </summary>
        private static bool NextToZones(Area area, Vector2s zone)
        {
            int dx = Math.Abs(zone.x - area.Zone.x);
            int dy = Math.Abs(zone.y - area.Zone.y);
            if (dx > area.ZoneReach + 1 || dy > area.ZoneReach + 1) return false;
            foreach (Vector2s z in area.Zones)
            {
                if (Math.Abs(zone.x - z.x) <= 1 && Math.Abs(zone.y - z.y) <= 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Returning false makes the caller run the full keep-alive instead. That happens when a
        /// game singleton is missing, when there is nothing to keep, or while any draining area
        /// still holds objects, because only the full pass drains them. An exception also drops the
        /// snapshot and returns false, and only the first five are logged.
        /// </summary>
        internal bool KeepAliveSliced(ZNetScene scene, List<ZDO> near, List<ZDO> distant)
        {
            if (scene == null || ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null) return false;
            if (_areas.Count == 0 && PortalLink.All.Count == 0) return false;
            if (_fast) DropFast();
            ShimSync();
            Select();
            bool draining = false;
            foreach (Area area in _areas)
            {
                draining |= area.Draining && area.Keep != null && area.Keep.Count > 0;
            }
            if (_areas.Count == 0 || draining)
            {
                LabSliceFull++;
                return false;
            }
            try
            {
                Slice(scene, near, distant);
                return true;
            }
            catch (Exception e)
            {
                if (LabSliceErrors++ < 5) Plugin.Log.LogError("Far.KeepAliveSlice: " + e);
                DropSnapshot();
                return false;
            }
        }

        /// <summary>
        /// Checks one slice of a snapshot of the scene's instances per call and removes the
        /// instances that no kept sector, tracked entry or current game list protects.
        /// </summary>
        private void Slice(ZNetScene scene, List<ZDO> near, List<ZDO> distant)
        {
            _sliceClock.Restart();
            Dictionary<ZDO, ZNetView> instances = s_instancesOf(scene);
            SweepRecent(null, false, 0);
            KeepSectors();
            if (FarFlags.KeepAliveVerify && ++_verifyTick % VerifyEvery == 0)
            {
                _sliceClock.Stop();
                VerifySlice(instances, near, distant);
                _sliceClock.Start();
            }
            // A new snapshot is taken when the last one has been walked or the scene changed. The
            // step is the ceiling of Count / SliceTicks, so one snapshot takes about SliceTicks
            // calls; for example, 1001 instances over 10 ticks gives a step of 101.
            if (_snapAt >= _snap.Count || !ReferenceEquals(scene, _snapScene))
            {
                _snap.Clear();
                foreach (KeyValuePair<ZDO, ZNetView> pair in instances) _snap.Add(pair);
                _snapAt = 0;
                _snapStep = Math.Max(1, (_snap.Count + SliceTicks - 1) / SliceTicks);
                _snapScene = scene;
            }
            int end = Math.Min(_snapAt + _snapStep, _snap.Count);
            LabSliceLooked += end - _snapAt;
            _victims.Clear();
            _victimZdos.Clear();
            for (; _snapAt < end; _snapAt++)
            {
                KeyValuePair<ZDO, ZNetView> pair = _snap[_snapAt];
                ZDO zdo = pair.Key;
                if (Kept(zdo)) continue;
                ZNetView view = pair.Value;
                // An entry is a victim only if the snapshot still matches the scene: the view must
                // still hold this ZDO and still be the instance the dictionary maps it to.
                // Recently tracked ZDOs are spared.
                if (view != null && view.GetZDO() == zdo && instances.TryGetValue(zdo, out ZNetView current)
                    && ReferenceEquals(current, view) && !Recent(zdo))
                {
                    _victims.Add(view);
                    _victimZdos.Add(zdo);
                }
            }
            if (_victims.Count > 0)
            {
                // Victims are set to mark - 1 (byte arithmetic, so 0 becomes 255). Any victim the
                // Earmark calls over the game's near and distant lists raise to mark is still
                // wanted by the game and is spared below.
                byte mark = (byte)(Time.frameCount & 255);
                foreach (ZDO zdo in _victimZdos) zdo.TempRemoveEarmark = (byte)(mark - 1);
                Earmark(near, mark);
                Earmark(distant, mark);
                int kept = 0;
                // Compacts both parallel lists in place, keeping the unmarked victims in order at
                // the front.
                for (int i = 0; i < _victims.Count; i++)
                {
                    if (_victimZdos[i].TempRemoveEarmark == mark) continue;
                    _victims[kept] = _victims[i];
                    _victimZdos[kept] = _victimZdos[i];
                    kept++;
                }
                _victims.RemoveRange(kept, _victims.Count - kept);
                _victimZdos.RemoveRange(kept, _victimZdos.Count - kept);
            }
            if (_victims.Count > 0)
            {
                int removed = TakeOut(scene, instances);
                LabSliceRemoved += removed;
                _statSliceRemoved += removed;
            }
            LabSliceTicks++;
            double ms = _sliceClock.Elapsed.TotalMilliseconds;
            if (ms > LabSliceMsMax) LabSliceMsMax = ms;
            if (ms > _statSliceWorst) _statSliceWorst = ms;
        }

        /// <summary>
        /// Hands the victims to the scene's removed-objects list and unbinds each view from its
        /// ZDO. The ZDO is destroyed only if it is not persistent and this peer owns it. Each ZDO
        /// is then dropped from the instance map and reported to the sector index. Returns the
        /// count taken out.
        /// </summary>
        private int TakeOut(ZNetScene scene, Dictionary<ZDO, ZNetView> instances)
        {
            List<ZNetView> removed = s_removedOf(scene);
            removed.Clear();
            for (int i = 0; i < _victims.Count; i++) removed.Add(_victims[i]);
            int count = _victims.Count;
            for (int i = 0; i < removed.Count; i++)
            {
                ZNetView view = removed[i];
                ZDO zdo = view.GetZDO();
                // The ZDO is read before ResetZDO unbinds it.
                view.ResetZDO();
                SpawnBudgetModule.Retire(view, zdo);
                if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
                instances.Remove(zdo);
            }
            foreach (ZDO zdo in _victimZdos) SectorInstanceIndexModule.NotifyChanged(zdo);
            _victims.Clear();
            _victimZdos.Clear();
            return count;
        }

        /// <summary>
        /// KeepAll protects every object in the sector, while KeepDistant protects only ZDOs
        /// flagged Distant.
        /// </summary>
        private bool Kept(ZDO z)
        {
            byte keep = _keep[z.GetSectorIndex().Sector];
            return (keep & KeepAll) != 0 || (keep & KeepDistant) != 0 && z.Distant;
        }

        private bool Recent(ZDO z)
        {
            return _recent.TryGetValue(z, out Tracked t) && TrackKeeps(z, in t, Time.time);
        }

        /// <summary>
        /// Rebuilds _keep only when the area version, the player's zone or either distance changed.
        /// The player's sectors use the game's synced distance, and each non-draining area uses
        /// AreaDistance. Only the indices listed in _kept are reset, so the whole array is never
        /// cleared.
        /// </summary>
        private void KeepSectors()
        {
            Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            SimulationDistance ours = AreaDistance();
            if (_keep != null && _keepVersion == _areasVersion && zone == _keepZone && sim.Equals(_keepSim) && ours.Equals(_keepArea)) return;
            if (_keep == null) _keep = new byte[SectorCount];
            foreach (int i in _kept) _keep[i] = 0;
            _kept.Clear();
            MarkSectors(zone, sim);
            foreach (Area area in _areas)
            {
                if (!area.Draining) MarkSectors(area.Zone, ours);
            }
            _keepVersion = _areasVersion;
            _keepZone = zone;
            _keepSim = sim;
            _keepArea = ours;
        }

        private void MarkSectors(Vector2s sector, SimulationDistance sim)
        {
            MarkSectors(sector, sim, _keep, _kept);
        }

        /// <summary>
        /// Marks the centre and each ring out to the near distance as KeepAll, then rings out to
        /// the total distance as KeepDistant. For example, classic near 1 and total 2 give 9
        /// KeepAll cells and a 16-cell KeepDistant ring. Non-classic distances filter each cell
        /// with ZonesWithinRadius, and their distant rings start at 1, adding KeepDistant over the
        /// near rings.
        /// </summary>
        private void MarkSectors(Vector2s sector, SimulationDistance sim, byte[] into, List<int> marked)
        {
            ZoneSystem zones = ZoneSystem.instance;
            int near = sim.NearSimulationDistance;
            int total = sim.TotalSimulationDistance;
            bool classic = sim.IsClassic;
            Mark(into, marked, sector.x, sector.y, KeepAll);
            for (int r = 1; r <= near; r++)
            {
                // Each ring is walked as its full top and bottom rows, then its side columns
                // without the corners, so no cell is visited twice.
                for (int x = sector.x - r; x <= sector.x + r; x++)
                {
                    if (classic || zones.ZonesWithinRadius(sector, new Vector2s(x, sector.y - r), near, false))
                        Mark(into, marked, x, sector.y - r, KeepAll);
                    if (classic || zones.ZonesWithinRadius(sector, new Vector2s(x, sector.y + r), near, false))
                        Mark(into, marked, x, sector.y + r, KeepAll);
                }
                for (int y = sector.y - r + 1; y <= sector.y + r - 1; y++)
                {
                    if (classic || zones.ZonesWithinRadius(sector, new Vector2s(sector.x - r, y), near, false))
                        Mark(into, marked, sector.x - r, y, KeepAll);
                    if (classic || zones.ZonesWithinRadius(sector, new Vector2s(sector.x + r, y), near, false))
                        Mark(into, marked, sector.x + r, y, KeepAll);
                }
            }
            for (int r = classic ? 1 + near : 1; r <= total; r++)
            {
                for (int x = sector.x - r; x <= sector.x + r; x++)
                {
                    // One test on the top row or the left column decides both mirrored cells.
                    if (classic || zones.ZonesWithinRadius(sector, new Vector2s(x, sector.y - r), total, true))
                    {
                        Mark(into, marked, x, sector.y - r, KeepDistant);
                        Mark(into, marked, x, sector.y + r, KeepDistant);
                    }
                }
                for (int y = sector.y - r + 1; y <= sector.y + r - 1; y++)
                {
                    if (classic || zones.ZonesWithinRadius(sector, new Vector2s(sector.x - r, y), total, true))
                    {
                        Mark(into, marked, sector.x - r, y, KeepDistant);
                        Mark(into, marked, sector.x + r, y, KeepDistant);
                    }
                }
            }
        }

        /// <summary>
        /// An index is listed the first time it becomes nonzero, so each index is listed once for
        /// the later reset.
        /// </summary>
        private static void Mark(byte[] into, List<int> marked, int x, int y, byte keep)
        {
            int index = (int)ZoneSystem.SectorToIndex(x, y).Sector;
            if (into[index] == 0) marked.Add(index);
            into[index] |= keep;
        }

        /// <summary>
        /// Ties the area's edge to the player's current zone and removes from its lists every ZDO
        /// that the player's own sectors already keep.
        /// </summary>
        private void LeaveOutMine(Area area)
        {
            EnsureMine();
            area.EdgeZone = _mineZone;
            LeaveOut(area.Near);
            LeaveOut(area.Distant);
        }

        /// <summary>
        /// Compacts the list in place, keeping only ZDOs the player's sector mask does not keep.
        /// </summary>
        private void LeaveOut(List<ZDO> list)
        {
            int kept = 0;
            for (int i = 0; i < list.Count; i++)
            {
                ZDO zdo = list[i];
                if (!MineKeeps(_mine[zdo.GetSectorIndex().Sector], zdo.Distant)) list[kept++] = zdo;
            }
            list.RemoveRange(kept, list.Count - kept);
        }

        private static bool MineKeeps(byte keep, bool distant)
        {
            return (keep & KeepAll) != 0 || (keep & KeepDistant) != 0 && distant;
        }

        /// <summary>
        /// Recomputes the player's sector mask after a zone change, but only if DupEdge is on, the
        /// mask exists, some live edge area is tied to the old zone and the synced distance has not
        /// changed. _mineLost then lists each sector that lost KeepAll or all marks, with its old
        /// and new bits. It is emptied first, so a false return leaves it empty.
        /// </summary>
        private bool MoveMine(Vector2s zone)
        {
            _mineLost.Clear();
            if (!FarFlags.DupEdge || !_mineKnown || ZNet.instance == null || zone == _mineZone) return false;
            bool edged = false;
            foreach (Area area in _areas)
            {
                if (area.Edge && !area.Draining && area.EdgeZone == _mineZone)
                {
                    edged = true;
                    break;
                }
            }
            if (!edged || !ZNet.instance.GetSyncedSimulationDistance().Equals(_mineSim)) return false;
            _mineOld.Clear();
            foreach (int i in _mineMarked) _mineOld.Add((i, _mine[i]));
            _mineFrom = _mineZone;
            EnsureMine();
            foreach ((int index, byte was) in _mineOld)
            {
                byte now = _mine[index];
                if ((was & KeepAll) != 0 && (now & KeepAll) == 0 || now == 0) _mineLost.Add((index, was, now));
            }
            _mineOld.Clear();
            return true;
        }

        /// <summary>
        /// Moves the area's edge to the player's new zone and takes over objects in the sectors
        /// listed in _mineLost. The player's mask kept these objects before but not now, and the
        /// area's own square covers them. KeepAll sectors feed Near, and KeepDistant-only sectors
        /// feed Distant for distant ZDOs. New objects are passed to AddPending, and the pending
        /// list is reordered only if it grew.
        /// </summary>
        private void EdgeTakeIn(Area area, float now)
        {
            area.EdgeZone = _mineZone;
            // Sets ListedAt at least 5.5 seconds in the past. TrackKeeps holds an entry only while
            // ListedAt is not after its At, so objects tracked in that window stay held.
            area.ListedAt = Mathf.Min(area.ListedAt, now - 5f - 0.5f);
            LabEdgeTakeIns++;
            if (_mineLost.Count == 0) return;
            if (_square == null) _square = new byte[SectorCount];
            _takenIn.Clear();
            try
            {
                MarkSectors(area.Zone, AreaDistance(), _square, _squareMarked);
                foreach ((int index, byte before, byte after) in _mineLost)
                {
                    byte square = _square[index];
                    if (square == 0) continue;
                    _sectorObjects.Clear();
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.IndexToSector((uint)index), OneSector, _sectorObjects, null);
                    foreach (ZDO zdo in _sectorObjects)
                    {
                        bool distant = zdo.Distant;
                        if (!MineKeeps(before, distant) || MineKeeps(after, distant)) continue;
                        if ((square & KeepAll) != 0) area.Near.Add(zdo);
                        else if (distant) area.Distant.Add(zdo);
                        else continue;
                        if (_fast) Hold(zdo);
                        _takenIn.Add(zdo);
                    }
                }
            }
            finally
            {
                // The scratch square is reset through its marked indices even when the loop
                // throws, so the next call starts from zeros.
                foreach (int i in _squareMarked) _square[i] = 0;
                _squareMarked.Clear();
                _sectorObjects.Clear();
            }
            if (_takenIn.Count > 0)
            {
                int pending = area.Pending.Count;
                AddPending(area, _takenIn, ZNet.instance.GetReferencePosition(), ZDOMan.GetSessionID());
                if (area.Pending.Count > pending) OrderPending(area);
                _takenIn.Clear();
            }
        }

        /// <summary>
        /// Rebuilds the player's own sector mask only when the zone or synced distance differ from
        /// the cached ones. It uses the same marking as _keep but without the areas.
        /// </summary>
        private void EnsureMine()
        {
            Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            if (_mineKnown && zone == _mineZone && sim.Equals(_mineSim)) return;
            if (_mine == null) _mine = new byte[SectorCount];
            foreach (int i in _mineMarked) _mine[i] = 0;
            _mineMarked.Clear();
            MarkSectors(zone, sim, _mine, _mineMarked);
            _mineZone = zone;
            _mineSim = sim;
            _mineKnown = true;
        }

        /// <summary>
        /// Forces the next Slice call to take a new snapshot from the start.
        /// </summary>
        private void DropSnapshot()
        {
            _snap.Clear();
            _snapAt = 0;
            _snapScene = null;
        }
    }
}
