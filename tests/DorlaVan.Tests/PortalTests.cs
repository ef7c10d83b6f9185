/*
 * The server and quality tests start the example in a process of their own, with a fresh temp
 * folder, and assert on what it prints and on the config files it leaves. The startup, camera and
 * dump tests read the shared host's log, Harmony patches, window shots and dump files. Player
 * position, the dump key and the dump frame changed in the host are restored in finally.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DorlaVan.Engine;
using DorlaVan.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DorlaVan.Tests
{
    [Collection("host")]
    public class PortalTests
    {
        /// <summary>
        /// Takes the fixture only because the collection supplies it; nothing here keeps it.
        /// </summary>
        public PortalTests(HostFixture host) { }

        [Fact]
        public void DorlaVanStartsToTheEndOfItsAwake()
        {
            // The log lines from DorlaVan's loading line up to the end of chainloader startup,
            // covering the plugin's own start.
            var start = HostFixture.Log().SkipWhile(l => !l.Contains("Loading [DorlaVan 1")).TakeWhile(l => !l.Contains("Chainloader startup complete"));
            Assert.DoesNotContain(start, l => l.StartsWith("[Error") || l.StartsWith("[Warning"));
            // Each of these three game methods must carry a patch owned by DorlaVan's Harmony id.
            Assert.Contains("valheim.dorlavan", Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDOMan), "CreateSyncList")).Owners);
            Assert.Contains("valheim.dorlavan", Harmony.GetPatchInfo(AccessTools.Method(typeof(TeleportWorld), "Awake")).Owners);
            Assert.Contains("valheim.dorlavan", Harmony.GetPatchInfo(AccessTools.Method(typeof(Attack), "DoMeleeAttack")).Owners);
            // Each key is looked up in the Engine section of the features config.
            foreach (string key in new[] { "Win.Tiers", "Far.V2", "Grass.Targeted" })
                Assert.NotNull(Features.Config[new ConfigDefinition("Engine", key)]);
            // The first portal's window draws with the PortalWindow shader.
            Assert.Equal("PortalWindow", GameWorld.WindowOf(GameWorld.Portals[0]).Material.shader.name);
        }

        [Fact]
        public void ADedicatedServerStopsAfterPortalServerAndTheRetiredKeysAreDropped()
        {
            string work = Path.Combine(Path.GetTempPath(), "dorlavan-server-" + System.Guid.NewGuid().ToString("N"));
            string config = Path.Combine(work, "BepInEx", "config");
            Directory.CreateDirectory(config);
            // A config holding two keys the plugin no longer reads, written before the server
            // starts.
            File.WriteAllText(Path.Combine(config, "valheim.dorlavan.cfg"), "[Render]\n\nScale = 1\n\n[Distance]\n\nMaxRemoteAreas = 2\n");

            string output = HostFixture.RunExample("--work", work, "--server", "--frames", "2");
            // The server run must name both keys as removed and rewrite the file without them.
            Assert.Contains("Config: removed 2 key(s) of older versions that are no longer read (Render.Scale, Distance.MaxRemoteAreas)", output);
            Assert.Contains("DorlaVan on a dedicated server", output);
            // A dedicated server prints nothing about window quality or portal windows.
            Assert.DoesNotContain("Window.Quality", output);
            Assert.DoesNotContain("portal window f", output);
            Assert.DoesNotContain("MaxRemoteAreas", File.ReadAllText(Path.Combine(config, "valheim.dorlavan.cfg")));
        }

        [Fact]
        public void TheWindowCameraLooksOutOfTheFarPortalAndTheNearWindowShowsItsPicture()
        {
            Transform player = Player.m_localPlayer.transform;
            Vector3 start = player.position;
            try
            {
                // Two frames so that a shot exists before the move.
                GameWorld.RunFrames(2);
                GameWorld.WindowShot before = GameWorld.WindowShots.Last();
                // Moves the player 0.6 m along x, then runs one frame for a new shot.
                player.position = start + new Vector3(0.6f, 0f, 0f);
                GameWorld.RunFrames(1);
                GameWorld.WindowShot shot = GameWorld.WindowShots.Last();

                // The last shot must come from this frame, not an earlier one.
                Assert.Equal(Time.frameCount, shot.Frame);
                // it looks out of the far portal, from the eye's offset from the near one turned by the angle between
                // the two (the way into the near portal turned to the way out of the far one; their feet are their places)
                ZDO near = GameWorld.Portals[0], far = GameWorld.Portals[1];
                // If the near portal faces +z and the far one faces +x, the near back is -z and
                // the far forward is +x, so turn is a quarter turn about the vertical. An eye 2 m
                // in front of the near portal then stands 2 m behind the far one.
                Quaternion turn = Quaternion.FromToRotation(near.GetRotation() * Vector3.back, far.GetRotation() * Vector3.forward);
                Transform eye = GameWorld.MainCamera.transform;
                Vector3 at = far.GetPosition() + turn * (eye.position - near.GetPosition()), look = turn * eye.rotation * Vector3.forward;
                // The camera must stand within 1 mm of the place the portals give.
                Assert.True(Vector3.Distance(at, shot.Position) < 1e-3f, $"the window camera stands at {shot.Position:F3}, the portals say {at:F3}");
                // The camera must look within 0.01° of the eye's rotation turned the same way.
                Assert.True(Quaternion.Angle(turn * eye.rotation, shot.Rotation) < 0.01f,
                    $"the window camera looks along {shot.Rotation * Vector3.forward:F3}, the portals say {look:F3}");
                // The 0.6 m step must move the camera by more than 5 cm.
                Assert.True(Vector3.Distance(before.Position, shot.Position) > 0.05f, "moving the player moves the window camera");
                Assert.True(shot.Shown);
                // the portal without a partner has none
                Assert.Null(GameWorld.WindowOf(GameWorld.Portals[2]));
            }
            finally
            {
                // The player goes back to the start for later tests.
                player.position = start;
            }
        }

        [Fact]
        public void QualitySetsItsEngineSwitchesOncePerChangeAndPerformanceRendersInTiers()
        {
            string work = Path.Combine(Path.GetTempPath(), "dorlavan-quality-" + System.Guid.NewGuid().ToString("N"));
            // Runs the Performance preset for 8 frames. The output must report tiered windows, the
            // switches put in force, and that the near window shows its picture.
            string first = HostFixture.RunExample("--work", work, "--walk", "0,0", "--config", "Window.Quality=Performance", "--frames", "8");
            Assert.Contains("Window.Quality Performance: windows in tiers", first);
            Assert.Contains("window pipeline: in force: CameraSlots OwnFog GrassTargeted Tiers", first);
            Assert.Contains("the near window shows it: yes", first);

            // a switch changed alone stays as set while Quality stays
            string engine = Path.Combine(work, "BepInEx", "config", "valheim.dorlavan.engine.cfg");
            // Turns Win.AllLive on by editing the engine config directly, while Quality stays
            // Performance.
            File.WriteAllText(engine, File.ReadAllText(engine).Replace("Win.AllLive = false", "Win.AllLive = true"));
            string second = HostFixture.RunExample("--work", work, "--walk", "0,0", "--frames", "2");
            // The second run doesn't apply Quality again, so it prints no Window.Quality line.
            Assert.DoesNotContain("Window.Quality", second);
            Assert.Contains("Win.AllLive = true", File.ReadAllText(engine));
            // The file keeps AllLive as edited, and the applied-preset record stays as the first
            // run wrote it.
            Assert.Contains("WindowQualityApplied = Performance/4", File.ReadAllText(engine));
        }

        [Fact]
        public void TheDumpKeySavesTheWindowCamerasPicturesAndDetails()
        {
            ConfigEntryBase key = GameWorld.Setting("Debug", "DumpKey");
            string root = Path.Combine(Paths.BepInExRootPath, "DorlaVanDebug");
            Transform player = Player.m_localPlayer.transform;
            Vector3 start = player.position;
            // Binds the dump key so the dump can run; it is reset to None in finally.
            key.BoxedValue = new KeyboardShortcut(KeyCode.F8);
            try
            {
                // Asks for a dump on the current frame, which the next frame carries out.
                GameWorld.DumpAtFrame = GameWorld.Frame;
                GameWorld.RunFrames(1);
                // The newest dump folder, by creation time, is the one just written.
                string dir = Directory.GetDirectories(root).OrderBy(Directory.GetCreationTimeUtc).Last();
                Assert.Contains($"Dump: the window of portal_wood(Clone), 16 pictures and the camera details saved to {dir}", HostFixture.Log().Last(l => l.Contains("Dump:")));
                string[] details = File.ReadAllLines(Path.Combine(dir, "camera.txt"));
                Assert.Contains(details, l => l.StartsWith("window camera DorlaVanCamera: position " + GameWorld.WindowShots.Last().Position.ToString("F3")));
                // Layer 17's culling mask is 1 << 17, which is 0x00020000.
                Assert.Contains("layer17-InstanceRenderer.png: culling mask 0x00020000", details);
                byte[] png = File.ReadAllBytes(Path.Combine(dir, "view.png"));
                // The first four bytes must be the start of the PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));

                // too far from every window for one to render (the world's far ends load, and their windows render,
                // within 40 m): nothing to save
                player.position = start + new Vector3(0f, 0f, -60f);
                GameWorld.DumpAtFrame = GameWorld.Frame;
                GameWorld.RunFrames(1);
                Assert.EndsWith("Dump: no window rendered in view; nothing saved.", HostFixture.Log().Last(l => l.Contains("Dump:")));
                // No new folder appears: the newest is still the first dump's.
                Assert.Equal(dir, Directory.GetDirectories(root).OrderBy(Directory.GetCreationTimeUtc).Last());
            }
            finally
            {
                player.position = start;
                key.BoxedValue = new KeyboardShortcut(KeyCode.None);
                // Set to -1 so that no later frame dumps.
                GameWorld.DumpAtFrame = -1;
            }
        }
    }
}
