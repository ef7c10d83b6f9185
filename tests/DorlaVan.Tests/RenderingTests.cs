/*
 * Tests rendering modules on the shared host: grass drawing per camera, capped layer cull
 * distances, the point light shadow limit, and the managed and job-based culls. Module counters
 * are cumulative over the host's life. The tests therefore read them first and compare only the
 * change after running frames or calls. Feature switches changed by a test are turned back in
 * finally blocks, because later tests in the "host" collection see the same state.
 */
using System;
using System.Linq;
using System.Reflection;
using DorlaVan.Burst;
using DorlaVan.Engine;
using DorlaVan.Example;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace DorlaVan.Tests
{
    [Collection("host")]
    public class RenderingTests
    {
        public RenderingTests(HostFixture host) { }

        [Fact]
        public void GrassIsDrawnForTheGameCameraOnlyAndHandedToTheOtherCameras()
        {
            // Snapshots taken before the frame; the assertions below check only how far each
            // counter moved.
            long main = GrassCameraModule.MainDraws, again = GrassCameraModule.Resubmitted, byView = GrassCameraModule.SkippedByView;
            GameWorld.RunFrames(1);

            // the world's patches here, beside the clutter's grass (World/FarVisuals.cs), which is unshadowed too
            var unshadowed = GameWorld.Grass.Where(r => r.m_shadowCasting == ShadowCastingMode.Off).ToList();
            // FrameBatch takes indices 0 to FrameBatchCount-1 for the last frame's batches; the
            // index FrameBatchCount itself is expected to throw below.
            var batches = Enumerable.Range(0, GrassCameraModule.FrameBatchCount).Select(GrassCameraModule.FrameBatch).ToList();
            // As many batches must belong to the world's unshadowed grass as there are such
            // renderers.
            Assert.Equal(unshadowed.Count, batches.Count(b => unshadowed.Contains(b.Renderer)));
            Assert.Equal(GameWorld.MainCamera, GrassCameraModule.FrameCamera);
            Assert.All(batches, b => Assert.Equal(ShadowCastingMode.Off, b.Renderer.m_shadowCasting));
            Assert.Throws<ArgumentOutOfRangeException>(() => GrassCameraModule.FrameBatch(GrassCameraModule.FrameBatchCount));
            // MainDraws grows by exactly one per batch drawn for the game camera this frame.
            Assert.Equal(main + batches.Count, GrassCameraModule.MainDraws);
            Assert.True(GrassCameraModule.Resubmitted > again, "the other cameras got the grass again");
            Assert.True(GrassCameraModule.SkippedByView > byView, "the window camera's view left out the patches it cannot see");
        }

        [Fact]
        public void LayerDistancesAreCappedAndOnlyOurOwnWritesAreTakenBack()
        {
            // while far areas are loaded DorlaVan's Win.LayerCull sets the game camera's distances: off for this test
            Features.Set("Win.LayerCull", false);
            // finally switches Win.LayerCull back on even when an assertion throws, since the host
            // is shared with the other tests.
            try { CameraLayerCullCapsAndTakesBack(); }
            finally { Features.Set("Win.LayerCull", true); }
        }

        private static void CameraLayerCullCapsAndTakesBack()
        {
            int item = LayerMask.NameToLayer("item"), nonSolid = LayerMask.NameToLayer("piece_nonsolid");
            Camera camera = GameWorld.MainCamera;
            // After twenty frames the caps are expected in place: 50 for the camera's item layer
            // and 25 for the sun's shadow distance on that layer.
            GameWorld.RunFrames(20);
            Assert.Equal(25f, GameWorld.Sun.layerShadowCullDistances[item]);
            Assert.Equal(50f, camera.layerCullDistances[item]);

            Features.Set("CameraLayerCull", false);
            GameWorld.RunFrames(1);
            // With the feature off, the module takes back its own write and the layer returns to
            // 0.
            Assert.Equal(0f, camera.layerCullDistances[item]);

            // the game's own distance stays under the cap and is left when switched off
            float[] own = camera.layerCullDistances;
            // 30 is below the cap of 50, so the module leaves it alone. On switching off, it
            // stays, because the module did not write it. piece_nonsolid's 120, which the module
            // did write, drops back to 0.
            own[item] = 30f;
            camera.layerCullDistances = own;
            Features.Set("CameraLayerCull", true);
            GameWorld.RunFrames(1);
            Assert.Equal(30f, camera.layerCullDistances[item]);
            Assert.Equal(120f, camera.layerCullDistances[nonSolid]);
            Features.Set("CameraLayerCull", false);
            GameWorld.RunFrames(1);
            Assert.Equal(30f, camera.layerCullDistances[item]);
            Assert.Equal(0f, camera.layerCullDistances[nonSolid]);

            own[item] = 0f;
            // Setting the game's value back to 0 leaves the layer unset again, so the next frame
            // applies the cap of 50 once more.
            camera.layerCullDistances = own;
            Features.Set("CameraLayerCull", true);
            GameWorld.RunFrames(1);
            Assert.Equal(50f, camera.layerCullDistances[item]);
        }

        [Fact]
        public void PointLightShadowsGoToTheLightsInView()
        {
            GameWorld.RunFrames(1);
            // After one frame, exactly LightLod.m_shadowLimit lights must have shadows, all in
            // view. PointLights[0] is out of view, and Promoted rising shows lights were given
            // shadows by the module.
            var shadowed = GameWorld.PointLights.Where(l => l.shadows != LightShadows.None).ToList();
            Assert.Equal(LightLod.m_shadowLimit, shadowed.Count);
            Assert.All(shadowed, l => Assert.True(GameWorld.InView(l.transform.position), l.name));
            Assert.False(GameWorld.InView(GameWorld.PointLights[0].transform.position));
            Assert.True(ShadowCullModule.Promoted > 0);
        }

        [Fact]
        public void TheKitsCullGivesTheManagedTwinsAnswer()
        {
            // KnownAnswer is private and static, so it is reached by reflection. It is handed the
            // managed ScheduleCull as a CullScheduler, and a null return is the passing result.
            MethodInfo knownAnswer = typeof(BurstBootstrapModule).GetMethod("KnownAnswer", BindingFlags.NonPublic | BindingFlags.Static);
            var cull = (BurstBootstrapModule.CullScheduler)Delegate.CreateDelegate(typeof(BurstBootstrapModule.CullScheduler), typeof(BurstJobs).GetMethod(nameof(BurstJobs.ScheduleCull)));
            Assert.Null(knownAnswer.Invoke(null, new object[] { cull }));

            // without its native twin the pair is not used, and the status says why
            Assert.False(BurstBootstrapModule.Ensure());
            Assert.StartsWith("no DorlaVan.Burst.dll + DorlaVan.Burst_win_x86_64.dll", BurstBootstrapModule.Status);
        }

        [Fact]
        public void TheEnginesCullChecksItsArgumentsAndRunsManaged()
        {
            var spheres = new NativeArray<float4>(3, Allocator.TempJob);
            var planes = new NativeArray<float4>(6, Allocator.TempJob);
            var visible = new NativeArray<int>(3, Allocator.TempJob);
            var counts = new NativeArray<int>(2, Allocator.TempJob);
            var total = new NativeArray<int>(1, Allocator.TempJob);
            try
            {
                // Every plane (0,0,1,10) gives a signed distance z+10. Sphere 0 at z=0 gives 10
                // and is in. Sphere 1 at z=-20 gives -10, beyond its radius 1, so it is out.
                // Sphere 2 at z=-10.5 gives -0.5, within radius 1, so it is in. That makes the
                // expected visible list 0 and 2.
                for (int i = 0; i < 6; i++) planes[i] = new float4(0, 0, 1, 10);  // z > -10
                spheres[0] = new float4(0, 0, 0, 1);
                spheres[1] = new float4(0, 0, -20, 1);
                spheres[2] = new float4(0, 0, -10.5f, 1);
                long managed = BurstBootstrapModule.CullsManaged;
                // The last argument 2 matches counts' length. A value of 1 is expected to be
                // rejected with ArgumentException, and 0 with ArgumentOutOfRangeException.
                BurstBootstrapModule.ScheduleCull(spheres, planes, visible, counts, total, 2).Complete();
                // CullsManaged rising by one shows this call took the managed path.
                Assert.Equal(managed + 1, BurstBootstrapModule.CullsManaged);
                // total[0] holds how many indices were written to visible, so only that prefix is
                // compared.
                Assert.Equal(new[] { 0, 2 }, visible.GetSubArray(0, total[0]).ToArray());
                Assert.Throws<ArgumentException>(() => BurstBootstrapModule.ScheduleCull(spheres, planes, visible, counts, total, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => BurstBootstrapModule.ScheduleCull(spheres, planes, visible, counts, total, 0));
            }
            finally
            {
                // Each TempJob allocation is released even when an assertion throws.
                spheres.Dispose(); planes.Dispose(); visible.Dispose(); counts.Dispose(); total.Dispose();
            }
        }

        [Fact]
        public void TheViewCullWritesThroughTheTablesHandedOverAsBytes()
        {
            var page = new NativeArray<ViewInst>(2, Allocator.TempJob);
            var ranges = new NativeArray<ViewRange>(1, Allocator.TempJob);
            var templates = new NativeArray<ViewTemplate>(1, Allocator.TempJob);
            var variants = new NativeArray<ViewVariant>(1, Allocator.TempJob);
            var rowFlags = new NativeArray<byte>(0, Allocator.TempJob);
            var planes = new NativeArray<Vector4>(7, Allocator.TempJob);
            var outs = new NativeArray<ViewOut>(2, Allocator.TempJob);
            var room = new NativeArray<int>(1, Allocator.TempJob);
            try
            {
                for (int i = 0; i < 7; i++) planes[i] = new Vector4(0, 0, 1, 10);  // z > -10
                // Same planes as the cull above. Instance 0 at the origin is inside, and instance
                // 1 at z=-20 lies fully outside.
                page[0] = new ViewInst { Center = Vector3.zero, Radius = 1, Row = -1 };
                page[1] = new ViewInst { Center = new Vector3(0, 0, -20), Radius = 1, Row = -1 };
                // One range covering both instances, whose results start at outs[0].
                ranges[0] = new ViewRange { Start = 0, Count = 2, Out = 0 };
                variants[0] = new ViewVariant { PartCount = 3 };
                // Reinterpret gives a byte view over the same memory, with element size SizeOf<T>.
                // The job's writes into the byte view of outs are therefore read back through the
                // typed outs.
                NativeArray<byte> Bytes<T>(NativeArray<T> a) where T : struct => a.Reinterpret<byte>(Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<T>());
                BurstJobs.ScheduleViewCull(Bytes(page), Bytes(ranges), Bytes(templates), Bytes(templates), Bytes(variants), rowFlags,
                    planes, Bytes(outs), room, 0, 1, 0, 0, 0u, Vector4.zero, Vector4.zero, Vector4.zero, 0, default).Complete();
                // Only the first instance is marked visible. Its Lod of 254 comes from a template
                // without levels, as noted.
                Assert.Equal(1, outs[0].Vis);
                Assert.Equal(254, outs[0].Lod);  // a template without levels
                Assert.Equal(0, outs[1].Vis);
                // room[0] ends at 3, equal to the single variant's PartCount with one instance
                // visible.
                Assert.Equal(3, room[0]);
            }
            finally
            {
                page.Dispose(); ranges.Dispose(); templates.Dispose(); variants.Dispose(); rowFlags.Dispose();
                planes.Dispose(); outs.Dispose(); room.Dispose();
            }
        }
    }
}
