/*
 * Exposes the Neucode peak set of a shared PeakListLayer through the generic layer interfaces used
 * for peak access and deisotoping. Almost every member forwards to a Neucode-suffixed array or
 * method on the wrapped list. Writes through this object therefore change the shared list, and
 * anything else holding that list sees them. Peak indices i are positions in the Neucode arrays.
 * GetPeak is passed as a callback wherever the shared list must read peaks, so intensity sums are
 * taken over Neucode peaks.
 */
namespace MaxQuantPLibS.Data.Plist
{
    using System.Collections.Generic;

    using BaseLibS.Num;

    using MaxQuantLibS.Data;

    public class PeakListLayerMs1Neucode : IPeakListLayer, IDeisotopingLayer
    {
        /// <summary>
        /// Shared list that owns all the data; this class keeps no arrays of its own.
        /// </summary>
        private readonly PeakListLayer peakList;

        public PeakListLayerMs1Neucode(PeakListLayer peakList)
        {
            this.peakList = peakList;
        }

        /// <summary>
        /// Retention-time calibration is delegated to the shared list, so Neucode peaks get the
        /// same calibration as the rest of the list.
        /// </summary>
        public double GetCalibratedRtFromRt(double t)
        {
            return this.peakList.GetCalibratedRtFromRt(t);
        }

        public int Count
        {
            get { return this.peakList.PeakCountNeucode; }
        }

        /// <summary>
        /// Write-only. The indices go to the list's general IsotopeClusterIndices property, not to
        /// a Neucode-specific one.
        /// </summary>
        public int[] IsotopeClusterIndices
        {
            set
            {
                this.peakList.IsotopeClusterIndices = value;
            }
        }


        /// <summary>
        /// Returns -1 for every i whatever the clustering, so callers get no per-peak cluster index
        /// from this layer.
        /// </summary>
        public int GetIsotopeClusterIndex(int i)
        {
            return -1;
        }

        /// <summary>
        /// Maps a Neucode peak index to a cluster number through NeucodePeakToCluster; i must lie
        /// within that array.
        /// </summary>
        public int GetCustomPeakColorIndex(int i)
        {
            return peakList.NeucodePeakToCluster[i];
        }

        /// <summary>
        /// minCharge and maxCharge are ignored, and the stored table is returned unchanged.
        /// </summary>
        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge)
        {
            return peakList.IsoClusterIdsByCharge;
        }

        public void SetIsoClusterIdsByCharge(int[][] value)
        {
            peakList.IsoClusterIdsByCharge = value;
        }

        public Peak GetPeak(int i)
        {
            return peakList.GetPeakNeucode(i);
        }


        public int IsotopeClusterCount
        {
            get { return this.peakList.IsotopeClusterCount; }
        }

        public double[] CenterMz
        {
            get { return this.peakList.CenterMzNeucode; }
            set
            {
                this.peakList.CenterMzNeucode = value;
            }
        }

        public double[] Intensities
        {
            get { return this.peakList.IntensitiesNeucode; }
            set
            {
                this.peakList.IntensitiesNeucode = value;
            }
        }

        public Multiplet[] Multiplets
        {
            set
            {
                this.peakList.Multiplets = value;
            }
        }

        public double[] MinTimes
        {
            get { return this.peakList.MinTimesNeucode; }
            set
            {
                this.peakList.MinTimesNeucode = value;
            }
        }

        public double[] MaxTimes
        {
            get { return this.peakList.MaxTimesNeucode; }
            set
            {
                this.peakList.MaxTimesNeucode = value;
            }
        }

        public int MultipletCount
        {
            get { return this.peakList.MultipletCount; }
        }

        public Dictionary<int, LinearInterpolator> Medians10
        {
            get
            {
                return peakList.Medians10;
            }
            set
            {
                peakList.Medians10 = value;
            }
        }

        public Dictionary<int, LinearInterpolator> Medians20
        {
            get
            {
                return peakList.Medians20;
            }
            set
            {
                peakList.Medians20 = value;
            }
        }

        public Dictionary<int, LinearInterpolator> Medians21
        {
            get
            {
                return peakList.Medians21;
            }
            set
            {
                peakList.Medians21 = value;
            }
        }

        /// <summary>
        /// GetPeak is passed in so that the shared summation looks up Neucode peaks for the members
        /// of cluster i.
        /// </summary>
        public double GetIsotopeClusterIntensity(int i)
        {
            return this.peakList.GetIsotopeClusterIntensity(i, GetPeak);
        }

        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return this.peakList.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i)
        {
            return this.peakList.GetMultiplet(i);
        }

        public double GetMultipletIntensity(int i)
        {
            return peakList.GetMultipletClusterIntensity(
                i,
                GetPeak);
        }

        public void WriteQuartiles()
        {
            peakList.WriteQuartiles();
        }

        /// <summary>
        /// The rectangle search runs on the Neucode peak arrays, and recalTimes is forwarded
        /// unchanged.
        /// </summary>
        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax, bool recalTimes)
        {
            return peakList.GetPeaksInRectangleNeucode(mzRangeMin, mzRangeMax, rtRangeMin, rtRangeMax, recalTimes);
        }

        public int GetMultipletCharge(int index)
        {
            return this.peakList.GetMultipletCharge(index);
        }

        public double GetCalibratedMultipletMass(int i)
        {
            return this.peakList.GetCalibratedMultipletMass(i);
        }

        public double GetMassEstimate(int isoClusterIndices)
        {
            return this.peakList.GetMassEstimate(isoClusterIndices);
        }

        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            return peakList.GetMultipletCluster2ChargePair();
        }

        /// <summary>
        /// Deisotoping receives the cluster count, the cluster getter, the Neucode Intensities
        /// array and the GetPeaks batch lookup, so the precomputed values come from Neucode peaks.
        /// </summary>
        public void PrecalcIntensities()
        {
            Deisotoping.PrecalcIntensities(
                this.IsotopeClusterCount,
                GetIsotopeCluster,
                Intensities,
                GetPeaks);
        }

        /// <summary>
        /// Builds an index-to-peak map for a set of Neucode peak indices. A HashSet holds no
        /// duplicates, so Add never meets a repeated key, and an empty set gives an empty map.
        /// </summary>
        private Dictionary<int, GenericPeak> GetPeaks(HashSet<int> indices)
        {
            Dictionary<int, GenericPeak> result = new Dictionary<int, GenericPeak>();
            foreach (int i in indices)
            {
                result.Add(i, GetPeak(i));
            }
            return result;
        }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
        {
            // Clusters are built from the Neucode CenterMz array, so clusterInd must hold Neucode
            // peak indices. The result replaces the shared list's IsotopeClusters.
            this.peakList.IsotopeClusters = Features.FeatureDetectionUtil.CreateIsotopeClusters(clusterInd, clusterCharges, this.CenterMz);
        }
    }
}
