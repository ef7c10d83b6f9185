// Stand-in for Valheim's StealthSystem: the light level at a point, which ShadowCull's ranking keeps the game's.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StealthSystem
{
    private Light[] m_allLights;
    private float m_lastLightListUpdate = float.NegativeInfinity;

    /// <summary>
    /// The sum of the lit point and spot lights' intensities at <paramref name="point"/>, each falling off to 0 at its range;
    /// the list of lights is refreshed once a second.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLightLevel(Vector3 point)
    {
        if (m_allLights == null || Time.time - m_lastLightListUpdate > 1f)
        {
            m_allLights = FindObjectsOfType<Light>();
            m_lastLightListUpdate = Time.time;
        }
        float level = 0f;
        foreach (Light light in m_allLights)
        {
            if (light == null || !light.isActiveAndEnabled || light.type == LightType.Directional || light.range <= 0f) continue;
            float distance = Vector3.Distance(point, light.transform.position);
            if (distance < light.range) level += light.intensity * (1f - distance / light.range);
        }
        return level;
    }
}
