using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// Win.LayerCull: object layers are culled beyond the distance the game loads objects, so
    /// other far areas are not drawn. The distances go to the window cameras always
    /// (PortalRenderer.WindowLayerCull) and to the game camera while far areas are loaded and
    /// it is not in free fly. Update takes a copy of the game camera's own distances the first
    /// time it sees that camera (s_cam is the camera the copy is of); Off gives them back.
    /// </summary>
    internal static class WindowLayerCull
    {
        /// <summary>Height allowance (m) when the ground's relief is not followed.</summary>
        private const float FixedAllowance = 400f;

        /// <summary>Metres above the ground's relief that stay drawn.</summary>
        private const float ReliefMargin = 50f;

        private static readonly string[] s_objectLayers =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item",
            "character", "character_net", "character_ghost", "character_noenv", "vehicle", "effect"
        };

        internal static Camera s_cam;
        private static float[] s_game;
        private static bool s_spherical;
        private static bool s_onGame;
        private static int[] s_layers;
        private static readonly float[] s_distances = new float[32];

        /// <summary>The horizontal reach (m) the game loads objects to, 0 while off.</summary>
        internal static float Radius;

        internal static void Update(Camera cam)
        {
            if (!WindowFlags.LayerCull || cam == null)
            {
                Off();
                return;
            }
            if (s_cam != cam)
            {
                Off();
                s_cam = cam;
                s_game = (float[])Normalize(cam.layerCullDistances).Clone();
                s_spherical = cam.layerCullSpherical;
            }
            Radius = RemoteAreas.AreaRadius();
            float allowance = WindowFlags.BaseHidesFar ? Relief(cam.transform.position) : FixedAllowance;
            float reach = Mathf.Sqrt(Radius * Radius + allowance * allowance);
            System.Array.Copy(s_game, s_distances, 32);
            foreach (int layer in Layers())
                s_distances[layer] = s_game[layer] > 0f ? Mathf.Min(s_game[layer], reach) : reach;
            PortalRenderer.WindowLayerCull = s_distances;

            var sys = PortalSystem.Instance;
            bool onGame = sys != null && sys.Areas.Count > 0 && !GameCamera.InFreeFly();
            if (onGame)
            {
                cam.layerCullDistances = s_distances;
                cam.layerCullSpherical = true;
            }
            else if (s_onGame)
            {
                cam.layerCullDistances = s_game;
                cam.layerCullSpherical = s_spherical;
            }
            s_onGame = onGame;
        }

        internal static void Off()
        {
            if (s_cam != null && s_game != null && s_onGame)
            {
                s_cam.layerCullDistances = s_game;
                s_cam.layerCullSpherical = s_spherical;
            }
            s_cam = null;
            s_game = null;
            s_onGame = false;
            Radius = 0f;
            PortalRenderer.WindowLayerCull = null;
        }

        // How high above the ground below it the camera stands, and a margin.
        private static float Relief(Vector3 eye)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !zones.GetGroundHeight(eye, out float ground)) return FixedAllowance;
            return Mathf.Abs(eye.y - ground) + ReliefMargin;
        }

        private static int[] Layers()
        {
            if (s_layers != null) return s_layers;
            var found = new System.Collections.Generic.List<int>();
            foreach (string name in s_objectLayers)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0 && layer < 32) found.Add(layer);
            }
            return s_layers = found.ToArray();
        }

        private static float[] Normalize(float[] v)
        {
            if (v != null && v.Length == 32) return v;
            var result = new float[32];
            if (v != null) System.Array.Copy(v, result, Mathf.Min(32, v.Length));
            return result;
        }
    }
}
