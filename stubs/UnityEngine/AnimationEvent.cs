// Stand-in for Unity's AnimationEvent: what an animation clip hands the method it calls; the host's
// animator fills it.
namespace UnityEngine
{
    public class AnimationEvent
    {
        public string functionName = "";
        public string stringParameter = "";
        public float floatParameter;
        public int intParameter;
        public float time;
        public AnimatorClipInfo animatorClipInfo;
    }

    public struct AnimatorClipInfo
    {
        public float weight;
    }
}
