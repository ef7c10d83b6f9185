// The far end as the windows show it: at the first linked pair of portals (World/Portals.cs) and the far pairs
// (World/Far.cs). The game camera carries the game's image effects (the post-processing stack's distance fog, sun
// shafts, ambient occlusion, the shield domes' effect) and renders deferred in HDR as the game's does; the world has its
// environments (Clear over the Meadows, Ashrain over the Ashlands, and Misty with its rain, which a forcing environment
// zone behind the first pair's far portal holds there), the game's ground mist, the depth camera's sky-occlusion
// picture, a clutter system growing grass around the player, and stones before the first far pair's far portal, beyond
// the part of its far area that lives. It is built before the far areas' loading screen; the stones come with the first
// frame. The report notes, per window, the environment it rendered with (the far end's: fog, sun, rain, sky occlusion,
// mist) and the one the game camera had after it (the player's own, put back), the far proxies, the grass, fog,
// occlusion, shield domes and sun shafts of the window cameras, the base view, and the GPU budget's player-loop markers.
//   --far-env NAME     the environment the zone behind the far portal forces (Misty); "none": no zone
//   --far-stones N     the stones before the first far pair's far portal (300)
//   --feature Win.Virtual=on   windows drawn without a camera (the screen's passes)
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
            public bool RainShown;
            public Vector3 RainAt;
            public Texture SkyAlpha;
            public bool OwnMistShown, MistCopyShown;
        }

        /// <summary>Per frame and window ("portal 0", "far pair 1": the portal looked into), as its camera rendered, and as
        /// the game camera rendered after it.</summary>
        public static List<(string Portal, EnvShot Window, EnvShot Game)> EnvShots { get; } = new List<(string, EnvShot, EnvShot)>();

        public const string StonePrefab = "rock_far";

        /// <summary>The stones before the first far pair's far portal, each drawn there by its proxy.</summary>
        public static List<ZDO> FarStones { get; } = new List<ZDO>();

        private static int s_stoneCount;

        public static EnvSetup ClearEnv { get; private set; }
        public static ClutterSystem Clutter { get; private set; }
        public static EnvSetup FarEnv { get; private set; }

        /// <summary>The rain of the far end's environment: a weather system that follows the player.</summary>
        public static GameObject Rain { get; private set; }

        /// <summary>The game's ground mist, which follows the player.</summary>
        public static GameObject Mist { get; private set; }

        private static readonly FieldInfo s_envApplied = Field("DorlaVan.FarEnvironment", "LabApplied");
        private static readonly MethodInfo s_isWindowCamera = AccessTools.Method(Type("DorlaVan.PortalSystem"), "IsWindowCamera");
        private static readonly MethodInfo s_proxyOf = AccessTools.Method(Type("DorlaVan.FarProxies"), "TryGet");
        private static readonly List<(string, EnvShot)> s_windowShots = new List<(string, EnvShot)>();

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
            Object.FindFirstObjectByType<DepthCamera>().m_texture = new RenderTexture(256, 256, 24, RenderTextureFormat.Depth) { name = "sky occlusion" };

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
            // the game's ground mist over the Meadows, around the player
            Mist = new GameObject("mist");
            Mist.transform.SetParent(env.transform, false);
            Mist.AddComponent<ParticleSystem>();
            Mist.AddComponent<ParticleSystemRenderer>();
            Mist.AddComponent<ParticleMist>().m_biome = Heightmap.Biome.Meadows;
            Mist.AddComponent<FollowPlayer>();
            env.m_environments.AddRange(new[] { ClearEnv, ash, FarEnv });
            env.m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows, m_environments = { new EnvEntry { m_env = ClearEnv } } });
            env.m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.AshLands, m_environments = { new EnvEntry { m_env = ash } } });
            string forced = options.Get("--far-env", FarEnv.m_name);
            if (Portals.Count > 1 && forced != "none")
            {
                // behind the far portal, where the player stands as seen through the near one (out of his own way)
                var zone = new GameObject("environment zone " + forced);
                zone.transform.SetPositionAndRotation(Portals[1].GetPosition() + Portals[1].GetRotation() * new Vector3(0f, 2f, -3f), Portals[1].GetRotation());
                zone.AddComponent<BoxCollider>().size = new Vector3(64f, 8f, 6f);
                zone.GetComponent<BoxCollider>().isTrigger = true;
                var envZone = zone.AddComponent<EnvZone>();
                envZone.m_environment = forced;
                envZone.m_force = true;
            }
            Camera.onPreRender += EnvRendered;

            // a stone, as the game's rocks: a mesh drawn with an instanced material of the game's lit shader
            var stonePrefabs = new GameObject("_FarVisualsPrefabs");
            stonePrefabs.SetActive(false);
            var stone = new GameObject(StonePrefab);
            stone.transform.SetParent(stonePrefabs.transform, false);
            stone.AddComponent<ZNetView>();
            var rock = new Mesh { name = StonePrefab };
            rock.vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(0f, 0f, 1f), new Vector3(0f, 2f, 0f) };
            rock.triangles = new[] { 0, 1, 2, 0, 3, 1, 1, 3, 2, 2, 3, 0 };
            rock.RecalculateBounds();
            stone.AddComponent<MeshFilter>().sharedMesh = rock;
            stone.AddComponent<LodFadeInOut>();
            stone.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/Piece", new[] { "FORWARD", "DEFERRED", "ShadowCaster" }, new[] { "RenderType=Opaque" }))
                { name = "rock", enableInstancing = true };
            RegisterPrefab(stone);
            s_stoneCount = options.Int("--far-stones", 300);

            // a shield generator's dome 8 m before the far portal, which the game's dome effect draws
            if (Portals.Count > 1)
            {
                main.gameObject.SetActive(false);
                var domes = main.gameObject.AddComponent<ShieldDomeImageEffect>();
                domes.m_shader = new Shader("Custom/ShieldDome");
                main.gameObject.SetActive(true);
                domes.SetShieldDomes(new[] { new ShieldDomeImageEffect.ShieldDome { position = Portals[1].GetPosition() + Portals[1].GetRotation() * new Vector3(0f, 1f, 8f), radius = 4f } });
            }

            // the game's clutter: grass patches around the player
            Clutter = new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
            var clutterPrefabs = new GameObject("_ClutterPrefabs");
            clutterPrefabs.SetActive(false);
            var grass = new GameObject("clutter grass") { layer = LayerMask.NameToLayer("InstanceRenderer") };
            grass.transform.SetParent(clutterPrefabs.transform, false);
            InstanceRenderer blades = grass.AddComponent<InstanceRenderer>();
            blades.m_mesh = new Mesh { name = "grass blades" };
            blades.m_material = Grass[0].m_material;
            blades.m_frustumCull = true;
            blades.m_useLod = true;
            blades.m_lodMinDistance = 20f;
            blades.m_lodMaxDistance = 40f;
            Clutter.m_clutter.Add(new ClutterSystem.Clutter { m_prefab = grass, m_amount = 30 });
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

        // the window cameras rendering the windows of the portals, then the game camera: what the scene was lit with
        private static void EnvRendered(Camera cam)
        {
            object system = PortalSystemInstance();
            if (system == null) return;
            EnvShot Shot() => new EnvShot
            {
                Frame = Time.frameCount,
                Applied = (string)s_envApplied.GetValue(null),
                Game = EnvMan.instance.GetCurrentEnvironment()?.m_name,
                Fog = RenderSettings.fogColor,
                FogDensity = RenderSettings.fogDensity,
                SunIntensity = Sun.intensity,
                RainShown = Rain != null && !Rain.GetComponent<ParticleSystemRenderer>().forceRenderingOff,
                RainAt = Rain != null ? Rain.transform.position : Vector3.zero,
                SkyAlpha = Shader.GetGlobalTexture(Shader.PropertyToID("_SkyAlphaTexture")),
                OwnMistShown = Mist != null && !Mist.GetComponent<ParticleSystemRenderer>().forceRenderingOff,
                MistCopyShown = Object.FindObjectsOfType<ParticleMist>().Any(m => m.gameObject != Mist && !m.GetComponent<ParticleSystemRenderer>().forceRenderingOff),
            };
            if (cam == MainCamera)
            {
                if (s_windowShots.Count > 0)
                {
                    EnvShot shot = Shot();
                    foreach ((string portal, EnvShot rendered) in s_windowShots)
                        if (rendered.Frame == shot.Frame) EnvShots.Add((portal, rendered, shot));
                }
                s_windowShots.Clear();
                return;
            }
            if (!(bool)s_isWindowCamera.Invoke(system, new object[] { cam }) || !(s_renderingWindow.GetValue(system) is PortalWindow window)) return;
            int seen = Portals.FindIndex(p => WindowOf(p) == window), pair = seen >= 0 ? -1 : FarPairs.FindIndex(p => WindowOf(p.Near) == window);
            if (seen >= 0 || pair >= 0) s_windowShots.Add((seen >= 0 ? "portal " + seen : "far pair " + pair, Shot()));
        }

        static partial void FrameFarVisuals(int frame)
        {
            // the stones stand before the first far pair's far portal, in its far area but beyond the part of it that
            // lives (the game's active area around the far portal): their proxies stand for them
            if (FarStones.Count > 0 || FarPairs.Count == 0 || !NewWorld) return;
            ZDO far = FarPairs[0].Far;
            for (int i = 0; i < s_stoneCount; i++)
            {
                ZDO stone = Spawn(StonePrefab, OnGround(far.GetPosition() + far.GetRotation() * new Vector3((i % 15 - 7) * 2.5f, 0f, 80f + i / 15 * 2.5f)));
                stone.SetRotation(Quaternion.Euler(0f, i * 47f, 0f));
                FarStones.Add(stone);
            }
        }

        /// <summary>A counter DorlaVan keeps (an internal static field of one of its types).</summary>
        public static long Lab(string type, string name) { return Convert.ToInt64(Field(type, name).GetValue(null)); }


        static partial void ReportFarVisuals(List<string> lines)
        {
            object system = PortalSystemInstance();
            if (system == null) return;
            foreach (IGrouping<string, (string Portal, EnvShot Window, EnvShot Game)> shots in EnvShots.GroupBy(e => e.Portal))
            {
                (string portal, EnvShot w, EnvShot g) = shots.Last();
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "far environment, the window of {0}: {1} of {2} renders with the far end's, the game camera after each with its own; f{3}: the window with {4}, the game camera with {5}",
                    portal, shots.Count(e => e.Window.Applied != null), shots.Count(), w.Frame, Lit(w), Lit(g)));
            }
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "grass in windows: {0} batches ({1} instances) submitted to the window cameras in {2} renders, {3} of them patches the game camera does not draw, noted in a window's view; the clutter grew {4} patches around the far points; far areas' grass held for the window plan {5} times, drawn after it {6}",
                Lab("DorlaVan.FarGrassSubmit", "LabBatches"), Lab("DorlaVan.FarGrassSubmit", "LabInstances"), Lab("DorlaVan.FarGrassSubmit", "LabRenders"),
                Lab("DorlaVan.FarGrassSubmit", "LabNoted") - Lab("DorlaVan.FarGrassSubmit", "LabNotesDrawn"), Lab("DorlaVan.PortalSystem", "LabGrassGrown"),
                Lab("DorlaVan.FarGrassGate", "LabHeld"), Lab("DorlaVan.FarGrassGate", "LabCaughtUp")));
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "window fog and occlusion: the window cameras fogged by their own command buffer {0} times, by a post-processing stack {1}, not at all {2}; the occlusion's targets made {3}, reused {4} in the window renders",
                Lab("DorlaVan.FogCommandBuffer", "LabOwn"), Lab("DorlaVan.FogCommandBuffer", "LabPost"), Lab("DorlaVan.FogCommandBuffer", "LabNone"),
                Lab("DorlaVan.WindowTextures", "LabMade"), Lab("DorlaVan.WindowTextures", "LabReused")));
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "shield domes: the window cameras drew the game's domes that reach them with a pass of their own {0} times ({1} left out), the game camera's pass read the portal plane's depth {2} times",
                Lab("DorlaVan.FarShieldDome", "LabWindowPasses"), Lab("DorlaVan.FarShieldDome", "LabDomesLeftOut"), Lab("DorlaVan.FarShieldDome", "LabPlaneDepth")));
            if (FarStones.Count > 0)
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "far proxies: {0} of the {1} stones before far pair 0's far portal stand as proxies ({2} with an instance); drawn for the window cameras in {3} renders, {4} instances in all, the last frame {5} draw calls of {6} instances; {7}",
                    FarStones.Count(z => (bool)s_proxyOf.Invoke(null, new object[] { z, null })), FarStones.Count, FarStones.Count(z => InstanceOf(z) != null),
                    Lab("DorlaVan.ProxyDraw", "LabRenders"), Lab("DorlaVan.FarProxies", "LabInstanced"), Lab("DorlaVan.FarProxies", "LabDrawCalls"), Lab("DorlaVan.FarProxies", "LabDrawInstances"),
                    AccessTools.Method(Type("DorlaVan.ProxyDraw"), "DescribeProf").Invoke(null, null)));
            lines.Add((string)AccessTools.Method(Type("DorlaVan.FarProxies"), "Describe").Invoke(null, null));
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "far mist and reflections: {0} copies of the game's mists kept at the far places; {1} reflection probes of the far areas, drawn {2} times, the last: {3}; {4} sky-occlusion pictures taken of the far places",
                AccessTools.Property(Type("DorlaVan.FarMist"), "Count").GetValue(null), AccessTools.Property(system.GetType(), "LabReflectionProbes").GetValue(system),
                Lab("DorlaVan.FarReflections", "LabRedraws"), Field("DorlaVan.FarReflections", "LabLast").GetValue(null), Lab("DorlaVan.FarSkyOcclusion", "LabRenders")));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "base view: {0} far zones, {1} in the game camera's view; {2} renderers and lights of the far areas kept from its last render",
                Lab("DorlaVan.BaseView", "LabZones"), Lab("DorlaVan.BaseView", "LabZonesInView"), Lab("DorlaVan.BaseView", "LabBaseHidden")));
            SunShafts shafts = MainCamera.GetComponent<SunShafts>();
            var sun = new object[] { shafts, null, null };
            lines.Add((bool)AccessTools.Method(system.GetType(), "WindowSun").Invoke(system, sun)
                ? string.Format(CultureInfo.InvariantCulture, "window sun shafts: the game's sun at {0} shows through the largest window at {1}; its sky depth '{2}'",
                    Vec(shafts.sunTransform.position), Vec((Vector3)sun[1]), ((RenderTexture)sun[2]).name)
                : "window sun shafts: no sun through a window");
            var loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop().subSystemList.First(x => x.type == typeof(UnityEngine.PlayerLoop.TimeUpdate));
            IGpuBudget gpu = AccessTools.Property(system.GetType(), "Manager").GetValue(system) is WindowManager manager ? manager.Gpu : null;
            lines.Add(string.Format(CultureInfo.InvariantCulture, "gpu budget: the player loop's time update runs {0}; the wait for the last presentation {1:0.000} ms",
                string.Join(", ", loop.subSystemList.Select(x => x.type.Name)), gpu != null ? ((GpuBudget)gpu).WaitMsEma : 0f));
            if ((bool)Field("DorlaVan.WindowFlags", "Virtual").GetValue(null))
                lines.Add((string)AccessTools.Method(system.GetType(), "DescribeVirtual").Invoke(null, null));
        }

        private static string Lit(EnvShot s)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} (fog {1} density {2:0.000}, sun {3:0.00}, rain {4}, sky occlusion '{5}', mist {6})", s.Applied ?? s.Game + ", the game's",
                Col(s.Fog), s.FogDensity, s.SunIntensity, s.RainShown ? "shown at " + Vec(s.RainAt) : "hidden", s.SkyAlpha != null ? s.SkyAlpha.name : "none",
                s.MistCopyShown ? "the far place's copy" : s.OwnMistShown ? "the game's own" : "none");
        }

        private static string Col(Color c) { return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", c.r, c.g, c.b); }
    }
}
