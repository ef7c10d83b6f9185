// The portals of the example's world: wooden portals (TeleportWorld), each two in a row linked by their tag as an
// earlier session left them (their ZDOs connected), an odd last one alone, all facing the spot the player passes 60%
// along his walk. The player looks into the first; each frame it renders, the window camera's pose is printed beside
// the pose that PortalMath gives for the game camera, with the texture it renders into and whether the near window
// shows it. The partner stands in the player's own active area (Far.DupEdge is switched off: no edge area).
//   --portal x,z                a portal (repeatable; default: 2 m beyond the spot, its partner 30 m to the west of
//                               the spot, one alone 8 m to the east)
//   --config Section.Key=value  a DorlaVan setting (repeatable), e.g. Debug.Log=true or Window.Quality=Performance
//   --dump-at FRAME             presses Debug.DumpKey (F8 unless set) during that frame
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DorlaVan.Engine;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        public const string PortalPrefab = "portal_wood";

        /// <summary>What a window camera rendered: its frame, pose, target, and the pose PortalMath gives for the game camera.</summary>
        public struct WindowShot
        {
            public int Frame;
            public Vector3 Position, Expected;
            public Quaternion Rotation, ExpectedRotation;
            public RenderTexture Target;
            public bool Shown;
        }

        /// <summary>The portals placed, in the order of --portal.</summary>
        public static List<ZDO> Portals { get; } = new List<ZDO>();

        /// <summary>The window renders of the first portal, one a frame at most.</summary>
        public static List<WindowShot> WindowShots { get; } = new List<WindowShot>();

        private static readonly FieldInfo s_links = Field("DorlaVan.PortalLink", "All");
        private static readonly FieldInfo s_linkWindow = Field("DorlaVan.PortalLink", "Window");
        private static readonly FieldInfo s_linkFrame = Field("DorlaVan.PortalLink", "Frame");
        private static readonly FieldInfo s_linkPartner = Field("DorlaVan.PortalLink", "Partner");
        private static readonly FieldInfo s_windowTexture = AccessTools.Field(typeof(PortalWindow), "Texture");

        /// <summary>The frame during which the host presses Debug.DumpKey (--dump-at), -1: none.</summary>
        public static int DumpAtFrame { get; set; } = -1;

        static partial void BuildPortals(Options options)
        {
            // the partner stands in the player's own active area: the real one stands, with no edge area of the far side
            ShowFeatures(false, "Far.DupEdge");
            foreach (string setting in options.All("--config"))
            {
                int dot = setting.IndexOf('.'), eq = setting.IndexOf('=');
                Setting(setting.Substring(0, dot), setting.Substring(dot + 1, eq - dot - 1)).SetSerializedValue(setting.Substring(eq + 1));
            }
            if (options.Has("--dump-at"))
            {
                DumpAtFrame = options.Int("--dump-at", 0);
                ConfigEntryBase key = Setting("Debug", "DumpKey");
                if (((KeyboardShortcut)key.BoxedValue).MainKey == KeyCode.None) key.BoxedValue = new KeyboardShortcut(KeyCode.F8);
            }

            // the wooden portal: its model, and its trigger in the opening (under an inactive root: only its instances wake)
            var prefabs = new GameObject("_PortalPrefabs");
            prefabs.SetActive(false);
            var prefab = new GameObject(PortalPrefab);
            prefab.transform.SetParent(prefabs.transform, false);
            prefab.AddComponent<ZNetView>();
            var model = new GameObject("model");
            model.transform.SetParent(prefab.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = PortalPrefab };
            var trigger = new GameObject("trigger");
            trigger.transform.SetParent(prefab.transform, false);
            trigger.transform.localPosition = new Vector3(0f, 1.3f, 0f);
            trigger.AddComponent<BoxCollider>().isTrigger = true;
            trigger.AddComponent<TeleportWorldTrigger>();
            prefab.AddComponent<TeleportWorld>().m_model = model.AddComponent<MeshRenderer>();
            RegisterPrefab(prefab);

            // the spot the player passes 60% along his walk (where he stands if he does not walk)
            Vector3 start = Player.m_localPlayer.transform.position, walk = options.Vector("--walk", new Vector3(48f, 0f, 0f));
            Vector3 spot = new Vector3(Mathf.Lerp(start.x, walk.x, 0.6f), 0f, Mathf.Lerp(start.z, walk.z, 0.6f));
            var places = options.All("--portal").Select(Options.ParseVector).ToList();
            if (!NewWorld) // the saved world's, by their tags
                Portals.AddRange(ZDOMan.instance.GetPortals().Values.SelectMany(l => l).Where(z => !z.GetString(ZDOVars.s_tag).StartsWith("far ")).OrderBy(z => z.m_uid.ID));
            if (places.Count == 0)
                places.AddRange(new[] { spot + new Vector3(0f, 0f, 2f), spot + new Vector3(-30f, 0f, 0f), spot + new Vector3(8f, 0f, 0f) });
            for (int i = 0; i < places.Count && NewWorld; i++)
            {
                Vector3 at = OnGround(places[i]);
                Vector3 toSpot = spot - at;
                toSpot.y = 0f;
                ZDO zdo = Spawn(PortalPrefab, at);
                zdo.SetRotation(toSpot.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toSpot) : Quaternion.identity);
                zdo.Set(ZDOVars.s_tag, i + 1 < places.Count || i % 2 == 1 ? "dorla " + i / 2 : "alone");
                if (i % 2 == 1)
                {
                    zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, Portals[i - 1].m_uid);
                    Portals[i - 1].SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
                }
                Portals.Add(zdo);
            }
            Camera.onPostRender += WindowRendered;
            // the fog shader of the game's post-processing stack, which the game ships
            new Shader("Hidden/Post FX/Fog");
        }

        static partial void FramePortals(int frame)
        {
            Input.Pressed = frame == DumpAtFrame ? ((KeyboardShortcut)Setting("Debug", "DumpKey").BoxedValue).MainKey : KeyCode.None;
        }

        static partial void ReportPortals(List<string> lines)
        {
            foreach (WindowShot s in WindowShots)
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "portal window f{0}: camera at {1} facing {2}; PortalMath for the game camera: {3} facing {4}; renders into {5}; the near window shows it: {6}",
                    s.Frame, Vec(s.Position), Vec(s.Rotation * Vector3.forward), Vec(s.Expected), Vec(s.ExpectedRotation * Vector3.forward),
                    s.Target != null ? s.Target.name : "nothing", s.Shown ? "yes" : "no"));
            object system = PortalSystemInstance();
            var manager = system != null ? AccessTools.Property(system.GetType(), "Manager").GetValue(system) as WindowManager : null;
            if (manager != null)
            {
                System.Type mechanisms = Type("DorlaVan.WindowMechanisms");
                MethodInfo effective = AccessTools.Method(mechanisms, "Effective");
                WindowFrameStats st = manager.Stats;
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "window pipeline: in force: {0}; frame {1}: {2} windows, {3} in view, {4} shown, {5} renders ({6}), {7} on the plain camera, {8} slot cameras used, plan {9:0.00} ms, budget CPU {10:0.0} ms GPU {11:0.0} ms, resolution x{12:0.00}",
                    string.Join(" ", System.Enum.GetValues(effective.GetParameters()[1].ParameterType).Cast<object>()
                        .Where(m => (bool)effective.Invoke(null, new[] { manager, m }))),
                    st.Frame, st.Windows, st.InFrustum, st.Shown, st.Renders,
                    string.Join(", ", System.Enum.GetNames(typeof(WindowTier)).Select((t, i) => t + " " + st.RendersByTier[i])),
                    st.LegacyCameraRenders, st.SlotsUsed, st.PlanMs, st.CpuBudgetMs, st.GpuBudgetMs, st.ResolutionFactor));
            }
            for (int i = 0; i < Portals.Count; i++)
            {
                Component link = LinkOf(Portals[i]);
                object window = link != null ? s_linkWindow.GetValue(link) : null;
                object partner = link != null ? s_linkPartner.GetValue(link) : null;
                lines.Add(string.Format(CultureInfo.InvariantCulture, "portal {0} '{1}' at {2}: {3}, {4}", i, Portals[i].GetString(ZDOVars.s_tag),
                    Vec(Portals[i].GetPosition()), link == null ? "not loaded" : partner == null ? "no partner" : "linked to " + ((Component)partner).name,
                    window == null ? "no window" : ((PortalWindow)window).Enabled ? "window open" : "window closed"));
            }
        }

        /// <summary>The portal link on the instance of the ZDO, or null.</summary>
        public static Component LinkOf(ZDO portal)
        {
            GameObject go = InstanceOf(portal);
            return go != null ? go.GetComponent(s_links.DeclaringType) : null;
        }

        /// <summary>The window of the instance of the ZDO, or null.</summary>
        public static PortalWindow WindowOf(ZDO portal)
        {
            Component link = LinkOf(portal);
            return link != null ? (PortalWindow)s_linkWindow.GetValue(link) : null;
        }

        /// <summary>The portal's frame (its opening), or null while it is not loaded.</summary>
        public static PortalFrame FrameOf(ZDO portal)
        {
            Component link = LinkOf(portal);
            return link != null ? (PortalFrame)s_linkFrame.GetValue(link) : null;
        }

        /// <summary>A DorlaVan setting.</summary>
        public static ConfigEntryBase Setting(string section, string key)
        {
            return BaseUnityPlugin().Config[new ConfigDefinition(section, key)];
        }

        private static BepInEx.BaseUnityPlugin BaseUnityPlugin()
        {
            return GameHost.Plugins.First(p => p.Info.Metadata.GUID == "valheim.dorlavan");
        }

        // a window camera rendered: noted for the first portal's window, with the pose PortalMath gives for the game
        // camera; the game camera rendered: what the near window shows is noted
        private static void WindowRendered(Camera cam)
        {
            PortalWindow near = Portals.Count > 1 ? WindowOf(Portals[0]) : null;
            Camera main = Utils.GetMainCamera();
            if (cam == main) NoteShown(near);
            if (near == null || main == null || cam == main || cam.targetTexture == null
                || WindowShots.Count > 0 && WindowShots[WindowShots.Count - 1].Frame == Time.frameCount) return;
            PortalFrame from = FrameOf(Portals[0]), to = FrameOf(Portals[1]);
            object system = PortalSystemInstance();
            if (to == null || system == null || !(bool)s_isWindowCamera.Invoke(system, new object[] { cam }) || s_renderingWindow.GetValue(system) != near) return;
            Matrix4x4 pair = PortalMath.Pair(from, to);
            WindowShots.Add(new WindowShot
            {
                Frame = Time.frameCount,
                Position = cam.transform.position,
                Rotation = cam.transform.rotation,
                Expected = pair.MultiplyPoint3x4(main.transform.position),
                ExpectedRotation = PortalMath.Rotation(pair) * main.transform.rotation,
                Target = cam.targetTexture,
            });
        }

        // as the game camera draws the frame: whether the near window shows what its camera rendered (its texture, active)
        private static void NoteShown(PortalWindow near)
        {
            int last = WindowShots.Count - 1;
            if (near == null || last < 0 || WindowShots[last].Frame != Time.frameCount) return;
            WindowShot shot = WindowShots[last];
            shot.Shown = near.Enabled && near.Material.GetFloat(Shader.PropertyToID(PortalWindow.ActiveProp)) == 1f
                && (RenderTexture)s_windowTexture.GetValue(near) == shot.Target;
            WindowShots[last] = shot;
        }

        private static readonly FieldInfo s_systemInstance = Field("DorlaVan.PortalSystem", "Instance");

        private static object PortalSystemInstance() { return s_systemInstance.GetValue(null); }

        private static System.Type Type(string name) { return typeof(PortalWindow).Assembly.GetType(name); }

        private static FieldInfo Field(string type, string name) { return AccessTools.Field(Type(type), name); }

        private static string Vec(Vector3 v) { return v.ToString("F2"); }
    }
}
