/*
 * Builds a per-residue modification state from fixed modifications, setting each residue or
 * terminus slot that a modification's position rule and amino acids allow. A later matching
 * modification overwrites an earlier one in the same slot, so the order of the input list decides
 * conflicts. The copy constructor instead takes every slot from an existing state.
 */
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
    // The fixed modifications laid onto one sequence.
    public class PeptideModificationInfo : PeptideModificationState {
        public PeptideModificationInfo(int length) : base(length) { }

        /// <summary>
        /// Copies slot by slot into the new object's own array, so it does not share storage with
        /// the source state.
        /// </summary>
        public PeptideModificationInfo(PeptideModificationState state) : base(state.Length) {
            for (int i = 0; i < state.Length; i++) {
                SetModificationAt(i, state.GetModificationAt(i));
            }
            NTermModification = state.NTermModification;
            CTermModification = state.CTermModification;
        }

        // Residue modifications from a residue-to-index map.
        public PeptideModificationInfo(string sequence, IDictionary<char, ushort> fixedMods) : base(sequence.Length) {
            // Only residues present in the map are set; both termini stay unmodified.
            for (int i = 0; i < sequence.Length; i++) {
                if (fixedMods.TryGetValue(sequence[i], out ushort mod)) {
                    SetModificationAt(i, mod);
                }
            }
        }

        public PeptideModificationInfo(IEnumerable<Modification2> fixedMods, string sequence, bool isProteinNterm,
            bool isProteinCterm) : this(fixedMods.Select(m => m.Modification), sequence, isProteinNterm, isProteinCterm) { }

        public PeptideModificationInfo(IEnumerable<Modification> fixedMods, string sequence, bool isProteinNterm,
            bool isProteinCterm) : base(sequence.Length) {
            // Returning here for an empty sequence keeps the terminus checks below from reading
            // sequence[0].
            if (sequence.Length == 0) {
                return;
            }
            foreach (Modification mod in fixedMods) {
                // Terminal positions fill the N- or C-terminal slot only when the terminal residue
                // matches, and protein-terminal ones also need the matching flag. Every other
                // position falls to the default branch, which sets residue slots.
                switch (mod.Position) {
                    case ModificationPosition.anyNterm:
                        if (mod.HasAa(sequence[0])) NTermModification = mod.Index;
                        break;
                    case ModificationPosition.proteinNterm:
                        if (isProteinNterm && mod.HasAa(sequence[0])) NTermModification = mod.Index;
                        break;
                    case ModificationPosition.anyCterm:
                        if (mod.HasAa(sequence[sequence.Length - 1])) CTermModification = mod.Index;
                        break;
                    case ModificationPosition.proteinCterm:
                        if (isProteinCterm && mod.HasAa(sequence[sequence.Length - 1])) CTermModification = mod.Index;
                        break;
                    default:
                        // notNterm and notTerm skip the first residue, and notCterm and notTerm
                        // skip the last. For example, with length 5 and notTerm, residues 1 to 3
                        // are tried.
                        int start = mod.Position == ModificationPosition.notNterm || mod.Position == ModificationPosition.notTerm ? 1 : 0;
                        int end = mod.Position == ModificationPosition.notCterm || mod.Position == ModificationPosition.notTerm
                            ? sequence.Length - 1 : sequence.Length;
                        for (int i = start; i < end; i++) {
                            if (mod.HasAa(sequence[i])) {
                                SetModificationAt(i, mod.Index);
                            }
                        }
                        break;
                }
            }
        }
    }
}
