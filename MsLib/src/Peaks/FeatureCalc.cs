/*
 * Computes shape features of a mass peak held in a Spectrum. The features are a center mass,
 * intensity-weighted variance, skewness and excess kurtosis about that center, maximum height, a
 * mass defect and an X+2/X+1 intensity ratio. CenterMass picks the most intense point and then
 * estimates the center either by a log-parabola (Gaussian) fit or by a weighted mean. The moment
 * methods take that center as an argument, so it has to be computed before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using MsLib.Data.Features;
using MsLib.Search;

namespace MsLib.Peaks
{
    public static class FeatureCalc
    {
        /// <summary>
        /// Finds the most intense point in minInd..maxInd (inclusive), takes up to five points
        /// centered on it, and hands them to the estimator chosen by centroidPosition.
        /// </summary>
        public static double CenterMass(int minInd, int centerInd, int maxInd, Spectrum spectrum, int npoints,
            CentroidPosition centroidPosition, int scanNumber)
        {
            double centerMass;

            var sum = 0f;
            var max = 0f;
            // max starts at 0 and the test is strict, so if every intensity in the range is at
            // most 0, imax stays 0.
            var imax = 0;
            for (var i = minInd; i <= maxInd; i++)
            {
                var intensity = spectrum.GetIntensity(i);
                sum += intensity;
                if (spectrum.GetIntensity(i) > max)
                {
                    max = spectrum.GetIntensity(i);
                    imax = i;
                }
            }

            var x = new List<double>();
            var y = new List<double>();

            // Collects indices imax-2..imax+2, clipped to the spectrum's bounds. For example, imax
            // = 1 gives indices 0..3, four points.
            for (var i2 = 0; i2 < 5; i2++)
            {
                if (imax - 2 + i2 >= 0 && imax - 2 + i2 < spectrum.CopyMasses().Length)
                {
                    x.Add(spectrum.GetMass(imax - 2 + i2));
                    y.Add(Convert.ToDouble(spectrum.GetIntensity(imax - 2 + i2)));
                }
            }
            var xArr = x.ToArray();
            var yArr = y.ToArray();

            switch (centroidPosition)
            {
                case CentroidPosition.Gaussian:
                    // The division is integer, so 5 points give ic = 2, the most intense point.
                    // Four points also give ic = 2.
                    var ic = Convert.ToInt32(Math.Floor(Convert.ToDouble(xArr.Length / 2)));
                    centerMass = EstimateN(xArr, yArr, ic);
                    break;
                case CentroidPosition.WeightedMean:
                    centerMass = EstimateWeightedMean(xArr, yArr);
                    break;
                default:
                    // Any other CentroidPosition value throws.
                    throw new Exception("Never get here.");
            }
            return centerMass;
        }

        /// <summary>
        /// 通常の加重平均の方法でpeak center masses を推定する．
        /// </summary>
        /// <param name="x">質量。 </param>
        /// <param name="y">強度。 </param>
        /// <returns>推定した peak center mass. </returns>
        public static double EstimateWeightedMean(IList<double> x, IList<double> y)
        {
            // The result is the sum of x·y divided by the sum of y. A zero total weight, including
            // empty lists, yields NaN or infinity instead of throwing.
            double centerMass = 0d;
            double sum = 0d;

            for (var i = 0; i < x.Count; i++)
            {
                centerMass += x[i] * y[i];
                sum += y[i];
            }
            return centerMass / sum;
        }

        /// <summary>
        /// データポイントにガウス関数をフィットさせて
        /// マスピークのセンターのマスを計算する．
        /// </summary>
        /// <param name="x">double</param>
        /// <param name="y">double</param>
        /// <param name="ic">int</param>
        /// <returns></returns>
        public static double EstimateN(double[] x, double[] y, int ic)
        {
            // The log transform below needs strictly positive intensities, so any zero or negative
            // point falls back to the weighted mean.
            if (y.Any(v => v <= 0))
            {
                return EstimateWeightedMean(x, y);
            }
            // Shifts the masses so that x[ic] becomes 0, which keeps the fitted x values near
            // zero. The caller's x and y arrays are overwritten in place: x is shifted and y is
            // replaced by its logarithm.
            var SM = x[ic];
            for (var i = 0; i < y.Length; i++)
            {
                x[i] = x[i] - SM;
                y[i] = Math.Log(y[i]);
            }
            var P2 = new double[3];
            // Least-squares fit of ln y = P2[0] + P2[1]·x + P2[2]·x², which is the log of a
            // Gaussian.
            NumUtils.LinFit2(x, y, P2, delegate(double x1, double[] a1)
            {
                a1[0] = 1;
                a1[1] = x1;
                a1[2] = x1 * x1;
            }
            );
            // The parabola's vertex lies at -P2[1]/(2·P2[2]); adding SM undoes the shift.
            return SM - P2[1] / P2[2] * 0.5;
        }

        public static double StandardDeviation(Spectrum spectrum, double centerMass)
        {
            var variance = Variance(spectrum, centerMass);
            return Math.Sqrt(variance);
        }

        /// <summary>
        /// Sums over every point in the spectrum, not a peak window, so the result describes
        /// everything the spectrum holds.
        /// </summary>
        public static double Variance(Spectrum spectrum, double centerMass)
        {
            var intensityPm = 0f;
            double variance = 0;
            for (var i = 0; i < spectrum.CopyMasses().Length; i++)
            {
                variance = variance + Math.Pow((spectrum.GetMass(i) - centerMass),2) * spectrum.GetIntensity(i);
                intensityPm = intensityPm + spectrum.GetIntensity(i);
            }
            return variance / Convert.ToDouble(intensityPm);
        }

        /// <summary>
        /// 最大強度を求める
        /// </summary>
        /// <param name="spectrum"> spectrum. </param>
        /// <returns>最大強度　float. </returns>
        public static float Height(Spectrum spectrum)
        {
            // Returns 0 for an empty spectrum or one whose intensities are all 0 or below.
            var maxIntensity = 0f;
            for (var i = 0; i < spectrum.CopyMasses().Length;i++)
            {
                if (spectrum.GetIntensity(i) > maxIntensity)
                {
                    maxIntensity = spectrum.GetIntensity(i);
                }
            }
            return maxIntensity;
        }

        /// <summary>
        /// 歪度を求める
        /// </summary>
        /// <param name="spectrum">spectrum. </param>
        /// <param name="centerMass">center mass. </param>
        /// <returns>スキューネス double. </returns>
        public static double Skewness(Spectrum spectrum, double centerMass)
        {
            double m2 = CentralMoment(spectrum,2,centerMass);
            double m3 = CentralMoment(spectrum,3,centerMass);
            // Standardized third moment: m3 / m2^1.5.
            return m3 / Math.Pow(m2, 1.5);
        }

        /// <summary>
        /// 尖度を求める
        /// </summary>
        /// <param name="spectrum">spectrum. </param>
        /// <param name="centerMass">center mass. </param>
        /// <returns>過剰尖度 double. </returns>
        public static double Kurtosis(Spectrum spectrum, double centerMass)
        {
            double m2 = CentralMoment(spectrum, 2, centerMass);
            double m4 = CentralMoment(spectrum, 4, centerMass);
            // Subtracting 3 gives excess kurtosis, which is 0 for a Gaussian.
            return (m4) / Math.Pow(m2, 2) - 3;
        }

        /// <summary>
        /// 強度で重み付けした中心モーメントを求める．
        /// </summary>
        /// <param name="spectrum">spectrum. </param>
        /// <param name="momentNumber">モーメントの次数. </param>
        /// <param name="centerMass">center mass. </param>
        /// <returns>中心モーメント. </returns>
        public static double CentralMoment(Spectrum spectrum, int momentNumber, double centerMass)
        {
            var intensityPm = 0f;
            double cm = 0d;
            for (var i = 0; i < spectrum.CopyMasses().Length; i++)
            {
                cm = cm + Math.Pow((spectrum.GetMass(i) - centerMass), momentNumber) * spectrum.GetIntensity(i);
                intensityPm = intensityPm + spectrum.GetIntensity(i);
            }
            // A zero total intensity makes this NaN or infinity.
            return cm / Convert.ToDouble(intensityPm);
        }

        /// <summary>
        /// "mass defect" をセンターマスから補正した質量数を引いた値で求める．
        /// </summary>
        /// <param name="centerMass1">a center mass.</param>
        /// <returns>mass defect.</returns>
        public static double MassDeficit(double centerMass1)
        {
            // Scales the mass by 0.99955 and rounds it to get a nominal mass. For example, 1000.5
            // × 0.99955 = 1000.0498, which rounds to 1000, so the result is 0.5. Math.Round rounds
            // exact .5 values to the even neighbour.
            return centerMass1 - Math.Round((centerMass1 * 0.99955));
        }

        /// <summary>
        /// [X+2]/X+1 の比率をを求める。
        /// </summary>
        /// <param name="intensity1">Xのintensity.</param>
        /// <param name="intensity2">X+1のintensity.</param>
        /// <param name="intensity3">X+2のintensity.</param>
        /// <returns>double.</returns>
        public static double PeakFactorProportion(float intensity1, float intensity2, float intensity3)
        {
            var intensityPmMass1 = intensity1;
            // Both intensities are expressed as percentages of intensity1, so intensity1 cancels
            // in the ratio. For example, (200, 50, 10) gives 25 and 5, which returns 0.2. The
            // division is done in float before conversion, and intensity2 = 0 gives infinity or
            // NaN.
            var intensityPmMass2 = (intensity2 / intensityPmMass1) * 100;
            var intensityPmMass3 = (intensity3 / intensityPmMass1) * 100;
            return Convert.ToDouble(intensityPmMass3 / intensityPmMass2);
        }

    }
}
