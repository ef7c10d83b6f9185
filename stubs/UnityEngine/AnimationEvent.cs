// Stand-in for Unity's AnimationEvent: what an animation clip hands the method it calls; the host's
// animator fills it.
namespace UnityEngine
{
    public class AnimationEvent
    {
        public AnimatorClipInfo animatorClipInfo;
    }

    public struct AnimatorClipInfo
    {
        public float weight;
    }
}
