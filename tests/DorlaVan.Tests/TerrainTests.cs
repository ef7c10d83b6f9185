/*
 * Tests terrain-related modules on the shared world: the heightmap lookup index, parking of idle
 * heightmaps, threaded and inline heightmap builds, the modifier index, the lava check and ground
 * probes, partial minimap fog uploads, and the navmesh cap for far cores. Each test records a
 * module counter or state first, drives the world through GameWorld, HostFixture, or the game's
 * own calls, and checks how it changed. Feature switches turned on for a test are turned off again
 * in finally blocks.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DorlaVan.Engine;
using DorlaVan.Example;
using UnityEngine;
using Xunit;

namespace DorlaVan.Tests
{
    [Collection("host")]
    public class TerrainTests
    {
        public TerrainTests(HostFixture host) { }

        // The north-east corner of the far point's zone.
        private static Vector3 FarZoneCorner()
        {
            // Offsetting the zone's position by 32 on x and z gives the corner point. The modifier
            // test expects four heightmaps to contain it.
            return ZoneSystem.GetZonePos(ZoneSystem.GetZone(GameWorld.FarPoint)) + new Vector3(32f, 0f, 32f);
        }

        [Fact]
        public void FindHeightmapIsAnsweredFromTheIndexAsTheGamesLoopWould()
        {
            long answered = HeightmapIndexModule.Answered;
            int asked = 0;
            foreach (Vector3 place in new[] { GameWorld.Walker.transform.position, GameWorld.FarPoint })
                for (float x = -160f; x <= 160f; x += 16f)
                    for (float z = -160f; z <= 160f; z += 16f)
                    {
                        Vector3 p = place + new Vector3(x, 0f, z);
                        Heightmap first = Heightmap.GetAllHeightmaps().FirstOrDefault(h => h.IsPointInside(p));
                        Assert.Same(first, Heightmap.FindHeightmap(p));
                        asked++;
                    }
            // Answered must grow by exactly one per FindHeightmap call.
            Assert.Equal(answered + asked, HeightmapIndexModule.Answered);
        }

        [Fact]
        public void IdleHeightmapsAreParkedAndAPokedOneIsStillRebuilt()
        {
            GameWorld.RunFrames(2);
            Assert.True(HeightmapIdleModule.Parked > 0);
            // Every heightmap with no pending late update is expected to be disabled.
            Assert.All(Heightmap.GetAllHeightmaps().Where(h => h.m_doLateUpdate == 0), h => Assert.False(h.enabled));

            Heightmap far = GameWorld.ZoneHeightmap(ZoneSystem.GetZone(GameWorld.FarPoint));
            long rebuilt = HeightmapIdleModule.PassRebuilds;
            // Poking the parked far heightmap must still rebuild it: PassRebuilds rises once its
            // pending update clears. One frame later it is parked again.
            far.Poke(false);
            HostFixture.RunUntil(() => far.m_doLateUpdate == 0);
            Assert.True(HeightmapIdleModule.PassRebuilds > rebuilt);
            GameWorld.RunFrames(1);
            Assert.False(far.enabled);
        }

        [Fact]
        public void TerrainIsBuiltOnTheBuildersThreadsFromTheWorldGenerator()
        {
            HeightmapBuilderModule.Key key = GameWorld.ZoneKey(new Vector2s(40, -30));
            long builds = HeightmapBuilderModule.Builds, inline = HeightmapBuilderModule.InlineBuilds;
            long laneBuilt = HeightmapBuilderModule.LanePlayerBuilt;

            // Request is expected to return false for this key. The loop then polls up to 2000
            // times at 2 ms, about four seconds, until the build is ready.
            Assert.False(HeightmapBuilderModule.Request(in key, HeightmapBuilderModule.Lane.Player));
            for (int i = 0; i < 2000 && !HeightmapBuilderModule.IsReady(in key); i++) Thread.Sleep(2);
            Assert.True(HeightmapBuilderModule.TryTake(in key, out HeightmapBuilder.HMBuildData data));

            Assert.True(HeightmapBuilderModule.Builds > builds);
            // InlineBuilds unchanged shows the build ran off the caller's thread. LanePlayerBuilt
            // counts it once on the player lane.
            Assert.Equal(inline, HeightmapBuilderModule.InlineBuilds);
            Assert.Equal(laneBuilt + 1, HeightmapBuilderModule.LanePlayerBuilt);
            AssertHeightsOf(data, key);
        }

        [Fact]
        public void ASynchronousRequestIsBuiltAtOnceOnTheCallersThread()
        {
            HeightmapBuilderModule.Key key = GameWorld.ZoneKey(new Vector2s(-50, 20));
            long inline = HeightmapBuilderModule.InlineBuilds;
            // The synchronous request must build on this thread, so InlineBuilds rises by exactly
            // one.
            HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.RequestTerrainSync(key.Center, key.Width, key.Scale, key.DistantLod, key.WorldGen);
            Assert.Equal(inline + 1, HeightmapBuilderModule.InlineBuilds);
            AssertHeightsOf(data, key);
        }

        private static void AssertHeightsOf(HeightmapBuilder.HMBuildData data, HeightmapBuilderModule.Key key)
        {
            // Heights form an n by n grid, row-major, spanning Width*Scale and centred on the key.
            // For example, with Width 4 and Scale 2, n=5 and half=4, so index 7 is column 2, row
            // 1, at (cx, cz-2).
            int n = key.Width + 1;
            float half = key.Width * key.Scale / 2f;
            Assert.Equal(n * n, data.m_baseHeights.Length);
            // Checks the first point, the end of the first row, the middle, and the last point
            // against the world generator.
            foreach (int i in new[] { 0, n - 1, n * n / 2, n * n - 1 })
                Assert.Equal(WorldGenerator.instance.GetHeight(key.Center.x - half + i % n * key.Scale, key.Center.z - half + i / n * key.Scale),
                    data.m_baseHeights[i]);
        }

        [Fact]
        public void ANewModifierIsAppliedToEveryHeightmapItReaches()
        {
            Vector3 corner = FarZoneCorner();
            int lookups = ModifierLookups();
            TerrainModifier modifier = GameWorld.PlaceModifier(corner);
            modifier.transform.position += new Vector3(0f, 5f, 0f);
            Heightmap[] reached = Heightmap.GetAllHeightmaps().Where(h => h.IsPointInside(corner)).ToArray();
            // The corner lies inside four heightmaps, and the modifier must change all of them.
            Assert.Equal(4, reached.Length);

            // Waits until each reached heightmap reports the corner's height within 0.01 of the
            // raised modifier's y.
            HostFixture.RunUntil(() => reached.All(h => h.GetWorldHeight(corner, out float y) && Mathf.Abs(y - modifier.transform.position.y) < 0.01f));
            // At least one index lookup per reached heightmap.
            Assert.True(ModifierLookups() >= lookups + 4);
            UnityEngine.Object.Destroy(modifier.gameObject);
        }

        // The modifier index's lookups so far, from the module's own report.
        private static int ModifierLookups()
        {
            // Takes the number captured before "lookups" in the module's Stats text.
            return int.Parse(Regex.Match(TerrainModifierIndexModule.Stats(), @"modifiers \[\d+ filed in \d+ cells, (\d+) lookups").Groups[1].Value);
        }

        [Fact]
        public void TheLavaCheckCastsOnlyInTheAshlandsAndTheDeepNorth()
        {
            var north = new GameObject("Deep North creature").AddComponent<Character>();
            north.transform.position = new Vector3(0f, 0f, 9600f);
            try
            {
                long skipped = GameWorld.LavaCheckCount("Skipped"), cast = GameWorld.LavaCheckCount("Cast");
                // The walker's check is expected to be skipped. The far creature and the creature
                // at z=9600 must both cast, with Skipped unchanged.
                GameWorld.Walker.UpdateLava(0.1f);
                Assert.Equal(skipped + 1, GameWorld.LavaCheckCount("Skipped"));
                GameWorld.FarCreature.UpdateLava(0.1f);
                north.UpdateLava(0.1f);
                Assert.Equal(cast + 2, GameWorld.LavaCheckCount("Cast"));
                Assert.Equal(skipped + 1, GameWorld.LavaCheckCount("Skipped"));
            }
            finally
            {
                UnityEngine.Object.Destroy(north.gameObject);
            }
        }

        [Fact]
        public void AGroundProbeOtherThanTheLavaChecksStillCasts()
        {
            Vector3 p = GameWorld.Walker.transform.position + new Vector3(0f, 50f, 0f);
            long skipped = GameWorld.LavaCheckCount("Skipped");
            // GetGroundData probes the ground without going through the lava check, so Skipped
            // must not move, and a heightmap must be found.
            ZoneSystem.instance.GetGroundData(ref p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea area, out Heightmap hmap);
            Assert.NotNull(hmap);
            Assert.Equal(skipped, GameWorld.LavaCheckCount("Skipped"));
        }

        [Fact]
        public void ExploringUploadsOnlyTheExploredSquareOfTheFog()
        {
            // Fog verification is on only for this test, and finally switches it off again.
            Features.Set("MinimapFogVerify", true);
            try
            {
                long partial = MinimapFogModule.Partial, full = MinimapFogModule.Full;
                long checks = MinimapFogModule.VerifyChecks, mismatches = MinimapFogModule.VerifyMismatches;
                // Exploring a radius of 100 must cause one partial upload, no full one, and one
                // verify check with no mismatch.
                Minimap.instance.Explore(new Vector3(-3000f, 0f, 2000f), 100f);
                Assert.Equal(partial + 1, MinimapFogModule.Partial);
                Assert.Equal(full, MinimapFogModule.Full);
                Assert.Equal(checks + 1, MinimapFogModule.VerifyChecks);
                Assert.Equal(mismatches, MinimapFogModule.VerifyMismatches);
            }
            finally
            {
                Features.Set("MinimapFogVerify", false);
            }
        }

        [Fact]
        public void ThePlayersNewNavmeshTilesComeFirstAndAFarCoresTilesAreCapped()
        {
            // the far point's area (World/Far.cs) is a capped far core once it sleeps: nobody watches it for a while
            for (int i = 0; i < 200 && !FarNavmeshCapModule.IsFarCore(GameWorld.FarPoint); i++) GameWorld.RunFrames(1, 1f);
            Assert.True(FarNavmeshCapModule.IsFarCore(GameWorld.FarPoint), "the far point's area does not sleep");
            // New tiles in the far core are asked for first, then a new one by the player.
            Pathfinding.instance.PokeArea(GameWorld.FarPoint + new Vector3(192f, 0f, 0f), 64f);
            Pathfinding.instance.PokeArea(GameWorld.Walker.transform.position + new Vector3(0f, 0f, 160f), 16f);
            long nearNew = FarNavmeshCapModule.NearNewBuilds, farNew = FarNavmeshCapModule.FarNewBuilds;
            // Up to ten frames for the player's tile to build. FarNewBuilds unchanged shows the
            // far core's earlier request did not go first.
            for (int i = 0; i < 10 && FarNavmeshCapModule.NearNewBuilds == nearNew; i++) GameWorld.RunFrames(1);
            Assert.True(FarNavmeshCapModule.NearNewBuilds > nearNew);
            Assert.Equal(farNew, FarNavmeshCapModule.FarNewBuilds);

            long farBuilds = FarNavmeshCapModule.FarBuilds, capped = FarNavmeshCapModule.CappedSeen;
            // Over 60 frames the far core gets at most one build, and CappedSeen rising shows the
            // cap held its requests back. Its new tile must still be built eventually.
            GameWorld.RunFrames(60);
            Assert.True(FarNavmeshCapModule.FarBuilds <= farBuilds + 1);
            Assert.True(FarNavmeshCapModule.CappedSeen > capped);
            HostFixture.RunUntil(() => FarNavmeshCapModule.FarNewBuilds > farNew, 300);
        }
    }
}
