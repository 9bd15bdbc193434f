/*
 * A label modification tied to one amino acid letter, given at construction.
 */
namespace MaxQuantPLibS.Basic {
    public class AminoAcidLabel : LabelModification {
        public AminoAcidLabel(string name, string formula, char aminoAcid) : base(name, formula) {
            AminoAcid = aminoAcid;
        }

        public char AminoAcid { get; }
    }
}
