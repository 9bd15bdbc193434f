namespace MaxQuantLibS.Realtime {
    /// <summary>
    /// Peaks (indices into the current peak array, sorted by m/z) that form one isotope pattern.
    /// </summary>
    public class RealTimeIsotopeCluster {
        public int[] Members { get; }
        public int Charge { get; }
        /// <summary>Correlation of the member intensities with the averagine pattern.</summary>
        public double IsotopeCorrelation { get; set; }
        /// <summary>Isotope number of the first member within the averagine pattern.</summary>
        public int IsotopePatternStart { get; set; }
        public int SilacClusterIndex { get; set; } = -1;
        public int Uid { get; set; } = -1;

        public RealTimeIsotopeCluster(int[] members, int charge) {
            Members = members;
            Charge = charge;
        }
    }
}
