/*
 * Exposes one DIA window of a shared PeakListLayer, selected by index, through the generic
 * peak-list and deisotoping interfaces. Each member forwards to a Dia-suffixed method or
 * collection on the wrapped list, with the window index passed along. Several instances over the
 * same list can therefore each read and write their own window's data. The median interpolators,
 * quartile output, MS/MS match setter and multiplet-to-charge pairs keep no per-window data here;
 * they return null, do nothing or return an empty map.
 */
namespace MaxQuantPLibS.Data.Plist
{
    using System.Collections.Generic;

    using BaseLibS.Num;

    using MaxQuantLibS.Data;

    using MsLib.Raw;

    public class PeakListLayerMs2Dia : IPeakListLayer, IDeisotopingLayer
    {
        private readonly PeakListLayer peakList;

        /// <summary>
        /// Window number passed to every Dia call; it keys the per-window data on the wrapped list.
        /// </summary>
        private readonly int index;

        public PeakListLayerMs2Dia(PeakListLayer peakList, int index)
        {
            this.peakList = peakList;
            this.index = index;
        }

        public double GetCalibratedRtFromRt(double t)
        {
            return this.peakList.GetCalibratedRtFromRt(t);
        }

        public int Count
        {
            // Peak count of this window only.
            get { return this.peakList.GetPeakCountDia(this.index); }
        }
        public int[] IsotopeClusterIndices
        {
            set
            {
                this.peakList.SetIsotopeClusterIndicesDia(this.index, value);
            }
        }

        public int GetIsotopeClusterIndex(int i)
        {
            // Looks up peak i in this window's cluster index array on each call.
            return this.peakList.GetIsotopeClusterIndicesDia(index)[i];
        }

        public int GetCustomPeakColorIndex(int i)
        {
            return -1;
        }

        /// <summary>
        /// Computes the charge-sorted cluster ids for this window on the first call and caches them
        /// in the list's dictionary. Later calls return the cached table and ignore minCharge and
        /// maxCharge, so changing the range has no effect once an entry exists.
        /// </summary>
        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge)
        {
            if (!this.peakList.isotopeClusterIdsByChargeDia.ContainsKey(this.index))
            {
                // The sort reads this layer, so it works on this window's clusters and charges.
                this.peakList.isotopeClusterIdsByChargeDia.Add(this.index, Deisotoping.SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, this));
            }

            return this.peakList.isotopeClusterIdsByChargeDia[this.index];
        }

        public void SetIsoClusterIdsByCharge(int[][] value)
        {
            this.peakList.SetIsotopeClusterIdsByChargeDia(this.index, value);
        }

        public Peak GetPeak(int i)
        {
            return this.peakList.GetPeakDia(this.index, i);
        }

        public int IsotopeClusterCount
        {
            get { return this.peakList.GetIsotopeClusterCountDia(this.index); }
        }

        public double[] CenterMz
        {
            get { return this.peakList.GetCenterMzDia(this.index); }
            set
            {
                this.peakList.SetCenterMzDia(this.index, value);
            }
        }

        public double[] Intensities
        {
            get { return this.peakList.GetIntensitiesDia(this.index); }
            set
            {
                this.peakList.SetIntensitiesDia(this.index, value);
            }
        }

        public Multiplet[] Multiplets
        {
            set
            {
                this.peakList.SetMultipletsDia(this.index, value);
            }
        }

        public double[] MinTimes
        {
            get { return this.peakList.GetMinTimesDia(this.index); }
            set
            {
                this.peakList.SetMinTimesDia(this.index, value);
            }
        }

        public double[] MaxTimes
        {
            get { return this.peakList.GetMaxTimesDia(this.index); }
            set
            {
                this.peakList.SetMaxTimesDia(this.index, value);
            }
        }

        public int MultipletCount
        {
            get { return this.peakList.GetMultipletCountDia(this.index); }
        }

        /// <summary>
        /// For all three median maps the getters return null and the setters discard the value, so
        /// no per-window medians are kept.
        /// </summary>
        public Dictionary<int, LinearInterpolator> Medians10
        {
            get { return null; }
            set { }
        }
        public Dictionary<int, LinearInterpolator> Medians20
        {
            get { return null; }
            set { }
        }
        public Dictionary<int, LinearInterpolator> Medians21
        {
            get { return null; }
            set { }
        }

        public double GetIsotopeClusterIntensity(int i)
        {
            // The window index is passed along with GetPeak so that intensities are summed over
            // this window's peaks.
            return this.peakList.GetIsotopeClusterIntensityDia(i, GetPeak, this.index);
        }

        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return this.peakList.GetIsotopeClusterDia(i, this.index);
        }

        public Multiplet GetMultiplet(int i)
        {
            return this.peakList.GetMultipletDia(i, this.index);
        }
        public double GetMultipletIntensity(int i)
        {
            // Passes the layer itself so the list can reach this window's peaks and clusters.
            return this.peakList.GetMultipletClusterIntensityDia(
                i,
                this,
                this.index);
        }

        public void WriteQuartiles()
        {
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            return this.peakList.GetPeaksInRectangleDia(xMin, xMax, yMin, yMax, recalTimes, this.index);
        }

        public int GetMultipletCharge(int i)
        {
            return this.peakList.GetMultipletChargeDia(i, this.index);
        }

        public double GetCalibratedMultipletMass(int i)
        {
            return this.peakList.GetCalibratedMultipletMassDia(i, this.index);
        }

        /// <summary>
        /// Accepts MS/MS match data and does nothing with it.
        /// </summary>
        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawLayer file)
        {
        }

        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            return new Dictionary<int, int>();
        }

        public void PrecalcIntensities()
        {
        }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
        {
            // Builds clusters from this window's CenterMz, so clusterInd must refer to this
            // window's peaks. The clusters are stored in this window's slot of isotopeClustersDia.
            this.peakList.isotopeClustersDia[this.index] = Features.FeatureDetectionUtil.CreateIsotopeClusters(clusterInd, clusterCharges, this.CenterMz);
        }

        public double GetMassEstimate(int isoClusterIndex)
        {
            return this.peakList.GetMassEstimateDia(isoClusterIndex, this.index);
        }
    }
}
