/*
 * Moves the local player, loose items and projectiles through linked portals, and keeps the camera
 * and the window renders consistent with those crossings. Each update, UpdatePlayer and
 * UpdateItems compare a body's position with its last one against every live portal, and the first
 * crossed portal maps the body to its partner through PortalMath.Pair. UpdateWalls opens or closes
 * each portal's wall collider per body, caching every Physics.IgnoreCollision state in _ignored;
 * crossings write into that same cache. The GameCamera patch runs RedirectArm, then SteerCamera,
 * then TraceCamera, and falls back to CameraBeside, which reads the _steered list that SteerCamera
 * filled just before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan
{
    public sealed partial class PortalSystem : MonoBehaviour
    {
        /// <summary>
        /// Raises the near plane for a window render past every body recorded in _crossing at
        /// either end of the pair; because NearAt only ever returns its input or a larger value,
        /// the result is the largest push over all bodies.
        /// </summary>
        private float CrossingNear(PortalLink entryLink, PortalLink exitLink, Vector3 camPos, Matrix4x4 view, float near)
        {
            // _crossing only counts for the frame stamped in _crossingFrame, so a list left from
            // an earlier frame moves nothing.
            if (_crossingFrame != Time.frameCount || _crossing.Count == 0)
            {
                return near;
            }
            var exitFrame = exitLink.Frame;
            for (var i = 0; i < _crossing.Count; i++)
            {
                var c = _crossing[i];
                if (c.Link == entryLink)
                {
                    // A body at the entry is seen by the window camera at the exit, so its centre
                    // is first carried through the entry-to-exit pair transform.
                    near = NearAt(PortalMath.Pair(entryLink.Frame, exitFrame).MultiplyPoint3x4(c.Center),
                        exitFrame, camPos, view, near);
                }
                else if (c.Link == exitLink)
                {
                    // A body already at the exit is tested where it stands.
                    near = NearAt(c.Center, exitFrame, camPos, view, near);
                }
            }
            return near;
        }



        /// <summary>The near plane that leaves out what stands between the window camera and the exit around a
        /// point: a point on the camera's side of the exit, close to its opening, moves the near plane past it.</summary>
        private static float NearAt(Vector3 point, PortalFrame exit, Vector3 camPos, Matrix4x4 view, float near)
        {
            // Both distances share the exit's sign convention, so a positive product means the
            // point is on the camera's side.
            float camSide = exit.SignedDistance(camPos);
            float side = exit.SignedDistance(point);
            // A point on the far side, exactly on the plane, or more than BodyReach (1 m) from the
            // plane leaves near unchanged.
            if (camSide * side <= 0f || Mathf.Abs(side) > BodyReach) return near;
            // The point is brought into the exit's frame so its x and y lie in the opening's
            // plane.
            Vector3 local = Quaternion.Inverse(exit.Rotation) * (point - exit.Center);
            // Points further from the centre, sideways, than the larger half size plus 1 m are not
            // near the opening.
            if (new Vector2(local.x, local.y).magnitude > Mathf.Max(exit.HalfSize.x, exit.HalfSize.y) + BodyReach) return near;
            // In a Unity view matrix the camera looks down negative z, so -z is the point's depth;
            // a point 3 m deep gives a near plane of at least 4 m.
            return Mathf.Max(near, -view.MultiplyPoint3x4(point).z + BodyReach);
        }

        /// <summary>Half the size allowed for a body at a portal, in metres.</summary>
        private const float BodyReach = 1f;

        /// <summary>The least near plane for a window's render: past the bodies crossing its portals and past the
        /// player's body at the exit. With Win.CrossNearPlane and the player's copy showing it stays at the
        /// opening; without Win.CrossNearPlane the copy pushes it too.</summary>
        private float PlayerNear(PortalWindow w, Vector3 camPos, Matrix4x4 view)
        {
            float near = 0f;
            // Without a known window, link or partner there is nothing to leave out, and the
            // render keeps a zero near plane.
            if (w == null || !_byWindow.TryGetValue(w, out PortalLink entry) || entry == null || entry.Partner == null) return near;
            // Crossing bodies are taken into account before the player, so they count even when
            // there is no local player.
            near = CrossingNear(entry, entry.Partner, camPos, view, near);
            Player p = Player.m_localPlayer;
            if (p == null) return near;
            PortalFrame exit = entry.Partner.Frame;
            // The player is measured at PlayerRefHeight above the feet, not at the transform's
            // origin.
            Vector3 body = p.transform.position + Vector3.up * PlayerRefHeight;
            bool copyShows = Plugin.ShowPlayer.Value;
            // With both the flag and the copy on, only the crossing bodies push the plane.
            if (WindowFlags.CrossNearPlane && copyShows) return near;
            // The copy stands where the player's body maps through the pair, so that mapped point
            // is tested against the exit.
            if (copyShows) near = NearAt(PortalMath.Pair(entry.Frame, exit).MultiplyPoint3x4(body), exit, camPos, view, near);
            // The real body is tested too, for when the player stands on the camera's side close
            // to the exit.
            return NearAt(body, exit, camPos, view, near);
        }

        /// <summary>The player's own renderers, whose motion vectors the game camera keeps.</summary>
        private IEnumerable<Renderer> PlayerRenderers()
        {
            // The same list is refilled on every call and returned as it is, so a caller must
            // finish with it before calling again.
            _playerRenderers.Clear();
            Player p = Player.m_localPlayer;
            GameObject visual = p != null ? p.GetVisual() : null;
            // Passing true also collects renderers on inactive children.
            if (visual != null) visual.GetComponentsInChildren(true, _playerRenderers);
            return _playerRenderers;
        }

        /// <summary>
        /// Tracks a point 1 m above the player's rigidbody from call to call, and treats the
        /// segment from the last point to the current one as the path to test against each live
        /// portal.
        /// </summary>
        private void UpdatePlayer()
        {
            var p = Player.m_localPlayer;
            if (p == null || !p.TryGetComponent(out Rigidbody body))
            {
                _playerTracked = null;
                return;
            }
            var now = body.position + Vector3.up;
            // When the player changes, jumps more than 5 m (25 is 5 squared), or is teleporting,
            // dead or attached, only the point is reset, so that long or forced moves never count
            // as a crossing.
            if (_playerTracked != p || (now - _playerLast).sqrMagnitude > 25f || p.IsTeleporting() || p.IsDead() || p.IsAttached())
            {
                _playerTracked = p;
                _playerLast = now;
                return;
            }
            foreach (var link in Live())
            {
                // Only the first portal whose opening the segment passes is handled; the loop
                // stops there whether or not the player may pass.
                if (link.Frame.Crosses(_playerLast, now, out _, out _))
                {
                    if (!CanPlayerPass(p, link))
                    {
                        break;
                    }
                    MovePlayer(p, body, link);
                    // The point is read again after the move, so the next segment starts on the
                    // exit side and does not cross back.
                    now = body.position + Vector3.up;
                    Api.Mechanics.Crossed(p, link.Portal, link.Partner.Portal);
                    break;
                }
            }
            _playerLast = now;
        }

        /// <summary>
        /// Refuses passage through a portal; the held counter only grows when the refusal comes
        /// from the portal not being ready to walk through, and SayWhyBlocked decides whether a
        /// message shows.
        /// </summary>
        private bool CanPlayerPass(Player p, PortalLink link)
        {
            if (PlayerMayPass(p, link))
            {
                return true;
            }
            if (!Readiness.CanWalk(link))
            {
                Readiness.LabPlayerHeld++;
            }
            SayWhyBlocked(p, link);
            return false;
        }

        /// <summary>
        /// Gives the message key for the first game rule that forbids passage, checked in this
        /// order, or null when none applies.
        /// </summary>
        private static string Blocked(Player p, PortalLink link)
        {
            var zone = ZoneSystem.instance;
            if (zone != null && zone.GetGlobalKey(GlobalKeys.NoPortals))
            {
                return "$msg_blocked";
            }
            // Boss-portal blocking needs the key and either a running boss event or an active-boss
            // count above zero.
            if (zone != null && zone.GetGlobalKey(GlobalKeys.NoBossPortals) &&
                ((RandEventSystem.instance != null && RandEventSystem.instance.GetBossEvent() != null) ||
                 (zone.GetGlobalKey(GlobalKeys.activeBosses, out var boss) && boss > 0f)))
            {
                return "$msg_blockedbyboss";
            }
            // The portal's own allow-all-items setting is passed to the item check; a missing
            // portal counts as not allowing them.
            if (Plugin.RespectItemRestrictions.Value && !p.IsTeleportable(link.Portal != null && link.Portal.m_allowAllItems))
            {
                return "$msg_noteleport";
            }
            return null;
        }

        /// <summary>
        /// Needs the portal ready to walk through, then lets the Api have the final say, handing it
        /// both portals (the exit as null when there is no partner) and whether Blocked found no
        /// reason.
        /// </summary>
        internal bool PlayerMayPass(Player p, PortalLink link) =>
            Readiness.CanWalk(link) &&
            Api.Mechanics.AskCross(p, link.Portal, link.Partner != null ? link.Partner.Portal : null, Blocked(p, link) == null);

        internal void SayWhyBlocked(Player p, PortalLink link)
        {
            // Stays silent when the portal itself isn't ready, when passage is in fact allowed, or
            // within 2 s of the last message.
            if (!Readiness.CanWalk(link) || PlayerMayPass(p, link) || Time.time - _blockedMessageAt < 2f)
            {
                return;
            }
            _blockedMessageAt = Time.time;
            // When no game rule applies, the refusal came from the Api, and the general
            // no-teleport message stands in.
            p.Message(MessageHud.MessageType.Center, Blocked(p, link) ?? "$msg_noteleport");
        }

        private void UpdateWalls()
        {
            // Every second the cached collision states are dropped, so each pair is applied again
            // on its next check and the cache doesn't keep old colliders.
            if (Time.time >= _ignoredClearAt)
            {
                _ignoredClearAt = Time.time + 1f;
                _ignored.Clear();
            }
            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null)
                {
                    ApplyWalls(c);
                }
            }
            ApplyItemWalls();
        }

        /// <summary>
        /// Sets, for each portal wall within 10 m of the character (100 is 10 squared), whether the
        /// character's colliders ignore it; true means the character can go through.
        /// </summary>
        private void ApplyWalls(Character c)
        {
            var position = c.transform.position;
            foreach (var link in PortalLink.All)
            {
                var wall = link.Wall;
                if (wall == null || (link.Frame.Center - position).sqrMagnitude > 100f)
                {
                    continue;
                }
                bool pass;
                if (c == Player.m_localPlayer)
                {
                    // && binds tighter than ||, so the player passes an active portal either
                    // during the exit grace of that same link or whenever PlayerMayPass allows.
                    pass = link.IsActive && (link == _exitGrace && Time.time < _exitGraceUntil || PlayerMayPass((Player)c, link));
                }
                else if (c.IsPlayer())
                {
                    // Other players only need the portal to be ready to walk through; their rule
                    // checks are not made here.
                    pass = link.IsActive && Readiness.CanWalk(link);
                }
                else
                {
                    // Creatures also need the portal ready for thrown bodies and FarLife's
                    // consent.
                    pass = link.IsActive && Readiness.CanThrow(link) && FarLife.MayCross(c);
                }
                foreach (var body in BodyOf(c))
                {
                    var key = (wall, body);
                    // IgnoreCollision is only called when the state is unknown or differs from the
                    // cached one.
                    if (!_ignored.TryGetValue(key, out var was) || was != pass)
                    {
                        Physics.IgnoreCollision(wall, body, pass);
                        _ignored[key] = pass;
                    }
                }
            }
        }

        /// <summary>
        /// With LinkScaling on, only walls that have some item nearby are queried; otherwise every
        /// wall runs its own overlap query.
        /// </summary>
        private void ApplyItemWalls()
        {
            if (FarFlags.LinkScaling)
            {
                ApplyItemWallsNear();
                return;
            }
            foreach (var link in PortalLink.All)
            {
                var wall = link.Wall;
                if (wall == null)
                {
                    continue;
                }
                ApplyItemWall(link, wall);
            }
        }

        private void ApplyItemWall(PortalLink link, Collider wall)
        {
            var frame = link.Frame;
            // The box reaches 1 m past the opening on each side and 3 m in front of and behind the
            // plane, in the frame's rotation.
            var box = new Vector3(frame.HalfSize.x + 1f, frame.HalfSize.y + 1f, 3f);
            // Hits go into the shared _itemHits buffer, so n is capped by its length.
            var n = Physics.OverlapBoxNonAlloc(frame.Center, box, _itemHits, frame.Rotation, _itemMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
            {
                var col = _itemHits[i];
                if (col == null || col.isTrigger)
                {
                    continue;
                }
                // The ItemDrop is looked for on the rigidbody when there is one, otherwise up the
                // collider's parents.
                var drop = col.attachedRigidbody != null
                    ? col.attachedRigidbody.GetComponent<ItemDrop>()
                    : col.GetComponentInParent<ItemDrop>();
                if (drop == null)
                {
                    continue;
                }
                var pass = link.IsActive && Readiness.CanThrow(link) && ItemMayPass(drop, link);
                // The cache key is per collider, so an item with several colliders has each one
                // set.
                var key = (wall, col);
                if (!_ignored.TryGetValue(key, out var was) || was != pass)
                {
                    Physics.IgnoreCollision(wall, col, pass);
                    _ignored[key] = pass;
                }
            }
        }

        // A wall far from every item cannot change.
        private void ApplyItemWallsNear()
        {
            // Builds a grid of WallCell-sized cells on x and z, puts each wall in every cell its
            // reach covers, then marks only the walls that some item drop is within reach of.
            var drops = s_itemDrops();
            if (drops == null || drops.Count == 0)
            {
                return;
            }
            _wallLinks.Clear();
            _wallColliders.Clear();
            _wallReach.Clear();
            _wallCells.Clear();
            // nodes counts entries in the shared node arrays, where each entry is one wall in one
            // cell.
            var nodes = 0;
            for (var l = 0; l < PortalLink.All.Count; l++)
            {
                var wall = PortalLink.All[l].Wall;
                if (wall == null)
                {
                    continue;
                }
                var frame = PortalLink.All[l].Frame;
                var halfX = frame.HalfSize.x + 1f;
                var halfY = frame.HalfSize.y + 1f;
                // Reach is the corner distance of ApplyItemWall's box plus 4 m; for HalfSize (1,
                // 1.5), halfX 2 and halfY 2.5 give sqrt(4 + 6.25 + 9) ≈ 4.39, so reach ≈ 8.39.
                var reach = Mathf.Sqrt(halfX * halfX + halfY * halfY + 9f) + 4f;
                var w = _wallLinks.Count;
                _wallLinks.Add(PortalLink.All[l]);
                _wallColliders.Add(wall);
                // The w component holds the squared reach for the sphere test below.
                _wallReach.Add(new Vector4(frame.Center.x, frame.Center.y, frame.Center.z, reach * reach));
                var minX = Mathf.FloorToInt((frame.Center.x - reach) / WallCell);
                var maxX = Mathf.FloorToInt((frame.Center.x + reach) / WallCell);
                var minZ = Mathf.FloorToInt((frame.Center.z - reach) / WallCell);
                var maxZ = Mathf.FloorToInt((frame.Center.z + reach) / WallCell);
                for (var cx = minX; cx <= maxX; cx++)
                {
                    for (var cz = minZ; cz <= maxZ; cz++)
                    {
                        // The node arrays are doubled in place when full and kept for later calls.
                        if (nodes == _wallNodeOf.Length)
                        {
                            Array.Resize(ref _wallNodeOf, nodes * 2);
                            Array.Resize(ref _wallNodeNext, nodes * 2);
                        }
                        var key = ViewCellKey(cx, cz);
                        _wallNodeOf[nodes] = w;
                        // Each new node is put at the head of its cell's chain and points to the
                        // old head, with -1 ending the chain.
                        _wallNodeNext[nodes] = _wallCells.TryGetValue(key, out var head) ? head : -1;
                        _wallCells[key] = nodes++;
                    }
                }
            }
            var total = _wallLinks.Count;
            if (total == 0)
            {
                return;
            }
            if (_wallNear.Length < total)
            {
                // The flag array grows to the next power of two and is reused afterwards.
                _wallNear = new bool[Mathf.NextPowerOfTwo(total)];
            }
            // Only the first total flags are cleared, since only those walls exist in this pass.
            Array.Clear(_wallNear, 0, total);
            for (var i = 0; i < drops.Count; i++)
            {
                var drop = drops[i];
                if (drop == null)
                {
                    continue;
                }
                var p = drop.transform.position;
                // Looking up only the item's own cell is enough, because each wall was registered
                // in every cell its reach square covers.
                if (!_wallCells.TryGetValue(ViewCellKey(Mathf.FloorToInt(p.x / WallCell), Mathf.FloorToInt(p.z / WallCell)), out var node))
                {
                    continue;
                }
                for (; node >= 0; node = _wallNodeNext[node])
                {
                    var w = _wallNodeOf[node];
                    var reach = _wallReach[w];
                    var dx = p.x - reach.x;
                    var dy = p.y - reach.y;
                    var dz = p.z - reach.z;
                    // The exact test is a 3D sphere of the wall's reach, which also counts height
                    // that the grid ignores.
                    if (dx * dx + dy * dy + dz * dz <= reach.w)
                    {
                        _wallNear[w] = true;
                    }
                }
            }
            for (var w = 0; w < total; w++)
            {
                if (_wallNear[w])
                {
                    // Counts how many wall queries this path ran.
                    LabItemWallQueries++;
                    ApplyItemWall(_wallLinks[w], _wallColliders[w]);
                }
            }
        }

        /// <summary>
        /// Refuses an item only when restrictions are respected, the item isn't teleportable, the
        /// portal doesn't allow all items, and the world has no TeleportAll key; an item without
        /// data always passes.
        /// </summary>
        private static bool ItemMayPass(ItemDrop drop, PortalLink link)
        {
            if (Plugin.RespectItemRestrictions.Value && drop.m_itemData != null && !drop.m_itemData.m_shared.m_teleportable &&
                (link.Portal == null || !link.Portal.m_allowAllItems) &&
                (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)))
            {
                return false;
            }
            return true;
        }

        private Collider[] BodyOf(Character c)
        {
            // The cached array is rebuilt when it is missing, empty, or its first collider has
            // been destroyed.
            if (!_bodies.TryGetValue(c, out var parts) || parts.Length == 0 || parts[0] == null)
            {
                // Only solid colliders are kept, since triggers don't collide with the wall.
                parts = c.GetComponents<Collider>().Where(x => !x.isTrigger).ToArray();
                // Past 2000 characters the whole cache is dropped, not pruned entry by entry.
                if (_bodies.Count > 2000)
                {
                    _bodies.Clear();
                }
                _bodies[c] = parts;
            }
            return parts;
        }

        private void MovePlayer(Player p, Rigidbody body, PortalLink from)
        {
            // m maps points from the entry frame to the exit frame; rot is its rotation part, used
            // for directions and velocities.
            var m = PortalMath.Pair(from.Frame, from.Partner.Frame);
            var rot = PortalMath.Rotation(m);
            var t = p.transform;
            var oldFeet = body.position;
            var pos = m.MultiplyPoint3x4(oldFeet);
            var rotation = rot * body.rotation;
            // Interpolation is suspended before the move so the body isn't drawn sliding between
            // the two portals.
            SuspendInterpolation(body);
            body.position = pos;
            body.rotation = rotation;
            t.SetPositionAndRotation(pos, rotation);
            body.linearVelocity = rot * body.linearVelocity;
            body.angularVelocity = rot * body.angularVelocity;
            // The player's private movement, look and dodge directions are turned by the same
            // rotation, so the player keeps going the same way relative to the portal.
            s_currentVel(p) = rot * s_currentVel(p);
            s_lookYaw(p) = rot * s_lookYaw(p);
            s_lookDir(p) = rot * s_lookDir(p);
            s_moveDir(p) = rot * s_moveDir(p);
            // The stored highest air altitude shifts by the feet's vertical change, keeping its
            // height above the player.
            s_maxAirAltitude(p) += pos.y - oldFeet.y;
            // Stored positions are mapped as points, not rotated, so they stay in the same place
            // relative to the player.
            s_lastPos(p) = m.MultiplyPoint3x4(s_lastPos(p));
            s_lazyPos(p) = m.MultiplyPoint3x4(s_lazyPos(p));
            s_lastGroundPoint(p) = m.MultiplyPoint3x4(s_lastGroundPoint(p));
            s_queuedDodgeDir(p) = rot * s_queuedDodgeDir(p);
            p.SetMouseLook(Vector2.zero);
            // Each enabled Cloth is switched off and on at the new place, so its simulation starts
            // there and doesn't carry over from the entry side.
            foreach (var cloth in p.GetComponentsInChildren<Cloth>())
            {
                if (cloth.enabled)
                {
                    cloth.enabled = false;
                    cloth.enabled = true;
                }
            }
            var camera = GameCamera.instance;
            if (camera != null)
            {
                // The game camera's tracked player position, velocity and offsets are mapped the
                // same way, so the view doesn't swing across from the old spot.
                s_camPlayerPos(camera) = m.MultiplyPoint3x4(s_camPlayerPos(camera));
                s_camPlayerVel(camera) = rot * s_camPlayerVel(camera);
                s_camBaseOffset(camera) = rot * s_camBaseOffset(camera);
                s_camBaseVel(camera) = rot * s_camBaseVel(camera);
            }
            // For 1.5 s ApplyWalls keeps the exit's wall open for the player even if PlayerMayPass
            // would refuse there.
            _exitGrace = from.Partner;
            _exitGraceUntil = Time.time + 1.5f;
            LabPlayerCrossings++;
            _playerCrossedFrame = Time.frameCount;
            if (p.TryGetComponent(out ZNetView view) && view.IsValid())
            {
                PortalServer.Crossed(view.GetZDO());
                CrossedNotify(view);
            }
            FarWorld.OnCrossed(from, true);
            FarLife.Moved();
            // Walls are set at once for the new place, and SyncTransforms pushes the moved
            // transforms into physics before any later query.
            ApplyWalls(p);
            Physics.SyncTransforms();
            _traceFrames = 8;
            Plugin.Debug($"f{Time.frameCount} Player through {from.name} -> {from.Partner.name}: {oldFeet} -> {pos}, speed {body.linearVelocity.magnitude:0.0}, interpolation {_interpolationMode}");
        }

        private void UpdateItems()
        {
            // Rebuilds the set of owned item bodies near live portals; the dictionaries are
            // swapped at the end, so items no longer near any portal drop out of tracking.
            _itemNow.Clear();
            foreach (var link in Live())
            {
                var frame = link.Frame;
                // The search box is the opening plus 0.5 m on each side and 3 m either side of the
                // plane.
                var halfSize = new Vector3(frame.HalfSize.x + 0.5f, frame.HalfSize.y + 0.5f, 3f);
                var n = Physics.OverlapBoxNonAlloc(frame.Center, halfSize, _hits, frame.Rotation, _itemMask, QueryTriggerInteraction.Ignore);
                for (var i = 0; i < n; i++)
                {
                    var body = _hits[i].attachedRigidbody;
                    // Each body is handled once per update, even when it sits near two portals.
                    if (body == null || _itemNow.ContainsKey(body) || !body.TryGetComponent(out ItemDrop drop))
                    {
                        continue;
                    }
                    var view = drop.GetComponent<ZNetView>();
                    // Only the network owner of an item moves it.
                    if (view == null || !view.IsValid() || !view.IsOwner())
                    {
                        continue;
                    }
                    var now = body.position;
                    // A first sighting, or a jump of 5 m or more, gives no segment to test, so the
                    // item is only recorded.
                    if (_itemLast.TryGetValue(body, out var last) && (now - last).sqrMagnitude < 25f)
                    {
                        now = TryMoveItem(body, drop, last, now);
                    }
                    _itemNow[body] = now;
                }
            }
            (_itemLast, _itemNow) = (_itemNow, _itemLast);
        }

        /// <summary>
        /// Tests the segment from last to now against each live portal and acts only on the first
        /// one crossed, returning the position the item should be tracked from.
        /// </summary>
        private Vector3 TryMoveItem(Rigidbody body, ItemDrop drop, Vector3 last, Vector3 now)
        {
            foreach (var link in Live())
            {
                if (link.Frame.Crosses(last, now, out _, out _))
                {
                    var v = body.linearVelocity;
                    // Items slower than 0.5 m/s (0.25 is 0.5 squared), or not allowed, stay on the
                    // entry side.
                    if (v.sqrMagnitude < 0.25f || !ItemMayPass(drop, link))
                    {
                        return now;
                    }
                    // An item that is allowed but whose portal isn't ready is held and counted.
                    if (!Readiness.CanThrow(link))
                    {
                        Readiness.LabItemsHeld++;
                        return now;
                    }
                    var m = PortalMath.Pair(link.Frame, link.Partner.Frame);
                    var rot = PortalMath.Rotation(m);
                    var pos = m.MultiplyPoint3x4(body.position);
                    var rotation = rot * body.rotation;
                    body.position = pos;
                    body.rotation = rotation;
                    body.transform.SetPositionAndRotation(pos, rotation);
                    body.linearVelocity = rot * body.linearVelocity;
                    body.angularVelocity = rot * body.angularVelocity;
                    // The network object gets the new position at once, and the crossing is passed
                    // on to Areas, PortalServer and CrossedNotify.
                    if (drop.TryGetComponent(out ZNetView view) && view.IsValid())
                    {
                        view.GetZDO().SetPosition(pos);
                        Areas.Track(view.GetZDO());
                        PortalServer.Crossed(view.GetZDO());
                        CrossedNotify(view);
                    }
                    var wall = link.Partner.Wall;
                    if (wall != null)
                    {
                        // The item's solid colliders ignore the exit's wall and the cache records
                        // it, so the item isn't stopped as it comes out.
                        foreach (var col in body.GetComponentsInChildren<Collider>())
                        {
                            if (col.isTrigger)
                            {
                                continue;
                            }
                            Physics.IgnoreCollision(wall, col, true);
                            _ignored[(wall, col)] = true;
                        }
                    }
                    FarWorld.OnCrossed(link, false);
                    Plugin.Debug($"Item {drop.name} through {link.name} -> {link.Partner.name}");
                    // The exit position is returned, so the next update starts its segment on the
                    // exit side.
                    return pos;
                }
            }
            return now;
        }

        /// <summary>
        /// Tests the projectile's step from its current position to next against each live portal,
        /// skipping portals that aren't ready rather than stopping there, and moves it through the
        /// first ready one crossed.
        /// </summary>
        internal bool TryMoveProjectile(Transform t, ref Vector3 vel, Vector3 next, out Matrix4x4 m)
        {
            m = Matrix4x4.identity;
            var last = t.position;
            foreach (var link in Live())
            {
                if (!link.Frame.Crosses(last, next, out var hit, out _))
                {
                    continue;
                }
                if (!Readiness.CanThrow(link))
                {
                    Readiness.LabProjectilesHeld++;
                    continue;
                }
                m = PortalMath.Pair(link.Frame, link.Partner.Frame);
                var rot = PortalMath.Rotation(m);
                // vel is passed by reference, so the rotated velocity reaches the caller.
                vel = rot * vel;
                var step = vel.magnitude * Time.fixedDeltaTime;
                // The projectile is put at the mapped crossing point and nudged along its new path
                // by half a step, at most 1 m; at 40 m/s and a 0.02 s step that is 0.4 m.
                t.SetPositionAndRotation(m.MultiplyPoint3x4(hit) + vel.normalized * Mathf.Min(step * 0.5f, 1f), rot * t.rotation);
                if (t.TryGetComponent(out ZNetView view) && view.IsValid())
                {
                    view.GetZDO().SetPosition(t.position);
                    Areas.Track(view.GetZDO());
                    PortalServer.Crossed(view.GetZDO());
                    CrossedNotify(view);
                }
                FarWorld.OnCrossed(link, false);
                Plugin.Debug($"Projectile {t.name} through {link.name} -> {link.Partner.name}");
                return true;
            }
            return false;
        }

        /// <summary>A projectile whose next step crosses a live portal goes on from the far side.</summary>
        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        private static class Shot
        {
            /// <summary>
            /// Runs before the game's projectile update, predicting the next position as the
            /// position plus one fixed step of velocity and writing the turned velocity back into
            /// the projectile's field.
            /// </summary>
            private static void Prefix(Projectile __instance, ref Vector3 ___m_vel)
            {
                var t = __instance.transform;
                if (Instance != null && Plugin.Projectiles.Value && Instance.Live().Count > 0)
                    Instance.TryMoveProjectile(t, ref ___m_vel, t.position + ___m_vel * Time.fixedDeltaTime, out _);
            }
        }

        /// <summary>
        /// Follows the camera arm in two legs, first from start to the eye, then from the eye to
        /// end, through up to three portals per leg; m gathers the pair transforms and a sphere
        /// cast is only made on the second leg.
        /// </summary>
        internal bool TraceCamera(Vector3 start, Vector3 eye, Vector3 end, float radius,
            int mask, out Vector3 camPos, out Quaternion turn, out Vector3 armStart)
        {
            LabArmStart = start;
            LabArmEye = eye;
            LabArmEnd = end;
            LabArmFrame = Time.frameCount;
            var m = Matrix4x4.identity;
            var last = start;
            PortalLink viaLink = null;
            var crossed = false;
            var crossedEye = false;
            armStart = eye;
            camPos = end;
            turn = Quaternion.identity;
            var result = eye;
            // Leg 0 catches a head that is already through a portal while the body isn't, so the
            // camera leg starts from the mapped eye.
            for (var leg = 0; leg < 2; leg++)
            {
                var raw = leg == 0 ? eye : end;
                for (var pass = 0; pass < 3; pass++)
                {
                    // The leg's raw end is carried through every portal passed so far before
                    // testing the next one.
                    result = m.MultiplyPoint3x4(raw);
                    PortalLink link = null;
                    // Only crossings with k below 2 count, and the smallest k wins.
                    var best = 2f;
                    var onRim = default(Vector3);
                    foreach (var candidate in Live())
                    {
                        // The portal just exited is skipped, so the path isn't found crossing
                        // straight back.
                        if (candidate == viaLink)
                        {
                            continue;
                        }
                        if (candidate.Frame.Crosses(last, result, out var p, out var k) && k < best)
                        {
                            link = candidate;
                            best = k;
                            onRim = p;
                        }
                    }
                    if (link == null)
                    {
                        break;
                    }
                    link.HideFrameFromCamera();
                    link.Partner.HideFrameFromCamera();
                    // On the second leg, the stretch up to the rim is sphere-cast; if it is
                    // blocked, the camera stops there, and the frames are put back when no portal
                    // has been passed yet.
                    if (crossedEye && Blocked(last, onRim, radius, mask, out camPos))
                    {
                        turn = PortalMath.Rotation(m);
                        CameraMatrix = m;
                        if (!crossed)
                        {
                            RestoreFrames();
                        }
                        return crossed;
                    }
                    crossed = true;
                    var pair = PortalMath.Pair(link.Frame, link.Partner.Frame);
                    m = pair * m;
                    // The path resumes from the rim point carried to the exit side, with that exit
                    // excluded next.
                    last = pair.MultiplyPoint3x4(onRim);
                    viaLink = link.Partner;
                    if (crossedEye)
                    {
                        armStart = last;
                    }
                }
                // The last stretch past the final portal is also cast; a hit puts the camera at
                // the stop point.
                if (crossedEye && crossed && Blocked(last, result, radius, mask, out camPos))
                {
                    turn = PortalMath.Rotation(m);
                    CameraMatrix = m;
                    return true;
                }
                if (leg == 0)
                {
                    // The mapped eye becomes the start of the second leg and of the arm.
                    armStart = result;
                    crossedEye = true;
                }
                last = result;
                // The exclusion is cleared, so the camera leg may cross the portal that the head
                // came through.
                viaLink = null;
            }
            camPos = result;
            turn = PortalMath.Rotation(m);
            CameraMatrix = m;
            // With no crossing the hidden frames are shown again; after a crossing they stay
            // hidden.
            if (!crossed)
            {
                RestoreFrames();
            }
            return crossed;
        }

        private void RestoreFrames()
        {
            foreach (var link in Live())
            {
                link.RestoreFrameAfterCamera();
            }
        }

        /// <summary>
        /// Tests a point in the frame's plane against the opening inset by 0.5 m and, if it is
        /// outside but close enough, gives q on the inset rim on the line toward the centre.
        /// </summary>
        private static bool PullInside(PortalLink link, Vector2 p, float radius, out Vector2 q)
        {
            var f = link.Frame;
            q = p;
            var halfX = f.HalfSize.x - 0.5f;
            var halfY = f.HalfSize.y - 0.5f;
            if (halfX <= 0f || halfY <= 0f)
            {
                return false;
            }
            float k;
            if (f.Shape != null)
            {
                // A shaped frame's rim at the point's angle is its shape radius scaled by
                // HalfSize.x, less the inset.
                var expanded = f.ShapeRadius(Mathf.Atan2(p.y, p.x)) * f.HalfSize.x - 0.5f;
                if (expanded <= 0f)
                {
                    return false;
                }
                k = p.magnitude / expanded;
            }
            else
            {
                // k is the point's size relative to the inset rim, with 1 on the rim: an ellipse
                // measure for round frames, the larger axis ratio for rectangles. For inset halves
                // (0.5, 1.5) and p = (0.8, 0), k is 1.6.
                k = f.Round
                    ? Mathf.Sqrt(p.x * p.x / (halfX * halfX) + p.y * p.y / (halfY * halfY))
                    : Mathf.Max(Mathf.Abs(p.x) / halfX, Mathf.Abs(p.y) / halfY);
            }
            if (k <= 1f)
            {
                return false;
            }
            // Dividing by k puts q on the inset rim; in the example q = (0.5, 0), moved 0.3.
            q = p / k;
            // Points further out than the frame margin plus the radius plus 0.5 m are left alone.
            return (p - q).magnitude < link.FrameMargin + radius + 0.5f;
        }

        /// <summary>
        /// Distance from a plane point to the uninset rim, positive inside. For a circle of half
        /// size 2 and p = (1, 0), k is 0.5 and the result is 1·(1/0.5 − 1) = 1.
        /// </summary>
        private static float DistanceToRim(PortalFrame f, Vector2 p)
        {
            if (f.Shape != null)
            {
                return f.ShapeRadius(Mathf.Atan2(p.y, p.x)) * f.HalfSize.x - p.magnitude;
            }
            if (!f.Round)
            {
                return Mathf.Min(f.HalfSize.x - Mathf.Abs(p.x), f.HalfSize.y - Mathf.Abs(p.y));
            }
            var k = Mathf.Sqrt(p.x * p.x / (f.HalfSize.x * f.HalfSize.x) + p.y * p.y / (f.HalfSize.y * f.HalfSize.y));
            // At the centre k is near zero, and the smaller half size is used instead of dividing
            // by it.
            return k > 1e-4f ? p.magnitude * (1f / k - 1f) : Mathf.Min(f.HalfSize.x, f.HalfSize.y);
        }

        /// <summary>
        /// Bends an arm that crosses a portal's plane outside the opening, or close to its rim,
        /// through a point on the inset rim; only the first such portal is used.
        /// </summary>
        internal Vector3 RedirectArm(Vector3 eye, Vector3 end, float radius)
        {
            foreach (var link in Live())
            {
                var f = link.Frame;
                var dEye = f.SignedDistance(eye);
                var dEnd = f.SignedDistance(end);
                // Relational operators bind before ==, so this skips arms whose ends are on the
                // same side, and equal distances, which would divide by zero below.
                if (dEye <= 0f == dEnd <= 0f || Mathf.Approximately(dEye, dEnd))
                {
                    continue;
                }
                // at is where the segment meets the plane, found by linear interpolation of the
                // signed distances.
                var at = Vector3.Lerp(eye, end, dEye / (dEye - dEnd));
                var local = Quaternion.Inverse(f.Rotation) * (at - f.Center);
                var q = new Vector2(local.x, local.y);
                if (!PullInside(link, q, radius, out var r))
                {
                    continue;
                }
                if (f.ContainsLocal(q))
                {
                    // Inside the opening the pull grows from zero at 0.5 m from the rim to full at
                    // the rim, and with how little the end reaches past the plane.
                    var apertured = Mathf.Clamp01(1f - DistanceToRim(f, q) / 0.5f);
                    var pull = Mathf.Max(1f - Mathf.SmoothStep(0f, 1f, Mathf.Abs(dEnd) / SteerDistance), Mathf.SmoothStep(0f, 1f, apertured));
                    if (pull <= 0f)
                    {
                        continue;
                    }
                    r = Vector2.Lerp(q, r, pull);
                }
                var onRim = f.Center + f.Rotation * new Vector3(r.x, r.y, 0f);
                var fullLength = end - eye;
                var beyond = fullLength.magnitude;
                var viaLength = Mathf.Max((onRim - eye).magnitude, 0.01f);
                // Scaling by (dEye − dEnd)/dEye gives a point as far past the plane as end; for
                // dEye 2 and dEnd −1 the factor is 1.5, unless the arm's full length is shorter.
                var capped = eye + (onRim - eye) * Mathf.Min((dEye - dEnd) / dEye, beyond / viaLength);
                var withRift = eye + (onRim - eye) * (beyond / viaLength);
                // As the end gets further past the plane, the bent arm moves from that point
                // toward keeping the arm's full length.
                return Vector3.Lerp(capped, withRift, Mathf.SmoothStep(0f, 1f, Mathf.Abs(dEnd) / SteerDistance));
            }
            return end;
        }

        internal Vector3 SteerCamera(Vector3 eye, Vector3 end, float radius)
        {
            // _steered is rebuilt on each call and read by CameraBeside afterwards.
            _steered.Clear();
            foreach (var link in Live())
            {
                var f = link.Frame;
                // Only arms that stay on one side are steered; crossing arms are bent by
                // RedirectArm instead.
                if (f.SignedDistance(eye) <= 0f != f.SignedDistance(end) <= 0f)
                {
                    continue;
                }
                var local = Quaternion.Inverse(f.Rotation) * (end - f.Center);
                // fade falls from 1 at the plane to 0 at SteerDistance from it.
                var fade = 1f - Mathf.Abs(local.z) / SteerDistance;
                if (fade <= 0f || !PullInside(link, new Vector2(local.x, local.y), radius, out var q))
                {
                    continue;
                }
                // The end is moved a smoothed fraction of the way to the inset rim, in the frame's
                // plane only.
                var offset = (q - new Vector2(local.x, local.y)) * Mathf.SmoothStep(0f, 1f, fade);
                end += f.Rotation * new Vector3(offset.x, offset.y, 0f);
                _steered.Add(link);
            }
            return end;
        }

        /// <summary>
        /// After SteerCamera moved the end, hides the steered portals' frames and sphere-casts from
        /// the eye; true tells the caller to use camPos.
        /// </summary>
        internal bool CameraBeside(Vector3 eye, Vector3 end, float radius, int mask, out Vector3 camPos)
        {
            camPos = end;
            if (_steered.Count == 0)
            {
                return false;
            }
            foreach (var link in _steered)
            {
                link.HideFrameFromCamera();
            }
            Blocked(eye, end, radius, mask, out camPos);
            return true;
        }

        /// <summary>While the game places its camera behind the player the portals' triggers are out of its way; after
        /// it: an arm that passes a portal puts the camera on the far side, turned with the pair, one that ends by a
        /// portal's rim is steered into the opening; then the portals' colliders are back.</summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class Arm
        {
            /// <summary>
            /// Layers the camera's sphere casts stop on.
            /// </summary>
            private static readonly int s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            private static void Prefix()
            {
                // Live portals are hidden from the camera before the game places it.
                if (Instance != null) foreach (var link in Instance.Live()) link.HideFromCamera();
            }

            private static void Postfix(GameCamera __instance)
            {
                var sys = Instance;
                var p = Player.m_localPlayer;
                if (sys == null) return;
                if (p != null && Plugin.CameraThrough.Value && !GameCamera.InFreeFly() && sys.Live().Count > 0)
                {
                    var t = __instance.transform;
                    // The sphere-cast radius is the main camera's near clip distance, or 0.3
                    // without one.
                    var radius = sys._main != null ? sys._main.nearClipPlane : 0.3f;
                    var eye = p.m_eye.position;
                    // The arm is bent first and steered after, and the result is traced through
                    // the portals.
                    var end = sys.SteerCamera(eye, sys.RedirectArm(eye, t.position, radius), radius);
                    if (sys.TraceCamera(p.transform.position + Vector3.up, eye, end, radius, s_mask, out var camPos, out var turn, out _))
                    {
                        sys.CameraThroughFrame = Time.frameCount;
                        // Through a portal, the camera also turns by the accumulated pair
                        // rotation.
                        t.SetPositionAndRotation(camPos, turn * t.rotation);
                    }
                    else t.position = sys.CameraBeside(eye, end, radius, s_mask, out camPos) ? camPos : end;
                }
                // Every link is restored, not only live ones, whatever path was taken above.
                foreach (var link in PortalLink.All) link.RestoreAfterCamera();
            }
        }

        private static bool Blocked(Vector3 from, Vector3 to, float radius, int mask, out Vector3 stop)
        {
            var segment = to - from;
            var length = segment.magnitude;
            stop = to;
            // Segments under 1 cm count as clear.
            if (length < 0.01f || !Physics.SphereCast(from, radius, segment / length, out var hit, length, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The stop is pulled back StraddleSlack from the hit, but never behind the start.
            stop = from + segment / length * Mathf.Max(hit.distance - StraddleSlack, 0f);
            return true;
        }

        internal void Clear()
        {
            // Drops per-world state: environment, areas, windows, tracked items and player, and
            // the camera.
            FarEnvironment.Restore();
            AreaRenderState.Clear();
            _active.Clear();
            _windows.Clear();
            _reflections.Clear();
            _farParticles.Clear();
            _audio.Clear();
            FarMist.Clear();
            _itemLast.Clear();
            _itemNow.Clear();
            _playerTracked = null;
            _main = null;
            _loggedCamera = false;
            _viewWatch.Clear();
            FarWorld.ClearAreas();
            FarWorld.Clear();
            Areas.Clear();
            _sky.Clear();
        }

        internal IWindowManager Manager => _manager;
        internal WindowPipelineSettings PipelineSettings => _pipeline;

    }
}
