// Stand-in for Valheim's ZSFX: plays its object's sound once, at a volume between its bounds (nothing is
// heard here); it joins MonoUpdaters' ZSFX pass while enabled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZSFX : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public float m_minVol = 1f;
    public float m_maxVol = 1f;

    private AudioSource m_audioSource;

    private void Start()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null) return;
        m_audioSource.volume = (m_minVol + m_maxVol) * 0.5f;
        m_audioSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        Instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        Instances.Remove(this);
    }
}
