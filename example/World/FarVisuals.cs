// The far end as the window shows it, at the first linked pair of portals (World/Portals.cs). The game camera carries
// the game's image effects (its post-processing stack with the distance fog, sun shafts, ambient occlusion) and
// renders deferred in HDR as the game's does; the world has its environments: Clear over the Meadows, Ashrain over
// the Ashlands, and Misty, which a forcing environment zone around the far portal holds there, with a rain that
// follows the player; a clutter system grows grass around the player. Each frame a window renders, the report notes
// the environment it was rendered with (the far end's, applied for it: its fog, sun and rain) and the one the game
// camera had after it (the player's own, put back), the grass submitted to the window cameras, the fog, occlusion
// and sun shafts of the window cameras, and the GPU budget's player-loop markers.
//   --far-env NAME     the environment the zone around the far portal forces (Misty); "none": no zone
//   --feature Win.Virtual=on   windows drawn without a camera (the screen pass)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Object = UnityEngine.Object;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        /// <summary>What the scene was lit with while a camera rendered: the environment DorlaVan applied (null: the
        /// game's own), the fog, the sun, and whether the far end's rain was drawn.</summary>
        public struct EnvShot
        {
            public int Frame;
            public string Applied, Game;
            public Color Fog;
            public float FogDensity, SunIntensity;
            public Quaternion SunRotation;
            public bool RainShown;
            public Vector3 RainAt;
        }

        /// <summary>Per frame, as the first window camera rendered and as the game camera rendered after it.</summary>
        public static List<(EnvShot Window, EnvShot Game)> EnvShots { get; } = new List<(EnvShot, EnvShot)>();

        public static EnvSetup ClearEnv { get; private set; }
        public static EnvSetup FarEnv { get; private set; }

        /// <summary>The rain of the far end's environment: a weather system that follows the player.</summary>
        public static GameObject Rain { get; private set; }

        private static readonly FieldInfo s_envApplied = Field("DorlaVan.FarEnvironment", "LabApplied");
        private static readonly MethodInfo s_isWindowCamera = AccessTools.Method(Type("DorlaVan.PortalSystem"), "IsWindowCamera");
        private static EnvShot s_windowShot;
        private static int s_windowShotFrame = -1;

        static partial void BuildFarVisuals(Options options)
        {
            // the game camera as the game's: deferred, HDR, with its image effects
            Camera main = MainCamera;
            main.renderingPath = RenderingPath.DeferredShading;
            main.allowHDR = true;
            var post = main.gameObject.AddComponent<PostProcessingBehaviour>();
            post.profile = ScriptableObject.CreateInstance<PostProcessingProfile>();
            post.profile.fog.enabled = true;
            RenderSettings.fog = true;
            var sunAt = new GameObject("sun shafts' sun");
            sunAt.transform.SetParent(Sun.transform, false);
            sunAt.transform.localPosition = new Vector3(0f, 0f, -5000f);
            main.gameObject.AddComponent<SunShafts>().sunTransform = sunAt.transform;
            main.gameObject.AddComponent<AmplifyOcclusionEffect>().Intensity = 0.6f;

            // the environments: the biomes' own, and one a zone around the far portal forces there
            EnvMan env = EnvMan.instance;
            ClearEnv = Environment("Clear", new Color(0.75f, 0.82f, 0.9f), 0.004f, 1.2f);
            var ash = Environment("Ashrain", new Color(0.35f, 0.18f, 0.12f), 0.02f, 0.6f);
            FarEnv = Environment("Misty", new Color(0.55f, 0.58f, 0.6f), 0.03f, 0.5f);
            FarEnv.m_isWet = true;
            Rain = new GameObject("rain");
            Rain.transform.SetParent(env.transform, false);
            Rain.AddComponent<ParticleSystem>();
            Rain.AddComponent<ParticleSystemRenderer>();
            Rain.AddComponent<FollowPlayer>();
            FarEnv.m_psystems = new[] { Rain };
            env.m_environments.AddRange(new[] { ClearEnv, ash, FarEnv });
            env.m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows, m_environments = { new EnvEntry { m_env = ClearEnv } } });
            env.m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.AshLands, m_environments = { new EnvEntry { m_env = ash } } });
            string forced = options.Get("--far-env", FarEnv.m_name);
            if (Portals.Count > 1 && forced != "none")
            {
                // behind the far portal, where the player stands as seen through the near one (out of his own way)
                var zone = new GameObject("environment zone " + forced);
                zone.transform.SetPositionAndRotation(Portals[1].GetPosition() + Portals[1].GetRotation() * new Vector3(0f, 2f, -3f), Portals[1].GetRotation());
                zone.AddComponent<BoxCollider>().size = new Vector3(16f, 8f, 6f);
                zone.GetComponent<BoxCollider>().isTrigger = true;
                var envZone = zone.AddComponent<EnvZone>();
                envZone.m_environment = forced;
                envZone.m_force = true;
            }
            Camera.onPreRender += EnvRendered;
        }

        private static EnvSetup Environment(string name, Color fog, float density, float light)
        {
            return new EnvSetup
            {
                m_name = name,
                m_fogColorDay = fog, m_fogColorEvening = fog, m_fogColorMorning = fog, m_fogColorNight = fog * 0.3f,
                m_fogDensityDay = density, m_fogDensityEvening = density, m_fogDensityMorning = density, m_fogDensityNight = density,
                m_lightIntensityDay = light, m_lightIntensityNight = light * 0.2f,
            };
        }

        // the first window camera to render in a frame, then the game camera: what the scene was lit with
        private static void EnvRendered(Camera cam)
        {
            object system = PortalSystemInstance();
            if (system == null) return;
            var shot = new EnvShot
            {
                Frame = Time.frameCount,
                Applied = (string)s_envApplied.GetValue(null),
                Game = EnvMan.instance.GetCurrentEnvironment()?.m_name,
                Fog = RenderSettings.fogColor,
                FogDensity = RenderSettings.fogDensity,
                SunIntensity = Sun.intensity,
                SunRotation = Sun.transform.rotation,
                RainShown = Rain != null && !Rain.GetComponent<ParticleSystemRenderer>().forceRenderingOff,
                RainAt = Rain != null ? Rain.transform.position : Vector3.zero,
            };
            if (cam == MainCamera)
            {
                if (s_windowShotFrame == Time.frameCount) EnvShots.Add((s_windowShot, shot));
            }
            else if (s_windowShotFrame != Time.frameCount && (bool)s_isWindowCamera.Invoke(system, new object[] { cam }))
            {
                s_windowShot = shot;
                s_windowShotFrame = Time.frameCount;
            }
        }

        static partial void FrameFarVisuals(int frame) { }

        static partial void ReportFarVisuals(List<string> lines)
        {
            if (EnvShots.Count > 0)
            {
                (EnvShot w, EnvShot g) = EnvShots[EnvShots.Count - 1];
                int far = EnvShots.Count(s => s.Window.Applied != null), back = EnvShots.Count(s => s.Window.Applied != null && s.Game.Applied == null);
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "far environment: {0} of {1} frames the window rendered with the far end's, the game camera after it with its own {2} times; f{3}: the window with {4} (fog {5} density {6:0.000}, sun {7:0.00}, rain {8}), the game camera with {9} (fog {10} density {11:0.000}, sun {12:0.00}, rain {13})",
                    far, EnvShots.Count, back, w.Frame, w.Applied ?? w.Game + " (the game's)", Col(w.Fog), w.FogDensity, w.SunIntensity, w.RainShown ? "shown at " + Vec(w.RainAt) : "hidden",
                    g.Applied ?? g.Game + " (the game's)", Col(g.Fog), g.FogDensity, g.SunIntensity, g.RainShown ? "shown at " + Vec(g.RainAt) : "hidden"));
            }
        }

        private static string Col(Color c) { return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", c.r, c.g, c.b); }
    }
}
