using System.Linq;
using Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap;

namespace Utils.Ngs.Calling
{
    /// <summary>
    /// A transcript of the cluster being annotated together with its exons (sorted by start,
    /// half-open in chromosome coordinates) and the gene's sequence, which starts at GeneStart.
    /// </summary>
    public class CodingSequenceContainer
    {
        public Transcript0 Transcript { get; }
        public Exon[] Exons { get; }
        public char[] GeneSequence { get; }
        public uint GeneStart { get; }
        public uint ExonStart => Exons[0].Start;
        public uint ExonEnd => Exons[Exons.Length - 1].End;

        public CodingSequenceContainer(Transcript0 transcript, char[] geneSequence, Exon[] exons, uint geneStart)
        {
            Transcript = transcript;
            GeneSequence = geneSequence;
            Exons = exons.OrderBy(e => e.Start).ToArray();
            GeneStart = geneStart;
        }
    }
}
