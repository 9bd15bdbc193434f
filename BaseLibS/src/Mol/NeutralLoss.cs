namespace BaseLibS.Mol {
    // A neutral loss from fragments carrying a modified residue; Mass is the monoisotopic mass
    // of the lost molecule.
    public class NeutralLoss {
        public string Name { get; }
        public string ShortName { get; }
        public string Composition { get; }
        public double Mass { get; }

        public NeutralLoss(string name, string shortName, string composition) {
            Name = name;
            ShortName = shortName;
            Composition = composition;
            Mass = ChemElements.GetMassFromComposition(composition);
        }
    }
}
