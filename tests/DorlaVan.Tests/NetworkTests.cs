/*
 * Spawns ZDOs near the player on the shared host, runs frames, and asserts on how far DorlaVan's
 * static counters moved or on what the game's objects and ZDOs show afterwards. Covered are the
 * ZDO change journal, the spawn and removal budget, the sector index, idle sync skipping, wear
 * passes and save snapshots. One test starts the example twice in a folder under the fixture's
 * work folder, checking that a saved world comes back. Budgets and features changed for a test are
 * restored in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorlaVan.Engine;
using DorlaVan.Example;
using UnityEngine;
using Xunit;

namespace DorlaVan.Tests
{
    [Collection("host")]
    public class NetworkTests
    {
        /// <summary>
        /// Kept for its Work folder, under which the persistence test saves a world.
        /// </summary>
        private readonly HostFixture _host;

        public NetworkTests(HostFixture host) { _host = host; }

        /// <summary>
        /// A point offset on the ground plane from the player, at the player's height.
        /// </summary>
        private static Vector3 Near(float x, float z) { return Player.m_localPlayer.transform.position + new Vector3(x, 0f, z); }

        [Fact]
        public void TheJournalRecordsAZdosLife()
        {
            // The reader is opened before the spawn so it sees the ZDO's creation. WatchAll
            // records every ZDO, so the changes are filtered by id below.
            using (var reader = new ZdoJournalReader { WatchAll = true })
            {
                // Spawned at 3000, 3000, away from the host's other objects.
                ZDO zdo = GameWorld.Spawn(GameWorld.Rock, new Vector3(3000f, 0f, 3000f));
                ZDOID id = zdo.m_uid;
                // This 70 m move must show up as MovedOut followed by MovedIn.
                zdo.SetPosition(new Vector3(3070f, 0f, 3000f));
                zdo.Set(ZDOVars.s_health, 5f);
                ZDOMan.instance.DestroyZDO(zdo);
                var changes = new List<ZdoChange>();
                // Drain fills the list with the recorded changes and reports that there were some.
                Assert.Equal(ZdoDrainResult.Changes, reader.Drain(changes));
                Assert.Equal(new[] { ZdoChangeKind.Created, ZdoChangeKind.OwnerChanged, ZdoChangeKind.MovedOut, ZdoChangeKind.MovedIn,
                    ZdoChangeKind.Changed, ZdoChangeKind.Removed, ZdoChangeKind.Destroyed }, changes.Where(c => c.Id == id).Select(c => c.Kind));
            }
        }

        [Fact]
        public void SpawnBudgetSpreadsMakingAndRemovingOverFrames()
        {
            // The budgets are saved first and restored in finally, as every later test shares
            // them.
            float budget = SpawnBudgetModule.BudgetMs, arrival = SpawnBudgetModule.ArrivalBudgetMs, destroy = SpawnBudgetModule.DestroyBudgetMs;
            SpawnBudgetModule.BudgetMs = SpawnBudgetModule.ArrivalBudgetMs = SpawnBudgetModule.DestroyBudgetMs = 0f; // one a frame, four removals
            // DorlaVan's far areas list their objects again every 5 s: a ZDO of theirs destroyed since (a far crop that
            // grew) and handed to one of these rocks would be kept by them until then
            GameWorld.RunFrames(16, 1f);
            // Ten rocks 4 m apart, with x from -20 to +16, 50 m ahead of the player.
            var zdos = Enumerable.Range(0, 10).Select(i => GameWorld.Spawn(GameWorld.Rock, Near(-20f + 4f * i, 50f))).ToList();
            try
            {
                long between = SpawnBudgetModule.LabCreatedBetween;
                // Runs up to 40 frames, stopping once all ten exist; no frame may add more than
                // one.
                for (int frame = 0, made = 0; frame < 40 && made < zdos.Count; frame++)
                {
                    GameWorld.RunFrames(1);
                    int now = zdos.Count(z => z.Created);
                    Assert.True(now - made <= 1, (now - made) + " made in one frame");
                    made = now;
                }
                Assert.All(zdos, z => Assert.True(z.Created));
                Assert.True(SpawnBudgetModule.LabCreatedBetween > between);

                // The GameObjects are taken before the ZDOs move 2000 m away.
                var objects = zdos.Select(GameWorld.InstanceOf).ToList();
                foreach (ZDO z in zdos) z.SetPosition(z.GetPosition() + new Vector3(0f, 0f, 2000f));
                // Runs until any rock is deactivated, for at most four frames.
                for (int frame = 0; frame < 4 && objects.All(o => o && o.activeSelf); frame++) GameWorld.RunFrames(1);
                Assert.Contains(objects, o => o);
                // Removal is spread: some rocks still exist, and those left are only deactivated.
                Assert.All(objects.Where(o => o), o => Assert.False(o.activeSelf));
                GameWorld.RunFrames(3);
                // Three frames later, every rock has been destroyed.
                Assert.All(objects, o => Assert.False(o));
            }
            finally
            {
                SpawnBudgetModule.BudgetMs = budget;
                SpawnBudgetModule.ArrivalBudgetMs = arrival;
                SpawnBudgetModule.DestroyBudgetMs = destroy;
                // Destroys the ZDOs so the rocks don't outlive the test.
                foreach (ZDO z in zdos) ZDOMan.instance.DestroyZDO(z);
            }
        }

        [Fact]
        public void TheSectorIndexAnswersWhetherAZoneHasInstances()
        {
            ZDO rock = GameWorld.Spawn(GameWorld.Rock, Near(0f, -30f));
            // Four frames let the rock be created under the normal budget.
            GameWorld.RunFrames(4);
            Assert.True(rock.Created);
            Vector2s zone = ZoneSystem.GetZone(rock.GetPosition());
            int occupied = SectorInstanceIndexModule.LabOccupied, empty = SectorInstanceIndexModule.LabEmpty;
            Assert.True(ZNetScene.instance.HaveInstanceInSector(zone));
            // A zone 40 zones away along x has no instance.
            Assert.False(ZNetScene.instance.HaveInstanceInSector(new Vector2s(zone.x + 40, zone.y)));
            // Each of the two queries counts once: one occupied, one empty.
            Assert.Equal(occupied + 1, SectorInstanceIndexModule.LabOccupied);
            Assert.Equal(empty + 1, SectorInstanceIndexModule.LabEmpty);
            ZDOMan.instance.DestroyZDO(rock);
        }

        [Fact]
        public void SyncIdleSkipsTheSyncOfObjectsThatDidNotMove()
        {
            ZDO crate = GameWorld.Spawn(GameWorld.Crate, Near(-10f, 20f));
            GameWorld.Spawn(GameWorld.Crate, Near(-14f, 20f)).SetOwner(0L); // nobody's: synced as the others' are
            // Six frames let both crates settle before the counters are read.
            GameWorld.RunFrames(6);
            long owner = SyncIdleModule.OwnerSkipped, client = SyncIdleModule.ClientSkipped;
            GameWorld.RunFrames(3);
            // After three idle frames, both the owner count and the client count of skips have
            // risen.
            Assert.True(SyncIdleModule.OwnerSkipped > owner);
            Assert.True(SyncIdleModule.ClientSkipped > client);

            Transform moved = GameWorld.InstanceOf(crate).transform;
            // A 1 m move must reach the ZDO within one frame, so skipping holds back no real move.
            moved.position += new Vector3(1f, 0f, 0f);
            GameWorld.RunFrames(1);
            Assert.Equal(moved.position, crate.GetPosition());
        }

        [Fact]
        public void WearPassesRunOnlyNearThePlayerAndInRegisteredSectors()
        {
            GameWorld.RunFrames(2);
            // Pieces in registered far sectors got snow buildup, while other far pieces stayed at
            // zero.
            Assert.All(GameWorld.RegisteredFarPieces, w => Assert.True(w.m_snowBuildup > 0f));
            Assert.All(GameWorld.OtherFarPieces, w => Assert.Equal(0f, w.m_snowBuildup));
            // NaN as the default tells an unset support value from zero, so every networked piece
            // must have had support written.
            Assert.All(GameWorld.NetworkedPieces(), w => Assert.False(float.IsNaN(w.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_support, float.NaN))));
        }

        // A player far from the origin stays through the game's removal; a second start on the same work folder loads the
        // saved world: its portals stand where the first start put them, not where a new world's would (by the player).
        [Fact]
        public void AFarPlayerStaysAndTheSavedWorldComesBackAtTheNextStart()
        {
            // Placed under the fixture's work folder, so each test run saves into a fresh one.
            string work = Path.Combine(_host.Work, "saved-world");
            // The first run starts the player at 200,0, walks there for 20 frames, then saves.
            string first = HostFixture.RunExample("--work", work, "--player", "200,0", "--walk", "200,0", "--frames", "20", "--save");
            Assert.Contains("player at 200,0", first);
            // The second run on the same folder gives no player position and must load the save.
            string second = HostFixture.RunExample("--work", work, "--walk", "0,0", "--frames", "2");
            // Returns the first line with the given start; First throws if there is none, failing
            // the test.
            string Line(string output, string start) { return output.Split('\n').First(l => l.StartsWith(start)); }
            // The network line must report loading at least one ZDO, with the count written
            // without a leading zero.
            Assert.Matches(@"^network: world Dorla \([1-9][0-9]* ZDOs loaded from its save\)", Line(second, "network: "));
            // The part before the first colon of portal 0's line must be the same in both runs.
            Assert.Equal(Line(first, "portal 0 ").Split(':')[0], Line(second, "portal 0 ").Split(':')[0]);
            Assert.Contains("resets 1)", Line(first, "zdo journal: "));
            Assert.Contains("resets 2)", Line(second, "zdo journal: ")); // the new session's and the load's
        }

        [Fact]
        public void SaveSnapshotServesTheGamesSaveOfTheWorldAndTheProfile()
        {
            Features.Set("SaveVerify", true); // the game's own save path runs beside the module's, and the bytes are compared
            try
            {
                // Counters before the saves. Each save adds one world snapshot, one async profile
                // save and one verify run for each of world and profile, so two saves add two of
                // each.
                long snapshots = SaveSnapshotModule.WorldSnapshots, served = SaveSnapshotModule.ServeCalls, profiles = SaveSnapshotModule.ProfileAsyncSaves;
                long worlds = SaveSnapshotModule.VerifyWorldRuns, profileFiles = SaveSnapshotModule.VerifyProfileRuns;
                GameWorld.SaveGame();
                string report = GameWorld.SaveGame();
                Assert.Equal(snapshots + 2, SaveSnapshotModule.WorldSnapshots);
                // ServeCalls only has to rise, by any amount.
                Assert.True(SaveSnapshotModule.ServeCalls > served);
                Assert.Equal(profiles + 2, SaveSnapshotModule.ProfileAsyncSaves);
                Assert.Equal(worlds + 2, SaveSnapshotModule.VerifyWorldRuns);
                Assert.Equal(profileFiles + 2, SaveSnapshotModule.VerifyProfileRuns);
                Assert.Equal(0, SaveSnapshotModule.VerifyWorldMismatches + SaveSnapshotModule.VerifyProfileMismatches);
                string path = Game.instance.GetPlayerProfile().GetPath();
                // After the profile save, its .old file exists and no .new file is left; the
                // report is shown on failure.
                Assert.True(File.Exists(path + ".old") && !File.Exists(path + ".new"), report);
                Assert.Contains("main.chunks (True)", report);
                Assert.Contains("reads back True", report);
            }
            finally
            {
                // Verification is turned off again, since other tests save without it.
                Features.Set("SaveVerify", false);
            }
        }
    }
}
