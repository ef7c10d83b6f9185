/*
 * Hides the shadows of nearby point and spot lights for one window render and then restores them.
 * Before keeps the lights it changed, with their old shadow types, in two parallel lists that
 * After walks to restore them. The two calls must therefore pair up around each render, with no
 * other Before in between. The private LightLod fields are reached by reflection, and a failed
 * lookup leaves the feature off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan
{
    // `Win.ShadowTiers`: when a window's tier parameters ask for no point-light shadows and the mechanism allows it for
    // that tier, the shadows of enabled point and spot lights of `LightLod` within 60 m of the portal camera are
    // switched off for the span of the render and restored afterwards (`Before`/`After`). The candidates are gathered
    // once per frame from `LightLod.m_lights`.
    internal static class TierEffects
    {
        internal static long LabRenders;
        internal static long LabLights;

        private static AccessTools.FieldRef<LightLod, T> Field<T>(string name)
        {
            try
            {
                // Returns null and warns when the field cannot be bound; a null s_light makes
                // Before return early.
                return AccessTools.FieldRefAccess<LightLod, T>(name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Win.ShadowTiers: LightLod." + name + " not found (" + ex.Message
                    + "); point-light shadows stay on in cached windows.");
                return null;
            }
        }

        private static HashSet<LightLod> All()
        {
            if (!s_looked)
            {
                s_looked = true;
                // Read only once. On failure s_all stays null and Gather finds no candidates, with
                // no retry.
                try { s_all = AccessTools.StaticFieldRefAccess<HashSet<LightLod>>(typeof(LightLod), "m_lights"); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Win.ShadowTiers: LightLod.m_lights not found (" + ex.Message
                        + "); point-light shadows stay on in cached windows.");
                }
            }
            return s_all;
        }

        internal static void Before(WindowState s, Camera cam)
        {
            // The lists are emptied first, so After restores only what this call changed.
            s_off.Clear();
            s_mode.Clear();
            if (s == null || cam == null) return;
            TierParams p = s.ParamsNow(Time.frameCount);
            if (p.PointLightShadows) return;
            IWindowManager manager = PortalSystem.Instance != null ? PortalSystem.Instance.Manager : null;
            if (manager == null || !WindowMechanisms.ShadowCaps(manager, p.Tier) || s_light == null) return;
            Gather();
            if (s_cand.Count == 0) return;
            Vector3 camPos = cam.transform.position;
            // Squared distances avoid a square root. With Reach 60 the limit is 3600, so a light
            // 50 m away (2500) is switched off and one 70 m away (4900) is not.
            float Reach2 = TierEffects.Reach * TierEffects.Reach;
            for (int i = 0; i < s_cand.Count; i++)
            {
                // Uses the positions Gather cached at the frame's first call, not the lights'
                // current positions.
                if ((s_candPos[i] - camPos).sqrMagnitude > Reach2) continue;
                Light l = s_cand[i];
                // Checked again because the light may have been destroyed or lost its shadows
                // since Gather ran.
                if (l == null || l.shadows == LightShadows.None) continue;
                s_off.Add(l);
                s_mode.Add(l.shadows);
                l.shadows = LightShadows.None;
            }
            if (s_off.Count > 0)
            {
                LabRenders++;
                LabLights += s_off.Count;
            }
        }

        private static void Gather()
        {
            int frame = Time.frameCount;
            // Time.frameCount gates the rebuild. s_candFrame starts at -1, so the first call
            // always gathers.
            if (s_candFrame == frame) return;
            s_candFrame = frame;
            s_cand.Clear();
            s_candPos.Clear();
            HashSet<LightLod> all = TierEffects.All();
            if (all == null || all.Count == 0) return;
            foreach (LightLod lod in all)
            {
                if (lod == null || lod == null) continue;
                Light l = s_light(lod);
                if (l == null || l == null) continue;
                if (!l.enabled || l.shadows == LightShadows.None) continue;
                if (l.type != LightType.Point && l.type != LightType.Spot) continue;
                s_cand.Add(l);
                s_candPos.Add(l.transform.position);
            }
        }

        internal static void After(WindowState s, Camera cam)
        {
            for (int i = 0; i < s_off.Count; i++)
            {
                Light l = s_off[i];
                // Only lights that still have no shadows are restored, so a change made elsewhere
                // during the render is kept.
                if (l != null && l.shadows == LightShadows.None) l.shadows = s_mode[i];
            }
            s_off.Clear();
            s_mode.Clear();
        }

        private static readonly AccessTools.FieldRef<LightLod, Light> s_light =
            Field<Light>("m_light");

        /// <summary>
        /// Parallel lists: s_mode[i] holds the shadow type s_off[i] had before Before switched it
        /// off.
        /// </summary>
        private static readonly List<Light> s_off = new List<Light>(16);
        private static readonly List<LightShadows> s_mode = new List<LightShadows>(16);
        private static readonly List<Light> s_cand = new List<Light>(64);
        private static readonly List<Vector3> s_candPos = new List<Vector3>(64);

        private static HashSet<LightLod> s_all;
        private static bool s_looked;
        private static int s_candFrame = -1;

        private const float Reach = 60f;
    }
}
