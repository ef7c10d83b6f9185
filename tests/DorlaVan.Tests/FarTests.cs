/*
 * Drives DorlaVan's far areas inside the host's running game and checks loading, unloading,
 * ownership, sleep, readiness and what the server sends a second player. DorlaVan's internal types
 * are reached by reflection: HostFixture.Dv finds a type, Lab reads one of its static counters or
 * tables, and Call invokes a method by name. Because every test shares one host, each test
 * restores the settings, peers, simulation distance or objects it changes in a finally block, and
 * counters are compared before and after rather than against fixed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DorlaVan.Engine;
using DorlaVan.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DorlaVan.Tests
{
    [Collection("host")]
    public class FarTests
    {
        private readonly HostFixture _host;

        public FarTests(HostFixture host) { _host = host; }


        /// <summary>
        /// Static fields only, because the target passed to GetValue is null.
        /// </summary>
        private static object Lab(string type, string name) { return AccessTools.Field(HostFixture.Dv(type), name).GetValue(null); }

        private static object Call(object on, string method, params object[] args)
        {
            // A Type calls a static method on that type with no target; any other object calls an
            // instance method found on its runtime type.
            return AccessTools.Method(on is Type t ? t : on.GetType(), method).Invoke(on is Type ? null : on, args);
        }

        // Where the player stands.
        private static Vector3 Player() { return global::Player.m_localPlayer.transform.position; }

        // A pair of the test's own, behind the player, farther than the world's two: it loads only once a third far
        // area may be loaded.
        private static GameWorld.FarPair BehindPair(Vector3 farEnd)
        {
            // The near end is offset 6 m along -x and 38 m along -z from the player.
            return GameWorld.AddFarPair(Player() + new Vector3(-6f, 0f, -38f), farEnd);
        }

        [Fact]
        public void AFarEndLoadsOverFramesWithinMaxFarAreasAndUnloadsUnloadDelayAfterThePlayerLeft()
        {
            // Both old values are kept and put back in finally, so later tests start from the same
            // settings.
            ConfigEntryBase max = GameWorld.Setting("Distance", "MaxFarAreas"), delay = GameWorld.Setting("Distance", "UnloadDelay");
            object maxWas = max.BoxedValue, delayWas = delay.BoxedValue;
            GameWorld.FarPair pair = BehindPair(new Vector3(-2000f, 0f, 3000f));
            try
            {
                // With the cap at 2, the world's two pairs reach stage 3 and the test's pair is
                // not even listed.
                GameWorld.RunFrames(10);
                Assert.False(GameWorld.FarListed(pair), "a third far area while MaxFarAreas is 2");
                Assert.All(GameWorld.FarPairs.Take(2), p => Assert.Equal(3, GameWorld.FarStage(p)));

                max.BoxedValue = 3;
                // Raising the cap to 3 lets the test's pair load; the wait is limited by the
                // second argument.
                HostFixture.RunUntil(() => GameWorld.FarStage(pair) == 3, 900);
                GameWorld.RunFrames(1);
                // Made and Stood must be more than one frame apart, so the load was spread over
                // several frames.
                Assert.True(pair.Stood - pair.Made > 1, "loaded in one frame");
                Vector2s end = ZoneSystem.GetZone(pair.Far.GetPosition());
                Assert.True(ZoneSystem.instance.IsZoneLoaded(end));
                Assert.NotNull(GameWorld.ZoneHeightmap(end));
                // The far end's zone must be loaded, have a heightmap, and have its terrain built.
                object terrain = Call(GameWorld.FarAreasOf(), "TerrainFor", pair.Far);
                Assert.True((bool)AccessTools.Property(terrain.GetType(), "Built").GetValue(terrain));
                Assert.NotNull(GameWorld.InstanceOf(pair.Far)); // its instance is kept, 3.6 km from the player

                delay.BoxedValue = 0.5f;
                // Moving the near end's instance 100 m further along -z takes it away from the
                // player, which starts the unload delay.
                GameWorld.InstanceOf(pair.Near).transform.position += new Vector3(0f, 0f, -100f);
                float left = Time.time;
                HostFixture.RunUntil(() => !GameWorld.FarListed(pair), 300);
                // With UnloadDelay at 0.5 s, the far area may leave the list no earlier than 0.5 s
                // after the move.
                Assert.True(Time.time - left >= 0.5f, "unloaded before UnloadDelay");
                Assert.Null(GameWorld.InstanceOf(pair.Far));
            }
            finally
            {
                // Restoring the cap before removing the pair lets the world's two pairs keep their
                // places.
                max.BoxedValue = maxWas;
                delay.BoxedValue = delayWas;
                GameWorld.RemoveFarPair(pair);
            }
        }

        [Fact]
        public void FarCreaturesLiveWhileLiveFarSideIsOnAndStandStillWhileItIsOff()
        {
            ConfigEntryBase live = GameWorld.Setting("Creatures", "LiveFarSide");
            // A destroyed Unity object compares equal to null, so First skips creatures that are
            // already gone.
            Character creature = GameWorld.LifeFarCreatures.First(c => c != null);
            ZDO zdo = creature.GetComponent<ZNetView>().GetZDO();
            float walked = GameWorld.FarCreaturesWalked();
            GameWorld.RunFrames(30);
            // Over 30 frames the far creatures must have walked further, and this process must own
            // the creature's ZDO.
            Assert.True(GameWorld.FarCreaturesWalked() > walked);
            Assert.True(zdo.IsOwner());

            live.BoxedValue = false;
            try
            {
                // Turning LiveFarSide off must release the ZDO's owner.
                HostFixture.RunUntil(() => !zdo.HasOwner(), 100, 0.1f);
                walked = GameWorld.FarCreaturesWalked();
                GameWorld.RunFrames(30);
                // Exact equality: not a single step is allowed in the 30 frames.
                Assert.Equal(walked, GameWorld.FarCreaturesWalked());
            }
            finally
            {
                live.BoxedValue = true;
            }
            // Runs after the finally block: ownership must come back once the setting is on again.
            HostFixture.RunUntil(() => zdo.IsOwner(), 100, 0.1f);
        }

        [Fact]
        public void TheRegistryFollowsTheJournalAndForgetsADestroyedObjectWhoseZdoIsReused()
        {
            object registry = AccessTools.Property(HostFixture.Dv("FarWorld"), "Registry").GetValue(null);
            object areas = GameWorld.FarAreasOf();
            // The registry's near list for the sectors of the first pair's far end; the second
            // list Collect fills is not used.
            List<ZDO> Listed()
            {
                object sectors = Call(areas, "SectorsOf", GameWorld.FarPairs[0].Far.m_uid);
                var near = new List<ZDO>();
                Call(registry, "Collect", sectors, near, new List<ZDO>());
                return near;
            }
            ZDO rock = GameWorld.Spawn(GameWorld.Rock, GameWorld.LifeFarPlace + new Vector3(4f, 0f, 4f));
            // One frame is enough for a new object in a far area to reach the registry.
            GameWorld.RunFrames(1);
            Assert.Contains(rock, Listed());
            Assert.True((bool)Call(registry, "Keeps", rock));

            ZDOMan.instance.DestroyZDO(rock);
            // The second rock stands by the player, not in the far area. If it reuses the
            // destroyed rock's ZDO, the registry must not keep the old entry for it, so neither
            // rock may be listed.
            ZDO again = GameWorld.Spawn(GameWorld.Rock, Player() + new Vector3(3f, 0f, 3f));
            try
            {
                GameWorld.RunFrames(1);
                Assert.DoesNotContain(again, Listed());
                Assert.DoesNotContain(rock, Listed());
            }
            finally
            {
                ZDOMan.instance.DestroyZDO(again);
            }
        }

        [Fact]
        public void AFarZoneIsSpawnedInPartsWhileNoOtherPlayerIsConnected()
        {
            ConfigEntryBase max = GameWorld.Setting("Distance", "MaxFarAreas");
            object maxWas = max.BoxedValue;
            // The list ZNet returns is cleared so the game sees no other player. A copy is kept
            // and put back first in finally.
            List<ZNetPeer> peers = ZNet.instance.GetPeers(), others = peers.ToList();
            peers.Clear();
            max.BoxedValue = 3;
            // Spawn counters are read before the pair is added, so only spawns for this pair raise
            // them.
            int begun = (int)Lab("FarZoneSpawn", "LabBegun"), stood = (int)Lab("FarZoneSpawn", "LabStood");
            GameWorld.FarPair pair = BehindPair(new Vector3(2500f, 0f, -2500f));
            try
            {
                HostFixture.RunUntil(() => GameWorld.FarStage(pair) == 3, 900);
                Assert.True((int)Lab("FarZoneSpawn", "LabBegun") > begun);
                Assert.True((int)Lab("FarZoneSpawn", "LabStood") > stood);
                // After stage 3, the far end's zone counts as generated.
                Assert.True(ZoneSystem.instance.IsZoneGenerated(ZoneSystem.GetZone(pair.Far.GetPosition())));
            }
            finally
            {
                peers.AddRange(others);
                max.BoxedValue = maxWas;
                GameWorld.RemoveFarPair(pair);
            }
        }

        [Fact]
        public void WhileAFarActiveAreaStandsTheGamesReleasePassKeepsWhatLiesInIt()
        {
            // Around a player the game lets go of what he owns outside his active area. With a round simulation
            // distance the corners of his near ring lie outside it; one corner is a far area's active area.
            FieldInfo simulation = AccessTools.Field(typeof(ZNet), "m_simulationDistance");
            object was = simulation.GetValue(ZNet.instance);
            Vector3 far = GameWorld.FarPairs[0].Far.GetPosition();
            Vector2s zone = ZoneSystem.GetZone(far);
            // Worked case: for the far zone (x, y), the release is centred on zone (x-2, y-2), so
            // the far zone is a corner of that ring. The outside rock's zone (x-4, y) is the
            // opposite corner along x, which is also outside the round area but belongs to no far
            // area.
            Vector3 from = ZoneSystem.GetZonePos(new Vector2s(zone.x - 2, zone.y - 2));
            ZDO inFar = GameWorld.Spawn(GameWorld.Rock, far + new Vector3(2f, 0f, 2f));
            ZDO outside = GameWorld.Spawn(GameWorld.Rock, ZoneSystem.GetZonePos(new Vector2s(zone.x - 4, zone.y)));
            long kept = (long)Lab("FarOwnership", "LabReleaseKept");
            // The game's simulation distance is replaced for the release pass, and the old value
            // is restored in finally.
            simulation.SetValue(ZNet.instance, new SimulationDistance(2, 2, false));
            try
            {
                // Runs the release pass as though this session's player stood at `from`.
                ZDOMan.instance.ReleaseNearbyZDOS(from, ZDOMan.GetSessionID());
                Assert.True(inFar.IsOwner());
                Assert.False(outside.HasOwner());
                // The kept counter shows that DorlaVan, not chance, held the far rock.
                Assert.True((long)Lab("FarOwnership", "LabReleaseKept") > kept);
            }
            finally
            {
                simulation.SetValue(ZNet.instance, was);
                // Both rocks are owned again by this session before they are destroyed.
                inFar.SetOwner(ZDOMan.GetSessionID());
                outside.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(inFar);
                ZDOMan.instance.DestroyZDO(outside);
            }
        }

        [Fact]
        public void AnUnwatchedFarAreaFallsAsleepAndItsCoreIsAFarCoreForTheNavmeshCap()
        {
            // the far point's pair stands behind the player: nobody watches it; the Life world's is in view
            HostFixture.RunUntil(() => FarNavmeshCapModule.IsFarCore(GameWorld.FarPoint), 200, 1f);
            // The Life world's place is watched, so it is not a far core, while the far point
            // belongs to a non-zero cluster.
            Assert.False(FarNavmeshCapModule.IsFarCore(GameWorld.LifeFarPlace));
            Assert.NotEqual(0, FarNavmeshCapModule.FarClusterOf(GameWorld.FarPoint));
        }

        [Fact]
        public void AWatchedFarAreaWearsItsPiecesAndItsCreaturesThinkAtTheFarPace()
        {
            WearNTear piece = GameWorld.PlacePiece(GameWorld.LifeFarPlace + new Vector3(-8f, 0f, 8f));
            List<Plant> crop = GameWorld.AddFarCrops(1, 1000f);
            try
            {
                // Snow building up on the piece shows that the watched far area runs its wear.
                HostFixture.RunUntil(() => piece.m_snowBuildup > 0f, 300);
                Assert.True(GameWorld.LifeStat<int>("SlowUpdaterBudgetModule", "CoreCount") > 0, "no slow updates at the awake core's pace");
                Func<BaseAI, bool> slow = AiStaggerModule.IsFarSlow;
                // IsFarSlow is a delegate that has to be set before it is called.
                Assert.NotNull(slow);
                // A far creature's AI runs at the slow pace, and a near creature's does not.
                Assert.True(slow(GameWorld.LifeFarCreatures.First(c => c != null).GetBaseAI()));
                Assert.False(slow(GameWorld.LifeNearCreatures.First(c => c != null).GetBaseAI()));
            }
            finally
            {
                // The crop goes through ZNetScene so its ZDO is destroyed along with the object.
                Object.Destroy(piece.gameObject);
                ZNetScene.instance.Destroy(crop[0].gameObject);
            }
        }

        [Fact]
        public void AFarEndOpensAsItsAreaStandsAndAnUnloadedOneIsStoodInForByItsVirtualEnd()
        {
            Component near = GameWorld.LinkOf(GameWorld.FarPairs[0].Near);
            // The first pair has long stood, so its near end reads Walk.
            Assert.Equal("Walk", Call(HostFixture.Dv("FarWorld"), "ReadinessOf", near).ToString());

            // A pair 60 m along -z from the player with its far end at (-3000, -3000), about 4.2
            // km from the origin.
            GameWorld.FarPair away = GameWorld.AddFarPair(Player() + new Vector3(0f, 0f, -60f), new Vector3(-3000f, 0f, -3000f));
            try
            {
                GameWorld.RunFrames(3);
                object area = Call(HostFixture.Dv("FarAreas"), "Get", away.Far.m_uid);
                object end = AccessTools.Field(area.GetType(), "End").GetValue(area);
                // After three frames the far end is known but not real, so a virtual end stands
                // in, and the area stays Closed.
                Assert.True((bool)AccessTools.Field(end.GetType(), "Known").GetValue(end));
                Assert.False((bool)AccessTools.Field(end.GetType(), "Real").GetValue(end));
                Assert.Equal("Closed", AccessTools.Field(area.GetType(), "Ready").GetValue(area).ToString());
            }
            finally
            {
                GameWorld.RemoveFarPair(away);
            }
        }

        // On a client, DorlaVan asks the server (played in the example's process) how many objects a far end's core holds
        // and holds the far end until that count has arrived; then it stands.
        [Fact]
        public void OnAClientAFarEndStandsOnceTheServersCountHasArrived()
        {
            // A separate client run of the example with its own work subfolder, so it does not
            // share files with the host.
            string output = HostFixture.RunExample("--work", System.IO.Path.Combine(_host.Work, "client"), "--client", "--walk", "0,0", "--frames", "2");
            var end = System.Text.RegularExpressions.Regex.Match(output, @"far pair 0's end held from frame (\d+) until its core arrived at frame (\d+), standing from frame (\d+)");
            Assert.True(end.Success, output);
            // Group 0 is the whole match; groups 1 to 3 are the held, arrived and standing frames.
            int[] at = end.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            // For example, 4, 9, 9 passes: the count arrives after the hold starts, and standing
            // may start on the same frame.
            Assert.True(at[0] < at[1] && at[1] <= at[2], end.Value);
            // The server's answer for 17,-6 must begin with a digit from 1 to 9, so it is not
            // zero.
            Assert.Matches(@"the server answered [^(]*17,-6: [1-9]", output);
        }

        [Fact]
        public void TheServerAnswersTheSecondPlayersCoreAndWatchedCallsAndSendsHimHisFarEnds()
        {
            int taken = (int)Lab("PortalServer", "LabWatchTaken");
            GameWorld.RunFrames(70);
            Assert.True((int)Lab("PortalServer", "LabWatchTaken") > taken);

            // what the server sent him: the far creatures, far from him, at the far end of a portal by him
            ZNetPeer peer = ZNet.instance.GetPeer(GameWorld.LifePeerUid);
            // ZDOMan's record for the second player's peer is found by reference; its m_zdos table
            // holds what was sent to him.
            object sent = ((IList)AccessTools.Field(typeof(ZDOMan), "m_peers").GetValue(ZDOMan.instance)).Cast<object>()
                .First(p => AccessTools.Field(p.GetType(), "m_peer").GetValue(p) == peer);
            var got = (IDictionary)AccessTools.Field(sent.GetType(), "m_zdos").GetValue(sent);
            ZDOID creature = GameWorld.LifeFarCreatures.First(c => c != null).GetComponent<ZNetView>().GetZDO().m_uid;
            HostFixture.RunUntil(() => got.Contains(creature), 600);

            Vector2s end = ZoneSystem.GetZone(GameWorld.FarPairs[0].Far.GetPosition());
            var core = new List<ZDO>();
            // The far end zone's core is counted the same way the server would count it, and
            // compared with the count the server stored for that zone.
            ZDOMan.instance.FindSectorObjects(end, new SimulationDistance(1, 0, true), core, null);
            var answered = (IDictionary)Lab("PortalServer", "s_coreCount");
            Assert.Equal(core.Count, (int)answered[end]);
        }
    }
}
