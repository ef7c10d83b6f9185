// Stand-in for Unity's Random: one process-wide generator (xorshift128) whose state can be read, set and seeded, so
// that a draw seeded with a number repeats (EnvMan picks the environment of a period that way, DorlaVan repeats it).
namespace UnityEngine
{
    public static class Random
    {
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State s_state = Seeded(System.Environment.TickCount);

        public static State state
        {
            get { return s_state; }
            set { s_state = value; }
        }

        public static void InitState(int seed) { s_state = Seeded(seed); }

        private static State Seeded(int seed)
        {
            // Each word from the one before it (a multiplicative congruential step), none of them zero.
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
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

        /// <summary>A number in 0..1, both ends included.</summary>
        public static float value { get { return (Next() & 0x7FFFFF) / (float)0x7FFFFF; } }

        /// <summary>A number in min..max, both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>A point in the circle of radius 1.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f, radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }
}
