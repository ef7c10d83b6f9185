/*
 * Tests of crossing through the first linked portal pair in the shared host's world: walking,
 * thrown items, projectiles, the camera, sound, reaching, drawing bodies, creature senses, melee
 * and creature walking. Each scene test runs inside Around, which saves the player's pose and walk
 * target, the named settings and the count of watched crossers, then puts them back in a finally
 * block. Bodies are placed with GameWorld.By relative to the Near or Far frame. Frames are run,
 * and the Crosser records are checked: Frame above 0 means the body crossed, -1 means it did not,
 * and Held means it was stopped. Most tests then switch one setting off and check that the
 * behaviour stops; one instead runs the example program with portals disabled and reads its log.
 */
using System;
using System.IO;
using System.Linq;
using DorlaVan.Engine;
using DorlaVan.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DorlaVan.Tests
{
    // Through the first linked pair of the fixture's world: the player stands 2 m before the near portal, the far
    // one 30 m away. Each test sets its own scene by the pair, and puts back what it changed.
    [Collection("host")]
    public class CrossingTests
    {
        /// <summary>
        /// The fixture parameter makes xUnit set up the shared HostFixture of the "host" collection
        /// before any test here; nothing from it is kept.
        /// </summary>
        public CrossingTests(HostFixture host) { }

        /// <summary>
        /// Read from GameWorld on each use, so every test sees the pair the fixture built.
        /// </summary>
        private static PortalFrame Near => GameWorld.CrossNear;
        private static PortalFrame Far => GameWorld.CrossFar;
        private static Player Me => Player.m_localPlayer;

        [Fact]
        public void ThePlayerWalksThroughInTheSamePoseAndTheWallHoldsHimWhileHeCarriesOre()
        {
            Around(() =>
            {
                // An item that may not teleport: while it is in the inventory, the crossing is
                // expected to hold the player at the near plane instead of letting him through.
                var ore = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "CopperOre", m_teleportable = false } };
                GameWorld.Crosser me = GameWorld.Watch("player", Me.transform);
                Me.GetInventory().AddItem(ore);
                try
                {
                    WalkIntoTheNearPortal();
                    Assert.True(me.Held);
                    // A Frame of -1 means the watcher never saw a crossing.
                    Assert.Equal(-1, me.Frame);
                    // Held on the approach side, at most 0.2 m in front of the plane, although the
                    // walk would have carried him 0.45 m past it.
                    Assert.InRange(Near.SignedDistance(Me.transform.position), 0f, 0.2f);
                }
                finally { Me.GetInventory().RemoveItem(ore); }

                // The ore was taken out in the finally block above, even if an assert failed, so
                // this second walk has nothing to stop it.
                WalkIntoTheNearPortal();
                // The pair matrix maps near-frame space into far-frame space; mapping the pose
                // before the crossing must give the pose after it within 1 cm and 0.5°.
                Matrix4x4 pair = PortalMath.Pair(Near, Far);
                Assert.True(me.Frame > 0);
                Assert.True(Vector3.Distance(pair.MultiplyPoint3x4(me.Before), me.After) < 0.01f, $"{me.Before} -> {me.After}");
                Assert.True(Quaternion.Angle(PortalMath.Rotation(pair) * me.BeforeRotation, me.AfterRotation) < 0.5f);
                Assert.True(Far.SignedDistance(Me.transform.position) > 0f && Vector3.Distance(Me.transform.position, Far.Foot) < 2f);
            });
        }

        [Fact]
        public void WithPortalsSwitchedOffEveryoneStaysOnTheirSide()
        {
            // A fresh temporary work folder named by a GUID, so separate runs never share files.
            string work = Path.Combine(Path.GetTempPath(), "dorlavan-crossing-" + Guid.NewGuid().ToString("N"));
            // Runs the example for 45 frames with portals disabled in its config; the test judges
            // only by the log lines it prints.
            string output = HostFixture.RunExample("--work", work, "--frames", "45", "--config", "General.Enabled=false");
            Assert.Contains("crossing: player stayed on its side", output);
            Assert.Contains("crossing: wood stayed on its side", output);
            Assert.DoesNotContain(" crossed in f", output);
            Assert.DoesNotContain("portal window f", output);
        }

        [Fact]
        public void ThrownItemsFlyThroughAndAreAutoPickedUpAcross()
        {
            Around(() =>
            {
                // The wood starts 0.5 m right, 1.3 m up and 1.2 m before Near, flying at 15 m/s
                // into the portal; 8 frames are enough for it to cross.
                GameWorld.Crosser wood = Throw();
                GameWorld.RunFrames(8);
                Assert.True(wood.Frame > 0);
                Assert.True(Far.SignedDistance(wood.Body.position) > 0f && Vector3.Distance(wood.Body.position, Far.Center) < 4f);
                // Its velocity keeps going out along Far.Forward within 10°, so velocity is turned
                // with the pair, not only position.
                Assert.True(Vector3.Angle(wood.Body.GetComponent<Rigidbody>().linearVelocity, Far.Forward) < 10f);

                GameWorld.Setting("General", "Items").BoxedValue = false;
                GameWorld.Crosser other = Throw();
                GameWorld.RunFrames(8);
                Assert.Equal(-1, other.Frame);
                // With Items off it is not carried across, and a negative signed distance shows it
                // passed the plane on the near side.
                Assert.True(Near.SignedDistance(other.Body.position) < 0f, "it flew on through the opening");

                // standing in the opening, he picks up what lies just beyond the far portal once it may be picked up
                GameWorld.PlacePlayer(GameWorld.By(Near, 0f, 0f, 0.05f), -Near.Forward);
                // The berry lies 0.3 m beyond the far portal and 1 m up, while the player stands
                // 0.05 m before the near one, facing it.
                ItemDrop berry = GameWorld.CrossItem("Raspberry", GameWorld.By(Far, 0.15f, 1f, 0.3f), Vector3.zero, 1, true);
                GameWorld.Setting("General", "ReachThroughPortals").BoxedValue = false;
                GameWorld.RunFrames(36);
                // Unity's object truth test: still there after 36 frames with reaching off, so it
                // was not picked up.
                Assert.True(berry);
                GameWorld.Setting("General", "ReachThroughPortals").BoxedValue = true;
                GameWorld.RunFrames(3);
                // Gone within 3 frames once reaching is back on, taken through the portal.
                Assert.False(berry);
                // Single fails unless exactly one Raspberry stack reached the inventory; it is
                // then removed so later tests start clean.
                ItemDrop.ItemData taken = Me.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "Raspberry");
                Me.GetInventory().RemoveItem(taken);
                Destroy(wood.Body, other.Body);
            }, ("General", "Items"), ("General", "ReachThroughPortals"));
        }

        [Fact]
        public void ProjectilesFlyThroughTheOpening()
        {
            Around(() =>
            {
                // The arrow starts 3 m before Near, 2.4 m up and 0.5 m left, shot at 40 m/s
                // straight into the portal.
                GameWorld.Crosser arrow = Shoot();
                GameWorld.RunFrames(6);
                Assert.True(arrow.Frame > 0);
                Assert.True(Far.SignedDistance(arrow.Body.position) > 0f);
                // It emerged ahead of the far portal, its last position within 60° of Far.Forward
                // as seen from Far.Center.
                Assert.True(Vector3.Angle(arrow.After - Far.Center, Far.Forward) < 60f);

                GameWorld.Setting("General", "Projectiles").BoxedValue = false;
                GameWorld.Crosser other = Shoot();
                GameWorld.RunFrames(6);
                Assert.Equal(-1, other.Frame);
                Assert.True(Near.SignedDistance(other.Body.position) < 0f, "it flew on through the opening");
                Destroy(arrow.Body, other.Body);
            }, ("General", "Projectiles"));
        }

        [Fact]
        public void TheCameraBehindThePlayerPassesThePortalTurnedWithThePair()
        {
            Around(() =>
            {
                // a metre out of the far portal, walking away from it: the camera's arm reaches back through it
                GameWorld.PlacePlayer(GameWorld.By(Far, 0f, 0f, 1f), Far.Forward);
                // Two frames let the camera settle after the player is placed 1 m out of the far
                // portal, walking away from it.
                GameWorld.RunFrames(2);
                Transform cam = Utils.GetMainCamera().transform, body = Me.transform;
                Matrix4x4 back = PortalMath.Pair(Far, Near);
                // The camera arm the game would use without portals: the camera height up from the
                // body, then the camera distance back along its facing.
                Vector3 arm = body.position + Vector3.up * GameCamera.instance.m_height - body.forward * GameCamera.instance.m_distance;
                // Expected camera pose is that arm mapped back through the far-to-near matrix, so
                // the view looks as if taken behind the near portal.
                Assert.True(Vector3.Distance(back.MultiplyPoint3x4(arm), cam.position) < 0.01f, $"{back.MultiplyPoint3x4(arm)} {cam.position}");
                Assert.True(Quaternion.Angle(PortalMath.Rotation(back) * body.rotation, cam.rotation) < 0.5f);

                GameWorld.Setting("General", "CameraThroughPortal").BoxedValue = false;
                GameWorld.RunFrames(1);
                // With the setting off, the camera sits on the plain arm again after one frame.
                Assert.True(Vector3.Distance(arm, cam.position) < 0.01f);
            }, ("General", "CameraThroughPortal"));
        }

        [Fact]
        public void ASoundBeyondThePortalIsHeardThroughIt()
        {
            Around(() =>
            {
                GameWorld.PlacePlayer(GameWorld.By(Near, 0f, 0f, 0.55f), -Near.Forward);
                // The fire stands 3 m beyond the far portal and 1 m up; the clip is one second of
                // mono audio at 44100 Hz, looped and fully 3D so distance matters.
                var fire = new GameObject("sfx_fire_crackle", typeof(AudioSource), typeof(ZSFX)).GetComponent<AudioSource>();
                fire.transform.position = GameWorld.By(Far, 0f, 1f, 3f);
                fire.clip = AudioClip.Create("fire_crackle", 44100, 1, 44100, false);
                fire.loop = true;
                fire.spatialBlend = 1f;
                fire.maxDistance = 30f;
                try
                {
                    GameWorld.RunFrames(2);
                    AudioSource twin = Twin(fire.clip);
                    Assert.NotNull(twin);
                    Vector3 ear = Object.FindObjectsOfType<AudioListener>().Single(l => l.enabled).transform.position;
                    // The path through the portals: from the ear to the near opening, plus from
                    // the far opening to the fire.
                    float through = Vector3.Distance(ear, Near.Center) + Vector3.Distance(fire.transform.position, Far.Center);
                    // The twin source is placed so its straight distance from the ear equals that
                    // path, to two decimal places.
                    Assert.Equal(through, Vector3.Distance(ear, twin.transform.position), 2);

                    GameWorld.Setting("General", "Sound").BoxedValue = false;
                    GameWorld.RunFrames(1);
                    // With Sound off, no playing twin remains after one frame; the fire object
                    // itself is destroyed in the finally block.
                    Assert.Null(Twin(fire.clip));
                }
                finally { Object.Destroy(fire.gameObject); }
            }, ("General", "Sound"));
        }

        [Fact]
        public void ThePlayerHoversOpensPicksUpMovesAndBuildsThroughThePortal()
        {
            Around(() =>
            {
                GameWorld.PlacePlayer(GameWorld.By(Near, 0f, 0f, 0.55f), -Near.Forward);
                // The chest stands 1.6 m beyond the far portal with its rotation, and the log 0.8
                // m beyond and 1.8 m up; the log is found first, and the chest only once the log
                // is picked up.
                Container chest = GameWorld.CrossChest(GameWorld.By(Far, 0f, 0f, 1.6f), Far.Rotation);
                ItemDrop log = GameWorld.CrossItem("FineWood", GameWorld.By(Far, 0f, 1.8f, 0.8f), Vector3.zero, 4, true);
                var ore = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "CopperOre", m_teleportable = false } };
                var floor = new GameObject("wood_floor").AddComponent<Piece>();
                try
                {
                    GameWorld.RunFrames(2);
                    Assert.Equal(log.gameObject, Me.GetHoverObject());
                    Assert.True(Me.Pickup(log.gameObject, false, false));
                    GameWorld.RunFrames(2);
                    Assert.Equal(chest.gameObject, Me.GetHoverObject());

                    InventoryGui.instance.Show(chest);
                    Inventory mine = Me.GetInventory();
                    ItemDrop.ItemData wood = log.m_itemData;
                    mine.AddItem(ore);
                    // Moving both items into the chest: the ore must stay with the player with the
                    // no-teleport message, while the wood from the log goes in.
                    chest.GetInventory().MoveItemToThis(mine, ore);
                    chest.GetInventory().MoveItemToThis(mine, wood);
                    Assert.Contains(ore, mine.GetAllItems());
                    Assert.Equal("$msg_noteleport", MessageHud.instance.m_centerMessage);
                    Assert.Contains(wood, chest.GetInventory().GetAllItems());

                    Me.SetSelectedPiece(floor);
                    GameWorld.RunFrames(2);
                    // The placement ghost is a private field, read by reflection.
                    var ghost = (GameObject)HarmonyLib.AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(Me);
                    Assert.True(ghost.activeSelf);
                    // Set 1.2 m beyond the far plane, that is 0.4 m short of the chest's 1.6 m, on
                    // its face.
                    Assert.True(Mathf.Abs(Far.SignedDistance(ghost.transform.position) - 1.2f) < 0.01f, "on the chest's face, over there");
                    Assert.True(InventoryGui.instance.IsContainerOpen(), "the chest is near by the way through");

                    GameWorld.Setting("General", "ReachThroughPortals").BoxedValue = false;
                    GameWorld.RunFrames(1);
                    // Switching reaching off closes the chest, drops the hover and hides the ghost
                    // within one frame.
                    Assert.False(InventoryGui.instance.IsContainerOpen());
                    Assert.NotEqual(chest.gameObject, Me.GetHoverObject());
                    Assert.False(ghost.activeSelf);
                }
                finally
                {
                    // Clears the selected piece so the ghost does not outlive the test.
                    Me.SetSelectedPiece(null);
                    Me.GetInventory().RemoveItem(ore);
                    Destroy(chest.transform, floor.transform);
                }
            }, ("General", "ReachThroughPortals"));
        }

        [Fact]
        public void ThePlayersBodyAndABodyStandingInThePortalAreDrawnOnTheFarSide()
        {
            Around(() =>
            {
                Transform visual = GameWorld.PlayerVisual().transform;
                GameWorld.PlacePlayer(GameWorld.By(Near, 0f, 0f, 0.55f), -Near.Forward);
                GameWorld.Crosser me = GameWorld.Watch("player", Me.transform);
                // The greydwarf stands 0.9 m left and only 0.1 m beyond the near plane, that is,
                // in the opening.
                Character standing = GameWorld.CrossCharacter("Greydwarf in the portal", Character.Faction.ForestMonsters, GameWorld.By(Near, -0.9f, 0f, 0.1f), false);
                GameWorld.Crosser it = GameWorld.Watch("greydwarf", standing.transform);
                Matrix4x4 pair = PortalMath.Pair(Near, Far);
                GameWorld.RunFrames(2);
                // Drawn this very frame, at the body's position mapped through the pair.
                Assert.Equal(Time.frameCount, me.DrawnFrame);
                Assert.True(Vector3.Distance(pair.MultiplyPoint3x4(visual.position), me.DrawnAt) < 0.01f);
                Assert.True(Vector3.Distance(pair.MultiplyPoint3x4(standing.transform.position), it.DrawnAt) < 0.01f);

                GameWorld.Setting("Window", "ShowPlayerThroughPortal").BoxedValue = false;
                // Both this feature flag and the setting are switched off before the bodies are
                // drawn at their own places; the flag is put back in the finally block, the
                // setting by Around.
                Features.Set("Win.CrossingBodies", false);
                try
                {
                    GameWorld.RunFrames(2);
                    Assert.Equal(Time.frameCount, me.DrawnFrame);
                    Assert.Equal(visual.position, me.DrawnAt);
                    Assert.Equal(standing.transform.position, it.DrawnAt);
                }
                finally { Features.Set("Win.CrossingBodies", true); }
                Destroy(standing.transform);
            }, ("Window", "ShowPlayerThroughPortal"));
        }

        [Fact]
        public void CreaturesSeeAndHearThePlayerThroughThePortal()
        {
            Around(() =>
            {
                GameWorld.PlacePlayer(GameWorld.By(Near, 0f, 0f, 0.55f), -Near.Forward);
                // Awake after 8 frames: a deaf sleeper facing the portal can only have seen him
                // through it.
                MonsterAI deaf = Deaf();
                GameWorld.RunFrames(8);
                Assert.False(deaf.IsSleeping());
                GameWorld.Setting("Creatures", "SeeThroughPortals").BoxedValue = false;
                MonsterAI deafToo = Deaf();
                GameWorld.RunFrames(8);
                // A second deaf sleeper, made after the setting is turned off, stays asleep.
                Assert.True(deafToo.IsSleeping());

                // blind ones, facing away: they hear him walk up to the portal
                MonsterAI blind = Blind();
                // The blind ones face away from the portal, so only hearing the steps can wake
                // them.
                WalkUpToTheNearPortal();
                Assert.False(blind.IsSleeping());
                GameWorld.Setting("Creatures", "HearThroughPortals").BoxedValue = false;
                MonsterAI blindToo = Blind();
                WalkUpToTheNearPortal();
                Assert.True(blindToo.IsSleeping());
                Destroy(deaf.transform, deafToo.transform, blind.transform, blindToo.transform);
            }, ("Creatures", "SeeThroughPortals"), ("Creatures", "HearThroughPortals"));
        }

        [Fact]
        public void TheSwingOfAWeaponReachesThroughThePortal()
        {
            Around(() =>
            {
                GameWorld.PlacePlayer(GameWorld.By(Near, 0f, 0f, 0.55f), -Near.Forward);
                Character skeleton = GameWorld.CrossCharacter("Skeleton", Character.Faction.Undead, GameWorld.By(Far, 0.7f, 0f, 0.7f), false);
                // Picks up a stone axe only when he holds no weapon.
                if (Me.GetCurrentWeapon() == null)
                    Me.Pickup(GameWorld.CrossItem("AxeStone", Me.transform.position, Vector3.zero, 1, true).gameObject, true, false);
                // A 0.1 s attack ends inside the eight frames that Swing runs.
                Me.GetCurrentWeapon().m_shared.m_attack.m_attackDuration = 0.1f;
                GameWorld.RunFrames(1);
                Swing();
                Assert.Equal(90f, skeleton.GetHealth());

                GameWorld.Setting("Creatures", "MeleeThroughPortals").BoxedValue = false;
                Swing();
                // Health is still 90, so the swing made with the setting off does not land.
                Assert.Equal(90f, skeleton.GetHealth());
                Destroy(skeleton.transform);
            }, ("Creatures", "MeleeThroughPortals"));
        }

        [Fact]
        public void WildAndFriendlyCreaturesWalkThroughEachByItsSetting()
        {
            Around(() =>
            {
                (GameWorld.Crosser boar, GameWorld.Crosser wolf) = Run();
                // By the checks below, the boar (wild) follows the wild setting and the wolf
                // (friendly) the friendly one.
                Assert.True(boar.Frame > 0 && wolf.Frame > 0);
                Assert.True(Far.SignedDistance(boar.Body.position) > 0f && Far.SignedDistance(wolf.Body.position) > 0f);

                GameWorld.Setting("Creatures", "WildWalkThroughPortals").BoxedValue = false;
                (GameWorld.Crosser boar2, GameWorld.Crosser wolf2) = Run();
                Assert.True(boar2.Held && boar2.Frame == -1 && wolf2.Frame > 0);

                GameWorld.Setting("Creatures", "WildWalkThroughPortals").BoxedValue = true;
                GameWorld.Setting("Creatures", "FriendlyWalkThroughPortals").BoxedValue = false;
                // The public API reports the friendly-crossing mechanic off as soon as the setting
                // is.
                Assert.False(DorlaVan.Api.Mechanics.IsOn(DorlaVan.Api.Mechanics.FriendlyCross));
                (GameWorld.Crosser boar3, GameWorld.Crosser wolf3) = Run();
                Assert.True(wolf3.Held && wolf3.Frame == -1 && boar3.Frame > 0);
                // The watchers are removed by Around; only the bodies are destroyed here.
                Destroy(boar.Body, wolf.Body, boar2.Body, wolf2.Body, boar3.Body, wolf3.Body);
            }, ("Creatures", "WildWalkThroughPortals"), ("Creatures", "FriendlyWalkThroughPortals"));
        }

        // ----- the scenes -----

        // from half a metre before the near portal he walks into it, a quarter metre a frame
        private static void WalkIntoTheNearPortal()
        {
            // Starts 0.55 m before the plane; four steps of 0.25 m carry him 1 m, 0.45 m past it
            // unless he is held.
            GameWorld.PlacePlayer(GameWorld.By(Near, 0f, 0f, 0.55f), -Near.Forward);
            GameWorld.RunFrames(1);
            for (int i = 0; i < 4; i++)
            {
                GameWorld.StepPlayer(0.25f);
                GameWorld.RunFrames(1);
            }
        }

        private static void WalkUpToTheNearPortal()
        {
            // This watcher is removed again at the end, so repeated walks do not pile up watchers.
            GameWorld.Crosser me = GameWorld.Watch("player", Me.transform);
            // From 2.5 m, eight steps of 0.25 m leave him 0.5 m before the plane.
            GameWorld.PlacePlayer(GameWorld.By(Near, 0f, 0f, 2.5f), -Near.Forward);
            for (int i = 0; i < 8; i++)
            {
                GameWorld.StepPlayer(0.25f);
                GameWorld.RunFrames(1);
            }
            GameWorld.Crossers.Remove(me);
        }

        private static GameWorld.Crosser Throw()
        {
            // Returns the watcher on the thrown wood, not the item itself; the body is reached
            // through Crosser.Body.
            return GameWorld.Watch("wood", GameWorld.CrossItem("Wood", GameWorld.By(Near, 0.5f, 1.3f, 1.2f), -Near.Forward * 15f, 1, true).transform);
        }

        private static GameWorld.Crosser Shoot()
        {
            // A bare arrow object with only a Projectile, fired by the local player toward the
            // near portal.
            var arrow = new GameObject("arrow_flint", typeof(Projectile)).GetComponent<Projectile>();
            arrow.transform.position = GameWorld.By(Near, -0.5f, 2.4f, 3f);
            arrow.Setup(Me, -Near.Forward * 40f);
            return GameWorld.Watch("arrow", arrow.transform);
        }

        private static (GameWorld.Crosser, GameWorld.Crosser) Run()
        {
            var boar = GameWorld.Watch("boar", GameWorld.CrossWalker("Boar", false, GameWorld.By(Near, 0.6f, 0f, 0.5f), -Near.Forward).transform);
            var wolf = GameWorld.Watch("wolf", GameWorld.CrossWalker("Wolf", true, GameWorld.By(Near, -0.6f, 0f, 0.5f), -Near.Forward).transform);
            GameWorld.RunFrames(10);
            return (boar, wolf);
        }

        private static MonsterAI Deaf()
        {
            MonsterAI ai = GameWorld.Sleeper("Greydwarf (deaf)", GameWorld.By(Far, 2.5f, 0f, 5f), -Far.Forward);
            ai.m_hearRange = 0f;
            return ai;
        }

        private static MonsterAI Blind()
        {
            MonsterAI ai = GameWorld.Sleeper("Greydwarf (blind)", GameWorld.By(Far, 0f, 0f, 4f), Far.Forward);
            ai.m_viewRange = 0f;
            return ai;
        }

        private static void Swing()
        {
            // Press and release start one attack; eight frames let it finish.
            Me.SetAttackHold(true);
            Me.SetAttackHold(false);
            GameWorld.RunFrames(8);
        }

        private static AudioSource Twin(AudioClip clip)
        {
            // The twin is recognised by its name, by playing, and by carrying the same clip.
            return Object.FindObjectsOfType<AudioSource>().FirstOrDefault(a => a.name == "DorlaVanSoundTwin" && a.isPlaying && a.clip == clip);
        }

        private static void Destroy(params Transform[] bodies)
        {
            // Networked bodies with a ZDO are destroyed through ZNetScene so their network data
            // goes too; other bodies use Object.Destroy, and nulls are skipped.
            foreach (Transform t in bodies)
                if (t != null && t.TryGetComponent(out ZNetView view) && view.GetZDO() != null) ZNetScene.instance.Destroy(t.gameObject);
                else if (t != null) Object.Destroy(t.gameObject);
        }

        // puts back the player's pose and walk, the settings named, and the bodies watched
        private static void Around(Action test, params (string Section, string Key)[] settings)
        {
            Transform t = Me.transform;
            Vector3 at = t.position, walk = GameWorld.PlayerWalkTarget;
            Quaternion rotation = t.rotation;
            // Saves the current boxed value of each named setting before the test changes it.
            var saved = settings.Select(s => (s, GameWorld.Setting(s.Section, s.Key).BoxedValue)).ToList();
            // Only crossers appended after this count are removed afterwards, so watchers made by
            // the fixture stay.
            int watched = GameWorld.Crossers.Count;
            try { test(); }
            finally
            {
                foreach (var (s, value) in saved) GameWorld.Setting(s.Section, s.Key).BoxedValue = value;
                GameWorld.Crossers.RemoveRange(watched, GameWorld.Crossers.Count - watched);
                // The pose and walk target are put back last, after the settings are restored.
                t.SetPositionAndRotation(at, rotation);
                GameWorld.PlayerWalkTarget = walk;
            }
        }
    }
}
