// Stand-in for Unity's AudioSource: keeps what is set on it (nothing is heard); the members that DorlaVan
// and the game use.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_Curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null; }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            return m_Curves.TryGetValue(type, out AnimationCurve curve) ? curve : new AnimationCurve();
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { m_Curves[type] = curve; }
    }
}
