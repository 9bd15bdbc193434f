using System;
using BaseLibS.Num.Matrix;

namespace BaseLibS.Num.Cluster {
    /// <summary>Agglomerative clustering of n items from their n x n distance matrix.</summary>
    public class HierarchicalClustering {
        /// <summary>Returns the n - 1 merges in their order; node k has the smallest remaining distance at step k.
        /// If transpose is set, the distance of items i and j is read from distances[j, i]; if squareDistances
        /// is set, distances are squared before clustering. progress gets the number of merges done.</summary>
        public HierarchicalClusterNode[] TreeCluster(MatrixIndexer distances, HierarchicalClusterLinkage linkage,
            bool transpose, bool squareDistances, int nthreads, Action<int> progress) {
            int n = distances.RowCount;
            if (n < 2) {
                return new HierarchicalClusterNode[0];
            }
            double[,] d = new double[n, n];
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < i; j++) {
                    double v = transpose ? distances[j, i] : distances[i, j];
                    if (squareDistances) {
                        v *= v;
                    }
                    d[i, j] = d[j, i] = v;
                }
            }
            int[] id = ArrayUtils.ConsecutiveInts(n);
            int[] size = ArrayUtils.FillArray(1, n);
            bool[] active = ArrayUtils.FillArray(true, n);
            HierarchicalClusterNode[] result = new HierarchicalClusterNode[n - 1];
            for (int step = 0; step < n - 1; step++) {
                int bi = -1, bj = -1;
                double best = double.MaxValue;
                for (int i = 0; i < n; i++) {
                    if (!active[i]) {
                        continue;
                    }
                    for (int j = 0; j < i; j++) {
                        if (active[j] && (bi == -1 || d[i, j] < best)) {
                            best = d[i, j];
                            bi = i;
                            bj = j;
                        }
                    }
                }
                result[step] = new HierarchicalClusterNode {left = id[bj], right = id[bi], distance = best};
                for (int k = 0; k < n; k++) {
                    if (!active[k] || k == bi || k == bj) {
                        continue;
                    }
                    double v;
                    switch (linkage) {
                        case HierarchicalClusterLinkage.Single:
                            v = Math.Min(d[bi, k], d[bj, k]);
                            break;
                        case HierarchicalClusterLinkage.Maximum:
                            v = Math.Max(d[bi, k], d[bj, k]);
                            break;
                        default:
                            v = (d[bi, k] * size[bi] + d[bj, k] * size[bj]) / (size[bi] + size[bj]);
                            break;
                    }
                    d[bj, k] = d[k, bj] = v;
                }
                size[bj] += size[bi];
                active[bi] = false;
                id[bj] = -step - 1;
                progress?.Invoke(step + 1);
            }
            return result;
        }
    }
}
