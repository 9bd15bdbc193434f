/*
 * Checks whether a multiplet passes its quality cuts. Its correlation must reach two step-function
 * thresholds, one looked up from an intensity score and one from a length score. Its lratio must
 * also not exceed a fixed limit. The constructor also builds an RtPredictData from the map, count,
 * regression model and retention time tolerance, which is exposed internally.
 */
using System;
using Utils.Num.OldRegression;
using System.Collections.Generic;

namespace MaxQuantPLibS.Aif
{
    /// <summary>
    /// Threshold on minimum correlation as function of multiplet intensity and multiplet length
    /// </summary>
    public class AifThresholds
    {
        private readonly double intensMin;
        private readonly double intensStep;
        private readonly float[] intensThresholds;
        private readonly double lenMin;
        private readonly double lenStep;
        private readonly float[] lenThresholds;
        private readonly double lratioThreshold;
        internal readonly RtPredictData rtPredictData;

        public AifThresholds(double intensMin, double intensStep, float[] intensThresholds, double lenMin, double lenStep, float[] lenThresholds,
            double lratioThreshold, AbstractRegressionModel qcc, double rtTol, Dictionary<char, Dictionary<ushort, int>> map,  int count)
        {
            this.intensMin = intensMin;
            this.intensStep = intensStep;
            this.intensThresholds = intensThresholds;
            this.lenMin = lenMin;
            this.lenStep = lenStep;
            this.lenThresholds = lenThresholds;
            this.lratioThreshold = lratioThreshold;
            this.rtPredictData = new RtPredictData(map,count,  qcc, rtTol);
        }

        /// <summary>
        /// Returns true if a multiplet is valid according to the defined threholds.
        /// </summary>
        internal bool IsValid(float intensScore, float lenScore, float corr, float lratio)
        {
            // Both thresholds are minimums, so a correlation equal to a threshold passes. The
            // first failed check returns false.
            if (corr < GetIntensityThreshold(intensScore))
            {
                return false;
            }
            if (corr < GetLenThreshold(lenScore))
            {
                return false;
            }
            return lratio <= lratioThreshold;
        }

        /// <summary>
        /// Retrieves the length-dependent threshold.
        /// </summary>
        private float GetLenThreshold(float lenScore)
        {
        
            // The score is binned in steps of lenStep starting at lenMin. For example, lenMin 2,
            // lenStep 0.5 and score 3.3 give floor(2.6) = 2, so lenThresholds[2] is used.
            int index = (int)Math.Floor((lenScore - lenMin) / lenStep);
            // Scores below lenMin fall to the first threshold and scores past the last bin to the
            // last one, so every score maps to an existing entry of a non-empty array.
            index = Math.Max(index, 0);
            index = Math.Min(index, lenThresholds.Length - 1);
            return lenThresholds[index];
        }

        /// <summary>
        /// Retrieves the intensity-dependent threshold.
        /// </summary>
        private float GetIntensityThreshold(float intensScore)
        {
           
            // This uses the same binning and clamping as the length threshold, with intensMin and
            // intensStep. For example, intensMin 5, intensStep 0.5 and score 4 give index -2,
            // which is clamped to 0.
            int index = (int)Math.Floor((intensScore - intensMin) / intensStep);
            index = Math.Max(index, 0);
            index = Math.Min(index, intensThresholds.Length - 1);
            return intensThresholds[index];
        }
    }
}
