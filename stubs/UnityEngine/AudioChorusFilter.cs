// Stand-in for Unity's AudioChorusFilter: an effect on the sound of its object's AudioSource (nothing is heard).
namespace UnityEngine
{
    public class AudioChorusFilter : Behaviour
    {
    }
}
