// Stand-in for Valheim's AudioMan: where the game hears from (the enabled AudioListener).
using UnityEngine;

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }

    private AudioListener m_activeAudioListener;

    private void Awake()
    {
        instance = this;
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
