// Stand-in for Unity's FrameTiming and FrameTimingManager: the timings of the frames the host ran. The stand-in's
// GPU work is the frame's rendering (the cameras' renders), timed on the clock; the null device reports none.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct FrameTiming
    {
        /// <summary>Milliseconds of GPU work in the frame.</summary>
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        private static readonly List<FrameTiming> s_captured = new List<FrameTiming>();
        private static double s_rendered = -1;

        public static bool IsFeatureEnabled() { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; }

        /// <summary>Takes the timing of the frame rendered last, once.</summary>
        public static void CaptureFrameTimings()
        {
            if (s_rendered < 0 || !IsFeatureEnabled()) return;
            s_captured.Insert(0, new FrameTiming { gpuFrameTime = s_rendered });
            if (s_captured.Count > 8) s_captured.RemoveAt(s_captured.Count - 1);
            s_rendered = -1;
        }

        /// <summary>Copies up to <paramref name="numFrames"/> captured timings, the latest first; returns how many.</summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            int n = (int)Math.Min(Math.Min(numFrames, (uint)timings.Length), (uint)s_captured.Count);
            s_captured.CopyTo(0, timings, 0, n);
            return (uint)n;
        }

        internal static void Rendered(double milliseconds) { s_rendered = milliseconds; }
    }
}
