// Stand-in for Unity's AudioDistortionFilter: an effect on the sound of its object's AudioSource (nothing is heard).
namespace UnityEngine
{
    public class AudioDistortionFilter : Behaviour
    {
    }
}
