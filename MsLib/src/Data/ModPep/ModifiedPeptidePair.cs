/*
 * Holds modification states for a database peptide and its optional second peptide, together with
 * the pair's monoisotopic mass.
 */
using BaseLibS.Mol;
using MsLib.Data.Peptide;
namespace MsLib.Data.ModPep {
	public class ModifiedPeptidePair {
        public PeptideModificationState modifications1, modifications2;

		public double mass;

        private ModifiedPeptidePair() { }

        /// <summary>
        /// modifications2 is created only when dp has a second peptide. Each state is sized to its
        /// sequence length.
        /// </summary>
        public ModifiedPeptidePair(DatabasePeptidePair dp) {
            int c1Cout = dp.Peptide1.Sequence.Length; 
            modifications1 = new PeptideModificationState(c1Cout);

            if (dp.Peptide2 != null) {
                int c2Cout = dp.Peptide2.Sequence.Length;
                modifications2 = new PeptideModificationState(c2Cout);
            }
            mass = dp.MonoisotopicMass;
        }

        /// <summary>
        /// Clones both states; a null modifications2 stays null.
        /// </summary>
        public  ModifiedPeptidePair Copy() {
            return new ModifiedPeptidePair() {
                modifications1 = modifications1.Clone(),
                modifications2 = modifications2 == null ? null : modifications2.Clone(),
                mass = mass
            };
        }
	}
}
