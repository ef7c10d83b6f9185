// Stand-in for Unity's AudioReverbFilter: an effect on the sound of its object's AudioSource (nothing is heard).
namespace UnityEngine
{
    public class AudioReverbFilter : Behaviour
    {
    }
}
