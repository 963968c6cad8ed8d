// Stand-in for Unity's Random: a System.Random-backed generator, reseeded by EngineLoop.Reset.
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// The fixed seed 0 makes every run, and every ResetState, repeat the same sequence,
        /// whereas Unity's seed differs between runs unless InitState is called.
        /// </summary>
        static System.Random _rng = new System.Random(0);

        internal static void ResetState() => _rng = new System.Random(0);

        public static float value => (float)(_rng.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) =>
            _rng.Next(Math.Min(minInclusive, maxExclusive), Math.Max(minInclusive, maxExclusive));

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        public static Quaternion rotation
        {
            get
            {
                // Uniform rotation from three uniform numbers (subgroup algorithm).
                float u1 = value, u2 = value * 2f * MathF.PI, u3 = value * 2f * MathF.PI;
                float s1 = MathF.Sqrt(1f - u1), s2 = MathF.Sqrt(u1);
                return new Quaternion(s1 * MathF.Sin(u2), s1 * MathF.Cos(u2), s2 * MathF.Sin(u3), s2 * MathF.Cos(u3));
            }
        }
    }
}
