using BaseLibS.Mol;

namespace MaxQuantPLibS.Basic {
    /// <summary>
    /// A labelling modification of one quantification channel: its name, its elemental formula
    /// and the mass shift that formula gives.
    /// </summary>
    public abstract class LabelModification {
        protected LabelModification(string name, string formula) {
            Name = name;
            Formula = formula;
            DeltaMass = string.IsNullOrEmpty(formula) ? 0 : new Molecule(formula).MonoIsotopicMass;
        }

        public string Name { get; }
        public string Formula { get; }
        public double DeltaMass { get; }

        /// <summary>
        /// The modification of the given label name, or null if there is none.
        /// </summary>
        public static Modification GetLabelByName(string label) {
            return !string.IsNullOrEmpty(label) && Tables.Modifications.ContainsKey(label)
                ? Tables.Modifications[label]
                : null;
        }

        /// <summary>
        /// The amino acid that a label modification acts on, or null if the label is unknown or
        /// terminal.
        /// </summary>
        public static AminoAcid GetAminoAcidFromLabel(string label) {
            if (string.IsNullOrEmpty(label) || !Tables.Modifications.ContainsKey(label)) {
                return null;
            }
            Modification mod = Tables.Modifications[label];
            if (!mod.IsInternal || mod.AaCount < 1) {
                return null;
            }
            return AminoAcids.FromLetter(mod.GetAaAt(0));
        }
    }
}
