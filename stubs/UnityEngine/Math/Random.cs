// Stand-in for Unity's UnityEngine.Random (no engine here): a shared System.Random.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        // Integer range: max is exclusive (and min when min >= max).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (rng) return rng.Next(minInclusive, maxExclusive);
        }

        // Float range: both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static float value
        {
            get { lock (rng) return (float)(rng.Next(0, 0x1000001) / (double)0x1000000); }
        }
    }
}
