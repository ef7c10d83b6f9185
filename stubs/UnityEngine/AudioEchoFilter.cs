// Stand-in for Unity's AudioEchoFilter: an effect on the sound of its object's AudioSource (nothing is heard).
namespace UnityEngine
{
    public class AudioEchoFilter : Behaviour
    {
    }
}
