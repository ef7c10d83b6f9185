// Stand-in for Valheim's StealthSystem: how lit a point is, from the lights in the scene (their list is
// gathered again once a second); each enabled light adds up to 1, fading to nothing 10 m away.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StealthSystem : MonoBehaviour
{
    public static StealthSystem instance { get; private set; }

    public float m_lightReach = 10f;

    private Light[] m_allLights = new Light[0];
    private float m_lastLightListUpdate = float.NegativeInfinity;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLightLevel(Vector3 point)
    {
        if (Time.time - m_lastLightListUpdate >= 1f)
        {
            m_lastLightListUpdate = Time.time;
            m_allLights = FindObjectsOfType<Light>();
        }
        float level = 0f;
        foreach (Light light in m_allLights)
        {
            if (light == null || !light.isActiveAndEnabled) continue;
            level += Mathf.Clamp01(1f - Vector3.Distance(light.transform.position, point) / m_lightReach);
        }
        return level;
    }
}
