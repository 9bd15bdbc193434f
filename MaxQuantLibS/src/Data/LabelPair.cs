namespace MaxQuantLibS.Data {
    /// <summary>
    /// Two isotope clusters (by index) found to be the same peptide in two label states: the
    /// label counts that explain their mass difference, the cosine of their isotope patterns,
    /// their elution-profile correlation, the intensity ratio and the scan shift of the profiles.
    /// </summary>
    public class LabelPair {
        public int Index1 { get; }
        public int Index2 { get; }
        public int[] LabelCounts { get; }
        public double IsotopeCosine { get; }
        public double TimeCorrelation { get; }
        public double Ratio { get; }
        public int Delta { get; }

        public LabelPair(int index1, int index2, int[] labelCounts, double isotopeCosine, double timeCorrelation,
            double ratio, int delta) {
            Index1 = index1;
            Index2 = index2;
            LabelCounts = labelCounts;
            IsotopeCosine = isotopeCosine;
            TimeCorrelation = timeCorrelation;
            Ratio = ratio;
            Delta = delta;
        }
    }
}
