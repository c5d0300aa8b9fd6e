// Stand-in for UnityEngine (Unity engine): Random numbers.
namespace UnityEngine
{
    /// <summary>
    /// Unity's random number source (one shared generator).
    /// </summary>
    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        /// <summary>A number in 0..1 (both inclusive).</summary>
        public static float value => (float)_random.NextDouble();

        /// <summary>A float in min..max (both inclusive).</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * (float)_random.NextDouble();
        }

        /// <summary>An int in min..max-1 (min when max is not above it).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive > minInclusive ? _random.Next(minInclusive, maxExclusive) : minInclusive;
        }

        /// <summary>A point inside the unit sphere.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                        return p;
                }
            }
        }
    }
}
