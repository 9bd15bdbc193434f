namespace BaseLibS.Mol {
    // A cross-linking reagent with two reactive ends, each with its own residue specificity and
    // protein-terminus reactivity. LinkedComposition is what the bridge adds between two
    // peptides. A saturated link has both ends bound to residues (two sites, between or within
    // peptides: SaturatedComposition, the bridge); an unsaturated one has one end bound and the
    // other hydrolysed (a dead end on one site: UnsaturatedComposition = linked + H2O).
    public class CrossLinker {
        public string Name { get; }
        public string Specificity1 { get; }
        public string Specificity2 { get; }
        public bool DoesCrosslinkProteinNterm1 { get; }
        public bool DoesCrosslinkProteinCterm1 { get; }
        public bool DoesCrosslinkProteinNterm2 { get; }
        public bool DoesCrosslinkProteinCterm2 { get; }
        public string LinkedComposition { get; }
        public string SaturatedComposition { get; }
        public string UnsaturatedComposition { get; }
        public bool IsCleavable { get; }
        public string CleavedCompositionShort { get; }
        public string CleavedCompositionLong { get; }

        public CrossLinker(string name, string specificity1, bool proteinNterm1, bool proteinCterm1, string specificity2,
            bool proteinNterm2, bool proteinCterm2, string linkedComposition, string saturatedComposition,
            string unsaturatedComposition, string cleavedShort = null, string cleavedLong = null) {
            Name = name;
            Specificity1 = specificity1;
            Specificity2 = specificity2;
            DoesCrosslinkProteinNterm1 = proteinNterm1;
            DoesCrosslinkProteinCterm1 = proteinCterm1;
            DoesCrosslinkProteinNterm2 = proteinNterm2;
            DoesCrosslinkProteinCterm2 = proteinCterm2;
            LinkedComposition = linkedComposition;
            SaturatedComposition = saturatedComposition;
            UnsaturatedComposition = unsaturatedComposition;
            IsCleavable = cleavedShort != null;
            CleavedCompositionShort = cleavedShort;
            CleavedCompositionLong = cleavedLong;
        }

        // Residues either end reacts with.
        public string Specificity {
            get {
                string s = Specificity1;
                foreach (char c in Specificity2) {
                    if (s.IndexOf(c) < 0) {
                        s += c;
                    }
                }
                return s;
            }
        }

        public bool ProteinNterm => DoesCrosslinkProteinNterm1 || DoesCrosslinkProteinNterm2;
        public bool ProteinCterm => DoesCrosslinkProteinCterm1 || DoesCrosslinkProteinCterm2;
        public double LinkedMass => ChemElements.GetMassFromComposition(LinkedComposition);
        public double SaturatedMass => ChemElements.GetMassFromComposition(SaturatedComposition);
        public double UnsaturatedMass => ChemElements.GetMassFromComposition(UnsaturatedComposition);
        public double CleavedMassShort => IsCleavable ? ChemElements.GetMassFromComposition(CleavedCompositionShort) : 0;
        public double CleavedMassLong => IsCleavable ? ChemElements.GetMassFromComposition(CleavedCompositionLong) : 0;

        public override string ToString() {
            return Name;
        }
    }
}
