// The crossings of the example's world, at the first linked pair of portals (World/Portals.cs). While the player
// walks (his --walk is not where he starts) he walks up to the near portal and stands before it: he picks up the
// log he sees beyond it, opens the chest there, moves wood and ore into it and aims a floor piece at it, swings
// his axe at the skeleton beyond it, then (auto pickup on again) walks through, picking up the raspberry that lies
// just beyond it as he passes. Once the pair is open the world sets the scene: wood and copper ore are thrown
// through the near portal, an arrow is shot through it, a wild boar and a tamed wolf run through it, a greydwarf
// stands halfway through it, a deaf greydwarf and a blind one sleep beyond the far portal and a fire crackles there. The report shows where each one was before
// and after it crossed, or that it stayed on its side, and what the player reached, saw and heard through it.
// What the game's physics does, which the stand-in lacks, the world does here: thrown items fly by their
// velocity, the player's body has the velocity of his walk, and a body that is not told to ignore a portal's wall
// (Physics.IgnoreCollision) stops in front of it.
//   --ore                        the player carries copper ore, which no portal carries (the near one holds him)
//   --config Section.Key=value   a DorlaVan setting: a job switched off, e.g. General.Items=false (World/Portals.cs)
//   --feature Win.CrossingBodies=off   the window leaves out the bodies that stand in the portal
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DorlaVan.Api;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        /// <summary>A body the world watches: where it started, where it was at the end of the last frame, and the
        /// frame in which it crossed with its pose before and after.</summary>
        public sealed class Crosser
        {
            public string Name;
            public Transform Body;
            public Vector3 Start, Last, Before, After, DrawnAt;
            public Quaternion LastRotation, BeforeRotation, AfterRotation;
            public int Frame = -1, DrawnFrame = -1;
            public bool Held;
        }

        /// <summary>The bodies the world watches cross, the player first.</summary>
        public static List<Crosser> Crossers { get; } = new List<Crosser>();

        /// <summary>What the player reached, saw and heard through the portals, in the order it happened.</summary>
        private static readonly List<string> CrossingNotes = new List<string>();

        /// <summary>The near and the far portal of the first linked pair (null while they are not loaded): the frames
        /// DorlaVan found, or with DorlaVan switched off the openings of the wooden portals as its geometry says.</summary>
        public static PortalFrame CrossNear => Portals.Count > 1 ? SceneFrame(Portals[0]) : null;
        public static PortalFrame CrossFar => Portals.Count > 1 ? SceneFrame(Portals[1]) : null;

        private static PortalFrame SceneFrame(ZDO portal)
        {
            if ((bool)Setting("General", "Enabled").BoxedValue) return FrameOf(portal);
            GameObject go = InstanceOf(portal);
            float up = (float)Setting("Geometry", "WoodCenterHeight").BoxedValue, half = (float)Setting("Geometry", "WoodDiameter").BoxedValue / 2f;
            return go == null ? null : new PortalFrame { Center = go.transform.position + go.transform.up * up, Rotation = go.transform.rotation, BaseDrop = up, HalfSize = new Vector2(half, half) };
        }

        private enum Walk { None, ToPortal, Stand, Through, Beyond }

        private const float StandAhead = 0.55f, Step = 0.25f;
        private static readonly int s_wallMask = LayerMask.GetMask("blocker");
        private static readonly FieldInfo s_cameraThrough = Field("DorlaVan.PortalSystem", "CameraThroughFrame");
        private static readonly PropertyInfo s_renderingWindow = AccessTools.Property(Type("DorlaVan.PortalSystem"), "RenderingWindow");
        private static readonly FieldInfo s_heard = Field("DorlaVan.PortalAudio", "LabLastHeard");
        private static readonly FieldInfo s_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static Walk s_walk;
        private static int s_standFrame = -1, s_cameraFrames, s_bodiesFrame = -1;
        private static bool s_staged, s_ghostNoted, s_raspberryNoted;
        private static readonly HashSet<MonsterAI> s_awake = new HashSet<MonsterAI>();
        private static GameObject s_crossPrefabs;
        private static Container s_chest;
        private static Character s_dummy, s_straddler;
        private static MonsterAI s_deaf, s_blind;
        private static ItemDrop s_raspberry, s_axe;
        private static AudioSource s_fire;
        private static Piece s_floor;

        static partial void BuildCrossing(Options options)
        {
            if (Portals.Count < 2) return;
            Mechanics.PlayerCrossed += (p, from, to) => PlayerCrossed(p);
            Camera.onPreRender += CrossingRendered;
            if (MessageHud.instance == null) new GameObject("_MessageHud").AddComponent<MessageHud>();
            if (InventoryGui.instance == null) new GameObject("_InventoryGui").AddComponent<InventoryGui>();
            Player player = Player.m_localPlayer;
            if (options.Has("--ore")) player.GetInventory().AddItem(CrossItem("CopperOre", 10, false));
            Transform body = player.transform;
            if (Vector3.Distance(options.Vector("--walk", new Vector3(48f, 0f, 0f)), options.Vector("--player", Vector3.zero)) < 0.01f) return;
            // he walks up to the near portal, to stand before its opening
            ZDO near = Portals[0];
            s_walkTo = OnGround(near.GetPosition() + near.GetRotation() * new Vector3(0f, 0f, StandAhead));
            s_walk = Walk.ToPortal;
            PlayerVisual();
            Watch("player", body);
        }

        static partial void FrameCrossing(int frame)
        {
            foreach (Crosser c in Crossers) NoteCrossed(c, frame);
            if (s_walk != Walk.None) PlayerScene(frame);
            FlyAndHold();
            if (s_walk > Walk.ToPortal) s_walkTo = Player.m_localPlayer.transform.position; // he walks as the scene says
        }

        // the player walks up to the near portal, stands before it, reaches and swings through it, walks through
        private static void PlayerScene(int frame)
        {
            if (!s_staged && NewWorld && (WindowOf(Portals[0]) != null && WindowOf(Portals[1]) != null
                || !(bool)Setting("General", "Enabled").BoxedValue && CrossNear != null && CrossFar != null)) SetTheScene(frame);
            Player player = Player.m_localPlayer;
            foreach (MonsterAI ai in new[] { s_deaf, s_blind })
                if (ai != null && !ai.IsSleeping() && s_awake.Add(ai))
                    CrossingNotes.Add($"f{frame - 1}: {ai.name} {Beyond(ai.transform.position)} woke; the player stands {Beyond(player.transform.position)}");
            if (s_raspberry is not null && !s_raspberry && !s_raspberryNoted)
            {
                s_raspberryNoted = true;
                CrossingNotes.Add($"f{frame - 1}: the raspberry by the far portal was picked up, the player at {Vec(player.transform.position)} {Beyond(player.transform.position)}");
            }
            PortalFrame near = CrossNear;
            switch (s_walk)
            {
                case Walk.ToPortal:
                    if (!s_staged || Flat(player.transform.position - s_walkTo).magnitude > 0.05f) break;
                    s_walk = Walk.Stand;
                    s_standFrame = frame;
                    player.transform.rotation = Quaternion.LookRotation(Flat(-near.Forward));
                    s_raspberry = CrossItem("Raspberry", By(CrossFar, 0.15f, 1f, 0.3f), Vector3.zero, 1, true);
                    Player.m_enableAutoPickup = false;
                    break;
                case Walk.Stand:
                    UseWhatHeAimsAt(player, frame);
                    if (frame == s_standFrame + 2) Swing(player, true);
                    if (frame == s_standFrame + 3) Swing(player, false);
                    if (frame == s_standFrame + 5) NoteHeard(frame);
                    if (frame == s_standFrame + 31)
                        CrossingNotes.Add($"f{frame}: the chest {Beyond(s_chest.transform.position)} {(InventoryGui.instance.IsContainerOpen() ? "is still open" : "was closed")}: "
                            + $"{Vector3.Distance(player.transform.position, s_chest.transform.position):0.0} m away, {Vector3.Distance(player.transform.position, CrossNear.Center) + Vector3.Distance(CrossFar.Center, s_chest.transform.position):0.0} m through the portal");
                    if (frame >= s_standFrame + 32) s_walk = Walk.Through;
                    break;
                case Walk.Through:
                case Walk.Beyond:
                    Player.m_enableAutoPickup = true;
                    if (s_walk == Walk.Beyond && CrossFar.SignedDistance(player.transform.position) > 0.6f) break; // up to the chest
                    player.transform.position += player.transform.forward * Step;
                    break;
            }
        }

        // ----- the scene around the pair -----

        private static void SetTheScene(int frame)
        {
            s_staged = true;
            PortalFrame near = CrossNear, far = CrossFar;
            s_crossPrefabs = new GameObject("_CrossingPrefabs");
            s_crossPrefabs.SetActive(false);
            CrossingNotes.Add($"f{frame}: the scene is set around portal 0 at {Vec(near.Center)} facing {Vec(near.Forward)}, portal 1 at {Vec(far.Center)} facing {Vec(far.Forward)}");

            Vector3 through = -near.Forward * 15f;
            Watch("wood", CrossItem("Wood", By(near, 0.5f, 1.3f, 1.2f), through, 5, true).transform);
            Watch("copper ore", CrossItem("CopperOre", By(near, -0.3f, 1.3f, 1.2f), through, 5, false).transform);
            var arrow = new GameObject("arrow_flint", typeof(Projectile)).GetComponent<Projectile>();
            arrow.transform.position = By(near, -0.5f, 2.4f, 3f);
            arrow.Setup(Player.m_localPlayer, -near.Forward * 40f);
            Watch("arrow", arrow.transform);
            Watch("boar", CrossWalker("Boar", false, By(near, 0.6f, 0f, 0.5f), -near.Forward).transform);
            Watch("wolf (tamed)", CrossWalker("Wolf", true, By(near, -0.6f, 0f, 0.5f), -near.Forward).transform);
            s_straddler = CrossCharacter("Greydwarf in the portal", Character.Faction.ForestMonsters, By(near, -0.9f, 0f, 0.1f), false);
            Watch("greydwarf in the portal", s_straddler.transform);

            // beyond the far portal: a log on a ledge, a tall chest, a skeleton, two sleepers and a fire
            s_chest = CrossChest(By(far, 0f, 0f, 1.6f), far.Rotation);
            CrossItem("Wood", By(far, 0f, 1.8f, 0.8f), Vector3.zero, 4, true).GetComponent<SphereCollider>().radius = 0.3f;
            s_dummy = CrossCharacter("Skeleton", Character.Faction.Undead, By(far, 0.7f, 0f, 0.7f), false);
            s_deaf = Sleeper("Greydwarf (deaf)", By(far, 2.5f, 0f, 5f), -far.Forward);
            s_deaf.m_hearRange = 0f;
            s_blind = Sleeper("Greydwarf (blind)", By(far, 0f, 0f, 4f), far.Forward);
            s_blind.m_viewRange = 0f;
            s_fire = new GameObject("sfx_fire_crackle", typeof(AudioSource), typeof(ZSFX)).GetComponent<AudioSource>();
            s_fire.transform.position = By(far, 0f, 1f, 3f);
            s_fire.clip = AudioClip.Create("fire_crackle", 4 * 44100, 1, 44100, false);
            s_fire.loop = true;
            s_fire.spatialBlend = 1f;
            s_fire.maxDistance = 30f;

            // what the player builds and swings
            var floor = new GameObject("wood_floor", typeof(Piece));
            floor.transform.SetParent(s_crossPrefabs.transform, false);
            s_floor = floor.GetComponent<Piece>();
            s_floor.m_resources = new[] { new Piece.Requirement { m_resItem = CrossItem("Wood", Vector3.zero, Vector3.zero, 1, true, s_crossPrefabs.transform) } };
            s_axe = CrossItem("AxeStone", Player.m_localPlayer.transform.position, Vector3.zero, 1, true);
            s_axe.m_itemData.m_shared.m_attack.m_attackDuration = 0.25f;
        }

        /// <summary>A tall chest (its box as high as a man) standing on the ground.</summary>
        public static Container CrossChest(Vector3 at, Quaternion rotation)
        {
            var go = new GameObject("piece_chest") { layer = LayerMask.NameToLayer("piece") };
            go.transform.SetPositionAndRotation(OnGround(at), rotation); // where its ZDO is made
            foreach (System.Type part in new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Container) }) go.AddComponent(part);
            var chest = go.GetComponent<Container>();
            var box = chest.GetComponent<BoxCollider>();
            box.size = new Vector3(1.2f, 2.2f, 0.8f);
            box.center = new Vector3(0f, 1.1f, 0f);
            return chest;
        }

        /// <summary>A point by a portal: to the right of its opening, above its foot, ahead of it (negative: behind).</summary>
        public static Vector3 By(PortalFrame f, float right, float up, float ahead)
        {
            return f.Foot + f.Rotation * new Vector3(right, up, ahead);
        }

        /// <summary>An item of the world (its own ZDO) at a place, thrown at a velocity (zero: it lies there).</summary>
        public static ItemDrop CrossItem(string name, Vector3 at, Vector3 velocity, int stack, bool teleportable, Transform parent = null)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("item") };
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().linearVelocity = velocity;
            go.AddComponent<SphereCollider>().radius = 0.2f;
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData = CrossItem(name, stack, teleportable);
            return drop;
        }

        private static ItemDrop.ItemData CrossItem(string name, int stack, bool teleportable)
        {
            return new ItemDrop.ItemData
            {
                m_stack = stack,
                m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50, m_teleportable = teleportable },
            };
        }

        /// <summary>A creature without a mind of its own (its body and, with a Rigidbody, its physics).</summary>
        public static Character CrossCharacter(string name, Character.Faction faction, Vector3 at, bool physics)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            go.transform.position = OnGround(at); // where its ZDO is made
            go.AddComponent<ZNetView>();
            if (physics) go.AddComponent<Rigidbody>();
            go.AddComponent<CapsuleCollider>().center = Vector3.up;
            var visual = new GameObject("visual", typeof(MeshFilter), typeof(MeshRenderer));
            visual.transform.SetParent(go.transform, false);
            visual.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.up, new Vector3(0.8f, 2f, 1.2f)) };
            Character c = go.AddComponent<Character>();
            c.m_faction = faction;
            c.m_name = name;
            return c;
        }

        /// <summary>A creature that runs in a direction (tamed: a friend of the players).</summary>
        public static Character CrossWalker(string name, bool tamed, Vector3 at, Vector3 direction)
        {
            Character c = CrossCharacter(name, tamed ? Character.Faction.Players : Character.Faction.AnimalsVeg, at, true);
            if (tamed) c.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, true);
            c.transform.rotation = Quaternion.LookRotation(Flat(direction));
            c.SetMoveDir(Flat(direction));
            c.SetRun(true);
            return c;
        }

        /// <summary>A greydwarf asleep, facing a way.</summary>
        public static MonsterAI Sleeper(string name, Vector3 at, Vector3 facing)
        {
            Character c = MakeCreature(at, "Club");
            c.name = name;
            c.transform.rotation = Quaternion.LookRotation(Flat(facing));
            var ai = c.GetComponent<MonsterAI>();
            ai.m_sleeping = true;
            return ai;
        }

        /// <summary>The player's visible body (the game's model of him), made once.</summary>
        public static GameObject PlayerVisual()
        {
            Player player = Player.m_localPlayer;
            if (player.m_visual != null) return player.m_visual;
            var visual = new GameObject("Visual", typeof(MeshFilter), typeof(MeshRenderer));
            visual.transform.SetParent(player.transform, false);
            visual.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "player", bounds = new Bounds(Vector3.up, new Vector3(0.8f, 2f, 0.6f)) };
            return player.m_visual = visual;
        }

        /// <summary>Where the world's walk takes the player (Network.cs: --walk), and the player put at a place facing a
        /// way, standing there.</summary>
        public static Vector3 PlayerWalkTarget { get { return s_walkTo; } set { s_walkTo = value; } }

        public static void PlacePlayer(Vector3 at, Vector3 facing)
        {
            Transform t = Player.m_localPlayer.transform;
            t.SetPositionAndRotation(OnGround(at), Quaternion.LookRotation(Flat(facing)));
            s_walkTo = t.position;
            Crosser c = Crossers.FirstOrDefault(x => x.Body == t);
            if (c == null) return;
            c.Last = t.position;
            c.LastRotation = t.rotation;
        }

        /// <summary>The player takes a step along where he faces (the world's walk follows him).</summary>
        public static void StepPlayer(float metres)
        {
            Transform t = Player.m_localPlayer.transform;
            t.position += t.forward * metres;
            s_walkTo = t.position;
        }

        /// <summary>Watches a body: the report says where it crossed, or that it stayed on its side.</summary>
        public static Crosser Watch(string name, Transform body)
        {
            var c = new Crosser { Name = name, Body = body, Start = body.position, Last = body.position, LastRotation = body.rotation };
            Crossers.Add(c);
            return c;
        }

        // ----- what the player does -----

        // he uses what he aims at beyond the portal: picks up the log, opens the chest and fills it, aims his floor
        private static void UseWhatHeAimsAt(Player player, int frame)
        {
            GameObject hover = player.GetHoverObject();
            GameObject ghost = (GameObject)s_ghost.GetValue(player);
            if (ghost != null && ghost.activeSelf && !s_ghostNoted && (s_ghostNoted = true))
                CrossingNotes.Add($"f{frame}: the ghost of the floor piece stands at {Vec(ghost.transform.position)}, {Beyond(ghost.transform.position)}");
            if (frame == s_standFrame + 3 && !CrossingNotes.Any(n => n.Contains("hovered")))
                CrossingNotes.Add($"f{frame}: the player looks into portal 0 and hovers {(hover != null ? hover.name + " " + Beyond(hover.transform.position) : "nothing")}");
            if (hover == null) return;
            if (hover.TryGetComponent(out ItemDrop item) && item != s_raspberry)
            {
                string what = item.m_itemData.m_shared.m_name;
                bool taken = player.Pickup(hover, false, false);
                CrossingNotes.Add($"f{frame}: hovered {what} {Beyond(hover.transform.position)}; picked up: {Yes(taken)}");
            }
            else if (hover.TryGetComponent(out Container chest) && !InventoryGui.instance.IsContainerOpen())
            {
                InventoryGui.instance.Show(chest);
                Inventory mine = player.GetInventory(), theirs = chest.GetInventory();
                string moves = string.Join(", ", mine.GetAllItems().Where(i => i.m_shared.m_name == "Wood" || !i.m_shared.m_teleportable).ToList()
                    .Select(i => $"{i.m_shared.m_name} x{i.m_stack}: {(MoveInto(theirs, mine, i) ? "moved" : "refused")}"));
                CrossingNotes.Add($"f{frame}: hovered {hover.name} {Beyond(hover.transform.position)}; opened it; {moves}; message '{MessageHud.instance.m_centerMessage}'");
                player.SetSelectedPiece(s_floor);
            }
        }

        private static bool MoveInto(Inventory to, Inventory from, ItemDrop.ItemData item)
        {
            to.MoveItemToThis(from, item);
            return !from.GetAllItems().Contains(item);
        }

        private static void Swing(Player player, bool hold)
        {
            if (hold && player.GetCurrentWeapon() == null && s_axe != null) player.Pickup(s_axe.gameObject, true, false);
            float health = s_dummy.GetHealth();
            player.SetAttackHold(hold);
            if (hold) CrossingNotes.Add($"f{Frame - 1}: the player swings his {player.GetCurrentWeapon()?.m_shared.m_name} at the skeleton {Beyond(s_dummy.transform.position)}: its health {health:0} -> {s_dummy.GetHealth():0}");
        }

        private static void NoteHeard(int frame)
        {
            string heard = (string)s_heard.GetValue(null);
            AudioSource twin = Object.FindObjectsOfType<AudioSource>().FirstOrDefault(a => a.name == "DorlaVanSoundTwin" && a.isPlaying);
            CrossingNotes.Add($"f{frame}: the fire crackling at {Vec(s_fire.transform.position)} {Beyond(s_fire.transform.position)} "
                + (twin == null ? "is not heard through a portal" : $"is heard through portal 0 from {Vec(twin.transform.position)}: {heard}"));
        }

        // ----- what the game's physics does here -----

        // thrown items fly by their velocity; a body that is not told to ignore a portal's wall stops in front of it
        private static void FlyAndHold()
        {
            float dt = Time.deltaTime > 0f ? Time.deltaTime : 1f / 60f;
            foreach (Crosser c in Crossers)
            {
                Transform t = c.Body;
                if (t == null) continue;
                if (t.TryGetComponent(out ItemDrop _) && t.TryGetComponent(out Rigidbody item) && item.linearVelocity != Vector3.zero)
                {
                    item.linearVelocity += Vector3.down * (9.81f * dt);
                    t.position += item.linearVelocity * dt;
                    if (t.position.y < OnGround(t.position).y) { t.position = OnGround(t.position); item.linearVelocity = Vector3.zero; }
                }
                Vector3 offset = t.GetComponent<Character>() != null ? Vector3.up : Vector3.zero;
                if (HeldAtWall(t, c.Last + offset, t.position + offset, out Vector3 stop))
                {
                    t.position = stop - offset;
                    if (t.TryGetComponent(out Rigidbody rb)) rb.linearVelocity = Vector3.zero;
                    c.Held = true;
                }
                if (t == Player.m_localPlayer.transform) t.GetComponent<Rigidbody>().linearVelocity = (t.position - c.Last) / dt;
                c.Last = t.position;
                c.LastRotation = t.rotation;
            }
        }

        /// <summary>Whether a portal's wall that the body is not told to ignore stands between two points; where it stops.</summary>
        private static bool HeldAtWall(Transform body, Vector3 from, Vector3 to, out Vector3 stop)
        {
            stop = to;
            Collider own = body.GetComponent<Collider>();
            Vector3 d = to - from;
            if (own == null || d.magnitude < 1e-4f || d.magnitude > 5f
                || !Physics.Raycast(from, d, out RaycastHit hit, d.magnitude, s_wallMask, QueryTriggerInteraction.Ignore)
                || Physics.GetIgnoreCollision(hit.collider, own)) return false;
            stop = from + d.normalized * Mathf.Max(hit.distance - 0.05f, 0f);
            return true;
        }

        // a body that moved more than 5 m in a frame was carried: its poses before and after that frame are noted
        private static void NoteCrossed(Crosser c, int frame)
        {
            if (c.Body == null || c.Frame >= 0 || c.Body == Player.m_localPlayer.transform || (c.Body.position - c.Last).magnitude < 5f) return;
            c.Frame = frame - 1;
            c.After = c.Body.position;
            c.AfterRotation = c.Body.rotation;
            c.Before = c.Last;
            c.BeforeRotation = c.LastRotation;
            c.Last = c.Body.position;
        }

        private static void PlayerCrossed(Player p)
        {
            Crosser c = Crossers.FirstOrDefault(x => x.Body == p.transform);
            if (c == null || c.Frame >= 0) return;
            c.Frame = Frame - 1; // the host's frame that runs
            c.Before = c.Last;
            c.BeforeRotation = c.LastRotation;
            c.After = c.Last = s_walkTo = p.transform.position;
            c.AfterRotation = p.transform.rotation;
            if (s_walk == Walk.Through) s_walk = Walk.Beyond;
        }

        // ----- what the cameras see -----

        // the game camera through the far portal; a window's camera and the bodies standing in its portal
        private static void CrossingRendered(Camera cam)
        {
            object system = PortalSystemInstance();
            if (system == null) return;
            PortalWindow near = WindowOf(Portals[0]);
            object rendering = s_renderingWindow.GetValue(system);
            if (near != null && rendering == near)
                foreach (Crosser c in Crossers)
                {
                    Transform visual = c.Body == null ? null : c.Body == Player.m_localPlayer.transform ? Player.m_localPlayer.GetVisual()?.transform : c.Body.Find("visual");
                    if (visual == null) continue;
                    c.DrawnAt = visual.position;
                    c.DrawnFrame = Time.frameCount;
                }
            if (!s_staged) return;
            if (cam == Utils.GetMainCamera() && (int)s_cameraThrough.GetValue(system) == Time.frameCount && s_cameraFrames++ == 0)
                CrossingNotes.Add($"f{Frame - 1}: the game camera is through a portal, at {Vec(cam.transform.position)} facing {Vec(cam.transform.forward)}, {Beyond(cam.transform.position)}; the player at {Vec(Player.m_localPlayer.transform.position)}");
            if (s_bodiesFrame >= 0 || near == null || rendering != near) return;
            Player p = Player.m_localPlayer;
            if (p.GetVisual() == null || s_straddler == null || Vector3.Distance(p.transform.position, CrossNear.Center) > 3f) return;
            s_bodiesFrame = Frame - 1;
            Transform straddler = s_straddler.transform.Find("visual");
            if (straddler == null) return;
            CrossingNotes.Add($"f{s_bodiesFrame}: in portal 0's window the player's body is drawn at {Vec(p.GetVisual().transform.position)} ({Beyond(p.GetVisual().transform.position)}; he stands at {Vec(p.transform.position)}), "
                + $"the greydwarf in the portal at {Vec(straddler.position)} ({Beyond(straddler.position)})");
        }

        static partial void ReportCrossing(List<string> lines)
        {
            if (Portals.Count < 2) return;
            foreach (Crosser c in Crossers) NoteCrossed(c, Frame);
            foreach (Crosser c in Crossers)
                lines.Add(c.Frame >= 0
                    ? string.Format(CultureInfo.InvariantCulture, "crossing: {0} crossed in f{1}: at {2} facing {3} -> at {4} facing {5}", c.Name, c.Frame,
                        Vec(c.Before), Vec(Flat(c.BeforeRotation * Vector3.forward)), Vec(c.After), Vec(Flat(c.AfterRotation * Vector3.forward)))
                    : string.Format(CultureInfo.InvariantCulture, "crossing: {0} stayed on its side: from {1} to {2}{3}", c.Name, Vec(c.Start),
                        c.Body == null ? "gone" : Vec(c.Held ? c.Last : c.Body.position), c.Held ? ", where a portal's wall held it" : ""));
            foreach (string note in CrossingNotes) lines.Add("crossing: " + note);
            if (!s_staged) return;
            if (s_raspberry) lines.Add($"crossing: the raspberry by the far portal lies at {Vec(s_raspberry.transform.position)}");
            lines.Add($"crossing: the game camera was through a portal in {s_cameraFrames} frame(s)");
            foreach (MonsterAI ai in new[] { s_deaf, s_blind })
                if (ai && ai.IsSleeping()) lines.Add($"crossing: {ai.name} {Beyond(ai.transform.position)} sleeps");
        }

        // ----- small helpers -----

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z).normalized; }

        private static string Yes(bool b) { return b ? "yes" : "no"; }

        /// <summary>Which side of the pair a point is on.</summary>
        private static string Beyond(Vector3 p)
        {
            if (CrossNear == null || CrossFar == null) return "";
            return Vector3.Distance(p, CrossFar.Center) < Vector3.Distance(p, CrossNear.Center) ? "by the far portal" : "by the near portal";
        }
    }
}
