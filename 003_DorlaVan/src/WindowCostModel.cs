using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    //   What a window render costs. Each finished render's main-thread time goes into a running mean per tier and
    // per window, with the window's peak; each frame's time less the window work goes into the rest of the frame.
    // The CPU budget is what the target frame leaves after the rest, within the configured bounds; the GPU cost is
    // estimated from the rendered pixels.
    public sealed class WindowCostModel : IWindowCostModel, IWindowPart, IDisposable
    {
        private const float Blend = 0.2f;           // weight of a new sample in the running means
        private const float PeakFade = 0.98f;       // a window's peak fades by this much per render
        private const float HeavyOver = 1.5f;       // a window whose peak is this much over its tier's mean is heavy
        private const float HeavyMinMs = 1f;

        private readonly WindowPipelineSettings _settings;
        private readonly float[] _tierMs;
        private readonly float[] _tierCamMs;
        private readonly Dictionary<WindowState, Record> _records = new Dictionary<WindowState, Record>();
        private bool _disposed;

        // The manager that owns this model.
        internal IWindowManager Manager;

        /// <summary>Mean milliseconds of a frame less its window renders; -1 until measured.</summary>
        internal float RestEmaMs = -1f;

        private sealed class Record
        {
            public float[] Ms;
            public float[] Peak;
            public float[] CamPeak;
            public int Frame;
        }

        public WindowCostModel(WindowPipelineSettings settings)
        {
            _settings = settings ?? new WindowPipelineSettings();
            int tiers = Enum.GetValues(typeof(WindowTier)).Length;
            _tierMs = new float[tiers];
            _tierCamMs = new float[tiers];
            for (int i = 0; i < tiers; i++) _tierMs[i] = _tierCamMs[i] = -1f;
        }

        public bool Ready => !_disposed;

        public float CpuBudgetMs(float targetFrameMs)
        {
            if (_settings.CpuBudgetMs > 0f) return _settings.CpuBudgetMs;
            if (RestEmaMs < 0f) return _settings.CpuMinMs;
            float left = targetFrameMs - RestEmaMs - _settings.CpuMarginMs;
            return Mathf.Clamp(left, _settings.CpuMinMs, Mathf.Max(_settings.CpuMinMs, _settings.CpuMaxMs));
        }

        public float CpuEstimateMs(WindowState s, WindowTier tier)
        {
            int t = (int)tier;
            if (s != null && _records.TryGetValue(s, out var r) && r.Ms[t] >= 0f) return r.Ms[t];
            if (_tierMs[t] >= 0f) return _tierMs[t];
            // Nothing rendered at this tier yet: the nearest tier measured, scaled by the pixel share.
            for (int i = 0; i < _tierMs.Length; i++)
                if (_tierMs[i] >= 0f) return _tierMs[i] * PixelScale(tier) / PixelScale((WindowTier)i);
            return 2f * PixelScale(tier);
        }

        public float GpuEstimateMs(WindowState s, WindowTier tier, int pixels)
            => Mathf.Max(0, pixels) * 1e-6f * _settings.GpuMsPerMegapixel;

        public void RecordRender(WindowState s, WindowTier tier, double cpuMs, int pixels)
        {
            if (_disposed || s == null) return;
            int t = (int)tier;
            if (t < 0 || t >= _tierMs.Length) return;
            float ms = (float)cpuMs;
            _tierMs[t] = _tierMs[t] < 0f ? ms : Mathf.Lerp(_tierMs[t], ms, Blend);
            if (!_records.TryGetValue(s, out var r))
            {
                r = new Record { Ms = new float[_tierMs.Length], Peak = new float[_tierMs.Length], CamPeak = new float[_tierMs.Length] };
                for (int i = 0; i < r.Ms.Length; i++) r.Ms[i] = -1f;
                _records[s] = r;
            }
            r.Ms[t] = r.Ms[t] < 0f ? ms : Mathf.Lerp(r.Ms[t], ms, Blend);
            r.Peak[t] = Mathf.Max(ms, r.Peak[t] * PeakFade);
            // The camera's own render, shadows and all, when it was timed this frame.
            if (s.CamFrame == Time.frameCount)
            {
                float cam = s.CamMs;
                _tierCamMs[t] = _tierCamMs[t] < 0f ? cam : Mathf.Lerp(_tierCamMs[t], cam, Blend);
                r.CamPeak[t] = Mathf.Max(cam, r.CamPeak[t] * PeakFade);
            }
            r.Frame = Time.frameCount;
            if (_records.Count > 64) Sweep();
        }

        public void RecordFrame(double frameMs, double windowCpuMs)
        {
            if (_disposed) return;
            float rest = Mathf.Max(0f, (float)(frameMs - windowCpuMs));
            RestEmaMs = RestEmaMs < 0f ? rest : Mathf.Lerp(RestEmaMs, rest, Blend);
        }

        /// <summary>A window whose camera renders at this tier, shadow casters and all, peak well above the
        /// tier's mean: shadow-heavy.</summary>
        internal bool Heavy(WindowState s, WindowTier tier)
        {
            int t = (int)tier;
            if (s == null || !_records.TryGetValue(s, out var r) || r.CamPeak[t] <= 0f || _tierCamMs[t] < 0f) return false;
            return r.CamPeak[t] >= HeavyMinMs && r.CamPeak[t] >= _tierCamMs[t] * HeavyOver;
        }

        /// <summary>A heavy window is priced at its peak.</summary>
        internal float PeakEstimateMs(WindowState s, WindowTier tier)
        {
            float mean = CpuEstimateMs(s, tier);
            return s != null && _records.TryGetValue(s, out var r) ? Mathf.Max(mean, r.Peak[(int)tier]) : mean;
        }

        public void Dispose()
        {
            _disposed = true;
            _records.Clear();
        }

        // The render pixels of a tier against a live render.
        private float PixelScale(WindowTier tier)
        {
            int t = (int)tier;
            var effects = _settings.Effects;
            float r = effects != null && t < effects.Length ? Mathf.Clamp(effects[t].ResolutionScale, 0.1f, 1f) : 1f;
            return r * r;
        }

        // Records of windows not rendered for a minute go.
        private void Sweep()
        {
            int frame = Time.frameCount;
            var gone = new List<WindowState>();
            foreach (var kv in _records)
                if (frame - kv.Value.Frame > 3600) gone.Add(kv.Key);
            foreach (var s in gone) _records.Remove(s);
        }
    }
}
