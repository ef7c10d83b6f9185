// Stand-in for Valheim's LightLod (a MonoBehaviour): the members that DorlaVan calls, reads or patches. Once a
// second the lights are sorted by their distance to the local player (the game camera in free fly or without a
// player) into priorities; each light is lit while its priority is within the light limit, and casts shadows
// while it is within the shadow limit and near enough.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LightLod : MonoBehaviour
{
    /// <summary>Lights lit at once, -1: no limit (the game's graphics settings).</summary>
    public static int m_lightLimit = -1;

    /// <summary>Lights casting shadows at once, -1: no limit (the game's graphics settings).</summary>
    public static int m_shadowLimit = -1;

    // the first update sorts at once
    private static float m_updateTimer = 1f;
    private static int s_updatedFrame = -1;
    private static readonly List<LightLod> m_sortedLights = new List<LightLod>();
    private static readonly HashSet<LightLod> m_lights = new HashSet<LightLod>();

    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;

    private Light m_light;
    private float m_baseRange;
    private float m_baseShadowStrength;
    private int m_lightPrio;
    private float m_cameraDistanceOuter;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_baseRange = m_light.range;
        m_baseShadowStrength = m_light.shadowStrength;
    }

    private void OnEnable()
    {
        m_lightPrio = m_sortedLights.Count;
        m_sortedLights.Add(this);
        m_lights.Add(this);
        StartCoroutine(UpdateLoop());
    }

    private void OnDisable()
    {
        m_sortedLights.Remove(this);
        m_lights.Remove(this);
    }

    private void Update()
    {
        if (s_updatedFrame == Time.frameCount) return;
        s_updatedFrame = Time.frameCount;
        UpdateLights(Time.deltaTime);
    }

    /// <summary>Once a second: sorts the lights nearest first and numbers their priorities.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void UpdateLights(float dt)
    {
        m_updateTimer += dt;
        if (m_updateTimer < 1f) return;
        m_updateTimer = 0f;
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        Vector3 eye = GameCamera.InFreeFly() || Player.m_localPlayer == null ? camera.transform.position : Player.m_localPlayer.transform.position;
        foreach (LightLod light in m_sortedLights)
            light.m_cameraDistanceOuter = Vector3.Distance(eye, light.transform.position) - light.m_lightDistance * 0.25f;
        m_sortedLights.Sort((a, b) => a.m_cameraDistanceOuter.CompareTo(b.m_cameraDistanceOuter));
        for (int i = 0; i < m_sortedLights.Count; i++) m_sortedLights[i].m_lightPrio = i;
    }

    // each frame: on or off, shadows or none, by priority and distance
    private IEnumerator UpdateLoop()
    {
        while (true)
        {
            float distance = m_cameraDistanceOuter + m_lightDistance * 0.25f;
            bool lit = (m_lightLimit < 0 || m_lightPrio < m_lightLimit) && (!m_lightLod || distance < m_lightDistance);
            bool shadow = lit && m_shadowLod && (m_shadowLimit < 0 || m_lightPrio < m_shadowLimit) && distance < m_shadowDistance;
            m_light.enabled = lit;
            m_light.shadows = shadow ? LightShadows.Soft : LightShadows.None;
            m_light.shadowStrength = m_baseShadowStrength;
            yield return null;
        }
    }
}
