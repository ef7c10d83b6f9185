/*
 * Decides which portal-linked remote areas may keep simulating and holds the rest still, once per
 * frame from Update and again inside the game's fixed and late update passes. Update notes portal
 * crossings, scores one live area, and builds a byte table over zones that marks each zone as
 * running or frozen. The Harmony prefixes then hand the game copies of its updater lists with
 * frozen objects left out, and skip piece, creature and item timers there. Objects with physics or
 * animation are first queued, then made kinematic and have their animator switched off within a
 * time budget, and are thawed the same way. A bumped epoch tells every cached list when to
 * rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using DorlaVan.Engine;
using UnityEngine;

namespace DorlaVan
{
    [HarmonyPatch]
    internal static class FarFreeze
    {
        // time one in front reads as settled
        private const float CrossedSeconds = 10f;
        // and for a while after: the wish outlasts the walk a little, a trip back does not wait for a new read
        private const float HoldSeconds = 10f;
        // close by it is settled though nothing crossed yet, you were walking the way it sits
        private const float HotDistance = 30f;
        // aim read across: within this straight line, walking at it, it is the way in soon
        private const float ApproachDistance = 60f;
        // and not so far off that you would still get there at the speed you are walking
        private const float ApproachSeconds = 3f;
        // a challenger has to lead the live area by this much before you get turned, so arguments end
        private const float SwitchMargin = 0.1f;
        // how far an aim read reaches
        private const float AimReach = 120f;
        // live area re-read when any teleport arrival appears
        private const float ArrivalRadius = 4f;

        /// <summary>
        /// how long a rebuilt update list is trusted before a full rebuild, and how often held
        /// objects are swept for thawing
        /// </summary>
        private const float RecheckSeconds = 1f;

        /// <summary>
        /// the turn budget used when the sleep budget flag is off
        /// </summary>
        private const double TurnMs = 1.0;
        /// <summary>
        /// table values: 0 is untouched, Runs keeps a zone running, Frozen makes it stand still
        /// </summary>
        private const byte Runs = 1;
        private const byte Frozen = 2;
        /// <summary>
        /// zone coordinates from -256 to 255 on each axis map into this flat table, see Index
        /// </summary>
        private const int SectorCount = 512 * 512;

        /// <summary>
        /// counters read elsewhere; they only grow or are overwritten here, and Clear zeroes just
        /// the three gauges
        /// </summary>
        internal static int LabLiveSwitches;
        internal static int LabFrozenSectors;
        internal static int LabHeld;
        internal static int LabSlowSectors;
        internal static long LabHolds;
        internal static long LabThaws;
        internal static long LabRebuilds;
        internal static long LabAppends;
        internal static long LabAiSkipped;
        internal static long LabTimersSkipped;
        internal static double LabTurnMsMax;
        internal static long LabVerifyChecks;
        internal static long LabVerifyMismatches;

        /// <summary>
        /// every table index set nonzero since the last Unmark, so resetting costs only what was
        /// marked
        /// </summary>
        private static readonly List<int> s_marked = new List<int>();
        private static bool s_inWorld;

        /// <summary>
        /// one Pass per game updater list that can be filtered, matched to the game's list by
        /// reference in Filter
        /// </summary>
        private static FarFreeze.Pass[] s_passes;
        private static AccessTools.FieldRef<List<IMonoUpdater>, int> s_listVersion;
        private static AccessTools.FieldRef<BaseAI, ZNetView> s_aiView;
        private static AccessTools.FieldRef<Character, Rigidbody> s_charBody;
        private static AccessTools.FieldRef<Character, Behaviour> s_charAnim;
        private static Type s_animatorType;
        /// <summary>
        /// s_ready and s_broken are set at most once each by Ready, and once broken the hooks stay
        /// off
        /// </summary>
        private static bool s_ready;
        private static bool s_broken;

        /// <summary>
        /// s_table is the zone table, s_frozenSectors counts its Frozen entries, and the s_table*
        /// fields record the inputs it was last built from so Table can skip unchanged frames
        /// </summary>
        private static byte[] s_table;
        private static int s_frozenSectors;
        private static bool s_tableBuilt;
        private static int s_tableVersion;
        private static ZDOID s_tableLive;
        private static Vector2s s_tableZone;
        private static int s_tableNear;
        /// <summary>
        /// bumped whenever what stands may have changed; a Pass whose Epoch differs rebuilds its
        /// kept list
        /// </summary>
        private static int s_epoch;

        /// <summary>
        /// one cached delegate, so HookSlow assigns the same instance each time instead of
        /// allocating
        /// </summary>
        private static readonly Func<BaseAI, bool> s_slowFar = SlowFar;

        /// <summary>
        /// the remote area picked to keep running, why it was picked, and the time it lapses unless
        /// refreshed
        /// </summary>
        private static global::ZDOID s_live = ZDOID.None;
        private static string s_liveWhy = "";
        private static bool s_active;
        private static bool s_freeze;
        private static bool s_slowHooked;
        private static float s_liveUntil;
        /// <summary>
        /// ZDO id of a portal to the time it was last crossed or had a creature arrive through it
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_crossedAt = new Dictionary<ZDOID, float>();
        private static readonly List<ZDOID> s_crossedDrop = new List<ZDOID>();

        /// <summary>
        /// objects whose body or animator has been stopped, keyed by the view; the queues below are
        /// each paired with a set so a view is queued at most once
        /// </summary>
        private static readonly Dictionary<ZNetView, Held> s_held = new Dictionary<ZNetView, Held>(ByReference.Instance);
        private static readonly Stack<Held> s_pool = new Stack<Held>();
        private static readonly List<ZNetView> s_toHold = new List<ZNetView>();
        private static readonly HashSet<ZNetView> s_holdQueued = new HashSet<ZNetView>(ByReference.Instance);
        private static readonly List<ZNetView> s_toThaw = new List<ZNetView>();
        private static readonly HashSet<ZNetView> s_thawQueued = new HashSet<ZNetView>(ByReference.Instance);
        /// <summary>
        /// starts at -1 so the first Sweep is never skipped for matching the epoch
        /// </summary>
        private static int s_sweptEpoch = -1;
        private static readonly Stopwatch s_clock = new Stopwatch();

        // the creatures-through counter read last pass
        private static int s_through;
        /// <summary>
        /// the s_stat* fields collect what the ten-second log line reports and are reset after each
        /// line
        /// </summary>
        private static float s_sweepAt;
        private static float s_statNext;
        private static int s_statHolds;
        private static int s_statThaws;
        private static long s_statAi;
        private static long s_statTimers;
        private static double s_statTurnWorst;

        internal static void Update(RemoteAreas areas)
        {
            // out of a world or with a game singleton missing, everything held and marked is
            // dropped once
            if (areas == null || ZNet.instance == null || ZNetScene.instance == null
                || ZoneSystem.instance == null || ZDOMan.instance == null)
            {
                if (s_inWorld) Clear();
                return;
            }
            s_inWorld = true;

            // these two run even while the freeze is off or broken
            FarCores.Update(areas);
            FarViewer.Update(areas);

            if (!Ready())
            {
                // once set up has failed, held objects are given back and the table dropped;
                // Abandon leaves nothing held or built, so this runs only once
                if (s_broken && (s_held.Count > 0 || s_tableBuilt)) Abandon();
                return;
            }

            float now = Time.time;
            bool wantFreeze = FarFlags.FreezeLists && Plugin.Enabled.Value;
            bool wantStagger = FarFlags.AiStaggerFar && Plugin.Enabled.Value;

            // the table serves both the list freeze and the AI slowdown, so it is kept while
            // either is wanted
            if (wantFreeze || wantStagger)
            {
                NoteArrivals(areas, now);
                ChooseLive(areas, now);
                Table(areas);
            }
            else if (s_tableBuilt)
            {
                ClearTable();
            }

            // turning the freeze on or off changes what every list must leave out, so all passes
            // rebuild
            if (wantFreeze != s_freeze)
            {
                s_freeze = wantFreeze;
                s_epoch++;
            }
            // the slow AI hook is installed only while there is at least one frozen zone
            HookSlow(wantStagger && s_frozenSectors > 0);

            // thaws are queued before the turn so they are worked through in the same frame
            Sweep(now);
            Turn(areas);

            // stays on while anything is held even with the freeze off, so held objects remain out
            // of the lists until they are thawed
            s_active = (s_freeze && s_frozenSectors > 0) || s_held.Count > 0;

            LabFrozenSectors = s_freeze ? s_frozenSectors : 0;
            LabSlowSectors = wantStagger ? s_frozenSectors : 0;
            LabHeld = s_held.Count;

            Stats();
        }

        private static bool Ready()
        {
            // the reflection lookups are done once; after a failure this keeps returning false
            // without trying again
            if (s_ready || s_broken) return s_ready;
            try
            {
                // each updater list stores its objects under their own type, so each gets its own
                // accessor to reach the object's ZNetView
                var zstNview = AccessTools.FieldRefAccess<ZSyncTransform, ZNetView>("m_nview");
                var zsaNview = AccessTools.FieldRefAccess<ZSyncAnimation, ZNetView>("m_nview");
                var floNview = AccessTools.FieldRefAccess<Floating, ZNetView>("m_nview");
                var chNview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
                var aeNview = AccessTools.FieldRefAccess<CharacterAnimEvent, ZNetView>("m_nview");
                var fsNview = AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
                var bdNview = AccessTools.FieldRefAccess<RandomFlyingBird, ZNetView>("m_nview");
                s_aiView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
                s_charBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
                s_charAnim = AccessTools.FieldRefAccess<Character, Behaviour>("m_animator");
                // the animator's type is read from the field so objects without a Character can be
                // searched for a component of the same type
                s_animatorType = AccessTools.Field(typeof(Character), "m_animator").FieldType;

                // the last argument marks passes whose objects have a body or animator to stop
                // before they may be left out of the list
                s_passes = new[]
                {
                    new Pass("ZSyncTransform", ZSyncTransform.Instances, u => u is ZSyncTransform o ? zstNview(o) : null, false),
                    new Pass("ZSyncAnimation", ZSyncAnimation.Instances, u => u is ZSyncAnimation o ? zsaNview(o) : null, false),
                    new Pass("Floating", Floating.Instances, u => u is Floating o ? floNview(o) : null, true),
                    new Pass("Character", Character.Instances, u => u is Character o ? chNview(o) : null, true),
                    new Pass("CharacterAnimEvent", CharacterAnimEvent.Instances, u => u is CharacterAnimEvent o ? aeNview(o) : null, false),
                    new Pass("Fish", Fish.Instances, u => u is Fish o ? fsNview(o) : null, true),
                    new Pass("RandomFlyingBird", RandomFlyingBird.Instances, u => u is RandomFlyingBird o ? bdNview(o) : null, true),
                };

                // the list's own change stamp tells an untouched or only appended list from a rebuilt one
                try { s_listVersion = AccessTools.FieldRefAccess<List<IMonoUpdater>, int>("_version"); }
                catch (Exception e)
                {
                    // with no stamp, Refresh never counts a list as ready and rebuilds it on every
                    // call
                    s_listVersion = null;
                    Plugin.Log.LogWarning("Far.FreezeLists: List<T>._version not found, update lists are looked through on every pass: " + e.Message);
                }

                // the counter is read now so NoteArrivals does not treat arrivals before set up as
                // new
                Api.Mechanics.PlayerCrossed += PlayerCrossed;
                s_through = PortalSystem.LabCreaturesThrough;
                s_ready = true;
            }
            catch (Exception e)
            {
                s_broken = true;
                // any lookup that fails leaves the freeze off for the session, and Update then
                // abandons what is held
                Plugin.Log.LogError("Far.FreezeLists: not set up (game update?), far areas run as before: " + e);
            }
            return s_ready;
        }

        private static void PlayerCrossed(Player player, TeleportWorld from, TeleportWorld to)
        {
            // only the local player's crossings count; both ends are noted because either may be
            // the portal an area is keyed by
            if (player == null || player != Player.m_localPlayer) return;
            float now = Time.time;
            NoteCrossed(from, now);
            NoteCrossed(to, now);
        }

        private static void NoteCrossed(TeleportWorld portal, float now)
        {
            // keyed by the portal's ZDO id, the same key ChooseLive reads through a link's partner
            // ZDO
            if (portal != null && portal.TryGetComponent<ZNetView>(out var nview) && nview.GetZDO() != null)
                s_crossedAt[nview.GetZDO().m_uid] = now;
        }

        // when the creatures-through counter moved, a creature standing at a portal's far end marks that portal as crossed
        private static void NoteArrivals(RemoteAreas areas, float now)
        {
            // the scan runs only when the counter moved since the last read, not every frame
            int count = PortalSystem.LabCreaturesThrough;
            if (count == s_through) return;
            s_through = count;

            List<Character> creatures = Character.GetAllCharacters();
            float radiusSqr = ArrivalRadius * ArrivalRadius;
            foreach (PortalLink link in PortalLink.All)
            {
                ZDO zdo = link.PartnerZdo;
                // only active links whose far end belongs to a known remote area are looked at
                if (!link.IsActive || zdo == null || link.Partner == null || !areas.Has(zdo)) continue;

                Vector3 at = link.Partner.Frame.Center;
                // one creature that is not a player within ArrivalRadius of the far end is enough;
                // the break stops at the first
                foreach (Character creature in creatures)
                    if (creature != null && !creature.IsPlayer() && (creature.transform.position - at).sqrMagnitude < radiusSqr)
                    {
                        s_crossedAt[zdo.m_uid] = now;
                        break;
                    }
            }
        }

        private static void ChooseLive(RemoteAreas areas, float now)
        {
            // old entries are pruned only above 32, smaller maps keep stale ones, which the
            // CrossedSeconds check ignores
            if (s_crossedAt.Count > 32)
            {
                s_crossedDrop.Clear();
                foreach (KeyValuePair<ZDOID, float> gone in s_crossedAt)
                    if (now - gone.Value >= CrossedSeconds) s_crossedDrop.Add(gone.Key);
                for (int i = 0; i < s_crossedDrop.Count; i++) s_crossedAt.Remove(s_crossedDrop[i]);
            }

            ZDOID pick = ZDOID.None;
            float pickScore = float.NegativeInfinity;
            float liveScore = float.NegativeInfinity;
            string pickWhy = "";

            Player player = Player.m_localPlayer;
            // with no living local player there are no candidates, so the current live area just
            // runs down its hold time
            if (player != null && !player.IsDead())
            {
                Vector3 pos = player.transform.position;
                Vector3 vel = player.GetVelocity();
                PortalLink aimed = Aimed(player);

                foreach (PortalLink link in PortalLink.All)
                {
                    ZDO zdo = link.PartnerZdo;
                    // vanilla links are never candidates
                    if (link.Vanilla || zdo == null || !areas.Has(zdo)) continue;

                    // height is dropped so distance and approach are measured on the ground plane
                    Vector3 to = link.Frame.Center - pos;
                    to.y = 0f;
                    float distance = to.magnitude;

                    bool crossed = s_crossedAt.TryGetValue(zdo.m_uid, out float at) && now - at < CrossedSeconds;
                    bool aim = link == aimed;
                    // the speed toward the portal, the velocity projected on the flat direction to
                    // it; 0 when standing on it
                    float along = distance > 0.01f ? (vel.x * to.x + vel.z * to.z) / distance : 0f;
                    float seconds = distance / along;
                    // example: 50 m off, walking at it at 20 m/s gives 2.5 s, under
                    // ApproachSeconds, so close; at 5 m/s it is 10 s and not close
                    bool close = distance < HotDistance || (distance < ApproachDistance && along > 0.1f && seconds < ApproachSeconds);
                    if (!crossed && !aim && !close) continue;

                    // example: crossed 5 s ago and 20 m away scores 4 + 3 - 0.2 = 6.8; aimed
                    // through at 50 m while not walking scores 4 - 0.5 = 3.5
                    float score = (crossed ? 4f : 0f) + (aim ? 4f : 0f) + (close ? 3f : 0f) - distance / 100f;
                    // the current live area's own score, kept apart so the switch below can
                    // compare against it
                    if (zdo.m_uid == s_live && score > liveScore) liveScore = score;
                    if (score > pickScore)
                    {
                        pickScore = score;
                        pick = zdo.m_uid;
                        // the reason names the strongest flag the pick had, crossed before aim
                        // before near
                        pickWhy = crossed ? "crossed" : aim ? "aimed through" : "near";
                    }
                }
            }

            // a switch happens when nothing is live, when the live area is not a candidate this
            // frame, or when the pick beats it by more than SwitchMargin, e.g. 6.8 against 6.75
            // stays put but 6.8 against 6.6 switches
            if (pick != ZDOID.None && pick != s_live
                && (s_live == ZDOID.None || float.IsNegativeInfinity(liveScore) || pickScore > liveScore + SwitchMargin))
            {
                s_live = pick;
                s_liveWhy = pickWhy;
                s_liveUntil = now + HoldSeconds;
                LabLiveSwitches++;
            }
            else if (!float.IsNegativeInfinity(liveScore))
            {
                s_liveUntil = now + HoldSeconds;
            }

            // once no candidate has kept it up for HoldSeconds, nothing is live
            if (s_live != ZDOID.None && now >= s_liveUntil)
            {
                s_live = ZDOID.None;
                s_liveWhy = "";
            }
        }

        private static PortalLink Aimed(Player player)
        {
            // aim only counts while drawing a bow or in an attack whose primary or secondary
            // attack fires a projectile
            bool shooting = player.IsDrawingBow();
            if (!shooting && player.InAttack())
            {
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                shooting = weapon != null && (weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile
                                           || weapon.m_shared.m_secondaryAttack.m_attackType == Attack.AttackType.Projectile);
            }
            if (!shooting) return null;

            Camera cam = Utils.GetMainCamera();
            if (cam == null) return null;

            Vector3 from = cam.transform.position;
            // the camera's forward ray, out to AimReach
            Vector3 to = from + cam.transform.forward * AimReach;
            PortalLink hit = null;
            float nearest = float.MaxValue;
            foreach (PortalLink link in PortalLink.All)
            {
                if (!link.IsActive || !link.Frame.Crosses(from, to, out _, out float along, 0f)) continue;
                // of every active portal frame the ray crosses, the one nearest along the ray wins
                if (along < nearest) { nearest = along; hit = link; }
            }
            return hit;
        }

        // the zones within the near sim distance around you and the live area's zones run, the other areas' zones stand
        private static void Table(RemoteAreas areas)
        {
            // the table is rebuilt only when the areas, the live area, the reference zone or the
            // near distance changed
            Vector2s around = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            int near = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
            int version = areas.AreasVersion;
            if (s_tableBuilt && version == s_tableVersion && s_live == s_tableLive && around == s_tableZone && near == s_tableNear) return;

            if (s_table == null) s_table = new byte[SectorCount];
            Unmark();

            // example: near 2 around zone (10, 4) marks x 8..12 and y 2..6, 25 zones
            for (int y = around.y - near; y <= around.y + near; y++)
                for (int x = around.x - near; x <= around.x + near; x++)
                    Mark(x, y, Runs);

            int count = areas.Count;
            bool liveOwned = false;
            for (int i = 0; i < count; i++)
            {
                // areas that are draining are left out of the live marking
                if (areas.AreaDraining(i) || areas.AreaPortal(i) != s_live) continue;
                liveOwned = true;
                foreach (Vector2s zone in areas.AreaZones(i)) Mark(zone.x, zone.y, Runs);
            }
            // when the live portal has no area that is not draining, nothing stays live
            if (!liveOwned && s_live != ZDOID.None) { s_live = ZDOID.None; s_liveWhy = ""; }

            for (int i = 0; i < count; i++)
            {
                // every area of the live portal is skipped here, draining or not, so those zones
                // stay as they are
                if (areas.AreaPortal(i) == s_live) continue;
                foreach (Vector2s zone in areas.AreaZones(i))
                {
                    int index = Index(zone.x, zone.y);
                    // a zone already marked Runs is never frozen, so the running marks win over
                    // any overlap
                    if (index < 0 || s_table[index] != 0) continue;
                    s_table[index] = Frozen;
                    s_marked.Add(index);
                    s_frozenSectors++;
                }
            }

            // the inputs are stored so the next frame can return early, and the epoch bump makes
            // every pass rebuild
            s_tableBuilt = true;
            s_tableVersion = version;
            s_tableLive = s_live;
            s_tableZone = around;
            s_tableNear = near;
            s_epoch++;
        }

        private static void ClearTable()
        {
            Unmark();
            s_tableBuilt = false;
            // with the table gone the live area is dropped too
            s_live = ZDOID.None;
            s_liveWhy = "";
            s_epoch++;
        }

        private static void Unmark()
        {
            // only cells listed in s_marked were ever set, so clearing those resets the whole
            // table
            if (s_table != null)
                for (int i = 0; i < s_marked.Count; i++) s_table[s_marked[i]] = 0;
            s_marked.Clear();
            s_frozenSectors = 0;
        }

        private static void Mark(int x, int y, byte value)
        {
            int index = Index(x, y);
            if (index < 0) return;
            // an index is listed once, the first time it goes nonzero; a later Mark only changes
            // its value
            if (s_table[index] == 0) s_marked.Add(index);
            s_table[index] = value;
        }

        private static int Index(int x, int y)
        {
            // example: zone (-3, 5) gives ux 253 and uy 261, index 261 * 512 + 253 = 133885; zone
            // (256, 0) gives ux 512 and returns -1
            uint ux = (uint)(x + 256);
            uint uy = (uint)(y + 256);
            if (ux >= 512u || uy >= 512u) return -1;
            return (int)(uy * 512u + ux);
        }

        // only objects this client owns, or that no one owns, stand
        private static bool FrozenNow(ZNetView view)
        {
            // with nothing frozen the table is not read at all
            if (!s_freeze || s_frozenSectors == 0) return false;
            ZDO zdo = view.GetZDO();
            // the table is read at the ZDO's own sector index
            if (zdo == null || s_table[zdo.GetSectorIndex().Sector] != Frozen) return false;
            // objects another client owns keep running here
            return !zdo.HasOwner() || zdo.IsOwner();
        }

        internal static bool FrozenAt(Vector3 at)
        {
            // unlike FrozenNow, no owner check, just whether the point lies in a frozen zone
            return s_freeze && s_frozenSectors > 0 && s_table[ZoneSystem.GetSectorIndex(at).Sector] == Frozen;
        }

        // owned creatures in far zones think less often
        private static bool SlowFar(BaseAI ai)
        {
            // reads the table without checking the freeze flag, so it works with the freeze off;
            // unowned creatures are not slowed
            if (s_frozenSectors == 0 || ai == null) return false;
            ZNetView view = s_aiView(ai);
            ZDO zdo = view == null ? null : view.GetZDO();
            return zdo != null && s_table[zdo.GetSectorIndex().Sector] == Frozen && zdo.IsOwner();
        }

        private static void HookSlow(bool on)
        {
            // the delegate is set or cleared only when the wanted state changes
            if (on == s_slowHooked) return;
            s_slowHooked = on;
            AiStaggerModule.IsFarSlow = on ? s_slowFar : null;
        }

        internal static bool Holds(BaseAI ai)
        {
            if (!s_active || ai == null) return false;
            ZNetView view = s_aiView(ai);
            // true for a held view, or for one that is frozen now even if not yet held; each true
            // is counted as a skipped AI update
            if (view == null || ((s_held.Count <= 0 || !s_held.ContainsKey(view)) && !FrozenNow(view))) return false;
            LabAiSkipped++;
            s_statAi++;
            return true;
        }

        // the game's fixed and late update passes are handed the lists with the standing objects left out
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomFixedUpdate")]
        private static void FixedPass(ref List<IMonoUpdater> source) => source = Filter(source);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomLateUpdate")]
        private static void LatePass(ref List<IMonoUpdater> source) => source = Filter(source);

        private static List<IMonoUpdater> Filter(List<IMonoUpdater> source)
        {
            // lists the passes do not know are passed through untouched
            if (!s_active || source == null) return source;

            Pass pass = null;
            for (int i = 0; i < s_passes.Length; i++)
                if (ReferenceEquals(s_passes[i].Source, source)) { pass = s_passes[i]; break; }
            if (pass == null) return source;

            try
            {
                Refresh(pass, source);
                // when nothing is left out the game's own list is handed back, not the copy
                return pass.Left > 0 ? pass.Kept : source;
            }
            catch (Exception e)
            {
                // any failure switches the whole freeze off for the session; Update then abandons
                // what is held
                s_broken = true;
                s_ready = false;
                s_active = false;
                Plugin.Log.LogError("Far.FreezeLists: failed, far areas run as before for the rest of the session: " + e);
                return source;
            }
        }

        private static void Refresh(Pass pass, List<IMonoUpdater> source)
        {
            int count = source.Count;

            // 0 when the stamp cannot be read, then ready below is always false
            int version = s_listVersion == null ? 0 : s_listVersion(source);
            float now = Time.time;

            // on the count and the stamp, and not done for a second
            bool ready = s_listVersion != null && pass.Epoch == s_epoch && now < pass.Until;
            if (ready && version == pass.Version && count == pass.Count)
            {
                if (FarFlags.FreezeVerify) Verify(pass, source);
                return;
            }

            // only appended at the end: the stamp moved as far as the count did
            if (ready && count > pass.Count && version - pass.Version == count - pass.Count)
            {
                // the old last item must still sit where it was, else the list was reordered and
                // is rebuilt
                if (pass.Count == 0 || ReferenceEquals(source[pass.Count - 1], pass.Last))
                {
                    for (int i = pass.Count; i < count; i++) Take(pass, source[i]);
                    pass.Count = count;
                    pass.Version = version;
                    // the append path leaves Until as it was, so a full rebuild still comes within
                    // RecheckSeconds of the last one
                    pass.Last = count > 0 ? source[count - 1] : null;
                    LabAppends++;
                    if (FarFlags.FreezeVerify) Verify(pass, source);
                    return;
                }
            }

            // a full rebuild goes through the game's list in order, so Kept keeps the game's order
            pass.Kept.Clear();
            pass.Left = 0;
            for (int i = 0; i < count; i++) Take(pass, source[i]);
            pass.Count = count;
            pass.Version = version;
            pass.Epoch = s_epoch;
            pass.Until = now + RecheckSeconds;
            pass.Last = count > 0 ? source[count - 1] : null;
            LabRebuilds++;
        }

        private static void Take(Pass pass, IMonoUpdater item)
        {
            // Left counts what stands; Kept holds the rest in the game's order
            if (Stands(pass, item)) pass.Left++;
            else pass.Kept.Add(item);
        }

        // true when the item is left out of the pass
        private static bool Stands(Pass pass, IMonoUpdater item)
        {
            // an item with no view is always kept
            ZNetView view = pass.View(item);
            if (view == null) return false;
            // held objects stand in every pass
            if (s_held.Count > 0 && s_held.ContainsKey(view)) return true;
            if (!FrozenNow(view)) return false;

            // in a pass that holds, it keeps running until the turn has held its body and animator
            if (pass.Holds)
            {
                if (s_holdQueued.Add(view)) s_toHold.Add(view);
                return false;
            }
            return true;
        }

        // check that the kept list is the game's list in order, less what was left out
        private static void Verify(Pass pass, List<IMonoUpdater> source)
        {
            LabVerifyChecks++;
            int got = 0;
            // walks the game's list looking for the kept items in order, so a missing, extra or
            // reordered item stops the count short
            for (int i = 0; i < source.Count && got < pass.Kept.Count; i++)
                if (ReferenceEquals(source[i], pass.Kept[got])) got++;
            // Kept must be an ordered sub-list of the game's list, and with Left it must add up to
            // its count
            if (got == pass.Kept.Count && pass.Kept.Count + pass.Left == source.Count) return;
            LabVerifyMismatches++;
            if (LabVerifyMismatches <= 10)
                Plugin.Log.LogWarning($"Far.FreezeVerify: the {pass.Name} list given ({pass.Kept.Count} kept, {pass.Left} left out) is not the game's ({source.Count}) less what stands; made again");
            // a mismatch forces a full rebuild on the next call; only the first ten are logged
            pass.Epoch = -1;
        }

        // now and then, held objects that are gone or no longer frozen are queued to thaw
        private static void Sweep(float now)
        {
            // runs at most once per RecheckSeconds unless the epoch moved since the last sweep
            if (s_held.Count == 0 || (s_sweptEpoch == s_epoch && now < s_sweepAt)) return;
            s_sweptEpoch = s_epoch;
            s_sweepAt = now + RecheckSeconds;
            foreach (KeyValuePair<ZNetView, Held> pair in s_held)
                if (pair.Key == null || !FrozenNow(pair.Key))
                    if (s_thawQueued.Add(pair.Key)) s_toThaw.Add(pair.Key);
        }

        // what a thaw gives back, and what a hold takes, within the sleep budget, the rest waits a frame
        private static void Turn(RemoteAreas areas)
        {
            if (s_toThaw.Count == 0 && s_toHold.Count == 0) return;

            // with the sleep budget flag, the turn gets whatever the remote areas left of their
            // shared budget, never below zero
            double budget = FarFlags.SleepBudget ? Math.Max(0.0, RemoteAreas.TurnBudgetMs - areas.TurnedMs) : TurnMs;
            s_clock.Restart();

            // first lets one real thaw or hold through even when the budget is already spent;
            // stale queue entries are skipped without using it up
            bool first = true;
            int thawed = 0;
            int held = 0;

            while (s_toThaw.Count > 0 && (first || s_clock.Elapsed.TotalMilliseconds < budget))
            {
                // both queues are worked from the end, so removal does not shift the list
                ZNetView view = s_toThaw[s_toThaw.Count - 1];
                s_toThaw.RemoveAt(s_toThaw.Count - 1);
                s_thawQueued.Remove(view);
                // a view that is not held any more is just dropped from the queue
                if (!s_held.TryGetValue(view, out Held h)) continue;

                // let go only if it is gone or no longer frozen
                if (view == null || !FrozenNow(view))
                {
                    first = false;
                    // a destroyed view has nothing to restore, its record is only removed and its
                    // holder pooled
                    if (view != null) LetGo(h);
                    s_held.Remove(view);
                    h.Body = null;
                    h.Anim = null;
                    s_pool.Push(h);
                    thawed++;
                }
            }

            // thaws come first and holds share the same clock, so holds wait a frame when thaws
            // used the budget
            while (s_toHold.Count > 0 && (first || s_clock.Elapsed.TotalMilliseconds < budget))
            {
                ZNetView view = s_toHold[s_toHold.Count - 1];
                s_toHold.RemoveAt(s_toHold.Count - 1);
                s_holdQueued.Remove(view);
                // the view may have been held already, destroyed, or left the frozen zone since it
                // was queued
                if (view == null || s_held.ContainsKey(view) || !FrozenNow(view)) continue;
                first = false;

                Held h = s_pool.Count > 0 ? s_pool.Pop() : new Held();
                Hold(view, h);
                s_held[view] = h;

                LabHolds++;
                s_statHolds++;
                held++;
            }

            // passes that hold must rebuild so the newly held objects are left out of them
            if (held > 0 && s_passes != null)
                for (int i = 0; i < s_passes.Length; i++)
                    if (s_passes[i].Holds) s_passes[i].Epoch = -1;
            // thawed objects must go back into every list, so all passes rebuild
            if (thawed > 0)
            {
                LabThaws += thawed;
                s_statThaws += thawed;
                s_epoch++;
            }

            double ms = s_clock.Elapsed.TotalMilliseconds;
            if (ms > LabTurnMsMax) LabTurnMsMax = ms;
            if (ms > s_statTurnWorst) s_statTurnWorst = ms;
        }

        // stop the body and the animator, noting only what was changed so that is what gets undone
        private static void Hold(ZNetView view, Held h)
        {
            Rigidbody body;
            Behaviour anim;

            // a Character gives its body and animator through its fields; other objects are
            // searched for a Rigidbody on the same object and an animator in its children
            if (view.TryGetComponent<Character>(out var character))
            {
                body = s_charBody(character);
                anim = s_charAnim(character);
            }
            else
            {
                view.TryGetComponent(out body);
                anim = view.GetComponentInChildren(s_animatorType) as Behaviour;
            }

            // a body that is already kinematic is left alone and not recorded, so LetGo will not
            // make it dynamic
            if (body != null && !body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
                h.Body = body;
            }
            // likewise only an enabled animator is switched off and recorded
            if (anim != null && anim.enabled)
            {
                anim.enabled = false;
                h.Anim = anim;
            }
        }

        private static void LetGo(Held h)
        {
            // only what Hold recorded is undone, and only if it is still in the state Hold left it
            // in
            if (h.Body != null && h.Body.isKinematic) h.Body.isKinematic = false;
            if (h.Anim != null && !h.Anim.enabled) h.Anim.enabled = true;
        }

        private static IEnumerable<MethodBase> Targets((Type, string)[] targets)
        {
            for (int i = 0; i < targets.Length; i++)
            {
                var (type, name) = targets[i];
                // only a parameterless method declared on that very type is patched; names that
                // are not found are skipped
                MethodInfo m = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes, null);
                if (m != null) yield return m;
            }
        }

        // give back what is held, then stop
        private static void Abandon()
        {
            // held objects still alive get their body and animator back before the records are
            // dropped
            foreach (KeyValuePair<ZNetView, Held> pair in s_held)
                if (pair.Key != null) LetGo(pair.Value);
            Clear();
            // Clear marks the client as out of the world; setting it back lets a later leave run
            // Clear again
            s_inWorld = true;
        }

        private static void Clear()
        {
            s_inWorld = false;
            FarCores.Clear();
            FarViewer.Clear();

            // the held records are pooled without restoring bodies or animators; Abandon restores
            // them first
            foreach (KeyValuePair<ZNetView, Held> pair in s_held)
            {
                pair.Value.Body = null;
                pair.Value.Anim = null;
                s_pool.Push(pair.Value);
            }
            s_held.Clear();
            s_toHold.Clear();
            s_holdQueued.Clear();
            s_toThaw.Clear();
            s_thawQueued.Clear();
            s_crossedAt.Clear();

            Unmark();
            s_tableBuilt = false;
            s_live = ZDOID.None;
            s_liveWhy = "";
            s_active = false;
            s_freeze = false;
            HookSlow(false);
            // the epoch bump and the reset passes make any later Filter rebuild from scratch
            s_epoch++;

            if (s_passes != null)
                for (int i = 0; i < s_passes.Length; i++)
                {
                    s_passes[i].Kept.Clear();
                    s_passes[i].Left = 0;
                    s_passes[i].Epoch = -1;
                    s_passes[i].Last = null;
                }

            LabFrozenSectors = 0;
            LabSlowSectors = 0;
            LabHeld = 0;
        }

        private static void Stats()
        {
            // one log line at most every ten seconds of unscaled time, after which the window
            // counters are reset
            if (Time.unscaledTime < s_statNext) return;
            s_statNext = Time.unscaledTime + 10f;
            int standing = s_freeze ? s_frozenSectors : 0;

            if (Plugin.Verbose.Value && (standing > 0 || s_held.Count > 0 || s_statThaws > 0))
            {
                int left = 0;
                int entries = 0;
                for (int i = 0; i < s_passes.Length; i++)
                {
                    left += s_passes[i].Left;
                    entries += s_passes[i].Count;
                }
                string live = s_live == ZDOID.None ? "none" : s_live.ToString() + " (" + s_liveWhy + ")";
                Plugin.Log.LogInfo($"Far freeze: live area {live}, {standing} zones standing still, "
                    + $"{s_held.Count} objects held; {left} of {entries} update entries left out; in 10 s {s_statHolds} held, {s_statThaws} let go, "
                    + $"{s_statAi} AI updates and {s_statTimers} timers skipped, slowest turn {s_statTurnWorst:0.00} ms"
                    + (FarFlags.FreezeVerify ? $"; verify: {LabVerifyChecks} checks, {LabVerifyMismatches} lists not the game's" : ""));
            }

            // the AI line is logged only when the stagger hook is on without the list freeze
            if (Plugin.Verbose.Value && s_slowHooked && !s_freeze && s_frozenSectors > 0)
            {
                string live = s_live == ZDOID.None ? "none" : s_live.ToString() + " (" + s_liveWhy + ")";
                Plugin.Log.LogInfo($"Far AI: live area {live}, owned creatures of {s_frozenSectors} far zones "
                    + $"think every {AiStaggerModule.FarEvery} AI ticks; engine: {AiStaggerModule.FarTracked} tracked, "
                    + $"{AiStaggerModule.FarSkipped} updates skipped, {AiStaggerModule.FarThinks} thinks so far");
            }

            s_statHolds = s_statThaws = 0;
            s_statAi = s_statTimers = 0;
            s_statTurnWorst = 0;
        }

        /// <summary>
        /// cached result for one game updater list: Version, Count and Last describe the list when
        /// Kept was made, Epoch and Until decide when it must be rebuilt
        /// </summary>
        private sealed class Pass
        {
            internal readonly string Name;
            internal readonly List<IMonoUpdater> Source;
            internal readonly Func<IMonoUpdater, ZNetView> View;
            internal readonly bool Holds;
            internal readonly List<IMonoUpdater> Kept = new List<IMonoUpdater>();
            internal int Version;
            internal int Count;
            internal int Epoch = -1;
            internal int Left;
            internal float Until;
            internal IMonoUpdater Last;

            internal Pass(string name, List<IMonoUpdater> source, Func<IMonoUpdater, ZNetView> view, bool holds)
            {
                Name = name;
                Source = source;
                View = view;
                Holds = holds;
            }
        }

        /// <summary>
        /// what Hold changed on one object, so LetGo restores only that; instances are pooled and
        /// reused
        /// </summary>
        private sealed class Held
        {
            internal Rigidbody Body;
            internal Behaviour Anim;
        }

        /// <summary>
        /// compares views by identity and runtime hash, not by Unity's equality, so a destroyed
        /// view stays its own key until removed
        /// </summary>
        private sealed class ByReference : IEqualityComparer<ZNetView>
        {
            internal static readonly ByReference Instance = new ByReference();
            public bool Equals(ZNetView a, ZNetView b) => ReferenceEquals(a, b);
            public int GetHashCode(ZNetView v) => RuntimeHelpers.GetHashCode(v);
        }

        // piece timers, skipped while the piece stands in a frozen zone
        [HarmonyPatch]
        private static class PieceTimers
        {
            private static readonly (Type, string)[] s_targets =
            {
                (typeof(Fireplace), "UpdateFireplace"), (typeof(Fireplace), "CheckEnv"),
                (typeof(Smelter), "UpdateSmelter"), (typeof(CookingStation), "UpdateCooking"),
                (typeof(Fermenter), "SlowUpdate"), (typeof(Beehive), "UpdateBees"),
                (typeof(SapCollector), "UpdateTick"), (typeof(Door), "UpdateState"),
                (typeof(Pickable), "UpdateRespawn"),
            };

            /// <summary>
            /// Harmony leaves the class unpatched when none of the target methods is found
            /// </summary>
            private static bool Prepare() => Targets(s_targets).GetEnumerator().MoveNext();
            private static IEnumerable<MethodBase> TargetMethods() => Targets(s_targets);

            private static bool Prefix(MonoBehaviour __instance)
            {
                // returning false skips the game's method for this call; the sector is checked
                // only while frozen zones exist
                if (!s_active || s_frozenSectors == 0 || !InFrozenPlace(__instance)) return true;
                LabTimersSkipped++;
                s_statTimers++;
                return false;
            }

            // a cheap look at the sector first, then the owner check
            private static bool InFrozenPlace(MonoBehaviour b)
            {
                // the sector lookup from the position is cheaper than the component fetch and
                // owner check, so it comes first
                if (s_table[ZoneSystem.GetSectorIndex(b.transform.position).Sector] != Frozen) return false;
                return b.TryGetComponent<ZNetView>(out var view) && FrozenNow(view);
            }
        }

        // creature and item timers that are not in the update lists
        [HarmonyPatch]
        private static class BodyTimers
        {
            private static readonly (Type, string)[] s_targets =
            {
                (typeof(BaseAI), "DoIdleSound"), (typeof(Tameable), "TamingUpdate"),
                (typeof(Procreation), "Procreate"), (typeof(Growup), "GrowUpdate"),
                (typeof(EggGrow), "GrowUpdate"), (typeof(ItemDrop), "SlowUpdate"),
                (typeof(Floating), "TerrainCheck"),
            };

            private static bool Prepare() => Targets(s_targets).GetEnumerator().MoveNext();
            private static IEnumerable<MethodBase> TargetMethods() => Targets(s_targets);

            private static bool Prefix(MonoBehaviour __instance)
            {
                // components without a ZNetView always run
                if (!s_active || !__instance.TryGetComponent<ZNetView>(out var view)) return true;
                // no cheap sector check first here; held objects are skipped even outside the
                // freeze, frozen ones only while it is on
                bool inFar = (s_held.Count > 0 && s_held.ContainsKey(view)) || FrozenNow(view);
                if (!inFar) return true;
                LabTimersSkipped++;
                s_statTimers++;
                return false;
            }
        }
    }
}
