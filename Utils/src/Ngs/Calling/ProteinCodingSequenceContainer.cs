using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap;
using Utils.Parser.Ngs.Positions;

namespace Utils.Ngs.Calling
{
    /// <summary>
    /// A protein-coding transcript. CdsSequence holds the exonic bases in [CdsStart, CdsEnd) in
    /// forward-strand order, so offset k of the spliced coding sequence is CdsSequence[k] on
    /// either strand.
    /// </summary>
    public class ProteinCodingSequenceContainer : CodingSequenceContainer
    {
        public uint CdsStart { get; }
        public uint CdsEnd { get; }
        public char[] CdsSequence { get; }

        public ProteinCodingSequenceContainer(Transcript0 transcript, char[] geneSequence, Exon[] exons, uint cdsStart,
            uint cdsEnd, uint geneStart) : base(transcript, geneSequence, exons, geneStart)
        {
            CdsStart = cdsStart;
            CdsEnd = cdsEnd;
            var cds = new List<char>();
            foreach (var e in Exons)
            {
                var from = e.Start > cdsStart ? e.Start : cdsStart;
                var to = e.End < cdsEnd ? e.End : cdsEnd;
                for (var p = from; p < to; p++)
                {
                    var k = (long)p - geneStart;
                    cds.Add(k >= 0 && k < geneSequence.Length ? geneSequence[k] : 'N');
                }
            }
            CdsSequence = cds.ToArray();
        }

        /// <summary>
        /// Translation of the coding sequence, read from the 5' end of the gene's strand.
        /// </summary>
        public char[] Translate()
        {
            var n = CdsSequence.Length / 3;
            var aa = new char[n];
            var codon = new char[3];
            for (var i = 0; i < n; i++)
            {
                if (Transcript.Orient)
                {
                    System.Array.Copy(CdsSequence, 3 * i, codon, 0, 3);
                    aa[i] = Aa.Codon2Aa[new string(codon)];
                }
                else
                {
                    System.Array.Copy(CdsSequence, CdsSequence.Length - 3 * (i + 1), codon, 0, 3);
                    aa[i] = Aa.Codon2AaRevComp[new string(codon)];
                }
            }
            return aa;
        }

        /// <summary>
        /// Writes the reference protein, then one entry per amino-acid substitution found in the
        /// transcript's variants with that substitution applied, in FASTA with the variant id as
        /// the header's second field.
        /// </summary>
        public void ToString(StreamWriter writer)
        {
            var seq = Translate();
            Calling.Write(writer, Transcript.Id, "", seq);
            foreach (var v in Transcript.Variants)
            {
                var sub = v.Variant?.Variant;
                if (sub == null || sub.Pos < 0 || sub.Pos >= seq.Length || string.IsNullOrEmpty(sub.Alt)) continue;
                if (v.Variant.VarClass != VariantClass.NonSynonymous && v.Variant.VarClass != VariantClass.NonSense) continue;
                var mutated = (char[])seq.Clone();
                mutated[sub.Pos] = sub.Alt[0];
                var length = mutated[sub.Pos] == '*' ? sub.Pos : mutated.Length;
                Calling.Write(writer, Transcript.Id, $"{v.Id}:{sub.ToString()}", mutated.Take(length).ToArray());
            }
        }
    }
}
