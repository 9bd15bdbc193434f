namespace BaseLibS.Mol {
    // A fragment ion that indicates a modification (an immonium or reporter ion). Mass is the
    // neutral mass of the composition; the singly protonated ion is one proton heavier.
    public class DiagnosticPeak {
        public string Name { get; }
        public string ShortName { get; }
        public string Composition { get; }
        public double Mass { get; }

        public DiagnosticPeak(string name, string shortName, string composition) {
            Name = name;
            ShortName = shortName;
            Composition = composition;
            Mass = ChemElements.GetMassFromComposition(composition);
        }
    }
}
