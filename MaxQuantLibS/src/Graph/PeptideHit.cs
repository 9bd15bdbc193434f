using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Data.Psm;
using MsLib.Search;

namespace MaxQuantLibS.Graph {
    /// <summary>
    /// The peptide identified for a shown MS/MS spectrum: sequence, precursor charge, variable
    /// modifications as found by the search, and the fixed modifications placed on the sequence.
    /// </summary>
    public class PeptideHit {
        public string Sequence { get; }
        public int Charge { get; }
        public PeptideModificationState VarMods { get; }
        public PeptideModificationState FixedMods { get; }
        public string[] ProteinIDs { get; set; }
        public string[] ProteinNames { get; set; }
        public string[] GeneNames { get; set; }

        public PeptideHit(string sequence, MsmsHit hit, string[] fixedModifications) :
            this(sequence, hit.Charge, hit.TrueModifications, fixedModifications) {
        }

        public PeptideHit(string sequence, int charge, PeptideModificationState varMods, string[] fixedModifications) {
            Sequence = sequence;
            Charge = charge;
            VarMods = varMods;
            FixedMods = ApplyFixedModifications(sequence, Tables.FromStrings(fixedModifications));
        }

        /// <summary>
        /// Places each fixed modification on every residue it applies to, keeping to its allowed
        /// position; terminal ones go to the terminus when they have no residue restriction or the
        /// terminal residue matches.
        /// </summary>
        public static PeptideModificationState ApplyFixedModifications(string sequence, IEnumerable<Modification> mods) {
            int n = sequence.Length;
            PeptideModificationState result = new PeptideModificationState(n);
            foreach (Modification mod in mods) {
                if (n == 0) {
                    break;
                }
                if (mod.IsNterminal) {
                    if (mod.AaCount == 0 || mod.HasAa(sequence[0])) {
                        result.NTermModification = mod.Index;
                    }
                    continue;
                }
                if (mod.IsCterminal) {
                    if (mod.AaCount == 0 || mod.HasAa(sequence[n - 1])) {
                        result.CTermModification = mod.Index;
                    }
                    continue;
                }
                for (int i = 0; i < n; i++) {
                    if (!mod.HasAa(sequence[i]) || !PositionAllowed(mod.Position, i, n)) {
                        continue;
                    }
                    result.SetModificationAt(i, mod.Index);
                }
            }
            return result;
        }

        private static bool PositionAllowed(ModificationPosition position, int i, int n) {
            switch (position) {
                case ModificationPosition.notNterm:
                    return i > 0;
                case ModificationPosition.notCterm:
                    return i < n - 1;
                case ModificationPosition.notTerm:
                    return i > 0 && i < n - 1;
                default:
                    return true;
            }
        }
    }
}
