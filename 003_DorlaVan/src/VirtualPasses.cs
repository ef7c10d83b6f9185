using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    /// <summary>Per material, cached once: the deferred (x) and shadow-caster (y) pass indices,
    /// found by the LightMode tag or, for untagged passes, by pass name. The -1 pair: pass not
    /// found — the window SKIPS the material.</summary>
    internal static class VirtualPasses
    {
        private static readonly Dictionary<Material, Vector2Int> s_cache =
            new Dictionary<Material, Vector2Int>();
        private static readonly ShaderTagId s_lightMode = new ShaderTagId("LightMode");
        /// <summary>
        /// Tag keys are looked up exactly, so an upper-case key needs its own id.
        /// </summary>
        private static readonly ShaderTagId s_lightModeUpper = new ShaderTagId("LIGHTMODE");

        internal static Vector2Int Of(Material m)
        {
            if (s_cache.TryGetValue(m, out var v)) return v;
            v = new Vector2Int(-1, -1);
            var shader = m.shader;
            if (shader != null)
                for (int p = 0; p < m.passCount; p++)
                {
                    var tag = shader.FindPassTagValue(p, s_lightMode);
                    if (string.IsNullOrEmpty(tag.name))
                        tag = shader.FindPassTagValue(p, s_lightModeUpper);
                    string lm = tag.name;
                    string name = m.GetPassName(p); // untagged passes are matched by name
                    // The v.x < 0 guard keeps the first matching pass. A pass name counts only
                    // when the pass has no LightMode tag, so a tagged pass named DEFERRED is not
                    // taken.
                    if (v.x < 0 && (string.Equals(lm, "Deferred", System.StringComparison.OrdinalIgnoreCase)
                        || (string.IsNullOrEmpty(lm) && string.Equals(name, "DEFERRED", System.StringComparison.OrdinalIgnoreCase))))
                        v.x = p;
                    if (v.y < 0 && (string.Equals(lm, "ShadowCaster", System.StringComparison.OrdinalIgnoreCase)
                        || (string.IsNullOrEmpty(lm) && string.Equals(name, "ShadowCaster", System.StringComparison.OrdinalIgnoreCase))))
                        v.y = p;
                }
            // Misses are cached too, so a material whose shader changes after its first lookup
            // keeps its old pair until Clear runs.
            s_cache[m] = v;
            return v;
        }

        internal static void Clear() => s_cache.Clear();
    }
}
