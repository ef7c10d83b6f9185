/*
 * Draws the far side of a portal as proxy instances into window cameras, nested window renders,
 * virtual views and the game camera's own view. Each view gathers spans of instances from
 * FarProxies and culls whole spans on the main thread. A cull job then picks visibility,
 * shadow-only casting, LOD level and fade for each instance, and an emit job writes one key,
 * matrix and bounding sphere per drawable part. Instances that need per-view crossfade or birth
 * state are left to the main thread, and a counting sort groups all parts by key into runs that
 * Submit draws instanced or the virtual path records into command buffers. The working buffers are
 * static and shared by every view, so one view's Cull, Sort and Submit or Record calls must finish
 * before the next view starts. An optional native build of both jobs is checked against the
 * managed jobs for its first renders and turned off when the two disagree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using DorlaVan.Engine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    // Draws the far side's proxy instances into the cameras that look through a portal: per-view culling and
    // LOD selection run as jobs, the surviving parts are sorted into runs by key and submitted instanced, at
    // most 1,023 instances per call.
    internal static class ProxyDraw
    {
        /// <summary>
        /// Instance limit per RenderMeshInstanced or DrawMeshInstanced call; a run of 2,500 parts
        /// goes out as calls of 1,023, 1,023 and 454.
        /// </summary>
        private const int MaxChunk = 1023;
        /// <summary>
        /// World units added to every bounding radius and box extent in the plane tests, so a
        /// sphere that misses a plane by less than 0.05 still counts as touching it.
        /// </summary>
        private const float Margin = 0.05f;
        /// <summary>
        /// Length of the segment swept from an instance centre along the light direction when
        /// testing whether its shadow can land in the caster volume.
        /// </summary>
        private const float CasterReach = 1000f;
        /// <summary>
        /// Born ignores rows that appear within this distance of the main camera, so they show at
        /// once without a staggered fade-in.
        /// </summary>
        private const float LodFadeMinDistance = 20f;
        /// <summary>
        /// Range of the per-row delay BornDelay adds before a birth fade starts.
        /// </summary>
        private const float LodFadeDelayMin = 0.1f;
        private const float LodFadeDelayMax = 0.3f;
        // 254 is "this template has no LOD", 255 is culled.
        internal const byte NoLevel = 254;
        internal const byte Culled = 255;
        /// <summary>
        /// Views with at most this many candidate instances call both jobs' Execute directly on the
        /// main thread instead of scheduling them.
        /// </summary>
        private const int InlineCandidates = 256;
        /// <summary>
        /// View key for GameCameraThrough, so the game camera's own pose and fades keep their own
        /// View entry.
        /// </summary>
        private const long GameCameraKey = -1L;
        /// <summary>
        /// Running totals shown by Describe; LabResetCounters zeroes all of the counters on these
        /// first two lines.
        /// </summary>
        internal static long LabRenders, LabCandidates, LabVisible, LabCasters, LabFading, LabRuns, LabSpansCulled, LabErrors;
        internal static long LabHandoffSkips, LabFirstFrameChecks;
        internal static int LabCloneMaterials, LabFadeMaterials;
        internal static long LabVirtualViews, LabVirtualBodyDraws, LabVirtualCasterDraws, LabVirtualNoPass;
        internal static long LabProfRenders;
        /// <summary>
        /// Milliseconds summed over non-virtual renders: [0] cull jobs, [1] emit job and
        /// main-thread specials, [2] sort, [3] submit; DescribeProf divides them by LabProfRenders.
        /// Virtual views add their cull and emit time to WindowScreen.LabProf instead.
        /// </summary>
        internal static readonly double[] LabProf = new double[4];
        /// <summary>
        /// Next unscaled time a submit failure may be logged, so warnings come at most once per 10
        /// seconds.
        /// </summary>
        static float s_errorAt;
        /// <summary>
        /// A negative bias means the quality values have not been read yet; BeginFrame reads them
        /// on first use when FrameSync has not.
        /// </summary>
        static float s_lodBias = -1f, s_fadeDuration = 0.5f;
        /// <summary>
        /// Frame for which BeginFrame last ran; it does its work once per frame however many views
        /// are drawn.
        /// </summary>
        static int s_frame = -1;
        /// <summary>
        /// Next unscaled time for the once-a-second sweep of unused views, finished fades and old
        /// births.
        /// </summary>
        static float s_sweepAt;
        /// <summary>
        /// Spans of the current far portal, refilled by FarProxies.CollectSpans at the start of
        /// every Cull.
        /// </summary>
        static readonly List<ProxySpanRef> s_spans = new List<ProxySpanRef>();
        /// <summary>
        /// Scratch output for GeometryUtility, filled first with the view frustum and then, for
        /// casters, with the culling matrix frustum.
        /// </summary>
        static readonly Plane[] s_frustum = new Plane[6];
        /// <summary>
        /// Candidate spans that survived the whole-span test; s_candOut holds each one's first slot
        /// in s_out, a running sum of counts, so spans of 10, 4 and 7 instances start at 0, 10 and
        /// 14.
        /// </summary>
        static ProxySpanRef[] s_cands = new ProxySpanRef[64];
        static int[] s_candOut = new int[64];
        // Candidates batched by the page array they read: one scheduled job array per group.
        static bool[] s_grouped = new bool[64];
        /// <summary>
        /// Per group: index of its first range in s_ranges, its range count, and one candidate
        /// whose Page the group's job reads.
        /// </summary>
        static int[] s_groupFirst = new int[64], s_groupCount = new int[64], s_groupCand = new int[64];
        static int s_candCount;
        /// <summary>
        /// One CullRange per candidate, ordered by group so that a group's ranges are contiguous
        /// and a job reaches them as RangeBase + index.
        /// </summary>
        static NativeArray<CullRange> s_ranges;
        /// <summary>
        /// One CullOut per candidate instance, at the candidate's s_candOut offset plus the
        /// instance index.
        /// </summary>
        static NativeArray<CullOut> s_out;
        /// <summary>
        /// Plane layout: 0-5 view frustum, 6 exit plane, 7-11 first five planes of the caster
        /// frustum, 12 the shadow distance limit, 13 the exit plane again.
        /// </summary>
        static NativeArray<Vector4> s_planes;
        /// <summary>
        /// Key, world matrix and bounding sphere per emitted part; job parts sit at each range's
        /// base, main-thread parts are appended from s_eRoom on.
        /// </summary>
        static NativeArray<int> s_eKey; static NativeArray<Matrix4x4> s_eM; static NativeArray<Vector4> s_eS;
        /// <summary>
        /// s_eRoom is the total room reserved for job parts, s_eEnd the next free slot for
        /// main-thread parts, s_emits the parts emitted for the current view.
        /// </summary>
        static int s_eRoom, s_eEnd, s_emits;
        /// <summary>
        /// First key of fading runs, RunCount * 4, so any key below it decodes as run * 4 + shadow
        /// mode.
        /// </summary>
        static int s_keyFade;
        /// <summary>
        /// Number of ranges filled in s_ranges for the current view; Sort walks exactly these.
        /// </summary>
        static int s_rangeCount;
        /// <summary>
        /// Per range: part room from the cull job, its base from the running sum, parts the emit
        /// job wrote, in-view and caster-only instance counts, and the number of special instances;
        /// s_special holds those instances' indices inside the range, stored from the range's Out
        /// offset on.
        /// </summary>
        static NativeArray<int> s_rangeRoom, s_rangeBase, s_rangeFilled, s_rangeVis, s_rangeCast, s_rangeSpecial, s_special;
        /// <summary>
        /// QualitySettings.maximumLODLevel, where Select begins its search.
        /// </summary>
        static int s_maxLod;
        /// <summary>
        /// Per-row bits read by the cull job; RowFading marks rows with a running fade in the
        /// current view, RowBorn rows still in s_born. They hold for one view only and UnflagRows
        /// resets them.
        /// </summary>
        static NativeArray<byte> s_rowFlags;
        const byte RowFading = 1, RowBorn = 2;
        /// <summary>
        /// Rows whose flag byte was set, so UnflagRows touches only those rows instead of the whole
        /// array.
        /// </summary>
        static readonly List<int> s_flagged = new List<int>();
        // Fading runs: [run, mode, fade slot] per fading run id.
        static int[] s_fadeRunRun = new int[64], s_fadeRunMode = new int[64], s_fadeRunFade = new int[64];
        /// <summary>
        /// Number of fading runs defined in the current view.
        /// </summary>
        static int s_fadeRunCount;
        /// <summary>
        /// Packed (run, mode, fade slot) id to fading run id; both this and s_fadeOf are cleared in
        /// the finally block of every entry point, so ids and slots never carry over between views.
        /// </summary>
        static readonly Dictionary<long, int> s_runOf = new Dictionary<long, int>();
        static readonly Dictionary<float, int> s_fadeOf = new Dictionary<float, int>();
        /// <summary>
        /// Fade value per slot; s_fadeCount restarts at 1 in every Cull so slot 0 keeps meaning no
        /// fade.
        /// </summary>
        static float[] s_fadeVals = new float[64];
        static int s_fadeCount;
        // key = run*4 + shadow casting mode for parts that do not fade; fading runs follow from s_keyFade on
        static int[] s_keyCount = new int[1024];
        static int[] s_keyRun = new int[1024];
        /// <summary>
        /// Keys with at least one part, sorted so the runs come out in key order.
        /// </summary>
        static readonly List<int> s_keysUsed = new List<int>(256);
        /// <summary>
        /// The sorted runs of the last view; s_farRuns describes the same runs for LastRun.
        /// </summary>
        static Run[] s_runs = new Run[256];
        static FarRun[] s_farRuns = new FarRun[256];
        static int s_runCount;
        /// <summary>
        /// Matrices in run order; s_sortedS holds the matching spheres, which the virtual caster
        /// path tests per instance.
        /// </summary>
        static NativeArray<Matrix4x4> s_sorted;
        static NativeArray<Vector4> s_sortedS;
        /// <summary>
        /// Property blocks for fading runs, reused across views; s_fadeBlocksUsed restarts at 0 in
        /// every Cull.
        /// </summary>
        static readonly List<MaterialPropertyBlock> s_fadeBlocks = new List<MaterialPropertyBlock>();
        static int s_fadeBlocksUsed;
        static readonly int s_lodFadeId = Shader.PropertyToID("unity_LODFade");
        /// <summary>
        /// Row to the Time.time of its birth, set by Born and read for the staggered fade-in.
        /// </summary>
        static readonly Dictionary<int, float> s_born = new Dictionary<int, float>();
        /// <summary>
        /// Scratch list of keys to remove, since a dictionary can't be changed while it is being
        /// enumerated.
        /// </summary>
        static readonly List<int> s_sweepRows = new List<int>();
        /// <summary>
        /// Per-source-material cache of the materials actually drawn with.
        /// </summary>
        static readonly Dictionary<Material, MatEntry> s_mats = new Dictionary<Material, MatEntry>();
        /// <summary>
        /// One block cleared and refilled by every Flush.
        /// </summary>
        static readonly MaterialPropertyBlock s_virtualBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Culling mask of the view; parts on layers outside it are not emitted.
        /// </summary>
        static int s_mask;
        /// <summary>
        /// True when the clip setting is oblique; caster-only parts of two-sided batches then keep
        /// TwoSided for instances behind the exit as well.
        /// </summary>
        static bool s_obliqueClip;
        /// <summary>
        /// True only after CollectVirtual sorted runs; the Record methods return 0 otherwise.
        /// </summary>
        static bool s_virtualReady;

        // The view jobs of the native library: their answers are used only after being checked against ours.
        const int VerifyCulls = 8;
        /// <summary>
        /// Outputs the managed jobs write on a checked render, compared with what the native jobs
        /// wrote into the live buffers.
        /// </summary>
        static NativeArray<CullOut> s_chkOut;
        static NativeArray<int> s_chkRoom;
        static NativeArray<int> s_chkKey, s_chkFilled, s_chkVis, s_chkCast, s_chkSpecialCount, s_chkSpecial;
        static NativeArray<Matrix4x4> s_chkM;
        static NativeArray<Vector4> s_chkS;
        internal static long LabBurstChecked, LabBurstDiffer;
        internal static string LabBurst = "not decided";
        /// <summary>
        /// Native jobs state: 0 undecided, 1 accepted, -1 off or refused.
        /// </summary>
        static int s_burst;
        /// <summary>
        /// Checked renders still due; VerifyEmit counts it down.
        /// </summary>
        static int s_verifyLeft = VerifyCulls;

        /// <summary>
        /// Writes one CullOut per instance of each range: Vis 0 hidden, 1 in view, 2 outside the
        /// view frustum but casting into it, 3 behind the exit plane on the camera side yet
        /// casting. Room gets the summed part counts of all non-hidden instances, an upper bound
        /// for what the emit job will write for the range.
        /// </summary>
        private struct ProxyCullJob : IJobParallelFor
        {
            [Unity.Collections.ReadOnly] public NativeArray<ProxyInst> Page;
            [Unity.Collections.ReadOnly] public NativeArray<CullRange> Ranges;
            [Unity.Collections.ReadOnly] public NativeArray<ProxyTemplateData> Templates, LodSets;
            [Unity.Collections.ReadOnly] public NativeArray<ProxyVariantData> Variants;
            [Unity.Collections.ReadOnly] public NativeArray<byte> RowFlags;
            [Unity.Collections.ReadOnly] public NativeArray<Vector4> Planes;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<CullOut> Out;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<int> Room;
            public int RangeBase, CasterPlanes;
            public int MaxLod;
            public Vector3 Cam, PrevCam, Light;
            public float K, PrevK, Margin;
            public bool HasPrev, Animated, Shadows, CameraSideCasts;
            /// <summary>
            /// Instances whose flags share a bit with Skip are dropped; Cull passes 5 for camera
            /// views and 4 for virtual views, so bit 1 drops instances only from camera views.
            /// </summary>
            public uint Skip;
            public void Execute(int index)
            {
                // Each group is scheduled with indices from 0, so RangeBase offsets into the
                // group's slice of the ranges.
                var r = Ranges[RangeBase + index];
                uint skip = Skip;
                int room = 0;
                for (int i = 0; i < r.Count; ++i)
                {
                    var inst = Page[r.Start + i];
                    CullOut o = default;
                    var f = inst.Flags;
                    // A default CullOut has Vis 0, so a skipped instance is hidden and adds no
                    // room.
                    if ((f & skip) != 0) { Out[r.Out + i] = o; continue; }
                    // A DistantOnly range keeps only instances whose flags have bit 8 set.
                    if (r.DistantOnly != 0 && (f & 8u) == 0) { Out[r.Out + i] = o; continue; }
                    var c = inst.Center;
                    float rad = inst.Radius + Margin;
                    // With no exit, plane 6 is (0, 0, 0, 1e30), every distance is 1e30 and this
                    // branch is never taken.
                    var exit = Planes[6];
                    if (exit.x * c.x + exit.y * c.y + exit.z * c.z + exit.w < -rad)
                    {
                        // Wholly on the camera's side of the exit: kept only as a caster when
                        // CameraSideCasts, swept toward the light through planes 7 on.
                        o.Vis = CameraSideCasts && ProxyDraw.Sweep(Planes, 7, CasterPlanes, c, rad, Light) ? (byte)3 : (byte)0;
                    }
                    else if (Inside(c, rad)) o.Vis = 1;
                    else o.Vis = Shadows && ProxyDraw.Sweep(Planes, 7, CasterPlanes, c, rad, Light) ? (byte)2 : (byte)0;
                    if (o.Vis != 0)
                    {
                        // Every part of the variant counts, whatever its level, so Room can exceed
                        // what emit writes.
                        room += Variants[inst.Variant].PartCount;
                        // A non-negative LodSet overrides the template's level data.
                        var td = inst.LodSet >= 0 ? LodSets[inst.LodSet] : Templates[inst.Template];
                        if (td.LodCount == 0)
                        {
                            // NoLevel makes the emit steps take every part of the variant.
                            o.Lod = NoLevel; o.Prev = NoLevel;
                        }
                        else
                        {
                            o.Lod = Select(in td, inst.LodSize, Vector3.Distance(Cam, inst.LodRef), K, out o.Fade);
                            // Prev is the level the previous pose would have chosen; without a
                            // previous pose it equals Lod, so no level change appears.
                            o.Prev = HasPrev ? Select(in td, inst.LodSize, Vector3.Distance(PrevCam, inst.LodRef), PrevK, out _) : o.Lod;
                            // Pad marks an instance as special; rows beyond the flag array read as
                            // unflagged.
                            o.Pad = Special(in td, in o, (uint)inst.Row < (uint)RowFlags.Length ? RowFlags[inst.Row] : (byte)0) ? (byte)1 : (byte)0;
                        }
                    }
                    Out[r.Out + i] = o;
                }
                Room[RangeBase + index] = room;
            }
            // Instances that only the main thread can emit: newborn rows, running crossfades and level changes
            // while animated, and instances inside a fade band.
            bool Special(in ProxyTemplateData td, in CullOut o, byte rowFlags)
            {
                if (td.LodFadeInOut && (rowFlags & RowBorn) != 0) return true;
                if (td.FadeMode == 1 && td.AnimateCrossFading && Animated) return (rowFlags & RowFading) != 0 || o.Prev != o.Lod;
                // A static fade band makes the instance special: with the numbers in Select, fade
                // 0.73 sends it to the main thread to draw two levels with unity_LODFade.
                return td.FadeMode == 1 && o.Lod != Culled && o.Fade > 0f;
            }
            bool Inside(Vector3 c, float rad)
            {
                // The sphere is inside unless it lies more than its radius behind one of the six
                // view planes.
                for (int p = 0; p < 6; ++p)
                {
                    var f = Planes[p];
                    if (f.x * c.x + f.y * c.y + f.z * c.z + f.w < -rad) return false;
                }
                return true;
            }
            // The first level whose screen height threshold the instance reaches, from the maximum LOD on;
            // Culled when it reaches none.
            byte Select(in ProxyTemplateData td, float size, float d, float k, out float fade)
            {
                fade = 0f;
                // Relative screen height: with fov 60, bias 1, k = 1 / (2 tan 30°) ≈ 0.866; size
                // 10 at distance 50 gives a ≈ 0.173. A camera on the reference point gets MaxValue
                // and the first searched level.
                float a = d > 1e-6f ? size * k / d : float.MaxValue;
                int count = td.LodCount;
                // Levels below the maximum LOD level are never chosen; with 3 levels and MaxLod 5
                // the search starts at level 2.
                for (int i = System.Math.Min(MaxLod, count - 1); i < count; ++i)
                {
                    float h = td.Height(i);
                    if (!(a < h))
                    {
                        if (td.FadeMode == 1 && !td.AnimateCrossFading)
                        {
                            // Heights 0.6, 0.3, 0.1 and a = 0.173 pick level 2; with FadeWidth 0.5
                            // the band is 0.5 * (0.3 - 0.1) = 0.1, and a < 0.2 gives fade (0.173 -
                            // 0.1) / 0.1 ≈ 0.73.
                            float prev = i == 0 ? 1f : td.Height(i - 1);
                            float width = td.FadeWidth(i) * (prev - h);
                            if (width > 0f && a < h + width) fade = (a - h) / width;
                        }
                        return (byte)i;
                    }
                }
                // Smaller than every threshold; the emit steps still let parts whose mask is
                // LodAll through for a Culled level.
                return Culled;
            }
        }

        /// <summary>
        /// True when the cached entry found a material the instanced path can draw.
        /// </summary>
        internal static bool Instanceable(Material m)
        {
            return m != null && m != null && EntryOf(m).Ok;
        }

        static MatEntry EntryOf(Material m)
        {
            // A cached entry holds while the material keeps its shader; a swapped shader destroys
            // the copies and builds a fresh entry.
            if (s_mats.TryGetValue(m, out var e))
            {
                if (e.Shader == m.shader) return e;
                Drop(e);
                s_mats.Remove(m);
            }
            // Materials whose shader has neither instancing on nor an INSTANCING_ON keyword stay
            // cached with Ok false, so the check is not redone on every call.
            e = new MatEntry { Source = m, Shader = m.shader, SyncedAt = Time.unscaledTime };
            var s = m.shader;
            if (s != null)
            {
                var ks = s.keywordSpace;
                // Instancing already on: the source is drawn directly and nothing is copied.
                if (m.enableInstancing) { e.Draw = m; e.Ok = true; }
                else if (ks.FindKeyword("INSTANCING_ON").isValid)
                {
                    // Otherwise an instancing copy, hidden and not saved; Drop destroys it.
                    e.Draw = new Material(m) { name = m.name + " (RP instanced)", enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
                    e.Clone = true; e.Ok = true;
                    LabCloneMaterials++;
                }
                if (e.Ok)
                {
                    // A shader with LOD_FADE_CROSSFADE also gets a fade copy of the draw material
                    // with that keyword on, used for fading runs.
                    var fk = ks.FindKeyword("LOD_FADE_CROSSFADE");
                    if (fk.isValid)
                    {
                        e.FadeKeyword = fk;
                        e.Fade = new Material(e.Draw) { name = m.name + " (RP lod fade)", enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
                        e.Fade.EnableKeyword(ref fk);
                        LabFadeMaterials++;
                    }
                }
            }
            s_mats[m] = e;
            return e;
        }

        // The copies take the source material's current values again, at most once a second.
        static void Resync(MatEntry e)
        {
            float now = Time.unscaledTime;
            // At most once a second, and nothing when the source has been destroyed.
            if (now - e.SyncedAt < 1f || e.Source == null) return;
            e.SyncedAt = now;
            // Instancing and the fade keyword are set again after each copy so the copies keep
            // their role.
            if (e.Clone && e.Draw != null) { e.Draw.CopyPropertiesFromMaterial(e.Source); e.Draw.enableInstancing = true; }
            if (e.Fade != null) { e.Fade.CopyPropertiesFromMaterial(e.Source); e.Fade.enableInstancing = true; e.Fade.EnableKeyword(ref e.FadeKeyword); }
        }

        static void Drop(MatEntry e)
        {
            // Only copies are destroyed; a source material drawn directly is left alone.
            if (e.Clone && e.Draw != null) UnityEngine.Object.Destroy(e.Draw);
            if (e.Fade != null) UnityEngine.Object.Destroy(e.Fade);
            e.Draw = e.Fade = null; e.Ok = false;
        }

        // A settings change re-syncs the copies right away.
        internal static void SettingsChanged()
        {
            // With SyncedAt at negative infinity the next Resync sees an infinite gap and copies
            // at once.
            foreach (var e in s_mats.Values) e.SyncedAt = float.NegativeInfinity;
        }

        // The frame constants, read on the main thread outside window renders.
        internal static void FrameSync()
        {
            // Skipped inside window renders so the constants used there are the ones read outside
            // them.
            if (PortalRenderer.InWindowRender) return;
            s_lodBias = QualitySettings.lodBias; s_maxLod = QualitySettings.maximumLODLevel;
            var ps = PortalSystem.Instance;
            // The portal system's crossfade duration when it exists, otherwise LODGroup's.
            s_fadeDuration = ps != null ? ps.GameCrossFadeDuration : LODGroup.crossFadeAnimationDuration;
        }

        static void BeginFrame()
        {
            int f = Time.frameCount;
            if (f == s_frame) return;
            s_frame = f;
            // Per-frame draw counters restart with the frame's first view.
            FarProxies.LabDrawCalls = 0; FarProxies.LabDrawInstances = 0; FarProxies.LabCullMs = 0;
            // Fallback when FrameSync has not run yet.
            if (s_lodBias < 0) { s_lodBias = QualitySettings.lodBias; s_maxLod = QualitySettings.maximumLODLevel; var ps = PortalSystem.Instance; s_fadeDuration = ps != null ? ps.GameCrossFadeDuration : LODGroup.crossFadeAnimationDuration; }
            float u = Time.unscaledTime;
            if (u < s_sweepAt) return;
            s_sweepAt = u + 1f;
            float now = Time.time, dur = Mathf.Max(s_fadeDuration, 0f);
            for (int i = s_views.Count - 1; i >= 0; i--)
            {
                var v = s_views[i];
                // A view unused for more than 10 unscaled seconds is dropped with its fades.
                if (u - v.UsedAt > 10f) { s_views.RemoveAt(i); continue; }
                if (v.Fades.Count == 0) continue;
                // A fade older than the duration is dropped; with 0.5 s, a fade started at 10.0
                // goes at the first sweep after 10.5.
                foreach (var kv in v.Fades) if (now - kv.Value.Start > dur) s_sweepRows.Add(kv.Key);
                for (int k = 0; k < s_sweepRows.Count; ++k) v.Fades.Remove(s_sweepRows[k]);
                s_sweepRows.Clear();
            }
            // Births whose fade has run its course are dropped here too.
            if (s_born.Count > 0)
            {
                // A birth stays until the longest delay plus the duration plus one second have
                // passed: 0.3 + 0.5 + 1 = 1.8 s with a 0.5 s fade.
                foreach (var kv in s_born) if (now - kv.Value > LodFadeDelayMax + dur + 1f) s_sweepRows.Add(kv.Key);
                for (int k = 0; k < s_sweepRows.Count; ++k) s_born.Remove(s_sweepRows[k]);
                s_sweepRows.Clear();
            }
        }

        /// <summary>
        /// Without materials only per-view and per-row state is reset; with materials the copies
        /// are destroyed and the native buffers disposed as well.
        /// </summary>
        internal static void Clear(bool materials)
        {
            s_views.Clear();
            s_born.Clear();
            // Disposed row arrays are regrown zeroed by EnsureRowDrawn, MarkDrawn and FlagRows.
            if (s_rowDrawn.IsCreated) s_rowDrawn.Dispose();
            if (s_rowFlags.IsCreated) s_rowFlags.Dispose();
            s_flagged.Clear();
            s_spans.Clear();
            Array.Clear(s_cands, 0, s_cands.Length); s_candCount = 0;
            if (!materials) return;
            foreach (var e in s_mats.Values) Drop(e);
            s_mats.Clear(); LabCloneMaterials = LabFadeMaterials = 0;
            if (s_ranges.IsCreated) s_ranges.Dispose();
            if (s_out.IsCreated) s_out.Dispose();
            if (s_planes.IsCreated) s_planes.Dispose();
            if (s_sorted.IsCreated) s_sorted.Dispose();
            if (s_sortedS.IsCreated) s_sortedS.Dispose();
            foreach (var arr in new[] { s_eKey, s_rangeRoom, s_rangeBase, s_rangeFilled, s_rangeVis, s_rangeCast, s_rangeSpecial, s_special })
                if (arr.IsCreated) arr.Dispose();
            s_eKey = s_rangeRoom = s_rangeBase = s_rangeFilled = s_rangeVis = s_rangeCast = s_rangeSpecial = s_special = default;
            if (s_eM.IsCreated) s_eM.Dispose();
            if (s_eS.IsCreated) s_eS.Dispose();
            DisposeChecks();
            s_virtualReady = false;
            VirtualPasses.Clear();
        }

        // A life that begins near the camera is left alone.
        internal static void Born(int row)
        {
            // Rows within LodFadeMinDistance of the main camera, or without a ZDO, get no entry
            // and so no fade-in.
            var reg = FarProxies.Registry; var cam = global::Utils.GetMainCamera();
            if (reg == null || cam == null || row < 0) return;
            var zdo = reg.RowZdo(row);
            if (zdo == null || Vector3.Distance(cam.transform.position, zdo.GetPosition()) <= LodFadeMinDistance) return;
            s_born[row] = Time.time;
        }

        internal static void Gone(int row)
        {
            if (s_born.Count > 0) s_born.Remove(row);
            // a row later reused must not count the previous occupant's last frame as presence
            if ((uint)row < (uint)s_rowDrawn.Length) s_rowDrawn[row] = 0;
        }

        // Per-row stagger of a birth's fade, between LodFadeDelayMin and LodFadeDelayMax.
        static float BornDelay(int row)
        {
            // Multiplies the row, folds its high bits down and scales the low 16 bits to [0, 1];
            // row 0 hashes to 0 and gets 0.1 s.
            uint h = unchecked((uint)row * 2654435761u);
            h ^= h >> 15;
            return LodFadeDelayMin + (LodFadeDelayMax - LodFadeDelayMin) * ((h & 0xFFFFu) / 65535f);
        }

        // A row drawn during the last two frames is on screen as of now.
        static NativeArray<int> s_rowDrawn;
        /// <summary>
        /// False when proxies aren't drawing, the ZDO has no instance, flag bit 4 is set or the row
        /// is beyond the array. A stored 0 means never drawn; a row drawn at frame 100 counts
        /// through frame 102.
        /// </summary>
        internal static bool HasVisibleProxy(ZDO zdo)
        {
            if (!FarProxies.Drawing || !FarProxies.TryGetAny(zdo, out var inst)) return false;
            if ((inst.Flags & 4u) != 0 || (uint)inst.Row >= (uint)s_rowDrawn.Length) return false;
            int f = s_rowDrawn[inst.Row];
            return f > 0 && Time.frameCount - f <= 2;
        }

        /// <summary>
        /// Main-thread counterpart of the emit job's RowDrawn write, growing the array when a row
        /// lies past its end.
        /// </summary>
        static void MarkDrawn(int row)
        {
            if (row < 0) return;
            if (row >= s_rowDrawn.Length) GrowKeep(ref s_rowDrawn, row + 1);
            s_rowDrawn[row] = Time.frameCount;
        }

        static void EnsureRowDrawn()
        {
            var reg = FarProxies.Registry;
            // Sized to RowHigh before the emit job, which writes only rows inside the array's
            // length.
            int need = Math.Max(reg != null ? reg.RowHigh : 0, 1);
            if (s_rowDrawn.Length < need) GrowKeep(ref s_rowDrawn, need);
        }

        // Rows this frame's emit pass must resolve on the main thread: active fades and brand-new rows.
        static void FlagRows(View view)
        {
            // Created with zeroed bytes so the job can read it even when no row is flagged.
            if (!s_rowFlags.IsCreated) GrowKeep(ref s_rowFlags, 1);
            foreach (int row in view.Fades.Keys) Flag(row, RowFading);
            if (s_born.Count > 0) foreach (int row in s_born.Keys) Flag(row, RowBorn);
        }

        static void Flag(int row, byte bit)
        {
            if (row < 0) return;
            if (row >= s_rowFlags.Length) GrowKeep(ref s_rowFlags, row + 1);
            // A row enters s_flagged only with its first bit, so it is listed once.
            if (s_rowFlags[row] == 0) s_flagged.Add(row);
            s_rowFlags[row] = (byte)(s_rowFlags[row] | bit);
        }

        static void UnflagRows()
        {
            for (int i = 0; i < s_flagged.Count; ++i) s_rowFlags[s_flagged[i]] = 0;
            s_flagged.Clear();
        }

        // Keeps what the array holds and leaves the new rows zeroed.
        static void GrowKeep<T>(ref NativeArray<T> a, int need) where T : struct
        {
            // At least 1,024 and doubled until the need fits: length 1,500 with need 5,000 becomes
            // 6,000.
            int cap = Math.Max(1024, a.Length * 2);
            while (cap < need) cap *= 2;
            var arr = new NativeArray<T>(cap, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            if (a.IsCreated) { NativeArray<T>.Copy(a, arr, a.Length); a.Dispose(); }
            a = arr;
        }

        // The entry points PortalRenderer calls.
        internal static void Before(WindowState s, Camera cam)
        {
            // The window is its own owner, so its View differs from the same window drawn for
            // another owner.
            if (s != null) Draw(s.Window, cam, ViewKey(s.Window, s.Window, PortalRenderer.WindowRenderLevel));
        }

        // A window camera rendering for another window: the window being rendered, keyed by its owner.
        internal static void BeforeNested(WindowState owner, Camera cam)
        {
            var ps = PortalSystem.Instance;
            var rw = ps != null ? ps.RenderingWindow : null;
            if (rw != null) Draw(rw, cam, ViewKey(owner?.Window, rw, PortalRenderer.WindowRenderLevel));
        }

        internal static void BeforePlain(PortalWindow w, Camera cam)
        {
            if (w != null) Draw(w, cam, ViewKey(null, w, PortalRenderer.WindowRenderLevel));
        }

        // One entry per (owner, window, render level).
        static long ViewKey(PortalWindow owner, PortalWindow w, int level) =>
            ((long)(owner != null ? owner.Id + 1 : 0) << 32) | ((long)(w.Id & 0xFFFFFF) << 8) | (level & 0xFF);

        static void Draw(PortalWindow w, Camera cam, long key)
        {
            // Needs drawing on, a camera and a partner window whose frame serves as the exit.
            if (!FarProxies.Drawing || w == null || cam == null || w.Partner == null) return;
            var ps = PortalSystem.Instance;
            var main = ps != null ? ps.MainForWindows : null;
            // The main camera itself is never drawn into here
            if (main == null || cam == main || !ps.WindowFarPortal(w, out var far)) return;
            // The shared tables must all exist before any job reads them.
            if (!ProxyTables.Templates.IsCreated || !ProxyTables.Parts.IsCreated || !ProxyTables.Variants.IsCreated || !ProxyTables.VariantParts.IsCreated) return;
            long t0 = Stopwatch.GetTimestamp();
            BeginFrame();
            // DrawRan is set when the portal had spans; a failure is counted and handed to
            // FarProxies.Failed, and the finally block empties the fade maps for the next view.
            try { if (Render(w.Partner.Frame, cam, main, far, key)) FarProxies.DrawRan = true; }
            catch (Exception e) { LabErrors++; FarProxies.Failed(e); }
            finally { s_runOf.Clear(); s_fadeOf.Clear(); FarProxies.LabCullMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency; }
        }

        // The game camera itself standing in an area with a far portal: drawn from its own pose, without an exit.
        internal static void GameCameraThrough(Camera cam)
        {
            var ps = PortalSystem.Instance;
            // AreaOf gives the far portal of the area the camera stands in.
            if (!FarProxies.Drawing || cam == null || ps == null || !ps.Areas.AreaOf(cam.transform.position, out _, out _, out var far)) return;
            if (!ProxyTables.Templates.IsCreated || !ProxyTables.Parts.IsCreated || !ProxyTables.Variants.IsCreated || !ProxyTables.VariantParts.IsCreated) return;
            BeginFrame();
            // No exit leaves plane 6 inert; the camera is its own main camera, so LOD selection
            // uses its field of view.
            try { Render(null, cam, cam, far, GameCameraKey); }
            catch (Exception e) { LabErrors++; FarProxies.Failed(e); }
            finally { s_runOf.Clear(); s_fadeOf.Clear(); }
        }

        static bool Render(PortalFrame exit, Camera cam, Camera main, ZDOID far, long key)
        {
            // The view-projection matrix bounds what is seen; the culling matrix bounds the caster
            // volume.
            int cands = Cull(exit, cam.transform.position, cam.cullingMask,
                cam.projectionMatrix * cam.worldToCameraMatrix, cam.cullingMatrix, cam.transform.forward, main, far, key, false);
            if (cands < 0) return false;
            // Nothing emitted still counts as success, with nothing to sort or submit.
            if (cands == 0 || s_emits == 0) return true;
            long ta = Stopwatch.GetTimestamp();
            Sort();
            long tb = Stopwatch.GetTimestamp();
            Submit(cam);
            LabProf[2] += (tb - ta) * WindowScreen.TickMs;
            LabProf[3] += (Stopwatch.GetTimestamp() - tb) * WindowScreen.TickMs;
            return true;
        }

        // The view-dependent half shared by the paths above: span collection, candidate assembly,
        // the cull/emit jobs and the main-thread emission of special instances. exit is null for the
        // game camera's own view. -1 when the portal offers nothing.
        static int Cull(PortalFrame exit, Vector3 camPos, int cullingMask, Matrix4x4 viewVP, Matrix4x4 cullVP, Vector3 forward,
            Camera main, ZDOID far, long key, bool virtualView)
        {
            s_virtualReady = false;
            // No batch table or no spans for the far portal: -1, which callers treat as nothing
            // offered.
            if (!ProxyTables.BatchDraw.IsCreated || FarProxies.CollectSpans(far, s_spans) == 0) return -1;
            // 16 slots cover the 14 planes used.
            Ensure(ref s_planes, 16);
            s_mask = cullingMask;
            s_obliqueClip = Plugin.Clip != null && Plugin.Clip.Value == PortalClip.Oblique;
            s_virtual = virtualView;
            GeometryUtility.CalculateFrustumPlanes(viewVP, s_frustum);
            for (int i = 0; i < 6; ++i) s_planes[i] = PlaneVec(s_frustum[i]);
            // With w = 1e30 every distance is huge, so without an exit this plane never culls.
            var cull = new Vector4(0, 0, 0, 1e30f);
            if (exit != null)
            {
                // Keeps the side of the exit away from the camera
                var n = exit.SignedDistance(camPos) > 0f ? -exit.Forward : exit.Forward;
                // Dist(cull, c) = n·c - n·exit centre, positive on the far side; anything with
                // Dist < -radius lies wholly on the camera's side.
                cull = new Vector4(n.x, n.y, n.z, -Vector3.Dot(n, exit.Center));
            }
            s_planes[6] = cull;
            var light = ShadowLight();
            bool casters = light != null;
            var dir = Vector3.down;
            // With no shadow light ce stays 0 and the Shadows flags are off, so no sweep runs.
            int ce = 0;
            if (casters)
            {
                dir = light.transform.forward;
                GeometryUtility.CalculateFrustumPlanes(cullVP, s_frustum);
                // GeometryUtility gives left, right, bottom, top, near, far; the first five are
                // kept and the far plane is replaced by plane 12.
                for (int i = 0; i < 5; ++i) s_planes[7 + i] = PlaneVec(s_frustum[i]);
                var f = forward;
                // the far end at the shadow distance
                s_planes[12] = new Vector4(-f.x, -f.y, -f.z, Vector3.Dot(f, camPos) + QualitySettings.shadowDistance);
                // The exit plane again, so a swept caster must also reach the far side of the
                // exit.
                s_planes[13] = cull;
                ce = 7;
            }
            // LOD scale from the bias and the main camera's field of view, used for every view of
            // this call.
            float k = s_lodBias / (2f * Mathf.Tan(main.fieldOfView * 0.5f * Mathf.Deg2Rad));
            // Per-view memory for the crossfade
            var view = ViewOf(key);
            float now = Time.time, dur = s_fadeDuration;
            // A previous pose counts only while it is less than one fade duration old and fades
            // are on.
            bool hasPrev = view.PrevFrame >= 0 && dur > 0 && now - view.PrevTime <= dur;
            s_candCount = 0;
            int ro = 0;
            for (int s = 0; s < s_spans.Count; ++s)
            {
                var sp = s_spans[s];
                if (sp.Count <= 0) continue;
                var c = sp.Bounds.center;
                var e = sp.Bounds.extents;
                // Sphere radius of the span's box, for the exit plane and the sweep.
                float rad = e.magnitude + Margin;
                // A span survives when its box is not outside the view frustum and its sphere is
                // not wholly on the camera side, or, failing that, when its sweep reaches the
                // caster volume.
                bool any = !AabbOutside(c, e, 0, 6) && !(Dist(cull, c) < -rad);
                if (!any && casters) any = Sweep(s_planes, 7, ce, c, rad, dir * CasterReach);
                if (!any) { LabSpansCulled++; continue; }
                if (s_candCount == s_cands.Length)
                {
                    // All six candidate arrays grow together so their indices stay aligned.
                    int n = s_candCount * 2;
                    Array.Resize(ref s_cands, n); Array.Resize(ref s_candOut, n); Array.Resize(ref s_grouped, n); Array.Resize(ref s_groupFirst, n); Array.Resize(ref s_groupCount, n); Array.Resize(ref s_groupCand, n);
                }
                s_cands[s_candCount] = sp;
                s_candOut[s_candCount] = ro;
                s_candCount++;
                ro += sp.Count;
            }
            // No candidate: the pose is still remembered so the next view of this key has a
            // previous pose.
            if (s_candCount == 0)
            {
                Remember(view, camPos, k, now);
                return 0;
            }
            LabCandidates += ro;
            // Ensure drops old contents; the cull job writes every slot of every range before
            // anything reads it.
            Ensure(ref s_out, ro);
            Ensure(ref s_ranges, s_candCount);
            // Flags must be set before the cull job reads them.
            FlagRows(view);
            Ensure(ref s_rangeRoom, s_candCount);
            Ensure(ref s_rangeBase, s_candCount);
            Ensure(ref s_rangeFilled, s_candCount);
            Ensure(ref s_rangeVis, s_candCount);
            Ensure(ref s_rangeCast, s_candCount);
            Ensure(ref s_rangeSpecial, s_candCount);
            Ensure(ref s_special, ro);
            // RowDrawn must cover every row before the emit job writes into it.
            EnsureRowDrawn();
            var job = new ProxyCullJob
            {
                Templates = ProxyTables.Templates, LodSets = ProxyTables.LodSets, Variants = ProxyTables.Variants,
                RowFlags = s_rowFlags, Planes = s_planes,
                Out = s_out, Ranges = s_ranges, Room = s_rangeRoom, CasterPlanes = ce, Skip = virtualView ? 4u : 5u,
                MaxLod = s_maxLod, Cam = camPos, PrevCam = hasPrev ? view.PrevPos : camPos,
                Light = dir * CasterReach, K = k, PrevK = hasPrev ? view.PrevK : k,
                Margin = Margin, HasPrev = hasPrev, Animated = dur > 0f,
                Shadows = casters, CameraSideCasts = casters && (s_obliqueClip || WindowFlags.ExitShadows)
            };
            // Candidates on the same page form one group and one scheduled job array.
            Array.Clear(s_grouped, 0, s_candCount);
            // Pages A, B, A make group 0 with ranges 0 and 1 from candidates 0 and 2, and group 1
            // with range 2 from candidate 1; Out offsets stay as assigned.
            int rc = 0, groups = 0;
            for (int s = 0; s < s_candCount; ++s)
            {
                if (s_grouped[s]) continue;
                var page = s_cands[s].Page;
                s_groupFirst[groups] = rc;
                s_groupCand[groups] = s;
                for (int o = s; o < s_candCount; ++o)
                {
                    if (s_grouped[o] || !s_cands[o].Page.Equals(page)) continue;
                    s_grouped[o] = true;
                    s_ranges[rc++] = new CullRange { Start = s_cands[o].Start, Count = s_cands[o].Count, Out = s_candOut[o], DistantOnly = s_cands[o].DistantOnly ? 1 : 0 };
                }
                s_groupCount[groups] = rc - s_groupFirst[groups];
                groups++;
            }
            s_rangeCount = rc;

            // Small views run inline on the main thread.
            long tCull = Stopwatch.GetTimestamp();
            // Small views run inline and never use the native jobs.
            bool inline = ro <= InlineCandidates;
            bool burst = !inline && UseBurst();
            RunCull(job, groups, inline, burst);
            // While checks remain, the managed cull reruns into separate buffers and its answers
            // are compared.
            if (burst && s_verifyLeft > 0) VerifyCull(job, groups, ro, rc);

            long tEmit = Stopwatch.GetTimestamp();
            int room = 0;
            // Running sum of room: rooms 6, 0, 4 give bases 0, 6, 6 and room 10.
            for (int r = 0; r < rc; ++r) { s_rangeBase[r] = room; room += s_rangeRoom[r]; }
            // At least one slot, so the arrays exist even when no part has room.
            Ensure(ref s_eKey, Math.Max(room, 1));
            Ensure(ref s_eM, Math.Max(room, 1));
            Ensure(ref s_eS, Math.Max(room, 1));
            var emit = new EmitJob
            {
                Ranges = s_ranges, Cull = s_out, Variants = ProxyTables.Variants, VariantParts = ProxyTables.VariantParts, Parts = ProxyTables.Parts,
                BatchDraw = ProxyTables.BatchDraw, Base = s_rangeBase,
                Key = s_eKey, M = s_eM, S = s_eS, Filled = s_rangeFilled, Visible = s_rangeVis, Casters = s_rangeCast, SpecialCount = s_rangeSpecial,
                Special = s_special, RowDrawn = s_rowDrawn, Mask = s_mask, Frame = Time.frameCount,
                ObliqueClip = s_obliqueClip
            };
            // VerifyCull may have refused the native jobs, and then the emit runs managed.
            burst &= s_burst == 1;
            RunEmit(emit, groups, inline, burst);
            if (burst && s_verifyLeft > 0) VerifyEmit(emit, groups, room, rc, ro);

            // Main-thread parts start after all reserved room, so they can't overlap job slots.
            s_eRoom = s_eEnd = room;

            // Special instances are emitted here, after the jobs' own parts.
            s_runCount = 0; s_fadeCount = 1; s_fadeBlocksUsed = 0;
            s_fadeRunCount = 0;
            s_keyFade = ProxyTables.RunCount * 4;
            int visible = 0, casterVis = 0, filled = 0;
            for (int group = 0; group < groups; ++group)
            {
                var page = s_cands[s_groupCand[group]].Page;
                for (int r = s_groupFirst[group], e = s_groupFirst[group] + s_groupCount[group]; r < e; ++r)
                {
                    visible += s_rangeVis[r];
                    casterVis += s_rangeCast[r];
                    filled += s_rangeFilled[r];
                    var cr = s_ranges[r];
                    for (int q = 0, n = s_rangeSpecial[r]; q < n; ++q)
                    {
                        // s_special holds the index inside the range, which addresses both s_out
                        // and the page.
                        int i = s_special[cr.Out + q];
                        var o = s_out[cr.Out + i];
                        var inst = page[cr.Start + i];
                        // An instance counts as drawn under the emit job's rule: it emitted a
                        // part, is in view and has flag bit 1 clear.
                        if (EmitInstance(in inst, o, view, hasPrev, now, dur) && o.Vis == 1 && (inst.Flags & 1u) == 0) MarkDrawn(inst.Row);
                    }
                }
            }
            // Job parts plus the parts appended on the main thread past room.
            s_emits = filled + s_eEnd - room;
            // Flags are cleared so the next view doesn't see this view's fades.
            UnflagRows();

            Remember(view, camPos, k, now);
            LabVisible += visible; LabCasters += casterVis;
            double tj = (tEmit - tCull) * WindowScreen.TickMs, te = (Stopwatch.GetTimestamp() - tEmit) * WindowScreen.TickMs;
            if (virtualView) { WindowScreen.LabProf[0] += tj; WindowScreen.LabProf[1] += te; }
            else { LabProf[0] += tj; LabProf[1] += te; LabProfRenders++; }
            // Callers test only the sign and zero of the result, not a count.
            return 1;
        }

        /// <summary>
        /// Per range, packs the parts of visible, non-special instances from Base[ri] on and
        /// records counts; special instances are only listed, in the range's own Out region, which
        /// can't overflow since it holds Count slots.
        /// </summary>
        private struct EmitJob : IJobParallelFor
        {
            [Unity.Collections.ReadOnly] public NativeArray<ProxyInst> Page;
            [Unity.Collections.ReadOnly] public NativeArray<CullRange> Ranges;
            [Unity.Collections.ReadOnly] public NativeArray<CullOut> Cull;
            [Unity.Collections.ReadOnly] public NativeArray<ProxyVariantData> Variants;
            [Unity.Collections.ReadOnly] public NativeArray<ProxyVariantPart> VariantParts;
            [Unity.Collections.ReadOnly] public NativeArray<ProxyPartData> Parts;
            [Unity.Collections.ReadOnly] public NativeArray<int> BatchDraw;
            [Unity.Collections.ReadOnly] public NativeArray<int> Base;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<int> Key;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<Matrix4x4> M;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<Vector4> S;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<int> Filled;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<int> Visible;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<int> Casters;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<int> SpecialCount;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<int> Special;
            [NativeDisableParallelForRestriction] [NativeDisableContainerSafetyRestriction] public NativeArray<int> RowDrawn;
            public int RangeBase, Mask, Frame;
            public bool ObliqueClip;
            public void Execute(int index)
            {
                int ri = RangeBase + index;
                var r = Ranges[ri];
                int q = Base[ri]; // the ranges never overlap, so the packing needs no lock
                int filled = 0, visible = 0, cast = 0, special = 0;
                for (int i = 0; i < r.Count; ++i)
                {
                    // Hidden instances neither count nor reserve anything.
                    var o = Cull[r.Out + i]; if (o.Vis == 0) continue;
                    if (o.Vis == 1) visible++; else cast++;
                    if (o.Pad != 0) { Special[r.Out + special++] = i; continue; }     // left to the main thread
                    var inst = Page[r.Start + i];
                    var vd = Variants[inst.Variant];
                    var sph4 = new Vector4(inst.Center.x, inst.Center.y, inst.Center.z, inst.Radius);
                    bool any = false;
                    for (int j = vd.PartStart, e = vd.PartStart + vd.PartCount; j < e; ++j)
                    {
                        var vp = VariantParts[j];
                        // A part passes with NoLevel, a LodAll mask or the bit of the chosen
                        // level; Culled (255) is not below 8, so only LodAll parts pass then.
                        if (o.Lod != NoLevel && vp.LodMask != ProxyPartData.LodAll && !(o.Lod < 8 && (vp.LodMask & (1 << o.Lod)) != 0)) continue;
                        // BatchDraw packs the layer in the low 8 bits and the shadow mode above; a
                        // negative entry or batch out of range means nothing to draw.
                        int bi = vp.Batch < (uint)BatchDraw.Length ? BatchDraw[vp.Batch] : -1; if (bi < 0) continue;
                        int lay = bi & 0xFF, mode = bi >> 8; if (lay >= 32 || (Mask & (1 << lay)) == 0) continue;
                        int m;
                        if (o.Vis == 1) m = mode;
                        else if (mode == 0) continue;
                        else m = mode == 2 && (o.Vis == 2 || ObliqueClip) ? 2 : 3;
                        int slot = q + filled++;
                        // Key run * 4 + mode, the same encoding Emit uses, so job and main-thread
                        // parts share runs.
                        Key[slot] = vp.Run * 4 + m;
                        // World matrix of the part: instance root times the part's local matrix.
                        M[slot] = inst.Root * Parts[vp.Part].Local;
                        S[slot] = sph4;
                        any = true;
                    }
                    // an instance with no part it can be drawn with never enters drawn state
                    if (any && o.Vis == 1 && (inst.Flags & 1u) == 0 && (uint)inst.Row < (uint)RowDrawn.Length) RowDrawn[inst.Row] = Frame;
                }
                Filled[ri] = filled; Visible[ri] = visible; Casters[ri] = cast; SpecialCount[ri] = special;
            }
        }

        /// <summary>
        /// Emits a special instance's parts on the main thread from the per-view fade memory and
        /// birth times; returns whether any part was emitted.
        /// </summary>
        static bool EmitInstance(in ProxyInst inst, CullOut o, View view, bool hasPrev, float now, float dur)
        {
            var td = inst.LodSet >= 0 ? ProxyTables.LodSets[inst.LodSet] : ProxyTables.Templates[inst.Template];
            byte from = NoLevel, to = NoLevel;
            float fadeFrom = 0f, fadeTo = 0f;
            if (td.LodCount > 0)
            {
                byte lod = o.Lod;
                float bornAt = 0f;
                // Births only apply to templates with LodFadeInOut.
                bool born = td.LodFadeInOut && s_born.Count > 0 && s_born.TryGetValue(inst.Row, out bornAt);
                if (born) bornAt += BornDelay(inst.Row);
                // Until its staggered time a newborn row is treated as Culled, so only LodAll
                // parts show.
                if (born && now < bornAt) lod = Culled;
                if (td.FadeMode == 1 && td.AnimateCrossFading && dur > 0f)
                {
                    bool has = view.Fades.TryGetValue(inst.Row, out var fade);
                    // A running fade whose target changed restarts from the old target toward the
                    // new level.
                    if (has && fade.To != lod)
                    {
                        fade = new Fade { From = fade.To, To = lod, Start = now };
                        view.Fades[inst.Row] = fade;
                    }
                    else if (!has)
                    {
                        byte start;
                        float at = now;
                        // A new fade starts from Culled at bornAt when the delay passed since the
                        // last look, else from the previous level.
                        if (born && now >= bornAt && (!hasPrev || view.PrevTime < bornAt)) { start = Culled; at = bornAt; }
                        else start = hasPrev ? (born && view.PrevTime < bornAt ? Culled : o.Prev) : lod;
                        // A fade starts only when the level changes and the fade has not already
                        // run out.
                        if (start != lod && now - at < dur)
                        {
                            fade = new Fade { From = start, To = lod, Start = at };
                            view.Fades[inst.Row] = fade;
                            has = true;
                        }
                    }
                    // Fade progress: with 0.5 s and a start 0.1 s ago, t = 0.2, fadeFrom 0.8 and
                    // fadeTo -0.8.
                    float t = has ? (now - fade.Start) / dur : 1f;
                    // A finished fade is dropped and the current level drawn plainly.
                    if (has && t >= 1f) { view.Fades.Remove(inst.Row); has = false; }
                    if (has)
                    {
                        from = fade.From; to = fade.To;
                        fadeFrom = 1f - Mathf.Max(t, 0f);
                        fadeTo = -fadeFrom;
                        LabFading++;
                    }
                    else from = lod;
                }
                else
                {
                    from = lod;
                    // Static fade band: the current level draws at o.Fade and the next level, or
                    // Culled past the last, at -o.Fade; lod == o.Lod excludes rows held Culled by
                    // a pending birth.
                    if (td.FadeMode == 1 && lod != Culled && lod == o.Lod && o.Fade > 0f)
                    {
                        fadeFrom = o.Fade; fadeTo = -o.Fade;
                        to = lod + 1 < td.LodCount ? (byte)(lod + 1) : Culled;
                        LabFading++;
                    }
                }
            }
            var vd = ProxyTables.Variants[inst.Variant];
            bool any = false;
            for (int j = vd.PartStart, e = vd.PartStart + vd.PartCount; j < e; ++j)
            {
                var vp = ProxyTables.VariantParts[j];
                float x = 0f;
                // Templates without levels and LodAll parts draw with x = 0, unfaded.
                if (td.LodCount > 0 && vp.LodMask != ProxyPartData.LodAll)
                {
                    bool inFrom = from < 8 && (vp.LodMask & (1 << from)) != 0;
                    bool inTo = to < 8 && (vp.LodMask & (1 << to)) != 0;
                    // A part in both levels shows throughout and needs no fade.
                    if (inFrom && inTo) x = 0f;
                    else if (inFrom) x = fadeFrom;
                    else if (inTo) x = fadeTo;
                    else continue;
                    // At t = 0 fadeFrom is 1 and fadeTo -1: the from-level draws plainly and the
                    // to-level is skipped.
                    if (x >= 1f) x = 0f;
                    else if (x <= -1f) continue;
                }
                any |= Emit(in inst, in vp, o.Vis, x);
            }
            return any;
        }

        /// <summary>
        /// Applies the same layer and shadow rules as the emit job, from the batch's own fields.
        /// </summary>
        static bool Emit(in ProxyInst inst, in ProxyVariantPart vp, byte vis, float x)
        {
            var b = ProxyTables.Batch(vp.Batch);
            if (b == null || (uint)b.Layer >= 32u || (s_mask & (1 << b.Layer)) == 0) return false;
            ShadowCastingMode mode;
            if (vis == 1) mode = b.Shadows;
            else
            {
                if (b.Shadows == ShadowCastingMode.Off) return false;
                mode = b.Shadows == ShadowCastingMode.TwoSided && (vis == 2 || s_obliqueClip) ? ShadowCastingMode.TwoSided : ShadowCastingMode.ShadowsOnly;
            }
            int key;
            if (x == 0f) key = vp.Run * 4 + (int)mode;
            else
            {
                int fade = FadeIndex(x);
                // Run in the low 32 bits, mode in bits 32-33, fade slot from bit 34 on.
                long id = (long)vp.Run | ((long)(int)mode << 32) | ((long)fade << 34);
                if (!s_runOf.TryGetValue(id, out int run))
                {
                    run = s_fadeRunCount++;
                    if (run == s_fadeRunRun.Length)
                    {
                        Array.Resize(ref s_fadeRunRun, run * 2);
                        Array.Resize(ref s_fadeRunMode, run * 2);
                        Array.Resize(ref s_fadeRunFade, run * 2);
                    }
                    s_fadeRunRun[run] = vp.Run;
                    s_fadeRunMode[run] = (int)mode;
                    s_fadeRunFade[run] = fade;
                    s_runOf.Add(id, run);
                }
                // Fading keys start at s_keyFade, above every run * 4 + mode key.
                key = s_keyFade + run;
            }
            int slot = s_eEnd++;
            // Grown keeping contents, since every lower slot already holds a part.
            if (slot >= s_eKey.Length)
            {
                GrowKeep(ref s_eKey, slot + 1);
                GrowKeep(ref s_eM, slot + 1);
                GrowKeep(ref s_eS, slot + 1);
            }
            s_eKey[slot] = key;
            s_eM[slot] = inst.Root * ProxyTables.Parts[vp.Part].Local;
            var c = inst.Center;
            s_eS[slot] = new Vector4(c.x, c.y, c.z, inst.Radius);
            return true;
        }

        // Distinct fade values → fade slots. Slot 0 is "not fading" and never gets a value.
        static int FadeIndex(float x)
        {
            // Exact float equality: parts with the same fade value share a slot and so can share a
            // run.
            if (s_fadeOf.TryGetValue(x, out int i)) return i;
            i = s_fadeCount++;
            if (i == s_fadeVals.Length) Array.Resize(ref s_fadeVals, i * 2);
            s_fadeVals[i] = x;
            s_fadeOf.Add(x, i);
            return i;
        }

        // Counting sort of the emitted parts by key into runs, each run contiguous in s_sorted.
        static void Sort()
        {
            int fadeBase = s_keyFade;
            int keys = fadeBase + s_fadeRunCount;
            // Replaced without copying; the counts are cleared and refilled below.
            if (s_keyCount.Length < keys)
            {
                int n = Math.Max(keys, s_keyCount.Length * 2);
                s_keyCount = new int[n];
                s_keyRun = new int[n];
            }
            Array.Clear(s_keyCount, 0, keys);
            s_keysUsed.Clear();
            // Only the filled part of each range is counted; room left unused by hidden levels or
            // special instances is skipped.
            for (int r = 0; r < s_rangeCount; ++r)
                for (int p = s_rangeBase[r], e = p + s_rangeFilled[r]; p < e; ++p) Count(s_eKey[p]);
            for (int p = s_eRoom; p < s_eEnd; ++p) Count(s_eKey[p]);
            // Keys 9, 4, 9, 13 give runs {4: start 0, count 1}, {9: start 1, count 2}, {13: start
            // 3, count 1}.
            s_keysUsed.Sort();
            s_runCount = 0;
            int start = 0;
            for (int i = 0; i < s_keysUsed.Count; ++i)
            {
                int key = s_keysUsed[i];
                int count = s_keyCount[key];
                int run = s_runCount++;
                if (run == s_runs.Length)
                {
                    Array.Resize(ref s_runs, run * 2);
                    Array.Resize(ref s_farRuns, run * 2);
                }
                int src, mode, fade = 0;
                // Keys below fadeBase decode as run and mode; fading keys look up their run, mode
                // and fade slot.
                if (key < fadeBase) { src = key >> 2; mode = key & 3; }
                else
                {
                    src = s_fadeRunRun[key - fadeBase];
                    mode = s_fadeRunMode[key - fadeBase];
                    fade = s_fadeRunFade[key - fadeBase];
                }
                // Min and Max start inverted so the first Place sets them.
                s_runs[run] = new Run
                {
                    Batch = ProxyTables.RunBatch(src), Mpb = ProxyTables.RunMpb(src), Fade = fade, Mode = (ShadowCastingMode)mode, Count = count, Start = start,
                    Min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), Max = new Vector3(float.MinValue, float.MinValue, float.MinValue)
                };
                s_keyRun[key] = run;
                start += count;
            }
            // Ensure drops old contents; the counts sum to start, so Place fills every slot.
            Ensure(ref s_sorted, start);
            Ensure(ref s_sortedS, start);
            for (int r = 0; r < s_rangeCount; ++r)
                for (int p = s_rangeBase[r], e = p + s_rangeFilled[r]; p < e; ++p) Place(p);
            for (int p = s_eRoom; p < s_eEnd; ++p) Place(p);
            int version = FarProxies.Version;
            for (int i = 0; i < s_runCount; ++i)
            {
                ref var run = ref s_runs[i];
                var b = ProxyTables.Batch(run.Batch);
                var size = run.Max - run.Min;
                // Matrices is a slice of s_sorted, valid until the next Sort refills or regrows
                // it.
                s_farRuns[i] = new FarRun
                {
                    Mesh = b.Mesh, Submesh = b.Submesh, Material = b.Material, PassIndex = -1,
                    Pass = run.Mode == ShadowCastingMode.ShadowsOnly ? FarPass.ShadowCaster : FarPass.Deferred, Lod = 0, Shadow = run.Mode, MpbBucket = run.Mpb,
                    Matrices = new NativeSlice<Matrix4x4>(s_sorted, run.Start, run.Count), Bounds = new Bounds(run.Min + size * 0.5f, size), Version = version
                };
            }
            LabRuns += s_runCount;
        }

        static void Count(int key)
        {
            if (s_keyCount[key]++ == 0) s_keysUsed.Add(key);
        }

        /// <summary>
        /// Writes part p at its run's next cursor slot and grows the run's box by the part's
        /// sphere.
        /// </summary>
        static void Place(int p)
        {
            ref var run = ref s_runs[s_keyRun[s_eKey[p]]];
            int at = run.Start + run.Cursor++;
            s_sorted[at] = s_eM[p];
            var s = s_eS[p];
            s_sortedS[at] = s;
            run.Min = Vector3.Min(run.Min, new Vector3(s.x - s.w, s.y - s.w, s.z - s.w));
            run.Max = Vector3.Max(run.Max, new Vector3(s.x + s.w, s.y + s.w, s.z + s.w));
        }

        /// <summary>
        /// Managed staging array for command buffer draws, one chunk at a time.
        /// </summary>
        static readonly Matrix4x4[] s_chunk = new Matrix4x4[MaxChunk];

        static void Submit(Camera cam)
        {
            var rp = new RenderParams(null) { camera = cam };
            int batches = 0, instances = 0;
            for (int i = 0; i < s_runCount; ++i)
            {
                ref var run = ref s_runs[i];
                ref var farRun = ref s_farRuns[i];
                var b = ProxyTables.Batch(run.Batch);
                // Runs whose batch lost its mesh or material are skipped.
                if (b == null || b.Mesh == null || b.Material == null) continue;
                var e = EntryOf(b.Material);
                // Materials the instanced path can't draw are handed to FarProxies.RejectMaterial.
                if (!e.Ok) { FarProxies.RejectMaterial(b.Material); continue; }
                Resync(e);
                // A fading run uses the fade copy with a fade block; without a fade copy it draws
                // the plain material without unity_LODFade.
                float fade = run.Fade > 0 ? s_fadeVals[run.Fade] : 0f;
                bool f = fade != 0 && e.Fade != null;
                rp.material = f ? e.Fade : e.Draw;
                rp.matProps = f ? FadeBlock(run.Mpb, fade) : ProxyTables.Mpb(run.Mpb);
                rp.layer = b.Layer;
                rp.shadowCastingMode = run.Mode;
                rp.receiveShadows = b.ReceiveShadows;
                rp.lightProbeUsage = b.LightProbes;
                rp.reflectionProbeUsage = b.ReflectionProbes;
                // Motion vectors are off only when the batch forces none; otherwise only camera
                // motion is used.
                rp.motionVectorMode = b.MotionVectors == MotionVectorGenerationMode.ForceNoMotion ? MotionVectorGenerationMode.ForceNoMotion : MotionVectorGenerationMode.Camera;
                rp.renderingLayerMask = b.RenderingLayerMask;
                rp.worldBounds = farRun.Bounds;
                int left = run.Count, start = run.Start;
                try
                {
                    while (left > 0)
                    {
                        // Chunks of at most MaxChunk instances starting at the run's slot in
                        // s_sorted.
                        int k = Math.Min(left, MaxChunk);
                        Graphics.RenderMeshInstanced(rp, b.Mesh, b.Submesh, s_sorted, k, start);
                        start += k; left -= k; batches++; instances += k;
                    }
                }
                catch (Exception x)
                {
                    LabErrors++;
                    // One warning per 10 seconds at most; the material is rejected either way.
                    if (Time.unscaledTime >= s_errorAt) { s_errorAt = Time.unscaledTime + 10f; Plugin.Log.LogWarning($"FarProxies: submitting {b} to {cam.name} failed (its states stay real from now on): {x.Message}"); }
                    FarProxies.RejectMaterial(b.Material);
                }
            }
            if (batches > 0) LabRenders++;
            FarProxies.LabDrawCalls += batches; FarProxies.LabDrawInstances += instances; FarProxies.LabInstanced += instances;
        }

        // A reused property block per fading run: the run's own values plus unity_LODFade.
        static MaterialPropertyBlock FadeBlock(int mpb, float x)
        {
            MaterialPropertyBlock blk;
            if (s_fadeBlocksUsed < s_fadeBlocks.Count) blk = s_fadeBlocks[s_fadeBlocksUsed];
            else { blk = new MaterialPropertyBlock(); s_fadeBlocks.Add(blk); }
            s_fadeBlocksUsed++;
            blk.Clear();
            var pb = ProxyTables.MpbOf(mpb);
            if (pb != null)
            {
                foreach (var v in pb.Values)
                {
                    if (v.Kind == ProxyMpbValue.Int) blk.SetInt(v.Id, (int)v.Value.x);
                    else if (v.Kind == ProxyMpbValue.Float) blk.SetFloat(v.Id, v.Value.x);
                    else blk.SetVector(v.Id, v.Value);
                }
            }
            // Second component rounded toward zero to sixteenths: 0.73 gives 11/16 = 0.6875, -0.73
            // gives -0.6875.
            float enc = Mathf.Sign(x) * Mathf.Floor(Mathf.Abs(x) * 16f) / 16f;
            blk.SetVector(s_lodFadeId, new Vector4(x, enc, 0f, 0f));
            return blk;
        }

        static Vector4 PlaneVec(Plane p) => new Vector4(p.normal.x, p.normal.y, p.normal.z, p.distance);
        static float Dist(Vector4 p, Vector3 c) => p.x * c.x + p.y * c.y + p.z * c.z + p.w;

        static bool AabbOutside(Vector3 c, Vector3 ext, int from, int count)
        {
            for (int i = from; i < from + count; ++i)
            {
                var p = s_planes[i];
                // Projected half-size of the box on the plane normal plus Margin; the box is
                // outside when its centre lies farther behind than that.
                float r = Mathf.Abs(p.x) * ext.x + Mathf.Abs(p.y) * ext.y + Mathf.Abs(p.z) * ext.z + Margin;
                if (Dist(p, c) < -r) return true;
            }
            return false;
        }

        // Slab test of the segment from c along ray (t in [0, 1]) against the planes from `from` on, each
        // widened by r: true when some part of the segment lies inside all of them.
        internal static bool Sweep(NativeArray<Vector4> planes, int from, int count, Vector3 c, float r, Vector3 ray)
        {
            float lo = 0f, hi = 1f;
            for (int i = from; i < from + count; ++i)
            {
                var p = planes[i];
                // Point c + t * ray lies inside the widened plane where f + g * t ≥ 0.
                float f = p.x * c.x + p.y * c.y + p.z * c.z + p.w + r;
                float g = p.x * ray.x + p.y * ray.y + p.z * ray.z;
                // Parallel to the plane: the whole segment is either inside or outside it.
                if (g == 0f) { if (f < 0f) return false; continue; }
                float t = -f / g;
                // Example: plane y ≥ 0, c.y = -5, r = 1, ray (0, -1000, 0): f = -4, g = -1000, t =
                // -0.004 lowers hi below lo and the test fails.
                if (g > 0f) { if (t > lo) lo = t; }
                else if (t < hi) hi = t;
                if (lo > hi) return false;
            }
            return true;
        }

        static void Ensure<T>(ref NativeArray<T> a, int need) where T : struct
        {
            // Contents aren't kept: at least 64 and doubled until the need fits, so need 100 from
            // nothing gives 128.
            int cap = a.IsCreated ? a.Length : 0;
            if (need <= cap) return;
            int n = Math.Max(64, cap * 2);
            while (n < need) n *= 2;
            if (a.IsCreated) a.Dispose();
            a = new NativeArray<T>(n, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        }

        static bool s_virtual;

        // The same pipeline as Draw/Render for a virtual view: cull and sort only, the runs are recorded
        // into command buffers afterwards.
        internal static bool CollectVirtual(in VirtualView v, ZDOID far)
        {
            s_virtualReady = false;
            if (!FarProxies.Drawing || v.Window == null) return false;
            if (!ProxyTables.Templates.IsCreated || !ProxyTables.Parts.IsCreated || !ProxyTables.Variants.IsCreated || !ProxyTables.VariantParts.IsCreated) return false;
            var sys = PortalSystem.Instance;
            var main = sys != null ? sys.MainForWindows : null;
            if (main == null) return false;
            long t0 = Stopwatch.GetTimestamp();
            BeginFrame();
            try
            {
                // Level 0, with the window as owner only when the view has a state.
                long key = ViewKey(v.HasState ? v.Window : null, v.Window, 0);
                // The scissored projection serves both for visibility and as the caster volume.
                var vp = PortalMath.Scissor(v.Rect) * v.Proj * v.View;
                int cands = Cull(v.Exit, v.Eye, v.CullingMask, vp, vp, v.Forward, main, far, key, true);
                if (cands >= 0) FarProxies.DrawRan = true;
                if (cands > 0 && s_emits > 0)
                {
                    long tb = Stopwatch.GetTimestamp();
                    Sort();
                    WindowScreen.LabProf[2] += (Stopwatch.GetTimestamp() - tb) * WindowScreen.TickMs;
                    s_virtualReady = true;
                }
                LabVirtualViews++;
                return s_virtualReady;
            }
            catch (Exception x) { LabErrors++; FarProxies.Failed(x); return false; }
            finally { s_virtual = false; s_runOf.Clear(); s_fadeOf.Clear(); FarProxies.LabCullMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency; }
        }

        internal static int RecordVirtualBody(CommandBuffer cb)
        {
            if (!s_virtualReady) return 0;
            int n = 0;
            for (int i = 0; i < s_runCount; ++i)
            {
                // Body draws skip caster-only runs.
                if (s_runs[i].Mode == ShadowCastingMode.ShadowsOnly) continue;
                n += RecordRun(cb, i, false, default);
            }
            LabVirtualBodyDraws += n;
            return n;
        }

        internal static int RecordVirtualCasters(CommandBuffer cb, in VirtualCascade c)
        {
            if (!s_virtualReady) return 0;
            int n = 0;
            for (int i = 0; i < s_runCount; ++i)
            {
                // Every run with shadows casts, including normally drawn ones.
                if (s_runs[i].Mode != ShadowCastingMode.Off)
                    n += RecordRun(cb, i, true, c);
            }
            LabVirtualCasterDraws += n;
            return n;
        }

        static int RecordRun(CommandBuffer cb, int run, bool caster, in VirtualCascade c)
        {
            ref var r = ref s_runs[run];
            var b = ProxyTables.Batch(r.Batch);
            if (b == null || b.Mesh == null || b.Material == null) return 0;
            var e = EntryOf(b.Material);
            if (!e.Ok) return 0;
            Resync(e);
            float fade = r.Fade > 0 ? s_fadeVals[r.Fade] : 0f;
            bool f = fade != 0 && e.Fade != null;
            var mat = f ? e.Fade : e.Draw;
            var vp = VirtualPasses.Of(mat);
            // x is the body pass and y the caster pass; negative means the material has none.
            int pass = caster ? vp.y : vp.x;
            if (pass < 0) { LabVirtualNoPass++; return 0; }
            int n = 0;
            int end = r.Start + r.Count;
            if (!caster)
            {
                for (int i = r.Start; i < end; i += MaxChunk)
                {
                    int k = Math.Min(MaxChunk, end - i);
                    // Body draws copy whole chunks without per-instance tests.
                    NativeArray<Matrix4x4>.Copy(s_sorted, i, s_chunk, 0, k);
                    n += Flush(cb, b, mat, pass, r.Mpb, f ? fade : 0f, k, false);
                }
                return n;
            }
            // Casters: each instance is checked against the cascade.
            int m = 0;
            for (int i = r.Start; i < end; ++i)
            {
                var d = s_sortedS[i];
                // Each caster is tested against the cascade by its bounding sphere; a full chunk
                // flushes at once.
                if (c.Casts(new Vector3(d.x, d.y, d.z), d.w))
                {
                    s_chunk[m++] = s_sorted[i];
                    if (m == MaxChunk) { n += Flush(cb, b, mat, pass, r.Mpb, f ? fade : 0f, m, true); m = 0; }
                }
            }
            if (m > 0) n += Flush(cb, b, mat, pass, r.Mpb, f ? fade : 0f, m, true);
            return n;
        }

        // The run's own values plus unity_LODFade when fading; a body draw also gets the window's ambient.
        static int Flush(CommandBuffer cb, ProxyBatch b, Material mat, int pass, int mpb, float fade, int n, bool caster)
        {
            var blk = s_virtualBlock;
            blk.Clear();
            var pb = ProxyTables.MpbOf(mpb);
            if (pb != null)
            {
                foreach (var v in pb.Values)
                {
                    if (v.Kind == ProxyMpbValue.Int) blk.SetInt(v.Id, (int)v.Value.x);
                    else if (v.Kind == ProxyMpbValue.Float) blk.SetFloat(v.Id, v.Value.x);
                    else blk.SetVector(v.Id, v.Value);
                }
            }
            if (fade != 0f)
            {
                float enc = Mathf.Sign(fade) * Mathf.Floor(Mathf.Abs(fade) * 16f) / 16f;
                blk.SetVector(s_lodFadeId, new Vector4(fade, enc, 0f, 0f));
            }
            // Body draws also take the window's ambient values for the n instances.
            if (!caster) WindowScreen.AddAmbient(blk, n);
            cb.DrawMeshInstanced(b.Mesh, b.Submesh, mat, pass, s_chunk, n, blk);
            return 1;
        }

        internal static int LastRunCount => s_runCount;
        /// <summary>
        /// The runs of the last Sort, valid until the next view sorts.
        /// </summary>
        internal static FarRun LastRun(int i) => s_farRuns[i];

        internal static string DescribeProf()
        {
            if (LabProfRenders == 0) return "proxies per camera render: none";
            return $"proxies per camera render (ms, {LabProfRenders} renders): cull job {LabProf[0] / LabProfRenders:0.000} emit {LabProf[1] / LabProfRenders:0.000} " +
                $"sort {LabProf[2] / LabProfRenders:0.000} submit {LabProf[3] / LabProfRenders:0.000}; Burst {LabBurst}";
        }

        internal static string Describe() =>
            $"drawn into {LabRenders} renders ({LabCandidates} candidates, {LabVisible} in view, {LabCasters} shadow casters only, {LabFading} fading, " +
            $"{LabRuns} runs, {LabSpansCulled} spans culled whole, {LabErrors} errors), views {s_views.Count}, born {s_born.Count}, " +
            $"materials {s_mats.Count} ({LabCloneMaterials} instancing copies, {LabFadeMaterials} fade copies), handoff skips {LabHandoffSkips}, " +
            $"first-frame checks {LabFirstFrameChecks}, LOD bias {s_lodBias:0.##}, max LOD {s_maxLod}, fade {s_fadeDuration:0.###} s";

        internal static void LabResetCounters()
        {
            LabRenders = LabSpansCulled = LabErrors = LabFading = LabCasters = LabVisible = LabCandidates = 0;
            LabRuns = 0; LabHandoffSkips = LabFirstFrameChecks = 0;
        }

        // One state per view key: the previous camera pose and the running crossfades.
        sealed class View
        {
            internal long Key;
            /// <summary>
            /// PrevFrame -1 means no previous pose yet.
            /// </summary>
            internal int PrevFrame = -1;
            internal Vector3 PrevPos;
            internal float PrevK, PrevTime;
            internal readonly Dictionary<int, Fade> Fades = new Dictionary<int, Fade>();
            /// <summary>
            /// Unscaled time of last use; BeginFrame drops views unused for 10 seconds.
            /// </summary>
            internal float UsedAt;
        }
        static readonly List<View> s_views = new List<View>();
        /// <summary>
        /// A running crossfade of one row: from level, to level, start time.
        /// </summary>
        struct Fade { internal byte From, To; internal float Start; }

        sealed class MatEntry
        {
            internal Material Source;
            internal Material Draw;
            internal Material Fade;
            internal Shader Shader;
            /// <summary>
            /// Ok is set when Draw can be used instanced; Clone marks Draw as a copy that Drop
            /// destroys.
            /// </summary>
            internal bool Ok;
            internal bool Clone;
            internal LocalKeyword FadeKeyword;
            internal float SyncedAt;
        }

        internal struct CullOut
        {
            public byte Vis;
            public byte Lod;
            public byte Prev;
            /// <summary>
            /// Pad is the special-instance mark set by the cull job.
            /// </summary>
            public byte Pad;
            public float Fade;
        }

        private struct CullRange
        {
            public int Start;
            public int Count;
            public int Out;
            public int DistantOnly;
        }

        private struct Run
        {
            public int Batch;
            public int Mpb;
            public int Fade;
            public int Count;
            public int Start;
            /// <summary>
            /// Next free offset inside the run, advanced by Place.
            /// </summary>
            public int Cursor;
            public ShadowCastingMode Mode;
            public Vector3 Min;
            public Vector3 Max;
        }

        static void RunCull(ProxyCullJob job, int groups, bool inline, bool burst)
        {
            var handle = default(JobHandle);
            for (int b = 0; b < groups; ++b)
            {
                job.Page = s_cands[s_groupCand[b]].Page;
                job.RangeBase = s_groupFirst[b];
                int count = s_groupCount[b];
                // Inline mode executes each range in turn on the main thread.
                if (inline) { for (int i = 0; i < count; ++i) job.Execute(i); continue; }
                // Every group's handle is combined so one Complete waits for all of them.
                handle = JobHandle.CombineDependencies(handle, burst ? BurstCull(job, count) : job.Schedule(count, 1));
            }
            if (!inline)
            {
                JobHandle.ScheduleBatchedJobs();
                handle.Complete();
            }
        }

        static void RunEmit(EmitJob emit, int groups, bool inline, bool burst)
        {
            var handle = default(JobHandle);
            for (int b = 0; b < groups; ++b)
            {
                emit.Page = s_cands[s_groupCand[b]].Page;
                emit.RangeBase = s_groupFirst[b];
                int count = s_groupCount[b];
                if (inline) { for (int i = 0; i < count; ++i) emit.Execute(i); continue; }
                handle = JobHandle.CombineDependencies(handle, burst ? BurstEmit(emit, count) : emit.Schedule(count, 1));
            }
            if (!inline)
            {
                JobHandle.ScheduleBatchedJobs();
                handle.Complete();
            }
        }

        /// <summary>
        /// Byte view of a table for the native library, with the element size as the reinterpret
        /// size.
        /// </summary>
        static NativeArray<byte> Bytes<T>(NativeArray<T> a) where T : struct => a.Reinterpret<byte>(UnsafeUtility.SizeOf<T>());

        /// <summary>
        /// Packs position and K, previous position and K, light ray and Margin into vectors and the
        /// four booleans into bits 1, 2, 4, 8.
        /// </summary>
        static JobHandle BurstCull(in ProxyCullJob j, int n) => BurstBootstrapModule.ViewCull.Invoke(
            Bytes(j.Page), Bytes(j.Ranges), Bytes(j.Templates), Bytes(j.LodSets), Bytes(j.Variants), j.RowFlags, j.Planes,
            Bytes(j.Out), j.Room, j.RangeBase, n, j.CasterPlanes, j.MaxLod, j.Skip,
            new Vector4(j.Cam.x, j.Cam.y, j.Cam.z, j.K), new Vector4(j.PrevCam.x, j.PrevCam.y, j.PrevCam.z, j.PrevK),
            new Vector4(j.Light.x, j.Light.y, j.Light.z, j.Margin),
            (j.HasPrev ? 1 : 0) | (j.Animated ? 2 : 0) | (j.Shadows ? 4 : 0) | (j.CameraSideCasts ? 8 : 0), default(JobHandle));

        static JobHandle BurstEmit(in EmitJob e, int n) => BurstBootstrapModule.ViewEmit.Invoke(
            Bytes(e.Page), Bytes(e.Ranges), Bytes(e.Cull), Bytes(e.Variants), Bytes(e.VariantParts), Bytes(e.Parts),
            e.BatchDraw, e.Base, e.Key, e.M, e.S, e.Filled, e.Visible, e.Casters, e.SpecialCount, e.Special, e.RowDrawn,
            e.RangeBase, n, e.Mask, e.Frame, e.ObliqueClip, default(JobHandle));

        static bool UseBurst()
        {
            // Decided once; the library's struct sizes must match the managed layouts.
            if (s_burst == 0)
            {
                s_burst = -1;
                if (!BurstBootstrapModule.Ensure())
                    LabBurst = "off: " + BurstBootstrapModule.Status;
                else
                {
                    var sizes = BurstBootstrapModule.ViewSizes;
                    if (BurstBootstrapModule.ViewCull == null || BurstBootstrapModule.ViewEmit == null || sizes == null)
                        LabBurst = "off: the library has no view jobs";
                    else if (sizes.Length < 7 || sizes[0] != UnsafeUtility.SizeOf<ProxyInst>() ||
                        sizes[1] != UnsafeUtility.SizeOf<CullRange>() || sizes[2] != UnsafeUtility.SizeOf<CullOut>() ||
                        sizes[3] != UnsafeUtility.SizeOf<ProxyTemplateData>() || sizes[4] != UnsafeUtility.SizeOf<ProxyVariantData>() ||
                        sizes[5] != UnsafeUtility.SizeOf<ProxyVariantPart>() || sizes[6] != UnsafeUtility.SizeOf<ProxyPartData>())
                        LabBurst = "off: the library mirrors other table layouts (" + string.Join<int>("/", sizes) + ")";
                    else { s_burst = 1; LabBurst = "on, checking"; }
                }
                Plugin.Log.LogInfo("FarProxies: Burst jobs " + LabBurst);
            }
            // Even when accepted, the native jobs run only while Burst is active.
            return s_burst == 1 && BurstBootstrapModule.BurstActive;
        }

        // The library's cull answers, compared with our own managed jobs run on the same input.
        static void VerifyCull(in ProxyCullJob job, int groups, int total, int rangeCount)
        {
            Ensure(ref s_chkOut, total);
            Ensure(ref s_chkRoom, rangeCount);
            var j = job;
            j.Out = s_chkOut; j.Room = s_chkRoom;
            RunCull(j, groups, false, false);
            int differ = 0;
            for (int i = 0; i < total; ++i)
            {
                var a = s_out[i]; var b = s_chkOut[i];
                if (a.Vis != b.Vis || a.Lod != b.Lod || a.Prev != b.Prev || a.Pad != b.Pad ||
                    Mathf.Abs(a.Fade - b.Fade) > 1e-4f) differ++;
            }
            LabBurstChecked += total; LabBurstDiffer += differ;
            // More than one differing answer per thousand refuses: 6 of 5,000 refuses, 5 of 5,000
            // doesn't.
            if (differ * 1000L > total)
                RefuseBurst($"the Burst cull differs from ours on {differ} of {total} instances");
        }

        static void VerifyEmit(in EmitJob emit, int groups, int room, int rangeCount, int total)
        {
            Ensure(ref s_chkKey, Math.Max(room, 1));
            Ensure(ref s_chkM, Math.Max(room, 1));
            Ensure(ref s_chkS, Math.Max(room, 1));
            Ensure(ref s_chkFilled, rangeCount);
            Ensure(ref s_chkVis, rangeCount);
            Ensure(ref s_chkCast, rangeCount);
            Ensure(ref s_chkSpecialCount, rangeCount);
            Ensure(ref s_chkSpecial, total);
            var chk = emit;
            chk.Key = s_chkKey; chk.M = s_chkM; chk.S = s_chkS; chk.Filled = s_chkFilled;
            chk.Visible = s_chkVis; chk.Casters = s_chkCast; chk.SpecialCount = s_chkSpecialCount; chk.Special = s_chkSpecial;
            RunEmit(chk, groups, false, false);
            string why = null;
            // Counts must match exactly, keys and spheres exactly, and matrices within Near's
            // tolerance.
            for (int r = 0; r < rangeCount && why == null; ++r)
            {
                if (s_rangeFilled[r] != s_chkFilled[r] || s_rangeVis[r] != s_chkVis[r] ||
                    s_rangeCast[r] != s_chkCast[r] || s_rangeSpecial[r] != s_chkSpecialCount[r])
                { why = $"range {r}: parts {s_rangeFilled[r]}/{s_chkFilled[r]}, special {s_rangeSpecial[r]}/{s_chkSpecialCount[r]}"; break; }
                int b = s_rangeBase[r];
                for (int p = b, e = b + s_rangeFilled[r]; p < e; ++p)
                {
                    if (s_eKey[p] != s_chkKey[p] || s_eS[p] != s_chkS[p] || !Near(s_eM[p], s_chkM[p]))
                    { why = $"range {r}, part {p - s_rangeBase[r]}: key {s_eKey[p]}/{s_chkKey[p]}"; break; }
                }
                int o = s_ranges[r].Out;
                for (int q = 0; q < s_rangeSpecial[r] && why == null; ++q)
                    if (s_special[o + q] != s_chkSpecial[o + q]) why = $"range {r}: special {q}";
            }
            if (why != null) { RefuseBurst("the Burst emission differs from ours (" + why + ")"); return; }
            // After the last check the native jobs run unchecked and the check buffers are freed.
            if (--s_verifyLeft == 0) { LabBurst = $"on (checked against ours: {VerifyCulls} renders, {LabBurstChecked} instances, {LabBurstDiffer} cull answers a float step apart)"; Plugin.Log.LogInfo("FarProxies: Burst jobs " + LabBurst); DisposeChecks(); }
        }

        static bool Near(in Matrix4x4 a, in Matrix4x4 b)
        {
            for (int i = 0; i < 16; ++i)
                if (Mathf.Abs(a[i] - b[i]) > 1e-5f * (1f + Mathf.Abs(a[i]))) return false;
            return true;
        }

        static void RefuseBurst(string why)
        {
            // Refusal is permanent; UseBurst will not decide again.
            s_burst = -1; LabBurst = "refused: " + why;
            Plugin.Log.LogWarning("FarProxies: " + why + "; the proxies' own jobs run instead.");
            DisposeChecks();
        }

        static void DisposeChecks()
        {
            foreach (var arr in new[] { s_chkRoom, s_chkKey, s_chkFilled, s_chkVis, s_chkCast, s_chkSpecialCount, s_chkSpecial })
                if (arr.IsCreated) arr.Dispose();
            s_chkRoom = s_chkKey = s_chkFilled = s_chkVis = s_chkCast = s_chkSpecialCount = s_chkSpecial = default;
            if (s_chkOut.IsCreated) s_chkOut.Dispose();
            if (s_chkM.IsCreated) s_chkM.Dispose();
            if (s_chkS.IsCreated) s_chkS.Dispose();
        }

        static void Remember(View view, Vector3 camPos, float k, float now)
        {
            // Stores the pose, LOD scale and time that the next Cull of this key uses as its
            // previous frame.
            view.PrevPos = camPos; view.PrevK = k; view.PrevTime = now; view.PrevFrame = Time.frameCount; view.UsedAt = Time.unscaledTime;
        }

        static View ViewOf(long key)
        {
            // Linear search; a new key gets a View with no previous pose.
            for (int i = 0; i < s_views.Count; ++i) if (s_views[i].Key == key) return s_views[i];
            var v = new View { Key = key, UsedAt = Time.unscaledTime };
            s_views.Add(v);
            return v;
        }

        // The directional light that casts the shadows. Null when shadows are off or the sun casts none.
        static Light ShadowLight()
        {
            // No shadows in quality settings or no shadow distance means no casters at all.
            if (QualitySettings.shadows == ShadowQuality.Disable || QualitySettings.shadowDistance <= 0f) return null;
            var env = EnvMan.instance;
            var sun = env != null ? env.m_dirLight : null;
            // The environment's directional light first, RenderSettings.sun otherwise.
            if (sun == null) sun = RenderSettings.sun;
            if (sun == null || !sun.isActiveAndEnabled || sun.shadows == LightShadows.None || sun.intensity <= 0f || sun.type != LightType.Directional) return null;
            return sun;
        }
    }
}
