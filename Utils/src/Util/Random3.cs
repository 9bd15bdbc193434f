using System;

namespace Utils.Util
{
    /// <summary>
    /// Random number source that may be shared between threads: each call takes a lock around
    /// one System.Random.
    /// </summary>
    public class Random3
    {
        private readonly Random random;
        private readonly object locker = new object();

        public Random3()
        {
            random = new Random();
        }

        public Random3(int seed)
        {
            random = new Random(seed);
        }

        public int Next()
        {
            lock (locker) return random.Next();
        }

        public int Next(int maxValue)
        {
            lock (locker) return random.Next(maxValue);
        }

        public int Next(int minValue, int maxValue)
        {
            lock (locker) return random.Next(minValue, maxValue);
        }

        public double NextDouble()
        {
            lock (locker) return random.NextDouble();
        }
    }
}
