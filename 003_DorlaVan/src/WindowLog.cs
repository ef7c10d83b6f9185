using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// The window pipeline's warnings. They go to the sink the plugin sets (its log), else to
    /// Unity's console; WarnEvery says a thing at most once per interval, by key.
    /// </summary>
    internal static class WindowLog
    {
        internal static Action<string> Sink;

        static readonly Dictionary<string, float> s_next = new Dictionary<string, float>();

        internal static void Warn(string message)
        {
            var sink = Sink;
            if (sink != null) sink(message);
            else Debug.LogWarning(message);
        }

        internal static void WarnEvery(string key, float seconds, string message)
        {
            float now = Time.unscaledTime;
            if (s_next.TryGetValue(key, out float next) && now < next) return;
            s_next[key] = now + seconds;
            Warn(message);
        }
    }
}
