// Stand-in for Valheim's EnvSetup: one environment (weather) of the world: its light, fog, clouds, aurora and wind
// by time of day, whether it is wet, cold or freezing, its ambient sound, and the weather systems it runs.
using System;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_alwaysDark;
    public float m_snowBuildup;

    public Color m_ambColorDay = Color.white;
    public Color m_ambColorNight = Color.white;
    public Color m_fogColorDay = Color.white;
    public Color m_fogColorEvening = Color.white;
    public Color m_fogColorMorning = Color.white;
    public Color m_fogColorNight = Color.white;
    public Color m_fogColorSunDay = Color.white;
    public Color m_fogColorSunEvening = Color.white;
    public Color m_fogColorSunMorning = Color.white;
    public Color m_fogColorSunNight = Color.white;
    public float m_fogDensityDay = 0.001f;
    public float m_fogDensityEvening = 0.001f;
    public float m_fogDensityMorning = 0.001f;
    public float m_fogDensityNight = 0.001f;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorEvening = Color.white;
    public Color m_sunColorMorning = Color.white;
    public Color m_sunColorNight = Color.white;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_sunAngle = 60f;

    public float m_auroraIntensityDay;
    public float m_auroraIntensityEvening;
    public float m_auroraIntensityMorning;
    public float m_auroraIntensityNight;
    public Texture m_auroraGradientTexture;
    public float m_rainCloudAlpha;
    public float m_cloudOpacityDay = 1f;
    public float m_cloudOpacityEvening = 1f;
    public float m_cloudOpacityMorning = 1f;
    public float m_cloudOpacityNight = 1f;
    public Color m_ambientOcclusionColor = Color.black;
    public float m_aoIntensityDay = 1f;
    public float m_aoIntensityEvening = 1f;
    public float m_aoIntensityMorning = 1f;
    public float m_aoIntensityNight = 1f;

    public float m_windMin;
    public float m_windMax = 1f;

    /// <summary>The weather systems (rain, snow, mist...) that run while this environment rules.</summary>
    public GameObject[] m_psystems;
    /// <summary>Whether the weather systems stop under a roof.</summary>
    public bool m_psystemsOutsideOnly;
    /// <summary>An object that stands while this environment rules (a storm with its thunder).</summary>
    public GameObject m_envObject;
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;

    public EnvSetup Clone()
    {
        return (EnvSetup)MemberwiseClone();
    }
}
