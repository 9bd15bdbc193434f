/*
 * Keeps the training arrays and, for each query, scans every point once, holding the k nearest in
 * a sorted list before averaging their targets.
 */
using System;
using BaseLibS.Api;
using BaseLibS.Num.Vector;

namespace NumPluginBase.Regression {
    /// <summary>
    /// Predicts the mean target of the k training points closest in Euclidean distance.
    /// </summary>
    [Serializable]
    public class KnnRegressionModel : RegressionModel {
        private readonly BaseVector[] x;
        private readonly double[] y;
        private readonly int k;

        public KnnRegressionModel(BaseVector[] x, double[] y, int k) {
            this.x = x;
            this.y = y;
            // k is clamped to the range 1 to the point count; for example, k 5 with 3 points uses
            // 3, and no points still gives 1.
            this.k = Math.Max(1, Math.Min(k, x.Length));
        }

        public override double Predict(BaseVector xTest) {
            // Keeps the k smallest distances found so far in ascending order.
            double[] bestDist = new double[k];
            int[] bestInd = new int[k];
            int count = 0;
            for (int i = 0; i < x.Length; i++) {
                double d = x[i].SumSquaredDiffs(xTest);
                // A point no closer than the current k-th is skipped, so ties keep the earlier
                // index.
                if (count == k && d >= bestDist[k - 1]) {
                    continue;
                }
                // Until the list is full, insert at the end; once it is full, overwrite the
                // farthest slot; then shift the new entry into order.
                int pos = count < k ? count++ : k - 1;
                while (pos > 0 && bestDist[pos - 1] > d) {
                    bestDist[pos] = bestDist[pos - 1];
                    bestInd[pos] = bestInd[pos - 1];
                    pos--;
                }
                bestDist[pos] = d;
                bestInd[pos] = i;
            }
            double sum = 0;
            for (int i = 0; i < count; i++) {
                sum += y[bestInd[i]];
            }
            // NaN only when there are no training points.
            return count == 0 ? double.NaN : sum / count;
        }
    }
}
