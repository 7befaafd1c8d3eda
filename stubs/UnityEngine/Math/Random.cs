// Stand-in for Unity's Random (UnityEngine), written for this plug-in's own use.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random rng = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;

        /// <summary>
        /// NextDouble never reaches 1, so this stub never returns maxInclusive, which Unity's float
        /// Range can.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (maxInclusive - minInclusive) * (float)rng.NextDouble();

        public static float value => (float)rng.NextDouble();

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }
    }
}
