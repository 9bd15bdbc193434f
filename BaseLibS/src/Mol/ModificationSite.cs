namespace BaseLibS.Mol {
    // A residue a modification can sit on ('-' for any residue at a terminus), with the
    // neutral losses and diagnostic peaks that the modification shows on it.
    public class ModificationSite {
        public char Aa { get; }
        public NeutralLoss[] neutralloss_collection;
        public DiagnosticPeak[] diagnostic_collection;

        public ModificationSite(char aa) : this(aa, new NeutralLoss[0], new DiagnosticPeak[0]) { }

        public ModificationSite(char aa, NeutralLoss[] neutralLosses, DiagnosticPeak[] diagnosticPeaks) {
            Aa = aa;
            neutralloss_collection = neutralLosses;
            diagnostic_collection = diagnosticPeaks;
        }

        public bool HasDiagnosticPeak => diagnostic_collection != null && diagnostic_collection.Length > 0;
        public bool HasNeutralLoss => neutralloss_collection != null && neutralloss_collection.Length > 0;
    }
}
