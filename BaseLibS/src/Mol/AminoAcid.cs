namespace BaseLibS.Mol {
    // An amino acid residue (the free amino acid minus water).
    public class AminoAcid : Molecule {
        public char Letter { get; }
        public string Abbreviation { get; }
        public string Name { get; }

        public AminoAcid(string formula, string name, string abbreviation, char letter) : base(formula) {
            Name = name;
            Abbreviation = abbreviation;
            Letter = letter;
        }

        public override string ToString() {
            return Name;
        }
    }
}
