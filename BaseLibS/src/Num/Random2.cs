using System;

namespace BaseLibS.Num {
    /// <summary>
    /// Random number generator with a fixed seed, adding normally distributed numbers and random
    /// permutations to <see cref="Random"/>.
    /// </summary>
    public class Random2 : Random {
        private bool hasSpare;
        private double spare;

        public Random2(int seed) : base(seed) { }

        /// <summary>
        /// Standard normal deviate (Marsaglia polar method); the second deviate of each pair is kept
        /// for the next call.
        /// </summary>
        public double NextGaussian() {
            if (hasSpare) {
                hasSpare = false;
                return spare;
            }
            double u, v, s;
            do {
                u = 2 * NextDouble() - 1;
                v = 2 * NextDouble() - 1;
                s = u * u + v * v;
            } while (s >= 1 || s == 0);
            double f = Math.Sqrt(-2 * Math.Log(s) / s);
            spare = v * f;
            hasSpare = true;
            return u * f;
        }

        /// <summary>
        /// The numbers 0..n-1 in random order (Fisher-Yates shuffle).
        /// </summary>
        public int[] NextPermutation(int n) {
            int[] result = new int[n];
            for (int i = 0; i < n; i++) {
                result[i] = i;
            }
            for (int i = n - 1; i > 0; i--) {
                int j = Next(i + 1);
                int tmp = result[i];
                result[i] = result[j];
                result[j] = tmp;
            }
            return result;
        }
    }
}
