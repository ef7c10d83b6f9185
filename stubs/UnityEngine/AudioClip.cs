// Stand-in for Unity's AudioClip: a sound of a number of samples at a frequency (no sound data is kept).
namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        private int m_Samples;
        private int m_Frequency;

        /// <summary>The clip's length in seconds.</summary>
        public float length { get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Frequency = frequency };
        }
    }
}
