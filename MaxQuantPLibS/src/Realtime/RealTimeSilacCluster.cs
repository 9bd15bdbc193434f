/*
 * Records which isotope clusters form a silac singlet, doublet or triplet, together with the
 * amino-acid label counts and time correlation taken from the LabelPair objects passed to the
 * constructors. Indices that a constructor does not fill stay -1, and the isotope pattern start
 * positions stay 0 until they are set. GetIsotopeClusterIndices and GetIsotopePatternStart return
 * as many entries as the multiplicity asks for, in slot order 1, 2, 3.
 */
using MaxQuantLibS.Data;

namespace MaxQuantPLibS.Realtime
{
    public class RealTimeSilacCluster
    {
        private readonly int isotopeClusterIndex1 = -1;
        private readonly int isotopeClusterIndex2 = -1;
        private readonly int isotopeClusterIndex3 = -1;
        private readonly int[] aaCounts;
        /// <summary>
        /// Slot 0 holds pair01's counts, slot 1 holds pair02's or the doublet pair's, and slot 2
        /// holds pair12's; a singlet leaves the array null.
        /// </summary>
        private readonly int[][] _aaCountsAll;
        private int isotopePatternStart1, isotopePatternStart2, isotopePatternStart3;
        /// <summary>
        /// Both correlations are stored as float, so values set through the double properties lose
        /// precision.
        /// </summary>
        private float theorIsotopeCorr;
        private float silacTimeCorr;

        /// <summary>
        /// constructor for doublets
        /// </summary>
        public RealTimeSilacCluster(LabelPair pair)
        {
            _aaCountsAll = new int[3][];
            isotopeClusterIndex1 = pair.Index1;
            isotopeClusterIndex2 = pair.Index2;
            aaCounts = pair.LabelCounts;
            // A doublet's counts go to slot 1, not slot 0.
            _aaCountsAll[1] = pair.LabelCounts;
            silacTimeCorr = (float) pair.TimeCorrelation;
        }

        /// <summary>
        /// constructor for triplets
        /// </summary>
        public RealTimeSilacCluster(LabelPair pair01, LabelPair pair02, LabelPair pair12)
        {
            _aaCountsAll = new int[3][];
            // Pairs are applied in the order 01, 02, 12, and any of them may be null; each later
            // non-null pair overwrites the shared indices, aaCounts and silacTimeCorr. For
            // example, pair01 plus pair12 take index 1 from pair01, indices 2 and 3 from pair12,
            // and the counts from pair12. With all three null, the indices stay -1 and aaCounts
            // stays null.
            if (pair01 != null)
            {
                isotopeClusterIndex1 = pair01.Index1;
                isotopeClusterIndex2 = pair01.Index2;
                aaCounts = pair01.LabelCounts;
                _aaCountsAll[0] = pair01.LabelCounts;
                silacTimeCorr = (float) pair01.TimeCorrelation;
            }
            if (pair02 != null)
            {
                isotopeClusterIndex1 = pair02.Index1;
                isotopeClusterIndex3 = pair02.Index2;
                aaCounts = pair02.LabelCounts;
                _aaCountsAll[1] = pair02.LabelCounts;
                silacTimeCorr = (float) pair02.TimeCorrelation;
            }
            if (pair12 != null)
            {
                isotopeClusterIndex2 = pair12.Index1;
                isotopeClusterIndex3 = pair12.Index2;
                aaCounts = pair12.LabelCounts;
                _aaCountsAll[2] = pair12.LabelCounts;
                silacTimeCorr = (float) pair12.TimeCorrelation;
            }
        }

        /// <summary>
        /// constructor for singlets
        /// </summary>
        public RealTimeSilacCluster(int index1)
        {
            // Only the first index is set; aaCounts is empty and _aaCountsAll stays null.
            isotopeClusterIndex1 = index1;
            aaCounts = new int[0];
        }

        public int IsotopePatternStart1
        {
            get { return isotopePatternStart1; }
            set { isotopePatternStart1 = value; }
        }

        public int IsotopePatternStart2
        {
            get { return isotopePatternStart2; }
            set { isotopePatternStart2 = value; }
        }

        public int IsotopePatternStart3
        {
            get { return isotopePatternStart3; }
            set { isotopePatternStart3 = value; }
        }

        /// <summary>
        /// Multiplicity 3 or 2 selects that many indices, and any other value, including 0, gives
        /// only the first; unset entries come back as -1.
        /// </summary>
        public int[] GetIsotopeClusterIndices(byte multiplicity)
        {
            switch (multiplicity)
            {
                case 3:
                    return new[] { isotopeClusterIndex1, isotopeClusterIndex2, isotopeClusterIndex3 };
                case 2:
                    return new[] { isotopeClusterIndex1, isotopeClusterIndex2 };
                default:
                    return new[] { isotopeClusterIndex1 };
            }
        }

        public int[] GetIsotopePatternStart(byte multiplicity)
        {
            switch (multiplicity)
            {
                case 3:
                    return new[] { isotopePatternStart1, isotopePatternStart2, isotopePatternStart3 };
                case 2:
                    return new[] { isotopePatternStart1, isotopePatternStart2 };
                default:
                    return new[] { isotopePatternStart1 };
            }
        }

        public int IsotopeClusterindex1 => isotopeClusterIndex1;

        public int IsotopeClusterindex2 => isotopeClusterIndex2;

        public int IsotopeClusterindex3 => isotopeClusterIndex3;

        public double TheorIsotopeCorr
        {
            get { return theorIsotopeCorr; }
            set { theorIsotopeCorr = (float) value; }
        }

        public double SilacTimeCorr
        {
            get { return silacTimeCorr; }
            set { silacTimeCorr = (float) value; }
        }

        /// <summary>
        /// Returns the stored array itself, which RealTimePeakList.AddSilac keeps as the cluster's
        /// counts.
        /// </summary>
        public int[] AaCounts => aaCounts;

        public int[][] AaCountsAll => _aaCountsAll;
    }
}
