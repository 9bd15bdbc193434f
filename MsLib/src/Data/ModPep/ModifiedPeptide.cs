/*
 * Pairs a peptide mass with a per-residue modification state sized to the sequence length. Copy
 * gives the new object the result of Clone instead of sharing the state reference.
 */
using BaseLibS.Mol;
using MsLib.Data.Peptide;

namespace MsLib.Data.ModPep {
    public class ModifiedPeptide {
        public PeptideModificationState modifications;
        public double mass;

        private ModifiedPeptide() { }

        public ModifiedPeptide(DatabasePeptide dp) : this(dp.MonoisotopicMass, dp.Sequence.Length) {
        }

        public ModifiedPeptide(double mass, int seqLen) {
            modifications = new PeptideModificationState(seqLen);
            this.mass = mass;
        }

        public ModifiedPeptide Copy() {
            return new ModifiedPeptide { modifications = modifications.Clone(), mass = mass };
        }
    }
}
