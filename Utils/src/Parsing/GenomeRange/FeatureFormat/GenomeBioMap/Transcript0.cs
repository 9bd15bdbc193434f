/*
 * Holds one transcript's identifiers, gene data, biotypes and tags, and collects the variants that
 * callers add to Variants. It renders itself as a tab-separated row whose columns follow ToHeader.
 */
using System.Collections.Generic;
using System.Linq;
using Utils.Parsing.GenomeRange.FeatureFormat.EnsembleAttributes;
using Utils.Parsing.Ngs.Positions;

namespace Utils.Parsing.GenomeRange.FeatureFormat.GenomeBioMap
{
    public class Transcript0 {
        public List<Variant4> Variants { get; }
        /// <summary>
        /// An empty ProteinId gives the transcript id alone; otherwise the result is
        /// 'transcript:protein'.
        /// </summary>
        public string Id => ProteinId == "" ? TranscriptId : $"{TranscriptId}:{ProteinId}";
        public string TranscriptId { get; }
        public string ProteinId { get; }
        public string GeneId { get; }
        public string GeneName { get; }
        public string GeneSource { get; }
        public bool Orient { get; }
        public BioTypeEnum GeneBioType { get; }
        public BioTypeEnum TranscriptBioType { get; }
        public TagEnum[] TranscriptTags { get; }

        
        public Transcript0(string transcriptId, string proteinId, string geneId, string geneName, string geneSource, bool orient, BioTypeEnum geneBioTypeEnum, BioTypeEnum transcriptBioTypeEnum, TagEnum[] transcriptTagEnums) {
            TranscriptId = transcriptId;
            ProteinId = proteinId;
            GeneId = geneId;
            GeneName = geneName;
            GeneSource = geneSource;
            Orient = orient;
            GeneBioType = geneBioTypeEnum;
            TranscriptBioType = transcriptBioTypeEnum;
            TranscriptTags = transcriptTagEnums;
            Variants = new List<Variant4>();
        }

        public static string ToHeader() => "TranscriptId\tProteintId\tGeneId\tGeneName\tGeneSource\tGeneBioType\tOrientation\tTranscriptBioType\tTranscriptTags\tVariants";

        /// <summary>
        /// Declared with new, so it hides object.ToString rather than overriding it: a call through
        /// an object reference, or string interpolation, uses the inherited method instead. Tags
        /// and variants are each joined with ';' into the last two columns.
        /// </summary>
        public new string ToString()
            => string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t", TranscriptId, ProteinId, GeneId, GeneName, GeneSource, GeneBioType, Orient, TranscriptBioType)
               + string.Format("{0}\t", string.Join(";",TranscriptTags.Select(v => v.ToString()).ToList()))
               + string.Format("{0}", string.Join(";", Variants.Select(v=>v.ToString()).ToList()));
    }
}
