// Stand-in for Valheim's LightFlicker: flickers its light's strength while the "LightFlicker" graphics
// setting is on (the strength is kept; nothing is lit here). It follows the settings while enabled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LightFlicker : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;

    private float m_strength = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        GraphicsSettingsManager.GraphicsSettingsChanged += ApplySettings;
        ApplySettings();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        GraphicsSettingsManager.GraphicsSettingsChanged -= ApplySettings;
        Instances.Remove(this);
    }

    /// <summary>With flicker off the light stays at full strength and leaves the update pass.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplySettings()
    {
        if (GraphicsSettingsManager.GetSetting("LightFlicker", 1) == 0)
        {
            Instances.Remove(this);
            m_strength = 1f;
        }
        else if (!Instances.Contains(this))
        {
            Instances.Add(this);
        }
    }

    public void CustomUpdate(float deltaTime, float time)
    {
        m_strength = 1f - m_flickerIntensity * Mathf.PerlinNoise(time * m_flickerSpeed, GetInstanceID() * 0.1f);
    }
}
