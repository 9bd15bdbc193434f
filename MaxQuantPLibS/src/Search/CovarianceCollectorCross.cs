/*
 * Collects paired score and length samples separately for each identification-class byte and turns
 * each class's samples into a covariance matrix. The two Add overloads feed samples in, one
 * directly and one by replaying another collector's samples. GetCovariance computes a class's
 * matrix on its first request and caches it, so samples added later for that class do not change
 * what it returns.
 */
using System.Collections.Generic;
using BaseLibS.Num;

namespace MaxQuantPLibS.Search {
    public class CovarianceCollectorCross {
        /// <summary>
        /// Parallel to seqLen: index i in both lists is the same sample, and Add creates both lists
        /// for a class at the same time.
        /// </summary>
        private readonly Dictionary<byte, List<double>> scores = new Dictionary<byte, List<double>>();
        private readonly Dictionary<byte, List<double>> seqLen = new Dictionary<byte, List<double>>();
        /// <summary>
        /// Cache filled only by CalcCovariance; entries are never removed or recomputed.
        /// </summary>
        private readonly Dictionary<byte, double[,]> covMatrix = new Dictionary<byte, double[,]>();

        public void Add(double s, double l, byte identificationClass) {
            if (!scores.ContainsKey(identificationClass)) {
                scores.Add(identificationClass, new List<double>());
                seqLen.Add(identificationClass, new List<double>());
            }
            // Caps each class at ten million samples; anything beyond is dropped from both lists,
            // so they stay the same length.
            if (scores[identificationClass].Count < 10000000) {
                scores[identificationClass].Add(s);
                seqLen[identificationClass].Add(l);
            }
        }

        public double[,] GetCovariance(byte identificationClass) {
            if (!covMatrix.ContainsKey(identificationClass)) {
                CalcCovariance(identificationClass);
            }
            return covMatrix[identificationClass];
        }

        private void CalcCovariance(byte identificationClass) {
            List<double> _temp;
            scores.TryGetValue(identificationClass, out _temp);
            // A class with no samples gets the covariance of no samples, as CovarianceCollector
            // gives when it is empty.
            if (_temp != null) {
                // Builds an n-by-2 matrix for NumUtils.CalcCovariance: row i is sample i, with
                // column 0 the score and column 1 the length.
                var temp = new double[_temp.Count, 2];
                for (int i = 0; i < _temp.Count; i++) {
                    temp[i, 0] = scores[identificationClass][i];
                    temp[i, 1] = seqLen[identificationClass][i];
                }
                covMatrix.Add(identificationClass, NumUtils.CalcCovariance(temp));
            } else {
                covMatrix.Add(identificationClass, NumUtils.CalcCovariance(new double[0, 2]));
            }
        }

        /// <summary>
        /// Each sample goes through Add, so the per-class cap applies to the combined count.
        /// Covariances already cached here are not refreshed.
        /// </summary>
        public void Add(CovarianceCollectorCross c) {
            foreach (byte t in c.scores.Keys) {
                for (int j = 0; j < c.scores[t].Count; j++) {
                    Add(c.scores[t][j], c.seqLen[t][j], t);
                }
            }
        }
    }
}
