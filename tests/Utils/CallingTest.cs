using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Utils.Ngs.Calling;
using Utils.Parser.Bgzf;
using Utils.Parser.Ngs.Positions;
using Utils.Parser.Ngs.Sam;
using Xunit;

namespace Tests.Utils
{
    public class CallingTest : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calling-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private static SpileupPosition Pileup(string bases, ushort[] deletions = null)
        {
            var p = new SpileupPosition();
            foreach (var c in bases) p.Add(c);
            foreach (var d in deletions ?? new ushort[0]) p.Add(d);
            return p;
        }

        private string[] Annotate(PositionRecord[] records, int minTotalDepth, int minAltDepth, double minAltFreq, string gtf = null)
        {
            string Path1(string name) => Path.Combine(dir, name);
            File.WriteAllText(Path1("genome.fa"), ">1\nAANCGTTAGC" + new string('A', 197) + "TTA" + new string('A', 36) + "CAT" + new string('A', 51) + "\n");
            File.WriteAllText(Path1("genes.gtf"), gtf ?? "1\ttest\tgene\t201\t260\t.\t+\t.\tgene_id \"g1\"; gene_biotype \"lincRNA\";\n" +
                "1\ttest\ttranscript\t201\t260\t.\t+\t.\tgene_id \"g1\"; transcript_id \"t1\";\n" +
                "1\ttest\texon\t201\t260\t.\t+\t.\tgene_id \"g1\"; transcript_id \"t1\";\n");
            // The position file as Extract/Merge write it: header, then the records of chromosome 1.
            long offset;
            using (var bgzf = new BgzfStream(File.Create(Path1("pos")), CompressionMode.Compress))
            using (var bw = new BinaryWriter(bgzf))
            {
                PositionFileUtils.Write(bw, new[] { "s0", "s1" }, new PositionRecord[0]);
                offset = bgzf.Offset.Compact;
                foreach (var r in records) r.Write(bw);
            }
            using (var sw = new StreamWriter(Path1("pos.ind")))
                new ChrInfos(new[] { new ChrInfo("1", offset, records.Length) }).Write(sw);
            Calling.Annotate(new AnnotateParams(Path1("pos"), dir, Path1("genome.fa"), Path1("genes.gtf"), "", Path1("proteins.fa"),
                Path1("variants.txt"), Path1("transcripts.txt"), minTotalDepth, minAltDepth, minAltFreq));
            return File.ReadAllLines(Path1("variants.txt"));
        }

        /// <summary>
        /// At a position whose reference base is C, a second sample with 4 of 10 reads showing T
        /// calls one SNP (reference and alternative counts per sample); a 2-base deletion seen in
        /// 3 reads of that sample is called with the deleted bases from the genome. Positions
        /// before the first gene are written at once as intergenic; one inside the gene is written with
        /// its transcript when the gene's cluster is flushed. A reference base N is never
        /// called; with a 50% frequency threshold neither allele qualifies.
        /// </summary>
        [Fact]
        public void SnpAndDeletionAreCalledFromPileup()
        {
            var records = new[]
            {
                new PositionRecord(0, 2, new IPosition[] { Pileup("TTTTTTTT"), Pileup("TTTTTTTT") }),
                new PositionRecord(0, 3, new IPosition[] { Pileup("CCCCCCCC"), Pileup("CCCCCCTTTT", new ushort[] { 2, 2, 2 }) }),
                new PositionRecord(0, 209, new IPosition[] { Pileup("AAAAAAAA"), Pileup("AAAAAACCCC") })
            };
            Assert.Equal(new[]
            {
                "Id\tChr\tPos\tRef\tAlt\tVariant Type\tTranscripts\ts0.ref\ts1.ref\ts0.alt\ts1.alt",
                "r0\t1\t3\tC\tT\tSnp\tIntergenic\t8\t6\t0\t4",
                "r1\t1\t3\tCGT\tC\tDel\tIntergenic\t8\t7\t0\t3",
                "r2\t1\t209\tA\tC\tSnp\tRNA:g1:t1\t8\t6\t0\t4"
            }, Annotate(records, 8, 3, 0.2));
            Assert.Single(Annotate(records, 8, 3, 0.5));
        }

        /// <summary>
        /// A read aligned with sequence-match and mismatch operations (2=1X2=) counts its five
        /// bases at the five reference positions from its start, as 5M does.
        /// </summary>
        [Fact]
        public void MatchAndMismatchCigarOperationsAreCounted()
        {
            var read = new Record1("r1\t0\t1\t100\t60\t2=1X2=\t=\t0\t0\tACTGA\tIIIII".Split('\t'), new Dictionary<string, int> { { "1", 0 } });
            var records = Calling.Extract(new[] { read }, new ExtractSummary(), new SpileupPositions(), 0, 0, new[] { new ChrInfo("1", 0, 0) }, () => 0);
            Assert.Equal(new[] { 99, 100, 101, 102, 103 }, records.Select(r => r.Coordinate));
        }

        /// <summary>
        /// On a reverse-strand gene whose CDS runs from the start codon CAT (ATG) at 247-249 down
        /// to 211, after the stop codon TTA (TAA) at 208-210, a change in the start codon is a
        /// start site change and one in the last codon before the stop is synonymous (TTT to TTC).
        /// </summary>
        [Fact]
        public void ReverseStrandStartCodonIsAtCdsEnd()
        {
            const string a = "\tgene_id \"g1\"; transcript_id \"t1\";";
            var records = new[]
            {
                new PositionRecord(0, 210, new IPosition[] { Pileup("AAAAAAAA"), Pileup("AAAAAGGGG") }),
                new PositionRecord(0, 248, new IPosition[] { Pileup("TTTTTTTT"), Pileup("TTTTTCCCC") })
            };
            var lines = Annotate(records, 8, 3, 0.2, "1\ttest\tgene\t201\t260\t.\t-\t.\tgene_id \"g1\"; gene_biotype \"protein_coding\";\n" +
                "1\ttest\ttranscript\t201\t260\t.\t-\t." + a + "\n1\ttest\texon\t201\t260\t.\t-\t." + a + "\n" +
                "1\ttest\tCDS\t211\t249\t.\t-\t0" + a + " protein_id \"p1\";\n");
            Assert.EndsWith("\tSynonymous:g1:t1:p1\t8\t5\t0\t4", lines[1]);
            Assert.EndsWith("\tTranslationStartSite:g1:t1:p1:M1V\t8\t5\t0\t4", lines[2]);
        }
    }
}
