// Stand-in for the Unity engine: Random (one seedable generator), since the engine cannot run here.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random rng = new System.Random();

        public static void InitState(int seed) { rng = new System.Random(seed); }

        /// <summary>
        /// NextDouble stays below 1, so value and the float Range never return their upper end,
        /// while Unity's value and float Range can both return it.
        /// </summary>
        public static float value => (float)rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), t = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(1f - z * z);
                return new Vector3(r * MathF.Cos(t), r * MathF.Sin(t), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float t = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(value);
                return new Vector2(r * MathF.Cos(t), r * MathF.Sin(t));
            }
        }
    }
}
