// Stand-in for Unity's AudioHighPassFilter: an effect on the sound of its object's AudioSource (nothing is heard).
namespace UnityEngine
{
    public class AudioHighPassFilter : Behaviour
    {
    }
}
