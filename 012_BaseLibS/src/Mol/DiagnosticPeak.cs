namespace BaseLibS.Mol {
    // A fragment ion that indicates a modification (an immonium or reporter ion). Mass is the
    // m/z of the singly protonated ion, i.e. the neutral composition mass plus a proton.
    public class DiagnosticPeak {
        public string Name { get; }
        public string ShortName { get; }
        public string Composition { get; }
        public double Mass { get; }

        public DiagnosticPeak(string name, string shortName, string composition) {
            Name = name;
            ShortName = shortName;
            Composition = composition;
            Mass = ChemElements.GetMassFromComposition(composition) + Molecule.massProton;
        }
    }
}
