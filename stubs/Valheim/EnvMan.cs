// Stand-in for Valheim's EnvMan (a MonoBehaviour): the world's environments (weather) and time of day. Each period of
// m_environmentDuration seconds of the world's time it picks the environment where the game camera is: a debug one,
// else one that a forcing environment zone or the random event there forces, else one of the biome's entries drawn by
// weight from Unity's generator seeded with the period (an alternative biome's forced environment and the Ashlands and
// Deep North overrides first, a zone's environment over the draw). It moves into a new environment over
// m_transitionDuration seconds, its values blended, and sets the sun, the fog and the ambient light from it and the
// time of day; a new environment brings its weather systems, object and ambient loop. The wind turns towards a new
// direction and strength, within the environment's range, each wind period. The members that DorlaVan calls, reads
// (also by reflection) or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>The sun (or moon): the scene's directional light.</summary>
    public Light m_dirLight;
    public MeshRenderer m_clouds;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    /// <summary>An environment that rules everywhere while set.</summary>
    public string m_debugEnv = "";
    /// <summary>The wind is left as it is while set.</summary>
    public bool m_debugWind;

    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 600L;
    public float m_transitionDuration = 10f;
    public float m_windPeriodDuration = 30f;
    public float m_windTransitionDuration = 5f;
    public float m_wetTransitionDuration = 15f;

    private EnvSetup m_currentEnv;
    private EnvSetup m_nextEnv;
    private EnvSetup m_blendEnv;
    private float m_transitionTimer;
    private float m_forceInstantEnvSwitchTimer;
    // The environment a forcing zone or a random event forces where the camera is; empty where none does.
    private string m_forceEnv = "";
    // The period of the last draw; -1 while a debug or forced environment rules.
    private long m_environmentPeriod = -1L;
    private Heightmap.Biome m_environmentBiome;
    private EnvSetup m_drawnEnv;
    private bool m_drawnForced;
    private float m_smoothDayFraction;
    private GameObject[] m_currentPSystems;
    private GameObject m_currentEnvObject;

    private static bool s_isWet;
    private static bool s_isCold;
    private static bool s_isFreezing;

    // Direction (xyz) and strength (w): the wind turns from m_windDir1 to m_windDir2; m_wind is where it is now.
    private Vector4 m_windDir1 = new Vector4(0f, 0f, 1f, 0f);
    private Vector4 m_windDir2 = new Vector4(0f, 0f, 1f, 0f);
    private Vector4 m_wind = new Vector4(0f, 0f, 1f, 0f);
    private long m_windPeriod = -1L;
    private float m_windTransitionTimer;

    private readonly Collider[] m_zoneHits = new Collider[16];

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (ZNet.instance == null || WorldGenerator.instance == null) return;
        double time = ZNet.instance.GetTimeSeconds();
        float dt = Time.deltaTime;
        m_forceInstantEnvSwitchTimer -= dt;
        UpdateEnvironment((long)time, GetBiome());
        InterpolateEnvironment(dt);
        EnvSetup env = m_blendEnv ?? m_currentEnv;
        if (env == null) return;
        // The world's time moves on without jumps here, so the smoothed fraction is the fraction itself.
        m_smoothDayFraction = (float)(time % m_dayLengthSec / m_dayLengthSec);
        DayWeights(m_smoothDayFraction, env.m_alwaysDark, out float day, out float night, out float morning, out float evening);
        SetEnv(env, day, night, morning, evening, dt);
        UpdateWind((long)time, dt);
    }

    /// <summary>Where the environment is decided: the game camera, else the local player.</summary>
    private static Vector3 Here()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera != null) return camera.transform.position;
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    private BiomeSector GetBiome()
    {
        return WorldGenerator.instance.GetBiomeSector(Here(), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvironment(long sec, BiomeSector sector)
    {
        Vector3 here = Here();
        string zoned = ZoneEnvironment(here, out string forcedZone);
        m_forceEnv = forcedZone ?? EventEnvironment(here) ?? "";
        string ruling = !string.IsNullOrEmpty(m_debugEnv) ? m_debugEnv : m_forceEnv.Length > 0 ? m_forceEnv : null;
        if (ruling != null)
        {
            m_environmentPeriod = -1L;
            QueueEnvironment(GetEnv(ruling));
            return;
        }
        long period = sec / Math.Max(1L, m_environmentDuration);
        if (period != m_environmentPeriod || sector.Biome != m_environmentBiome || m_drawnEnv == null)
        {
            m_environmentPeriod = period;
            m_environmentBiome = sector.Biome;
            m_drawnEnv = DrawEnvironment(here, sector, period, out m_drawnForced);
        }
        EnvSetup env = zoned != null && !m_drawnForced ? GetEnv(zoned) ?? m_drawnEnv : m_drawnEnv;
        QueueEnvironment(env);
    }

    // An alternative biome's forced environment, else the period's draw from the biome's entries.
    private EnvSetup DrawEnvironment(Vector3 here, BiomeSector sector, long period, out bool forced)
    {
        forced = true;
        foreach (BiomeSector.AltBiome alt in sector.AltBiomes)
            if (!string.IsNullOrEmpty(alt.m_forceEnvironment)) return GetEnv(alt.m_forceEnvironment);
        forced = false;
        List<EnvEntry> entries = GetAvailableEnvironments(sector);
        if (entries == null || entries.Count == 0) return null;
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        EnvSetup env = SelectWeightedEnvironment(entries);
        UnityEngine.Random.state = state;
        bool ashlands = WorldGenerator.IsAshlands(here.x, here.z), deepNorth = WorldGenerator.IsDeepnorth(here.x, here.z);
        foreach (EnvEntry entry in entries)
        {
            if (entry.m_ashlandsOverride && ashlands) env = entry.m_env;
            if (entry.m_deepnorthOverride && deepNorth) env = entry.m_env;
        }
        return env;
    }

    /// <summary>The environment of the zones around the point that do not force theirs; the forcing one's apart.</summary>
    private string ZoneEnvironment(Vector3 point, out string forced)
    {
        forced = null;
        string zoned = null;
        int hits = Physics.OverlapSphereNonAlloc(point, 0.1f, m_zoneHits, -1, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits; i++)
        {
            Collider hit = m_zoneHits[i];
            if (hit == null || !hit.isTrigger || !hit.TryGetComponent(out EnvZone zone) || string.IsNullOrEmpty(zone.m_environment)) continue;
            if (zone.m_force) forced = forced ?? zone.m_environment;
            else zoned = zoned ?? zone.m_environment;
        }
        return zoned;
    }

    /// <summary>The environment the event running where the point is forces, in the event's biomes.</summary>
    private static string EventEnvironment(Vector3 point)
    {
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
        if (ev == null || string.IsNullOrEmpty(ev.m_forceEnvironment) || (WorldGenerator.instance.GetBiome(point) & ev.m_biome) == Heightmap.Biome.None)
            return null;
        return ev.m_forceEnvironment;
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        foreach (BiomeEnvSetup biome in m_biomes)
            if (biome.m_biome == sector.Biome) return biome.m_environments;
        return null;
    }

    /// <summary>One entry drawn by weight with Unity's generator.</summary>
    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry entry in environments) total += entry.m_weight;
        float draw = UnityEngine.Random.Range(0f, total), sum = 0f;
        foreach (EnvEntry entry in environments)
        {
            sum += entry.m_weight;
            if (draw <= sum) return entry.m_env;
        }
        return environments[environments.Count - 1].m_env;
    }

    private EnvSetup GetEnv(string name)
    {
        return m_environments.Find(env => env != null && env.m_name == name);
    }

    // The first environment rules at once; a later one is moved into, unless it is already the one.
    private void QueueEnvironment(EnvSetup env)
    {
        if (env == null || env == m_nextEnv) return;
        if (m_currentEnv == null)
        {
            SetEnvironment(env);
            return;
        }
        if (env == m_currentEnv)
        {
            m_nextEnv = null;
            m_blendEnv = null;
            return;
        }
        m_nextEnv = env;
        m_transitionTimer = 0f;
    }

    /// <summary>Moves the transition on: the values blended, the next environment taken over when it is done (at once
    /// after ForceInstantEnvironmentSwitch).</summary>
    private void InterpolateEnvironment(float dt)
    {
        if (m_nextEnv == null) return;
        m_transitionTimer += dt;
        float t = m_forceInstantEnvSwitchTimer > 0f ? 1f : Mathf.Clamp01(m_transitionTimer / Mathf.Max(0.01f, m_transitionDuration));
        if (t >= 1f)
        {
            SetEnvironment(m_nextEnv);
            return;
        }
        if (m_blendEnv == null) m_blendEnv = m_currentEnv.Clone();
        Blend(m_blendEnv, m_currentEnv, m_nextEnv, t);
    }

    private static void Blend(EnvSetup into, EnvSetup a, EnvSetup b, float t)
    {
        into.m_ambColorDay = Color.Lerp(a.m_ambColorDay, b.m_ambColorDay, t);
        into.m_ambColorNight = Color.Lerp(a.m_ambColorNight, b.m_ambColorNight, t);
        into.m_fogColorDay = Color.Lerp(a.m_fogColorDay, b.m_fogColorDay, t);
        into.m_fogColorEvening = Color.Lerp(a.m_fogColorEvening, b.m_fogColorEvening, t);
        into.m_fogColorMorning = Color.Lerp(a.m_fogColorMorning, b.m_fogColorMorning, t);
        into.m_fogColorNight = Color.Lerp(a.m_fogColorNight, b.m_fogColorNight, t);
        into.m_fogColorSunDay = Color.Lerp(a.m_fogColorSunDay, b.m_fogColorSunDay, t);
        into.m_fogColorSunEvening = Color.Lerp(a.m_fogColorSunEvening, b.m_fogColorSunEvening, t);
        into.m_fogColorSunMorning = Color.Lerp(a.m_fogColorSunMorning, b.m_fogColorSunMorning, t);
        into.m_fogColorSunNight = Color.Lerp(a.m_fogColorSunNight, b.m_fogColorSunNight, t);
        into.m_fogDensityDay = Mathf.Lerp(a.m_fogDensityDay, b.m_fogDensityDay, t);
        into.m_fogDensityEvening = Mathf.Lerp(a.m_fogDensityEvening, b.m_fogDensityEvening, t);
        into.m_fogDensityMorning = Mathf.Lerp(a.m_fogDensityMorning, b.m_fogDensityMorning, t);
        into.m_fogDensityNight = Mathf.Lerp(a.m_fogDensityNight, b.m_fogDensityNight, t);
        into.m_sunColorDay = Color.Lerp(a.m_sunColorDay, b.m_sunColorDay, t);
        into.m_sunColorEvening = Color.Lerp(a.m_sunColorEvening, b.m_sunColorEvening, t);
        into.m_sunColorMorning = Color.Lerp(a.m_sunColorMorning, b.m_sunColorMorning, t);
        into.m_sunColorNight = Color.Lerp(a.m_sunColorNight, b.m_sunColorNight, t);
        into.m_lightIntensityDay = Mathf.Lerp(a.m_lightIntensityDay, b.m_lightIntensityDay, t);
        into.m_lightIntensityNight = Mathf.Lerp(a.m_lightIntensityNight, b.m_lightIntensityNight, t);
        into.m_sunAngle = Mathf.Lerp(a.m_sunAngle, b.m_sunAngle, t);
        into.m_snowBuildup = Mathf.Lerp(a.m_snowBuildup, b.m_snowBuildup, t);
        into.m_rainCloudAlpha = Mathf.Lerp(a.m_rainCloudAlpha, b.m_rainCloudAlpha, t);
        into.m_cloudOpacityDay = Mathf.Lerp(a.m_cloudOpacityDay, b.m_cloudOpacityDay, t);
        into.m_cloudOpacityEvening = Mathf.Lerp(a.m_cloudOpacityEvening, b.m_cloudOpacityEvening, t);
        into.m_cloudOpacityMorning = Mathf.Lerp(a.m_cloudOpacityMorning, b.m_cloudOpacityMorning, t);
        into.m_cloudOpacityNight = Mathf.Lerp(a.m_cloudOpacityNight, b.m_cloudOpacityNight, t);
        into.m_windMin = Mathf.Lerp(a.m_windMin, b.m_windMin, t);
        into.m_windMax = Mathf.Lerp(a.m_windMax, b.m_windMax, t);
    }

    // The new environment rules: its weather systems, object and ambient loop replace the old one's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnvironment(EnvSetup env)
    {
        m_currentEnv = env;
        m_nextEnv = null;
        m_blendEnv = null;
        m_transitionTimer = 0f;
        if (m_currentPSystems != null && m_currentPSystems != env.m_psystems)
        {
            var off = new List<GameObject>();
            foreach (GameObject system in m_currentPSystems)
                if (env.m_psystems == null || Array.IndexOf(env.m_psystems, system) < 0) off.Add(system);
            SetParticleArrayEnabled(off.ToArray(), false);
        }
        SetParticleArrayEnabled(env.m_psystems, true);
        m_currentPSystems = env.m_psystems;
        if (m_currentEnvObject != env.m_envObject)
        {
            if (m_currentEnvObject != null) m_currentEnvObject.SetActive(false);
            m_currentEnvObject = env.m_envObject;
            if (m_currentEnvObject != null) m_currentEnvObject.SetActive(true);
        }
        if (AudioMan.instance == null) return;
        if (env.m_ambientLoop != null) AudioMan.instance.QueueAmbientLoop(env.m_ambientLoop, env.m_ambientVol);
        else AudioMan.instance.StopAmbientLoop();
    }

    /// <summary>Switches weather systems on or off: their mist emitters. (Particles are not simulated here.)</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        if (psystems == null) return;
        foreach (GameObject system in psystems)
        {
            if (system == null) continue;
            MistEmitter mist = system.GetComponentInChildren<MistEmitter>();
            if (mist != null) mist.enabled = enabled;
        }
    }

    /// <summary>Day, night, morning and evening weights (adding up to 1) by where the sun stands.</summary>
    private static void DayWeights(float fraction, bool alwaysDark, out float day, out float night, out float morning, out float evening)
    {
        float sun = alwaysDark ? -1f : -Mathf.Cos(fraction * Mathf.PI * 2f);
        day = Mathf.Clamp01(sun * 4f);
        night = Mathf.Clamp01(-sun * 4f);
        float twilight = 1f - day - night;
        morning = fraction < 0.5f ? twilight : 0f;
        evening = fraction < 0.5f ? 0f : twilight;
    }

    /// <summary>Applies an environment with the time of day's weights: the flags, the sun, the fog and the ambient light.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        bool night = !IsDay();
        s_isWet = env.m_isWet;
        s_isCold = env.m_isCold || env.m_isColdAtNight && night;
        s_isFreezing = env.m_isFreezing || env.m_isFreezingAtNight && night;
        if (m_dirLight == null) return;
        Quaternion rotation = Quaternion.Euler(-90f + env.m_sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f)
            * Quaternion.Euler(-90f + 360f * m_smoothDayFraction, 0f, 0f);
        if (nightInt > 0f) rotation *= Quaternion.Euler(180f, 0f, 0f);
        m_dirLight.transform.rotation = rotation;
        m_dirLight.intensity = env.m_lightIntensityDay * dayInt + env.m_lightIntensityNight * nightInt;
        m_dirLight.color = env.m_sunColorNight * nightInt + env.m_sunColorDay * dayInt + env.m_sunColorMorning * morningInt + env.m_sunColorEvening * eveningInt;
        RenderSettings.fogColor = env.m_fogColorNight * nightInt + env.m_fogColorDay * dayInt + env.m_fogColorMorning * morningInt + env.m_fogColorEvening * eveningInt;
        RenderSettings.fogDensity = env.m_fogDensityNight * nightInt + env.m_fogDensityDay * dayInt + env.m_fogDensityMorning * morningInt + env.m_fogDensityEvening * eveningInt;
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, dayInt);
    }

    // A new wind each wind period, drawn with the period as the seed; the wind turns towards it.
    private void UpdateWind(long sec, float dt)
    {
        if (m_debugWind || m_currentEnv == null) return;
        EnvSetup env = m_blendEnv ?? m_currentEnv;
        long period = (long)(sec / Mathf.Max(1f, m_windPeriodDuration));
        if (period != m_windPeriod)
        {
            m_windPeriod = period;
            UnityEngine.Random.State state = UnityEngine.Random.state;
            UnityEngine.Random.InitState((int)period);
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            float strength = UnityEngine.Random.Range(env.m_windMin, env.m_windMax);
            UnityEngine.Random.state = state;
            m_windDir1 = m_wind;
            m_windDir2 = new Vector4(Mathf.Sin(angle), 0f, Mathf.Cos(angle), strength);
            m_windTransitionTimer = 0f;
        }
        UpdateWindTransition(dt);
    }

    private void UpdateWindTransition(float dt)
    {
        m_windTransitionTimer += dt;
        float t = Mathf.Clamp01(m_windTransitionTimer / Mathf.Max(0.01f, m_windTransitionDuration));
        Vector3 direction = Vector3.Lerp(m_windDir1, m_windDir2, t);
        direction = direction.sqrMagnitude > 0f ? direction.normalized : (Vector3)m_windDir2;
        m_wind = new Vector4(direction.x, direction.y, direction.z, Mathf.Lerp(m_windDir1.w, m_windDir2.w, t));
    }

    public float GetWindIntensity() { return m_wind.w; }

    public Vector3 GetWindForce() { return (Vector3)m_wind * m_wind.w; }

    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }

    public bool IsEnvironment(List<string> names) { return m_currentEnv != null && names.Contains(m_currentEnv.m_name); }

    public float GetSnowBuildup() { return (m_blendEnv ?? m_currentEnv)?.m_snowBuildup ?? 0f; }

    /// <summary>The next change of environment happens at once.</summary>
    public void ForceInstantEnvironmentSwitch() { m_forceInstantEnvSwitchTimer = 1f; }

    /// <summary>Whether the sun is up.</summary>
    public static bool IsDay()
    {
        float fraction = instance != null ? instance.m_smoothDayFraction : 0.5f;
        return fraction >= 0.25f && fraction <= 0.75f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsWet() { return s_isWet; }
}
