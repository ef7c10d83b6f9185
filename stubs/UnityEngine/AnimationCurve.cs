// Stand-in for Unity's AnimationCurve and Keyframe: a curve through its keys, straight between them.
namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }

        public int length { get { return keys.Length; } }

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    // Blends in a straight line between the two keys, unlike Unity, which curves
                    // along the keys' tangents.
                    return b.time > a.time ? Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time)) : b.value;
                }
            return keys[keys.Length - 1].value;
        }
    }
}
