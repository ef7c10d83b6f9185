/*
 * DorlaVan's modules keep static counters that keep counting across every test on the one host, so
 * most tests here read a counter first and assert on how far it moved over a few frames. Some
 * tests also check a result the game computes itself, such as slot contents or HUD text. Tests
 * that add objects, insert into the game's lists or change Time and feature settings undo it in
 * finally blocks. Where Unity's deferred destroy must take effect before the next test, they also
 * run a frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DorlaVan.Engine;
using DorlaVan.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DorlaVan.Tests
{
    // The updater, AI, allocation, timer and sound modules, each through the game's own calls in the host's world.
    [Collection("host")]
    public class LifeTests
    {
        private readonly HostFixture _host;

        /// <summary>
        /// xUnit supplies the collection's single HostFixture instance here.
        /// </summary>
        public LifeTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Reads a long-typed counter of AllocFixesModule by member name, for the before and after
        /// readings below.
        /// </summary>
        private static long Alloc(string member) { return GameWorld.LifeStat<long>("AllocFixesModule", member); }

        [Fact]
        public void CookingStationKeysAreCachedAndAgreeWithTheGame()
        {
            // Both counters are read before acting. Checks must rise, showing the cached keys were
            // compared with the game's, while mismatches stay where they were.
            long checks = Alloc("VerifyChecks"), mismatches = Alloc("VerifyMismatches");
            CookingStation station = GameWorld.LifeCookingStation;
            // The free slot is taken before AddItem, so the read below looks at the slot the item
            // is expected to fill.
            int slot = station.GetFreeSlot();
            Assert.True(station.AddItem("RawFish"));
            station.GetSlot(slot, out string item, out float cooked, out int status);
            Assert.Equal("RawFish", item);
            Assert.True(Alloc("VerifyChecks") > checks);
            Assert.Equal(mismatches, Alloc("VerifyMismatches"));
        }

        [Fact]
        public void HudTextsAreCachedAndAgreeWithTheGame()
        {
            // Five HUD counters are snapshotted. The two frames give the HUD at least one update,
            // in which each of them must grow.
            long cached = UiAllocModule.Cached, health = UiAllocModule.HealthTexts, food = UiAllocModule.FoodTexts;
            long stacks = UiAllocModule.InventoryTexts, icons = UiAllocModule.IconTexts;
            GameWorld.RunFrames(2);
            Assert.True(UiAllocModule.Cached > cached);
            Assert.True(UiAllocModule.HealthTexts > health && UiAllocModule.FoodTexts > food);
            Assert.True(UiAllocModule.InventoryTexts > stacks && UiAllocModule.IconTexts > icons);
            // The health text must match the game's own formatting, with health rounded up: 37.2
            // health reads "38".
            Assert.Equal(Mathf.CeilToInt(Player.m_localPlayer.GetHealth()).ToString(), Hud.instance.m_healthText);
            Assert.Equal(0, UiAllocModule.VerifyMismatches);
        }

        // A Unity object that counts the Object.Equals calls made on it.
        private sealed class EqualsProbe : MonoBehaviour, IMonoUpdater
        {
            /// <summary>
            /// Static, so it counts calls on any probe; the test zeroes it just before the destroy
            /// it measures.
            /// </summary>
            public static int Calls;
            /// <summary>
            /// Counts the call, then defers to the base so equality itself is unchanged.
            /// </summary>
            public override bool Equals(object other) { Calls++; return base.Equals(other); }
            public override int GetHashCode() { return base.GetHashCode(); }
        }

        [Fact]
        public void ADestroyedCreatureLeavesTheUpdateListsByReference()
        {
            Character creature = GameWorld.MakeCreature(new Vector3(30f, 0f, -30f), "Club");
            BaseAI mind = creature.GetComponent<BaseAI>();
            // The probe goes first in Character.Instances. A removal that searched the list with
            // Equals would call the probe's Equals before reaching the creature, so a zero count
            // shows removal went by reference.
            var probe = new GameObject("probe").AddComponent<EqualsProbe>();
            // One frame lets the new creature register before it is destroyed.
            GameWorld.RunFrames(1);
            Character.Instances.Insert(0, probe);
            try
            {
                EqualsProbe.Calls = 0;
                Object.Destroy(creature.gameObject);
                // Unity destroys at the end of the frame, so one frame must pass before the lists
                // are checked.
                GameWorld.RunFrames(1);
                Assert.DoesNotContain(Character.Instances, u => ReferenceEquals(u, creature));
                Assert.DoesNotContain(BaseAI.Instances, u => ReferenceEquals(u, mind));
                Assert.Equal(0, EqualsProbe.Calls);
            }
            finally
            {
                // Takes the probe back out by reference and destroys it, so later tests see the
                // lists without it.
                Character.Instances.RemoveAll(u => ReferenceEquals(u, probe));
                Object.Destroy(probe.gameObject);
            }
        }

        [Fact]
        public void AiTicksAreSpreadOverTheStepsAndFarAisThinkLessOften()
        {
            // Peaks are reset so that MaxPass reflects only the 30 frames below.
            AiStaggerModule.ResetPeaks();
            long thinks = AiStaggerModule.FarThinks, skipped = AiStaggerModule.FarSkipped;
            GameWorld.RunFrames(30);
            Assert.True(AiStaggerModule.StaggerActive);
            // The busiest step ran at least one AI but fewer than MaxGamePass, so ticks were
            // spread over steps.
            Assert.InRange(AiStaggerModule.MaxPass, 1, AiStaggerModule.MaxGamePass - 1);
            Assert.True(AiStaggerModule.FarThinks > thinks);
            // Skips must be at least twice the thinks over the same frames. For example, 10 new
            // far thinks need 20 or more new skips, so a far AI thinks at most one step in three
            // on average.
            Assert.True(AiStaggerModule.FarSkipped - skipped >= 2 * (AiStaggerModule.FarThinks - thinks));
        }

        [Fact]
        public void TheSlowUpdaterVisitsThePlayersAreaFirstAndKeepsToItsBudget()
        {
            List<Plant> far = GameWorld.AddFarCrops(1000, 1000f);
            try
            {
                // Sixty frames, one second at the default 1/60 s, let both the near cycle and the
                // full cycle complete and report.
                GameWorld.RunFrames(60);
                float near = GameWorld.LifeStat<float>("SlowUpdaterBudgetModule", "NearCycle");
                // The full-pass bound below uses integer division. With 1234 instances, 1234 / 100
                // is 12 frames, so the full pass must take at least 12 / 60 = 0.2 s.
                float all = GameWorld.LifeStat<float>("SlowUpdaterBudgetModule", "AllCycle");
                // The near cycle must take 0.1 to 0.2 s, which is 6 to 12 frames at 1/60 s.
                Assert.InRange(near, 0.1f, 0.2f);
                // 100 visits a frame: the full pass takes a frame for each hundred objects
                Assert.True(all >= SlowUpdate.GetAllInstaces().Count / 100 / 60f, $"full pass {all} s");
                // The near set must hold fewer objects than one frame's 100 visits.
                Assert.True(GameWorld.LifeStat<int>("SlowUpdaterBudgetModule", "NearCount") < 100);
            }
            finally
            {
                // Destroy is deferred, so a frame runs to remove the crops before the next test.
                foreach (Plant p in far) Object.Destroy(p.gameObject);
                GameWorld.RunFrames(1);
            }
        }

        [Fact]
        public void CropsKeepGrowingWhenTheSlowUpdatersCycleIsLong()
        {
            // 700 crops at 100 visits a frame of 2 s: every crop is visited once in 14 s or more, and needs
            // 30 s or more to grow, so it grows on a later visit than its first.
            List<Plant> crops = GameWorld.AddFarCrops(700, 30f);
            // The Time settings are saved to be put back in finally, since every later test shares
            // them.
            float maxDelta = Time.maximumDeltaTime, fixedDelta = Time.fixedDeltaTime, longest = 0f;
            // Raising maximumDeltaTime lets each 2 s frame count in full rather than being
            // clamped.
            Time.maximumDeltaTime = 2f;
            Time.fixedDeltaTime = 0.5f;
            // the far crops stand in a far area of DorlaVan's, whose awake core it hands the near pass (Far.SlowVisibleNear)
            Features.Set("Far.SlowVisibleNear", false);
            try
            {
                // Sixty 2 s frames are 120 s of game time, four times the 30 s a crop needs.
                for (int i = 0; i < 60; i++)
                {
                    GameWorld.RunFrames(1, 2f);
                    // Keeps the longest full pass seen, since a single reading may come from a
                    // shorter pass.
                    longest = Math.Max(longest, GameWorld.LifeStat<float>("SlowUpdaterBudgetModule", "AllCycle"));
                }
            }
            finally
            {
                Time.maximumDeltaTime = maxDelta;
                Time.fixedDeltaTime = fixedDelta;
                Features.Set("Far.SlowVisibleNear", true);
            }
            Assert.True(longest > 10f, $"the longest full pass took {longest} s");
            // Unity's == null is true for a destroyed object, so every crop must be gone.
            Assert.All(crops, c => Assert.True(c == null, "a crop stopped growing"));
        }

        [Fact]
        public void FireplaceTimersRunAtSpreadPhases()
        {
            long jittered = TimerJitterModule.Jittered;
            var fires = Enumerable.Range(0, 4).Select(i => GameWorld.AddFireplace(new Vector3(-8f + 4f * i, 0f, 16f))).ToList();
            GameWorld.RunFrames(40, 0.1f);
            // Over 40 frames of 0.1 s, 4 s in all, the jitter counter must rise by exactly eight.
            Assert.Equal(jittered + 8, TimerJitterModule.Jittered);
            // Each phase is lastTime modulo 2 s, counted in tenths. A lastTime of 13.47 gives
            // 1.47, then 14.7, rounded to 15. At least three of the four fireplaces must differ.
            var phases = fires.Select(f => Mathf.Round(Mathf.Repeat(f.GetComponent<ZNetView>().GetZDO().GetFloat("lastTime"), 2f) * 10f));
            Assert.True(phases.Distinct().Count() >= 3, string.Join(" ", phases));
        }

        [Fact]
        public void BuildingPiecesHearTheTerrainThroughOneRegistry()
        {
            // Three pieces 2 m apart at z 14, followed by a frame in which they register.
            for (int i = 0; i < 3; i++) GameWorld.AddPiece(new Vector3(2f * i, 0f, 14f));
            GameWorld.RunFrames(1);
            // Every piece on the host's heightmap counts, not only the three new ones, since each
            // should hear the rebuild.
            int live = Object.FindObjectsOfType<WearNTear>().Count(p => Heightmap.FindHeightmap(p.transform.position) == GameWorld.LifeHeightmap);
            long calls = DelegateFanoutModule.Calls;
            GameWorld.LifeHeightmap.RebuildCollisionMesh();
            // One call per live piece means the rebuild reached each piece exactly once.
            Assert.Equal(live, DelegateFanoutModule.Calls - calls);
            var field = typeof(Heightmap).GetField("m_clearConnectedWearNTearCache", BindingFlags.Instance | BindingFlags.NonPublic);
            // The heightmap's delegate holds a single handler, the shared registry, rather than
            // one handler per piece.
            Assert.Single(((Delegate)field.GetValue(GameWorld.LifeHeightmap)).GetInvocationList());
        }

        [Fact]
        public void NoEffectAreaHereIsAnsweredFromTheGrid()
        {
            // A frame first, so the grid reflects the current effect areas.
            GameWorld.RunFrames(1);
            long proven = AreaIndexModule.Proven, fallbacks = AreaIndexModule.Fallbacks;
            // No fire stands 300 m behind the origin, and the grid alone must prove it, counted as
            // one Proven.
            Assert.Null(EffectArea.IsPointInsideArea(new Vector3(0f, 0f, -300f), EffectArea.Type.Fire, 1f));
            Assert.Equal(proven + 1, AreaIndexModule.Proven);
            Vector3 fire = GameWorld.LifeFireplaces.First(f => f != null).transform.position;
            // At a fireplace with radius 0, the grid cannot settle the answer, so the game's own
            // search answers, counted as one Fallback.
            Assert.NotNull(EffectArea.IsPointInsideArea(fire, EffectArea.Type.Fire, 0f));
            Assert.Equal(fallbacks + 1, AreaIndexModule.Fallbacks);
        }

        [Fact]
        public void FarAndDuplicateFootstepsAreCulled()
        {
            // Counts ZSFX objects in the scene, one per played sound.
            int Sounds() { return Object.FindObjectsOfType<ZSFX>().Length; }
            long culled = FootstepCullModule.StepsCulled, skipped = FootstepCullModule.OwnerOnlySkipped;

            int before = Sounds();
            // A far creature's step is culled: it is counted, and no sound is added.
            GameWorld.LifeStep(GameWorld.LifeFarCreatures.First(c => c != null), false);
            Assert.Equal(culled + 1, FootstepCullModule.StepsCulled);
            Assert.Equal(before, Sounds());

            // A creature 3 m from the player is heard, adding one sound.
            GameWorld.LifeStep(GameWorld.MakeCreature(Player.m_localPlayer.transform.position + new Vector3(3f, 0f, 0f), "Club"), false);
            Assert.Equal(before + 1, Sounds());

            // The remote creature's step, passed true, counts as an owner-only skip yet still
            // sounds, bringing the total to two above the start.
            GameWorld.LifeStep(GameWorld.LifeRemoteCreature, true);
            Assert.Equal(skipped + 1, FootstepCullModule.OwnerOnlySkipped);
            Assert.Equal(before + 2, Sounds());
        }
    }
}
