/*
 * Collects per-fragment statistics from identifications and turns them into score thresholds. Add
 * converts each identification's fragment intensities and lengths into intensity scores, log2
 * intensity ratios and log2 lengths, kept in parallel lists with the correlations.
 * CalculateThresholds estimates, for each grid position of intensity score or log length, the
 * correlation below which the fdr share of density lies, plus a quantile cutoff on log ratios.
 * AddRtPrediction should run before CalculateThresholds, since it sets the retention-time model,
 * tolerance, map and count passed into the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using Utils.Num.OldRegression;

namespace MaxQuantPLibS.Aif
{
    internal class AifInfo
    {
        private AbstractRegressionModel qcc;
        private double rtTol;
        private Dictionary<char, Dictionary<ushort, int>> map;
        private int count;
        private readonly List<float[]> intensityScores = new List<float[]>();
        private readonly List<float[]> logFragmentLengths = new List<float[]>();
        private readonly List<float[]> logRatios = new List<float[]>();

        private readonly List<float[]> corrs = new List<float[]>();

		/// <summary>
		/// corr and fragLengths must be at least as long as intensities, and index i refers to the
		/// same fragment in each. A ratio intensities[i]/intensity of 4 gives a log ratio of 2.
		/// </summary>
		internal void Add(
            float[] intensities, 
            float[] corr,
            int[] fragLengths,
            float intensity) 
        {
            var iScores = new float[intensities.Length];
            var lrs = new float[intensities.Length];
            var flogs = new float[intensities.Length];
            for (var i = 0; i < iScores.Length; i++)
            {
                iScores[i] = IterativeAif.IntensityScore(intensities[i], intensity);
                lrs[i] = (float)Math.Log(intensities[i] / intensity, 2);
                flogs[i] = (float)Math.Log(fragLengths[i], 2);
            }
            intensityScores.Add(iScores);
            logRatios.Add(lrs);
            logFragmentLengths.Add(flogs);
            corrs.Add(corr);
        }

        internal AifThresholds CalculateThresholds(double fdr)
        {
            double xmin1;
            double xstep1;
            var threshold1 = CalculateThreshold(fdr, out xmin1, out xstep1, intensityScores);
            double xmin2;
            double xstep2;
            var threshold2 = CalculateThreshold(fdr, out xmin2, out xstep2, logFragmentLengths);
            var thresholds3 = CalculateLratioThreshold(fdr);
            return new AifThresholds(xmin1, xstep1, threshold1, xmin2, xstep2, threshold2, thresholds3, qcc, rtTol, map, count);
        }

        /// <summary>
        /// Pools every stored log ratio and returns its (1 - fdr) quantile, so fdr 0.01 gives the
        /// 99th percentile.
        /// </summary>
        internal double CalculateLratioThreshold(double fdr)
        {
            var ratios = new List<float>();
            foreach (var logRatio in logRatios)
            {
                ratios.AddRange(logRatio);
            }
            return ArrayUtils.Quantile(ratios, (float)(1 - fdr));
        }

		/// <summary>
		/// x must be a list filled by Add, so that x[i] lines up element by element with corrs[i].
		/// </summary>
		internal float[] CalculateThreshold(double fdr, out double xmin, out double xStep, List<float[]> x)
        {
            var intens = new List<float>();
            var corr = new List<float>();
            for (var i = 0; i < x.Count; i++)
            {
                intens.AddRange(x[i]);
                corr.AddRange(corrs[i]);
            }

            double xmax;
            double ymin, ymax;
            DensityEstimation.CalcRanges(intens, corr, out xmin, out xmax, out ymin, out ymax);
            // Each axis of the density grid is split into 600 steps between its range limits.
            xStep = (xmax - xmin) / 600;
            var yStep = (ymax - ymin) / 600;
            var y = DensityEstimation.GetValuesOnGrid(intens, xmin, xStep, 600,
                corr, ymin, yStep, 600);
            var thresholds = new float[y.GetLength(0)];
            for (var i = 0; i < y.GetLength(0); i++)
            {
                // Rows are normalized to sum 1 so the cumulative sum below compares directly with
                // fdr.
                double sum = 0;
                for (var j = 0; j < y.GetLength(1); j++)
                {
                    sum += y[i, j];
                }
                for (var j = 0; j < y.GetLength(1); j++)
                {
                    y[i, j] = (float)(y[i, j] / sum);
                }
                // Kept as the last cell when no cumulative sum exceeds fdr.
                var pos = y.GetLength(1) - 1;
                sum = 0;
                for (var j = 0; j < y.GetLength(1); j++)
                {
                    sum += y[i, j];
                    if (sum > fdr)
                    {
                        pos = j;
                        break;
                    }
                }
                // The threshold is the centre of the chosen cell. With ymin 0, yStep 0.002 and pos
                // 10, it is 0.021.
                thresholds[i] = (float) (ymin + yStep*(pos + 0.5));
            }
            MakeMonotone(thresholds);
            return thresholds;
        }

        /// <summary>
        /// Walks backwards, capping each value at the minimum of all later values, so thresholds
        /// never rise along x. For example, [0.5, 0.3, 0.4] becomes [0.3, 0.3, 0.4].
        /// </summary>
        private static void MakeMonotone(IList<float> thresholds)
        {
            var maxThr = float.MaxValue;
            for (var i = thresholds.Count - 1; i >= 0; i--)
            {
                if (thresholds[i] > maxThr)
                {
                    thresholds[i] = maxThr;
                }
                maxThr = Math.Min(thresholds[i], maxThr);
            }
        }

        public void AddRtPrediction(RtPredictDataCollector dc)
        {
            var x = dc.GetXData();
            var t = dc.GetYData();
            // The quadratic model is used only with at least 2·p² samples for p columns; for
            // example, 3 columns need 18 rows.
            if (x.GetLength(0) >= 2 * x.GetLength(1) * x.GetLength(1))
            {
                qcc = new QuadraticCanonicalCorrelation(1);
            }
            else
            {
                qcc = new CanonicalCorrelation(1);
            }
            qcc.Train(x, t);

            var prediction = qcc.Test(x);
            for (var i = 0; i < prediction.Length; i++)
            {
                // Turns predictions into residuals, observed minus predicted.
                prediction[i] = t[i] - prediction[i];
            }
            var quants = ArrayUtils.Quantiles(prediction, new []{ 0.25, 0.75 });
            // The tolerance is twice the interquartile range of the residuals; quartiles of -0.5
            // and 0.7 give 2.4.
            rtTol = 2 * (quants[1] - quants[0]);
            map = dc.map;
            count = dc.count;
        }
    }
}
