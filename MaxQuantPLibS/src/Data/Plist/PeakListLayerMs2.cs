/*
 * Presents the all ion fragmentation data held inside a PeakListLayer through the generic peak
 * list and deisotoping interfaces, so code written against those interfaces can work on the
 * fragment layer. Almost every member forwards to the matching Aif member of the wrapped layer.
 * The wrapper keeps no data of its own, so every setter writes straight into the shared
 * PeakListLayer, where anything else holding it sees the change. A few members return fixed
 * answers instead: no custom peak colour, an empty multiplet-to-charge map and no intensity
 * precalculation.
 */
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Features;
using MsLib.Raw;
using System.Collections.Generic;

namespace MaxQuantPLibS.Data.Plist
{
    public class PeakListLayerMs2 : IPeakListLayer, IDeisotopingLayer
    {
        /// <summary>
        /// Shared layer that holds the Aif arrays; every read and write of this wrapper goes
        /// through it.
        /// </summary>
        private readonly PeakListLayer peakList;
        public PeakListLayerMs2(PeakListLayer peakList)
        {
            this.peakList = peakList;
        }

        public float GetCalibratedRtFromRt(float t)
        {
            return peakList.GetCalibratedRtFromRt(t);
        }

        public int Count
        {
            // Only the Aif peak count, not the count of the wrapped layer's other peaks.
            get { return peakList.PeakCountAif; }
        }

        public int[] IsotopeClusterIndices
        {
            // Write-only here; reads go through GetIsotopeClusterIndex one index at a time.
            set { peakList.IsotopeClusterIndicesAif = value; }
        }

        public int GetIsotopeClusterIndex(int i)
        {
            return peakList.IsotopeClusterIndicesAif[i];
        }

        public int GetCustomPeakColorIndex(int i)
        {
            // -1 means no custom colour for any peak of this layer.
            return -1;
        }

        public int[][] IsoClusterIdsByCharge
        {
            get
            {
                return peakList.IsotopeClusterIdsByChargeAif;
            }
            set
            {
                peakList.IsotopeClusterIdsByChargeAif = value;
            }
        }


        public Peak GetPeak(int i)
        {
            return peakList.GetPeakAif(i);
        }

        public int IsotopeClusterCount
        {
            get { return peakList.IsotopeClusterCountAif; }
        }

        public double[] CenterMz
        {
            get { return peakList.CenterMzAif; }
            set
            {
                peakList.CenterMzAif = value;
            }
        }

        public float[] Intensities
        {
            get
            { return peakList.IntensitiesAif; }
            set
            {
                peakList.IntensitiesAif = value;
            }
        }

        public Multiplet[] Multiplets
        {
            set { peakList.MultipletsAif = value; }
        }

        public float[] MinTimes
        {
            get
            { return peakList.MinTimesAif; }
            set
            {
                peakList.MinTimesAif = value;
            }
        }

        public float[] MaxTimes
        {
            get
            {
                return peakList.MaxTimesAif;
            }
            set
            {
                peakList.MaxTimesAif = value;
            }
        }

        public int MultipletCount
        {
            get { return peakList.MultipletCountAif; }
        }

        public Dictionary<int, LinearInterpolator> Medians10
        {
            get
            {
                return peakList.Medians10Aif;
            }
            set
            {
                peakList.Medians10Aif = value;
            }
        }

        public Dictionary<int, LinearInterpolator> Medians20
        {
            get
            {
                return peakList.Medians20Aif;
            }
            set
            {
                peakList.Medians20Aif = value;
            }
        }



        public Dictionary<int, LinearInterpolator> Medians21
        {
            get
            {
                return peakList.Medians21Aif;
            }
            set
            {
                peakList.Medians21Aif = value;
            }
        }

        public float GetIsotopeClusterIntensity(int i)
        {
            // Passes this wrapper's GetPeak as the peak source, so the cluster intensity is summed
            // from Aif peaks rather than from the wrapped layer's other peaks.
            return peakList.GetIsotopeClusterIntensityAif(i, GetPeak);
        }

        public MaxQuantLibS.Data.IsotopeCluster GetIsotopeCluster(int i)
        {
            return peakList.GetIsotopeClusterAif(i);
        }

        public Multiplet GetMultiplet(int i)
        {
            return peakList.GetMultipletAif(i);
        }

        public double GetMultipletIntensity(int i)
        {
            // Passes this wrapper, so the wrapped layer reaches multiplets, clusters and peaks
            // through the Aif view.
            return peakList.GetMultipletClusterIntensityAif(i, this);
        }

        public void WriteQuartiles()
        {
            peakList.WriteQuartilesAif();
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            return peakList.GetPeaksInRectangleAif(xMin, xMax, yMin, yMax, recalTimes);
        }

        public int GetMultipletCharge(int index)
        {
            return peakList.GetMultipletChargeAif(index);
        }


        public double GetCalibratedMultipletMass(int i)
        {
            return peakList.GetCalibratedMultipletMassAif(i);
        }

        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file)
        {
        }

        public double GetMassEstimate(int isoClusterIndices)
        {
            return peakList.GetMassEstimateAif(isoClusterIndices);
        }


        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            // A new empty map on every call, so anything a caller adds to it is not kept.
            return new Dictionary<int, int>();
        }


        public int GetAifParentIndex(int i)
        {
            return peakList.GetAifParentIndex(i);
        }

        public void PrecalcIntensities()
        {
            // not needed
        }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
        {
            // Builds the clusters from the current CenterMz, so the centre masses must be set
            // before this is called.
            peakList.IsotopeClustersAif = FeatureDetectionUtil.CreateIsotopeClusters(clusterInd, clusterCharges, CenterMz);
        }
    }
}
