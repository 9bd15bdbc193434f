/*
 * Wraps one PeakListLayer and forwards almost every member to it. Every setter changes the wrapped
 * list itself, and through it any other holder of that list. GetCustomPeakColorIndex answers on
 * its own. GetIsoClusterIdsByCharge computes and stores its value on first demand.
 * CreateIsotopeClusters builds the clusters from the centre m/z values before storing them.
 * IsotopeClusterIndices and Multiplets can only be set here, so deisotoping and label assembly
 * store their results through this adapter.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Data.Plist
{
    /// <summary>
    /// Adapter for the MS1 peaks of a PeakListLayer: every member reads and writes the list's own
    /// (MS1) peaks, isotope clusters and multiplets, so deisotoping, label assembly and the viewer
    /// work on them through the shared peak-list interfaces.
    /// </summary>
    public class PeakListLayerMs1 : IPeakListLayer, IDeisotopingLayer
    {
        /// <summary>
        /// The wrapped list is shared, not copied; the adapter keeps no state of its own.
        /// </summary>
        private readonly PeakListLayer peakList;

        public PeakListLayerMs1(PeakListLayer peakList)
        {
            this.peakList = peakList;
        }

        public double GetCalibratedRtFromRt(double t)
        {
            return peakList.GetCalibratedRtFromRt(t);
        }

        /// <summary>
        /// The number of MS1 peaks, which is the valid index range of GetPeak and
        /// GetIsotopeClusterIndex.
        /// </summary>
        public int Count => peakList.PeakCount;

        public int[] IsotopeClusterIndices
        {
            set { peakList.IsotopeClusterIndices = value; }
        }

        public int GetIsotopeClusterIndex(int i)
        {
            // A negative entry marks a peak in no isotope cluster, as ComplexityData reads it.
            return peakList.IsotopeClusterIndices[i];
        }

        /// <summary>
        /// -1: MS1 peaks have no custom colour.
        /// </summary>
        public int GetCustomPeakColorIndex(int i)
        {
            return -1;
        }

        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge)
        {
            // Deisotoping sets them in memory only; a peak list read back from disk sorts them anew.
            if (peakList.IsoClusterIdsByCharge == null)
            {
                // Passes this adapter so that sorting reads clusters and peaks through the same
                // MS1 view. Once stored, the result is returned on later calls whatever minCharge
                // and maxCharge are passed.
                peakList.IsoClusterIdsByCharge = Deisotoping.SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, this);
            }
            return peakList.IsoClusterIdsByCharge;
        }

        public void SetIsoClusterIdsByCharge(int[][] value)
        {
            // Setting null makes the next GetIsoClusterIdsByCharge sort the clusters anew with the
            // charge range it is given.
            peakList.IsoClusterIdsByCharge = value;
        }

        public Peak GetPeak(int i)
        {
            return peakList.GetPeak(i);
        }

        public int IsotopeClusterCount => peakList.IsotopeClusterCount;

        public double[] CenterMz
        {
            get { return peakList.CenterMz; }
            set { peakList.CenterMz = value; }
        }

        public double[] Intensities
        {
            get { return peakList.Intensities; }
            set { peakList.Intensities = value; }
        }

        public Multiplet[] Multiplets
        {
            set { peakList.Multiplets = value; }
        }

        public double[] MinTimes
        {
            get { return peakList.MinTimes; }
            set { peakList.MinTimes = value; }
        }

        public double[] MaxTimes
        {
            get { return peakList.MaxTimes; }
            set { peakList.MaxTimes = value; }
        }

        public int MultipletCount => peakList.MultipletCount;

        public Dictionary<int, LinearInterpolator> Medians10
        {
            get { return peakList.Medians10; }
            set { peakList.Medians10 = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians20
        {
            get { return peakList.Medians20; }
            set { peakList.Medians20 = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians21
        {
            get { return peakList.Medians21; }
            set { peakList.Medians21 = value; }
        }

        public double GetIsotopeClusterIntensity(int i)
        {
            // Passes this adapter's GetPeak as the peak accessor, so the intensity is summed over
            // the list's own MS1 peaks.
            return peakList.GetIsotopeClusterIntensity(i, GetPeak);
        }

        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return peakList.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i)
        {
            return peakList.GetMultiplet(i);
        }

        public double GetMultipletIntensity(int i)
        {
            // Forwards to the list's GetMultipletClusterIntensity with the same MS1 peak accessor.
            return peakList.GetMultipletClusterIntensity(i, GetPeak);
        }

        public void WriteQuartiles()
        {
            peakList.WriteQuartiles();
        }

        public int[] GetPeaksInRectangle(double mzMin, double mzMax, double rtMin, double rtMax, bool recalTimes)
        {
            return peakList.GetPeaksInRectangle(mzMin, mzMax, rtMin, rtMax, recalTimes);
        }

        public int GetMultipletCharge(int i)
        {
            return peakList.GetMultipletCharge(i);
        }

        public double GetCalibratedMultipletMass(int i)
        {
            return peakList.GetCalibratedMultipletMass(i);
        }

        public double GetMassEstimate(int isoClusterIndex)
        {
            return peakList.GetMassEstimate(isoClusterIndex);
        }

        /// <summary>
        /// Forwards to the list's GetMultipletCluster2ChargePair.
        /// </summary>
        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            return peakList.GetMultipletCluster2ChargePair();
        }

        public void PrecalcIntensities()
        {
            peakList.PrecalcIntensities();
        }

        /// <summary>
        /// Replaces the list's isotope clusters by those built from the MS1 centre m/z values.
        /// </summary>
        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
        {
            // Reads CenterMz at the time of the call, so the centre m/z values must be set before
            // the clusters are built.
            peakList.IsotopeClusters = FeatureDetectionUtil.CreateIsotopeClusters(clusterInd, clusterCharges, CenterMz);
        }
    }
}
