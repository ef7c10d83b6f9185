// Stand-in for Valheim's AudioMan: where the game hears from (the enabled AudioListener), and the environment's
// ambient loop, played on a source of its own.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }

    private AudioListener m_activeAudioListener;
    private AudioSource m_ambientLoopSource;

    private void Awake()
    {
        instance = this;
        m_ambientLoopSource = gameObject.AddComponent<AudioSource>();
        m_ambientLoopSource.loop = true;
    }

    /// <summary>Plays the clip as the ambient loop at the volume (the one playing is replaced).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueAmbientLoop(AudioClip clip, float vol)
    {
        if (m_ambientLoopSource.clip == clip && m_ambientLoopSource.isPlaying)
        {
            m_ambientLoopSource.volume = vol;
            return;
        }
        m_ambientLoopSource.clip = clip;
        m_ambientLoopSource.volume = vol;
        m_ambientLoopSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAmbientLoop()
    {
        m_ambientLoopSource.Stop();
        m_ambientLoopSource.clip = null;
    }

    public AudioListener GetActiveAudioListener()
    {
        if (m_activeAudioListener != null && m_activeAudioListener.isActiveAndEnabled) return m_activeAudioListener;
        m_activeAudioListener = null;
        foreach (AudioListener listener in FindObjectsOfType<AudioListener>())
            if (listener.isActiveAndEnabled)
            {
                m_activeAudioListener = listener;
                break;
            }
        return m_activeAudioListener;
    }
}
