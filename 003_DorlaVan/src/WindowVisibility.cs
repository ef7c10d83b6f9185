using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    /// <summary>
    /// <para>Per-window visibility counted on the GPU from the window id mask and read back
    /// asynchronously. Every result is tagged with the frame it describes.</para>
    ///
    /// <para><b>Statistics.</b> The near/far depth under a window's rectangle are computed on the
    /// GPU: per window a uint4 slot (z near, z far, water pixels, total pixels — the floats' bit
    /// patterns).</para>
    ///
    /// <para>Results are attributed by frame. A ring holds 3 entries, and a readback that outlives
    /// GiveUpFrames is orphaned instead of overwriting the state it belongs to. A fresh VisId starts
    /// unknown, and a result is applied only to states that existed when the frame was recorded.</para>
    /// </summary>
    public sealed class WindowVisibility : IWindowVisibility, IWindowPart, IDisposable
    {
        private readonly WindowPipelineSettings _settings;
        private readonly ComputeShader _count;
        private readonly bool _supported;
        private readonly int _kClear = -1, _kCount = -1, _kStatsClear = -1, _kDepthStats = -1;

        /// <summary>Water level passed to the depth-statistics pass.</summary>
        internal float WaterLevel = 30f;

        private sealed class Entry               // one readback per capture, any number of windows
        {
            /// <summary>Counts, and the statistics slots: uint4 (z near, z far, water pixels, total pixels).</summary>
            public ComputeBuffer Counts, Stats;
            /// <summary>This capture's statistics slots in use (0..31); the readback transfers
            /// exactly (StatsCount × 16) bytes from offset 0.</summary>
            public int StatsCount;
            public bool StatsCleared;
            public bool Scheduled, WantCounts, WantStats, CountsDone, StatsDone, Failed;
            /// <summary>
            /// 512 counts: id v's visible pixels sit at v, and its disoccluded pixels sit at 256 +
            /// v.
            /// </summary>
            public readonly uint[] CountData = new uint[1 << 9];
            /// <summary>
            /// 32 slots of 4 uints.
            /// </summary>
            public readonly uint[] StatsData = new uint[1 << 7];
            /// <summary>Bit VisId set for every window whose state existed when this capture was
            /// recorded — the only ids this capture's data may describe.</summary>
            public readonly ulong[] Expected = new ulong[1 << 2];
            /// <summary>Frame whose windows this capture describes.</summary>
            public int Frame = -100;
            /// <summary>Pinned callbacks (allocation-free scheduling).</summary>
            public Action<AsyncGPUReadbackRequest> OnCounts, OnStats;
            /// <summary>
            /// A part that was not wanted counts as done.
            /// </summary>
            public bool Finished => (!WantCounts || CountsDone) && (!WantStats || StatsDone);
        }

        /// <summary>
        /// Reads a float's bit pattern in place, with no allocation.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct Bits
        {
            [FieldOffset(0)] public uint U;
            [FieldOffset(0)] public float F;
        }

        /// <summary>
        /// The entry for frame f is f % 3. While an older readback in that entry is still pending,
        /// frame f goes unmeasured.
        /// </summary>
        private readonly Entry[] _ring = new Entry[3];
        private readonly List<Entry> _orphans = new List<Entry>();
        private readonly Entry[] _order = new Entry[3];
        private int _curFrame = -100;
        private Entry _cur;
        /// <summary>
        /// An unfinished readback older than this is orphaned, and its entry is reused.
        /// </summary>
        private const int GiveUpFrames = 15;

        /// <summary>
        /// Stands at 2 until a readback is applied.
        /// </summary>
        public int LatencyFrames { get; private set; } = 2;
        private bool _disposed, _failedLogged;

        // ----- table: ids 1..255; a freed id sits out 18 frames before it is handed out again ----
        private readonly WindowState[] _owner = new WindowState[256];
        private readonly int[] _freedAt = new int[256];

        public WindowVisibility(WindowPipelineSettings settings, ComputeShader count)
        {
            _settings = settings;
            _count = count;
            // -1000 makes every id free from the first frame.
            for (int i = 0; i < _freedAt.Length; i++) _freedAt[i] = -1000;
            try
            {
                _supported = count != null && SystemInfo.supportsComputeShaders
                             && SystemInfo.supportsAsyncGPUReadback
                             && count.HasKernel(WindowPasses.KernelClear) && count.HasKernel(WindowPasses.KernelCount)
                             && count.HasKernel(WindowPasses.KernelStatsClear) && count.HasKernel(WindowPasses.KernelDepthStats);
                if (_supported)
                {
                    _kClear = count.FindKernel(WindowPasses.KernelClear);
                    _kCount = count.FindKernel(WindowPasses.KernelCount);
                    _kStatsClear = count.FindKernel(WindowPasses.KernelStatsClear);
                    _kDepthStats = count.FindKernel(WindowPasses.KernelDepthStats);
                }
            }
            catch (Exception e)
            {
                _supported = false;
                WindowLog.Warn("WindowVisibility: WindowCount.compute unusable (Win.Occlusion and the depth statistics stay off): " + e.Message);
            }
        }
        public bool Ready => _supported && !_disposed;

        /// <summary>Give the window a table id (1..255, else none).</summary>
        public void Register(WindowState s)
        {
            // A state that already holds an id keeps it.
            if (s == null || s.VisId > 0 || _disposed) return;
            int f = Time.frameCount;
            for (int v = 1; v < 256; v++)
            {
                // An id freed at frame 100 can be handed out again from frame 119.
                if (_owner[v] == null && f - _freedAt[v] > 18)
                {
                    // VisIdFrame lets Apply ignore captures recorded before this state held the
                    // id.
                    _owner[v] = s; s.VisId = v; s.VisIdFrame = f;
                    s.VisiblePx = -1; s.VisibleFrame = -100; s.ZeroReadbacks = 0; s.DisoccludedPx = 0;
                    return;
                }
            }
        }

        /// <summary>Free the window's table id and forget what was measured for it.</summary>
        public void Unregister(WindowState s)
        {
            if (s == null) return;
            int v = s.VisId;
            // The id is freed only if this state owns it, so a stale VisId cannot free another
            // window's id.
            if (v > 0 && v < 256 && ReferenceEquals(_owner[v], s))
            {
                _owner[v] = null;
                _freedAt[v] = Time.frameCount;
            }
            // The state loses its id and its measurements even when it did not own the table slot.
            s.VisId = 0;
            s.VisiblePx = -1; s.VisibleFrame = -100; s.ZeroReadbacks = 0; s.DisoccludedPx = 0;
        }

        private static void Release(Entry e)
        {
            e.Counts?.Release(); e.Stats?.Release();
            e.Counts = e.Stats = null;
        }

        // ------------------------------------------------------------------ capture side
        private Entry EntryFor(int frame)
        {
            // Decided once per frame. A null result is remembered too, so later calls in the same
            // frame also get null.
            if (_curFrame == frame) return _cur;
            _curFrame = frame;
            _cur = null;
            int p = frame % _ring.Length;
            // % can be negative for a negative frame.
            if (p < 0) p += _ring.Length;
            Entry e = _ring[p];
            if (e != null && e.Scheduled && !e.Finished && !e.Failed)
            {
                // An unfinished readback younger than GiveUpFrames keeps its entry and this frame is
                // not measured; an older one is orphaned and the entry replaced.
                if (frame - e.Frame <= GiveUpFrames) return null;
                // The orphan keeps its buffers until Collect sees it finished, failed or past 60
                // frames.
                _orphans.Add(e);
                e = null;
            }
            if (e == null) e = _ring[p] = NewEntry();
            e.Frame = frame; e.StatsCount = 0;
            // Every flag is reset so the reused entry carries nothing from its earlier frame.
            e.StatsCleared = e.Scheduled = e.WantCounts = e.WantStats = e.CountsDone = e.StatsDone = e.Failed = false;
            Array.Clear(e.Expected, 0, e.Expected.Length);
            _cur = e;
            return e;
        }

        private Entry NewEntry()
        {
            var e = new Entry();
            // Built once per entry and reused at every scheduling, so no delegate is allocated per
            // frame.
            e.OnCounts = r => Done(e, r, true);
            e.OnStats = r => Done(e, r, false);
            return e;
        }

        private void Done(Entry e, AsyncGPUReadbackRequest r, bool counts)
        {
            if (r.hasError)
            {
                // A failed entry is unscheduled by Collect without being applied.
                e.Failed = true;
                if (!_failedLogged) { _failedLogged = true; WindowLog.Warn("WindowVisibility: a readback failed (that frame is not counted)."); }
            }
            else if (counts)
            {
                var src = r.GetData<uint>(0);
                // Copies at most the array's length.
                NativeArray<uint>.Copy(src, e.CountData, Mathf.Min(src.Length, e.CountData.Length));
            }
            else
            {
                var src = r.GetData<uint>(0);
                NativeArray<uint>.Copy(src, e.StatsData, Mathf.Min(src.Length, e.StatsData.Length));
            }
            // Marked done even on error, so Finished can become true.
            if (counts) e.CountsDone = true; else e.StatsDone = true;
        }

        private static void EnsureBuffers(Entry e)
        {
            // Made on first use and remade if the buffer is no longer valid.
            if (e.Counts == null || !e.Counts.IsValid()) e.Counts = new ComputeBuffer(1 << 9, 4);
            if (e.Stats == null || !e.Stats.IsValid()) e.Stats = new ComputeBuffer(1 << 7, 4);     // 32 uint4 slots
        }

        /// <summary>Queue one frame's lists: only windows in the frustum with a table id are expected
        /// in this frame's result.</summary>
        internal void Expect(IReadOnlyList<WindowState> states)
        {
            if (!Ready) return;
            Entry e = EntryFor(Time.frameCount);
            if (e == null) return;
            // Cleared again, so the last call in a frame decides which ids are expected.
            Array.Clear(e.Expected, 0, e.Expected.Length);
            for (int i = 0; i < states.Count; i++)
            {
                var s = states[i];
                int v = s.VisId;
                // Windows outside the frustum or without an id are never expected, so their counts
                // are not applied.
                if (v > 0 && v < 256 && s.InFrustum) e.Expected[v >> 6] |= 1UL << (v & 63);
            }
        }

        /// <summary>Whether this frame's readback was actually scheduled.</summary>
        internal bool ScheduledThisFrame => _curFrame == Time.frameCount && _cur != null && _cur.Scheduled;

        /// <summary>Bind this window's depth-statistics slot and dispatch the CSDepthStats pass that
        /// fills it. Returns the slot, or -1 when nothing was recorded.</summary>
        public int AppendDepthStats(CommandBuffer capture, WindowState s, RenderTargetIdentifier linearDepth,
            int width, int height, Camera cam)
        {
            if (!Ready || capture == null || s == null || cam == null || width <= 0 || height <= 0) return -1;
            int frame = Time.frameCount;
            Entry e = EntryFor(frame);
            // No slot can be added once the frame is scheduled, and at most 32 fit in the buffer.
            if (e == null || e.Scheduled || e.StatsCount >= 32) return -1;
            EnsureBuffers(e);
            ComputeShader cs = _count;
            // The statistics buffer is cleared once per capture, before its first slot is filled.
            if (!e.StatsCleared)
            {
                capture.SetComputeBufferParam(cs, _kStatsClear, WindowShaderIds.Stats, e.Stats);
                capture.DispatchCompute(cs, _kStatsClear, 1, 1, 1);
                e.StatsCleared = true;
            }
            int slot = e.StatsCount++;
            capture.SetComputeTextureParam(cs, _kDepthStats, WindowShaderIds.StatsDepth, linearDepth);
            // w[3] is unused and zeroed.
            _ints[0] = width; _ints[1] = height; _ints[2] = slot; _ints[3] = 0;
            capture.SetComputeIntParams(cs, WindowShaderIds.StatsSize, _ints);
            // xy = (98% of the far plane, water level).
            capture.SetComputeVectorParam(cs, WindowShaderIds.StatsParams,
                new Vector4(0.98f * cam.farClipPlane, WaterLevel, 0f, 0f));
            // The camera's own matrices, so the pass works in that camera's space.
            capture.SetComputeMatrixParam(cs, WindowShaderIds.StatsCamToWorld, cam.cameraToWorldMatrix);
            Matrix4x4 p = cam.projectionMatrix;
            // The projection's scale terms (m00, m11) and offset terms (m02, m12).
            capture.SetComputeVectorParam(cs, WindowShaderIds.StatsProj, new Vector4(p.m00, p.m11, p.m02, p.m12));
            capture.SetComputeBufferParam(cs, _kDepthStats, WindowShaderIds.Stats, e.Stats);
            // Groups of 8 rounded up: 1920×1080 dispatches 240×135 groups.
            capture.DispatchCompute(cs, _kDepthStats, (width + 7) / 8, (height + 7) / 8, 1);
            e.WantStats = true;
            // Stored on the cache so Apply takes only the slot of exactly this frame.
            s.Cache.StatsIndex = slot; s.Cache.StatsFrame = frame;
            return slot;
        }

        /// <summary>Reused for int parameters (no per-frame allocation).</summary>
        private readonly int[] _ints = new int[4];

        /// <summary>Queue the id-mask count (when <paramref name="counts"/>) and the readbacks of this
        /// frame's counts and statistics, after everything else of the frame.</summary>
        public void Schedule(CommandBuffer afterEverything, RenderTargetIdentifier idTexture,
            int width, int height, bool counts)
        {
            if (!Ready || afterEverything == null) return;
            Entry e = EntryFor(Time.frameCount);
            if (e == null || e.Scheduled) return;
            bool want = counts && width > 0 && height > 0;
            // The entry stays unscheduled, so it is neither collected nor orphaned.
            if (!want && !e.WantStats) return;              // nothing to send
            EnsureBuffers(e);
            ComputeShader cs = _count;

            if (want)
            {
                afterEverything.SetComputeBufferParam(cs, _kClear, WindowShaderIds.Counts, e.Counts);
                afterEverything.DispatchCompute(cs, _kClear, 8, 1, 1);
                afterEverything.SetComputeTextureParam(cs, _kCount, WindowShaderIds.IdTex, idTexture);
                _ints[0] = width; _ints[1] = height; _ints[2] = 0; _ints[3] = 0;
                afterEverything.SetComputeIntParams(cs, WindowShaderIds.IdSize, _ints);
                afterEverything.SetComputeBufferParam(cs, _kCount, WindowShaderIds.Counts, e.Counts);
                afterEverything.DispatchCompute(cs, _kCount, (width + 7) / 8, (height + 7) / 8, 1);
                afterEverything.RequestAsyncReadback(e.Counts, e.OnCounts);
                e.WantCounts = true;
            }
            // Partial copy: only the slots this capture bound.
            if (e.WantStats)
                afterEverything.RequestAsyncReadback(e.Stats, e.StatsCount * 4 * 4, 0, e.OnStats);
            // From now on the frame takes no more slots and no second scheduling.
            e.Scheduled = true;
        }

        // ------------------------------------------------------------------ app side
        /// <summary>
        /// Apply every finished readback of an earlier frame, oldest first, to the given states, and
        /// release orphans that finished or are older than 60 frames.
        /// </summary>
        public void Collect(int frame, IReadOnlyList<WindowState> states)
        {
            if (_disposed) return;                        // after Dispose: results are discarded
            int n = 0;
            for (int i = 0; i < _ring.Length; i++)
            {
                Entry e = _ring[i];
                // Only earlier frames count. Failed entries are taken too, so they get
                // unscheduled.
                if (e != null && e.Scheduled && e.Frame < frame && (e.Finished || e.Failed)) _order[n++] = e;
            }
            // Oldest first.
            for (int i = 1; i < n; i++)
                for (int j = i; j > 0 && _order[j].Frame < _order[j - 1].Frame; j--)
                { var t = _order[j]; _order[j] = _order[j - 1]; _order[j - 1] = t; }
            // Oldest first, so a newer result lands last. Apply's e.Frame > VisibleFrame test also
            // stops an older one from overwriting.
            for (int i = 0; i < n; i++)
            {
                Entry e = _order[i];
                if (!e.Failed) Apply(e, states, frame);
                // Unscheduled, so EntryFor can reuse the entry without orphaning it.
                e.Scheduled = false;
                _order[i] = null;
            }
            // Walks backwards so that RemoveAt keeps the indices still to visit.
            for (int i = _orphans.Count - 1; i >= 0; i--)     // reclaim finished or expired orphans
            {
                Entry o = _orphans[i];
                // Orphans still pending after 60 frames are released anyway.
                if (o.Finished || o.Failed || frame - o.Frame > 60) { Release(o); _orphans.RemoveAt(i); }
            }
        }

        private void Apply(Entry e, IReadOnlyList<WindowState> states, int frame)
        {
            if (e.WantCounts && e.CountsDone)
            {
                // Per-window: each window keeps its own count.
                for (int i = 0; i < states.Count; i++)
                {
                    var s = states[i]; int v = s.VisId;
                    // The state must have held the id by that frame, must not already have a
                    // result as new or newer, and must have been expected in that capture.
                    if (v > 0 && v < 256 && s.VisIdFrame <= e.Frame && e.Frame > s.VisibleFrame
                        && (e.Expected[v >> 6] & (1UL << (v & 63))) != 0)
                    {
                        // A uint above int.MaxValue is clamped.
                        int px = (int)Math.Min(e.CountData[v], int.MaxValue);
                        s.VisiblePx = px;
                        s.VisibleFrame = e.Frame;
                        // Counts consecutive zero readbacks. Any pixel resets the count.
                        s.ZeroReadbacks = px == 0 ? s.ZeroReadbacks + 1 : 0;
                        // Second half of the counts: disoccluded pixels.
                        s.DisoccludedPx = (int)Math.Min(e.CountData[256 + v], int.MaxValue);
                    }
                }
                // The last apply is the newest, so this ends as the newest readback's age.
                LatencyFrames = frame - e.Frame;
            }
            if (e.WantStats && e.StatsDone)
            {
                Bits bits = default(Bits);
                for (int i = 0; i < states.Count; i++)
                {
                    var s = states[i]; WindowCache c = s.Cache;
                    // Apply condition: exactly this capture (frame + slot).
                    if (c.StatsFrame == e.Frame && c.StatsIndex >= 0 && c.StatsIndex < e.StatsCount)
                    {
                        int o = c.StatsIndex * 4;
                        uint nearBits = e.StatsData[o], farBits = e.StatsData[o + 1];
                        uint waterPx = e.StatsData[o + 2], totalPx = e.StatsData[o + 3];
                        float near, far;
                        bits.U = nearBits; near = bits.F;
                        bits.U = farBits; far = bits.F;
                        // !(near <= far) also rejects NaN.
                        if (totalPx == 0 || !(near <= far) || float.IsInfinity(near) || near >= float.MaxValue)
                        { c.ZNear = c.ZFar = c.Far; }                  // untrusted → baseline surface
                        else
                        {
                            // Never below the near floor.
                            c.ZNear = Mathf.Max(near, c.Near);
                            // ZFar is kept no closer than ZNear.
                            c.ZFar = Mathf.Max(far, c.ZNear);
                        }
                        // With no pixels the fraction is 0. For example, 30 water pixels of 120
                        // give 0.25.
                        c.WaterFrac = totalPx > 0
                            ? Mathf.Clamp01((float)waterPx / (float)totalPx) : 0f;
                        c.StatsKnown = true;
                    }
                }
                // The age is taken from the statistics only when no counts were wanted.
                if (!e.WantCounts) LatencyFrames = frame - e.Frame;
            }
        }

        /// <summary>Forget all pending results: unfinished readbacks are orphaned, the rest are
        /// unscheduled.</summary>
        public void Reset()
        {
            for (int i = 0; i < _ring.Length; i++)
            {
                Entry e = _ring[i];
                if (e == null) continue;
                // A pending readback may still write into this entry, so it is orphaned rather
                // than reused.
                if (e.Scheduled && !e.Finished && !e.Failed) { _orphans.Add(e); _ring[i] = null; }
                else e.Scheduled = false;
            }
            // Forces EntryFor to pick the entry again.
            _curFrame = -100;
            _cur = null;
        }

        // ------------------------------------------------------------------ pose history
        private readonly Vector3[] _poseEye = new Vector3[8];
        private readonly Quaternion[] _poseRot = new Quaternion[8];
        /// <summary>
        /// -100 matches no readback frame, so HiddenNow is false until poses are noted.
        /// </summary>
        private readonly int[] _poseFrame = { -100, -100, -100, -100, -100, -100, -100, -100 };
        private readonly Plane[] _pyramid = new Plane[5];
        private readonly Vector3[] _corners = new Vector3[4];

        /// <summary>Wait for pending readbacks, then release every buffer and empty the table.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Wait for stragglers so no callback touches freed state.
            try { AsyncGPUReadback.WaitAllRequests(); } catch (Exception) { }
            for (int i = 0; i < _ring.Length; i++)
                if (_ring[i] != null) Release(_ring[i]);
            foreach (Entry e in _orphans) Release(e);
            _orphans.Clear();
            // States keep their VisId; only the table forgets them.
            for (int i = 0; i < _owner.Length; i++) _owner[i] = null;
        }

        internal void NotePose(int frame, Vector3 eye, Quaternion rot)
        {
            // Eight poses by frame & 7. A readback older than 7 frames finds its pose overwritten
            // and cannot hide a window.
            int s = frame & 7;
            _poseEye[s] = eye; _poseRot[s] = rot; _poseFrame[s] = frame;
        }

        /// <summary>Number of times a moving body kept a window from being hidden.</summary>
        internal static long LabOcclusionDynamicVeto;

        private static Type s_animator;
        private static bool s_animatorLooked;

        private static Type AnimatorType()
        {
            // Looked up once. A failed lookup is remembered too.
            if (s_animatorLooked) return s_animator;
            s_animatorLooked = true;
            // null when the animation module is absent.
            try { s_animator = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule", false); }
            catch (Exception) { s_animator = null; }
            if (s_animator == null)
                WindowLog.Warn("WindowVisibility: UnityEngine.Animator not found; "
                               + "Win.OcclusionStatic takes only bodies with a Rigidbody as moving.");
            return s_animator;
        }

        /// <summary>True when the window read back zero pixels often enough and neither the eye, its
        /// turn nor the window's rectangle changed enough since that readback to show it again.</summary>
        internal bool HiddenNow(WindowState s, int frame, Vector3 eye, Quaternion rot)
        {
            if (!Ready || s == null || s.VisId == 0) return false;
            int seenFrame = s.VisibleFrame;
            // At least one zero readback is needed. A readback from this frame or a later one, or
            // older than ReadbackMaxAge, does not count.
            if (s.ZeroReadbacks < Mathf.Max(1, _settings.HiddenAfterZeroReadbacks)
                || seenFrame >= frame || seenFrame < frame - _settings.ReadbackMaxAge) return false;
            int x = seenFrame & 7;
            // Both the pose and the rectangle must be the ones recorded at the readback's frame.
            if (_poseFrame[x] != seenFrame || s.RectPxFrame[x] != seenFrame) return false;
            // With 1000 px at readback time and a growth of 0.2, more than 1200 px shows the
            // window again.
            if (s.RectPx > s.RectPxRing[x] * (1f + _settings.HiddenRectGrowth)) return false;
            float dtT = _settings.HiddenEyeMove;
            // Compared squared to avoid a square root.
            if ((eye - _poseEye[x]).sqrMagnitude > dtT * dtT) return false;
            if (Quaternion.Angle(rot, _poseRot[x]) > _settings.HiddenTurnDegrees) return false;
            // Any moving body in view of the window vetoes hiding.
            if (WindowFlags.OcclusionStatic && MovingBetween(s.Window, eye))
            {
                LabOcclusionDynamicVeto++;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A full buffer may have cut results, so a full buffer counts as inconclusive.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[512];
        // Depth slabs of the pyramid: one box per slab keeps a grazing view from sweeping in
        // everything beside the window.
        private static readonly float[] s_slabs = { 0f, 0.5f, 0.8f, 1f };

        /// <summary>A window is MOVING if any rigidbody or animator-driven body inside the
        /// (margin-inflated) pyramid from the eye through the window is found; the window's own parts
        /// are excluded. The pyramid has 5 planes: the 4 window edge planes and the window plane.
        /// Inconclusive cases count as moving.</summary>
        private bool MovingBetween(PortalWindow w, Vector3 eye)
        {
            // With no window there is nothing to test, so it counts as not moving.
            if (w == null) return false;
            PortalFrame f = w.Frame;
            float dSigned = f.SignedDistance(eye);
            // Within 5 cm of the window's plane the pyramid degenerates.
            if (Mathf.Abs(dSigned) < 0.05f) return true;      // on the window's plane: inconclusive
            float hx = f.HalfSize.x, hy = f.HalfSize.y;
            // The half size is widened by the outline's largest |x| and |y|. With rx = 1.2 the box
            // is 20% wider.
            if (f.Shape != null && f.Shape.Length >= 3)
            {
                float rx = 0f, ry = 0f;
                for (int i = 0; i < f.Shape.Length; i++)
                {
                    rx = Mathf.Max(rx, Mathf.Abs(f.Shape[i].x));
                    ry = Mathf.Max(ry, Mathf.Abs(f.Shape[i].y));
                }
                hx *= rx; hy *= ry;
            }

            Vector3 right = f.Rotation * Vector3.right, up = f.Rotation * Vector3.up;
            _corners[0] = f.Center - right * hx - up * hy;
            _corners[1] = f.Center + right * hx - up * hy;
            _corners[2] = f.Center + right * hx + up * hy;
            _corners[3] = f.Center - right * hx + up * hy;
            // A point three quarters of the way to the window lies inside the pyramid, so each
            // side plane is flipped to keep it on the positive side.
            Vector3 apex = Vector3.Lerp(eye, f.Center, 0.75f);
            for (int i = 0; i < 4; i++)
            {
                // (i + 1) & 3 wraps corner 3 back to 0.
                var pl = new Plane(eye, _corners[i], _corners[(i + 1) & 3]);
                _pyramid[i] = pl.GetDistanceToPoint(apex) < 0f ? pl.flipped : pl;
            }
            // The fifth plane is oriented by the side of the window the eye is on.
            _pyramid[4] = new Plane(dSigned > 0f ? f.Forward : -f.Forward, f.Center);

            Vector3 fwd = f.Center - eye;
            float fl = fwd.magnitude;
            // The eye at the window's centre gives no direction.
            if (fl < 0.001f) return true;
            fwd /= fl;
            Vector3 lat = Vector3.Cross(up, fwd);
            // Falls back to right when up is parallel to the view direction.
            if (lat.sqrMagnitude < 1e-6f) lat = Vector3.Cross(right, fwd);
            lat.Normalize();
            Vector3 cup = Vector3.Cross(fwd, lat);
            // The box axes are lat, cup and fwd, matching ext's x, y and z.
            Quaternion toLocal = Quaternion.LookRotation(fwd, cup);

            // Extents of the window corners seen from the eye: lateral/vertical offsets and their
            // slopes over depth. A corner behind the eye leaves only the whole-box test.
            float minU = float.MaxValue, maxU = float.MinValue, minV = float.MaxValue, maxV = float.MinValue;
            // Starting at 0 keeps the eye itself inside the whole-box extents.
            float maxX = 0f, minY = 0f, maxY = 0f, minZ = 0f, maxZ = 0f;
            bool corner = true;
            for (int i = 0; i < 4; i++)
            {
                Vector3 d = _corners[i] - eye;
                float du = Vector3.Dot(d, lat), dvv = Vector3.Dot(d, cup), dh = Vector3.Dot(d, fwd);
                maxX = Mathf.Max(maxX, dh);
                minY = Mathf.Min(minY, du); maxY = Mathf.Max(maxY, du);
                minZ = Mathf.Min(minZ, dvv); maxZ = Mathf.Max(maxZ, dvv);
                if (dh <= 0.01f) corner = false;   // corner behind the eye
                else
                {
                    // Slopes over depth, so any depth gives the corners' lateral and vertical
                    // offsets.
                    minU = Mathf.Min(minU, du / dh);
                    maxU = Mathf.Max(maxU, du / dh);
                    minV = Mathf.Min(minV, dvv / dh);
                    maxV = Mathf.Max(maxV, dvv / dh);
                }
            }
            // A negative margin counts as 0.
            float M = Mathf.Max(0f, _settings.MovingMargin);

            // Colliders under Root's parent are taken as the window's own parts.
            Transform base_ = w.Root != null ? w.Root.transform.parent : null;
            // Three slabs when every corner is ahead: with the farthest corner 10 m deep, they
            // span 0–5, 5–8 and 8–10 m.
            int slabCount = corner ? s_slabs.Length - 1 : 1;
            for (int si = 0; si < slabCount; si++)
            {
                float zNear, zFar, a, b, c, d;
                if (corner)
                {
                    zNear = maxX * s_slabs[si]; zFar = maxX * s_slabs[si + 1];
                    // Both ends are used because a slope may be negative. For slope -0.2 over 5–8
                    // m, a = -1.6.
                    a = Mathf.Min(minU * zNear, minU * zFar); b = Mathf.Max(maxU * zNear, maxU * zFar);
                    c = Mathf.Min(minV * zNear, minV * zFar); d = Mathf.Max(maxV * zNear, maxV * zFar);
                }
                else
                {
                    // The box starts at or behind the eye and reaches the farthest corner.
                    zNear = Mathf.Min(0f, MinDepth(eye, fwd)); zFar = maxX;
                    a = minY; b = maxY; c = minZ; d = maxZ;
                }
                Vector3 center = eye + lat * ((a + b) * 0.5f) + cup * ((c + d) * 0.5f) + fwd * ((zNear + zFar) * 0.5f);
                // Every half-extent grows by the margin.
                Vector3 ext = new Vector3((b - a) * 0.5f + M, (d - c) * 0.5f + M, (zFar - zNear) * 0.5f + M);
                int count = Physics.OverlapBoxNonAlloc(center, ext, s_hits,
                    toLocal, -1, QueryTriggerInteraction.Ignore);
                if (count >= s_hits.Length) { Array.Clear(s_hits, 0, count); return true; }   // saturated: inconclusive
                bool moving = false;
                for (int i = 0; i < count && !moving; i++) moving = Moving(s_hits[i], base_, M);
                // The shared buffer keeps no collider references between queries.
                Array.Clear(s_hits, 0, count);
                if (moving) return true;
            }
            return false;
        }

        private float MinDepth(Vector3 eye, Vector3 fwd)
        {
            float min = float.MaxValue;
            for (int i = 0; i < 4; i++)
                min = Mathf.Min(min, Vector3.Dot(_corners[i] - eye, fwd));
            return min;
        }

        private bool Moving(Collider c, Transform own, float margin)
        {
            if (c == null) return false;
            Rigidbody rb = c.attachedRigidbody;
            // The animator type is looked up only when there is no rigidbody.
            Type animatorType = rb == null ? AnimatorType() : null;
            // With neither a rigidbody nor an animator type, a body cannot count as moving.
            if (rb == null && animatorType == null) return false;
            // Expand grows the full size, so 2 × margin widens each side by margin.
            Bounds b = c.bounds; b.Expand(2f * margin);
            if (!InPyramid(in b)) return false;              // beside the pyramid
            if (own != null && c.transform.IsChildOf(own)) return false;   // the window's own parts
            // A rigidbody always counts; otherwise an animator in the parent chain decides.
            return rb != null || c.GetComponentInParent(animatorType) != null;
        }

        private bool InPyramid(in Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            for (int i = 0; i < _pyramid.Length; i++)
            {
                Vector3 n = _pyramid[i].normal;
                // The box's radius along the plane normal. A box lying wholly behind any plane is
                // outside. A box near a corner may pass every plane and still count as inside.
                float rad = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (Vector3.Dot(n, c) + _pyramid[i].distance + rad < 0f) return false;
            }
            return true;
        }
    }
}
