/*
 * Converts between biotype strings and BioTypeEnum values, and stores a value as one byte in
 * binary streams. A string's position in the table is the enum's numeric value. The reverse
 * dictionary is built from array indices, and ToString indexes the array by the value cast to int,
 * so the table order and the enum order must stay aligned. Strings that are not in the table
 * become Unknown instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes
{
    public class BioType
    {
        private BioTypeEnum _value;
        public BioTypeEnum Value
        {
            get { return _value; }
        }
        public BioType()
        {
            _value = BioTypeEnum.Unknown;
        }
        public BioType(BioTypeEnum type)
        {
            _value = type;
        }
        public BioType(String i)
        {
            // The lookup is case-sensitive, so "Protein_coding" does not match "protein_coding"
            // and gives Unknown.
            if (!StringToBioTypeEnum.TryGetValue(i, out _value))
                _value = BioTypeEnum.Unknown;
        }
        public BioType(BinaryReader reader)
        {
            // Reads the single byte that Write produces, so only enum values from 0 to 255 survive
            // a round trip.
            _value = (BioTypeEnum)reader.ReadByte();
        }
        /// <summary>
        /// Declared with new, so it hides Object.ToString instead of overriding it: a call through
        /// an object reference gets the default type name, not the biotype string.
        /// </summary>
        public new string ToString()
        {
            // Unknown prints as an empty string rather than as the table's "unknown" entry at
            // index 0.
            return _value == BioTypeEnum.Unknown ? "" : StringBioTypeEnum[(int) Value];
        }
        public void Write(BinaryWriter stream)
        {
            stream.Write((byte)_value);
        }

        private static readonly string[] StringBioTypeEnum =
        {
            "unknown", "protein_coding", "miRNA", "piRNA", "snRNA", "misc_RNA", "pseudogene", "lincRNA", "snoRNA",
            "processed_transcript", "rRNA", "IG_V_gene", "IG_V_pseudogene", "IG_C_pseudogene", "IG_J_pseudogene",
            "IG_D_pseudogene", "IG_D_gene", "IG_J_gene", "IG_C_gene", "polymorphic_pseudogene", "Mt_tRNA", "Mt_rRNA",
            "dbSNP", "ENSEMBL:Sanger", "mus_musculus_funcgen_60_37m", "scRNA_pseudogene", "Mt_tRNA_pseudogene",
            "rRNA_pseudogene", "snoRNA_pseudogene", "snRNA_pseudogene", "tRNA_pseudogene", "misc_RNA_pseudogene",
            "TR_C_gene", "TR_D_gene", "TR_J_gene", "TR_V_gene", "TR_V_pseudogene", "miRNA_pseudogene", "tRNA", "ncRNA",
            "retrotransposed", "snlRNA", "retained_intron", "unprocessed_pseudogene", "processed_pseudogene",
            "nonsense_mediated_decay", "antisense", "disrupted_domain", "IG_M_gene", "IG_Z_gene",
            "transcribed_unprocessed_pseudogene", "transcribed_processed_pseudogene", "non_coding", "sense_overlapping",
            "TEC", "unitary_pseudogene", "ambiguous_orf", "sense_intronic", "3prime_overlapping_ncrna", "ncrna_host",
            "non_stop_decay", "TR_J_pseudogene", "SRP_RNA", "RNase_P_RNA", "tmRNA","MRP_RNA","non_translating_CDS",
            "non_coding_cds", "P_RNA", "class_I_RNA", "class_II_RNA", "RNase_MRP_RNA", "transposable_element_gene",
            "transposable_element", "havana", "ensembl", "ensembl_havana", "insdc", "translated_processed_pseudogene",
            "IG_LV_gene", "translated_unprocessed_pseudogene", "IG_pseudogene", "FlyBase", "pre_miRNA", "nontranslated_CDS",
            "transcribed_unitary_pseudogene","known_ncrna", "Weizmann Institute", "oxford_FGU", "Genoscope",
            "scaRNA", "ribozyme", "sRNA", "vaultRNA", "macro_lncRNA", "bidirectional_promoter_lncrna", "LRG_gene", "artifact"
        };

        /// <summary>
        /// Static initializers run in textual order, so the array above is filled before this runs.
        /// A duplicate string in the array would make ToDictionary throw and the type fail to
        /// initialize.
        /// </summary>
        private static readonly Dictionary<string, BioTypeEnum> StringToBioTypeEnum =
            Enumerable.Range(0, StringBioTypeEnum.Length).ToDictionary(i => StringBioTypeEnum[i], i => (BioTypeEnum)i);
    }
}
