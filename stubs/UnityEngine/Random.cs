// Stand-in for Unity's Random: one seedable generator (xorshift128) shared by all callers; its state can be
// read and put back, so a caller can draw a repeatable sequence from a seed of its own and then restore it.
namespace UnityEngine
{
    public static class Random
    {
        [System.Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State s_state = Seeded(unchecked((int)System.DateTime.Now.Ticks));

        public static State state { get { return s_state; } set { s_state = value; } }

        public static void InitState(int seed) { s_state = Seeded(seed); }

        private static State Seeded(int seed)
        {
            // the seed spread over the four words, none of them zero
            uint x = unchecked((uint)seed);
            var s = new State();
            s.s0 = x = unchecked(x * 1812433253u + 1u);
            s.s1 = x = unchecked(x * 1812433253u + 1u);
            s.s2 = x = unchecked(x * 1812433253u + 1u);
            s.s3 = unchecked(x * 1812433253u + 1u);
            return s;
        }

        private static uint Next()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        /// <summary>A number from 0 to 1, both included.</summary>
        public static float value { get { return (Next() & 0x7FFFFF) / (float)0x7FFFFF; } }

        /// <summary>A number from min to max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive) { return minInclusive + (maxInclusive - minInclusive) * value; }

        /// <summary>A point inside the circle of radius 1, evenly spread.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            }
        }
    }
}
