/*
 * Caps how far each Unity layer casts sun shadows (the sun light's layerShadowCullDistances) and
 * how far the game camera draws it (Camera.layerCullDistances). It can also reorder point-light
 * shadow priorities so that lights in view get shadow slots first. A postfix on
 * GameCamera.LateUpdate turns the configured group distances into 32-entry per-layer caps and
 * pushes them through two LayerOverlay instances. It syncs at most every 0.25 s while a feature is
 * on and every 1 s while both are off, unless the caps are dirty or a sync is forced. When the
 * DorlaVan plugin is loaded, its WindowLayerCull.Update is hooked so that its copy of the camera's
 * distances is retaken without ours; if that hook fails, camera capping stands down. The ranking
 * runs after LightLod.UpdateLights, and lights whose shadow state it flipped are put back to the
 * game's state around each StealthSystem.GetLightLevel call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine;

// Per-layer cull distances, two ways at once:
//   * Light.layerShadowCullDistances on the sun: how far each layer casts sun shadows.
//   * Camera.layerCullDistances on the game camera: how far each layer is drawn at all.
// LayerOverlay writes only when the caps change and restores exactly our own writes.
//
// Distance lists are static fields read live from the config. "*" names every layer with that
// prefix (character*).
[EngineModule]
public static class ShadowCullModule
{
    /// <summary>
    /// Group indices into SunDistances, CameraDistances, s_groupLayer and s_groupKey; each of those
    /// arrays holds GroupCount entries in this order.
    /// </summary>
    public const int Items = 0;
    public const int SmallProps = 1;
    public const int NonSolidPieces = 2;
    public const int Characters = 3;
    public const int Vehicles = 4;
    public const int Pieces = 5;
    public const int StaticSolid = 6;
    public const int DefaultLayer = 7;
    public const int Effects = 8;
    public const int GroupCount = 9;

    public static readonly Feature SunFeature = Features.Register("ShadowSunLayerCull", false,
        "Visual, off until screenshot diffs: dropped items, small props and non-solid pieces stop casting sun shadows beyond per-layer distances (section Engine.Shadows).");
    public static readonly Feature CameraFeature = Features.Register("CameraLayerCull", false,
        "Visual, off until screenshot diffs: the game camera stops drawing items, small props and non-solid pieces beyond per-layer distances (section Engine.Shadows).");
    public static readonly Feature PointRankFeature = Features.Register("PointShadowVisibleRank", false,
        "Quality, not speed: point-light shadow slots go to lit lights you can see before ones behind you, so the frame may render more shadow maps than the game at the same setting (which lights are on, and the stealth light level, stay the game's).");

    // Layers that share one distance, and their config keys.
    private static readonly string[] s_groupLayer =
    {
        "item", "Default_small", "piece_nonsolid", "character*", "vehicle", "piece", "static_solid", "Default", "effect"
    };
    /// <summary>
    /// Each key is appended to "Sun" or "Camera" to form the config key (for example "SunItems"),
    /// so this array must stay aligned with s_groupLayer and the group indices.
    /// </summary>
    private static readonly string[] s_groupKey =
    {
        "Items", "SmallProps", "NonSolidPieces", "Characters", "Vehicles", "Pieces", "StaticSolid", "Default", "Effects"
    };
    /// <summary>
    /// Metres per group, overwritten from config by BindConfig; 0 adds no cap. By default only
    /// Items (25), SmallProps (40) and NonSolidPieces (60) limit sun shadows.
    /// </summary>
    public static readonly float[] SunDistances =
    {
        25f, 40f, 60f, 0f, 0f, 0f, 0f, 0f, 0f
    };
    /// <summary>
    /// Same layout for the camera: by default Items stop drawing at 50 m, SmallProps at 80 m and
    /// NonSolidPieces at 120 m, and every other group is unlimited.
    /// </summary>
    public static readonly float[] CameraDistances =
    {
        50f, 80f, 120f, 0f, 0f, 0f, 0f, 0f, 0f
    };

    /// <summary>
    /// Only these groups get a Sun config key, so the Effects entry of SunDistances keeps its
    /// default.
    /// </summary>
    private static readonly int[] s_sunGroups = { Items, SmallProps, NonSolidPieces, Characters, Vehicles, Pieces, StaticSolid, DefaultLayer };
    /// <summary>
    /// Only these groups get a Camera config key; Pieces, StaticSolid and Default keep their
    /// default of 0 for the camera.
    /// </summary>
    private static readonly int[] s_cameraGroups = { Items, SmallProps, NonSolidPieces, Characters, Vehicles, Effects };
    /// <summary>
    /// Read live by Visible on every ranking, so changing it in config needs no dirty flag.
    /// </summary>
    public static float FrustumMargin = 1f;
    /// <summary>
    /// Harmony owner id of the transpiler that made the ranking stand down; empty while it is
    /// active.
    /// </summary>
    public static string StandDownBy = "";
    private static readonly LayerOverlay s_sun = new LayerOverlay("sun");
    private static readonly LayerOverlay s_camera = new LayerOverlay("game camera");
    /// <summary>
    /// Per-Unity-layer caps rebuilt by Caps; 0 means that layer is left at its own value.
    /// </summary>
    private static readonly float[] s_sunCaps = new float[32];
    private static readonly float[] s_cameraCaps = new float[32];
    /// <summary>
    /// Starts true so that the first sync builds the caps.
    /// </summary>
    private static bool s_dirty = true;
    /// <summary>
    /// Null until FindLayers runs; bit n of entry g means layer n belongs to group g.
    /// </summary>
    private static int[] s_groupMask;
    /// <summary>
    /// Forces the next LateUpdate to sync regardless of the timer; it is set after a DorlaVan
    /// recapture so that our caps go back on quickly.
    /// </summary>
    private static bool s_syncNow;
    private static float s_nextSync;
    /// <summary>
    /// Shared by every error path so that errors are logged at most once every 10 s, while each one
    /// is still counted in Errors.
    /// </summary>
    private static float s_errorAt;
    /// <summary>
    /// Cached objects and their wrappers; a new wrapper is made only when the object changes, which
    /// is what LayerOverlay.Sync compares through Key.
    /// </summary>
    private static GameCamera s_gameCamera;
    private static CameraArray s_cameraArray;
    private static SunArray s_sunArray;

    // Extra visibility test for a light outside the camera's frustum (position, margin); true counts it as seen.
    public static Func<Vector3, float, bool> VisibleElsewhere;

    /// <summary>
    /// Diagnostic counters and flags, shown by Report.
    /// </summary>
    public static int   SunLayers, CameraLayers;
    public static long  SunWrites, CameraWrites, SunForeign, CameraForeign, StaleOurs, GhostReverts;
    public static long  DorlaVanCaptures, DorlaVanRecaptures;
    public static long  Reranks, Reordered, Promoted, Demoted, GameSlotsInView, RankedSlotsInView;
    public static long  InView, ThroughWindow, ByHook, OffScreen, ForeignOrder, LightSetMismatches, StealthParityCalls, Errors;
    public static bool  OverlayPatched, RankPatched, StealthPatched, StoodDown, DorlaVanPresent, DorlaVanHooked, CameraStoodDown;

    /// <summary>
    /// Kept so that HookDorlaVan can patch later, when the first LateUpdate looks for the plugin.
    /// </summary>
    private static Harmony s_harmony;
    private const string DorlaVanGuid = "valheim.dorlavan";
    /// <summary>
    /// Replaced by the real Harmony id in Install; ForeignTranspiler ignores transpilers owned by
    /// this id.
    /// </summary>
    private static string s_harmonyId = "valheim.dorlavan.engine";

    // DorlaVan's WindowLayerCull, found by name and hooked so its copy of the camera's distances leaves ours out.
    private static bool s_rpLooked;
    /// <summary>
    /// True while AfterDorlaVanCull is re-invoking Update itself, so that the nested postfix
    /// returns at once.
    /// </summary>
    private static bool s_rpRerun;
    private static bool s_rpLogged;
    /// <summary>
    /// Reads WindowLayerCull's static camera field; it is compared before and after Update to see
    /// whether that call took a new copy.
    /// </summary>
    private static AccessTools.FieldRef<Camera> s_rpCam;
    private static MethodInfo s_rpUpdate;
    private static MethodInfo s_rpOff;

    /// <summary>
    /// Accessors into LightLod's private members, bound by name in Install; if any step there
    /// throws, the ranking patches are not applied.
    /// </summary>
    private static AccessTools.FieldRef<LightLod, int> s_prio;
    private static AccessTools.FieldRef<LightLod, float> s_outer;
    private static AccessTools.FieldRef<LightLod, float> s_baseRange;
    private static AccessTools.FieldRef<LightLod, float> s_baseStrength;
    private static AccessTools.FieldRef<LightLod, UnityEngine.Light> s_light;
    private static AccessTools.FieldRef<float> s_updateTimer;
    /// <summary>
    /// The game's own static list, read in place; a light's position in it is compared with its
    /// m_lightPrio.
    /// </summary>
    private static List<LightLod> s_sorted;
    private static MethodInfo s_updateLights;
    /// <summary>
    /// MoveNext of LightLod's UpdateLoop iterator; it is only inspected for foreign transpilers and
    /// may be null.
    /// </summary>
    private static MethodInfo s_updateLoop;

    /// <summary>
    /// Reused buffer for the camera's six frustum planes.
    /// </summary>
    private static readonly Plane[] s_planes = new Plane[6];
    /// <summary>
    /// Negative so that the first Foreign call checks at once.
    /// </summary>
    private static float s_checkForeignAt = -1f;

    // Ranking groups: in view first, then off view, then lights that cannot take a shadow.
    internal const byte Seen = 0;
    internal const byte OffView = 1;
    internal const byte Unusable = 2;
    /// <summary>
    /// Scratch arrays indexed by position in the sorted list; Rerank grows them when more lights
    /// are lit than they hold.
    /// </summary>
    private static byte[] s_group = new byte[64];
    private static int[] s_order = new int[64];
    private static bool[] s_seen = new bool[64];

    // Lights whose shadow state the ranking changed: the stealth light level is computed with the game's state.
    private static int s_parityCount;
    /// <summary>
    /// True between BeforeLightLevel and AfterLightLevel, so a nested GetLightLevel call neither
    /// saves nor applies the entries again.
    /// </summary>
    private static bool s_parityApplied;
    /// <summary>
    /// Parallel arrays; entry i holds one light, the shadow state and strength the game would have
    /// given it, and the values saved before a stealth call. AddParity grows all five together.
    /// </summary>
    private static UnityEngine.Light[] s_parityLight = new UnityEngine.Light[16];
    private static bool[] s_parityShadow = new bool[16];
    private static float[] s_parityStrength = new float[16];
    private static LightShadows[] s_savedShadows = new LightShadows[16];
    private static float[] s_savedStrength = new float[16];
    /// <summary>
    /// Shadow limit in force when the parity list was built; BeforeLightLevel drops the list if the
    /// game's limit has changed since.
    /// </summary>
    private static int s_parityShadowLimit = -1;

    /// <summary>
    /// Two independent try blocks: if the LightLod or StealthSystem part fails, the layer overlay
    /// stays patched and only the ranking is lost.
    /// </summary>
    private static void Install(Harmony harmony)
    {
        s_harmony = harmony;
        s_harmonyId = harmony.Id;
        BindConfig();
        // Toggling either feature marks the caps dirty so that the next LateUpdate syncs without
        // waiting for the timer.
        SunFeature.Switched += _ => s_dirty = true;
        CameraFeature.Switched += _ => s_dirty = true;
        try
        {
            // Runs after DorlaVan's own postfix on the same method.
            var late = AccessTools.DeclaredMethod(typeof(GameCamera), "LateUpdate");
            if (late == null)
                EnginePlugin.Log.LogWarning("ShadowCull: GameCamera.LateUpdate not found; layer distances are not applied.");
            else
            {
                harmony.Patch(late, postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(ShadowCullModule), nameof(AfterCameraLateUpdate))) { priority = Priority.Last, after = new [] { DorlaVanGuid } });
                // Set only when Patch returned without throwing.
                OverlayPatched = true;
            }
        }
        catch (Exception e) { EnginePlugin.Log.LogError("ShadowCull: GameCamera.LateUpdate not patched: " + e); }

        try
        {
            s_prio = AccessTools.FieldRefAccess<LightLod, int>("m_lightPrio");
            s_outer = AccessTools.FieldRefAccess<LightLod, float>("m_cameraDistanceOuter");
            s_baseRange = AccessTools.FieldRefAccess<LightLod, float>("m_baseRange");
            s_baseStrength = AccessTools.FieldRefAccess<LightLod, float>("m_baseShadowStrength");
            s_light = AccessTools.FieldRefAccess<LightLod, UnityEngine.Light>("m_light");
            // m_updateTimer is static, so its accessor takes no instance.
            s_updateTimer = AccessTools.StaticFieldRefAccess<float>(AccessTools.DeclaredField(typeof(LightLod), "m_updateTimer"));
            s_sorted = AccessTools.DeclaredField(typeof(LightLod), "m_sortedLights")?.GetValue(null) as List<LightLod>;
            s_updateLights = AccessTools.DeclaredMethod(typeof(LightLod), "UpdateLights");
            s_updateLoop = AccessTools.EnumeratorMoveNext(AccessTools.DeclaredMethod(typeof(LightLod), "UpdateLoop"));
            // s_updateLoop is not required: ForeignTranspiler returns null for a null method.
            if (s_sorted == null || s_updateLights == null) throw new MissingMemberException("LightLod.m_sortedLights or UpdateLights");
            static MethodInfo H(Type t, string name, Type[] args = null) => AccessTools.DeclaredMethod(t, name, args);

            var getLightLevel = H(typeof(StealthSystem), nameof(StealthSystem.GetLightLevel), new[] { typeof(Vector3) });
            if (getLightLevel == null) throw new MissingMethodException("StealthSystem.GetLightLevel(Vector3)");
            // Patched before UpdateLights, so StealthPatched can be true while RankPatched is
            // false, but never the reverse. Rerank checks StealthPatched so that it never reorders
            // lights without the parity restore in place. As a Harmony finalizer, AfterLightLevel
            // also runs when GetLightLevel throws.
            harmony.Patch(getLightLevel,
                prefix: new HarmonyMethod(H(typeof(ShadowCullModule), nameof(BeforeLightLevel))) { priority = Priority.Last },
                finalizer: new HarmonyMethod(H(typeof(ShadowCullModule), nameof(AfterLightLevel))));
            StealthPatched = true;
            harmony.Patch(s_updateLights,
                prefix: new HarmonyMethod(H(typeof(ShadowCullModule), nameof(BeforeUpdateLights))),
                postfix: new HarmonyMethod(H(typeof(ShadowCullModule), nameof(AfterUpdateLights))) { priority = Priority.Last });
            RankPatched = true;
        }
        catch (Exception e) { EnginePlugin.Log.LogError("ShadowCull: LightLod or StealthSystem not patched, point-light shadow ranking stays the game's: " + e); }
    }

    /// <summary>
    /// Finds the plugin's ConfigFile through the BepInEx manager object; if it cannot, it returns
    /// and the field defaults stay in force.
    /// </summary>
    private static void BindConfig()
    {
        ConfigFile config = null;
        try
        {
            config = Chainloader.ManagerObject != null ? Chainloader.ManagerObject.GetComponent<EnginePlugin>()?.Config : null;
        }
        catch { }
        if (config == null) return;
        // Each foreach iteration captures its own group variable, so each setter writes its own
        // slot and marks the caps dirty.
        foreach (var group in s_sunGroups)
        {
            // Sun keys accept 0 to 1000 metres, for example "SunItems" with a default of 25.
            Bind(config, "Engine.Shadows", "Sun" + s_groupKey[group], SunDistances[group], 0f, 1000f,
                "ShadowSunLayerCull: metres from the camera beyond which layer '" + s_groupLayer[group] + "' casts no sun shadow. 0: the game's shadow distance.",
                v => { SunDistances[group] = v; s_dirty = true; });
        }
        foreach (var group in s_cameraGroups)
        {
            // Camera keys accept up to 5000 metres.
            Bind(config, "Engine.Shadows", "Camera" + s_groupKey[group], CameraDistances[group], 0f, 5000f,
                "CameraLayerCull: metres from the game camera beyond which layer '" + s_groupLayer[group] + "' is not drawn. 0: not limited.",
                v => { CameraDistances[group] = v; s_dirty = true; });
        }
        Bind(config, "Engine.Shadows", "PointShadowFrustumMargin", FrustumMargin, 0f, 50f,
            "PointShadowVisibleRank: metres added to a point light's range when testing it against the camera's view.",
            v => FrustumMargin = v);
    }

    /// <summary>
    /// Applies the stored (or default) value at once and again on each SettingChanged;
    /// AcceptableValueRange keeps values inside min..max.
    /// </summary>
    private static void Bind(ConfigFile config, string section, string key, float def, float min, float max, string description, Action<float> set)
    {
        var entry = config.Bind(section, key, def, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        set(entry.Value);
        entry.SettingChanged += delegate { set(entry.Value); };
    }

    /// <summary>
    /// Postfix on GameCamera.LateUpdate and the only place both overlays are synced. Within one
    /// sync the order is: find DorlaVan once, rebuild the caps if dirty, then sync the camera, then
    /// the sun, then copy the counters.
    /// </summary>
    private static void AfterCameraLateUpdate(GameCamera __instance)
    {
        bool anyOn = SunFeature.On || CameraFeature.On;
        // With both features off and neither overlay holding values or watching a ghost, there is
        // nothing to restore, so it returns before any timer work.
        if (!anyOn && s_sun.Idle && s_camera.Idle) return;
        float now = Time.unscaledTime;
        // Example: a sync at t = 10.0 while on sets the next one to 10.25, so a LateUpdate at 10.1
        // returns here unless the caps are dirty or a sync was forced.
        if (!s_dirty && !s_syncNow && now < s_nextSync) return;
        s_syncNow = false;
        // Even while off it keeps syncing every second, so that overlays restore their values and
        // watch for ghosts.
        s_nextSync = now + (anyOn ? 0.25f : 1f);
        try
        {
            if (!s_rpLooked) LookForDorlaVan();
            // Camera capping needs DorlaVan to be absent or hooked. Passing cameraOn = false to
            // Sync makes the camera overlay restore what it wrote, and CameraStoodDown reports the
            // feature as held back.
            bool cameraOn = CameraFeature.On && (!DorlaVanPresent || DorlaVanHooked);
            CameraStoodDown = CameraFeature.On && !cameraOn;
            if (s_dirty)
            {
                s_dirty = false;
                Caps();
            }
            // A different GameCamera gets a new CameraArray; Sync sees the new Key, restores the
            // old camera and starts fresh.
            if (!ReferenceEquals(__instance, s_gameCamera))
            {
                s_gameCamera = __instance;
                Camera cam = __instance != null ? __instance.GetComponent<Camera>() : null;
                s_cameraArray = cam != null ? new CameraArray(cam) : null;
            }
            s_camera.Sync(s_cameraArray, cameraOn, s_cameraCaps, now);
            EnvMan env = EnvMan.instance;
            UnityEngine.Light sun = env != null ? env.m_dirLight : null;
            // The sun is EnvMan's m_dirLight; it is rewrapped only when that light object changes,
            // including to or from null.
            if (!ReferenceEquals(sun, s_sunArray?.Key))
                s_sunArray = sun != null ? new SunArray(sun) : null;
            s_sun.Sync(s_sunArray, SunFeature.On, s_sunCaps, now);
            SunWrites = s_sun.Writes;
            SunForeign = s_sun.Foreign;
            CameraWrites = s_camera.Writes;
            CameraForeign = s_camera.Foreign;
            StaleOurs = s_sun.StaleOurs + s_camera.StaleOurs;
            GhostReverts = s_sun.GhostReverts + s_camera.GhostReverts;
        }
        catch (Exception e)
        {
            // Counted every time, but logged at most once per 10 s through the shared s_errorAt.
            Errors++;
            if (now >= s_errorAt)
            {
                s_errorAt = now + 10f;
                EnginePlugin.Log.LogError("ShadowCull: " + e);
            }
        }
    }

    // The camera's distances without ours.
    public static void CameraBase(Camera cam, float[] into)
    {
        if (cam == null || into == null || into.Length < 32)
            throw new ArgumentException("a camera and 32 floats");
        s_camera.BaseOf(cam, Normalize(cam.layerCullDistances), into);
    }

    /// <summary>
    /// Layer masks are resolved only once; the caps are rebuilt on every dirty sync. The counts are
    /// (group, layer) pairs, so a layer in two capped groups counts twice.
    /// </summary>
    private static void Caps()
    {
        if (s_groupMask == null) FindLayers();
        SunLayers = Fill(s_sunCaps, SunDistances);
        CameraLayers = Fill(s_cameraCaps, CameraDistances);
    }

    /// <summary>
    /// Clears the caps, then gives each layer of every group with a positive distance that
    /// distance. Where groups overlap, the smaller wins in either order: a layer in groups of 40
    /// and 25 ends at 25.
    /// </summary>
    private static int Fill(float[] caps, float[] distances)
    {
        Array.Clear(caps, 0, caps.Length);
        int count = 0;
        for (int group = 0; group < GroupCount; group++)
        {
            float distance = distances[group];
            if (distance > 0f)
            {
                for (int layer = 0; layer < 32; layer++)
                {
                    if ((s_groupMask[group] & (1 << layer)) != 0)
                    {
                        // A cap above 0 means an earlier group already set this layer.
                        caps[layer] = caps[layer] > 0f ? Mathf.Min(caps[layer], distance) : distance;
                        count++;
                    }
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Builds s_groupMask once. A trailing "*" scans all 32 layer names for the prefix; any other
    /// name goes through NameToLayer, which gives -1 when the layer is absent. A group with no
    /// layer keeps mask 0, so Fill caps nothing for it, and the absent names are logged together.
    /// </summary>
    private static void FindLayers()
    {
        s_groupMask = new int[GroupCount];
        var missing = new List<string>();
        for (int group = 0; group < GroupCount; group++)
        {
            string name = s_groupLayer[group];
            if (name.EndsWith("*", StringComparison.Ordinal))
            {
                string prefix = name.Substring(0, name.Length - 1);
                for (int layer = 0; layer < 32; layer++)
                {
                    string layerName = LayerMask.LayerToName(layer);
                    if (!string.IsNullOrEmpty(layerName) && layerName.StartsWith(prefix, StringComparison.Ordinal))
                        s_groupMask[group] |= 1 << layer;
                }
            }
            else
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) s_groupMask[group] |= 1 << layer;
            }
            if (s_groupMask[group] == 0) missing.Add(name);
        }
        if (missing.Count > 0)
            EnginePlugin.Log.LogWarning("ShadowCull: layers not in this game (left alone): " + string.Join(", ", missing));
    }

    /// <summary>
    /// Runs once, since s_rpLooked is set first. DorlaVan counts as present only if its plugin
    /// instance is loaded; HookDorlaVan then decides DorlaVanHooked.
    /// </summary>
    private static void LookForDorlaVan()
    {
        s_rpLooked = true;
        Assembly assembly = null;
        try
        {
            if (Chainloader.PluginInfos.TryGetValue(DorlaVanGuid, out PluginInfo info) && info != null && info.Instance != null)
                assembly = info.Instance.GetType().Assembly;
        }
        catch { }
        if (assembly == null) return;
        DorlaVanPresent = true;
        // GetType with false yields null when the type is absent; HookDorlaVan then fails its
        // member check, logs a warning and returns false.
        HookDorlaVan(assembly.GetType("DorlaVan.WindowLayerCull", false));
    }

    /// <summary>
    /// Needs the exact shape: Update(Camera), a parameterless Off() and a static Camera field
    /// s_cam. Otherwise nothing is patched, DorlaVanHooked stays false and camera capping stands
    /// down.
    /// </summary>
    internal static bool HookDorlaVan(Type t)
    {
        try
        {
            MethodInfo update = t == null ? null : AccessTools.DeclaredMethod(t, "Update", new[] { typeof(Camera) });
            MethodInfo off = t == null ? null : AccessTools.DeclaredMethod(t, "Off", Type.EmptyTypes);
            FieldInfo camField = t == null ? null : AccessTools.DeclaredField(t, "s_cam");
            if (update == null || off == null || camField == null || !camField.IsStatic || camField.FieldType != typeof(Camera))
                throw new MissingMemberException("DorlaVan.WindowLayerCull: Update(Camera), Off() or static Camera s_cam");
            s_rpCam = AccessTools.StaticFieldRefAccess<Camera>(camField);
            s_rpUpdate = update;
            s_rpOff = off;
            s_harmony.Patch(update,
                prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(ShadowCullModule), nameof(BeforeDorlaVanCull))),
                postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(ShadowCullModule), nameof(AfterDorlaVanCull))));
            DorlaVanHooked = true;
            EnginePlugin.Log.LogInfo("ShadowCull: DorlaVan's Win.LayerCull takes the game camera's distances without CameraLayerCull's.");
            return true;
        }
        catch (Exception e)
        {
            EnginePlugin.Log.LogWarning("ShadowCull: DorlaVan's WindowLayerCull not hooked; CameraLayerCull stands down while DorlaVan is loaded (its copy of the camera's distances would hold ours): " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Prefix: records the value of WindowLayerCull's camera field before Update runs.
    /// </summary>
    private static void BeforeDorlaVanCull(out Camera __state)
    {
        __state = s_rpCam != null ? s_rpCam() : null;
    }

    /// <summary>
    /// Postfix: it acts only when this Update call newly set the camera field to the argument. The
    /// field must equal the argument and differ from the value before the call. Then, if our
    /// overlay holds caps on that same camera, it invokes Off, releases our writes, invokes Update
    /// again so the copy holds the base values, and forces a sync so the caps return next
    /// LateUpdate.
    /// </summary>
    private static void AfterDorlaVanCull(Camera __0, Camera __state)
    {
        if (s_rpRerun) return;
        Camera cam = __0;
        Camera captured = s_rpCam != null ? s_rpCam() : null;
        // The argument is checked by reference, the field with Unity's ==, which also treats a
        // destroyed camera as null.
        if (cam is null || captured == null || !ReferenceEquals(captured, cam) || ReferenceEquals(captured, __state)) return;
        DorlaVanCaptures++;
        // If our overlay writes nothing that differs from the base, DorlaVan's copy already holds
        // no caps and nothing is redone.
        if (s_cameraArray == null || !ReferenceEquals(s_cameraArray.Key, cam) || !s_camera.Holds) return;
        s_rpRerun = true;
        try
        {
            s_rpOff.Invoke(null, null);
            s_camera.Release();
            s_rpUpdate.Invoke(null, new object[] { cam });
            DorlaVanRecaptures++;
            s_syncNow = true;
            if (!s_rpLogged)
            {
                s_rpLogged = true;
                EnginePlugin.Log.LogInfo("ShadowCull: DorlaVan copied the game camera's distances with CameraLayerCull on; made it copy them again without.");
            }
        }
        catch (Exception e)
        {
            Errors++;
            float now = Time.unscaledTime;
            if (now >= s_errorAt)
            {
                s_errorAt = now + 10f;
                EnginePlugin.Log.LogError("ShadowCull: DorlaVan recapture: " + e);
            }
        }
        finally
        {
            s_rpRerun = false;
        }
    }

    /// <summary>
    /// Returns the array itself when it has exactly 32 entries; otherwise it returns a new 32-entry
    /// array, truncated or zero-padded, and all zeros for null.
    /// </summary>
    private static float[] Normalize(float[] v)
    {
        if (v != null && v.Length == 32) return v;
        var result = new float[32];
        if (v != null) Array.Copy(v, result, Math.Min(32, v.Length));
        return result;
    }

    /// <summary>
    /// Predicts whether this call will run the game's pass: a light or shadow limit is active and
    /// timer plus dt reaches 1. Example: timer 0.9 and dt 0.12 give 1.02, so true.
    /// </summary>
    private static void BeforeUpdateLights(float dt, out bool __state)
    {
        __state = (LightLod.m_lightLimit >= 0 || LightLod.m_shadowLimit >= 0) && s_updateTimer() + dt >= 1f;
    }

    /// <summary>
    /// Needs the predicted pass, the original to have run (another prefix may skip it) and the
    /// timer to read 0 afterwards. The parity list is then cleared even with the feature off, so
    /// entries from an earlier ranking never outlive a new pass.
    /// </summary>
    private static void AfterUpdateLights(bool __state, bool __runOriginal)
    {
        if (!__state || !__runOriginal || s_updateTimer() != 0f) return;
        s_parityCount = 0;
        if (!PointRankFeature.On) return;
        try
        {
            Rerank();
        }
        catch (Exception e)
        {
            Errors++;
            s_parityCount = 0;
            float now = Time.unscaledTime;
            if (now >= s_errorAt)
            {
                s_errorAt = now + 10f;
                EnginePlugin.Log.LogError("ShadowCull: point-light ranking: " + e);
            }
        }
    }

    /// <summary>
    /// Skips when there is no main camera, the stealth patch is missing, or a foreign transpiler is
    /// present. It also skips when any light's priority differs from its list index, because the
    /// order then did not come from the index order.
    /// </summary>
    private static void Rerank()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null || !StealthPatched || Foreign()) return;
        List<LightLod> sorted = s_sorted;
        int count = sorted.Count;
        for (int i = 0; i < count; i++)
        {
            LightLod light = sorted[i];
            if (light != null && s_prio(light) != i)
            {
                ForeignOrder++;
                return;
            }
        }
        int shadowLimit = LightLod.m_shadowLimit;
        int lightLimit = LightLod.m_lightLimit;
        // A negative lightLimit means no limit, so every light in the list counts as lit.
        int lit = lightLimit < 0 ? count : Math.Min(lightLimit, count);
        Reranks++;
        // Only a limit strictly between 0 and the lit count leaves a choice. Example: 10 lit and
        // shadowLimit 4 rank; shadowLimit 10 shadows them all and returns.
        if (shadowLimit <= 0 || shadowLimit >= lit) return;

        GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
        // The distance test in Visible measures from the local player, or from the camera in
        // free-fly or when there is no player.
        Vector3 reference = GameCamera.InFreeFly() || Player.m_localPlayer == null
            ? cam.transform.position
            : Player.m_localPlayer.transform.position;
        // Example: 80 lit lights with arrays of 64 grow all three to 128.
        if (s_group.Length < lit)
        {
            s_group = new byte[Math.Max(lit, s_group.Length * 2)];
            s_order = new int[s_group.Length];
            s_seen = new bool[s_group.Length];
        }
        for (int i = 0; i < lit; i++)
        {
            LightLod light = sorted[i];
            if (light == null)
            {
                s_group[i] = Unusable;
                continue;
            }
            // A light without shadow LOD, or whose outer camera distance plus a quarter of
            // m_lightDistance is not below m_shadowDistance, is treated as unable to take a
            // shadow.
            float gameDistance = s_outer(light) + light.m_lightDistance * 0.25f;
            if (!light.m_shadowLod || !(gameDistance < light.m_shadowDistance))
                s_group[i] = Unusable;
            else
                s_group[i] = Visible(light, reference, gameDistance) ? Seen : OffView;
        }
        // Assigns new priorities by group, keeping the game's order within each group.
        Order(s_group, lit, s_order);

        long changed = 0;
        for (int i = 0; i < lit; i++)
        {
            LightLod light = sorted[i];
            int prio = s_order[i];
            // Counts lit, seen lights that fall inside the shadow slots under the game's order and
            // under the new order.
            if (s_group[i] == Seen)
            {
                if (i < shadowLimit) GameSlotsInView++;
                if (prio < shadowLimit) RankedSlotsInView++;
            }
            if (light == null || prio == i) continue;
            bool wasShadowed = i < shadowLimit;
            bool isShadowed = prio < shadowLimit;
            if (isShadowed && !wasShadowed) Promoted++;
            else if (wasShadowed && !isShadowed) Demoted++;
            // Writes the new priority into LightLod.m_lightPrio; lights beyond lit keep their
            // index.
            s_prio(light) = prio;
            changed++;
            // Unusable lights count as unshadowed in both orders. Example: with shadowLimit 2, a
            // seen light moved from index 3 to priority 0 flips from off to on, so it is recorded
            // with shadow false, the game's state.
            bool usable = s_group[i] != Unusable;
            bool gameShadow = usable & wasShadowed;
            bool rankedShadow = usable & isShadowed;
            if (gameShadow != rankedShadow)
                AddParity(s_light(light), gameShadow, s_baseStrength(light));
        }
        s_parityShadowLimit = shadowLimit;
        if (changed > 0) Reordered++;
        // A consistency check only; it counts and logs but changes nothing.
        CheckLightSet(sorted, count, lit, lightLimit);
    }

    /// <summary>
    /// Checks that the first lit lights hold priorities forming a permutation of 0..lit-1, that
    /// lights past lit keep their index, and that no light crosses the lightLimit boundary. Null
    /// entries are skipped; mismatches are counted and logged only the first five times.
    /// </summary>
    private static void CheckLightSet(List<LightLod> sorted, int n, int lit, int lightLimit)
    {
        Array.Clear(s_seen, 0, Math.Min(lit, s_seen.Length));
        bool ok = true;
        for (int i = 0; i < n && ok; i++)
        {
            LightLod light = sorted[i];
            if (light == null) continue;
            int prio = s_prio(light);
            if (i < lit)
            {
                if (prio < 0 || prio >= lit || s_seen[prio]) ok = false;
                else s_seen[prio] = true;
            }
            else if (prio != i)
            {
                ok = false;
            }
            if (lightLimit >= 0 && (prio < lightLimit) != (i < lightLimit)) ok = false;
        }
        if (ok) return;
        LightSetMismatches++;
        if (LightSetMismatches <= 5)
            EnginePlugin.Log.LogWarning(string.Format("ShadowCull: point-light priorities after the ranking are not a permutation that keeps the game's lit set ({0} lights, {1} lit).", n, lit));
    }

    /// <summary>
    /// Numbers the Seen lights first, then OffView, then Unusable, each in list order. Example:
    /// groups [1, 0, 2, 0] give priorities [2, 0, 3, 1].
    /// </summary>
    internal static void Order(byte[] group, int count, int[] prioOut)
    {
        int next = 0;
        for (byte g = Seen; g <= Unusable; g++)
        {
            for (int i = 0; i < count; i++)
            {
                if (group[i] == g) prioOut[i] = next++;
            }
        }
    }

    /// <summary>
    /// Three tests in order, each counted. First, the frustum widened by the light's base range (at
    /// least 0) plus FrustumMargin; Unity's frustum planes face inward, so inside means no distance
    /// below -margin. Second, gameDistance is less than the distance from the reference point minus
    /// 0.05: 20 against 30 m passes. Third, the VisibleElsewhere hook.
    /// </summary>
    private static bool Visible(LightLod light, Vector3 reference, float gameDistance)
    {
        Vector3 position = light.transform.position;
        float margin = Mathf.Max(0f, s_baseRange(light)) + FrustumMargin;
        bool inside = true;
        for (int i = 0; i < 6 && inside; i++)
            inside = s_planes[i].GetDistanceToPoint(position) >= -margin;
        if (inside)
        {
            InView++;
            return true;
        }
        if (gameDistance < Vector3.Distance(reference, position) - 0.05f)
        {
            ThroughWindow++;
            return true;
        }
        Func<Vector3, float, bool> hook = VisibleElsewhere;
        if (hook != null)
        {
            bool seen;
            try
            {
                seen = hook(position, margin);
            }
            catch (Exception e)
            {
                Errors++;
                // A throwing hook counts the light as visible.
                seen = true;
                float now = Time.unscaledTime;
                if (now >= s_errorAt)
                {
                    s_errorAt = now + 10f;
                    EnginePlugin.Log.LogError("ShadowCull: VisibleElsewhere threw (counted visible): " + e);
                }
            }
            if (seen)
            {
                ByHook++;
                return true;
            }
        }
        OffScreen++;
        return false;
    }

    // A foreign transpiler on LightLod's update stands the ranking down while it is seen.
    private static bool Foreign()
    {
        // Checks Harmony at most every 5 s and returns the cached StoodDown in between. It logs
        // only when the state or the owner changes.
        float now = Time.unscaledTime;
        if (now < s_checkForeignAt) return StoodDown;
        s_checkForeignAt = now + 5f;
        string owner = ForeignTranspiler(s_updateLights) ?? ForeignTranspiler(s_updateLoop);
        bool foreign = owner != null;
        if (foreign != StoodDown || foreign && owner != StandDownBy)
        {
            EnginePlugin.Log.LogWarning(foreign
                ? "ShadowCull: PointShadowVisibleRank stands down: LightLod is transpiled by " + owner + "; the game's order stays."
                : "ShadowCull: PointShadowVisibleRank active again (no foreign transpiler on LightLod).");
        }
        StoodDown = foreign;
        StandDownBy = foreign ? owner : "";
        return foreign;
    }

    /// <summary>
    /// Returns the owner of the first transpiler not owned by this module's id, the fixed engine id
    /// or DorlaVan's GUID; it returns null when there is none or anything throws.
    /// </summary>
    private static string ForeignTranspiler(MethodBase original)
    {
        if (original == null) return null;
        try
        {
            var info = Harmony.GetPatchInfo(original);
            if (info == null) return null;
            foreach (var patch in info.Transpilers)
            {
                if (patch.owner != s_harmonyId && patch.owner != "valheim.dorlavan.engine" && patch.owner != DorlaVanGuid)
                    return patch.owner;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Appends one entry and doubles all five arrays together when they are full, for example from
    /// 16 to 32.
    /// </summary>
    private static void AddParity(UnityEngine.Light light, bool shadow, float strength)
    {
        if (light is null) return;
        if (s_parityCount == s_parityLight.Length)
        {
            int size = s_parityCount * 2;
            Array.Resize(ref s_parityLight, size);
            Array.Resize(ref s_parityShadow, size);
            Array.Resize(ref s_parityStrength, size);
            Array.Resize(ref s_savedShadows, size);
            Array.Resize(ref s_savedStrength, size);
        }
        s_parityLight[s_parityCount] = light;
        s_parityShadow[s_parityCount] = shadow;
        s_parityStrength[s_parityCount] = strength;
        s_parityCount++;
    }

    /// <summary>
    /// Prefix on GetLightLevel. It saves each recorded light's shadows and strength, then gives it
    /// the game's state: a shadowed light gets Soft if it had none, plus its base strength; an
    /// unshadowed one gets None. Entries are dropped if the shadow limit has changed since the
    /// ranking.
    /// </summary>
    private static void BeforeLightLevel()
    {
        if (s_parityCount == 0 || s_parityApplied) return;
        if (LightLod.m_shadowLimit != s_parityShadowLimit)
        {
            s_parityCount = 0;
            return;
        }
        StealthParityCalls++;
        for (int i = 0; i < s_parityCount; i++)
        {
            UnityEngine.Light light = s_parityLight[i];
            if (light == null) continue;
            s_savedShadows[i] = light.shadows;
            s_savedStrength[i] = light.shadowStrength;
            if (s_parityShadow[i])
            {
                if (light.shadows == LightShadows.None) light.shadows = LightShadows.Soft;
                light.shadowStrength = s_parityStrength[i];
            }
            else if (light.shadows != LightShadows.None)
            {
                light.shadows = LightShadows.None;
            }
        }
        s_parityApplied = true;
    }

    /// <summary>
    /// Finalizer: puts the saved values back, writing only properties that differ. The entries are
    /// kept and reused by later GetLightLevel calls until the next pass clears them.
    /// </summary>
    private static void AfterLightLevel()
    {
        if (!s_parityApplied) return;
        s_parityApplied = false;
        for (int i = 0; i < s_parityCount; i++)
        {
            UnityEngine.Light light = s_parityLight[i];
            if (light == null) continue;
            if (light.shadows != s_savedShadows[i]) light.shadows = s_savedShadows[i];
            if (light.shadowStrength != s_savedStrength[i]) light.shadowStrength = s_savedStrength[i];
        }
    }

    /// <summary>
    /// One status line built from the counters and flags above.
    /// </summary>
    public static string Report()
    {
        return string.Format("ShadowCull: sun {0} {1} layer(s), {2} writes, {3} foreign; ",
                   SunFeature.On ? "on" : "off", SunLayers, SunWrites, SunForeign)
             + string.Format("camera {0}{1} {2} layer(s), {3} writes, {4} foreign; ",
                   CameraFeature.On ? "on" : "off", CameraStoodDown ? " (stood down: DorlaVan not hooked)" : "", CameraLayers, CameraWrites, CameraForeign)
             + string.Format("stale ours {0}, ghost reverts {1}; DorlaVan {2}, copies {3}, retaken without ours {4}; ",
                   StaleOurs, GhostReverts, DorlaVanPresent ? (DorlaVanHooked ? "hooked" : "NOT hooked") : "absent", DorlaVanCaptures, DorlaVanRecaptures)
             + string.Format("point rank {0}{1}: {2} rankings, {3} reordered, foreign order {4}, ",
                   PointRankFeature.On ? "on" : "off", StoodDown ? " (stood down: " + StandDownBy + ")" : "", Reranks, Reordered, ForeignOrder)
             + string.Format("+{0}/-{1} slots, slots in view game {2} / ranked {3}, in view {4}, through windows {5}, by hook {6}, off-screen {7}, ",
                   Promoted, Demoted, GameSlotsInView, RankedSlotsInView, InView, ThroughWindow, ByHook, OffScreen)
             + string.Format("light-set mismatches {0}, stealth parity {1}; errors {2}",
                   LightSetMismatches, StealthParityCalls, Errors);
    }

    /// <summary>
    /// ILayerArray over Camera.layerCullDistances; Key is the Camera itself, so two wrappers of one
    /// camera compare equal in LayerOverlay.Sync.
    /// </summary>
    private sealed class CameraArray : ILayerArray
    {
        private readonly Camera _camera;

        internal CameraArray(Camera camera)
        {
            _camera = camera;
        }

        public object Key => _camera;
        public bool Alive => _camera != null;
        public float[] Read() => Normalize(_camera.layerCullDistances);
        public void Write(float[] values) => _camera.layerCullDistances = values;
        public bool HasSpherical => true;

        public bool Spherical
        {
            get => _camera.layerCullSpherical;
            set => _camera.layerCullSpherical = value;
        }
    }

    /// <summary>
    /// ILayerArray over the sun light's layerShadowCullDistances; it has no spherical flag and its
    /// setter does nothing.
    /// </summary>
    private sealed class SunArray : ILayerArray
    {
        private readonly UnityEngine.Light _light;

        internal SunArray(UnityEngine.Light light)
        {
            _light = light;
        }

        public object Key => _light;
        public bool Alive => _light != null;
        public float[] Read() => Normalize(_light.layerShadowCullDistances);
        public void Write(float[] values) => _light.layerShadowCullDistances = values;
        public bool HasSpherical => false;

        public bool Spherical
        {
            get => false;
            set { }
        }
    }

    // Caps one layer-distance array and remembers the values underneath, so that switching off
    // restores exactly what we changed and leaves others' writes alone.
    internal sealed class LayerOverlay
    {
        /// <summary>
        /// Each layer remembers up to this many values the overlay wrote before, so that a stale
        /// copy of them can be recognised as ours.
        /// </summary>
        internal const int History = 4;
        /// <summary>
        /// How long a ghost is watched after switching off.
        /// </summary>
        internal static float GhostSeconds = 30f;

        private readonly string _name;
        private ILayerArray _target;
        /// <summary>
        /// Points at _writtenBuf while the overlay is active and is null while it is not.
        /// </summary>
        private float[] _written;
        /// <summary>
        /// What we had written at switch-off for the layers we changed, and the base elsewhere;
        /// null when there is nothing to watch.
        /// </summary>
        private float[] _ghost;
        private float _ghostUntil;
        private bool _sphericalOurs;
        private bool _holds;
        internal long Writes;
        internal long Foreign;
        internal long StaleOurs;
        internal long GhostReverts;
        /// <summary>
        /// The values underneath our caps; all zero before the first read.
        /// </summary>
        private readonly float[] _base = new float[32];
        private readonly float[] _want = new float[32];
        private readonly float[] _writtenBuf = new float[32];
        /// <summary>
        /// 32 layers by History slots, filled with NaN, which equals nothing, so empty slots never
        /// match.
        /// </summary>
        private readonly float[] _history = new float[32 * History];

        internal LayerOverlay(string name)
        {
            _name = name;
            ClearHistory();
        }

        /// <summary>
        /// Nothing written and no ghost watched; AfterCameraLateUpdate skips work only when both
        /// overlays are idle.
        /// </summary>
        internal bool Idle => _written == null && _ghost == null;

        /// <summary>
        /// Active, with at least one layer whose wanted value differs from its base.
        /// </summary>
        internal bool Holds => _written != null && _holds;

        private void Write(float[] values)
        {
            _target.Write(values);
            Writes++;
        }

        /// <summary>
        /// Core step. It restores or watches when off; otherwise it learns the base, tells other
        /// writers from stale copies of ours, computes the capped values and writes only on a
        /// difference.
        /// </summary>
        internal void Sync(ILayerArray target, bool on, float[] caps, float now = 0f)
        {
            // Keys are compared by reference; on a new target the old one is restored without a
            // ghost and all state starts over.
            if ((target != null ? target.Key : null) != _target?.Key)
            {
                if (_target != null && _target.Alive && _written != null) Put(false, now);
                _target = target;
                _written = null;
                _ghost = null;
                _sphericalOurs = false;
                ClearHistory();
            }
            // A destroyed Unity object reads as not Alive, so nothing is touched.
            if (_target == null || !_target.Alive) return;
            if (!on)
            {
                if (_written != null)
                {
                    Put(true, now);
                    return;
                }
                if (_ghost != null) WatchGhost(now);
                return;
            }

            float[] current = _target.Read();
            uint foreignMask = 0u;
            // First sync after not holding. Current values become the base, except a layer that
            // matches the ghost or a remembered own value other than its base; that layer keeps
            // the previous base and counts as stale.
            if (_written == null)
            {
                for (int layer = 0; layer < 32; layer++)
                {
                    bool ghostOfOurs = _ghost != null && _ghost[layer] != _base[layer] && current[layer] == _ghost[layer];
                    if (ghostOfOurs || InHistory(layer, current[layer]) && current[layer] != _base[layer])
                        StaleOurs++;
                    else
                        _base[layer] = current[layer];
                }
                _ghost = null;
            }
            else
            {
                // While holding, a layer still equal to our write is fine. A remembered own value
                // counts as stale. Any other value is a foreign write: it becomes the new base,
                // its history is cleared and it is flagged.
                for (int layer = 0; layer < 32; layer++)
                {
                    if (current[layer] == _written[layer]) continue;
                    if (InHistory(layer, current[layer]) && current[layer] != _base[layer])
                    {
                        StaleOurs++;
                    }
                    else
                    {
                        _base[layer] = current[layer];
                        Foreign++;
                        ClearHistory(layer);
                        foreignMask |= 1u << layer;
                    }
                }
            }

            bool differs = false;
            bool anyCap = false;
            bool holds = false;
            for (int layer = 0; layer < 32; layer++)
            {
                float baseValue = _base[layer];
                float cap = caps[layer];
                // Example: base 0 (unlimited) with cap 50 gives 50; base 100 with cap 50 gives 50;
                // base 30 with cap 50 stays 30; cap 0 keeps the base.
                float want = cap > 0f ? (baseValue > 0f ? Math.Min(baseValue, cap) : cap) : baseValue;
                _want[layer] = want;
                differs |= want != current[layer];
                anyCap |= cap > 0f;
                holds |= want != baseValue;
                // A previous write that is neither the new want nor the base goes into history.
                // Example: the cap falls from 50 to 40, so 50 is remembered and a later copy of it
                // is recognised.
                if (_written != null && (foreignMask & (1u << layer)) == 0 && _written[layer] != want && _written[layer] != baseValue)
                    PushHistory(layer, _written[layer]);
            }
            // Writes only on a difference, but always records _want as the current write.
            if (differs) Write(_want);
            Array.Copy(_want, _writtenBuf, 32);
            _written = _writtenBuf;
            _holds = holds;
            // Spherical culling is switched on only when some cap is set and it was off, and it is
            // remembered so that Put can undo it.
            if (_target.HasSpherical && anyCap && !_target.Spherical)
            {
                _target.Spherical = true;
                _sphericalOurs = true;
            }
        }

        /// <summary>
        /// Restores our writes without watching a ghost.
        /// </summary>
        internal void Release()
        {
            if (_target != null && _target.Alive && _written != null) Put(false, 0f);
        }

        /// <summary>
        /// Restores a layer to its base where it still shows our write, or a remembered own value
        /// other than the base, and keeps anyone else's value. Spherical is turned off again only
        /// if every distance is now 0.
        /// </summary>
        private void Put(bool keepGhost, float now)
        {
            float[] current = _target.Read();
            bool changed = false;
            bool anyOurs = false;
            // Ghost: what we wrote where it differed from the base, kept only when some layer was
            // ours.
            float[] ghost = keepGhost ? new float[32] : null;
            for (int layer = 0; layer < 32; layer++)
            {
                bool ours = _written[layer] != _base[layer];
                if (ours && current[layer] == _written[layer] || InHistory(layer, current[layer]) && current[layer] != _base[layer])
                {
                    current[layer] = _base[layer];
                    changed = true;
                }
                if (ghost != null)
                {
                    ghost[layer] = ours ? _written[layer] : _base[layer];
                    anyOurs |= ours;
                }
            }
            if (changed) Write(current);
            if (_sphericalOurs)
            {
                bool allZero = true;
                for (int layer = 0; layer < 32 && allZero; layer++)
                    allZero = current[layer] == 0f;
                if (allZero) _target.Spherical = false;
                _sphericalOurs = false;
            }
            _written = null;
            _holds = false;
            _ghost = anyOurs ? ghost : null;
            _ghostUntil = now + GhostSeconds;
        }

        // For a while after switching off, a copy of our old values that comes back is undone.
        private void WatchGhost(float now)
        {
            if (now > _ghostUntil)
            {
                _ghost = null;
                ClearHistory();
                return;
            }
            float[] current = _target.Read();
            bool allOurs = true;
            bool anyOurs = false;
            for (int layer = 0; layer < 32 && allOurs; layer++)
            {
                if (_ghost[layer] != _base[layer])
                {
                    anyOurs = true;
                    allOurs = current[layer] == _ghost[layer] || InHistory(layer, current[layer]) && current[layer] != _base[layer];
                }
            }
            if (!anyOurs || !allOurs) return;
            for (int layer = 0; layer < 32; layer++)
            {
                if (_ghost[layer] != _base[layer]) current[layer] = _base[layer];
            }
            Write(current);
            GhostReverts++;
            EnginePlugin.Log?.LogInfo("ShadowCull: a copy of our old layer distances came back on the " + _name + " after switching off; undone.");
        }

        internal void BaseOf(object key, float[] cur, float[] into)
        {
            // The key is compared by reference, so any other camera, or an overlay not holding,
            // gets cur copied unchanged.
            bool ours = _written != null && _target != null && key == _target.Key;
            for (int layer = 0; layer < 32; layer++)
            {
                bool oursHere = ours && _written[layer] != _base[layer] && (cur[layer] == _written[layer] || InHistory(layer, cur[layer]));
                into[layer] = oursHere ? _base[layer] : cur[layer];
            }
        }

        private void ClearHistory()
        {
            for (int i = 0; i < _history.Length; i++) _history[i] = float.NaN;
        }

        /// <summary>
        /// Clears one layer's slots after a foreign write, so that its old values no longer count
        /// as ours.
        /// </summary>
        private void ClearHistory(int layer)
        {
            for (int i = 0; i < History; i++) _history[layer * History + i] = float.NaN;
        }

        private bool InHistory(int layer, float v)
        {
            int start = layer * History;
            for (int i = 0; i < History; i++)
            {
                if (_history[start + i] == v) return true;
            }
            return false;
        }

        /// <summary>
        /// Skips duplicates, shifts older values down and puts the newest in slot 0, dropping the
        /// oldest. Example: [50, NaN, NaN, NaN] with 40 pushed becomes [40, 50, NaN, NaN].
        /// </summary>
        private void PushHistory(int layer, float v)
        {
            if (InHistory(layer, v)) return;
            int start = layer * History;
            for (int i = History - 1; i > 0; i--)
                _history[start + i] = _history[start + i - 1];
            _history[start] = v;
        }
    }

    /// <summary>
    /// Target of a LayerOverlay. Key must identify the underlying object, and Read must return 32
    /// entries because LayerOverlay indexes layers 0 to 31.
    /// </summary>
    internal interface ILayerArray
    {
        object Key { get; }
        bool Alive { get; }
        float[] Read();
        void Write(float[] values);
        bool HasSpherical { get; }
        bool Spherical { get; set; }
    }
}
