/*
 * Lights a portal's far view with the environment EnvMan would pick at the far place, and keeps
 * that place's particle weather and storms running but hidden, revealing them only while the far
 * view is drawn. Apply sets the far light, fog and shader globals; Restore undoes all of it, so
 * the two calls bracket each far render. KeepFarWeather runs each frame with the seen places and
 * owns the shared state: shadows, clones, storms, places and wetness. The hooks at the bottom feed
 * in the game's day weights and its thunder flashes, and route EnvMan's weather-system switching,
 * ambient loop and player flags through this code. FarFlags.WeatherParity chooses between a simple
 * per-system path and a per-place path with overrides, shelter, blends and clones; changing the
 * flag drops all far weather.
 */
#nullable disable
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan;

// The weather, lighting, storms and particle systems of places seen through a portal. The
// game only decides the environment where the player stands; this picks the environment the
// game would pick at a far place, shows its light and weather while that place is drawn,
// and puts the game's own state back afterwards.
static class FarEnvironment
{
    // The game's day, night, morning and evening weights as it last computed them.
    static float s_day, s_night, s_morning, s_evening;
    /// <summary>
    /// True once Capture has run. ApplyOne, ApplyGrouped and Arrived do nothing before that,
    /// because Set and Compute need the captured weights.
    /// </summary>
    static bool s_have;
    /// <summary>
    /// Set by ApplyOne once it has saved the game's values. RestoreOne only writes them back while
    /// this is set, and Apply takes the grouped path only while it is clear.
    /// </summary>
    static bool s_applied;

    // What the game had left the lighting as, put back once nothing far is waiting.
    static Quaternion s_lightRot;
    static float s_lightIntensity;
    static Color s_lightColor;
    static Color s_fogColor;
    static Color s_ambient;
    static Color s_sunFog, s_sunCol, s_ambientGlobal;
    static float s_fogDensity, s_wetValue, s_auroraValue;
    static float s_rainValue;
    static float s_opacityValue;

    // The sun directions the game set for the sky and the shaders.
    static Vector4 s_skyDir;
    static Vector4 s_sunDirValue;

    // The environment the game is forced to, looked up once per name.
    static string s_forcedName;
    static EnvSetup s_forcedEnv;

    // An environment to show at every far place, set from the laboratory.
    internal static string LabFarEnv;

    /// <summary>
    /// The environment whose weather SwapWeather last showed on the grouped, non-parity path.
    /// ApplyGrouped skips a new swap while the same environment repeats, and clears this after
    /// UndoSwap.
    /// </summary>
    static EnvSetup s_swapEnv;
    /// <summary>
    /// Unscaled time after which ApplyGrouped refreshes LabLastSet, so the text is rebuilt at most
    /// once a second.
    /// </summary>
    static float s_labSetAt;
    internal static int LabSwaps;
    /// <summary>
    /// True only while Thunder.Update runs, between its prefix and finalizer hooks. Struck records
    /// effects only then, so only flashes from the game's own thunder land in s_flashes.
    /// </summary>
    internal static bool InStrike;
    /// <summary>
    /// The game's shader wind vectors saved by SetWind. RestoreOne writes them back only when
    /// s_windSet is true.
    /// </summary>
    static Vector4 s_wind1Value, s_wind2Value, s_windForceValue;
    static bool s_windSet;
    internal static int LabFarFlashes;
    internal static int LabFlashesShown;
    internal static int LabFarThunders;

    // The environment whose weather systems the game is switching right now, if any.
    internal static EnvSetup Setting;

    // The environment that was applied, for the laboratory.
    internal static string LabApplied;

    // How many places have an override or a blend of their own.
    static int s_placeStates;
    /// <summary>
    /// The WeatherParity value KeepFarWeather last ran with. When the flag changes, ResetWeather
    /// drops everything the other path built.
    /// </summary>
    static bool s_parityRuns;
    /// <summary>
    /// Grouped parity-path swap key: whether a place swap is live, for which place, and for which
    /// environment (null when only the systems differ). ApplyGrouped swaps again only when this
    /// triple changes.
    /// </summary>
    static bool s_placeSwapped;
    static Place s_swapPlace;
    static EnvSetup s_swapKeyEnv;

    /// <summary>
    /// Upper bound on s_clones. TakeClone returns null once this many clones exist and none is
    /// free.
    /// </summary>
    const int MaxClones = 16;
    /// <summary>
    /// Seconds an inactive, unused clone is kept for reuse before KeepClones destroys it.
    /// </summary>
    const float CloneKeep = 300f;
    /// <summary>
    /// Seconds a fading shadow may keep its remaining particles before UpdatePlace ends it.
    /// </summary>
    const float FadeMax = 20f;
    // Override checks a frame, spread over the places.
    const int ChecksPerFrame = 2;
    /// <summary>
    /// Override checks done this frame. UpdatePlace resets the count when s_checkFrame differs from
    /// the current frame.
    /// </summary>
    static int s_checks;
    /// <summary>
    /// Makes the override warning log only once, however often OverrideAt throws.
    /// </summary>
    static bool s_overrideWarned;
    internal static int LabPlaceOverrides;
    internal static int LabPlaceSheltered;
    internal static long LabPlaceBlends;
    internal static long LabWeatherClones;

    // The aurora gradients as the game had set them, and as they are set now.
    static bool s_auroraSet;
    /// <summary>
    /// The game's aurora gradients and blend as SetAurora first found them, and the values written
    /// since. SetAurora writes only on a change, and AuroraBack puts back only the ones that
    /// differ.
    /// </summary>
    static Texture s_auroraGameCur;
    static Texture s_auroraGameNext;
    static Texture s_auroraCur;
    static Texture s_auroraNextNow;
    static float s_auroraGameBlend;
    static float s_auroraBlendNow;

    /// <summary>
    /// Called from the prefix on EnvMan.SetEnv with the weights the game is about to light with.
    /// Set, Compute and AoOf reuse them, so a far view gets the same time of day with another
    /// environment's colours.
    /// </summary>
    internal static void Capture(float day, float night, float morning, float evening)
    {
        s_day = day;
        s_night = night;
        s_morning = morning;
        s_evening = evening;
        s_have = true;
    }

    // The environment the game would pick at a place right now, or null where it is the one
    // the game already shows, or where a debug or forced environment rules.
    internal static EnvSetup Pick(Vector3 pos)
    {
        // The public form always lets a place's override and blend count.
        return Pick(pos, places: true);
    }

    /// <summary>
    /// Checks run in a fixed order. A laboratory environment wins outright. Otherwise, without
    /// parity a debug or forced game environment means no far pick; with parity only a debug
    /// environment or the player's intro does. The zone's pick for the current period comes next,
    /// then a place's override. Null means draw the far view with the game's own state.
    /// </summary>
    static EnvSetup Pick(Vector3 pos, bool places, Place view = null)
    {
        var em = EnvMan.instance;
        // A zero or negative environment duration returns early, so the division below can never
        // be by zero.
        if (em == null || WorldGenerator.instance == null || ZNet.instance == null || em.m_environmentDuration <= 0) return null;
        if (!string.IsNullOrEmpty(LabFarEnv))
        {
            var lab = s_getEnv(em, LabFarEnv);
            var current = s_current(em);
            // A laboratory name that resolves to nothing, or to the environment already shown,
            // yields null rather than a needless swap.
            if (lab == null || current != null && current.m_name == lab.m_name) return null;
            return lab;
        }
        var parity = FarFlags.WeatherParity;
        if (!parity)
        {
            // Without parity, a forced game environment is left to rule everywhere.
            if (!string.IsNullOrEmpty(em.m_debugEnv) || !string.IsNullOrEmpty(s_forceEnv(em))) return null;
        }
        else if (!string.IsNullOrEmpty(em.m_debugEnv) || Player.m_localPlayer != null && Player.m_localPlayer.InIntro())
        {
            return null;
        }

        // Periods count whole environment durations of network time. For example, 4500 seconds
        // with a 666-second duration gives period 6.
        var period = (long)ZNet.instance.GetTimeSeconds() / em.m_environmentDuration;
        var env = ZonePick(em, pos, period);
        if (!parity)
        {
            var current = s_current(em);
            // An equal name still counts as a difference while the game has a next environment,
            // because the game is then mid-transition and its lighting is not the pure pick.
            if (env == null || current != null && current.m_name == env.m_name && s_next(em) == null) return null;
            return env;
        }

        // A place's own override stands for the zone's pick, and a place still fading keeps
        // its mix even where the game has the same environment.
        var place = places && s_placeStates > 0 ? view ?? PlaceNear(pos) : null;
        if (place?.Override != null) env = place.Override;
        if (env == null) return null;
        // A place fading into env keeps returning it, so its blend is drawn even once the game
        // shows the same environment.
        if (place?.From != null && place.Target == env) return env;
        var game = GameEnv(em, out var forced);
        // A forced game environment with the same name counts as equal even with a next one
        // pending.
        if (game != null && game.m_name == env.m_name && (forced || s_next(em) == null)) return null;
        return env;
    }

    // EnvMan's pick for the zone a place is in, remembered for the current period.
    static EnvSetup ZonePick(EnvMan em, Vector3 pos, long period)
    {
        // Caches one pick per zone and clears the whole cache when the period changes, so each
        // zone runs the weighted pick at most once a period. s_cachePeriod starts at -1, so the
        // first call clears it.
        var zone = ZoneSystem.GetZone(pos);
        if (period != s_cachePeriod)
        {
            s_cachePeriod = period;
            s_cache.Clear();
        }
        if (!s_cache.TryGetValue(zone, out var env))
        {
            s_cache[zone] = env = PickNow(em, pos, period);
        }
        return env;
    }

    // The game's own environment, a forced one included, and whether it is forced.
    static EnvSetup GameEnv(EnvMan em, out bool forced)
    {
        // Resolves the forced name only when it changes, and keeps the resolved setup in
        // s_forcedEnv.
        var name = s_forceEnv(em);
        forced = !string.IsNullOrEmpty(name);
        if (!forced) return s_current(em);
        if (name != s_forcedName)
        {
            s_forcedName = name;
            s_forcedEnv = s_getEnv(em, name);
        }
        return s_forcedEnv;
    }

    // EnvMan's weighted pick for a place in a given period.
    static EnvSetup PickNow(EnvMan em, Vector3 pos, long period)
    {
        // Also records the result, the biome and the period as LabLastPick for the laboratory.
        var env = PickNowInner(em, pos, period);
        LabLastPick = $"{env?.m_name ?? "none"} for {WorldGenerator.instance.GetBiomeSector(pos, false).Biome} period {period}";
        return env;
    }

    /// <summary>
    /// An alternative biome that forces an environment wins outright. Otherwise EnvMan's weighted
    /// choice runs with Unity's random seeded by the period, so the same biome entries and period
    /// give the same pick on every call. Ashlands and deep-north overrides are applied after it,
    /// and the last matching entry wins.
    /// </summary>
    static EnvSetup PickNowInner(EnvMan em, Vector3 pos, long period)
    {
        var sector = WorldGenerator.instance.GetBiomeSector(pos, false);
        foreach (var ab in sector.AltBiomes)
            if (!string.IsNullOrEmpty(ab.m_forceEnvironment))
                return s_getEnv(em, ab.m_forceEnvironment);

        var ash = WorldGenerator.IsAshlands(pos.x, pos.z);
        var deep = WorldGenerator.IsDeepnorth(pos.x, pos.z);
        // The global random state is saved and restored around the seeded pick, so other code
        // drawing from UnityEngine.Random keeps its sequence.
        var state = Random.state;
        Random.InitState((int)period);
        EnvSetup env = null;
        var envs = em.GetAvailableEnvironments(sector);
        if (envs != null && envs.Count > 0)
        {
            env = s_select(em, envs);
            foreach (var entry in envs)
            {
                // The overrides replace the weighted pick, checked entry by entry, so a later
                // matching override replaces an earlier one.
                if (entry.m_ashlandsOverride & ash) env = entry.m_env;
                if (entry.m_deepnorthOverride & deep) env = entry.m_env;
            }
        }
        Random.state = state;
        return env;
    }

    /// <summary>
    /// The grouped path is used only while ApplyOne has nothing applied, so the two never hold
    /// state at once.
    /// </summary>
    internal static void Apply(Vector3 camPos)
    {
        if (WindowFlags.EnvGroups && !s_applied)
        {
            ApplyGrouped(camPos);
            return;
        }
        ApplyOne(camPos);
    }

    /// <summary>
    /// Saves every global that Set changes, once, before changing it. s_applied then blocks further
    /// saves until RestoreOne puts the values back. With parity, a place whose own weather systems
    /// differ is still swapped even when its lighting needs no change.
    /// </summary>
    static void ApplyOne(Vector3 camPos)
    {
        var em = EnvMan.instance;
        if (s_applied || !s_have || em == null || em.m_dirLight == null) return;
        var view = FarFlags.WeatherParity ? ViewPlace(camPos) : null;
        var env = Pick(camPos, true, view);
        // Nothing is saved or changed when there is no far pick and the place's weather matches
        // the game's.
        if (env == null && (view == null || !PlaceDiffers(em, view))) return;

        var light = em.m_dirLight;
        s_applied = true;
        s_lightRot = light.transform.rotation;
        s_lightIntensity = light.intensity;
        s_lightColor = light.color;
        s_fogColor = RenderSettings.fogColor;
        s_fogDensity = RenderSettings.fogDensity;
        s_ambient = RenderSettings.ambientLight;
        s_skyDir = Shader.GetGlobalVector(s_skyboxSunDir);
        s_sunDirValue = Shader.GetGlobalVector(s_sunDir);
        s_sunFog = Shader.GetGlobalColor(s_sunFogColor);
        s_sunCol = Shader.GetGlobalColor(s_sunColor);
        s_ambientGlobal = Shader.GetGlobalColor(s_ambientColor);
        s_wetValue = Shader.GetGlobalFloat(s_wet);
        s_auroraValue = Shader.GetGlobalFloat(s_aurora);
        // Cloud values are saved only when the clouds have a material; RestoreOne writes them back
        // under the same condition.
        var clouds = em.m_clouds != null ? em.m_clouds.sharedMaterial : null;
        if (clouds != null)
        {
            s_rainValue = clouds.GetFloat(s_rain);
            s_opacityValue = clouds.GetFloat(s_opacity);
        }

        var parity = FarFlags.WeatherParity;
        // No far pick but differing systems: only the weather objects are swapped, and the
        // lighting stays the game's.
        if (env == null)
        {
            SwapPlace(em, null, view);
            return;
        }
        // With parity, LookOf may return a place's blend instead of the picked setup.
        var look = parity ? LookOf(view, env) : env;
        // Wetness comes from the nearest tracked far place, measured from the place itself when
        // known, else from the camera.
        Set(em, look, WetAt(view != null ? view.At : camPos, env));
        // Aurora only runs on the parity path, because it reads the place's blend.
        if (parity) Aurora(view, env);
        LabApplied = env.m_name;
        Applied = look;
        SetWind(em, look);
        if (parity)
        {
            SwapPlace(em, env, view);
            return;
        }
        // Without parity, the far storm and particle systems are shown per environment instead of
        // per place.
        SwapWeather(em, env);
    }

    /// <summary>
    /// Works through AreaRenderState instead of its own saved copies. Values for an unblended
    /// environment at a given wetness are found or computed and kept, so repeated renders of the
    /// same far place reuse them. Weather swaps are redone only when their key changes, and each
    /// change first undoes the previous swap so the hidden and shown lists do not pile up.
    /// </summary>
    static void ApplyGrouped(Vector3 camPos)
    {
        var em = EnvMan.instance;
        if (!s_have || em == null || em.m_dirLight == null) return;
        var parity = FarFlags.WeatherParity;
        var view = parity ? ViewPlace(camPos) : null;
        var env = Pick(camPos, true, view);
        if (env == null)
        {
            // With nothing far to light, the game's values and aurora go back, though the place's
            // systems may still need swapping.
            AreaRenderState.ToGame(em);
            AuroraBack();
            if (view != null && PlaceDiffers(em, view))
            {
                // Swaps only when this place was not already swapped with no environment, so
                // repeated renders of one place cost nothing.
                if (!s_placeSwapped || s_swapPlace != view || s_swapKeyEnv != null)
                {
                    FarMist.Hide();
                    if (s_swapEnv != null || s_placeSwapped) UndoSwap();
                    s_swapEnv = null;
                    SwapPlace(em, null, view);
                    s_placeSwapped = true;
                    s_swapPlace = view;
                    s_swapKeyEnv = null;
                    LabSwaps++;
                }
            }
            else if (s_swapEnv != null || s_placeSwapped)
            {
                FarMist.Hide();
                UndoSwap();
                s_swapEnv = null;
                s_placeSwapped = false;
                s_swapPlace = null;
                s_swapKeyEnv = null;
            }
            LabApplied = null;
            Applied = null;
            return;
        }

        // Begin runs once per group of far renders; EndGrouped closes it.
        if (!AreaRenderState.Open) AreaRenderState.Begin(em);
        var wet = WetAt(view != null ? view.At : camPos, env);
        AreaRenderState.Values values;
        var look = parity ? LookOf(view, env) : env;
        // A blend changes every frame, so its values are computed each time and never kept.
        if (look != env)
        {
            Compute(em, look, wet, out values);
        }
        else if (!AreaRenderState.Find(env, wet, out values))
        {
            Compute(em, env, wet, out values);
            AreaRenderState.Keep(env, wet, in values);
        }
        AreaRenderState.Apply(em, in values);
        LabApplied = env.m_name;
        Applied = look;

        if (parity)
        {
            Aurora(view, env);
            // The swap is redone only when the place or the environment differs from the last
            // swap.
            if (!s_placeSwapped || s_swapPlace != view || s_swapKeyEnv != env)
            {
                FarMist.Hide();
                if (s_swapEnv != null || s_placeSwapped) UndoSwap();
                s_swapEnv = null;
                SwapPlace(em, env, view);
                s_placeSwapped = true;
                s_swapPlace = view;
                s_swapKeyEnv = env;
                LabSwaps++;
            }
        }
        else if (s_swapEnv != env)
        {
            FarMist.Hide();
            if (s_swapEnv != null) UndoSwap();
            SwapWeather(em, env);
            s_swapEnv = env;
            LabSwaps++;
        }

        // The laboratory state text is rebuilt at most once a second.
        if (Time.unscaledTime >= s_labSetAt)
        {
            s_labSetAt = Time.unscaledTime + 1f;
            LabLastSet = LabState(em);
        }
    }

    // The same values Set applies, worked out without touching the game's state.
    static void Compute(EnvMan em, EnvSetup env, float wet, out AreaRenderState.Values v)
    {
        v = AreaRenderState.s_game;
        float day = s_day, night = s_night, morning = s_morning, evening = s_evening;
        // Tilts by the environment's sun angle, turns a quarter about Y, then sweeps with the day
        // fraction. A smooth day fraction of 0.5 gives an X angle of -90 + 180 = 90.
        var rot = Quaternion.Euler(-90f + env.m_sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(-90f + 360f * s_smoothDay(em), 0f, 0f);
        var skyDir = -(rot * Vector3.forward);
        v.LightIntensity = env.m_lightIntensityDay * day + env.m_lightIntensityNight * night;
        // The flip comes after skyDir is taken, so at night the light comes from the opposite side
        // while the skybox keeps the unflipped direction.
        if (night > 0f) rot *= Quaternion.Euler(180f, 0f, 0f);
        v.LightRot = rot;
        var sun = env.m_sunColorNight * night;
        // The day colours are added only while the day weight is above zero.
        if (day > 0f) sun += env.m_sunColorDay * day + env.m_sunColorMorning * morning + env.m_sunColorEvening * evening;
        v.LightColor = sun;
        var fog = env.m_fogColorNight * night + env.m_fogColorDay * day + env.m_fogColorMorning * morning + env.m_fogColorEvening * evening;
        v.FogColor = fog;
        var sunFog = env.m_fogColorSunNight * night;
        if (day > 0f) sunFog += env.m_fogColorSunDay * day + env.m_fogColorSunMorning * morning + env.m_fogColorSunEvening * evening;
        // Blends from plain fog to sun fog by max(night, day) times 3, clamped. A day weight of
        // 0.2 gives 0.6.
        sunFog = Color.Lerp(fog, sunFog, Mathf.Clamp01(Mathf.Max(night, day) * 3f));
        v.FogDensity = env.m_fogDensityNight * night + env.m_fogDensityDay * day + env.m_fogDensityMorning * morning + env.m_fogDensityEvening * evening;
        v.Ambient = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, day);
        // Without a cloud material, the kept cloud values stay the game's.
        if (em.m_clouds != null && em.m_clouds.sharedMaterial != null)
        {
            v.CloudRain = env.m_rainCloudAlpha;
            v.CloudOpacity = env.m_cloudOpacityDay * day + env.m_cloudOpacityEvening * evening + env.m_cloudOpacityMorning * morning + env.m_cloudOpacityNight * night;
        }
        v.SkyDir = skyDir;
        v.SunDir = -(rot * Vector3.forward);
        v.SunFog = sunFog;
        // Matches Set, which writes light colour times intensity as the sun colour.
        v.SunCol = v.LightColor * v.LightIntensity;
        v.AmbientGlobal = v.Ambient;
        v.Wet = wet;
        v.Aurora = env.m_auroraIntensityDay * day + env.m_auroraIntensityEvening * evening + env.m_auroraIntensityMorning * morning + env.m_auroraIntensityNight * night;

        var current = em.GetCurrentEnvironment();
        // Wind is left at the game's values under debug wind, or when both environments share a
        // wind range.
        if (current == null || em.m_debugWind || current.m_windMin == env.m_windMin && current.m_windMax == env.m_windMax) return;
        var wind1 = v.Wind1;
        var wind2 = v.Wind2;
        wind1.w = Rescale(wind1.w, current, env);
        wind2.w = Rescale(wind2.w, current, env);
        v.Wind1 = wind1;
        v.Wind2 = wind2;
        var intensity = em.GetWindIntensity();
        // Force is scaled by the ratio of rescaled to actual intensity. For example, 0.5 rescaled
        // to 0.8 multiplies it by 1.6. Intensities near zero leave it as it is.
        if (intensity > 0.0001f) v.WindForce = v.WindForce * (Rescale(intensity, current, env) / intensity);
    }

    /// <summary>
    /// Reverses each toggle made during a swap: hidden renderers are shown again, shown ones
    /// hidden, and lights likewise. Each list is cleared, so each toggle is undone only once.
    /// </summary>
    static void UndoSwap()
    {
        foreach (var r in s_hidden)
            if (r != null) r.forceRenderingOff = false;
        s_hidden.Clear();
        foreach (var r in s_shown)
            if (r != null) r.forceRenderingOff = true;
        s_shown.Clear();
        foreach (var l in s_offLights)
            if (l != null) l.enabled = true;
        s_offLights.Clear();
        foreach (var l in s_onLights)
            if (l != null) l.enabled = false;
        s_onLights.Clear();
    }

    /// <summary>
    /// Returns at once when no group is open and no swap or aurora is live, so Restore costs
    /// nothing on the ApplyOne path.
    /// </summary>
    static void EndGrouped()
    {
        if (!AreaRenderState.Open && s_swapEnv == null && !s_placeSwapped && !s_auroraSet) return;
        AreaRenderState.End(EnvMan.instance);
        AuroraBack();
        if (s_swapEnv != null || s_placeSwapped)
        {
            UndoSwap();
            s_swapEnv = null;
            s_placeSwapped = false;
            s_swapPlace = null;
            s_swapKeyEnv = null;
        }
        LabApplied = null;
        Applied = null;
    }

    /// <summary>
    /// True while any far shadow, storm, wetness entry or place is held.
    /// </summary>
    internal static bool HasFarState =>
        s_shadow.Count > 0 || s_storms.Count > 0 || s_farWet.Count > 0 || s_places.Count > 0;

    internal static float DayFraction =>
        EnvMan.instance != null ? s_smoothDay(EnvMan.instance) : 0f;

    // The environment at a place, the far one where it differs, else the game's, and
    // whether it is between two.
    internal static object EnvAt(Vector3 pos, out bool blending)
    {
        blending = false;
        var em = EnvMan.instance;
        if (em == null) return null;
        var env = Pick(pos);
        if (env != null)
        {
            if (FarFlags.WeatherParity && s_placeStates > 0)
                blending = LookOf(PlaceNear(pos), env) != env;
            return env;
        }
        blending = s_next(em) != null;
        return (object)s_current(em) ?? em;
    }

    // Shows the far environment's weather in place of the game's: its storms' flashes, its
    // particle systems, and the game's own systems and storm hidden.
    static void SwapWeather(EnvMan em, EnvSetup env)
    {
        ShowStorms(env);

        var current = s_currentPSystems(em);
        // The two arrays are compared by reference; the same array means nothing to hide.
        if (current != null && current != env.m_psystems)
            foreach (var system in current)
                if (system != null && (env.m_psystems == null || System.Array.IndexOf(env.m_psystems, system) < 0))
                    foreach (var r in RenderersOf(system))
                        if (r != null && !r.forceRenderingOff) { r.forceRenderingOff = true; s_hidden.Add(r); }

        if (env.m_psystems != null)
            foreach (var system in env.m_psystems)
                if (system != null && s_shadow.ContainsKey(system))
                    foreach (var r in RenderersOf(system))
                        if (r != null && r.forceRenderingOff) { r.forceRenderingOff = false; s_shown.Add(r); }

        var envObject = s_envObject(em);
        // The game's own storm object is hidden unless the far environment uses the same one.
        if (envObject == null || envObject == env.m_envObject) return;
        HideOwnStorm(envObject);
    }

    // Hides the game's own storm object and the flashes its strikes made.
    static void HideOwnStorm(GameObject ownObject)
    {
        Hide(RenderersOf(ownObject));
        // Flashes the game has destroyed are dropped first.
        s_flashes.RemoveAll(f => f == null);
        foreach (var flash in s_flashes)
        {
            if (WindowFlags.EnvGroups)
            {
                var parts = PartsOf(flash);
                foreach (var light in parts.Lights)
                    if (light != null && light.enabled && light.gameObject.activeInHierarchy)
                    {
                        light.enabled = false;
                        s_offLights.Add(light);
                    }
                foreach (var r in parts.Renderers)
                    if (r != null && !r.forceRenderingOff && r.gameObject.activeInHierarchy)
                    {
                        r.forceRenderingOff = true;
                        s_hidden.Add(r);
                    }
            }
            else
            {
                foreach (var light in flash.GetComponentsInChildren<Light>())
                    if (light.enabled)
                    {
                        light.enabled = false;
                        s_offLights.Add(light);
                    }
                Hide(flash.GetComponentsInChildren<Renderer>());
            }
        }
    }

    // One flash's lights and renderers, walked once.
    static Flash PartsOf(GameObject flash)
    {
        if (s_flashParts.TryGetValue(flash, out var parts)) return parts;
        if (s_flashParts.Count >= 64)
        {
            s_flashDrop.Clear();
            foreach (var key in s_flashParts.Keys)
                if (key == null) s_flashDrop.Add(key);
            foreach (var key in s_flashDrop) s_flashParts.Remove(key);
            if (s_flashParts.Count >= 64) s_flashParts.Clear();
        }
        return s_flashParts[flash] = new Flash
        {
            Lights = flash.GetComponentsInChildren<Light>(true),
            Renderers = flash.GetComponentsInChildren<Renderer>(true)
        };
    }

    /// <summary>
    /// Records only the renderers it turns off, so undoing restores exactly those.
    /// </summary>
    static void Hide(Renderer[] renderers)
    {
        foreach (var r in renderers)
            if (r != null && !r.forceRenderingOff)
            {
                r.forceRenderingOff = true;
                s_hidden.Add(r);
            }
    }

    // The flashes the game's own storm made during a strike.
    internal static void Struck(GameObject[] made)
    {
        if (!InStrike || made == null) return;
        s_flashes.RemoveAll(f => f == null);
        s_flashes.AddRange(made);
    }

    /// <summary>
    /// The list is taken once per object, inactive children included. Renderers added under the
    /// object later are not in it. Entries are removed only for destroyed clones.
    /// </summary>
    static Renderer[] RenderersOf(GameObject go)
    {
        if (!s_renderers.TryGetValue(go, out var renderers))
            s_renderers[go] = renderers = go.GetComponentsInChildren<Renderer>(true);
        return renderers;
    }

    // The shader wind rescaled from the game's environment to the far one.
    static void SetWind(EnvMan em, EnvSetup env)
    {
        var current = em.GetCurrentEnvironment();
        if (current == null || em.m_debugWind || current.m_windMin == env.m_windMin && current.m_windMax == env.m_windMax) return;
        s_windSet = true;
        s_wind1Value = Shader.GetGlobalVector(s_wind1);
        s_wind2Value = Shader.GetGlobalVector(s_wind2);
        s_windForceValue = Shader.GetGlobalVector(s_windForce);
        var wind1 = s_wind1Value;
        var wind2 = s_wind2Value;
        wind1.w = Rescale(wind1.w, current, env);
        wind2.w = Rescale(wind2.w, current, env);
        Shader.SetGlobalVector(s_wind1, wind1);
        Shader.SetGlobalVector(s_wind2, wind2);
        var intensity = em.GetWindIntensity();
        if (intensity > 0.0001f)
            Shader.SetGlobalVector(s_windForce, s_windForceValue * (Rescale(intensity, current, env) / intensity));
    }

    /// <summary>
    /// Maps w's place in the source range onto the target range, clamped to 0.05..1. For example,
    /// 0.35 in 0.1..0.6 is halfway, so a target of 0.5..1 gives 0.75. InverseLerp clamps, and it
    /// returns 0 when the source range is a single value, which gives to.m_windMin.
    /// </summary>
    internal static float Rescale(float w, EnvSetup from, EnvSetup to)
    {
        return Mathf.Clamp(Mathf.Lerp(to.m_windMin, to.m_windMax, Mathf.InverseLerp(from.m_windMin, from.m_windMax, w)), 0.05f, 1f);
    }

    // The mists under a system that follow the player, with their particle systems moved
    // to world space so they stay at the far place.
    static void FindMovers(GameObject go, Shadow s)
    {
        if (s.Follower != null) return;
        var found = new List<(Transform, ParticleSystem)>();
        foreach (var mist in go.GetComponentsInChildren<MistEmitter>(true))
            found.Add((mist.transform, mist.m_psystem));
        foreach (var mist in go.GetComponentsInChildren<ParticleMist>(true))
            found.Add((mist.transform, mist.GetComponent<ParticleSystem>()));
        foreach (var (t, ps) in found)
        {
            var follower = t.GetComponentInParent<FollowPlayer>();
            if (follower == null) continue;
            var mover = new Mover { T = t, Follower = follower, Local = t.localPosition };
            var systems = new HashSet<ParticleSystem>(t.GetComponentsInChildren<ParticleSystem>(true));
            if (ps != null) systems.Add(ps);
            foreach (var system in systems)
            {
                var main = system.main;
                mover.Systems.Add((system, main.simulationSpace, main.customSimulationSpace));
                main.simulationSpace = ParticleSystemSimulationSpace.World;
            }
            s.Movers.Add(mover);
        }
    }

    /// <summary>
    /// Puts back each mist's local position and each system's simulation space and custom space,
    /// skipping destroyed systems, then forgets the movers.
    /// </summary>
    static void ReleaseMovers(Shadow s)
    {
        foreach (var mover in s.Movers)
        {
            if (mover.T != null) mover.T.localPosition = mover.Local;
            foreach (var (system, space, custom) in mover.Systems)
            {
                if (system == null) continue;
                var main = system.main;
                main.simulationSpace = space;
                main.customSimulationSpace = custom;
            }
        }
        s.Movers.Clear();
    }

    // Keeps the weather systems of the far places running while they are seen.
    internal static void KeepFarWeather(List<(Vector3, Matrix4x4)> places)
    {
        var em = EnvMan.instance;
        if (em == null) return;
        var parity = FarFlags.WeatherParity;
        // Switching paths throws away all far weather, so the two paths never share shadows.
        if (parity != s_parityRuns)
        {
            ResetWeather(em);
            s_parityRuns = parity;
        }
        if (parity)
        {
            KeepPlaces(em, places);
            return;
        }

        var own = s_currentPSystems(em);
        s_wanted.Clear();
        foreach (var (place, toFar) in places)
        {
            var env = Pick(place);
            if (env == null) continue;
            WantStorm(em, env, toFar);
            if (env.m_psystems == null) continue;
            foreach (var system in env.m_psystems)
                if (system != null && (own == null || System.Array.IndexOf(own, system) < 0) && !s_wanted.ContainsKey(system))
                    s_wanted[system] = (env, toFar, place);
        }

        var now = Time.time;
        foreach (var pair in s_wanted)
        {
            if (!s_shadow.TryGetValue(pair.Key, out var shadow))
            {
                shadow = new Shadow
                {
                    Env = pair.Value.Item1,
                    ToFar = pair.Value.Item2,
                    Place = pair.Value.Item3,
                    Follower = pair.Key.GetComponent<FollowPlayer>()
                };
                s_shadow[pair.Key] = shadow;
                // Starts with a 15-second prewarm, since these systems were not emitting.
                StartShadow(pair.Key, shadow, true);
            }
            shadow.Env = pair.Value.Item1;
            shadow.ToFar = pair.Value.Item2;
            shadow.Place = pair.Value.Item3;
            // A shadow survives three seconds without being wanted before it is dropped below.
            shadow.Until = now + 3f;
        }
        UpdateStorms(em, now);
        TrackWet(em, places);

        s_drop.Clear();
        foreach (var pair in s_shadow)
            if (pair.Key == null || own != null && System.Array.IndexOf(own, pair.Key) >= 0 || now > pair.Value.Until)
                s_drop.Add(pair.Key);
        foreach (var go in s_drop)
        {
            // The game's own systems are left emitting; others are switched off at once.
            if (go != null) StopShadow(go, own != null && System.Array.IndexOf(own, go) >= 0);
            s_shadow.Remove(go);
        }
    }

    /// <summary>
    /// Hides the system's renderers, because they are shown only while a far view is swapped in. It
    /// collects the mist movers, moves every follower to the far place, and optionally switches the
    /// system on with a prewarm. Wind on active children is then rescaled to the far environment.
    /// </summary>
    static void StartShadow(GameObject go, Shadow s, bool start)
    {
        s.Until = Time.time + 3f;
        foreach (var r in RenderersOf(go))
            if (r != null) r.forceRenderingOff = true;
        FindMovers(go, s);
        if (s.Follower != null) PlaceAway(s.Follower);
        foreach (var mover in s.Movers) PlaceAway(mover.Follower);
        if (start) SwitchLikeGame(go, true, true);
        // GetComponentsInChildren without an argument skips inactive GlobalWind components.
        foreach (var wind in go.GetComponentsInChildren<GlobalWind>()) FarWind(wind);
    }

    // Moves a follower that runs a far system to the far place instead of the player.
    internal static void PlaceAway(FollowPlayer follower)
    {
        foreach (var shadow in s_shadow.Values)
            foreach (var mover in shadow.Movers)
                if (mover.Follower == follower && mover.T != null)
                {
                    var home = mover.T.parent != null ? mover.T.parent.TransformPoint(mover.Local) : mover.Local;
                    // A point already on the far side is left where it is, so it is not carried
                    // over twice.
                    mover.T.position = AlreadyThere(shadow, home) ? home : shadow.ToFar.MultiplyPoint3x4(home);
                }

        if (!s_shadow.TryGetValue(follower.gameObject, out var own) || own.Follower != follower) return;
        var t = follower.transform;
        // Skips the move when the follower already stands at the far place.
        if (AlreadyThere(own, t.position)) return;
        var pos = own.ToFar.MultiplyPoint3x4(t.position);
        if (follower.m_lockYPos) pos.y = t.position.y;
        if (pos.y > follower.m_maxYPos) pos.y = follower.m_maxYPos;
        t.position = pos;
    }

    // Whether a follower runs a far system at its far place, where PlaceAway keeps it.
    internal static bool PlacedAway(FollowPlayer follower)
    {
        if (s_shadow.TryGetValue(follower.gameObject, out var own) && own.Follower == follower) return true;
        foreach (var shadow in s_shadow.Values)
            foreach (var mover in shadow.Movers)
                if (mover.Follower == follower) return true;
        return false;
    }

    /// <summary>
    /// True when p is nearer the place than its carried point. For example, with the place at x
    /// 1000, p at x 990 is 10 away; carried by +1000 it would be 990 away, so p is already there.
    /// </summary>
    static bool AlreadyThere(Shadow s, Vector3 p)
    {
        return (p - s.Place).sqrMagnitude < (s.ToFar.MultiplyPoint3x4(p) - s.Place).sqrMagnitude;
    }

    // The wind a far system's particles feel, rescaled to its own environment.
    internal static void FarWind(GlobalWind gw)
    {
        if (FarWet.InContext) return;
        Shadow shadow = null;
        if (FarFlags.LinkScaling)
        {
            // With LinkScaling, the chain of ancestors is cached per component and the method
            // returns at once when no shadows exist.
            if (s_shadow.Count == 0) return;
            if (!s_windChain.TryGetValue(gw, out var chain))
            {
                s_chainScratch.Clear();
                for (var t = gw.transform; t != null; t = t.parent) s_chainScratch.Add(t.gameObject);
                chain = s_chainScratch.ToArray();
                // The cache is simply cleared once it holds 16384 chains.
                if (s_windChain.Count >= 16384) s_windChain.Clear();
                s_windChain[gw] = chain;
            }
            for (var i = 0; i < chain.Length && shadow == null; i++)
                s_shadow.TryGetValue(chain[i], out shadow);
        }
        else
        {
            for (var t = gw.transform; t != null && shadow == null; t = t.parent)
                s_shadow.TryGetValue(t.gameObject, out shadow);
        }

        var em = EnvMan.instance;
        var current = em != null ? em.GetCurrentEnvironment() : null;
        if (shadow?.Env == null || current == null || em.m_debugWind || !gw.TryGetComponent<ParticleSystem>(out var ps) || !ps.emission.enabled)
            return;

        var intensity = em.GetWindIntensity();
        var scaled = Rescale(intensity, current, shadow.Env);
        // Intensity 0.4 rescaled to 0.8 doubles the force before the component's multiplier.
        // Near-zero intensity leaves it unscaled.
        var force = em.GetWindForce() * (intensity > 0.0001f ? scaled / intensity : 1f) * gw.m_multiplier;
        if (gw.m_particleVelocity)
        {
            var velocity = ps.velocityOverLifetime;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = force.x;
            velocity.z = force.z;
        }
        if (gw.m_particleForce)
        {
            var forceModule = ps.forceOverLifetime;
            forceModule.space = ParticleSystemSimulationSpace.World;
            forceModule.x = force.x;
            forceModule.z = force.z;
        }
        if (gw.m_particleEmission)
        {
            var emission = ps.emission;
            emission.rateOverTimeMultiplier = Mathf.Lerp(gw.m_particleEmissionMin, gw.m_particleEmissionMax, scaled);
        }
    }

    // How wet each far place is, moving towards its environment at the game's pace.
    static void TrackWet(EnvMan em, List<(Vector3, Matrix4x4)> places)
    {
        var now = Time.time;
        var step = Time.deltaTime / Mathf.Max(0.01f, s_wetDuration(em));
        var parity = FarFlags.WeatherParity;
        foreach (var (place, _) in places)
        {
            var picked = Pick(place);
            var env = picked ?? em.GetCurrentEnvironment();
            if (env == null) continue;
            // With parity, a blending place's look copies its source's wet flag (see Mix), so the
            // target changes only when the blend ends.
            var target = (parity && picked != null ? LookOf(PlaceNear(place), picked) : env).m_isWet ? 1f : 0f;
            var index = -1;
            for (var i = 0; i < s_farWet.Count && index < 0; i++)
                if ((s_farWet[i].Item1 - place).sqrMagnitude < 1f) index = i;
            // A new entry starts from the game's current wetness when the place shows the game's
            // environment. With parity it starts from WetStart, otherwise from the target itself.
            var wet = index >= 0 ? s_farWet[index].Item2
                : picked == null ? Shader.GetGlobalFloat(s_wet)
                : parity ? WetStart(em, place, target) : target;
            wet = Mathf.MoveTowards(wet, target, step);
            if (index >= 0) s_farWet[index] = (place, wet, now);
            else s_farWet.Add((place, wet, now));
        }
        for (var i = s_farWet.Count - 1; i >= 0; i--)
            if (now - s_farWet[i].Item3 > 60f) s_farWet.RemoveAt(i);
    }

    /// <summary>
    /// Takes the nearest tracked entry within 400 m (160000 is 400 squared). Without one, it falls
    /// back to the environment's own wet flag as 1 or 0.
    /// </summary>
    static float WetAt(Vector3 pos, EnvSetup env)
    {
        var best = 160000f;
        var wet = env.m_isWet ? 1f : 0f;
        foreach (var (at, value, _) in s_farWet)
        {
            var distance = (at - pos).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                wet = value;
            }
        }
        return wet;
    }

    // The biome where the player stands while the camera was recently through a portal.
    internal static void PlayerBiome(ref Heightmap.Biome biome)
    {
        var system = PortalSystem.Instance;
        var player = Player.m_localPlayer;
        if (system == null || player == null || WorldGenerator.instance == null || !system.CameraThroughRecently) return;
        biome = WorldGenerator.instance.GetBiome(player.transform.position);
    }

    // The weather where the player stands while the camera was recently through a portal.
    internal static EnvSetup PlayerWeather()
    {
        var system = PortalSystem.Instance;
        var player = Player.m_localPlayer;
        if (system == null || player == null || !system.CameraThroughRecently) return null;
        if (!FarFlags.WeatherParity) return Pick(player.transform.position);
        var em = EnvMan.instance;
        if (em == null || !string.IsNullOrEmpty(s_forceEnv(em)) || s_envPeriod(em) == -1) return null;
        return Pick(player.transform.position, false);
    }

    /// <summary>
    /// Runs after EnvMan.SetEnv and rewrites EnvMan's static wet, cold and freezing flags from the
    /// player's weather. The night variants count only while EnvMan reports no day.
    /// </summary>
    internal static void PlayerFlags()
    {
        var env = PlayerWeather();
        if (env == null) return;
        var night = !EnvMan.IsDay();
        s_isWet.SetValue(null, env.m_isWet);
        s_isCold.SetValue(null, env.m_isCold || env.m_isColdAtNight & night);
        s_isFreezing.SetValue(null, env.m_isFreezing || env.m_isFreezingAtNight & night);
    }

    /// <summary>
    /// Prefix on QueueAmbientLoop that acts only while SetEnvironment runs, since Setting is set
    /// only then. Returning true lets the game queue the swapped clip and volume. Returning false
    /// skips it after stopping the loop, when the player's weather has no loop.
    /// </summary>
    internal static bool AmbientLoop(AudioMan audio, ref AudioClip clip, ref float vol)
    {
        var env = Setting != null ? PlayerWeather() : null;
        if (env == null) return true;
        if (env.m_ambientLoop == null)
        {
            audio.StopAmbientLoop();
            return false;
        }
        clip = env.m_ambientLoop;
        vol = env.m_ambientVol;
        return true;
    }

    /// <summary>
    /// Prefix on StopAmbientLoop. During an environment switch, a player weather with a loop gets
    /// that loop queued instead, and the game's stop is skipped.
    /// </summary>
    internal static bool AmbientStop(AudioMan audio)
    {
        var env = Setting != null ? PlayerWeather() : null;
        if (env?.m_ambientLoop == null) return true;
        audio.QueueAmbientLoop(env.m_ambientLoop, env.m_ambientVol);
        return false;
    }

    /// <summary>
    /// Tracks a far storm only when its environment object differs from the game's current one and
    /// has a Thunder component, inactive children included. A new storm first strikes after a
    /// random interval; each call carries it to the latest place and gives it three more seconds.
    /// </summary>
    static void WantStorm(EnvMan em, EnvSetup env, Matrix4x4 toFar)
    {
        if (env.m_envObject == null || env.m_envObject == s_envObject(em)) return;
        var thunder = env.m_envObject.GetComponentInChildren<Thunder>(true);
        if (thunder == null) return;
        if (!s_storms.TryGetValue(thunder, out var storm))
        {
            s_storms[thunder] = storm = new Storm
            {
                T = thunder,
                NextAt = Time.time + Random.Range(thunder.m_strikeIntervalMin, thunder.m_strikeIntervalMax)
            };
        }
        storm.ToFar = toFar;
        storm.Env = env;
        storm.Until = Time.time + 3f;
    }

    /// <summary>
    /// Removes the storms that StepStorm reports as over.
    /// </summary>
    static void UpdateStorms(EnvMan em, float now)
    {
        s_stormDrop.Clear();
        var player = Player.m_localPlayer;
        foreach (var storm in s_storms.Values)
            if (!StepStorm(em, storm, now, player) && storm.T != null)
                s_stormDrop.Add(storm.T);
        foreach (var thunder in s_stormDrop) s_storms.Remove(thunder);
    }

    // One step of a far storm: its thunder when due, and a new hidden flash around the
    // player's far position. False once the storm is over.
    static bool StepStorm(EnvMan em, Storm s, float now, Player p)
    {
        s.Flashes.RemoveAll(f => f == null);
        if (s.T == null || now > s.Until || s.T.gameObject == s_envObject(em)) return false;
        if (s.ThunderAt > 0f && now >= s.ThunderAt)
        {
            s.ThunderAt = -1f;
            // The inverse matrix carries the far flash point back to the near side, so the thunder
            // plays at the matching spot on the player's side.
            s.T.m_thunderEffect.Create(s.ToFar.inverse.MultiplyPoint3x4(s.FlashAt), Quaternion.identity, null, 1f, -1, default);
            LabFarThunders++;
        }
        // No strike is due, or no player exists; the storm stays alive either way.
        if (now < s.NextAt || p == null) return true;

        s.NextAt = now + Random.Range(s.T.m_strikeIntervalMin, s.T.m_strikeIntervalMax);
        var center = s.ToFar.MultiplyPoint3x4(p.transform.position);
        var angle = Random.value * Mathf.PI * 2f;
        var distance = Random.Range(s.T.m_flashDistanceMin, s.T.m_flashDistanceMax);
        // A random direction on the ground plane at a random distance, raised by the flash
        // altitude. For example, angle 0 points along +Z.
        var at = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance + Vector3.up * s.T.m_flashAltitude;
        // Each flash light is turned to face the far position of the player.
        var look = Quaternion.LookRotation((center - at).normalized);
        var made = s.T.m_flashEffect.Create(at, Quaternion.identity, null, 1f, -1, default);
        if (made == null) return true;
        LabFarFlashes++;
        s.FlashAt = at;
        s.ThunderAt = now + Random.Range(s.T.m_thunderDelayMin, s.T.m_thunderDelayMax);
        // Flashes are made dark, hidden and muted. ShowFlashes lights them only while a far view
        // with this environment is drawn.
        foreach (var flash in made)
        {
            foreach (var light in flash.GetComponentsInChildren<Light>())
            {
                light.transform.rotation = look;
                light.enabled = false;
            }
            foreach (var r in flash.GetComponentsInChildren<Renderer>()) r.forceRenderingOff = true;
            foreach (var source in flash.GetComponentsInChildren<AudioSource>()) source.mute = true;
            s.Flashes.Add(flash);
        }
        return true;
    }

    /// <summary>
    /// Shows the flashes of every storm tracked for this environment on the non-parity path.
    /// </summary>
    static void ShowStorms(EnvSetup env)
    {
        foreach (var storm in s_storms.Values)
            if (storm.Env == env) ShowFlashes(storm);
    }

    /// <summary>
    /// Mirrors HideOwnStorm. Lights and renderers it turns on are recorded in s_onLights and
    /// s_shown so the undo turns them back off. The EnvGroups branch uses the PartsOf cache and
    /// skips inactive objects.
    /// </summary>
    static void ShowFlashes(Storm s)
    {
        foreach (var flash in s.Flashes)
        {
            if (flash == null) continue;
            if (WindowFlags.EnvGroups)
            {
                var parts = PartsOf(flash);
                foreach (var light in parts.Lights)
                    if (light != null && !light.enabled && light.gameObject.activeInHierarchy)
                    {
                        light.enabled = true;
                        s_onLights.Add(light);
                        LabFlashesShown++;
                    }
                foreach (var r in parts.Renderers)
                    if (r != null && r.forceRenderingOff && r.gameObject.activeInHierarchy)
                    {
                        r.forceRenderingOff = false;
                        s_shown.Add(r);
                    }
            }
            else
            {
                foreach (var light in flash.GetComponentsInChildren<Light>())
                    if (!light.enabled)
                    {
                        light.enabled = true;
                        s_onLights.Add(light);
                        LabFlashesShown++;
                    }
                foreach (var r in flash.GetComponentsInChildren<Renderer>())
                    if (r.forceRenderingOff)
                    {
                        r.forceRenderingOff = false;
                        s_shown.Add(r);
                    }
            }
        }
    }

    /// <summary>
    /// Puts back the mists and shows the renderers again. A system the game does not run is
    /// switched off at once. One the game runs and that was fading has its emission turned back on,
    /// because Fade had turned it off.
    /// </summary>
    static void StopShadow(GameObject go, bool gameRunsIt)
    {
        if (s_shadow.TryGetValue(go, out var shadow)) ReleaseMovers(shadow);
        foreach (var r in RenderersOf(go))
            if (r != null) r.forceRenderingOff = false;
        if (!gameRunsIt)
        {
            SwitchLikeGame(go, false, true);
            return;
        }
        if (shadow != null && shadow.Fading) SwitchLikeGame(go, true, false);
    }

    // Turns a weather system on or off the way EnvMan does.
    static void SwitchLikeGame(GameObject go, bool enabled, bool instant)
    {
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
        {
            var emission = ps.emission;
            emission.enabled = enabled;
            if (instant && !enabled) ps.Clear();
            if (instant && enabled)
            {
                ps.Simulate(15f);
                ps.Play();
            }
        }
        var mist = go.GetComponentInChildren<MistEmitter>();
        if (mist != null) mist.enabled = enabled;
    }

    // Runs in place of EnvMan switching its weather systems; false when handled here.
    internal static bool GameSwitchesWeather(EnvMan em, GameObject[] psystems, bool enabled)
    {
        if (psystems == null) return true;
        // The game's instant-switch timer decides whether switching is immediate.
        var instant = s_instantTimer(em) > 0f;
        foreach (var system in psystems)
        {
            if (system == null) continue;
            if (enabled)
            {
                if (s_shadow.TryGetValue(system, out var running))
                {
                    StopShadow(system, true);
                    s_shadow.Remove(system);
                    running.Owner?.Shadows.Remove(running);
                }
                else
                {
                    // A system that is already emitting is not prewarmed again.
                    SwitchLikeGame(system, true, instant && !Emitting(system));
                }
            }
            else if (Setting?.m_psystems == null || System.Array.IndexOf(Setting.m_psystems, system) < 0)
            {
                // With parity, a system handed to a place that still exists is adopted by that
                // place.
                if (FarFlags.WeatherParity && s_handTo.TryGetValue(system, out var place) && s_places.Contains(place))
                {
                    if (!s_shadow.ContainsKey(system)) Adopt(place, system);
                }
                else if (s_wanted.TryGetValue(system, out var wanted))
                {
                    if (!s_shadow.ContainsKey(system))
                    {
                        var shadow = new Shadow
                        {
                            Env = wanted.Item1,
                            ToFar = wanted.Item2,
                            Place = wanted.Item3,
                            Follower = system.GetComponent<FollowPlayer>()
                        };
                        s_shadow[system] = shadow;
                        // Started without a restart, because the system is still emitting from the
                        // game's use.
                        StartShadow(system, shadow, false);
                    }
                }
                else
                {
                    SwitchLikeGame(system, false, instant);
                }
            }
        }
        return false;
    }

    static bool Emitting(GameObject go)
    {
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
            if (ps.emission.enabled && ps.particleCount > 0) return true;
        return false;
    }

    // The game's own wind carried over into the environment it switched to at once.
    static void WindArrives(EnvMan em, EnvSetup from, EnvSetup to)
    {
        if (from == null || to == null || em.m_debugWind || from.m_windMin == to.m_windMin && from.m_windMax == to.m_windMax) return;
        var dir1 = s_windDir1(em);
        var dir2 = s_windDir2(em);
        var wind = s_windNow(em);
        dir1.w = Mathf.Clamp(Rescale(dir1.w, from, to), 0.05f, 1f);
        dir2.w = Mathf.Clamp(Rescale(dir2.w, from, to), 0.05f, 1f);
        wind.w = Rescale(wind.w, from, to);
        s_windDir1(em) = dir1;
        s_windDir2(em) = dir2;
        s_windNow(em) = wind;
        s_updateWindTransition(em, 0f);
    }

    // Applies an environment's lighting the way EnvMan.SetEnv does, with the game's weights.
    static void Set(EnvMan em, EnvSetup env, float wet)
    {
        var light = em.m_dirLight;
        var clouds = em.m_clouds != null ? em.m_clouds.sharedMaterial : null;
        float day = s_day, night = s_night, morning = s_morning, evening = s_evening;
        light.transform.rotation = Quaternion.Euler(-90f + env.m_sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(-90f + 360f * s_smoothDay(em), 0f, 0f);
        // Taken before the night flip, as in Compute.
        var skyDir = -light.transform.forward;
        light.intensity = env.m_lightIntensityDay * day + env.m_lightIntensityNight * night;
        if (night > 0f) light.transform.rotation *= Quaternion.Euler(180f, 0f, 0f);
        var sun = env.m_sunColorNight * night;
        if (day > 0f) sun += env.m_sunColorDay * day + env.m_sunColorMorning * morning + env.m_sunColorEvening * evening;
        light.color = sun;
        var fog = env.m_fogColorNight * night + env.m_fogColorDay * day + env.m_fogColorMorning * morning + env.m_fogColorEvening * evening;
        RenderSettings.fogColor = fog;
        var sunFog = env.m_fogColorSunNight * night;
        if (day > 0f) sunFog += env.m_fogColorSunDay * day + env.m_fogColorSunMorning * morning + env.m_fogColorSunEvening * evening;
        sunFog = Color.Lerp(fog, sunFog, Mathf.Clamp01(Mathf.Max(night, day) * 3f));
        RenderSettings.fogDensity = env.m_fogDensityNight * night + env.m_fogDensityDay * day + env.m_fogDensityMorning * morning + env.m_fogDensityEvening * evening;
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, day);
        if (clouds != null)
        {
            clouds.SetFloat(s_rain, env.m_rainCloudAlpha);
            clouds.SetFloat(s_opacity, env.m_cloudOpacityDay * day + env.m_cloudOpacityEvening * evening + env.m_cloudOpacityMorning * morning + env.m_cloudOpacityNight * night);
        }
        Shader.SetGlobalVector(s_skyboxSunDir, skyDir);
        // Taken after the night flip, so the shaders get the direction the light actually shines.
        Shader.SetGlobalVector(s_sunDir, -light.transform.forward);
        Shader.SetGlobalColor(s_sunFogColor, sunFog);
        Shader.SetGlobalColor(s_sunColor, light.color * light.intensity);
        Shader.SetGlobalColor(s_ambientColor, RenderSettings.ambientLight);
        Shader.SetGlobalFloat(s_wet, wet);
        Shader.SetGlobalFloat(s_aurora, env.m_auroraIntensityDay * day + env.m_auroraIntensityEvening * evening + env.m_auroraIntensityMorning * morning + env.m_auroraIntensityNight * night);
        LabLastSet = LabState(em);
    }

    /// <summary>
    /// The setup last applied, a place's blend included. It is null after a restore or when nothing
    /// far is applied.
    /// </summary>
    internal static EnvSetup Applied { get; private set; }

    /// <summary>
    /// The ambient occlusion tint as it is, with intensity weighted by the captured day, evening,
    /// night and morning weights.
    /// </summary>
    internal static void AoOf(EnvSetup env, out Color tint, out float intensity)
    {
        tint = env.m_ambientOcclusionColor;
        intensity = env.m_aoIntensityDay * s_day + env.m_aoIntensityEvening * s_evening + env.m_aoIntensityNight * s_night + env.m_aoIntensityMorning * s_morning;
    }

    internal static string GameEnvName => EnvMan.instance != null && s_current(EnvMan.instance) is { } env ? env.m_name : null;

    // Whether a far storm with this environment still has a flash.
    internal static bool FarFlashing(EnvSetup env)
    {
        // Checks both the non-parity storms and the per-place storms. It returns false at once
        // when neither exists.
        if (env == null || s_storms.Count == 0 && s_places.Count == 0) return false;
        foreach (var s in s_storms.Values)
            if (s.Env == env && Flashing(s))
                return true;
        for (var i = 0; i < s_places.Count; i++)
            if (s_places[i].Storm is { } s && s.Env == env && Flashing(s))
                return true;
        return false;
    }

    static bool Flashing(Storm s)
    {
        for (var i = 0; i < s.Flashes.Count; i++)
            if (s.Flashes[i] != null) return true;
        return false;
    }

    // Whether a flash of the game's own storm is still there.
    internal static bool OwnFlashing
    {
        get
        {
            for (var i = 0; i < s_flashes.Count; i++)
                if (s_flashes[i] != null) return true;
            return false;
        }
    }

    /// <summary>
    /// One line of the live light, fog, shader and weight values for the laboratory.
    /// </summary>
    internal static string LabState(EnvMan em)
    {
        var light = em.m_dirLight;
        return $"light rot {light.transform.rotation.eulerAngles:F0} int {light.intensity:0.00} col {light.color} " +
            $"fog {RenderSettings.fogColor} dens {RenderSettings.fogDensity:0.0000} amb {RenderSettings.ambientLight} " +
            $"sunfog {Shader.GetGlobalColor(s_sunFogColor)} sunCol {Shader.GetGlobalColor(s_sunColor)} " +
            $"wet {Shader.GetGlobalFloat(s_wet):0.0} weights d{s_day:0.00} n{s_night:0.00} m{s_morning:0.00} e{s_evening:0.00} " +
            $"smooth {s_smoothDay(em):0.000} current {s_current(em)?.m_name} int {s_current(em)?.m_lightIntensityDay:0.00} next {s_next(em)?.m_name ?? "-"}";
    }

    /// <summary>
    /// RestoreOne undoes the ApplyOne path and EndGrouped the grouped one. Each returns at once
    /// when its path did nothing.
    /// </summary>
    internal static void Restore() { RestoreOne(); EndGrouped(); }

    /// <summary>
    /// Undoes the renderer and light toggles and the wind before the lighting. If EnvMan or its
    /// light is gone, only those are restored.
    /// </summary>
    static void RestoreOne()
    {
        if (!s_applied) return;
        s_applied = false;
        LabApplied = null; Applied = null;
        AuroraBack();
        foreach (var r in s_hidden)
            if (r != null) r.forceRenderingOff = false;
        s_hidden.Clear();
        foreach (var r in s_shown)
            if (r != null) r.forceRenderingOff = true;
        s_shown.Clear();
        foreach (var l in s_offLights)
            if (l != null) l.enabled = true;
        s_offLights.Clear();
        foreach (var l in s_onLights)
            if (l != null) l.enabled = false;
        s_onLights.Clear();
        if (s_windSet)
        {
            s_windSet = false;
            Shader.SetGlobalVector(s_wind1, s_wind1Value);
            Shader.SetGlobalVector(s_wind2, s_wind2Value);
            Shader.SetGlobalVector(s_windForce, s_windForceValue);
        }
        var em = EnvMan.instance;
        if (em == null || em.m_dirLight == null) return;
        var light = em.m_dirLight;
        light.transform.rotation = s_lightRot;
        light.intensity = s_lightIntensity;
        light.color = s_lightColor;
        RenderSettings.fogColor = s_fogColor;
        RenderSettings.fogDensity = s_fogDensity;
        RenderSettings.ambientLight = s_ambient;
        var clouds = em.m_clouds != null ? em.m_clouds.sharedMaterial : null;
        if (clouds != null)
        {
            clouds.SetFloat(s_rain, s_rainValue);
            clouds.SetFloat(s_opacity, s_opacityValue);
        }
        Shader.SetGlobalVector(s_skyboxSunDir, s_skyDir);
        Shader.SetGlobalVector(s_sunDir, s_sunDirValue);
        Shader.SetGlobalColor(s_sunFogColor, s_sunFog);
        Shader.SetGlobalColor(s_sunColor, s_sunCol);
        Shader.SetGlobalColor(s_ambientColor, s_ambientGlobal);
        Shader.SetGlobalFloat(s_wet, s_wetValue);
        Shader.SetGlobalFloat(s_aurora, s_auroraValue);
    }

    // After the player came through, the game switches to the new place's weather at once.
    internal static void Arrived(Vector3 camPos)
    {
        var em = EnvMan.instance;
        // Skipped while far values are applied or a group is open, since the game's state is then
        // overwritten.
        if (em == null || s_applied || AreaRenderState.Open || !s_have || em.m_dirLight == null) return;
        var env = Pick(camPos);
        if (env == null) return;
        // Makes EnvMan update for the current time and biome with no transition, re-light with the
        // captured weights, and carry its wind over. A failure is logged and the far lighting is
        // still set.
        em.ForceInstantEnvironmentSwitch();
        try
        {
            var before = em.GetCurrentEnvironment();
            s_updateEnvironment(em, (long)ZNet.instance.GetTimeSeconds(), s_getBiome(em));
            s_interpolate(em, 0f);
            var after = em.GetCurrentEnvironment();
            if (after != null) s_setEnv(em, after, s_day, s_night, s_morning, s_evening, 0f);
            WindArrives(em, before, after);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Could not switch the weather at once: " + e.Message);
        }
        Set(em, env, WetAt(camPos, env));
    }

    /// <summary>
    /// The parity path. Each place within 1 m of a known one reuses it, otherwise a new one is
    /// created; a place already updated this frame is skipped. Unseen places keep blending and end
    /// their shadows. Storms are stepped, and places unseen for 10 seconds with no shadows or storm
    /// are removed. The counts feed s_placeStates, which gates place lookups in Pick, EnvAt and
    /// LocalWeather.
    /// </summary>
    static void KeepPlaces(EnvMan em, List<(Vector3, Matrix4x4)> places)
    {
        var now = Time.time;
        var frame = Time.frameCount;
        var own = s_currentPSystems(em);
        var ownObject = s_envObject(em);
        s_wanted.Clear();
        s_handTo.Clear();
        var net = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        // Same period as Pick, or 0 when the duration is not positive.
        var period = em.m_environmentDuration > 0 ? (long)net / em.m_environmentDuration : 0L;
        foreach (var (at, toFar) in places)
        {
            var pl = PlaceAt(at);
            if (pl == null)
            {
                pl = new Place { At = at };
                s_places.Add(pl);
            }
            else if (pl.Frame == frame)
            {
                continue;
            }
            // Watched means the place was also seen within the last second; it is judged before
            // SeenAt moves.
            pl.Watched = now - pl.SeenAt < 1f;
            pl.SeenAt = now;
            pl.Frame = frame;
            pl.ToFar = toFar;
            UpdatePlace(em, pl, now, net, period, own, ownObject);
        }

        var player = Player.m_localPlayer;
        int states = 0, overrides = 0, sheltered = 0;
        for (var i = s_places.Count - 1; i >= 0; i--)
        {
            var pl = s_places[i];
            if (pl.Frame != frame) KeepUnseen(em, pl, now, own);
            if (pl.Storm != null && !StepStorm(em, pl.Storm, now, player)) pl.Storm = null;
            if (now - pl.SeenAt > 10f && pl.Shadows.Count == 0 && pl.Storm == null)
            {
                s_places.RemoveAt(i);
                continue;
            }
            if (pl.Override != null || pl.From != null) states++;
            if (pl.Override != null) overrides++;
            // Counts places whose outside-only systems are kept off by shelter.
            if (pl.Systems != null && pl.Systems.m_psystems != null && !pl.Running) sheltered++;
        }
        s_placeStates = states;
        LabPlaceOverrides = overrides;
        LabPlaceSheltered = sheltered;
        KeepClones(now);
        TrackWet(em, places);
    }

    /// <summary>
    /// Refreshes shelter and overrides, at most ChecksPerFrame places a frame and each at most once
    /// a second; a new place (CheckAt 0) is always checked. A change of target may start a blend.
    /// The running systems then become shadows or hand-offs; shadows no longer wanted fade, then
    /// end. Finally, the place's storm is kept.
    /// </summary>
    static void UpdatePlace(EnvMan em, Place pl, float now, double net, long period, GameObject[] own, GameObject ownObject)
    {
        var frame = Time.frameCount;
        if (frame != s_checkFrame)
        {
            s_checkFrame = frame;
            s_checks = 0;
        }
        // For example, with five places due in one frame, two are checked now and the rest in
        // later frames.
        if (now >= pl.CheckAt && (pl.CheckAt == 0f || s_checks < ChecksPerFrame))
        {
            s_checks++;
            pl.CheckAt = now + 1f;
            var point = FarPointOf(pl);
            Cover.GetCoverForPoint(point, out var cover, out var underRoof, 0.5f);
            // Sheltered needs cover of at least 0.8 and a roof.
            pl.Sheltered = cover >= 0.8f && underRoof;
            try
            {
                pl.Override = OverrideAt(em, point);
            }
            catch (System.Exception e)
            {
                pl.Override = null;
                if (!s_overrideWarned)
                {
                    s_overrideWarned = true;
                    Plugin.Log.LogWarning("Could not read the environment overrides at a far place: " + e.Message);
                }
            }
        }

        var duration = Mathf.Max(0.01f, em.m_transitionDuration);
        var target = pl.Override ?? ZonePick(em, pl.At, period);
        if (target != pl.Target)
        {
            // A watched place blends from its previous target. An unwatched one blends only on a
            // new period without an override, from the previous period's pick. A blend starts only
            // while the period is younger than the transition. For example, 6 seconds into a
            // 15-second transition, BlendAt is set 6 seconds back and T starts at 0.4.
            var newPeriod = pl.Period != period;
            var into = newPeriod ? Mathf.Max(0f, (float)(net - (double)period * em.m_environmentDuration)) : 0f;
            var from = pl.Watched ? pl.Target : newPeriod && pl.Override == null ? PickNowInner(em, pl.At, period - 1) : null;
            if (from != null && target != null && from != target && into < duration)
            {
                pl.From = from;
                pl.BlendAt = now - into;
                LabPlaceBlends++;
            }
            else
            {
                pl.From = null;
            }
            pl.Target = target;
        }
        pl.Period = period;
        StepBlend(pl, now, duration);

        // While blending, the systems of the old environment keep running until the blend ends.
        var systems = pl.From ?? pl.Target;
        // Starting is true only on the frame the running systems change on a watched place, so its
        // new shadows are not prefilled and grow in visibly. Unwatched places get a 15-second
        // fill.
        pl.Starting = false;
        if (systems != pl.Systems)
        {
            pl.Starting = pl.Watched;
            pl.Systems = systems;
            // Outside-only systems start only when unsheltered. Running is set false only when the
            // systems change, so shelter found later does not stop them.
            pl.Running = systems != null && (!systems.m_psystemsOutsideOnly || !pl.Sheltered);
        }
        else if (!pl.Running && systems != null && !pl.Sheltered)
        {
            pl.Running = true;
            pl.Starting = pl.Watched;
        }

        var wanted = pl.Running ? systems.m_psystems : null;
        foreach (var shadow in pl.Shadows) shadow.Wanted = false;
        if (wanted != null)
        {
            foreach (var system in wanted)
            {
                if (system == null) continue;
                // The game already runs this system; it is recorded so GameSwitchesWeather hands
                // it to this place when the game turns it off.
                if (own != null && System.Array.IndexOf(own, system) >= 0)
                {
                    if (!s_handTo.ContainsKey(system)) s_handTo[system] = pl;
                    continue;
                }
                // A null result means no clone could be had, and this place goes without that
                // system.
                var shadow = ShadowOf(pl, system) ?? StartInstance(pl, system, !pl.Starting);
                if (shadow == null) continue;
                if (shadow.Fading) Revive(shadow);
                shadow.Wanted = true;
                shadow.Until = now + 3f;
                shadow.Env = systems;
                shadow.ToFar = pl.ToFar;
                shadow.Place = pl.At;
            }
        }
        for (var i = pl.Shadows.Count - 1; i >= 0; i--)
        {
            var shadow = pl.Shadows[i];
            if (shadow.Wanted) continue;
            // An unwanted shadow ends at once if destroyed or if the game runs its original.
            // Otherwise it fades, and it ends after FadeMax or when no particles are left.
            if (shadow.Go == null || own != null && System.Array.IndexOf(own, shadow.Original) >= 0) EndShadow(shadow, own);
            else if (!shadow.Fading) Fade(shadow, now);
            else if (now > shadow.FadeUntil || !Alive(shadow)) EndShadow(shadow, own);
        }

        // The game's own environment object is skipped, since its storm is the game's.
        var thunder = systems != null && systems.m_envObject != null && systems.m_envObject != ownObject
            ? systems.m_envObject.GetComponentInChildren<Thunder>(true) : null;
        if (thunder == null) return;
        if (pl.Storm == null || pl.Storm.T != thunder)
            pl.Storm = new Storm { T = thunder, NextAt = now + Random.Range(thunder.m_strikeIntervalMin, thunder.m_strikeIntervalMax) };
        pl.Storm.ToFar = pl.ToFar;
        pl.Storm.Env = systems;
        pl.Storm.Until = now + 3f;
    }

    /// <summary>
    /// T is the elapsed share of the transition. For example, 4 seconds into a 10-second transition
    /// gives 0.4. The Mix setup is cloned from From once per source and re-mixed each step; the
    /// blend ends at 1, or when there is no target.
    /// </summary>
    static void StepBlend(Place pl, float now, float duration)
    {
        if (pl.From == null) return;
        pl.T = Mathf.Clamp01((now - pl.BlendAt) / duration);
        if (pl.T >= 1f || pl.Target == null)
        {
            EndBlend(pl);
            return;
        }
        if (pl.Mix == null || pl.MixFrom != pl.From)
        {
            pl.Mix = pl.From.Clone();
            pl.MixFrom = pl.From;
        }
        Mix(pl.Mix, pl.From, pl.Target, pl.T);
    }

    /// <summary>
    /// A last mix with the target on both sides leaves Mix equal to the target, flags included.
    /// Clearing From makes LookOf return the environment itself.
    /// </summary>
    static void EndBlend(Place pl)
    {
        if (pl.Mix != null && pl.Target != null) Mix(pl.Mix, pl.Target, pl.Target, 1f);
        pl.From = null;
        pl.T = 1f;
    }

    /// <summary>
    /// Keeps an unseen place's blend moving. It ends all its shadows after 3 seconds unseen, and
    /// ends destroyed or finished fading ones sooner.
    /// </summary>
    static void KeepUnseen(EnvMan em, Place pl, float now, GameObject[] own)
    {
        StepBlend(pl, now, Mathf.Max(0.01f, em.m_transitionDuration));
        var gone = now - pl.SeenAt > 3f;
        for (var i = pl.Shadows.Count - 1; i >= 0; i--)
        {
            var shadow = pl.Shadows[i];
            if (gone || shadow.Go == null || shadow.Fading && (now > shadow.FadeUntil || !Alive(shadow)))
                EndShadow(shadow, own);
        }
    }

    // Two environments blended into one, the flags taken from the nearer one.
    static void Mix(EnvSetup mix, EnvSetup a, EnvSetup b, float t)
    {
        // The name always comes from b and the wet flag always from a, so wetness changes only
        // when the blend ends. At t 0.5 or more, the other flags come from b. Fields not listed
        // keep the values cloned from the source.
        mix.m_name = b.m_name;
        mix.m_isWet = a.m_isWet;
        var near = t >= 0.5f ? b : a;
        mix.m_isFreezingAtNight = near.m_isFreezingAtNight;
        mix.m_isFreezing = near.m_isFreezing;
        mix.m_isCold = near.m_isCold;
        mix.m_isColdAtNight = near.m_isColdAtNight;
        mix.m_alwaysDark = near.m_alwaysDark;
        mix.m_snowBuildup = Mathf.Lerp(a.m_snowBuildup, b.m_snowBuildup, t);
        mix.m_ambColorDay = Color.Lerp(a.m_ambColorDay, b.m_ambColorDay, t);
        mix.m_ambColorNight = Color.Lerp(a.m_ambColorNight, b.m_ambColorNight, t);
        mix.m_fogColorDay = Color.Lerp(a.m_fogColorDay, b.m_fogColorDay, t);
        mix.m_fogColorEvening = Color.Lerp(a.m_fogColorEvening, b.m_fogColorEvening, t);
        mix.m_fogColorMorning = Color.Lerp(a.m_fogColorMorning, b.m_fogColorMorning, t);
        mix.m_fogColorNight = Color.Lerp(a.m_fogColorNight, b.m_fogColorNight, t);
        mix.m_fogColorSunDay = Color.Lerp(a.m_fogColorSunDay, b.m_fogColorSunDay, t);
        mix.m_fogColorSunEvening = Color.Lerp(a.m_fogColorSunEvening, b.m_fogColorSunEvening, t);
        mix.m_fogColorSunMorning = Color.Lerp(a.m_fogColorSunMorning, b.m_fogColorSunMorning, t);
        mix.m_fogColorSunNight = Color.Lerp(a.m_fogColorSunNight, b.m_fogColorSunNight, t);
        mix.m_fogDensityDay = Mathf.Lerp(a.m_fogDensityDay, b.m_fogDensityDay, t);
        mix.m_fogDensityEvening = Mathf.Lerp(a.m_fogDensityEvening, b.m_fogDensityEvening, t);
        mix.m_fogDensityMorning = Mathf.Lerp(a.m_fogDensityMorning, b.m_fogDensityMorning, t);
        mix.m_fogDensityNight = Mathf.Lerp(a.m_fogDensityNight, b.m_fogDensityNight, t);
        mix.m_sunColorDay = Color.Lerp(a.m_sunColorDay, b.m_sunColorDay, t);
        mix.m_sunColorEvening = Color.Lerp(a.m_sunColorEvening, b.m_sunColorEvening, t);
        mix.m_sunColorMorning = Color.Lerp(a.m_sunColorMorning, b.m_sunColorMorning, t);
        mix.m_sunColorNight = Color.Lerp(a.m_sunColorNight, b.m_sunColorNight, t);
        mix.m_auroraIntensityDay = Mathf.Lerp(a.m_auroraIntensityDay, b.m_auroraIntensityDay, t);
        mix.m_auroraIntensityEvening = Mathf.Lerp(a.m_auroraIntensityEvening, b.m_auroraIntensityEvening, t);
        mix.m_auroraIntensityMorning = Mathf.Lerp(a.m_auroraIntensityMorning, b.m_auroraIntensityMorning, t);
        mix.m_auroraIntensityNight = Mathf.Lerp(a.m_auroraIntensityNight, b.m_auroraIntensityNight, t);
        mix.m_lightIntensityDay = Mathf.Lerp(a.m_lightIntensityDay, b.m_lightIntensityDay, t);
        mix.m_lightIntensityNight = Mathf.Lerp(a.m_lightIntensityNight, b.m_lightIntensityNight, t);
        mix.m_sunAngle = Mathf.Lerp(a.m_sunAngle, b.m_sunAngle, t);
        mix.m_windMin = Mathf.Lerp(a.m_windMin, b.m_windMin, t);
        mix.m_windMax = Mathf.Lerp(a.m_windMax, b.m_windMax, t);
        mix.m_rainCloudAlpha = Mathf.Lerp(a.m_rainCloudAlpha, b.m_rainCloudAlpha, t);
        mix.m_cloudOpacityDay = Mathf.Lerp(a.m_cloudOpacityDay, b.m_cloudOpacityDay, t);
        mix.m_cloudOpacityNight = Mathf.Lerp(a.m_cloudOpacityNight, b.m_cloudOpacityNight, t);
        mix.m_cloudOpacityEvening = Mathf.Lerp(a.m_cloudOpacityEvening, b.m_cloudOpacityEvening, t);
        mix.m_cloudOpacityMorning = Mathf.Lerp(a.m_cloudOpacityMorning, b.m_cloudOpacityMorning, t);
        mix.m_ambientOcclusionColor = Color.Lerp(a.m_ambientOcclusionColor, b.m_ambientOcclusionColor, t);
        mix.m_aoIntensityDay = Mathf.Lerp(a.m_aoIntensityDay, b.m_aoIntensityDay, t);
        mix.m_aoIntensityMorning = Mathf.Lerp(a.m_aoIntensityMorning, b.m_aoIntensityMorning, t);
        mix.m_aoIntensityEvening = Mathf.Lerp(a.m_aoIntensityEvening, b.m_aoIntensityEvening, t);
        mix.m_aoIntensityNight = Mathf.Lerp(a.m_aoIntensityNight, b.m_aoIntensityNight, t);
    }

    // What a place shows for an environment: its blend while it fades into it.
    static EnvSetup LookOf(Place pl, EnvSetup env)
    {
        if (pl == null || pl.From == null || pl.Target != env || pl.Mix == null) return env;
        return pl.Mix;
    }

    /// <summary>
    /// A place is matched within 1 m, the same tolerance TrackWet uses.
    /// </summary>
    static Place PlaceAt(Vector3 at)
    {
        for (var i = 0; i < s_places.Count; i++)
            if ((s_places[i].At - at).sqrMagnitude < 1f) return s_places[i];
        return null;
    }

    /// <summary>
    /// Prefers the place the portal system reports it is rendering, then the place nearest the
    /// camera.
    /// </summary>
    static Place ViewPlace(Vector3 camPos)
    {
        var system = PortalSystem.Instance;
        var place = system != null && system.RenderingPlace(out var at) ? PlaceAt(at) : null;
        return place ?? PlaceNear(camPos);
    }

    /// <summary>
    /// Only places within 400 m count (160000 is 400 squared); null when none is that close.
    /// </summary>
    static Place PlaceNear(Vector3 pos)
    {
        Place nearest = null;
        var best = 160000f;
        for (var i = 0; i < s_places.Count; i++)
        {
            var distance = (s_places[i].At - pos).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                nearest = s_places[i];
            }
        }
        return nearest;
    }

    // Where the player would stand at the far place.
    static Vector3 FarPointOf(Place pl)
    {
        var player = Player.m_localPlayer;
        if (player == null) return pl.At + Vector3.up;
        return pl.ToFar.MultiplyPoint3x4(player.GetCenterPoint());
    }

    // The environment zones, events and persistent events force at a far point.
    static EnvSetup OverrideAt(EnvMan em, Vector3 point)
    {
        if (WorldGenerator.instance == null) return null;
        string forced = null;
        string zoned = null;
        // The array holds 32 hits; further overlaps are not seen.
        var hits = Physics.OverlapSphereNonAlloc(point, 0.1f, s_zoneHits, -1, QueryTriggerInteraction.Collide);
        for (var i = 0; i < hits; i++)
        {
            var hit = s_zoneHits[i];
            if (hit == null || !hit.isTrigger || !hit.TryGetComponent<EnvZone>(out var zone) || string.IsNullOrEmpty(zone.m_environment)) continue;
            if (zone.m_force) forced ??= zone.m_environment;
            else zoned ??= zone.m_environment;
        }
        if (forced != null && string.IsNullOrEmpty(em.m_debugEnv)) return s_getEnv(em, forced);

        var name = EventEnvAt(point);
        if (name == null)
        {
            foreach (var ab in WorldGenerator.instance.GetBiomeSector(point, false).AltBiomes)
                if (!string.IsNullOrEmpty(ab.m_forceEnvironment)) return null;
            name = PersistentEnvAt(point) ?? zoned;
        }
        if (name == null) return null;
        return s_getEnv(em, name);
    }

    /// <summary>
    /// A forced event counts at any distance. A random event counts only within its range and at
    /// heights up to 3000. Either way, the event's biome mask must include the point's biome.
    /// </summary>
    static string EventEnvAt(Vector3 point)
    {
        var events = RandEventSystem.instance;
        if (events == null) return null;
        var ev = s_forcedEvent(events);
        if (ev == null)
        {
            ev = s_randomEvent(events);
            if (ev != null && (point.y > 3000f || Utils.DistanceXZ(point, ev.m_pos) >= ev.m_eventRange)) ev = null;
        }
        if (ev == null || string.IsNullOrEmpty(ev.m_forceEnvironment) || (WorldGenerator.instance.GetBiome(point) & ev.m_biome) == Heightmap.Biome.None)
            return null;
        return ev.m_forceEnvironment;
    }

    /// <summary>
    /// The first active persistent event whose radius holds the point supplies the override, even
    /// if it returns none.
    /// </summary>
    static string PersistentEnvAt(Vector3 point)
    {
        var events = PersistentEventSystem.instance;
        if (events == null || events.m_activePersistentEvents?.list == null) return null;
        foreach (var ev in events.m_activePersistentEvents.list)
            if ((ev.position - point).sqrMagnitude < ev.radius * ev.radius)
                return ev.Source.GetEnvironmentOverride(point);
        return null;
    }

    // How wet a place newly seen already is: the previous period's wetness moved towards
    // the current one for the time this period has run.
    static float WetStart(EnvMan em, Vector3 place, float target)
    {
        // Without a period to measure, the target itself is used. For example, a dry previous
        // period, a wet target, 5 seconds into the period and a 10-second wet transition give 0.5.
        if (ZNet.instance == null || em.m_environmentDuration <= 0) return target;
        var net = ZNet.instance.GetTimeSeconds();
        var period = (long)net / em.m_environmentDuration;
        var before = PickNowInner(em, place, period - 1);
        var start = before != null && before.m_isWet ? 1f : 0f;
        var into = Mathf.Max(0f, (float)(net - (double)period * em.m_environmentDuration));
        return Mathf.MoveTowards(start, target, into / Mathf.Max(0.01f, s_wetDuration(em)));
    }

    // Whether a place's weather systems differ from what the game runs.
    static bool PlaceDiffers(EnvMan em, Place pl)
    {
        // Any running far shadow or pending storm flash makes the place differ.
        if (pl.Shadows.Count > 0 || pl.Storm != null && pl.Storm.Flashes.Count > 0) return true;
        var envObject = s_envObject(em);
        // The game's storm object differs unless the place's systems use the same one.
        if (envObject != null && (pl.Systems == null || envObject != pl.Systems.m_envObject)) return true;
        var running = pl.Running && pl.Systems != null ? pl.Systems.m_psystems : null;
        // Compared by array reference, as SwapWeather does.
        return s_currentPSystems(em) != running;
    }

    // Shows a place's own weather in place of the game's.
    static void SwapPlace(EnvMan em, EnvSetup env, Place pl)
    {
        // Without a place, this falls back to the per-environment swap.
        if (pl == null)
        {
            if (env != null) SwapWeather(em, env);
            return;
        }
        // Shows the place's storm flashes, hides the game's systems that the place does not run,
        // and shows the place's own shadows. Each change is recorded for the undo.
        if (pl.Storm != null) ShowFlashes(pl.Storm);

        var current = s_currentPSystems(em);
        var systems = pl.Systems;
        var running = pl.Running && systems != null ? systems.m_psystems : null;
        if (current != null && current != running)
            foreach (var system in current)
                if (system != null && (running == null || System.Array.IndexOf(running, system) < 0))
                    Hide(RenderersOf(system));

        foreach (var shadow in pl.Shadows)
            if (shadow.Go != null) ShowShadow(shadow.Go);

        // Shows place systems that run as shadows without belonging to this place, such as ones
        // started for another view.
        if (running != null)
            foreach (var system in running)
                if (system != null && (current == null || System.Array.IndexOf(current, system) < 0)
                    && ShadowOf(pl, system) == null && s_shadow.ContainsKey(system))
                    ShowShadow(system);

        var envObject = s_envObject(em);
        // The game's storm is hidden unless the place's systems use the same object.
        if (envObject == null || systems != null && envObject == systems.m_envObject) return;
        HideOwnStorm(envObject);
    }

    static void ShowShadow(GameObject go)
    {
        foreach (var r in RenderersOf(go))
            if (r != null && r.forceRenderingOff)
            {
                r.forceRenderingOff = false;
                s_shown.Add(r);
            }
    }

    /// <summary>
    /// Matched by the original object, so a clone standing in for it is found too.
    /// </summary>
    static Shadow ShadowOf(Place pl, GameObject go)
    {
        foreach (var shadow in pl.Shadows)
            if (shadow.Original == go) return shadow;
        return null;
    }

    // A system running for a place: the original, or a clone where another place has it.
    static Shadow StartInstance(Place pl, GameObject go, bool fill)
    {
        // The original is used when no other shadow runs it, otherwise a clone. Null when no clone
        // can be had.
        var instance = go;
        if (s_shadow.ContainsKey(go))
        {
            instance = TakeClone(go);
            if (instance == null) return null;
        }
        var shadow = new Shadow
        {
            Go = instance,
            Original = go,
            Owner = pl,
            Clone = instance != go,
            Env = pl.Systems,
            ToFar = pl.ToFar,
            Place = pl.At,
            Follower = instance.GetComponent<FollowPlayer>(),
            Systems = instance.GetComponentsInChildren<ParticleSystem>()
        };
        s_shadow[instance] = shadow;
        pl.Shadows.Add(shadow);
        // Started hidden like any shadow; emission is turned on here, prefilled only when fill is
        // true.
        StartShadow(instance, shadow, false);
        StartEmitting(instance, fill);
        return shadow;
    }

    // A system the game turns off that a place still runs.
    static void Adopt(Place pl, GameObject go)
    {
        // Wanted at once, so this frame's UpdatePlace does not fade it. It is not restarted,
        // because the game's switch-off was skipped and it keeps emitting.
        var shadow = new Shadow
        {
            Go = go,
            Original = go,
            Owner = pl,
            Env = pl.Systems,
            ToFar = pl.ToFar,
            Place = pl.At,
            Wanted = true,
            Follower = go.GetComponent<FollowPlayer>(),
            Systems = go.GetComponentsInChildren<ParticleSystem>()
        };
        s_shadow[go] = shadow;
        pl.Shadows.Add(shadow);
        StartShadow(go, shadow, false);
    }

    /// <summary>
    /// Turns emission on and enables the first MistEmitter. With fill, it prewarms 15 seconds;
    /// without, it only plays systems that are stopped.
    /// </summary>
    static void StartEmitting(GameObject go, bool fill)
    {
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>())
        {
            var emission = ps.emission;
            emission.enabled = true;
            if (fill)
            {
                ps.Simulate(15f);
                ps.Play();
            }
            else if (!ps.isPlaying)
            {
                ps.Play();
            }
        }
        var mist = go.GetComponentInChildren<MistEmitter>();
        if (mist != null) mist.enabled = true;
    }

    /// <summary>
    /// Turns emission off without clearing, so existing particles live out their lives for up to
    /// FadeMax seconds.
    /// </summary>
    static void Fade(Shadow s, float now)
    {
        s.Fading = true;
        s.FadeUntil = now + FadeMax;
        SwitchLikeGame(s.Go, false, false);
    }

    /// <summary>
    /// Turns emission back on for a fading shadow wanted again.
    /// </summary>
    static void Revive(Shadow s)
    {
        s.Fading = false;
        StartEmitting(s.Go, false);
    }

    /// <summary>
    /// True while any cached particle system still has particles.
    /// </summary>
    static bool Alive(Shadow s)
    {
        if (s.Systems != null)
            foreach (var ps in s.Systems)
                if (ps != null && ps.particleCount > 0) return true;
        return false;
    }

    static void EndShadow(Shadow s, GameObject[] own)
    {
        s.Owner?.Shadows.Remove(s);
        var go = s.Go;
        // A shadow that never had an object only leaves its place. A destroyed object is just
        // dropped from the map.
        if (ReferenceEquals(go, null)) return;
        if (go == null)
        {
            s_shadow.Remove(go);
            return;
        }
        // A clone is reset and deactivated rather than destroyed, and its FreeAt starts the
        // CloneKeep countdown in KeepClones.
        if (s.Clone)
        {
            ReleaseMovers(s);
            SwitchLikeGame(go, false, true);
            go.SetActive(false);
            foreach (var clone in s_clones)
                if (clone.Go == go) clone.FreeAt = Time.time;
        }
        else
        {
            StopShadow(go, own != null && System.Array.IndexOf(own, go) >= 0);
        }
        s_shadow.Remove(go);
    }

    // A free clone of a weather system, or a new one where it can be cloned safely.
    static GameObject TakeClone(GameObject go)
    {
        // An inactive clone of the same original that no shadow uses is reactivated first.
        foreach (var clone in s_clones)
            if (clone.Original == go && clone.Go != null && !clone.Go.activeSelf && !s_shadow.ContainsKey(clone.Go))
            {
                clone.Go.SetActive(true);
                return clone.Go;
            }
        // No new clone past MaxClones or for an inactive original.
        if (s_clones.Count >= MaxClones || !go.activeSelf) return null;
        if (!s_cloneable.TryGetValue(go, out var cloneable))
        {
            // Cached per original. Systems with mists or a ZNetView are never cloned.
            s_cloneable[go] = cloneable = go.GetComponentInChildren<ParticleMist>(true) == null
                && go.GetComponentInChildren<MistEmitter>(true) == null
                && go.GetComponentInChildren<ZNetView>(true) == null;
        }
        if (!cloneable) return null;

        var made = Object.Instantiate(go, go.transform.parent);
        foreach (var ps in made.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            // Custom simulation spaces that point outside the clone are switched to world space,
            // so the clone's particles do not move with the original's transform.
            if (main.simulationSpace == ParticleSystemSimulationSpace.Custom
                && (main.customSimulationSpace == null || !main.customSimulationSpace.IsChildOf(made.transform)))
            {
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.customSimulationSpace = null;
            }
        }
        s_clones.Add(new WeatherClone { Original = go, Go = made });
        LabWeatherClones++;
        return made;
    }

    /// <summary>
    /// Clones in use are skipped. The rest are destroyed when destroyed already, when their
    /// original is gone, or after CloneKeep seconds free.
    /// </summary>
    static void KeepClones(float now)
    {
        for (var i = s_clones.Count - 1; i >= 0; i--)
        {
            var clone = s_clones[i];
            if (s_shadow.ContainsKey(clone.Go)) continue;
            if (clone.Go == null || clone.Original == null || !clone.Go.activeSelf && now - clone.FreeAt >= CloneKeep)
            {
                DestroyClone(clone);
                s_clones.RemoveAt(i);
            }
        }
    }

    static void DestroyClone(WeatherClone c)
    {
        // The renderer cache entry goes too, so it does not hold the dead clone.
        s_renderers.Remove(c.Go);
        if (c.Go != null) Object.Destroy(c.Go);
    }

    // Drops every far system, clone, storm and place.
    static void ResetWeather(EnvMan em)
    {
        var own = s_currentPSystems(em);
        s_drop.Clear();
        foreach (var pair in s_shadow) s_drop.Add(pair.Key);
        foreach (var go in s_drop)
        {
            var shadow = s_shadow[go];
            if (go == null) continue;
            // Clones only need their mists released, because all clones are destroyed below.
            // Originals are stopped and left emitting where the game runs them.
            if (shadow.Clone) ReleaseMovers(shadow);
            else StopShadow(go, own != null && System.Array.IndexOf(own, go) >= 0);
        }
        s_shadow.Clear();
        foreach (var clone in s_clones) DestroyClone(clone);
        s_clones.Clear();
        s_wanted.Clear();
        s_handTo.Clear();
        s_storms.Clear();
        s_places.Clear();
        s_placeStates = 0;
    }

    /// <summary>
    /// Does nothing until the game has set an aurora gradient. A place fading into env blends the
    /// two gradients by T; otherwise the environment's gradient is used with no blend.
    /// </summary>
    static void Aurora(Place pl, EnvSetup env)
    {
        if (!s_auroraSet && Shader.GetGlobalTexture(s_auroraCurrent) == null) return;
        if (pl != null && pl.From != null && pl.Target == env)
        {
            SetAurora(pl.From.m_auroraGradientTexture, pl.Target.m_auroraGradientTexture, pl.T);
            return;
        }
        SetAurora(env.m_auroraGradientTexture, null, 0f);
    }

    /// <summary>
    /// Saves the game's textures and blend on the first call. After that, it writes each global
    /// only when it changes; a null texture leaves the current one.
    /// </summary>
    static void SetAurora(Texture cur, Texture next, float blend)
    {
        if (!s_auroraSet)
        {
            s_auroraSet = true;
            s_auroraGameCur = s_auroraCur = Shader.GetGlobalTexture(s_auroraCurrent);
            s_auroraGameNext = s_auroraNextNow = Shader.GetGlobalTexture(s_auroraNext);
            s_auroraGameBlend = s_auroraBlendNow = Shader.GetGlobalFloat(s_auroraBlend);
        }
        if (cur != null && cur != s_auroraCur)
        {
            Shader.SetGlobalTexture(s_auroraCurrent, cur);
            s_auroraCur = cur;
        }
        if (next != null && next != s_auroraNextNow)
        {
            Shader.SetGlobalTexture(s_auroraNext, next);
            s_auroraNextNow = next;
        }
        if (blend != s_auroraBlendNow)
        {
            Shader.SetGlobalFloat(s_auroraBlend, blend);
            s_auroraBlendNow = blend;
        }
    }

    /// <summary>
    /// Puts back only values that differ from the game's, then clears the saved state so the next
    /// SetAurora saves again.
    /// </summary>
    static void AuroraBack()
    {
        if (!s_auroraSet) return;
        s_auroraSet = false;
        if (s_auroraGameCur != null && s_auroraCur != s_auroraGameCur)
            Shader.SetGlobalTexture(s_auroraCurrent, s_auroraGameCur);
        if (s_auroraGameNext != null && s_auroraNextNow != s_auroraGameNext)
            Shader.SetGlobalTexture(s_auroraNext, s_auroraGameNext);
        if (s_auroraBlendNow != s_auroraGameBlend)
            Shader.SetGlobalFloat(s_auroraBlend, s_auroraGameBlend);
        s_auroraNextNow = null;
        s_auroraCur = null;
        s_auroraGameNext = null;
        s_auroraGameCur = null;
    }

    // The weather a far place shows, its blend included.
    internal static EnvSetup LocalWeather(Vector3 place)
    {
        var env = Pick(place);
        if (env == null || !FarFlags.WeatherParity || s_placeStates == 0) return env;
        return LookOf(PlaceNear(place), env);
    }

    /// <summary>
    /// Private EnvMan fields read and written by name through Harmony field references.
    /// </summary>
    static readonly AccessTools.FieldRef<EnvMan, EnvSetup> s_current = AccessTools.FieldRefAccess<EnvMan, EnvSetup>("m_currentEnv");
    static readonly AccessTools.FieldRef<EnvMan, EnvSetup> s_next = AccessTools.FieldRefAccess<EnvMan, EnvSetup>("m_nextEnv");
    static readonly AccessTools.FieldRef<EnvMan, string> s_forceEnv = AccessTools.FieldRefAccess<EnvMan, string>("m_forceEnv");
    static readonly AccessTools.FieldRef<EnvMan, float> s_smoothDay = AccessTools.FieldRefAccess<EnvMan, float>("m_smoothDayFraction");
    // Where the game does it: the weights it lights its environment with, the player's own weather flags, the
    // environment whose weather systems it switches and its ambient loop, the flashes of its storm and the effects
    // made, and the followers it puts back on the player.
    [HarmonyPatch]
    static class GameHooks
    {
        /// <summary>
        /// The prefix sees the weights before SetEnv uses them; the postfix then rewrites the
        /// player's flags.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "SetEnv")]
        static void Weights(float dayInt, float nightInt, float morningInt, float eveningInt) => Capture(dayInt, nightInt, morningInt, eveningInt);

        [HarmonyPostfix, HarmonyPatch(typeof(EnvMan), "SetEnv")]
        static void Flags() => PlayerFlags();

        /// <summary>
        /// Setting holds the environment being switched to for the duration of SetEnvironment. The
        /// finalizer clears it even if the game's method throws.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "SetEnvironment")]
        static void Switching(EnvSetup env) => Setting = env;

        [HarmonyFinalizer, HarmonyPatch(typeof(EnvMan), "SetEnvironment")]
        static void Switched() => Setting = null;

        /// <summary>
        /// The return value decides whether the game's own switch runs; GameSwitchesWeather returns
        /// false for any non-null array.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "SetParticleArrayEnabled")]
        static bool Switch(EnvMan __instance, GameObject[] psystems, bool enabled) => GameSwitchesWeather(__instance, psystems, enabled);

        [HarmonyPrefix, HarmonyPatch(typeof(AudioMan), nameof(AudioMan.QueueAmbientLoop))]
        static bool Loop(AudioMan __instance, ref AudioClip clip, ref float vol) => AmbientLoop(__instance, ref clip, ref vol);

        [HarmonyPrefix, HarmonyPatch(typeof(AudioMan), nameof(AudioMan.StopAmbientLoop))]
        static bool Stop(AudioMan __instance) => AmbientStop(__instance);

        /// <summary>
        /// The finalizer clears InStrike even if Thunder.Update throws.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Thunder), "Update")]
        static void Strike() => InStrike = true;

        [HarmonyFinalizer, HarmonyPatch(typeof(Thunder), "Update")]
        static void StrikeDone() => InStrike = false;

        /// <summary>
        /// Every created effect passes through here; Struck keeps only thunder flashes, and
        /// FarParticles gets them all.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
        static void Made(GameObject[] __result)
        {
            Struck(__result);
            FarParticles.Made(__result);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(FollowPlayer), "LateUpdate")]
        static void Away(FollowPlayer __instance) => PlaceAway(__instance);
    }

    /// <summary>
    /// Delegates to EnvMan's private weighted pick and name lookup.
    /// </summary>
    static readonly System.Func<EnvMan, List<EnvEntry>, EnvSetup> s_select =
        AccessTools.MethodDelegate<System.Func<EnvMan, List<EnvEntry>, EnvSetup>>(AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment"));
    static readonly System.Func<EnvMan, string, EnvSetup> s_getEnv =
        AccessTools.MethodDelegate<System.Func<EnvMan, string, EnvSetup>>(AccessTools.Method(typeof(EnvMan), "GetEnv"));

    /// <summary>
    /// Shader property IDs, resolved once, for the globals Set, Compute and RestoreOne write.
    /// </summary>
    static readonly int s_skyboxSunDir = Shader.PropertyToID("_SkyboxSunDir");
    static readonly int s_sunDir = Shader.PropertyToID("_SunDir");
    static readonly int s_sunFogColor = Shader.PropertyToID("_SunFogColor");
    static readonly int s_sunColor = Shader.PropertyToID("_SunColor");
    static readonly int s_ambientColor = Shader.PropertyToID("_AmbientColor");
    static readonly int s_wet = Shader.PropertyToID("_Wet");
    static readonly int s_aurora = Shader.PropertyToID("_AuroraStrength");
    static readonly int s_rain = Shader.PropertyToID("_Rain");
    static readonly int s_opacity = Shader.PropertyToID("_Opacity");

    /// <summary>
    /// -1 matches no real period, so the first ZonePick clears the cache.
    /// </summary>
    static long s_cachePeriod = -1;
    /// <summary>
    /// Picks keyed by zone for the period in s_cachePeriod.
    /// </summary>
    static readonly Dictionary<Vector2s, EnvSetup> s_cache = new();
    internal static string LabLastPick = "";

    static readonly AccessTools.FieldRef<EnvMan, GameObject[]> s_currentPSystems = AccessTools.FieldRefAccess<EnvMan, GameObject[]>("m_currentPSystems");
    static readonly AccessTools.FieldRef<EnvMan, float> s_instantTimer = AccessTools.FieldRefAccess<EnvMan, float>("m_forceInstantEnvSwitchTimer");
    /// <summary>
    /// Renderers a swap turned off (s_hidden) or on (s_shown), undone and cleared by UndoSwap or
    /// RestoreOne.
    /// </summary>
    static readonly List<Renderer> s_hidden = new();
    static readonly List<Renderer> s_shown = new();
    static readonly Dictionary<GameObject, Flash> s_flashParts = new();
    static readonly List<GameObject> s_flashDrop = new();
    static readonly AccessTools.FieldRef<EnvMan, GameObject> s_envObject = AccessTools.FieldRefAccess<EnvMan, GameObject>("m_currentEnvObject");
    /// <summary>
    /// Flashes of the game's own storm, collected by Struck and hidden while a far view with
    /// another storm is drawn.
    /// </summary>
    static readonly List<GameObject> s_flashes = new();
    static readonly List<Light> s_offLights = new();
    static readonly Dictionary<GameObject, Renderer[]> s_renderers = new();
    static readonly int s_wind1 = Shader.PropertyToID("_GlobalWind1");
    static readonly int s_wind2 = Shader.PropertyToID("_GlobalWind2");
    static readonly int s_windForce = Shader.PropertyToID("_GlobalWindForce");
    /// <summary>
    /// Every far-running system, keyed by the object that runs it, original or clone.
    /// </summary>
    static readonly Dictionary<GameObject, Shadow> s_shadow = new();
    /// <summary>
    /// Far systems the last KeepFarWeather call wanted, with the environment, matrix and place of
    /// the first place that wanted each.
    /// </summary>
    static readonly Dictionary<GameObject, (EnvSetup, Matrix4x4, Vector3)> s_wanted = new();
    static readonly List<GameObject> s_drop = new();
    /// <summary>
    /// GlobalWind ancestor chains used by FarWind under LinkScaling; s_chainScratch is reused to
    /// build them.
    /// </summary>
    static readonly Dictionary<GlobalWind, GameObject[]> s_windChain = new();
    static readonly List<GameObject> s_chainScratch = new();
    static readonly AccessTools.FieldRef<EnvMan, float> s_wetDuration = AccessTools.FieldRefAccess<EnvMan, float>("m_wetTransitionDuration");
    /// <summary>
    /// Per-place wetness as position, value and last time seen.
    /// </summary>
    static readonly List<(Vector3, float, float)> s_farWet = new();

    /// <summary>
    /// EnvMan's static player weather flags, written through reflection with a null target.
    /// </summary>
    static readonly FieldInfo s_isWet = AccessTools.Field(typeof(EnvMan), "s_isWet");
    static readonly FieldInfo s_isCold = AccessTools.Field(typeof(EnvMan), "s_isCold");
    static readonly FieldInfo s_isFreezing = AccessTools.Field(typeof(EnvMan), "s_isFreezing");

    /// <summary>
    /// Non-parity far storms keyed by their Thunder; parity storms live on each Place.
    /// </summary>
    static readonly Dictionary<Thunder, Storm> s_storms = new();
    static readonly List<Thunder> s_stormDrop = new();
    static readonly List<Light> s_onLights = new();
    static readonly AccessTools.FieldRef<EnvMan, Vector4> s_windDir1 = AccessTools.FieldRefAccess<EnvMan, Vector4>("m_windDir1");
    static readonly AccessTools.FieldRef<EnvMan, Vector4> s_windDir2 = AccessTools.FieldRefAccess<EnvMan, Vector4>("m_windDir2");
    static readonly AccessTools.FieldRef<EnvMan, Vector4> s_windNow = AccessTools.FieldRefAccess<EnvMan, Vector4>("m_wind");
    static readonly System.Action<EnvMan, float> s_updateWindTransition =
        AccessTools.MethodDelegate<System.Action<EnvMan, float>>(AccessTools.Method(typeof(EnvMan), "UpdateWindTransition",
        new[] { typeof(float) }));
    internal static string LabLastSet = "";
    static readonly System.Action<EnvMan, long, BiomeSector> s_updateEnvironment =
        AccessTools.MethodDelegate<System.Action<EnvMan, long, BiomeSector>>(AccessTools.Method(typeof(EnvMan), "UpdateEnvironment",
        new[] { typeof(long), typeof(BiomeSector) }));
    static readonly System.Func<EnvMan, BiomeSector> s_getBiome =
        AccessTools.MethodDelegate<System.Func<EnvMan, BiomeSector>>(AccessTools.Method(typeof(EnvMan), "GetBiome", System.Type.EmptyTypes));
    static readonly System.Action<EnvMan, float> s_interpolate =
        AccessTools.MethodDelegate<System.Action<EnvMan, float>>(AccessTools.Method(typeof(EnvMan), "InterpolateEnvironment", new[] { typeof(float) }));
    static readonly System.Action<EnvMan, EnvSetup, float, float, float, float, float> s_setEnv =
        AccessTools.MethodDelegate<System.Action<EnvMan, EnvSetup, float, float, float, float, float>>(AccessTools.Method(typeof(EnvMan), "SetEnv",
        new[] { typeof(EnvSetup), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) }));

    /// <summary>
    /// Places known to the parity path, removed by KeepPlaces once stale.
    /// </summary>
    static readonly List<Place> s_places = new();
    static readonly List<WeatherClone> s_clones = new();
    static readonly Dictionary<GameObject, bool> s_cloneable = new();
    // The game's own systems a place wants, handed to that place when the game turns them off.
    static readonly Dictionary<GameObject, Place> s_handTo = new();
    /// <summary>
    /// Scratch buffer for OverrideAt's overlap query.
    /// </summary>
    static readonly Collider[] s_zoneHits = new Collider[32];
    /// <summary>
    /// The frame s_checks counts for; -1 makes the first frame reset it.
    /// </summary>
    static int s_checkFrame = -1;
    /// <summary>
    /// EnvMan's environment period; PlayerWeather treats -1 as no period yet.
    /// </summary>
    static readonly AccessTools.FieldRef<EnvMan, long> s_envPeriod = AccessTools.FieldRefAccess<EnvMan, long>("m_environmentPeriod");
    static readonly AccessTools.FieldRef<RandEventSystem, RandomEvent> s_randomEvent = AccessTools.FieldRefAccess<RandEventSystem, RandomEvent>("m_randomEvent");
    static readonly AccessTools.FieldRef<RandEventSystem, RandomEvent> s_forcedEvent = AccessTools.FieldRefAccess<RandEventSystem, RandomEvent>("m_forcedEvent");
    static readonly int s_auroraCurrent = Shader.PropertyToID("_AuroraGradientCurrent");
    static readonly int s_auroraNext = Shader.PropertyToID("_AuroraGradientNext");
    static readonly int s_auroraBlend = Shader.PropertyToID("_AuroraGradientBlend");

    /// <summary>
    /// A flash's lights and renderers as cached by PartsOf.
    /// </summary>
    sealed class Flash
    {
        public Light[] Lights;
        public Renderer[] Renderers;
    }

    // A weather system running for a far place.
    sealed class Shadow
    {
        /// <summary>
        /// Time after which the non-parity path drops the shadow, pushed 3 seconds ahead each time
        /// it is wanted.
        /// </summary>
        public float Until;
        public EnvSetup Env;
        public Matrix4x4 ToFar;
        public Vector3 Place;
        public FollowPlayer Follower;
        /// <summary>
        /// Go is the object actually running, and Original is the system it stands for; they are
        /// the same unless Clone is set.
        /// </summary>
        public GameObject Go;
        public GameObject Original;
        public Place Owner;
        public ParticleSystem[] Systems;
        public bool Clone;
        /// <summary>
        /// Set during UpdatePlace for shadows the place still wants; shadows left unset fade.
        /// </summary>
        public bool Wanted;
        public bool Fading;
        /// <summary>
        /// When a fading shadow is ended even if particles remain.
        /// </summary>
        public float FadeUntil;
        public readonly List<Mover> Movers = new();
    }

    // A mist that follows the player, moved to the far place.
    sealed class Mover
    {
        public Transform T;
        public FollowPlayer Follower;
        /// <summary>
        /// Local position to restore on release; PlaceAway carries it to the far place.
        /// </summary>
        public Vector3 Local;
        /// <summary>
        /// Each system with its original simulation space and custom space.
        /// </summary>
        public readonly List<(ParticleSystem, ParticleSystemSimulationSpace, Transform)> Systems = new();
    }

    /// <summary>
    /// A far thunder storm: its Thunder, the matrix to its place, its environment, and the time it
    /// lapses.
    /// </summary>
    sealed class Storm
    {
        public Thunder T;
        public Matrix4x4 ToFar;
        public EnvSetup Env;
        public float Until;
        /// <summary>
        /// Time of the next strike.
        /// </summary>
        public float NextAt;
        public Vector3 FlashAt;
        /// <summary>
        /// Time the pending thunder plays; -1 when none is pending.
        /// </summary>
        public float ThunderAt = -1f;
        public readonly List<GameObject> Flashes = new();
    }

    // A far place seen through a portal and the weather it has.
    sealed class Place
    {
        public Vector3 At;
        public Matrix4x4 ToFar;
        /// <summary>
        /// Earliest time of the next shelter and override check; 0 until the first check.
        /// </summary>
        public float CheckAt;
        public bool Watched;
        public EnvSetup Override;
        public bool Sheltered;
        /// <summary>
        /// Target is the environment the place is heading to. From is set only while blending, and
        /// Mix is the blended clone made from MixFrom.
        /// </summary>
        public EnvSetup Target;
        public EnvSetup From;
        public EnvSetup Mix;
        public EnvSetup MixFrom;
        public float BlendAt;
        public float T;
        /// <summary>
        /// The environment whose systems run; From while blending, else Target.
        /// </summary>
        public EnvSetup Systems;
        public bool Running;
        public bool Starting;
        public Storm Storm;
        /// <summary>
        /// Far in the past, so a new place is not counted as watched on its first update.
        /// </summary>
        public float SeenAt = -100f;
        public int Frame = -1;
        /// <summary>
        /// Matches no real period, so the first update counts as a new period. A place first seen
        /// early in a period then starts partway through a blend from the previous period's pick.
        /// </summary>
        public long Period = long.MinValue;
        public readonly List<Shadow> Shadows = new();
    }

    sealed class WeatherClone
    {
        public GameObject Original;
        public GameObject Go;
        /// <summary>
        /// When the clone was last freed, for the CloneKeep countdown.
        /// </summary>
        public float FreeAt;
    }
}
