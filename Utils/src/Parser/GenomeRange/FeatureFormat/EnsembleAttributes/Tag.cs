/*
 * Converts between transcript tag strings and TagEnum values, storing one byte per tag in binary
 * form. As with the biotype table, a string's array position is its enum value, used both to build
 * the lookup dictionary and by ToString. Unlike biotypes, an unrecognized tag string throws an
 * exception instead of mapping to a fallback value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes
{
    public class Tag
    {
        public TagEnum _value;
        public TagEnum Value { get { return _value; } }
        public Tag(string i)
        {
            // The match is exact and case-sensitive; for example "Basic" throws while "basic"
            // parses.
            if (!StringToTagEnum.TryGetValue(i, out _value))
            {
                throw new Exception("Unknown kind of Tag: " + i);
            }
        }
        public Tag(BinaryReader reader)
        {
            _value = (TagEnum)reader.ReadByte();
        }
        /// <summary>
        /// Hides Object.ToString rather than overriding it. A TagEnum value past the table's last
        /// index makes the array access throw.
        /// </summary>
        public new string ToString()
        {
            return StringTagEnum[(int)Value];
        }
        public void Write(BinaryWriter stream)
        {
            stream.Write((byte)_value);
        }

        private static readonly string[] StringTagEnum =
        {
            "alternative_3_UTR", "alternative_5_UTR", "appris_principal", "appris_candidate",
            "appris_candidate_ccds", "appris_candidate_highest_score", "appris_candidate_longest",
            "appris_candidate_longest_ccds", "appris_candidate_longest_seq", "basic",
            "bicistronic", "CAGE_supported_TSS", "CCDS", "cds_end_NF", 
            "cds_start_NF", "dotter_confirmed", "downstream_ATG", "exp_conf", 
            "inferred_exon_combination", "low_sequence_quality", "mRNA_end_NF", "mRNA_start_NF",
            "NAGNAG_splice_site", "ncRNA_host", "NMD_exception", "NMD_likely_if_extended",
            "non_ATG_start", "non_canonical_conserved", "non_canonical_genome_sequence_error", "non_canonical_other",
            "non_canonical_polymorphism", "non_canonical_TEC", "non_canonical_U12", "non_submitted_evidence",
            "not_best_in_genome_evidence", "not_organism_supported", "overlapping_uORF", "PAR",
            "pseudo_consens", "readthrough_transcript", "retained_intron_CDS", "retained_intron_final",
            "retained_intron_first", "RNA_Seq_supported_only", "RP_supported_TIS", "seleno",
            "sequence_error", "upstream_ATG", "upstream_uORF"
        };

        /// <summary>
        /// Built after the array because of textual initializer order; duplicate tag strings would
        /// throw during type initialization.
        /// </summary>
        private static readonly Dictionary<string, TagEnum> StringToTagEnum =
            Enumerable.Range(0, StringTagEnum.Length).ToDictionary(i => StringTagEnum[i], i => (TagEnum)i);
    }
}
