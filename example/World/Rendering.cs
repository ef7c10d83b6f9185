// The game's rendering around the mod: the game camera (with the game's depth camera and reflection probes), a
// second camera that renders after it, the sun, grass patches and point lights; each frame the game asks the
// stealth light level at the camera.
//   --grass N         grass patches around the camera, half in front, half behind (default 4)
//   --lights N        point lights on a ring around the camera (default 6)
//   --shadow-limit N  point lights that cast shadows at once, the game's setting (default 2)
// The world switches on the rendering features that are off by default (GrassMainCameraOnly, ShadowSunLayerCull,
// CameraLayerCull, PointShadowVisibleRank) and runs BurstBootstrap's cull bench once.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DorlaVan.Engine;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        private static readonly string[] s_renderingFeatures =
        {
            "GrassMainCameraOnly", "ShadowSunLayerCull", "CameraLayerCull", "PointShadowVisibleRank",
        };

        private static StealthSystem s_stealth;
        private static string s_cullBench;

        public static Camera MainCamera { get; private set; }

        /// <summary>A camera that renders after the game camera each frame (as a portal window's does).</summary>
        public static Camera WindowCamera { get; private set; }

        public static Light Sun { get; private set; }

        public static List<InstanceRenderer> Grass { get; } = new List<InstanceRenderer>();

        /// <summary>The point lights, nearest the camera first.</summary>
        public static List<Light> PointLights { get; } = new List<Light>();

        static partial void BuildRendering(Options options)
        {
            ShowFeatures(true, s_renderingFeatures);
            Transform player = Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
            Vector3 anchor = player != null ? player.position : Vector3.zero;
            Quaternion facing = player != null ? player.rotation : Quaternion.identity;
            Vector3 forward = facing * Vector3.forward, right = facing * Vector3.right;

            // the game camera: the one the world has already (the player's eye), else a new one
            Camera existing = Utils.GetMainCamera();
            GameObject main = existing != null ? existing.gameObject : new GameObject("Main Camera") { tag = "MainCamera" };
            main.transform.SetPositionAndRotation(anchor + Vector3.up * 1.8f - forward * 4f, facing);
            MainCamera = existing != null ? existing : main.AddComponent<Camera>();
            main.AddComponent<GameCamera>();

            // left of the game camera, looking right: sees the patches on the right only
            var window = new GameObject("Window Camera");
            window.transform.SetPositionAndRotation(anchor + Vector3.up * 1.8f - right * 10f, Quaternion.LookRotation(right));
            WindowCamera = window.AddComponent<Camera>();
            WindowCamera.depth = 1f;

            var depth = new GameObject("DepthCamera");
            depth.AddComponent<Camera>().enabled = false;
            DepthCamera depthCamera = depth.AddComponent<DepthCamera>();
            depthCamera.m_depthShader = new Shader("SkyOcclusionDepth", "RenderType=Opaque", "RenderType=Grass");
            depthCamera.m_updateInterval = 0.05f;

            var reflections = new GameObject("ReflectionUpdate").AddComponent<ReflectionUpdate>();
            reflections.m_interval = 0.05f;
            reflections.m_probe1 = Probe("Reflection Probe 1");
            reflections.m_probe2 = Probe("Reflection Probe 2");

            var sun = new GameObject("Directional Light");
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            Sun = sun.AddComponent<Light>();
            Sun.type = LightType.Directional;
            Sun.shadows = LightShadows.Soft;
            sun.AddComponent<EnvMan>().m_dirLight = Sun;

            var grassShader = new Shader("Custom/Grass", "RenderType=Grass");
            var grass = new Material(grassShader) { name = "grass" };
            var bush = new Material(new Shader("Custom/Vegetation", "RenderType=Opaque")) { name = "bush" };
            int patches = options.Int("--grass", 4);
            for (int i = 0; i < patches; i++)
            {
                // even patches in front of the camera, odd behind; alternately left and right
                Vector3 at = anchor + forward * (i % 2 == 0 ? 12f : -12f) + right * ((i / 2) % 2 == 0 ? 8f : -8f) * (1 + i / 4);
                Grass.Add(Patch("grass patch " + i, at, grass, ShadowCastingMode.Off, 200, i));
            }
            Grass.Add(Patch("bushes", anchor + forward * 10f, bush, ShadowCastingMode.On, 20, patches));

            LightLod.m_shadowLimit = options.Int("--shadow-limit", 2);
            int lights = options.Int("--lights", 6);
            Vector3 eye = player != null ? player.position : main.transform.position;
            for (int i = 0; i < lights; i++)
            {
                // nearest first: the first half behind the camera, out of its view, the rest in front of it
                bool behind = i < lights / 2;
                Vector3 direction = behind ? -forward : forward + right * (i % 2 == 0 ? 0.3f : -0.3f);
                var go = new GameObject("point light " + i);
                go.transform.position = eye + direction.normalized * (14f + (behind ? i : 2 * i));
                Light light = go.AddComponent<Light>();
                light.range = 8f;
                light.shadows = LightShadows.Soft;
                light.shadowStrength = 0.8f;
                go.AddComponent<LightLod>().m_shadowDistance = 40f;
                PointLights.Add(light);
            }
            s_stealth = new GameObject("StealthSystem").AddComponent<StealthSystem>();

            s_cullBench = BurstBootstrapModule.LabCullBench(2000, 3);
        }

        private static ReflectionProbe Probe(string name)
        {
            ReflectionProbe probe = new GameObject(name).AddComponent<ReflectionProbe>();
            probe.mode = ReflectionProbeMode.Realtime;
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            return probe;
        }

        private static InstanceRenderer Patch(string name, Vector3 at, Material material, ShadowCastingMode shadows, int count, int seed)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("InstanceRenderer") };
            go.transform.position = at;
            InstanceRenderer renderer = go.AddComponent<InstanceRenderer>();
            renderer.m_mesh = new Mesh { name = name };
            renderer.m_material = material;
            renderer.m_shadowCasting = shadows;
            renderer.m_useLod = true;
            renderer.m_lodMinDistance = 20f;
            renderer.m_lodMaxDistance = 60f;
            var random = new System.Random(seed);
            for (int i = 0; i < count; i++)
            {
                var offset = new Vector3((float)random.NextDouble() * 6f - 3f, 0f, (float)random.NextDouble() * 6f - 3f);
                renderer.AddInstance(at + offset, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), 0.5f + (float)random.NextDouble() * 0.5f);
            }
            return renderer;
        }

        static partial void FrameRendering(int frame)
        {
            if (MainCamera != null) s_stealth.GetLightLevel(MainCamera.transform.position);
        }

        static partial void ReportRendering(List<string> lines)
        {
            lines.Add(GrassCameraModule.Report());
            lines.Add("grass batches in the last frame: " + GrassCameraModule.FrameBatchCount + " retained for the game camera, "
                + string.Join(", ", Enumerable.Range(0, GrassCameraModule.FrameBatchCount)
                    .Select(i => GrassCameraModule.FrameBatch(i)).Select(b => b.Renderer.name + " x" + b.Count)));
            lines.Add(ShadowCullModule.Report());
            lines.Add("game camera layer cull distances: " + Distances(MainCamera.layerCullDistances)
                + (MainCamera.layerCullSpherical ? " (spherical)" : ""));
            lines.Add("sun layer shadow cull distances: " + Distances(Sun.layerShadowCullDistances));
            lines.Add("point lights (shadow limit " + LightLod.m_shadowLimit + "): " + string.Join(", ", PointLights.Select(l =>
                l.name + " at " + Vector3.Distance(l.transform.position, MainCamera.transform.position).ToString("F0", CultureInfo.InvariantCulture)
                + " m " + (InView(l.transform.position) ? "in view" : "behind") + " " + (l.shadows != LightShadows.None ? "shadowed" : "no shadow"))));
            lines.Add("BurstBootstrap: " + BurstBootstrapModule.Report());
            lines.Add("BurstBootstrap " + s_cullBench);
        }

        private static string Distances(float[] distances)
        {
            var set = Enumerable.Range(0, 32).Where(l => distances[l] > 0f)
                .Select(l => LayerMask.LayerToName(l) + " " + distances[l].ToString(CultureInfo.InvariantCulture)).ToList();
            return set.Count == 0 ? "none" : string.Join(", ", set);
        }

        /// <summary>Whether a point is in front of the game camera.</summary>
        public static bool InView(Vector3 point)
        {
            return Vector3.Dot(point - MainCamera.transform.position, MainCamera.transform.forward) > 0f;
        }
    }
}
