namespace BaseLibS.Mol {
    // One node of the taxonomy tree (NCBI taxonomy ids).
    public class TaxonomyItem {
        public int TaxId { get; }
        public string ScientificName { get; }
        public TaxonomyRank Rank { get; }
        public int ParentTaxId { get; }

        public TaxonomyItem(int taxId, string scientificName, TaxonomyRank rank, int parentTaxId) {
            TaxId = taxId;
            ScientificName = scientificName;
            Rank = rank;
            ParentTaxId = parentTaxId;
        }

        public string GetScientificName() {
            return ScientificName;
        }

        public TaxonomyItem GetParent() {
            return ParentTaxId != TaxId && TaxonomyItems.taxId2Item.TryGetValue(ParentTaxId, out TaxonomyItem p) ? p : null;
        }

        // This item or its nearest ancestor of the given rank; null if the lineage has none.
        public TaxonomyItem GetParentOfRank(TaxonomyRank rank) {
            TaxonomyItem item = this;
            while (item != null) {
                if (item.Rank == rank) {
                    return item;
                }
                item = item.GetParent();
            }
            return null;
        }

        public override string ToString() {
            return ScientificName;
        }
    }
}
