using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils.Num.Clust
{
    public static class OneDClustering
    {
        /// <summary>
        /// Single-linkage clustering of one-dimensional values: after sorting, neighbours closer
        /// than binSize fall into the same cluster. Values inside one of the windows
        /// [minMasses[k], maxMasses[k]] form one cluster per window, whatever their spacing.
        /// Returns the indices (into values) of each cluster's members, clusters in ascending
        /// order of value. NaN values and double.MaxValue (the callers' placeholder of an empty set)
        /// are left out.
        /// </summary>
        public static int[][] Clustering(IList<double> values, double binSize, int nThreads, IList<double> minMasses,
            IList<double> maxMasses)
        {
            var order = Enumerable.Range(0, values.Count).Where(i => Math.Abs(values[i]) < double.MaxValue)
                .OrderBy(i => values[i]).ToArray();
            var windowCount = minMasses == null || maxMasses == null ? 0 : Math.Min(minMasses.Count, maxMasses.Count);
            var result = new List<int[]>();
            var current = new List<int>();
            var currentWindow = -1;
            var prev = double.NaN;
            foreach (var i in order)
            {
                var v = values[i];
                var window = -1;
                for (var k = 0; k < windowCount; k++)
                    if (v >= minMasses[k] && v <= maxMasses[k])
                    {
                        window = k;
                        break;
                    }
                var join = current.Count > 0 &&
                           (window >= 0 ? window == currentWindow : currentWindow < 0 && v - prev < binSize);
                if (!join && current.Count > 0)
                {
                    result.Add(current.ToArray());
                    current.Clear();
                }
                current.Add(i);
                currentWindow = window;
                prev = v;
            }
            if (current.Count > 0) result.Add(current.ToArray());
            return result.ToArray();
        }
    }
}
