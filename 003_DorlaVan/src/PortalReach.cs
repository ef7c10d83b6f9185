using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace DorlaVan
{
    // Everything that asks the world a question with a straight line:
    //
    //  - hovering looks through the glass
    //  - containers and crafting stations over there count as near
    //  - pieces can be placed on the far side, turned with the boards
    //  - moving an item across is allowed only if the portal would carry it
    [HarmonyPatch]
    internal static class PortalReach
    {
        // Diagnostics for the lab command.
        internal static int LabHovers, LabPlacements;

        // --- the test every fact depends on ---
        internal static bool Through(Vector3 from, Vector3 dir, float max, int mask,
            out PortalLink link, out Vector3 farFrom, out Vector3 farDir, out float before)
        {
            // Every early return leaves link null and the far ray at zero, so callers should read
            // the out values only when this returns true.
            link = null; farDir = farFrom = default; before = 0f;
            var sys = PortalSystem.Instance;
            // With the Reach switch off no line goes through, and every caller falls back to the
            // game's own answer.
            if (sys == null || !Plugin.Reach.Value) return false;

            // The crossing test works on a segment of length max, and f is the fraction along it.
            // When several boards are crossed, the nearest one along the line wins.
            Vector3 to = from + dir * max;
            float first = float.MaxValue;
            Vector3 hit = default;
            foreach (var l in sys.Active)
                if (l.Frame.Crosses(from, to, out var h, out float f) && f < first)
                { first = f; hit = h; link = l; }
            if (link == null) return false;

            // This turns the fraction back into metres: a board crossed at f = 0.3 on a 50 m ray
            // lies 15 m ahead. Only that stretch is checked for something in the way.
            before = first * max;

            // A thing in front of the board comes first: a wall between you and the
            // portal still stops the line. The portal's own parts do not count.
            if (Physics.Raycast(from, dir, out var near, before, mask, QueryTriggerInteraction.Ignore)
                && !IsOwnPortal(near.collider, link))
            { link = null; return false; }

            // The pair maps the near board's frame onto the partner's, so the hit point and the
            // direction come out on the far side in the same relation to the far board.
            Matrix4x4 pair = PortalMath.Pair(link.Frame, link.Partner.Frame);
            farDir = PortalMath.Rotation(pair) * dir;
            farFrom = pair.MultiplyPoint3x4(hit) + farDir * 0.02f;   // over the lip, not into it
            return true;
        }

        private static bool IsOwnPortal(Collider c, PortalLink link)
        {
            // A collider counts as the portal's own when it is the wall itself or anything under
            // the link's transform. A null collider never does.
            return c != null && (c == link.Wall || c.transform.IsChildOf(link.transform));
        }

        // --- hovering and reading ---
        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code,
            MethodInfo from, MethodInfo to, string @where)
        {
            // Every call to from becomes a static call to to, so to must take the same arguments
            // in the same order and return the same type. The code is yielded lazily, so the
            // warning fires only after Harmony has read the whole method.
            int swapped = 0;
            foreach (CodeInstruction ci in code)
            {
                if (ci.Calls(from)) { ci.opcode = OpCodes.Call; ci.operand = to; swapped++; }
                yield return ci;
            }
            // A title that stopped matching the game should not silence the whole mod.
            if (swapped == 0) Plugin.Log.LogWarning(where + ": " + from.Name + " not found; reaching through portals is off there.");
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<Player, int> s_interactMask = HarmonyLib.AccessTools.FieldRefAccess<Player, int>("m_interactMask");
        private static readonly MethodInfo s_raycastNonAlloc = AccessTools.Method(typeof(Physics), nameof(Physics.RaycastNonAlloc),
            new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit[]), typeof(float), typeof(int) });
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, int> s_placeRayMask = HarmonyLib.AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, int> s_placeWaterRayMask = HarmonyLib.AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, GameObject> s_placementGhost = HarmonyLib.AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly MethodInfo s_distance = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance));

        private static readonly RaycastHit[] s_hits = new RaycastHit[64];

        internal static string LabLast = "";
        private static readonly IComparer<RaycastHit> s_byDistance = Comparer<RaycastHit>.Create((x, y) => x.distance.CompareTo(y.distance));

        /// <summary>
        /// This is the three-float overload, and the placement hook matches calls to this one only.
        /// </summary>
        private static readonly MethodInfo s_euler = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Euler),
            new[] { typeof(float), typeof(float), typeof(float) });
        /// <summary>
        /// Every RaycastNonAlloc of that signature in the hover search goes through PortalPhysics
        /// instead.
        /// </summary>
        [HarmonyTranspiler, HarmonyPatch(typeof(Player), "FindHoverObject")]
        private static IEnumerable<CodeInstruction> FindHoverObject(IEnumerable<CodeInstruction> code)
        { return Swap(code, s_raycastNonAlloc, AccessTools.Method(typeof(PortalPhysics), nameof(PortalPhysics.RaycastNonAlloc)), "Player.FindHoverObject"); }

        // --- reaching into containers, InventoryGui ---
        [HarmonyTranspiler, HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static IEnumerable<CodeInstruction> UpdateContainer(IEnumerable<CodeInstruction> code)
        {
            // Every Vector3.Distance in UpdateContainer becomes PortalPhysics.Distance, so an open
            // chest on the far side stays open while the way through the portal is short enough.
            return Swap(code, s_distance,
                AccessTools.Method(typeof(PortalPhysics), nameof(PortalPhysics.Distance)), "InventoryGui.UpdateContainer");
        }

        // --- crafting stations ---
        // "How far away is how far away" is answered by PortalPhysics.Distance, so the
        // stations agree with the containers on what counts as through a portal.
        [HarmonyPostfix, HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.InUseDistance))]
        private static void InUseDistance(CraftingStation __instance, Humanoid human, ref bool __result)
        {
            // This only widens the game's answer. A station already in use range stays so, and the
            // portal distance is asked only when the game said no.
            if (__result || human == null || !Plugin.Reach.Value) return;
            __result = PortalPhysics.Distance(human.transform.position, __instance.transform.position)
                < __instance.m_useDistance;
        }

        // --- building across the board ---
        // The turn applies only in the frame the placement ray went through a portal.
        private static Quaternion s_placeTurn = Quaternion.identity;
        /// <summary>
        /// -1 never equals Time.frameCount, so no turn is applied until a placement ray has gone
        /// through.
        /// </summary>
        private static int s_placeTurnFrame = -1;

        [HarmonyTranspiler, HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static IEnumerable<CodeInstruction> UpdatePlacementGhost(IEnumerable<CodeInstruction> code)
        {
            // Only the first Euler is followed. PlaceRotation takes and returns a Quaternion, so
            // inserting it right after that call leaves the stack as the game expects.
            bool done = false;
            foreach (CodeInstruction ci in code)
            {
                yield return ci;
                // The ghost's rotation is the game's own answer from the first
                // Quaternion.Euler; what is handed back is that answer turned through
                // the pair.
                if (!done && ci.Calls(s_euler))
                {
                    done = true;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(PortalReach), nameof(PlaceRotation)));
                }
            }
            // Say it when the rotation hook did not take.
            if (!done) Plugin.Log.LogWarning("Player.UpdatePlacementGhost: rotation not found; pieces placed through portals keep this side's rotation.");
        }

        private static Quaternion PlaceRotation(Quaternion r)
        {
            // The pair's yaw is multiplied on the left, so it turns the game's rotation in world
            // space rather than about the piece's own axes.
            return s_placeTurnFrame == Time.frameCount ? s_placeTurn * r : r;
        }

        // --- what places across at all, and does what is held come with it ---
        internal static bool Across(Vector3 you, Vector3 thing, out PortalLink via)
        {
            via = null;
            var sys = PortalSystem.Instance;
            // Under 20 m nothing is across, even with a portal at hand. Otherwise the chosen link
            // is the portal nearest to you within 12 m whose partner lies within 15 m of the
            // thing. For example, a chest 300 m away is across when a board is 5 m from you and
            // its partner is 10 m from the chest.
            if (sys == null || Vector3.Distance(you, thing) < 20f) return false;

            float least = 12f;
            foreach (var l in sys.Active)
            {
                float near = Vector3.Distance(you, l.Frame.Center);
                if (near < least && Vector3.Distance(l.Partner.Frame.Center, thing) < 15f)
                { least = near; via = l; }
            }
            return via != null;
        }

        // The card as the game decides it: teleportable, or a portal that will carry
        // anything, or the world key that lets everything through.
        internal static bool Forbidden(ItemDrop.ItemData item, PortalLink via)
        {
            // A null item, or the restriction switch off, always allows the move.
            if (item == null || !Plugin.RespectItemRestrictions.Value) return false;
            if (item.m_shared.m_teleportable) return false;
            // Either end of the pair allowing all items is enough.
            if (via.Portal != null && via.Portal.m_allowAllItems) return false;
            if (via.Partner?.Portal != null && via.Partner.Portal.m_allowAllItems) return false;
            // Without a ZoneSystem the world key cannot be read, so an item that is not
            // teleportable stays forbidden.
            return ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
        }

        /// <summary>
        /// Starting at -10 lets the first refusal show at once.
        /// </summary>
        private static float s_saidAt = -10f;
        private static void SayNo(Player p)
        {
            if (Time.time - s_saidAt < 1f) return;               // one move can be many stacks
            s_saidAt = Time.time;
            p.Message(MessageHud.MessageType.Center, "$msg_noteleport");
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<InventoryGui, Container> s_currentContainer = HarmonyLib.AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static bool AcrossChest(Inventory a, Inventory b, out PortalLink via)
        {
            via = null;
            var p = Player.m_localPlayer;
            var ui = InventoryGui.instance;
            Container over = ui != null ? s_currentContainer(ui) : null;
            if (p == null || over == null) return false;

            Inventory mine = p.GetInventory(), theirs = over.GetInventory();
            // Only a move between the local player's own inventory and the container open in the
            // GUI counts, in either direction. Any other pair of inventories is left to the game.
            if ((a != mine || b != theirs) && (a != theirs || b != mine)) return false;
            return Across(p.transform.position, over.transform.position, out via);
        }

        // The one place moving between inventories is decided. Put and Take and the
        // stack buttons all ask this, and the refusal reads as what it is - one action
        // across the board.
        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        private static bool MoveItemTo(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
        {
            // via is set whenever AcrossChest returns true, so Forbidden never gets a null link
            // here.
            if (!AcrossChest(__instance, fromInventory, out var via) || !Forbidden(item, via)) return true;
            SayNo(Player.m_localPlayer);
            // Returning false skips the game's move, and __result tells the caller nothing went.
            __result = false;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        private static bool MoveItemToSimple(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (!AcrossChest(__instance, fromInventory, out var via) || !Forbidden(item, via)) return true;
            SayNo(Player.m_localPlayer);
            return false;
        }

        // Take all: everything the portal would carry moves, the rest stays.
        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        private static bool MoveAll(Inventory __instance, Inventory fromInventory)
        {
            if (!AcrossChest(__instance, fromInventory, out var via)) return true;
            bool any = false;
            // This walks a copy of the list, since each move takes the item out of fromInventory.
            // Each move passes through MoveItemToSimple again, which lets it through because the
            // item is not forbidden.
            foreach (var item in fromInventory.GetAllItems().ToArray())
            {
                if (Forbidden(item, via)) { any = true; continue; }
                __instance.MoveItemToThis(fromInventory, item);
            }
            if (any) SayNo(Player.m_localPlayer);
            // The game's own MoveAll never runs for an across move, even when every item was
            // allowed.
            return false;
        }

        // Picking an item up across a portal follows the same card
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        private static bool Pickup(Humanoid __instance, GameObject go, ref bool __result)
        {
            // Only the local player's pickups of ItemDrop objects are judged; everything else goes
            // on to the game.
            if (__instance != Player.m_localPlayer || go == null
                || !go.TryGetComponent<ItemDrop>(out var drop)
                || !Across(__instance.transform.position, go.transform.position, out var via)
                || !Forbidden(drop.m_itemData, via)) return true;
            SayNo(Player.m_localPlayer);
            __result = false;
            return false;
        }

        // --- the resources are another thing the portal decides ---
        // A piece needing any resource the portal would not carry is not built across it.
        internal static bool BuildForbidden(Player p, PortalLink via)
        {
            GameObject ghost = s_placementGhost(p);
            var ghostPiece = ghost != null ? ghost.GetComponent<Piece>() : null;
            // No ghost, or no Piece on it, means there is nothing to check.
            if (ghostPiece == null) return false;

            // A requirement without an item is skipped. One forbidden resource is enough to refuse
            // the whole piece.
            foreach (var req in ghostPiece.m_resources)
                if (req.m_resItem != null && Forbidden(req.m_resItem.m_itemData, via)) return true;
            return false;
        }

        // The ray test has to answer "did you hit something or not" over there as well:
        // a static collider within reach, counting the way to the glass, and not the
        // far portal itself.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "PieceRayTest")]
        private static void PieceRayTest(Player __instance, ref bool __result,
            ref Vector3 point, ref Vector3 normal, ref Piece piece,
            ref Heightmap heightmap, ref Collider waterSurface, bool water)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null || __instance != Player.m_localPlayer) return;

            int mask = water ? s_placeWaterRayMask(__instance) : s_placeRayMask(__instance);
            Vector3 origin = cam.transform.position, dir = cam.transform.forward;
            // The ray tested is the camera's forward ray, 50 m long, not one from the player's
            // eye. The eye is used only for the distance below.
            if (!Through(origin, dir, 50f, mask, out var glass, out Vector3 farFrom, out Vector3 farDir, out float before))
                return;

            if (BuildForbidden(__instance, glass)) { __result = false; point = normal = default; piece = null; heightmap = null; waterSurface = null; return; }   // a piece that cannot come through is not placed at all

            // The reach counts the way to the glass and the way on from it.
            float allowed = __instance.m_maxPlaceDistance;
            // Reach is the game's placement distance plus the ghost piece's own extra. For
            // example, 8 m plus 0, with the glass 3 m from the eye, leaves 5 m beyond the board.
            GameObject ghost = s_placementGhost(__instance);
            if (ghost != null && ghost.TryGetComponent<Piece>(out var g)) allowed += g.m_extraPlacementDistance;
            float used = Vector3.Distance(__instance.m_eye.position, origin + dir * before);
            // Everything is cleared before the far ray, so a miss over there reports no hit rather
            // than whatever the game found on this side.
            __result = false; point = normal = default; piece = null; heightmap = null; waterSurface = null;
            // The far ray gets what is left of the 50 m. Only colliders without a rigidbody count,
            // and the far portal's own parts do not.
            if (Physics.Raycast(farFrom, farDir, out var there, 50f - before, mask)
                && there.collider != null && there.collider.attachedRigidbody == null
                && used + there.distance < allowed && !IsOwnPortal(there.collider, glass.Partner))
            {
                // What was hit over there is where the piece goes.
                point = there.point;
                normal = there.normal;
                piece = there.collider.GetComponentInParent<Piece>();
                heightmap = there.collider.GetComponent<Heightmap>();
                // The water surface is handed back only when the hit collider is on the Water
                // layer.
                waterSurface = there.collider.gameObject.layer == LayerMask.NameToLayer("Water")
                    ? there.collider : null;
                __result = true;

                // Turn the ghost with the boards (see s_placeTurn).
                Quaternion rot = PortalMath.Rotation(PortalMath.Pair(glass.Frame, glass.Partner.Frame));
                // Only the yaw of the pair's turn is kept, so a portal that is pitched or rolled
                // never tilts the ghost.
                s_placeTurn = Quaternion.Euler(0, rot.eulerAngles.y, 0);
                // Stamping the frame ties the turn to this frame's ray. A later frame whose ray
                // does not go through gets the game's rotation back.
                s_placeTurnFrame = Time.frameCount;
                LabPlacements++;
            }
        }
    }
}
