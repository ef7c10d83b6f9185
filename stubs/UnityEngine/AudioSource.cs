// Stand-in for Unity's AudioSource: keeps what is set on it (nothing is heard, and the play position stays
// where it is set); the members that DorlaVan and the game use.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_Curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float panStereo { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null; }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            return m_Curves.TryGetValue(type, out AnimationCurve curve) ? curve : new AnimationCurve();
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { m_Curves[type] = curve; }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Stand-in for a group of Unity's audio mixer, where a source's sound is sent.</summary>
    public class AudioMixerGroup : Object
    {
    }
}
