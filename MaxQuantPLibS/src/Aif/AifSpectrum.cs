/*
 * Stores one AIF spectrum as eight parallel per-peak arrays that share one index, so every
 * operation reads or rebuilds all of them together. RemoveRedundancies merges neighbouring peaks
 * in place. TopX and Extract return a new spectrum built from chosen indices and leave this one
 * unchanged. The getters read single entries, and Dispose drops all arrays.
 */
using System;
using System.Collections.Generic;
using MsLib.Util;

using System.Linq;
using BaseLibS.Num;

namespace MaxQuantPLibS.Aif
{
    /// <summary>
    /// AIF spectrum with peak information (intensity, labelstate).
    /// </summary>
    public class AifSpectrum : System.IDisposable
    {
        public double[] Masses { get; private set; }
        
        public float[] Intensities { get; private set; }

        public int[] Weights { get; private set; }

        public int[] MultipletInds { get; private set; }

        public string[] Aacounts { get; private set; }

        public float[] Corrs { get; private set; }

        public bool[] IsCharge1 { get; private set; }

        public AifSpectrum(double[] masses, float[] intensities, int[] multipletState, int[] weight, string[] aacounts, float[] corr, bool[] isCharge1, int[] fragLengths)
        {
            // The arrays are stored as given and their lengths are not checked. Count uses only
            // Masses, while RemoveRedundancies and Extract index every array at the same
            // positions.
            Masses = masses;
            Intensities = intensities;
            MultipletInds = multipletState;
            Weights = weight;
            Aacounts = aacounts;
            Corrs = corr;
            IsCharge1 = isCharge1;
            FragmentLengths = fragLengths;
        }

        public int[] FragmentLengths { get; private set; }

        public int Count => Masses.Length;

        /// <summary>
        /// Combines the same peaks within resolution limit. This is to get rid of duplicate peaks that are sometime found in adjacent scans.
        /// </summary>
        public void RemoveRedundancies(double tolerance)
        {
            // An empty spectrum is left as is, because the seeding below reads index 0 of every
            // array.
            if (Masses.Length == 0)
            {
                return;
            }
            List<double> newMasses = new List<double>();
            List<float> newIntensities = new List<float>();
            List<int> newMultplets = new List<int>();
            List<int> newWeights = new List<int>();
            List<string> newAacounts = new List<string>();
            List<float> newCorrs = new List<float>();
            List<bool> newIsCharge1 = new List<bool>();
            List<int> newFragmentLengths = new List<int>();

            // The first peak seeds the output. Each later peak is compared only with the last
            // output entry, which may already hold several merged input peaks, so a run of
            // adjacent peaks in array order can collapse into one.
            newMasses.Add(Masses[0]);
            newIntensities.Add(Intensities[0]);
            newMultplets.Add(MultipletInds[0]);
            newWeights.Add(Weights[0]);
            newAacounts.Add(Aacounts[0]);
            newCorrs.Add(Corrs[0]);
            newIsCharge1.Add(IsCharge1[0]);
            newFragmentLengths.Add(FragmentLengths[0]);
            for (int i = 1; i < Masses.Length; i++)
            {
                // A merge needs both a mass match within tolerance against the current merged mass
                // and CanCombine on multiplet index and amino acid count. Otherwise the peak
                // starts a new output entry.
                if (MolUtil.MassMatch(newMasses[newMasses.Count - 1], Masses[i], tolerance, true)
                    && CanCombine(newMultplets[newMultplets.Count - 1], MultipletInds[i], newAacounts[newMultplets.Count - 1], Aacounts[i]))
                {
                    //peak is in the same cluster as its predecessor -> combine
                    newMasses[newMasses.Count - 1] = (newMasses[newMasses.Count - 1] * newIntensities[newIntensities.Count - 1] + Masses[i] * Intensities[i]) /
                        (newIntensities[newIntensities.Count - 1] + Intensities[i]);
                    // The mass above must be computed first because it uses the old summed
                    // intensity. For example, 500.000 at intensity 100 merged with 500.002 at 300
                    // gives (50000 + 150000.6) / 400 = 500.0015, and the intensity becomes 400.
                    newIntensities[newIntensities.Count - 1] = newIntensities[newIntensities.Count - 1] + Intensities[i];
                    // Weight, correlation and fragment length keep the larger value. The charge-1
                    // flag is set if either peak has it, and the amino acid count string keeps the
                    // first non-null one.
                    newWeights[newIntensities.Count - 1] = Math.Max(newWeights[newIntensities.Count - 1], Weights[i]);
                    // The multiplet index also keeps the larger value, so -1 merged with 3 becomes
                    // 3, and later peaks must then pass CanCombine against 3.
                    newMultplets[newIntensities.Count - 1] = Math.Max(newMultplets[newIntensities.Count - 1], MultipletInds[i]);
                    newAacounts[newIntensities.Count - 1] = newAacounts[newIntensities.Count - 1] ?? Aacounts[i];
                    newCorrs[newIntensities.Count - 1] = Math.Max(newCorrs[newIntensities.Count - 1], Corrs[i]);
                    newIsCharge1[newIntensities.Count - 1] = newIsCharge1[newIntensities.Count - 1] || IsCharge1[i];
                    newFragmentLengths[newIntensities.Count - 1] = Math.Max(newFragmentLengths[newIntensities.Count - 1], FragmentLengths[i]);
                }
                else
                {
                    newMasses.Add(Masses[i]);
                    newIntensities.Add(Intensities[i]);
                    newMultplets.Add(MultipletInds[i]);
                    newWeights.Add(Weights[i]);
                    newAacounts.Add(Aacounts[i]);
                    newCorrs.Add(Corrs[i]);
                    newIsCharge1.Add(IsCharge1[i]);
                    newFragmentLengths.Add(FragmentLengths[i]);
                }
            }
            // All eight arrays are replaced together, so they keep one length and one alignment.
            Masses = newMasses.ToArray();
            Intensities = newIntensities.ToArray();
            MultipletInds = newMultplets.ToArray();
            Weights = newWeights.ToArray();
            Aacounts = newAacounts.ToArray();
            Corrs = newCorrs.ToArray();
            IsCharge1 = newIsCharge1.ToArray();
            FragmentLengths = newFragmentLengths.ToArray();
        }

        /// <summary>
        /// Returns a new AIF spectrum containing at most the top x peaks within a running window (used interally).
        /// </summary>
        public AifSpectrum TopX(int topX, double window)
        {
            // TopXIndices scans peaks from first to last, so the kept indices ascend and the new
            // spectrum keeps this one's peak order.
            int[] inds = TopXIndices(topX, window, Intensities);
            return Extract(inds);
        }

        /// <summary>
        /// Extract the peaks at the specified indices
        /// </summary>
        public AifSpectrum Extract(int[] inds)
        {
            // Every array is subset with the same index list, so each peak's attributes stay
            // aligned.
            return new AifSpectrum(Masses.SubArray(inds),
                Intensities.SubArray(inds),
                MultipletInds.SubArray(inds),
                Weights.SubArray(inds),
                Aacounts.SubArray(inds),
                Corrs.SubArray(inds),
                IsCharge1.SubArray(inds),
                FragmentLengths.SubArray(inds));
        }

        /// <summary>
        /// Indices of the topx peaks in a running window
        /// </summary>
        private int[] TopXIndices(int topx, double window, IList<float> yvals)
        {
            // If there are no more peaks than topx, every peak is kept and no window test is done.
            if (Masses.Length <= topx) { return ArrayUtils.ConsecutiveInts(Masses.Length); }
            double halfW = window / 2d;
            List<int> inds = new List<int>();
            double firstX = Masses[0];
            double lastX = Masses[Masses.Length - 1];
            for (int curIndex = 0; curIndex < Count; curIndex++)
            {
                double curX = Masses[curIndex];
                // The window spans curX - halfW to curX + halfW in mass. CeilIndex and FloorIndex
                // on Masses turn it into an index range.
                int minId = Masses.CeilIndex(curX - halfW);
                int maxId = Masses.FloorIndex(curX + halfW); ;
                int myTopx = topx;
                // Where the window reaches past the first or last mass, the allowed count drops by
                // the overhang in mass units times topx, rounded. If the window overhangs both
                // ends, both reductions apply.
                if (curX - halfW < firstX)
                {
                    myTopx -= (int)Math.Round((firstX - curX + halfW) * topx);
                }
                if (curX + halfW > lastX)
                {
                    myTopx -= (int)Math.Round((curX + halfW - lastX) * topx);
                }
                double y = yvals[curIndex];
                int larger = 0;
                for (int i = minId; i <= maxId; i++)
                {
                    if (i == curIndex)
                    {
                        continue;
                    }
                    if (yvals[i] > y)
                    {
                        larger++;
                    }                    
                }
                // Only strictly more intense peaks count, so ties do not push each other out. With
                // topx 3 and no overhang, a peak with two stronger peaks in its window is kept,
                // and one with three is dropped.
                if (larger < myTopx)
                {
                    inds.Add(curIndex);
                }
            }
            return inds.ToArray();
        }

        /// <summary>
        /// Whether to peaks can be combined withe the same role and same amino acid labeling.
        /// </summary>
        private static bool CanCombine(int labelState1, int labelState2, IEquatable<string> aacount1, string aacount2)
        {
            // A label state of -1 on either side allows merging whatever the amino acid counts
            // are.
            if ((labelState1 == -1) || (labelState2 == -1))
            {
                return true;
            }
            else if (labelState1 == labelState2)
            {
                return aacount1.Equals(aacount2);
            }
            // Two different label states, neither of them -1, are never merged.
            return false;
        }

        /// <summary>
        /// Mass at specified index
        /// </summary>
        public double GetMass(int i)
        {
            return Masses[i];
        }

        /// <summary>
        /// Intensity at specified index
        /// </summary>
        public float GetIntensity(int i)
        {
            return Intensities[i];
        }

        /// <summary>
        /// Multiplet state at specified index
        /// </summary>
        public int GetMultipletState(int i)
        {
            return MultipletInds[i];
        }

        /// <summary>
        /// Weight at specified index
        /// </summary>
        public int GetWeight(int i)
        {
            return Weights[i];
        }
        /// <summary>
        /// Amino acid counts at specified index
        /// </summary>
        public string GetAacounts(int i)
        {
            return Aacounts[i];
        }

        public void Dispose()
        {
            // After Dispose every array property is null, so Count and the getters can no longer
            // be used.
            Masses = null;
            Intensities = null;
            Weights = null;
            MultipletInds = null;
            Aacounts = null;
            Corrs = null;
            IsCharge1 = null;
            FragmentLengths = null;
        }

        public float GetCorrelation(int i)
        {
            return Corrs[i];
        }
    }
}
