/*
 * Presents a single ion-mobility slice of a TIMS peak list as a peak-list layer. Only peaks that
 * overlap the chosen mobility index, an m/z window and a retention-time window are kept. The
 * constructor computes the mobility index once and stores the positions of qualifying peaks in
 * peakInds. Count, GetPeak and GetIsotopeClusterIndex then take local indices that map through
 * that list into the shared TIMS list. GetPeak returns the sub-peak for that slice rather than the
 * whole peak, and most cluster, multiplet and calibration members throw NotSupportedException.
 */
namespace MaxQuantPLibS.Data.Plist
{
    using System.Collections.Generic;

    using BaseLibS.Num;

    using MaxQuantLibS.Data;

    using MsLib.Raw;

    public class PeakListLayerMs1TimsWindowSummedFrames : IPeakListLayer, IDeisotopingLayer
    {
        private readonly PeakListLayerTims peakList;

        /// <summary>
        /// Mobility slice index chosen by the constructor; GetPeak compares it with each peak's
        /// SliceInds.
        /// </summary>
        private readonly int imsInd;

        /// <summary>
        /// Positions in the wrapped list of the peaks that pass all constructor filters, in
        /// ascending order. Element k backs local peak k.
        /// </summary>
        private readonly List<int> peakInds = new List<int>();

        public PeakListLayerMs1TimsWindowSummedFrames(PeakListLayerTims peakList, int imsIndexMin, int imsIndexMax, int imsStep, double resolution, double minMz, double maxMz, double minRt, double maxRt, IList<double> ms1Rts, IList<int> ms1ScanNumbers)
        {
            this.peakList = peakList;

            int[] minFrames, maxFrames;
            double[] centerMs1Rts;

            // Prepare fills the frame lookup arrays used below to turn a peak's frame indices into
            // positions in ms1Rts.
            RawLayerMs1TimsWindowSummedFrames.Prepare(ms1ScanNumbers, ms1Rts, out minFrames, out maxFrames, out centerMs1Rts);

            // Takes the midpoint of the mobility range minus one, then scales it down by imsStep
            // with integer division. For example, min 100, max 200 and step 2 give 300/2 - 1 =
            // 149, then 149/2 = 74.
            this.imsInd = (imsIndexMax + imsIndexMin) / 2 - 1;
            this.imsInd /= imsStep;

            for (int i = 0; i < peakList.Count; i++)
            {
                // Skips peaks whose mobility span does not include the chosen slice.
                if (this.imsInd < peakList.MinImsInds[i]
                    || this.imsInd > peakList.MaxImsInds[i])
                {
                    continue;
                }

                var mz = peakList.CenterMz[i];
                // The tolerance is three times mz/resolution. With mz 600 and resolution 30000,
                // delta is 0.06, so the peak is kept if 600 lies within [minMz - 0.06, maxMz +
                // 0.06].
                var delta = 3 * mz / resolution;

                if (mz < minMz - delta || mz > maxMz + delta)
                {
                    continue;
                }

                // Keeps the peak only if its retention-time span overlaps [minRt, maxRt]. The span
                // runs from the rt of its first frame to the rt of its last, and ends that only
                // touch still count as overlap.
                if (maxRt < ms1Rts[minFrames[peakList.MinFrameInds[i]]] 
                    || minRt > ms1Rts[maxFrames[peakList.MaxFrameInds[i]]])
                {
                    continue;
                }

                peakInds.Add(i);
            }
        }

        /// <summary>
        /// No calibration is applied; times are returned unchanged.
        /// </summary>
        public double GetCalibratedRtFromRt(double t)
        {
            return t;
        }

        /// <summary>
        /// Number of peaks that passed the filters, not the size of the wrapped list.
        /// </summary>
        public int Count
        {
            get { return peakInds.Count; }
        }
        /// <summary>
        /// Every member that throws NotSupportedException here must not be used on this layer; only
        /// the peak-access subset works.
        /// </summary>
        public int[] IsotopeClusterIndices
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Converts local index i to its position in the wrapped list before reading the shared
        /// cluster index array.
        /// </summary>
        public int GetIsotopeClusterIndex(int i)
        {
            return this.peakList.IsotopeClusterIndices[this.peakInds[i]];
        }

        public int GetCustomPeakColorIndex(int i)
        {
            return -1;
        }

        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge)
        {
            throw new System.NotSupportedException();
        }

        public void SetIsoClusterIdsByCharge(int[][] value)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Finds the sub-peak stored for the selected mobility slice by a linear search over
        /// SliceInds. Returns null when the peak has no entry at exactly imsInd, which can happen
        /// even though imsInd lies within the peak's min and max mobility indices.
        /// </summary>
        public Peak GetPeak(int i)
        {
            var peak = this.peakList.GetPeak(this.peakInds[i]);

            for (int ind = 0; ind < peak.SliceInds.Count; ind++)
            {
                if (peak.SliceInds[ind] == this.imsInd)
                {
                    return peak.Peaks[ind];
                }
            }

            return null;
        }

        public int IsotopeClusterCount
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public double[] CenterMz
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public double[] Intensities
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Multiplet[] Multiplets
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public double[] MinTimes
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public double[] MaxTimes
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public int MultipletCount
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Dictionary<int, LinearInterpolator> Medians10
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Dictionary<int, LinearInterpolator> Medians20
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Dictionary<int, LinearInterpolator> Medians21
        {
            get
            {
                throw new System.NotSupportedException();
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public double GetIsotopeClusterIntensity(int i)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Cluster index i is passed to the wrapped list as is, without mapping through peakInds.
        /// </summary>
        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return this.peakList.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i)
        {
            throw new System.NotSupportedException();
        }

        public double GetMultipletIntensity(int i)
        {
            throw new System.NotSupportedException();
        }

        public void WriteQuartiles()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// All filtering already happened in the constructor. Every bound and recalTimes is
        /// ignored, and consecutive indices covering all Count local peaks are returned.
        /// </summary>
        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax, bool recalTimes)
        {
            return ArrayUtils.ConsecutiveInts(this.Count);
        }

        public int GetMultipletCharge(int index)
        {
            throw new System.NotSupportedException();
        }

        public double GetCalibratedMultipletMass(int i)
        {
            throw new System.NotSupportedException();
        }

        public double GetMassEstimate(int isoClusterIndices)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Returns a new empty map on each call.
        /// </summary>
        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            return new Dictionary<int, int>();
        }

        /// <summary>
        /// There is nothing to precompute, so the call does nothing.
        /// </summary>
        public void PrecalcIntensities()
        {
        }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
        {
            throw new System.NotSupportedException();
        }
    }
}
