/*
 * Stores one modification index per residue plus one per terminus, with ushort.MaxValue as the
 * unmodified marker. All() walks the N-terminus, the residues and then the C-terminus, skipping
 * unmodified slots, and it feeds the counts, masses and distinct-index lists. The label-stripping
 * methods, Revert and Clone each return a copy with its own residue array and leave this object
 * unchanged. The binary form is an Int32 length, the residue entries, and then the N- and
 * C-terminal entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BaseLibS.Mol {
    // The modifications of one peptide: one entry per residue plus the two termini. Entries are
    // indices into Tables.ModificationList (or labels past it); ushort.MaxValue means unmodified.
    public class PeptideModificationState : IEquatable<PeptideModificationState> {
        /// <summary>
        /// Marks an empty slot; as the largest ushort it lies above every index counted up from
        /// zero in the table.
        /// </summary>
        public const ushort unmodified = ushort.MaxValue;
        public ushort[] Modifications { get; private set; }
        public ushort NTermModification { get; set; } = unmodified;
        public ushort CTermModification { get; set; } = unmodified;

        /// <summary>
        /// Starts with every residue unmodified; a length of zero gives an empty array.
        /// </summary>
        public PeptideModificationState(int length) {
            Modifications = new ushort[length];
            for (int i = 0; i < length; i++) {
                Modifications[i] = unmodified;
            }
        }

        public PeptideModificationState(BinaryReader reader) {
            int n = reader.ReadInt32();
            Modifications = new ushort[n];
            for (int i = 0; i < n; i++) {
                Modifications[i] = reader.ReadUInt16();
            }
            NTermModification = reader.ReadUInt16();
            CTermModification = reader.ReadUInt16();
        }

        public static PeptideModificationState Read(BinaryReader reader) {
            return new PeptideModificationState(reader);
        }

        public void Write(BinaryWriter writer) {
            writer.Write(Modifications.Length);
            foreach (ushort m in Modifications) {
                writer.Write(m);
            }
            writer.Write(NTermModification);
            writer.Write(CTermModification);
        }

        public int Length => Modifications.Length;

        public ushort GetModificationAt(int index) {
            return Modifications[index];
        }

        public void SetModificationAt(int index, ushort mod) {
            Modifications[index] = mod;
        }

        /// <summary>
        /// Yields the N-terminus, the residues from first to last, then the C-terminus;
        /// GetAllModifications sorts this order away.
        /// </summary>
        private IEnumerable<ushort> All() {
            if (NTermModification != unmodified) {
                yield return NTermModification;
            }
            foreach (ushort m in Modifications) {
                if (m != unmodified) {
                    yield return m;
                }
            }
            if (CTermModification != unmodified) {
                yield return CTermModification;
            }
        }

        // Number of modified positions, termini included.
        public int Count => All().Count();

        /// <summary>
        /// Counts modified slots whose index is not a label, so a peptide carrying only labels
        /// gives zero.
        /// </summary>
        public int CountNonlabel => All().Count(m => !IsLabel(m));

        /// <summary>
        /// Looks every index up in Tables.ModificationList, so no index may lie past the table;
        /// e.g. two oxidations add twice that entry's delta mass.
        /// </summary>
        public double GetDeltaMass() {
            double m = 0;
            foreach (ushort mod in All()) {
                m += Tables.ModificationList[mod].DeltaMass;
            }
            return m;
        }

        // The distinct modification indices, sorted.
        public ushort[] GetAllModifications() {
            return All().Distinct().OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Residue entries only; terminal modifications are left out.
        /// </summary>
        public ushort[] GetAllInternalModifications() {
            return Modifications.Where(m => m != unmodified).Distinct().OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// A modification on several slots becomes one type with its count; e.g. N-term 2 and
        /// residues {7, unmodified, 7} give types {2, 7} with counts {1, 2}.
        /// </summary>
        public PeptideModificationCounts ProjectToCounts() {
            return new PeptideModificationCounts(All());
        }

        /// <summary>
        /// Works on a clone, so this state keeps its labels.
        /// </summary>
        public PeptideModificationState RemoveLabelModifications() {
            PeptideModificationState result = Clone();
            for (int i = 0; i < result.Modifications.Length; i++) {
                if (IsLabel(result.Modifications[i])) {
                    result.Modifications[i] = unmodified;
                }
            }
            if (IsLabel(result.NTermModification)) {
                result.NTermModification = unmodified;
            }
            if (IsLabel(result.CTermModification)) {
                result.CTermModification = unmodified;
            }
            return result;
        }

        // The label modifications of the peptide that are not among the fixed modifications; a
        // residue label counts only where the residue of the sequence is one it acts on.
        public PeptideModificationState GetLabelModifications(ushort[] fixedMods, string sequence) {
            // Keep is true for a label that is not one of fixedMods; a null fixedMods keeps every
            // label.
            bool Keep(ushort m) => IsLabel(m) && (fixedMods == null || Array.IndexOf(fixedMods, m) < 0);
            PeptideModificationState result = Clone();
            for (int i = 0; i < result.Modifications.Length; i++) {
                ushort m = result.Modifications[i];
                // A residue label is also dropped where the residue of the sequence is not one of
                // its sites. That check runs only for internal table entries at positions inside
                // the sequence, so mass labels past the table are kept whenever Keep holds.
                if (!Keep(m) || (sequence != null && i < sequence.Length && m < Tables.ModificationList.Length &&
                                 Tables.ModificationList[m].IsInternal && !ActsOn(Tables.ModificationList[m], sequence[i]))) {
                    result.Modifications[i] = unmodified;
                }
            }
            if (!Keep(result.NTermModification)) {
                result.NTermModification = unmodified;
            }
            if (!Keep(result.CTermModification)) {
                result.CTermModification = unmodified;
            }
            return result;
        }

        private static bool ActsOn(Modification mod, char aa) {
            for (int k = 0; k < mod.AaCount; k++) {
                if (mod.GetAaAt(k) == aa) {
                    return true;
                }
            }
            return false;
        }

        // The modifications that are not labels (what was really modified in the peptide).
        public PeptideModificationState GetTrueModifications() {
            return RemoveLabelModifications();
        }

        // "nterm;m0,m1,...;cterm" with modification indices, empty where unmodified.
        public override string ToString() {
            // For example, N-term 2, residues {unmodified, 7} and no C-term give "2;,7;".
            string Str(ushort m) => m == unmodified ? "" : m.ToString();
            return Str(NTermModification) + ";" + string.Join(",", Modifications.Select(Str)) + ";" +
                   Str(CTermModification);
        }

        // Indices past the table are the NeuCode groups' mass labels (GroupParams.GetSpecialMods).
        private static bool IsLabel(ushort m) {
            // Any index at or past the table end counts as a label without a lookup, which also
            // keeps the lookup inside the array.
            return m != unmodified && (m >= Tables.ModificationList.Length || Tables.ModificationList[m].IsLabel);
        }

        // The residue modifications in reverse order (for the reversed sequence); the termini stay.
        public PeptideModificationState Revert() {
            // Reverses the clone's own array, so this state's order is untouched.
            PeptideModificationState result = Clone();
            Array.Reverse(result.Modifications);
            return result;
        }

        public PeptideModificationState Clone() {
            // Starts from length zero and then swaps in a copy of the array; because the elements
            // are ushort values, Array.Clone gives a full copy.
            return new PeptideModificationState(0) {
                Modifications = (ushort[])Modifications.Clone(),
                NTermModification = NTermModification,
                CTermModification = CTermModification
            };
        }

        public bool Equals(PeptideModificationState other) {
            if (other is null) {
                return false;
            }
            return NTermModification == other.NTermModification && CTermModification == other.CTermModification &&
                   Modifications.SequenceEqual(other.Modifications);
        }

        public override bool Equals(object obj) {
            return Equals(obj as PeptideModificationState);
        }

        /// <summary>
        /// Hashes the termini first and then each residue in order, covering the same fields that
        /// Equals compares.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                int h = NTermModification * 31 + CTermModification;
                foreach (ushort m in Modifications) {
                    h = h * 31 + m;
                }
                return h;
            }
        }
    }
}
