using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace DorlaVan.Burst
{
    /// <summary>
    /// The kit's entry points, found by name by the engine's BurstBootstrap and bound to its delegates:
    /// the job API version, the layout and the probes that show the native library holds Burst code for
    /// these very jobs, and the schedules of the sphere cull and of the view jobs.
    /// </summary>
    public static class BurstJobs
    {
        /// <summary>The job API; the engine refuses a kit with another.</summary>
        public const int ApiVersion = 3;

        /// <summary>The jobs that <see cref="ProbeJobs"/> runs, in its order.</summary>
        public static readonly string[] JobNames = { nameof(ProxyViewCullJob), nameof(ProxyViewEmitJob) };

        /// <summary>Slots of the layout: the seven view tables, then the cull's sphere.</summary>
        private const int LayoutSlots = 8;

        /// <summary>The sizes of what the jobs read, as this assembly lays it out.</summary>
        public static int[] ExpectedLayout()
        {
            // Temp memory is only valid within this call; the array is copied out before it is
            // freed.
            var layout = new NativeArray<int>(LayoutSlots, Allocator.Temp);
            try
            {
                Layout(layout, 0);
                return layout.ToArray();
            }
            finally
            {
                layout.Dispose();
            }
        }

        /// <summary>
        /// Runs the probe job: [0] is 1 when it ran as Burst code and 2 as managed code, the rest is the
        /// layout as the code that ran sees it.
        /// </summary>
        public static int[] Probe()
        {
            // TempJob memory, because a job writes into it; it is read only after Complete.
            var result = new NativeArray<int>(1 + LayoutSlots, Allocator.TempJob);
            try
            {
                new ProbeJob { Out = result }.Schedule().Complete();
                return result.ToArray();
            }
            finally
            {
                result.Dispose();
            }
        }

        /// <summary>
        /// Schedules each job of <see cref="JobNames"/> the way the engine does, in its probe mode:
        /// 1 where it ran as Burst code, 2 where it ran as managed code.
        /// </summary>
        public static int[] ProbeJobs()
        {
            var mode = new NativeArray<int>(1, Allocator.TempJob);
            try
            {
                var modes = new int[JobNames.Length];
                // A RangeBase of -1 selects the probe mode, with one index. Each job writes its
                // mode into mode[0], which is read before the next job overwrites it. The order
                // must match JobNames.
                new ProxyViewCullJob { RangeBase = -1, Room = mode }.Schedule(1, 1).Complete();
                modes[0] = mode[0];
                new ProxyViewEmitJob { RangeBase = -1, Filled = mode }.Schedule(1, 1).Complete();
                modes[1] = mode[0];
                return modes;
            }
            finally
            {
                mode.Dispose();
            }
        }

        /// <summary>
        /// The sizes of the view tables, in the order ProxyDraw checks them against its own:
        /// instance, range, cull output, template, variant, variant part, part.
        /// </summary>
        public static int[] ViewSizes()
        {
            int[] sizes = ExpectedLayout();
            // Drops the last slot, the cull's float4, leaving the seven view tables.
            System.Array.Resize(ref sizes, LayoutSlots - 1);
            return sizes;
        }

        internal static void Layout(NativeArray<int> into, int at)
        {
            // Slot order is the contract with ViewSizes and with the engine's comparison. Adding a
            // slot means changing LayoutSlots too.
            into[at] = UnsafeUtility.SizeOf<ViewInst>();
            into[at + 1] = UnsafeUtility.SizeOf<ViewRange>();
            into[at + 2] = UnsafeUtility.SizeOf<ViewOut>();
            into[at + 3] = UnsafeUtility.SizeOf<ViewTemplate>();
            into[at + 4] = UnsafeUtility.SizeOf<ViewVariant>();
            into[at + 5] = UnsafeUtility.SizeOf<ViewVariantPart>();
            into[at + 6] = UnsafeUtility.SizeOf<ViewPart>();
            into[at + 7] = UnsafeUtility.SizeOf<float4>();
        }

        /// <summary>
        /// Schedules the cull of spheres (xyz, radius) against six planes (normal xyz, distance w) in
        /// batches of batchSize: the indices of the visible spheres end, in order, at the start of
        /// visible, and their number in visibleCount[0]. The engine checks the arguments first.
        /// </summary>
        public static JobHandle ScheduleCull(NativeArray<float4> spheres, NativeArray<float4> planes,
            NativeArray<int> visible, NativeArray<int> batchCounts, NativeArray<int> visibleCount,
            int batchSize, JobHandle dependsOn)
        {
            JobHandle cull = new CullJob
            {
                Spheres = spheres,
                Planes = planes,
                Visible = visible,
                BatchCounts = batchCounts,
                BatchSize = batchSize,
            }.ScheduleParallel(batchCounts.Length, 1, dependsOn);
            return new CompactJob
            {
                Visible = visible,
                BatchCounts = batchCounts,
                BatchSize = batchSize,
                VisibleCount = visibleCount,
            }.Schedule(cull);
        }

        /// <summary>
        /// Schedules <see cref="ProxyViewCullJob"/> over rangeCount ranges from rangeBase, on the
        /// plugin's tables handed over as bytes. cam, prevCam and light carry K, PrevK and Margin in w;
        /// flags: 1 HasPrev, 2 Animated, 4 Shadows, 8 CameraSideCasts.
        /// </summary>
        public static JobHandle ScheduleViewCull(
            NativeArray<byte> page, NativeArray<byte> ranges, NativeArray<byte> templates, NativeArray<byte> lodSets,
            NativeArray<byte> variants, NativeArray<byte> rowFlags, NativeArray<Vector4> planes, NativeArray<byte> outs,
            NativeArray<int> room, int rangeBase, int rangeCount, int casterPlanes, int maxLod, uint skip,
            Vector4 cam, Vector4 prevCam, Vector4 light, int flags, JobHandle dependsOn)
        {
            return new ProxyViewCullJob
            {
                Page = page.Reinterpret<ViewInst>(1),
                Ranges = ranges.Reinterpret<ViewRange>(1),
                Templates = templates.Reinterpret<ViewTemplate>(1),
                LodSets = lodSets.Reinterpret<ViewTemplate>(1),
                Variants = variants.Reinterpret<ViewVariant>(1),
                RowFlags = rowFlags,
                Planes = planes,
                Out = outs.Reinterpret<ViewOut>(1),
                Room = room,
                RangeBase = rangeBase,
                CasterPlanes = casterPlanes,
                MaxLod = maxLod,
                Skip = skip,
                Cam = cam,
                K = cam.w,
                PrevCam = prevCam,
                PrevK = prevCam.w,
                Light = light,
                Margin = light.w,
                HasPrev = (flags & 1) != 0,
                Animated = (flags & 2) != 0,
                Shadows = (flags & 4) != 0,
                CameraSideCasts = (flags & 8) != 0,
            }.Schedule(rangeCount, 1, dependsOn);
        }

        /// <summary>
        /// Schedules <see cref="ProxyViewEmitJob"/> over rangeCount ranges from rangeBase, on the
        /// plugin's tables handed over as bytes.
        /// </summary>
        public static JobHandle ScheduleViewEmit(
            NativeArray<byte> page, NativeArray<byte> ranges, NativeArray<byte> cull, NativeArray<byte> variants,
            NativeArray<byte> variantParts, NativeArray<byte> parts, NativeArray<int> batchDraw, NativeArray<int> bases,
            NativeArray<int> key, NativeArray<Matrix4x4> m, NativeArray<Vector4> s, NativeArray<int> filled,
            NativeArray<int> visible, NativeArray<int> casters, NativeArray<int> specialCount, NativeArray<int> special,
            NativeArray<int> rowDrawn, int rangeBase, int rangeCount, int mask, int frame, bool obliqueClip,
            JobHandle dependsOn)
        {
            return new ProxyViewEmitJob
            {
                Page = page.Reinterpret<ViewInst>(1),
                Ranges = ranges.Reinterpret<ViewRange>(1),
                Cull = cull.Reinterpret<ViewOut>(1),
                Variants = variants.Reinterpret<ViewVariant>(1),
                VariantParts = variantParts.Reinterpret<ViewVariantPart>(1),
                Parts = parts.Reinterpret<ViewPart>(1),
                BatchDraw = batchDraw,
                Base = bases,
                Key = key,
                M = m,
                S = s,
                Filled = filled,
                Visible = visible,
                Casters = casters,
                SpecialCount = specialCount,
                Special = special,
                RowDrawn = rowDrawn,
                RangeBase = rangeBase,
                Mask = mask,
                Frame = frame,
                ObliqueClip = obliqueClip,
            }.Schedule(rangeCount, 1, dependsOn);
        }
    }

    /// <summary>
    /// Writes 1 into Out[0], then 2 where it runs as managed code, then the layout as this code sees it.
    /// </summary>
    [BurstCompile(CompileSynchronously = true)]
    public struct ProbeJob : IJob
    {
        public NativeArray<int> Out;

        public void Execute()
        {
            // Burst strips the BurstDiscard call, so a 2 appears only when this runs as managed
            // code.
            Out[0] = 1;
            MarkManaged();
            // The layout follows the mode, starting at index 1.
            BurstJobs.Layout(Out, 1);
        }

        [BurstDiscard]
        private void MarkManaged() { Out[0] = 2; }
    }

    /// <summary>
    /// One batch of spheres against six planes: the Burst twin of the engine's managed cull, with the
    /// same sums in the same order. Strict floats: no fused multiply-add may change a verdict.
    /// </summary>
    [BurstCompile(FloatMode = FloatMode.Strict, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = true)]
    public struct CullJob : IJobFor
    {
        [ReadOnly] public NativeArray<float4> Spheres;
        [ReadOnly] public NativeArray<float4> Planes;
        [NativeDisableParallelForRestriction] public NativeArray<int> Visible;
        public NativeArray<int> BatchCounts;
        public int BatchSize;

        public void Execute(int batch)
        {
            float4 p0 = Planes[0], p1 = Planes[1], p2 = Planes[2], p3 = Planes[3], p4 = Planes[4], p5 = Planes[5];
            int start = batch * BatchSize;
            // The last batch may be short: for 1000 spheres in batches of 256, batch 3 covers 768
            // to 1000.
            int end = start + math.min(BatchSize, Spheres.Length - start);
            int count = 0;
            for (int i = start; i < end; i++)
            {
                float4 s = Spheres[i];
                float negative = -s.w;
                // A sphere is culled only when its centre lies more than its radius behind a
                // plane. A NaN distance compares false, so such a sphere stays visible.
                if (!(Distance(p0, s) < negative) && !(Distance(p1, s) < negative) && !(Distance(p2, s) < negative)
                    && !(Distance(p3, s) < negative) && !(Distance(p4, s) < negative) && !(Distance(p5, s) < negative))
                    Visible[start + count++] = i;
            }
            BatchCounts[batch] = count;
        }

        private static float Distance(float4 plane, float4 sphere)
        {
            // x, y, z, then w, added in this order. Strict mode keeps the result bit-equal to the
            // managed cull.
            return plane.x * sphere.x + plane.y * sphere.y + plane.z * sphere.z + plane.w;
        }
    }

    /// <summary>Moves the batches' visible indices together, in batch order, and counts them.</summary>
    [BurstCompile(CompileSynchronously = true)]
    public struct CompactJob : IJob
    {
        public NativeArray<int> Visible;
        [ReadOnly] public NativeArray<int> BatchCounts;
        public NativeArray<int> VisibleCount;
        public int BatchSize;

        public void Execute()
        {
            int total = 0;
            for (int batch = 0; batch < BatchCounts.Length; batch++)
            {
                int start = batch * BatchSize;
                int count = BatchCounts[batch];
                // Batches already in place are skipped. Copying forward is safe because total
                // never exceeds start, since each earlier batch added at most BatchSize.
                if (start != total)
                    for (int i = 0; i < count; i++)
                        Visible[total + i] = Visible[start + i];
                total += count;
            }
            VisibleCount[0] = total;
        }
    }
}
