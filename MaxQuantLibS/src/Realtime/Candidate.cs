namespace MaxQuantLibS.Realtime {
    /// <summary>
    /// A precursor proposed for fragmentation in the current scan, with the peak it stands for.
    /// </summary>
    public class Candidate {
        public double SumIntensity { get; }
        public double MaxIntensity { get; }
        public double Mz { get; }
        public int Charge { get; }
        public double[] IsotopeMzs { get; }
        public double[] IsotopeIntensities { get; }
        public RealTimePeak RefPeak { get; }
        /// <summary>Retention time at which the candidate was proposed.</summary>
        public double Time { get; set; }
        public int[] AaCounts { get; set; }
        public int TemplateUid { get; set; }
        public int LabelCount { get; set; }
        public int PredictedSn { get; set; }
        public double IonCount { get; set; }

        public Candidate(double sumIntensity, double maxIntensity, double mz, int charge, double[] isotopeMzs,
            double[] isotopeIntensities, RealTimePeak refPeak) {
            SumIntensity = sumIntensity;
            MaxIntensity = maxIntensity;
            Mz = mz;
            Charge = charge;
            IsotopeMzs = isotopeMzs;
            IsotopeIntensities = isotopeIntensities;
            RefPeak = refPeak;
        }
    }
}
