// Stand-in for Unity's AudioListener: where sounds are heard from (its transform).
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
    }
}
