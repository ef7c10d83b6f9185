// Stand-in for Unity's AudioLowPassFilter: an effect on the sound of its object's AudioSource (nothing is heard).
namespace UnityEngine
{
    public class AudioLowPassFilter : Behaviour
    {
    }
}
