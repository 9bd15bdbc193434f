/*
 * Converts between TaxonomyRank values and their names, relying on mainRankStrings' order matching
 * enum values 1 to 8.
 */
using System;

namespace BaseLibS.Mol {
    public static class TaxonomyRanks {
        // The ranks offered for splitting protein groups, root first; index i is rank i + 1.
        public static readonly string[] mainRankStrings = {"Domain", "Kingdom", "Phylum", "Class", "Order", "Family", "Genus", "Species"};

        public static TaxonomyRank FromString(string s) {
            if (string.IsNullOrEmpty(s)) {
                return TaxonomyRank.NoRank;
            }
            // NCBI's "superkingdom" maps to Domain.
            if (s.Equals("superkingdom", StringComparison.OrdinalIgnoreCase)) {
                return TaxonomyRank.Domain;
            }
            for (int i = 0; i < mainRankStrings.Length; i++) {
                if (mainRankStrings[i].Equals(s, StringComparison.OrdinalIgnoreCase)) {
                    // Case-insensitive; "genus" matches index 6, giving 7, Genus.
                    return (TaxonomyRank)(i + 1);
                }
            }
            return TaxonomyRank.NoRank;
        }

        public static string ToString(TaxonomyRank rank) {
            // Values outside 0 to 8 index past the array and throw.
            return rank == TaxonomyRank.NoRank ? "no rank" : mainRankStrings[(int)rank - 1];
        }
    }
}
