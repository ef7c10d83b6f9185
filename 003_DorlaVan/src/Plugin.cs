/*
 * Startup binds every user setting into static config entries, installs the server-side portal
 * hooks, and then decides whether client-side window rendering is set up. On a machine with no
 * graphics device (a dedicated server) it stops after the server hooks, so no shader or client
 * patches load there. On a client it registers the engine feature switches and ties the Quality
 * setting to them. It then loads the window shader from an asset bundle beside the plugin DLL, and
 * only if that material exists applies the assembly's Harmony patches and the far-side life hooks.
 * Retired settings left in the cfg file are pruned before the graphics check, and the static
 * fields are assigned only in Awake, so they are null until it has run.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using DorlaVan.Api;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    // Real portals for Valheim: each portal has two ends, and the window shows
    // the view out of (or into) the far end's opening, live.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(EngineGuid, "0.1.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid serves as both the plugin id and the id of the single Harmony instance created in
        /// Awake.
        /// </summary>
        public const string Guid = "valheim.dorlavan";
        /// <summary>
        /// Named in the dependency attribute, so BepInEx loads the engine plugin first and will not
        /// load this one if it is absent or older than the minimum given there.
        /// </summary>
        public const string EngineGuid = "valheim.dorlavan.engine";
        public const string Name = "DorlaVan";
        public const string Version = "1.0.6";

        /// <summary>
        /// Resolved against the folder holding the plugin DLL, not the game folder (see
        /// LoadMaterial).
        /// </summary>
        internal const string BundleFile = "dorlavan.bundle";
        /// <summary>
        /// Asset name looked up inside the bundle; if it is not found, LoadMaterial returns null
        /// and Awake leaves every client patch off.
        /// </summary>
        internal const string ShaderAsset = "PortalWindow";

        /// <summary>
        /// Assigned first in Awake so that every later step, including Debug, can log.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Stays null on a dedicated server and whenever the bundle or shader fails to load.
        /// </summary>
        internal static Material WindowMaterial;
        /// <summary>
        /// Holds the loaded bundle and is set even when the shader lookup inside it then fails.
        /// </summary>
        internal static AssetBundle Bundle;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> RespectItemRestrictions;
        /// <summary>
        /// Gameplay switches for what passes through or across a portal opening; read elsewhere
        /// through .Value.
        /// </summary>
        internal static ConfigEntry<bool> Items, Projectiles, CameraThrough, Sound, Reach;
        internal static ConfigEntry<bool> CreatureSight, CreatureHearing, WildCrossing,
            FriendlyCrossing, MeleeThrough, LiveFarSide;
        internal static ConfigEntry<float> Resolution, MaxDistance, FarClip, ShadowDistance, LodBias;
        internal static ConfigEntry<int> Recursion;
        internal static ConfigEntry<PortalEffectsMode> PortalEffects;
        internal static ConfigEntry<bool> ShowPlayer;
        internal static ConfigEntry<CameraClearFlags> Sky;
        internal static ConfigEntry<RenderingPath> RenderPath;
        internal static ConfigEntry<PortalClip> Clip;
        internal static ConfigEntry<bool> Fog, VirtualDepth, SunShafts, FullFrame, AmbientOcclusion;
        internal static ConfigEntry<float> Margin;
        internal static ConfigEntry<bool> MotionVectors;
        internal static ConfigEntry<bool> RefreshSmallLess;
        internal static ConfigEntry<int> MaxWindowRenders;
        internal static ConfigEntry<WindowQuality> Quality;
        /// <summary>
        /// Bookkeeping rather than a user setting: it records which Quality level last had its
        /// engine switches applied.
        /// </summary>
        internal static ConfigEntry<string> QualityApplied;
        internal static ConfigEntry<float> CpuBudgetMs, GpuBudgetMs,
            TierAShare, TierBShare, TierCShare;
        /// <summary>
        /// Bookkeeping flag rather than a user setting, bound in the Debug section with the other
        /// stored values.
        /// </summary>
        internal static ConfigEntry<bool> GrassEngineOwned;
        internal static ConfigEntry<float> PreloadDistance;
        internal static ConfigEntry<int> FarAreaZones;
        internal static ConfigEntry<float> UnloadMargin, UnloadDelay;
        internal static ConfigEntry<int> MaxFarAreas;
        internal static ConfigEntry<float> LoadBudgetMs, ActivationBudgetMs;
        internal static ConfigEntry<bool> FarWeather;
        /// <summary>
        /// Geometry of the wooden portal's opening, in metres relative to its model origin.
        /// </summary>
        internal static ConfigEntry<float> WoodCenterHeight, WoodDiameter;
        internal static ConfigEntry<bool> Verbose;
        /// <summary>
        /// Defaults to KeyCode.None, so no dump key is active until the user sets one.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> DumpKey;

        private void Awake()
        {
            Log = Logger;
            // Each Bind returns the value already in the cfg file, or writes the default when
            // there is none; section and key together form the identity, so renaming either leaves
            // the old value behind as an orphan, which DropRetiredConfig can prune.
            Enabled = Config.Bind("General", "Enabled", true, "Turn real portals on or off.");
            RespectItemRestrictions = Config.Bind("General", "RespectItemRestrictions", true,
                "Players carrying ore and other non-teleportable items cannot pass, and such dropped items do not either (like vanilla portals).");
            Items = Config.Bind("General", "Items", true, "Dropped items fly through real portals.");
            Projectiles = Config.Bind("General", "Projectiles", true,
                "Arrows, thrown knives and other projectiles fly through real portals.");
            Sound = Config.Bind("General", "Sound", true,
                "Sounds on the far side of a dorlavan are heard through it; while the camera looks back through a portal you hear from where you stand.");
            Reach = Config.Bind("General", "ReachThroughPortals", true,
                "What you aim at past a dorlavan's opening you can use (open a chest, pick up an item, pull a lever) and build on, within the usual reach counted through the portal.");
            CameraThrough = Config.Bind("General", "CameraThroughPortal", true,
                "When the third-person camera behind you would end up past a portal, place it on the other side so it keeps looking at you.");

            // Only stored here; the engine switches it drives are set later by
            // WindowFeatures.BindQuality, and only on a client.
            Quality = Config.Bind("Window", "Quality", WindowQuality.Continuation,
                "Continuation: the view through every window is live, a continuation of the game (as in 1.0.3: large and near windows every frame, the others every frame while there is time to spare, at least every second or third), with no afterimages when the camera turns. Performance: small and distant windows keep their last view for several frames, which is much cheaper with many portals in sight, but their picture lags and trails as the camera turns. Continuation also shows every window exactly as the game would there at a cost in time: distant and nested windows render, every window on screen every frame, a window opens once the side it shows is fully loaded, far ends as wide as the game's own, and the windows' antialiasing fixes. Changing it sets the engine switches Win.Tiers, Win.PointDepth, Win.ExplicitJitter, Win.LiveFill, Win.EnvOncePerArea, Win.CaptureOnce, Far.InViewStep, Far.ParticleWindowGate, Far.MistTickShown, Far.SideReady, Far.FullAreaZones, Win.DistantLive, Win.NestedLive, Win.AllLive, Win.TaaViewDepth, Win.BlurInputs, Win.ShadowRes, Win.StaleTaa, WearNTearActiveSectors and FarNavmeshCap (section Engine); one changed there afterwards stays as set until this is changed again.");
            // Bound into Features.Config when that is non-null, otherwise into this plugin's own
            // config file.
            QualityApplied = (Features.Config ?? Config).Bind("Debug", "WindowQualityApplied", "",
                "Kept by DorlaVan, not a setting: the Window.Quality whose engine switches were last set, so they are set again only when Quality changes (an engine switch changed alone stays as it is).");
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a cfg value of 2
            // reads as 1 and 0.1 reads as 0.2.
            Resolution = Config.Bind("Window", "Resolution", 1f, new ConfigDescription(
                "Window render resolution relative to the screen (1 = as sharp as the game).", new AcceptableValueRange<float>(0.2f, 1f)));
            MaxDistance = Config.Bind("Window", "MaxDistance", 60f,
                "Windows farther than this (m) are not rendered and show the swirl (with the engine switch Win.VanillaLook: the portal's own empty ring). Only without the engine switch Win.DistantLive (Quality Continuation turns it on): with it windows render as far as their far end stays loaded (PreloadDistance + UnloadExtraDistance).");
            FarClip = Config.Bind("Window", "DrawDistance", 0f,
                "Draw distance (m) of the view through a window; 0 = the same as the game. Below the game's value the sky dome (clouds, haze) and far islands get cut off.");
            ShadowDistance = Config.Bind("Window", "ShadowDistance", -1f,
                "Shadow distance (m) in the view through a window; negative = the game's, 0 = no shadows.");
            LodBias = Config.Bind("Window", "LodBiasMultiplier", 1f,
                "LOD bias multiplier for the view through a window: 1 = as the game, lower is cheaper but coarser.");
            // Range 0 to 1: at most one extra nested level can be requested through this setting.
            Recursion = Config.Bind("Window", "Recursion", 0, new ConfigDescription(
                "0: a window seen through a window shows the swirl. 1: one more level (one more render). Only without the engine switch Win.NestedLive (Quality Continuation turns it on): with it a window seen through a window renders whenever its own far side is loaded.", new AcceptableValueRange<int>(0, 1)));
            ShowPlayer = Config.Bind("Window", "ShowPlayerThroughPortal", true,
                "While you step through, show the part of your body that is already on the other side.");
            PortalEffects = Config.Bind("Window", "PortalEffects", PortalEffectsMode.Window,
                "The swirl, sparks and light inside the frame of a live portal. Window: only while the portal does not let someone through (ore, a creature), so the view stays clear. Vanilla: as in the game, whenever a player who may pass stands close (it covers part of the view).");
            Sky = Config.Bind("Window", "Sky", CameraClearFlags.Skybox,
                "How the window camera clears: Skybox or SolidColor.");
            RenderPath = Config.Bind("Window", "RenderingPath", RenderingPath.UsePlayerSettings,
                "Rendering path of the window camera; UsePlayerSettings = the same as the game (deferred).");
            Clip = Config.Bind("Window", "Clip", PortalClip.NearPlane,
                "NearPlane: rendered exactly like the game (deferred, shadows, fog); objects standing right behind the exit portal are hidden. Oblique: exact cut at the portal plane, but deferred lighting, shadows and fog break with it.");
            VirtualDepth = Config.Bind("Window", "VirtualDepth2", false,
                "Experimental: give the game camera the depth of what is seen through a window (its fog, ambient occlusion, sun shafts, TAA). Measured in the lab it brightens the window and adds flicker, so it is off.");
            Fog = Config.Bind("Window", "Fog", true,
                "The window camera applies the game's distance fog itself, tinted by its own view direction against the sun (the game camera's fog then leaves the window alone).");
            FullFrame = Config.Bind("Window", "FullFrame", false,
                "Render the view through a window over the whole screen, not only the window's rect: slower, but screen-space effects match the game exactly.");
            SunShafts = Config.Bind("Window", "SunShafts", true,
                "Sun shafts from the sun seen through a window (the game's own effect, copied to the window camera).");
            AmbientOcclusion = Config.Bind("Window", "AmbientOcclusion", true,
                "The game's SSAO (when on in its graphics settings) also on the view through a window (a copy on the window camera).");
            MotionVectors = Config.Bind("Window", "MotionVectors", true,
                "Give the game's TAA and motion blur the motion of what is seen through a window (without it the view smears like a surface right in front of the camera).");
            Margin = Config.Bind("Window", "Margin", 0.05f, new ConfigDescription(
                "Extra border rendered around a window (fraction of the screen height): ambient occlusion near the window's edge needs it. 0 = only the window's rect.", new AcceptableValueRange<float>(0f, 0.3f)));
            RefreshSmallLess = Config.Bind("Window", "RefreshSmallWindowsLess", true,
                "Windows covering under 5% of the screen and more than 8 m away get a new view every second or third frame; in between their last view is laid onto the opening as it was seen (turning the camera keeps it exact). Large and near windows render every frame. With Win.LiveFill (Quality Continuation) the small ones render every frame too while the frame has time to spare; with Win.AllLive (Quality Continuation) every window on screen renders every frame and this is not used.");
            // The range is 0 to 16, and 0 is described as meaning no limit, not as a limit of zero
            // renders.
            MaxWindowRenders = Config.Bind("Window", "MaxRendersPerFrame", 4, new ConfigDescription(
                "At most this many small window views rendered in one frame (large and near ones always render); 0 = no limit. Not used for windows on screen with Win.AllLive (Quality Continuation).", new AcceptableValueRange<int>(0, 16)));
            CpuBudgetMs = Config.Bind("Window", "CpuBudgetMs", 0f, new ConfigDescription(
                "Main-thread time (ms per frame) for the window views that need not render every frame (Win.Budget). 0 = automatic: what the frame has left of its target frame time, between 1.5 and 4.5 ms. With Win.LiveFill (Quality Continuation): the time for the extra renders of small windows, beyond those due anyway (0 = what the frame has left, at most 4.5 ms).", new AcceptableValueRange<float>(0f, 20f)));
            GpuBudgetMs = Config.Bind("Window", "GpuBudgetMs", 0f, new ConfigDescription(
                "Estimated GPU time (ms per frame) for those window views (Win.Budget). 0 = automatic: unlimited until the graphics card sets the pace, then narrowed (and the views' resolution lowered down to 60%).", new AcceptableValueRange<float>(0f, 30f)));
            TierAShare = Config.Bind("Window", "TierA_Share", 0.05f, new ConfigDescription(
                "A window covering at least this share of the screen (or nearer than 8 m, or being walked through) renders every frame with every effect (at most two such windows: the nearest).", new AcceptableValueRange<float>(0.005f, 1f)));
            TierBShare = Config.Bind("Window", "TierB_Share", 0.01f, new ConfigDescription(
                "Between this share and TierA_Share a window keeps its view and renders it again once it would be off by a pixel (at 3/4 resolution, simpler shadows); below it, or 30 m and farther away, by two pixels at half resolution.", new AcceptableValueRange<float>(0.0005f, 0.5f)));
            TierCShare = Config.Bind("Window", "TierC_Share", 0.0015f, new ConfigDescription(
                "Reserved for the panorama of distant windows (a later stage): no effect yet. Small windows show their view down to the size where they show the swirl today.", new AcceptableValueRange<float>(0f, 0.1f)));
            GrassEngineOwned = Config.Bind("Debug", "GrassMainCameraOnlySetByDorlaVan", false,
                "Kept by DorlaVan, not a setting: true while the engine's GrassMainCameraOnly is on because DorlaVan switched it on (Grass.Targeted), so it is switched off again whenever Grass.Targeted is not in force, also after a crash.");
            // The range's lower bound is 5, so a cfg value of 2 is clamped up to 5 m.
            PreloadDistance = Config.Bind("Distance", "PreloadDistance", 5f, new ConfigDescription(
                "Within this distance (m) of a dorlavan its far end is loaded in the background, so the window is ready before you get close (windows draw from MaxDistance, or with Win.DistantLive as soon as their far end is ready). Every portal within it gets its far end. Until it is ready the portal stays closed. 5 m (the default since 1.0.4): a portal opens as you come up to it, a few seconds later; 120 (1.0.3's default) shows windows from afar but loads every far end around you.", new AcceptableValueRange<float>(5f, 400f)));
            // Added to PreloadDistance for the unload edge: with the defaults a far end loads
            // within 5 m and unloads beyond 5 + 1 = 6 m.
            UnloadMargin = Config.Bind("Distance", "UnloadExtraDistance", 1f, new ConfigDescription(
                "A far end stays loaded until you are this much (m) farther than PreloadDistance from its portal, so it does not load and unload over and over as you walk along the edge.", new AcceptableValueRange<float>(0f, 200f)));
            UnloadDelay = Config.Bind("Distance", "UnloadDelay", 0f, new ConfigDescription(
                "Seconds a far end stays loaded after you have left its range (coming straight back finds it ready).", new AcceptableValueRange<float>(0f, 60f)));
            // Default 1: only the nearest portal's far end is loaded at a time unless raised; 0
            // means no limit.
            MaxFarAreas = Config.Bind("Distance", "MaxFarAreas", 1, new ConfigDescription(
                "At most this many far ends loaded at once, those of the nearest portals (0 = no limit). For a room full of portals: the others open as you come up to them.", new AcceptableValueRange<int>(0, 64)));
            FarAreaZones = Config.Bind("Distance", "FarAreaZones", 3, new ConfigDescription(
                "How many zones around a far portal get everything loaded (0 = as your simulation distance; 3 looked the same in the lab). Big distant objects (trees, buildings) come in as far as the game's own ring either way; fewer zones cost less memory and time. Not used with the engine switch Far.FullAreaZones (Quality Continuation turns it on): far ends load as far as your simulation distance.", new AcceptableValueRange<int>(0, 12)));
            LoadBudgetMs = Config.Bind("Distance", "LoadBudgetMs", 2f, new ConfigDescription(
                "Main-thread time (ms per frame) spent loading far ends: lower is smoother, higher loads faster.", new AcceptableValueRange<float>(0.5f, 10f)));
            ActivationBudgetMs = Config.Bind("Distance", "ActivationBudgetMs", 3f, new ConfigDescription(
                "Main-thread time (ms per frame) for loading the far end of a portal you stand by or are about to look into, while it opens: lower keeps the frame rate up while a portal opens, higher opens it sooner (1.0.3 used 8).", new AcceptableValueRange<float>(0.5f, 10f)));
            FarWeather = Config.Bind("Distance", "FarWeather", true,
                "A window shows the far side's own weather and light (its biome's fog, sun colour, clouds), as the game would there.");
            CreatureSight = Config.Bind("Creatures", "SeeThroughPortals", true,
                "Creatures see characters on the far side through the opening of a dorlavan, and go after them.");
            CreatureHearing = Config.Bind("Creatures", "HearThroughPortals", true,
                "Creatures hear characters on the far side through the opening of a dorlavan, and go after them.");
            WildCrossing = Config.Bind("Creatures", "WildWalkThroughPortals", true,
                "Wild and hostile creatures walk through real portals: after you, away from you.");
            FriendlyCrossing = Config.Bind("Creatures", "FriendlyWalkThroughPortals", true,
                "Friendly creatures (tamed animals, summoned ones) walk through real portals, following you. With Path of Valheiman its own nodes decide instead.");
            MeleeThrough = Config.Bind("Creatures", "MeleeThroughPortals", true,
                "Melee attacks reach through the opening of a dorlavan, yours and creatures'.");
            LiveFarSide = Config.Bind("Creatures", "LiveFarSide", true,
                "Creatures and everything else around a loaded far end run as they do around you; off: it stands still until you arrive.");
            // Registers FriendlyCrossing under the key "friendly.cross"; this runs before the
            // server check, so it happens on dedicated servers as well.
            Mechanics.Bind("friendly.cross", FriendlyCrossing);

            WoodCenterHeight = Config.Bind("Geometry", "WoodCenterHeight", 1.31f,
                "Height of the wooden portal's opening centre above its model origin (m).");
            WoodDiameter = Config.Bind("Geometry", "WoodDiameter", 2.85f,
                "Diameter of the wooden portal's round opening (m).");
            Verbose = Config.Bind("Debug", "Log", false, "Log portal geometry, camera setup and every pass through a portal.");
            DumpKey = Config.Bind("Debug", "DumpKey", new KeyboardShortcut(KeyCode.None),
                "Press while looking into a dorlavan: saves what the window camera renders (whole view and one picture per layer) plus camera details to BepInEx\\DorlaVanDebug. Only this mod's own camera is saved, not the screen.");

            // One Harmony instance, identified by the plugin Guid, is shared by the server hooks,
            // the assembly patches and FarLife.
            var harmony = new Harmony(Guid);
            // Installed before the graphics check, so both dedicated servers and clients get the
            // server-side hooks.
            PortalServer.Install(harmony);
            // Runs after every Bind above: a key that has been bound no longer counts as orphaned,
            // so only keys that nothing reads remain as candidates.
            DropRetiredConfig();
            // Unity reports GraphicsDeviceType.Null when it runs without a graphics device, which
            // is how a dedicated server is recognised here.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Log.LogInfo("DorlaVan on a dedicated server: far ends are generated and sent to the players near portals.");
                return;
            }
            // Register comes before BindQuality so that the switches Quality sets already exist
            // when it is applied.
            WindowFeatures.Register();
            WindowFeatures.BindQuality(Quality, QualityApplied);
            WindowMaterial = LoadMaterial();
            if (WindowMaterial == null) return; // mod disabled, logged above
            // PatchAll applies every Harmony patch class in this assembly; because it comes after
            // the material check, a missing shader leaves only the server hooks active.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Far-side life hooks go in last, and on clients only.
            FarLife.Install(harmony);
        }

        // Settings removed in later versions stay in the cfg as unread orphans:
        // they are dropped from it on startup.
        private static readonly string[] s_retiredSections = { "Render" };
        /// <summary>
        /// Single section and key pairs to drop; a section listed in s_retiredSections drops every
        /// key in it.
        /// </summary>
        private static readonly (string Section, string Key)[] s_retiredKeys =
        {
            ("Distance", "MaxRemoteAreas")
        };

        /// <summary>
        /// Reaches BepInEx's OrphanedEntries through reflection; if that property or its expected
        /// dictionary type is not there, the method returns without changing anything.
        /// </summary>
        private void DropRetiredConfig()
        {
            try
            {
                // The ?. yields null when the property is not found, and the as cast yields null
                // for any other type; both end at the next line.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?
                    .GetValue(Config) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
                if (orphans == null) return;
                var retired = new System.Collections.Generic.List<ConfigDefinition>();
                // Matches are collected into a separate list first, because removing keys from the
                // dictionary while enumerating it would throw.
                foreach (var definition in orphans.Keys)
                {
                    // Example: an orphan Render.Anything matches by section, and
                    // Distance.MaxRemoteAreas matches the exact pair; a bound key such as
                    // Distance.PreloadDistance is never an orphan, so it is never checked.
                    bool isRetired =
                        System.Array.IndexOf(s_retiredSections, definition.Section) >= 0
                        || System.Array.Exists(s_retiredKeys,
                            k => k.Section == definition.Section && k.Key == definition.Key);
                    if (isRetired) retired.Add(definition);
                }
                // The file is saved only when something was removed, so an unchanged cfg is not
                // rewritten on every start.
                if (retired.Count == 0) return;
                foreach (var definition in retired) orphans.Remove(definition);
                // Saving writes the bound entries plus the orphans still in the dictionary, so the
                // removed keys vanish from the file.
                Config.Save();
                // For example, two removed keys log as "removed 2 key(s) ... (Render.X,
                // Distance.MaxRemoteAreas)".
                Log.LogInfo($"Config: removed {retired.Count} key(s) of older versions that are no longer read " +
                    $"({string.Join(", ", retired.ConvertAll(d => d.Section + "." + d.Key))})");
            }
            catch (System.Exception ex)
            {
                // Any failure while pruning becomes a warning only; Awake carries on with the
                // server hooks and the rest of startup.
                Log.LogWarning($"Config: could not remove the keys of older versions: {ex.Message}");
            }
        }

        private Material LoadMaterial()
        {
            // Info.Location is the plugin DLL's full path, so the bundle must sit in the same
            // folder.
            string dll = System.IO.Path.GetDirectoryName(Info.Location);
            string path = System.IO.Path.Combine(dll, BundleFile);
            // A missing bundle returns null, which makes Awake skip every client patch.
            if (!System.IO.File.Exists(path))
            {
                Log.LogError($"Bundle not found: {path}");
                return null;
            }
            // LoadFromFile returns null when the file is not a loadable bundle, and that case is
            // handled together with a missing shader on the next line.
            var bundle = AssetBundle.LoadFromFile(path);
            Bundle = bundle;
            var shader = bundle != null ? bundle.LoadAsset<Shader>(ShaderAsset) : null;
            // isSupported is false when none of the shader's subshaders can run on the current
            // graphics hardware or API; that is treated exactly like a missing shader.
            if (shader == null || !shader.isSupported)
            {
                Log.LogError($"Shader '{ShaderAsset}' missing or unsupported in {path}");
                return null;
            }
            // Builds a fresh material from the shader; the name is only a label for spotting it
            // among other materials.
            return new Material(shader) { name = "DorlaVanWindow" };
        }

        /// <summary>
        /// Writes only when the Log setting is on; it relies on Verbose and Log having been set in
        /// Awake, and the caller still builds the message string even when logging is off.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (Verbose.Value) Log.LogInfo(msg);
        }
    }
}
