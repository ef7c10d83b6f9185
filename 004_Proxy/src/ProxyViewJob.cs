/*
 * Culls placed instances against a camera frustum and a shadow caster volume, picks a level of
 * detail for each survivor, and then turns the survivors into per-part draw items.
 * ProxyViewCullJob runs first, once per range, and writes one ViewOut per instance plus a
 * per-range upper bound of parts into Room. ProxyViewEmitJob then reads those ViewOut records back
 * through Cull, using the same Ranges. It writes sort keys, matrices and spheres from each range's
 * Base offset, and lists the fading instances in Special instead of emitting them. Both jobs share
 * a probe mode: a negative RangeBase only reports whether Burst ran.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace DorlaVan.Burst
{
    /// <summary>Flag bits and sentinels shared by the view jobs.</summary>
    /// <remarks>Flags bits: 1 Created, 8 Distant. Vis: 0 outside, 1 inside, 2 shadow, 3 camera-side
    /// shadow. Lod: 0..Count-1 or NoLevel or Culled. Pad: RowFading when the row needs the special path.</remarks>
    internal static class ViewConst
    {
        public const uint Created = 1, Distant = 8;
        /// <summary>
        /// NoLevel is used when the chosen ladder has no levels, and it lets every part pass the
        /// mask test in the emit job. Culled means no height on the ladder was reached.
        /// </summary>
        public const byte NoLevel = 254, Culled = 255;
        public const byte RowFading = 1, RowBorn = 2;

        /// <summary>
        /// A part mask equal to LodAll skips the level test entirely, so the part is drawn at any
        /// level, Culled included.
        /// </summary>
        public const int LodAll = 255;
        public const int CrossFade = 1;

        /// <summary>
        /// These are the shadow modes packed above the low eight bits of a BatchDraw entry. For
        /// main-view instances the mode is used directly as the pass number.
        /// </summary>
        public const int ShadowsOff = 0, TwoSided = 2, ShadowsOnly = 3;
    }

    public struct ViewInst
    {
        public Matrix4x4 Root;
        public Vector3 Center;
        public float Radius;
        /// <summary>
        /// Select uses the distance from the camera to LodRef, and LodSize is scaled by K over that
        /// distance.
        /// </summary>
        public Vector3 LodRef;
        public float LodSize;
        public int Template;
        public int Variant;
        public int LodSet; // -1 when the placement inherits its template's ladder
        public uint Flags;
        public int Row; // -1 when rowless
    }

    public struct ViewOut
    {
        public byte Vis, Lod, Prev, Pad;
        public float Fade;
    }

    public struct ViewPart
    {
        public Matrix4x4 Local;
        public Vector3 Center, Extents;
        public int Batch;
        public int LodMask;
        public int Template;
    }

    public struct ViewRange
    {
        /// <summary>
        /// Start indexes Page, while Out indexes both the cull output and the Special list, so the
        /// two ranges line up instance for instance.
        /// </summary>
        public int Start, Count, Out;
        public int DistantOnly; // 1: cull only over Distant rows
    }

    public struct ViewVariant
    {
        public int Template;
        public int PartStart, PartCount;
        public int LodSet; // -1 when the template owns the ladder
        public Vector3 Center, Extents;
    }

    public struct ViewVariantPart
    {
        public int Part;     // into Parts
        public int Batch;    // into BatchDraw
        public int Mpb;
        public int LodMask;
        public int Run;
    }

    /// <summary>
    /// Culls and selects the level of detail for one range per index.
    /// Planes 0..5 are the main frustum, plane 6 is tested first, caster planes start at 7.
    /// </summary>
    [BurstCompile(FloatMode = FloatMode.Fast, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = true)]
    public struct ProxyViewCullJob : IJobParallelFor
    {
        [ReadOnly] public NativeArray<ViewInst> Page;
        [ReadOnly] public NativeArray<ViewRange> Ranges;
        [ReadOnly] public NativeArray<ViewTemplate> Templates, LodSets;
        [ReadOnly] public NativeArray<ViewVariant> Variants;
        [ReadOnly] public NativeArray<byte> RowFlags;

        /// <summary>
        /// Planes must hold at least 7 + CasterPlanes entries.
        /// </summary>
        [ReadOnly] public NativeArray<Vector4> Planes;

        /// <summary>Disabled: ranges are disjoint.</summary>
        [NativeDisableParallelForRestriction]
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<ViewOut> Out;

        /// <summary>Post-cull part count of the visible instances per range.</summary>
        [NativeDisableParallelForRestriction]
        [NativeDisableContainerSafetyRestriction]
        public NativeArray<int> Room;

        /// <summary>Negative: probe run; Room[index] ends as 1 under Burst and 2 when managed.</summary>
        public int RangeBase;
        public int CasterPlanes; // plane count of the caster group
        public int MaxLod;
        public Vector3 Cam, PrevCam, Light;
        /// <summary>
        /// Margin inflates every radius before the plane tests. K and PrevK are the current and
        /// previous scale factors passed to Select.
        /// </summary>
        public float K, PrevK, Margin;

        public bool HasPrev, Animated, Shadows, CameraSideCasts;

        /// <summary>
        /// An instance with any bit of Skip in its Flags keeps the all-zero output, that is Vis 0.
        /// </summary>
        public uint Skip;

        public void Execute(int index)
        {
            if (RangeBase < 0)
            {
                Room[index] = 1;
                MarkManaged(index);
                return;
            }

            ViewRange range = Ranges[RangeBase + index];
            uint skip = Skip;
            int visible = 0;
            for (int i = 0; i < range.Count; i++)
            {
                ViewInst p = Page[range.Start + i];
                ViewOut o = default;

                if ((p.Flags & skip) == 0 && (range.DistantOnly == 0 || (p.Flags & ViewConst.Distant) != 0))
                {
                    Vector3 c = p.Center;
                    float rad = p.Radius + Margin;
                    Vector4 n = Planes[6];
                    // A sphere lying wholly behind plane 6 never reaches the frustum test, and it
                    // can only come back as a camera-side caster, with Vis 3.
                    if (n.x * c.x + n.y * c.y + n.z * c.z + n.w < -rad)
                        o.Vis = CameraSideCasts && Sweep(7, CasterPlanes, c, rad, Light)
                            ? (byte)3 : (byte)0;
                    else if (Inside(c, rad))
                        o.Vis = 1;
                    else
                        o.Vis = Shadows && Sweep(7, CasterPlanes, c, rad, Light) ? (byte)2 : (byte)0;

                    if (o.Vis != 0)
                    {
                        // This counts every part of the variant before any level, layer or shadow
                        // filtering, so it is an upper bound on what the emit job writes for the
                        // range.
                        visible += Variants[p.Variant].PartCount;
                        // A placement's own ladder takes precedence whenever LodSet is 0 or more.
                        ViewTemplate td = p.LodSet >= 0 ? LodSets[p.LodSet] : Templates[p.Template];
                        if (td.LodCount == 0)
                        {
                            o.Prev = o.Lod = ViewConst.NoLevel;
                        }
                        else
                        {
                            o.Lod = Select(in td, p.LodSize, Vector3.Distance(Cam, p.LodRef), K, out o.Fade);
                            // Without a previous camera, Prev equals Lod, so a Prev/Lod mismatch
                            // can never mark the row as fading.
                            o.Prev = HasPrev
                                ? Select(in td, p.LodSize, Vector3.Distance(PrevCam, p.LodRef), PrevK, out _)
                                : o.Lod;
                            // Casting Row to uint turns -1 into a huge value, so rowless instances
                            // read flags 0.
                            o.Pad = Special(in td, in o, (uint)p.Row < (uint)RowFlags.Length ? RowFlags[p.Row] : (byte)0)
                                ? ViewConst.RowFading : (byte)0;
                        }
                    }
                }

                // Every slot is written, including skipped instances, so no output from an earlier
                // run survives.
                Out[range.Out + i] = o;
            }
            Room[RangeBase + index] = visible;
        }

        [BurstDiscard]
        private void MarkManaged(int index) { Room[index] = 2; }

        /// <summary>
        /// Whether this row still has a fade in flight this frame and so needs the special path.
        /// </summary>
        private bool Special(in ViewTemplate td, in ViewOut o, byte rowFlags)
        {
            // A born row on a template with fade-in/out always takes the special path, whatever
            // the fade mode.
            if (td.LodFadeInOut && (rowFlags & ViewConst.RowBorn) != 0) return true;
            // With animated cross-fade, a row is special while it is still fading or while the
            // level changed since the previous camera. With static cross-fade, it is special only
            // while Select reported a fade above zero on a real level. Any other fade mode takes
            // the special path only through RowBorn.
            return td.FadeMode == ViewConst.CrossFade
                ? td.AnimateCrossFading && Animated
                    ? (rowFlags & ViewConst.RowFading) != 0 || o.Prev != o.Lod
                    : o.Lod != ViewConst.Culled && o.Fade > 0f
                : false;
        }

        private bool Inside(Vector3 c, float rad)
        {
            for (int i = 0; i < 6; i++)
            {
                Vector4 n = Planes[i];
                // A sphere that straddles a plane still counts as inside, so only spheres wholly
                // outside one plane are rejected.
                if (n.x * c.x + n.y * c.y + n.z * c.z + n.w < -rad) return false;
            }
            return true;
        }

        // Slab test of the sphere swept along ray against the planes from..from+count.
        private bool Sweep(int from, int count, Vector3 c, float r, Vector3 ray)
        {
            float lo = 0f, hi = 1f;
            for (int i = from; i < from + count; i++)
            {
                Vector4 n = Planes[i];
                // d is the plane distance plus the radius, so d >= 0 means the sphere is not
                // wholly behind the plane.
                float d = n.x * c.x + n.y * c.y + n.z * c.z + n.w + r;
                float f = n.x * ray.x + n.y * ray.y + n.z * ray.z;
                if (f == 0f) { if (d < 0f) return false; continue; }
                // The point c + t*ray reaches d = 0 at this t. With f > 0 the distance grows along
                // the ray, which raises the lower bound; with f < 0 it shrinks, which lowers the
                // upper bound. For example, d = -2 and f = 4 give t = 0.5, so only t >= 0.5 keeps
                // the sphere inside this plane.
                float t = -d / f;
                if (f > 0f) { if (t > lo) lo = t; }
                else if (t < hi) hi = t;
                // An empty interval means no point on the segment from t = 0 to t = 1 is inside
                // all caster planes.
                if (lo > hi) return false;
            }
            return true;
        }

        private byte Select(in ViewTemplate td, float size, float d, float k, out float fade)
        {
            fade = 0f;
            // At a distance of about 0 the camera is on top: treat the object as the largest size.
            float scaled = d > 1e-6f ? size * k / d : float.MaxValue;
            int n = td.LodCount;
            // The search starts at MaxLod, clamped to the last level, so finer levels are never
            // chosen. The first level whose height the scaled size meets or exceeds wins.
            for (int i = MaxLod < n - 1 ? MaxLod : n - 1; i < n; i++)
            {
                ViewTemplate tdi = td;
                float h = tdi.Height(i);
                if (!(scaled < h))
                {
                    // Without cross-fade the fade stays at zero.
                    if (td.FadeMode == ViewConst.CrossFade && !td.AnimateCrossFading)
                    {
                        tdi = td;
                        float prevHeight = i != 0 ? tdi.Height(i - 1) : 1f;
                        tdi = td;
                        // The fade band lies between this height and the one above it, with a
                        // height of 1 used for level 0. For example, h = 0.3, a previous height of
                        // 0.6 and a fade width of 0.5 give division = 0.15. A scaled size of 0.36
                        // then gives fade = 0.06 / 0.15 = 0.4, and the fade rises from 0 at h
                        // toward 1 at the top of the band.
                        float division = tdi.FadeWidth(i) * (prevHeight - h);
                        if (division > 0f && scaled < h + division) fade = (scaled - h) / division;
                    }
                    return (byte)i;
                }
            }
            // The scaled size fell below every height from the start level down.
            return ViewConst.Culled;
        }
    }

    /// <summary>
    /// The emit half: for each instance past the cull, walk its variant's parts, test the
    /// level-of-detail mask, the batch's draw state and the layer mask, and write one item per
    /// (instance, part) with its sort key, matrix and bounding sphere. Instances that need the
    /// special path are listed in Special instead.
    /// </summary>
    [BurstCompile(FloatMode = FloatMode.Fast, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = true)]
    public struct ProxyViewEmitJob : IJobParallelFor
    {
        [ReadOnly] public NativeArray<ViewInst> Page;
        [ReadOnly] public NativeArray<ViewRange> Ranges;
        [ReadOnly] public NativeArray<ViewOut> Cull;
        [ReadOnly] public NativeArray<ViewVariant> Variants;
        [ReadOnly] public NativeArray<ViewVariantPart> VariantParts;
        [ReadOnly] public NativeArray<ViewPart> Parts;
        [ReadOnly] public NativeArray<int> BatchDraw;

        /// <summary>Per-range offset in filled items.</summary>
        [ReadOnly] public NativeArray<int> Base;

        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<int> Key;
        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<Matrix4x4> M;
        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<Vector4> S;
        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<int> Filled;
        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<int> Visible;
        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<int> Casters;
        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<int> SpecialCount;

        /// <summary>In-range indices of the instances that need the special path, written from the range's Out offset.</summary>
        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<int> Special;

        [NativeDisableParallelForRestriction, NativeDisableContainerSafetyRestriction] public NativeArray<int> RowDrawn;

        public int RangeBase;
        public int Mask;       // layer mask
        public int Frame;
        public bool ObliqueClip;

        public void Execute(int index)
        {
            if (RangeBase < 0)
            {
                Filled[index] = 1;
                MarkManaged(index);
                return;
            }

            int r = RangeBase + index;
            ViewRange range = Ranges[r];
            // Items for range r go to consecutive slots from Base[r]. At most Room[r] slots are
            // used, because each item is one part of a visible instance's variant.
            int at = Base[r];
            int filled = 0;
            int visible = 0, casters = 0, specials = 0;

            for (int i = 0; i < range.Count; i++)
            {
                ViewOut o = Cull[range.Out + i];
                if (o.Vis == 0) continue;
                // Vis 2 and Vis 3 both count as casters.
                if (o.Vis == 1) visible++;
                else casters++;
                // A special instance records its index within the range and emits no items here.
                // Because indices stay below Count, the entries fit inside the range's own Out
                // span.
                if (o.Pad != 0) { Special[range.Out + specials++] = i; continue; }

                ViewInst p = Page[range.Start + i];
                ViewVariant vt = Variants[p.Variant];

                bool any = false;
                for (int q = vt.PartStart, end = vt.PartStart + vt.PartCount; q < end; q++)
                {
                    ViewVariantPart vp = VariantParts[q];
                    // A level of 8 or more, Culled included, cannot be tested against the 8-bit
                    // mask, so it fails every mask except LodAll.
                    if (o.Lod != ViewConst.NoLevel && vp.LodMask != ViewConst.LodAll
                        && (o.Lod >= 8 || (vp.LodMask & (1 << o.Lod)) == 0)) continue;

                    // An out-of-range batch or a negative entry drops the part.
                    int b = (uint)vp.Batch < (uint)BatchDraw.Length ? BatchDraw[vp.Batch] : -1;
                    if (b < 0) continue;
                    // The low byte of the entry is the layer and the rest is the shadow mode. A
                    // layer of 32 or above can never match the int layer mask.
                    int layer = b & 255, shadows = b >> 8;
                    if (layer >= 32 || (Mask & (1 << layer)) == 0) continue;

                    int pass;
                    if (o.Vis == 1) pass = shadows;
                    else
                    {
                        if (shadows == ViewConst.ShadowsOff) continue;
                        // A caster keeps two-sided shadows only outside the camera side (Vis 2) or
                        // under an oblique clip. Otherwise it falls back to shadows-only.
                        pass = shadows == ViewConst.TwoSided && (o.Vis == 2 || ObliqueClip) ? ViewConst.TwoSided : ViewConst.ShadowsOnly;
                    }

                    int s = at + filled++;
                    // The pass takes 0..3, which fits in the low two bits, so for example Run 5
                    // with pass 3 gives key 23.
                    Key[s] = vp.Run * 4 + pass;
                    M[s] = p.Root * Parts[vp.Part].Local;
                    S[s] = new float4(p.Center, p.Radius);
                    any = true;
                }

                // A row is stamped with the frame only when the instance is in the main view, drew
                // at least one part, lacks the Created flag and has a valid row.
                if (any && o.Vis == 1 && (p.Flags & ViewConst.Created) == 0 && (uint)p.Row < (uint)RowDrawn.Length)
                    RowDrawn[p.Row] = Frame;
            }

            // The four per-range counts are written even when they are zero, so each index leaves
            // its whole output set.
            Filled[r] = filled;
            Visible[r] = visible;
            Casters[r] = casters;
            SpecialCount[r] = specials;
        }

        [BurstDiscard]
        private void MarkManaged(int index) { Filled[index] = 2; }
    }
}
