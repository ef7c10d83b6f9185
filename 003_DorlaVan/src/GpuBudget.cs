using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace DorlaVan
{
    /// <summary>
    /// The whole-frame GPU budget. Each frame it reads the GPU frame time from <c>FrameTimingManager</c> when
    /// the device reports one, otherwise the time the main thread waits for the last presentation, measured by
    /// subsystems inserted around <c>TimeUpdate.WaitForLastPresentationAndUpdateTime</c>. GPU-bound is decided
    /// with hysteresis: the frame exceeds the target and either the reported GPU time approximates it, or the
    /// main thread waits long while the raw CPU work fits. While bound, the budget starts from the measured
    /// window GPU cost and decays over seconds down to the mandatory cost, and the resolution factor is stepped
    /// down; once unbound, the budget relaxes back to unlimited and the resolution back to 1.0. Without any GPU
    /// signal the budget stays unlimited and the resolution at 1.0.
    /// </summary>
    public sealed partial class GpuBudget : IGpuBudget, IWindowPart, IDisposable
    {
        private static long s_waitStart;
        private static double s_waitMs;
        private static int s_waits;
        private static readonly PlayerLoopSystem.UpdateFunction s_onBegin = OnWaitBegin;
        private static readonly PlayerLoopSystem.UpdateFunction s_onEnd = OnWaitEnd;
        private static readonly double s_tickMs = 1000.0 / Stopwatch.Frequency;
        private readonly WindowPipelineSettings _settings;

        private bool _installed;
        private bool _installFailed;
        private bool _disposed;
        private float _waitEma, _lastWait;
        private bool _hasWait, _bound;
        private float _stepAt;
        private float _boundEma;
        private float _mandatoryEma;
        private float _unboundFor;
        private const float BindAt = 0.6f, ReleaseAt = 0.4f; // hysteresis band
        private const float LiftAfter = 1f;                  // s of no GPU-bind → budget back to unlimited
        internal float FrameMs, WindowGpuMs, MandatoryGpuMs; // telemetry, set by main

        private float _budget = float.PositiveInfinity;
        private float _factor = 1f;
        private float _lastSampleAt = -1f;
        private int _sampledFrame = -100;

        public GpuBudget(WindowPipelineSettings settings)
        {
            _settings = settings ?? new WindowPipelineSettings();
        }

        public bool Ready { get { return !_disposed; } } // we always own the decision (⇒ unlimited when no GPU signal)

        public bool FrameTimingAvailable
        {
            get
            {
                // An exception from the query is treated as "not available".
                try { return FrameTimingManager.IsFeatureEnabled(); } catch (Exception) { return false; }
            }
        }

        public float BudgetMs { get { return _budget; } }
        public float ResolutionFactor { get { return _factor; } }
        public bool GpuBound { get { return _bound; } }
        public float WaitMsEma { get { return _waitEma; } }
        internal float LastWaitMs { get { return _lastWait; } }
        internal bool Installed { get { return _installed; } }

        private static void OnWaitBegin() { s_waitStart = Stopwatch.GetTimestamp(); }

        private static void OnWaitEnd()
        {
            // Ignores an end without a matching begin, e.g. right after install or a reset.
            // Zeroing the start means a second end cannot count the same span twice.
            if (s_waitStart == 0) return;
            s_waitMs += (Stopwatch.GetTimestamp() - s_waitStart) * s_tickMs;
            s_waits++;
            s_waitStart = 0;
        }

        /// <summary>Inserts the wait-measuring subsystems - idempotent.</summary>
        public void Install()
        {
            // A failed install is never retried.
            if (_installed || _installFailed || _disposed) return;
            try
            {
                var root = PlayerLoop.GetCurrentPlayerLoop();
                // Strips any hooks of these types that are already in the loop, so installing
                // again never duplicates them.
                Remove(ref root); // ours, wherever they ended up
                if (!Insert(ref root))
                {
                    _installFailed = true;
                    WindowLog.Warn("GpuBudget: TimeUpdate.WaitForLastPresentationAndUpdateTime not found " +
                                   "in the player loop; no GPU budget signal (B_gpu stays unlimited).");
                    return;
                }
                PlayerLoop.SetPlayerLoop(root);
                s_waitStart = 0;
                s_waitMs = 0;
                s_waits = 0;
                _installed = true;
            }
            catch (Exception e)
            {
                _installFailed = true;
                WindowLog.Warn("GpuBudget: player loop hooks failed (B_gpu stays unlimited): " + e.Message);
            }
        }

        public void Uninstall()
        {
            if (!_installed) return;
            _installed = false;
            try
            {
                var root = PlayerLoop.GetCurrentPlayerLoop();
                if (Remove(ref root)) PlayerLoop.SetPlayerLoop(root);
            }
            catch (Exception e)
            {
                WindowLog.Warn("GpuBudget: removing the player loop hooks failed: " + e.Message);
            }

            // The static accumulators are shared by every instance, so they are cleared here as
            // well.
            s_waitStart = 0;
            s_waitMs = 0;
            s_waits = 0;
            _bound = false;
            _budget = float.PositiveInfinity;
            _factor = 1f;
            _hasWait = false;
            _waitEma = _lastWait = 0f;
            _boundEma = 0f;
            _estEma = -1f;
            _mandatoryEma = 0f;
            _unboundFor = 0f;
        }

        private static bool Insert(ref PlayerLoopSystem root)
        {
            var systems = root.subSystemList;
            if (systems == null) return false;
            for (var i = 0; i < systems.Length; i++)
            {
                if (systems[i].type != typeof(TimeUpdate) || systems[i].subSystemList == null) continue;
                var list = new List<PlayerLoopSystem>(systems[i].subSystemList);
                var at = list.FindIndex(x => x.type == typeof(TimeUpdate.WaitForLastPresentationAndUpdateTime));
                if (at < 0) return false;
                // begin right before, end right after the actual blocking subsystem
                list.Insert(at + 1, new PlayerLoopSystem { type = typeof(DorlaVanPresentWaitEnd), updateDelegate = s_onEnd });
                list.Insert(at, new PlayerLoopSystem { type = typeof(DorlaVanPresentWaitBegin), updateDelegate = s_onBegin });
                systems[i].subSystemList = list.ToArray();
                root.subSystemList = systems;
                return true;
            }

            return false;
        }

        private static bool Remove(ref PlayerLoopSystem root)
        {
            var systems = root.subSystemList;
            if (systems == null) return false;
            var any = false;
            for (var i = 0; i < systems.Length; i++)
            {
                var list = systems[i].subSystemList;
                if (list == null) continue;
                var count = 0;
                foreach (var x in list)
                    if (x.type == typeof(DorlaVanPresentWaitBegin) || x.type == typeof(DorlaVanPresentWaitEnd))
                        count++;
                if (count == 0) continue;
                var kept = new PlayerLoopSystem[list.Length - count];
                var k = 0;
                foreach (var x in list)
                    if (x.type != typeof(DorlaVanPresentWaitBegin) && x.type != typeof(DorlaVanPresentWaitEnd))
                        kept[k++] = x;
                systems[i].subSystemList = kept;
                any = true;
            }

            if (any) root.subSystemList = systems;
            return any;
        }

        /// <summary>Once a frame, after this frame's windows recorded.</summary>
        public void Sample(int frame)
        {
            if (_disposed || frame == _sampledFrame) return;
            _sampledFrame = frame;
            var now = Time.unscaledTime;
            // The first sample gets dt 0. A hitch counts as at most 0.25 s, so one long frame
            // cannot decay the budget or advance the timers by seconds.
            var dt = _lastSampleAt < 0 ? 0f : Mathf.Clamp(now - _lastSampleAt, 0f, 0.25f);
            _lastSampleAt = now;
            var meas = -1f;
            if (s_waits > 0)
            {
                // Average over all waits seen since the last sample. -1 means no wait was
                // measured.
                meas = (float)(s_waitMs / s_waits);
                s_waitMs = 0;
                s_waits = 0;
            }

            _lastWait = meas >= 0f ? meas : 0f;
            var gpu = -1f;
            if (FrameTimingAvailable)
            {
                FrameTimingManager.CaptureFrameTimings();
                // A gpuFrameTime of 0 counts as no reading, which leaves the wait-based test in
                // use.
                if (FrameTimingManager.GetLatestTimings(1, _timings) > 0 && _timings[0].gpuFrameTime > 0)
                    gpu = (float)_timings[0].gpuFrameTime;
            }

            // Per-sample smoothing weight with a 0.5 s time constant. At dt = 1/60 s, a ≈ 0.033.
            // The 0.001 s floor keeps a above zero on the first sample.
            var a = 1f - Mathf.Exp(-Mathf.Max(dt, 0.001f) / 0.5f);
            if (meas >= 0f)
            {
                _waitEma = _hasWait ? Mathf.Lerp(_waitEma, meas, a) : meas;
                _hasWait = true;
            }

            // Once any wait has been measured, _hasWait stays set until Uninstall, so this early
            // exit only applies while neither signal has ever appeared.
            if (gpu < 0f && !_hasWait)
            {
                _bound = false;
                _budget = float.PositiveInfinity;
                _factor = 1f;
                _boundEma = 0f;
                return; // runtime without timings and without present waits ⇒ no GPU signal at all
            }

            var target = Mathf.Max(TargetFrameMs, 1f);
            // 5 % margin: with a 16.7 ms target, a frame counts as busy above about 17.5 ms.
            var busy = FrameMs > target * 1.05f; // the frame exceeds the target - CPU vs GPU is decided by which work explains it
            bool cand;
            if (gpu > 0f)
                cand = busy && gpu > target * 0.95f; // the real GPU cost approximates the frame
            else
            {
                // "CPU waits while the frame is busy" - the main thread waits most of the frame and the raw
                // frame work does not fill the frame alone.
                var cpuWork = Mathf.Max(0f, FrameMs - _lastWait);
                cand = busy && _lastWait > _settings.GpuBoundWaitMs && cpuWork < target * 0.9f;
            }

            _boundEma = Mathf.Lerp(_boundEma, cand ? 1f : 0f, a);
            // Hysteresis: bound is set only above 0.6 and cleared only below 0.4, so a candidate
            // flickering near one threshold does not toggle the state.
            if (_bound ? _boundEma < ReleaseAt : _boundEma > BindAt) _bound = !_bound;
            // -1 marks "no estimate yet", so the first sample seeds the average directly.
            _estEma = _estEma < 0f
                ? Mathf.Max(WindowGpuMs, 0f)
                : Mathf.Lerp(_estEma, Mathf.Max(WindowGpuMs, 0f), a);
            _mandatoryEma = Mathf.Lerp(_mandatoryEma, Mathf.Max(MandatoryGpuMs, 0f), a);
            var hardFloor = Mathf.Max(_mandatoryEma, 0.1f);
            var decayPerSecond = Mathf.Max(0f, _settings.GpuDecayPerSecond);
            if (_bound)
            {
                _unboundFor = 0f;
                // On first binding, the budget starts from the smoothed window GPU cost, but never
                // below 0.5 ms.
                if (float.IsInfinity(_budget)) _budget = Mathf.Max(_estEma, 0.5f);
                // Per-sample linear decay. With 0.2/s at dt 1/60 s it scales by about 0.9967, and
                // it never drops below the smoothed mandatory cost.
                _budget = Mathf.Max(hardFloor, _budget * (1f - decayPerSecond * dt));
                if (now >= _stepAt)
                {
                    // Steps down at most every 0.5 s. With step 0.9: 1 → 0.9 → 0.81, until
                    // DynResFloor.
                    _factor = Mathf.Max(_settings.DynResFloor, _factor * _settings.DynResStep);
                    _stepAt = now + 0.5f;
                }
            }
            else
            {
                _unboundFor += dt;
                if (!float.IsInfinity(_budget))
                {
                    // Grows at half the decay rate and becomes unlimited after LiftAfter seconds
                    // without binding.
                    _budget *= 1f + 0.5f * decayPerSecond * dt;
                    if (_unboundFor >= LiftAfter) _budget = float.PositiveInfinity;
                }

                if (_factor < 1f && now >= _stepAt)
                {
                    // Steps back up by dividing by the step, at most once per LiftAfter. The 0.05
                    // clamp bounds each jump and avoids dividing by zero.
                    _factor = Mathf.Min(1f, _factor / Mathf.Max(_settings.DynResStep, 0.05f));
                    _stepAt = now + LiftAfter;
                }
            }
        }

        public void Dispose()
        {
            Uninstall();
            _disposed = true;
        }

        private readonly FrameTiming[] _timings = new FrameTiming[1];
        private float _estEma = -1f;
        internal float TargetFrameMs = 16.7f;
    }
}
