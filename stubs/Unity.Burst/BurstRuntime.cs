// Stand-in for Unity.Burst's BurstCompiler and BurstRuntime. This player has no Burst compiler, so Burst is not
// enabled and every job runs as managed code; LoadAdditionalLibrary loads a native library for real.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Burst
{
    public static class BurstCompiler
    {
        /// <summary>Whether jobs run as Burst code: never here, there is no Burst compiler in this player.</summary>
        public static bool IsEnabled { get { return false; } }
    }

    public static class BurstRuntime
    {
        private static readonly Dictionary<string, IntPtr> s_loaded = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Loads a library of Burst code built ahead of time; false when it cannot be loaded.</summary>
        public static bool LoadAdditionalLibrary(string pathToLibBurstGenerated)
        {
            if (string.IsNullOrEmpty(pathToLibBurstGenerated)) return false;
            if (s_loaded.ContainsKey(pathToLibBurstGenerated)) return true;
            if (!NativeLibrary.TryLoad(pathToLibBurstGenerated, out IntPtr handle)) return false;
            s_loaded[pathToLibBurstGenerated] = handle;
            return true;
        }
    }
}
