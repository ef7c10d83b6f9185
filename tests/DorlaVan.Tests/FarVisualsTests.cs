/*
 * Checks what portal windows draw and what the game camera keeps for itself: the far end's weather
 * and fog, mist, reflection probe, grass, fog buffers, sun shafts and occlusion, shield domes,
 * proxies of far objects, hiding of far ground, the present-wait markers and the camera-less
 * virtual window. Most checks read a DorlaVan counter through GameWorld.Lab, run one or more
 * frames, and require the counter to have grown. Settings and features that are switched off are
 * switched back on in finally, because every class in the host collection shares one game. Window
 * cameras are told apart by asking the internal PortalSystem singleton.
 */
using System.Linq;
using DorlaVan.Engine;
using DorlaVan.Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Xunit;

namespace DorlaVan.Tests
{
    // The far end as the first linked pair's window shows it (World/FarVisuals.cs): the zone around the far portal
    // forces Misty there, the player's own is Clear.
    [Collection("host")]
    public class FarVisualsTests
    {
        public FarVisualsTests(HostFixture host) { }

        /// <summary>
        /// The static Instance field of DorlaVan.PortalSystem, found through the assembly that
        /// holds PortalWindow.
        /// </summary>
        private static object System => AccessTools.Field(typeof(PortalWindow).Assembly.GetType("DorlaVan.PortalSystem"), "Instance").GetValue(null);

        private static Camera[] WindowCameras()
        {
            object system = System;
            // Keeps only the active cameras that PortalSystem's IsWindowCamera accepts.
            return Object.FindObjectsOfType<Camera>().Where(c => (bool)AccessTools.Method(system.GetType(), "IsWindowCamera").Invoke(system, new object[] { c })).ToArray();
        }

        [Fact]
        public void TheWindowRendersWithTheFarEndsEnvironmentAndTheGameCameraWithItsOwnAfterIt()
        {
            GameWorld.RunFrames(2);
            (_, GameWorld.EnvShot window, GameWorld.EnvShot game) = GameWorld.EnvShots.Last(e => e.Portal == "portal 0");
            // The shot must come from this frame, not from an earlier one.
            Assert.Equal(Time.frameCount, window.Frame);
            Assert.Equal("Misty", window.Applied);
            // Compared to five decimal places.
            Assert.Equal(GameWorld.FarEnv.m_fogDensityNight, window.FogDensity, 5);
            Assert.True(window.RainShown, "the far end's rain is drawn in the window");
            // The rain must lie behind the far portal's plane (negative signed distance) and
            // within 4 m of its centre.
            Assert.True(GameWorld.CrossFar.SignedDistance(window.RainAt) < 0f && Vector3.Distance(window.RainAt, GameWorld.CrossFar.Center) < 4f,
                $"the rain stands where the player would at the far end: {window.RainAt}");
            Assert.Equal("DorlaVanSkyAlpha", window.SkyAlpha.name);
            Assert.Null(game.Applied);
            Assert.Equal("Clear", game.Game);
            Assert.Equal(GameWorld.ClearEnv.m_fogDensityNight, game.FogDensity, 5);
            Assert.False(game.RainShown);
            // The game camera keeps the DepthCamera's own texture, while the window gets
            // DorlaVanSkyAlpha.
            Assert.Equal(Object.FindFirstObjectByType<DepthCamera>().m_texture, game.SkyAlpha);
            // After the window's render, the game's fog colour is back in RenderSettings.
            Assert.Equal(game.Fog, RenderSettings.fogColor);

            // With FarWeather off, the window must keep the player's Clear fog and apply nothing.
            GameWorld.Setting("Distance", "FarWeather").BoxedValue = false;
            try
            {
                GameWorld.RunFrames(1);
                GameWorld.EnvShot off = GameWorld.EnvShots.Last(e => e.Portal == "portal 0").Window;
                Assert.Equal(Time.frameCount, off.Frame);
                Assert.Null(off.Applied);
                Assert.Equal(GameWorld.ClearEnv.m_fogDensityNight, off.FogDensity, 5);
            }
            finally { GameWorld.Setting("Distance", "FarWeather").BoxedValue = true; }
        }

        [Fact]
        public void AFarEndsWindowShowsTheMistKeptThereAndItsReflectionProbe()
        {
            GameWorld.RunFrames(2);
            (_, GameWorld.EnvShot window, GameWorld.EnvShot game) = GameWorld.EnvShots.Last(e => e.Portal == "far pair 0");
            Assert.Equal(Time.frameCount, window.Frame);
            // The window hides the game's mist and shows a copy placed at the far end, while the
            // game shows only its own mist.
            Assert.True(window.MistCopyShown, "the copy of the game's mist at the far place");
            Assert.False(window.OwnMistShown, "instead of the game's own");
            Assert.True(game.OwnMistShown && !game.MistCopyShown);
            Vector3 far = GameWorld.FarPairs[0].Far.GetPosition();
            // Any ParticleMist other than the game's own is the copy.
            Assert.Contains(Object.FindObjectsOfType<ParticleMist>(), m => m.gameObject != GameWorld.Mist);
            // The probe must stand within 64 m of the far portal on the XZ plane.
            Assert.Contains(Object.FindObjectsOfType<ReflectionProbe>(), p => Utils.DistanceXZ(p.transform.position, far) < 64f);
        }

        [Fact]
        public void GrassIsSubmittedToTheWindowCamerasAndGrownAroundTheFarPoint()
        {
            // Both counters are taken before the frame and must grow during it.
            long batches = GameWorld.Lab("DorlaVan.FarGrassSubmit", "LabBatches"), instances = Graphics.instanceCount;
            GameWorld.RunFrames(1);
            Assert.True(GameWorld.Lab("DorlaVan.FarGrassSubmit", "LabBatches") > batches);
            Assert.True(Graphics.instanceCount > instances);

            // the grass behind the far portal is grown there, also out of the player's own reach
            System.Func<bool> beyond = () => ((System.Collections.IDictionary)AccessTools.Field(typeof(ClutterSystem), "m_patches").GetValue(GameWorld.Clutter))
                .Keys.Cast<Vector2Int>().Select(GameWorld.Clutter.GetVegPatchCenter).Any(c => GameWorld.CrossFar.SignedDistance(c) < 0f
                    && Utils.DistanceXZ(c, Player.m_localPlayer.transform.position) > GameWorld.Clutter.m_distance + GameWorld.Clutter.m_grassPatchSize);
            // Waits up to 60 frames for such a patch to appear.
            for (int i = 0; i < 60 && !beyond(); i++) GameWorld.RunFrames(1);
            Assert.True(beyond());
        }

        [Fact]
        public void TheWindowCamerasFogThemselvesWithTheGamesFog()
        {
            long own = GameWorld.Lab("DorlaVan.FogCommandBuffer", "LabOwn");
            GameWorld.RunFrames(1);
            Assert.True(GameWorld.Lab("DorlaVan.FogCommandBuffer", "LabOwn") > own);
            // A window camera carries the "DorlaVan slot fog" buffer after its opaque image
            // effects.
            Assert.Contains(WindowCameras(), c => c.GetCommandBuffers(CameraEvent.AfterImageEffectsOpaque).Any(b => b.name == "DorlaVan slot fog"));

            GameWorld.Setting("Window", "Fog").BoxedValue = false;
            try
            {
                // With Fog off, the counter for frames without the buffer grows instead, and no
                // window camera keeps the buffer.
                long none = GameWorld.Lab("DorlaVan.FogCommandBuffer", "LabNone");
                GameWorld.RunFrames(1);
                Assert.True(GameWorld.Lab("DorlaVan.FogCommandBuffer", "LabNone") > none);
                Assert.DoesNotContain(WindowCameras(), c => c.GetCommandBuffers(CameraEvent.AfterImageEffectsOpaque).Any(b => b.name == "DorlaVan slot fog"));
            }
            finally { GameWorld.Setting("Window", "Fog").BoxedValue = true; }
        }

        [Fact]
        public void TheGamesSunShaftsAndOcclusionReachTheWindow()
        {
            // Made and reused textures are summed, so the count grows whether the occlusion pass
            // makes new textures or reuses old ones.
            long textures = GameWorld.Lab("DorlaVan.WindowTextures", "LabMade") + GameWorld.Lab("DorlaVan.WindowTextures", "LabReused");
            GameWorld.RunFrames(1);
            Assert.True(GameWorld.Lab("DorlaVan.WindowTextures", "LabMade") + GameWorld.Lab("DorlaVan.WindowTextures", "LabReused") > textures,
                "the occlusion ran in the window renders");
            // The occlusion on a window camera runs at intensity 0.6; the comparison is exact.
            Assert.Contains(WindowCameras(), c => c.TryGetComponent(out AmplifyOcclusionEffect ao) && ao.Intensity == 0.6f);

            // the game's effect runs again with the sun where the window shows it, and the two are mixed
            SunShafts shafts = GameWorld.MainCamera.GetComponent<SunShafts>();
            // WindowSun fills the two out parameters in slots 1 and 2 of this array.
            var sun = new object[] { shafts, null, null };
            Assert.True((bool)AccessTools.Method(System.GetType(), "WindowSun").Invoke(System, sun));
            Matrix4x4 pair = PortalMath.Pair(GameWorld.CrossNear, GameWorld.CrossFar);
            // The sun the window uses is the game's sun carried back through the inverse of the
            // near-to-far portal matrix, to within 0.1.
            Assert.True(Vector3.Distance(pair.inverse.MultiplyPoint3x4(shafts.sunTransform.position), (Vector3)sun[1]) < 0.1f);
            // With the window sun set, one call of the effect makes 3 blits; with SunShafts off it
            // makes 1.
            Assert.Equal(3, Blits(shafts));

            GameWorld.Setting("Window", "SunShafts").BoxedValue = false;
            GameWorld.Setting("Window", "AmbientOcclusion").BoxedValue = false;
            try
            {
                GameWorld.RunFrames(1);
                // The first frame lets the settings take effect, and the counter is read after it;
                // the second frame must add no textures.
                textures = GameWorld.Lab("DorlaVan.WindowTextures", "LabMade") + GameWorld.Lab("DorlaVan.WindowTextures", "LabReused");
                GameWorld.RunFrames(1);
                Assert.Equal(1, Blits(shafts));
                Assert.Equal(textures, GameWorld.Lab("DorlaVan.WindowTextures", "LabMade") + GameWorld.Lab("DorlaVan.WindowTextures", "LabReused"));
            }
            finally
            {
                GameWorld.Setting("Window", "SunShafts").BoxedValue = true;
                GameWorld.Setting("Window", "AmbientOcclusion").BoxedValue = true;
            }
        }

        [Fact]
        public void TheWindowCamerasDrawTheShieldDomesThatReachThem()
        {
            long passes = GameWorld.Lab("DorlaVan.FarShieldDome", "LabWindowPasses");
            GameWorld.RunFrames(1);
            Assert.True(GameWorld.Lab("DorlaVan.FarShieldDome", "LabWindowPasses") > passes);
            Assert.Contains(WindowCameras(), c => c.GetCommandBuffers(CameraEvent.BeforeImageEffects).Any(b => b.name == "DorlaVan window shield domes"));
            // what the pass draws: the world's one dome, 8 m before the far portal and 1 m up, of 4 m
            System.Type shield = HostFixture.Dv("FarShieldDome");
            float count = ((Material)AccessTools.Field(shield, "s_windowMat").GetValue(null)).GetFloat(Shader.PropertyToID("_DomeCount"));
            ShieldDomeImageEffect.ShieldDome dome = default;
            // The readback fills `dome` with the first entry of the buffer the window pass uses.
            AsyncGPUReadback.Request((ComputeBuffer)AccessTools.Field(shield, "s_buffer").GetValue(null), r => dome = r.GetData<ShieldDomeImageEffect.ShieldDome>()[0]);
            Vector3 at = GameWorld.Portals[1].GetPosition() + GameWorld.Portals[1].GetRotation() * Vector3.forward * 8f + Vector3.up;
            Assert.True(count == 1f && Vector3.Distance(dome.position, at) < 1e-3f && dome.radius == 4f,
                $"the window draws {count} dome(s), the first at {dome.position:F2} of {dome.radius} m; the world's stands at {at:F2}");

            var domes = GameWorld.MainCamera.GetComponent<ShieldDomeImageEffect>();
            var all = (ShieldDomeImageEffect.ShieldDome[])AccessTools.Field(typeof(ShieldDomeImageEffect), "m_shieldDomes").GetValue(domes);
            // With no domes in the game, a frame must add no window passes; the game's array is
            // put back in finally.
            domes.SetShieldDomes(new ShieldDomeImageEffect.ShieldDome[0]);
            try
            {
                passes = GameWorld.Lab("DorlaVan.FarShieldDome", "LabWindowPasses");
                GameWorld.RunFrames(1);
                Assert.Equal(passes, GameWorld.Lab("DorlaVan.FarShieldDome", "LabWindowPasses"));
            }
            finally { domes.SetShieldDomes(all); }
        }

        /// <summary>
        /// Runs SunShafts' OnRenderImage once on two 64×64 HDR temporary textures and returns how
        /// many blits it made; both textures are released before returning.
        /// </summary>
        private static long Blits(SunShafts shafts)
        {
            var source = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.DefaultHDR);
            var destination = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.DefaultHDR);
            long before = Graphics.blitCount;
            AccessTools.Method(typeof(SunShafts), "OnRenderImage").Invoke(shafts, new object[] { source, destination });
            RenderTexture.ReleaseTemporary(source);
            RenderTexture.ReleaseTemporary(destination);
            return Graphics.blitCount - before;
        }


        /// <summary>
        /// TryGet is called with null in the out slot, and only its bool result is used.
        /// </summary>
        private static bool Proxied(ZDO zdo) => (bool)AccessTools.Method(HostFixture.Dv("FarProxies"), "TryGet").Invoke(null, new object[] { zdo, null });

        [Fact]
        public void TheFarEndsObjectsAreDrawnByTheirProxiesForTheWindowCamera()
        {
            long renders = GameWorld.Lab("DorlaVan.ProxyDraw", "LabRenders"), instances = Graphics.instanceCount;
            GameWorld.RunFrames(1);
            // All 300 stones are drawn by their proxies and have no game instance.
            Assert.Equal(300, GameWorld.FarStones.Count);
            Assert.All(GameWorld.FarStones, z => Assert.True(Proxied(z)));
            Assert.All(GameWorld.FarStones, z => Assert.Null(GameWorld.InstanceOf(z)));
            Assert.True(GameWorld.Lab("DorlaVan.ProxyDraw", "LabRenders") > renders);
            // Culling leaves between 1 and 300 instances to draw, and at least that many reach the
            // instance counter.
            Assert.InRange(GameWorld.Lab("DorlaVan.FarProxies", "LabDrawInstances"), 1, GameWorld.FarStones.Count);
            Assert.True(Graphics.instanceCount - instances >= GameWorld.Lab("DorlaVan.FarProxies", "LabDrawInstances"));
            // more than a small view: the cull and emit jobs were scheduled, and run managed without Burst's library
            Assert.StartsWith("off: ", (string)AccessTools.Field(HostFixture.Dv("ProxyDraw"), "LabBurst").GetValue(null));
        }

        [Fact]
        public void AnObjectMadeWhileItsProxyShowsTakesOverAtOnceAndIsDrainedAgain()
        {
            GameWorld.RunFrames(1);
            // Picks a stone whose proxy is visible, so creating its object meets a shown proxy.
            ZDO stone = GameWorld.FarStones.First(z => (bool)AccessTools.Method(HostFixture.Dv("ProxyDraw"), "HasVisibleProxy").Invoke(null, new object[] { z }));
            long skips = GameWorld.Lab("DorlaVan.ProxyDraw", "LabHandoffSkips"), checks = GameWorld.Lab("DorlaVan.ProxyDraw", "LabFirstFrameChecks");
            long drained = GameWorld.Lab("DorlaVan.FarProxies", "LabDrained");
            // The game's own object creation is invoked directly, and it must cost exactly one
            // handoff skip and one first-frame check.
            GameObject made = (GameObject)AccessTools.Method(typeof(ZNetScene), "CreateObject").Invoke(ZNetScene.instance, new object[] { stone });
            Assert.NotNull(made);
            Assert.Equal(skips + 1, GameWorld.Lab("DorlaVan.ProxyDraw", "LabHandoffSkips"));
            Assert.Equal(checks + 1, GameWorld.Lab("DorlaVan.ProxyDraw", "LabFirstFrameChecks"));
            GameWorld.RunFrames(2);
            // Within two frames the instance is destroyed, the drained counter grows, and the
            // proxy still stands.
            Assert.True(made == null, "the proxied object's instance is drained");
            Assert.True(GameWorld.Lab("DorlaVan.FarProxies", "LabDrained") > drained);
            Assert.True(Proxied(stone));
        }

        [Fact]
        public void TheFarAreasAreHiddenFromTheGameCameraWhileItRendersOnly()
        {
            // the first far pair's far end lies out of the game camera's view: in reach of its shadows, it is in view too
            float shadows = QualitySettings.shadowDistance;
            Vector3 far = GameWorld.FarPairs[0].Far.GetPosition();
            // The renderer of a heightmap within 32 m of the far end on XZ.
            Renderer ground = Heightmap.GetAllHeightmaps().Where(h => Utils.DistanceXZ(h.transform.position, far) < 32f).Select(h => h.GetComponent<MeshRenderer>()).First();
            bool hiddenInRender = false;
            // ORs into the flag, so it stays true once the main camera has pre-rendered with the
            // ground hidden.
            Camera.CameraCallback watch = cam => hiddenInRender |= cam == GameWorld.MainCamera && ground.forceRenderingOff;
            Camera.onPreRender += watch;
            try
            {
                GameWorld.RunFrames(1);
                // Out of view and out of shadow reach, the ground is not hidden.
                Assert.False(hiddenInRender);
                // Twice the camera's distance to the far end brings the area into shadow reach.
                QualitySettings.shadowDistance = 2f * Vector3.Distance(GameWorld.MainCamera.transform.position, far);
                GameWorld.RunFrames(1);
                Assert.True(GameWorld.Lab("DorlaVan.BaseView", "LabZonesInView") > 0);
                Assert.True(GameWorld.Lab("DorlaVan.BaseView", "LabBaseHidden") > 0);
                Assert.True(hiddenInRender, "the far end's ground is kept from the game camera");
                // Read after the frame: the ground's renderer is on again.
                Assert.False(ground.forceRenderingOff, "and drawn again after it");
            }
            finally
            {
                Camera.onPreRender -= watch;
                // Restored even when an assertion fails, since later tests share the quality
                // settings.
                QualitySettings.shadowDistance = shadows;
            }
        }

        [Fact]
        public void TheGpuBudgetTimesTheWaitForThePresentationBetweenItsMarkers()
        {
            GameWorld.RunFrames(1);
            var time = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop().subSystemList.First(s => s.type == typeof(UnityEngine.PlayerLoop.TimeUpdate));
            // The game's present wait must sit between DorlaVan's two markers, in this exact order
            // and with nothing else in TimeUpdate.
            Assert.Equal(new[] { "DorlaVanPresentWaitBegin", "WaitForLastPresentationAndUpdateTime", "DorlaVanPresentWaitEnd" }, time.subSystemList.Select(s => s.type.Name));
        }

        [Fact]
        public void WithWinVirtualTheWindowIsDrawnWithoutACameraThroughTheScreensPasses()
        {
            // Counters for virtual renders, declined renders, screen renders and proxy body draws,
            // all read before the feature is turned on.
            long renders = GameWorld.Lab("DorlaVan.PortalRenderer", "LabVirtualRenders"), declined = GameWorld.Lab("DorlaVan.PortalRenderer", "LabVirtualDeclined");
            long screens = WindowScreen.LabProfRenders, bodies = GameWorld.Lab("DorlaVan.ProxyDraw", "LabVirtualBodyDraws");
            Features.Set("Win.Virtual", true);
            try
            {
                GameWorld.RunFrames(2);
                // Each of the two frames must add at least one virtual render and one screen
                // render, and no render may be declined.
                Assert.True(GameWorld.Lab("DorlaVan.PortalRenderer", "LabVirtualRenders") >= renders + 2);
                Assert.Equal(declined, GameWorld.Lab("DorlaVan.PortalRenderer", "LabVirtualDeclined"));
                Assert.True(WindowScreen.LabProfRenders >= screens + 2);
                Assert.True(GameWorld.Lab("DorlaVan.ProxyDraw", "LabVirtualBodyDraws") > bodies, "the far end's proxies are in the screen's G-buffer");
            }
            finally { Features.Set("Win.Virtual", false); }
        }
    }
}
