/*
 * Holds a fixed table of taxonomy nodes, each naming its parent by id, and builds two lookups from
 * it when the type is initialized: one by id and one by lower-cased scientific name.
 * TaxonomyItem.GetParent climbs through taxId2Item, so every lineage walk depends on this table.
 * GetTaxonomyIdOfRank resolves an id, climbs toward the root to the first node of the requested
 * rank, and returns that node's id, or -1.
 */
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
    // The built-in taxonomy: the lineages of the common model organisms, with NCBI taxonomy ids.
    public static class TaxonomyItems {
        /// <summary>
        /// Short aliases used only to keep the table rows below compact.
        /// </summary>
        private const TaxonomyRank no = TaxonomyRank.NoRank;
        private const TaxonomyRank d = TaxonomyRank.Domain;
        private const TaxonomyRank k = TaxonomyRank.Kingdom;
        private const TaxonomyRank p = TaxonomyRank.Phylum;
        private const TaxonomyRank c = TaxonomyRank.Class;
        private const TaxonomyRank o = TaxonomyRank.Order;
        private const TaxonomyRank f = TaxonomyRank.Family;
        private const TaxonomyRank g = TaxonomyRank.Genus;
        private const TaxonomyRank s = TaxonomyRank.Species;

        /// <summary>
        /// Root lists itself as parent; GetParent treats a self-parent as the end of the chain.
        /// Strain rows such as 559292 and 83333 have NoRank with a species parent, so asking for
        /// Species from 559292 climbs once and returns 4932.
        /// </summary>
        private static readonly TaxonomyItem[] items = {
            new TaxonomyItem(1, "root", no, 1),
            new TaxonomyItem(2759, "Eukaryota", d, 1),
            new TaxonomyItem(2, "Bacteria", d, 1),
            new TaxonomyItem(2157, "Archaea", d, 1),
            new TaxonomyItem(10239, "Viruses", d, 1),
            // Animals
            new TaxonomyItem(33208, "Metazoa", k, 2759),
            new TaxonomyItem(7711, "Chordata", p, 33208),
            new TaxonomyItem(40674, "Mammalia", c, 7711),
            new TaxonomyItem(9443, "Primates", o, 40674),
            new TaxonomyItem(9604, "Hominidae", f, 9443),
            new TaxonomyItem(9605, "Homo", g, 9604),
            new TaxonomyItem(9606, "Homo sapiens", s, 9605),
            new TaxonomyItem(9989, "Rodentia", o, 40674),
            new TaxonomyItem(10066, "Muridae", f, 9989),
            new TaxonomyItem(10088, "Mus", g, 10066),
            new TaxonomyItem(10090, "Mus musculus", s, 10088),
            new TaxonomyItem(10114, "Rattus", g, 10066),
            new TaxonomyItem(10116, "Rattus norvegicus", s, 10114),
            new TaxonomyItem(91561, "Artiodactyla", o, 40674),
            new TaxonomyItem(9895, "Bovidae", f, 91561),
            new TaxonomyItem(9903, "Bos", g, 9895),
            new TaxonomyItem(9913, "Bos taurus", s, 9903),
            new TaxonomyItem(186623, "Actinopteri", c, 7711),
            new TaxonomyItem(7952, "Cypriniformes", o, 186623),
            new TaxonomyItem(7953, "Cyprinidae", f, 7952),
            new TaxonomyItem(7954, "Danio", g, 7953),
            new TaxonomyItem(7955, "Danio rerio", s, 7954),
            new TaxonomyItem(6656, "Arthropoda", p, 33208),
            new TaxonomyItem(50557, "Insecta", c, 6656),
            new TaxonomyItem(7147, "Diptera", o, 50557),
            new TaxonomyItem(7214, "Drosophilidae", f, 7147),
            new TaxonomyItem(7215, "Drosophila", g, 7214),
            new TaxonomyItem(7227, "Drosophila melanogaster", s, 7215),
            new TaxonomyItem(6231, "Nematoda", p, 33208),
            new TaxonomyItem(119089, "Chromadorea", c, 6231),
            new TaxonomyItem(6236, "Rhabditida", o, 119089),
            new TaxonomyItem(6243, "Rhabditidae", f, 6236),
            new TaxonomyItem(6237, "Caenorhabditis", g, 6243),
            new TaxonomyItem(6239, "Caenorhabditis elegans", s, 6237),
            // Fungi
            new TaxonomyItem(4751, "Fungi", k, 2759),
            new TaxonomyItem(4890, "Ascomycota", p, 4751),
            new TaxonomyItem(4891, "Saccharomycetes", c, 4890),
            new TaxonomyItem(4892, "Saccharomycetales", o, 4891),
            new TaxonomyItem(4893, "Saccharomycetaceae", f, 4892),
            new TaxonomyItem(4930, "Saccharomyces", g, 4893),
            new TaxonomyItem(4932, "Saccharomyces cerevisiae", s, 4930),
            new TaxonomyItem(559292, "Saccharomyces cerevisiae S288C", no, 4932),
            new TaxonomyItem(147554, "Schizosaccharomycetes", c, 4890),
            new TaxonomyItem(34346, "Schizosaccharomycetales", o, 147554),
            new TaxonomyItem(4894, "Schizosaccharomycetaceae", f, 34346),
            new TaxonomyItem(4895, "Schizosaccharomyces", g, 4894),
            new TaxonomyItem(4896, "Schizosaccharomyces pombe", s, 4895),
            // Plants
            new TaxonomyItem(33090, "Viridiplantae", k, 2759),
            new TaxonomyItem(35493, "Streptophyta", p, 33090),
            new TaxonomyItem(3398, "Magnoliopsida", c, 35493),
            new TaxonomyItem(3699, "Brassicales", o, 3398),
            new TaxonomyItem(3700, "Brassicaceae", f, 3699),
            new TaxonomyItem(3701, "Arabidopsis", g, 3700),
            new TaxonomyItem(3702, "Arabidopsis thaliana", s, 3701),
            // Bacteria
            new TaxonomyItem(1224, "Pseudomonadota", p, 2),
            new TaxonomyItem(1236, "Gammaproteobacteria", c, 1224),
            new TaxonomyItem(91347, "Enterobacterales", o, 1236),
            new TaxonomyItem(543, "Enterobacteriaceae", f, 91347),
            new TaxonomyItem(561, "Escherichia", g, 543),
            new TaxonomyItem(562, "Escherichia coli", s, 561),
            new TaxonomyItem(83333, "Escherichia coli K-12", no, 562),
            new TaxonomyItem(1239, "Bacillota", p, 2),
            new TaxonomyItem(91061, "Bacilli", c, 1239),
            new TaxonomyItem(1385, "Bacillales", o, 91061),
            new TaxonomyItem(186817, "Bacillaceae", f, 1385),
            new TaxonomyItem(1386, "Bacillus", g, 186817),
            new TaxonomyItem(1423, "Bacillus subtilis", s, 1386),
        };

        /// <summary>
        /// Static fields initialize in textual order, so items must stay above this line or the
        /// lookups would be built from null. ToDictionary throws on a repeated key, so a duplicate
        /// id fails type initialization.
        /// </summary>
        public static readonly Dictionary<int, TaxonomyItem> taxId2Item = items.ToDictionary(i => i.TaxId, i => i);

        // Keyed by the lower-case scientific name.
        public static readonly Dictionary<string, TaxonomyItem> name2Item =
            items.ToDictionary(i => i.ScientificName.ToLowerInvariant(), i => i);

        // The id of the ancestor (or self) of the given rank; -1 if unknown or absent.
        public static int GetTaxonomyIdOfRank(int taxId, TaxonomyRank rank) {
            // An id missing from the table returns -1 before any lineage walk.
            if (!taxId2Item.TryGetValue(taxId, out TaxonomyItem item)) {
                return -1;
            }
            // The walk starts at the item itself. For 9606 with Order it visits 9606 (Species),
            // 9605 (Genus), 9604 (Family) and stops at 9443 (Order). For 2 with Kingdom it reaches
            // root 1, finds no further parent, and yields null, because no bacterial row has
            // Kingdom rank. Asking for NoRank returns the nearest NoRank node: the item itself for
            // a strain, otherwise root 1.
            TaxonomyItem parent = item.GetParentOfRank(rank);
            // A lineage without the requested rank gives null here, which maps to -1.
            return parent?.TaxId ?? -1;
        }

        // As above for a textual id; "-1" if unknown or absent.
        public static string GetTaxonomyIdOfRank(string taxId, TaxonomyRank rank) {
            // Text that does not parse as an int, including null, gives "-1" without a lookup.
            return (int.TryParse(taxId, out int id) ? GetTaxonomyIdOfRank(id, rank) : -1).ToString();
        }
    }
}
