using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// Rebuilds of far heightmaps. With Far.HeightmapDrainSkip a heightmap of a far zone that
    /// is unloading is not rebuilt; with Far.FarRegenBudget far heightmaps are rebuilt within a
    /// per-frame budget, the rest a moment later, while the player's own area is never held
    /// back. Switched is called when either switch changes: what was held back is rebuilt then.
    /// </summary>
    [HarmonyPatch]
    internal static class FarHeightmaps
    {
        /// <summary>Milliseconds a frame may spend on far rebuilds; the first rebuild of a frame always runs.</summary>
        internal const double BudgetMs = 2.0;

        private const float RetrySeconds = 0.1f;

        private static readonly HashSet<Heightmap> s_skipped = new HashSet<Heightmap>();
        private static readonly Stopwatch s_watch = new Stopwatch();
        private static int s_frame = -1;
        private static double s_spentMs;
        private static int s_rebuilt;
        private static bool s_timing;

        [HarmonyPrefix, HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
        private static bool BeforeRegenerate(Heightmap __instance)
        {
            // Reset first, because Harmony runs the postfix even when this prefix skips the
            // rebuild. Only a rebuild started below is timed.
            s_timing = false;
            if (__instance == null || !FarFlags.HeightmapDrainSkip && !FarFlags.FarRegenBudget) return true;
            Vector3 at = __instance.transform.position;
            // The player's own zone is never skipped or deferred.
            if (FarArea.InPlayerArea(ZoneSystem.GetZone(at))) return true;
            var sys = PortalSystem.Instance;
            if (FarFlags.HeightmapDrainSkip && sys != null && sys.Areas.UnloadsQuietly(at))
            {
                // Remembered so Switched can rebuild it if the skip is turned off while it still
                // stands.
                s_skipped.Add(__instance);
                return false;
            }
            if (!FarFlags.FarRegenBudget) return true;
            int frame = Time.frameCount;
            if (frame != s_frame)
            {
                s_frame = frame;
                s_spentMs = 0.0;
                s_rebuilt = 0;
            }
            // The first rebuild of a frame always runs. Once 2 ms are spent, for example 1.5 +
            // 0.8, later ones retry after RetrySeconds.
            if (s_rebuilt > 0 && s_spentMs >= BudgetMs)
            {
                __instance.Invoke(nameof(Heightmap.Regenerate), RetrySeconds);
                return false;
            }
            s_timing = true;
            s_watch.Restart();
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
        private static void AfterRegenerate()
        {
            if (!s_timing) return;
            s_timing = false;
            s_spentMs += s_watch.Elapsed.TotalMilliseconds;
            s_rebuilt++;
        }

        /// <summary>A switch changed: heightmaps skipped while their zone unloaded and still standing are rebuilt.</summary>
        internal static void Switched()
        {
            // Nothing is rebuilt while the skip is still on. Destroyed heightmaps compare equal to
            // null under Unity's ==, so they are passed over.
            if (FarFlags.HeightmapDrainSkip || s_skipped.Count == 0) return;
            foreach (Heightmap map in s_skipped)
                if (map != null) map.Invoke(nameof(Heightmap.Regenerate), RetrySeconds);
            s_skipped.Clear();
        }
    }
}
