/*
 * Holds a peptide's modifications as a multiset in two parallel arrays: modification index and how
 * often it occurs. The constructors tally indices in a SortedDictionary, so the types come out
 * ascending. Equality, hashing, the binary form and Add all walk the two arrays pairwise and
 * depend on that order, so two counts compare equal when they list the same types in the same
 * order with the same counts. DeltaMass and the text forms look each index up in
 * Tables.ModificationList, so every index must lie inside that list when they are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BaseLibS.Mol {
    // How often each modification occurs on a peptide, regardless of position. Types are
    // indices into Tables.ModificationList, sorted ascending.
    public class PeptideModificationCounts : IEquatable<PeptideModificationCounts>, IDisposable {
        /// <summary>
        /// Parallel to ModificationCounts: entry i of each array belongs to the same modification.
        /// </summary>
        public ushort[] ModificationTypes { get; private set; }
        public ushort[] ModificationCounts { get; private set; }

        public PeptideModificationCounts() {
            ModificationTypes = new ushort[0];
            ModificationCounts = new ushort[0];
        }

        /// <summary>
        /// Tallies repeated indices; e.g. {5, 3, 5} gives types {3, 5} and counts {1, 2}.
        /// </summary>
        public PeptideModificationCounts(IEnumerable<ushort> modifications) {
            SortedDictionary<ushort, ushort> counts = new SortedDictionary<ushort, ushort>();
            foreach (ushort m in modifications) {
                counts.TryGetValue(m, out ushort c);
                counts[m] = (ushort)(c + 1);
            }
            ModificationTypes = counts.Keys.ToArray();
            ModificationCounts = counts.Values.ToArray();
        }

        /// <summary>
        /// Takes the arrays as given, without copying or sorting. Callers must pass arrays of equal
        /// length with the types ascending, or Equals and the hash will not match counts built by
        /// the other constructors.
        /// </summary>
        public PeptideModificationCounts(ushort[] types, ushort[] counts) {
            ModificationTypes = types;
            ModificationCounts = counts;
        }

        /// <summary>
        /// Reads the layout Write produces: an Int32 entry count, then each type and its count as
        /// interleaved UInt16 pairs.
        /// </summary>
        public PeptideModificationCounts(BinaryReader reader) {
            int n = reader.ReadInt32();
            ModificationTypes = new ushort[n];
            ModificationCounts = new ushort[n];
            for (int i = 0; i < n; i++) {
                ModificationTypes[i] = reader.ReadUInt16();
                ModificationCounts[i] = reader.ReadUInt16();
            }
        }

        public void Write(BinaryWriter writer) {
            writer.Write(ModificationTypes.Length);
            for (int i = 0; i < ModificationTypes.Length; i++) {
                writer.Write(ModificationTypes[i]);
                writer.Write(ModificationCounts[i]);
            }
        }

        // The element-wise sum of both counts.
        public PeptideModificationCounts Add(PeptideModificationCounts other) {
            // Merges both operands into one SortedDictionary so the result stays sorted; e.g.
            // {3:1, 5:2} plus {5:1, 7:1} gives {3:1, 5:3, 7:1}.
            SortedDictionary<ushort, ushort> sum = new SortedDictionary<ushort, ushort>();
            foreach (PeptideModificationCounts c in new[] {this, other}) {
                for (int i = 0; i < c.ModificationTypes.Length; i++) {
                    sum.TryGetValue(c.ModificationTypes[i], out ushort n);
                    sum[c.ModificationTypes[i]] = (ushort)(n + c.ModificationCounts[i]);
                }
            }
            return new PeptideModificationCounts(sum.Keys.ToArray(), sum.Values.ToArray());
        }

        /// <summary>
        /// A linear search over the types; a type that is absent counts as zero.
        /// </summary>
        public int GetModificationCount(ushort type) {
            int index = Array.IndexOf(ModificationTypes, type);
            return index < 0 ? 0 : ModificationCounts[index];
        }

        /// <summary>
        /// Sums each modification's delta mass times how often it occurs; the result is zero when
        /// the peptide is unmodified.
        /// </summary>
        public double DeltaMass {
            get {
                double m = 0;
                for (int i = 0; i < ModificationTypes.Length; i++) {
                    m += ModificationCounts[i] * Tables.ModificationList[ModificationTypes[i]].DeltaMass;
                }
                return m;
            }
        }

        public bool IsUnmodified => ModificationTypes.Length == 0;

        // "Unmodified", or e.g. "2 Oxidation (M),Phospho (STY)".
        public override string ToString() {
            return ToString(",");
        }

        public string ToStringSemicolon() {
            return ToString(";");
        }

        /// <summary>
        /// Shared by ToString and ToStringSemicolon, which differ only in the separator; a count of
        /// one is written without a number.
        /// </summary>
        private string ToString(string separator) {
            if (ModificationTypes.Length == 0) {
                return "Unmodified";
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ModificationTypes.Length; i++) {
                if (i > 0) {
                    sb.Append(separator);
                }
                if (ModificationCounts[i] > 1) {
                    sb.Append(ModificationCounts[i]).Append(' ');
                }
                sb.Append(Tables.ModificationList[ModificationTypes[i]].Name);
            }
            return sb.ToString();
        }

        public bool Equals(PeptideModificationCounts other) {
            return other != null && ModificationTypes.SequenceEqual(other.ModificationTypes) &&
                   ModificationCounts.SequenceEqual(other.ModificationCounts);
        }

        public override bool Equals(object obj) {
            return Equals(obj as PeptideModificationCounts);
        }

        /// <summary>
        /// Mixes each type and its count in array order, which matches Equals comparing element by
        /// element; the unchecked block lets the multiplication wrap instead of throwing.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                int h = 17;
                for (int i = 0; i < ModificationTypes.Length; i++) {
                    h = h * 31 + ModificationTypes[i];
                    h = h * 31 + ModificationCounts[i];
                }
                return h;
            }
        }

        public void Dispose() {
            ModificationTypes = null;
            ModificationCounts = null;
        }
    }
}
