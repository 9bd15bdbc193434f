using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Utils.Parser.GenomeRange.FeatureFormat;
using Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes;
using Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap;
using Utils.Parser.Ngs.Sam;
using Xunit;
using Range = Utils.Parser.GenomeRange.FeatureFormat.Range;

namespace Tests.Utils
{
    public class GenomeRangeTest
    {
        /// <summary>
        /// A gzip-compressed GFF file loads like the plain one.
        /// </summary>
        [Fact]
        public void GzipGffIsRead()
        {
            string path = Path.GetTempFileName();
            try
            {
                using (var gz = new GZipStream(File.Create(path), CompressionMode.Compress))
                {
                    byte[] text = Encoding.ASCII.GetBytes("##gff-version 2\n1\thavana\texon\t101\t200\t.\t+\t.\tgene_id \"g1\"\n");
                    gz.Write(text, 0, text.Length);
                }
                Gff gff;
                using (var fs = File.OpenRead(path))
                    gff = new Gff(fs);
                var rec = Assert.Single(gff.Records);
                Assert.Equal(100u, rec.Start);
                Assert.Equal(200u, rec.End);
                Assert.Equal("gene_id \"g1\"", rec.Group);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// A pair whose mates overlap completely, each spanning two contiguous nodes of one
        /// isoform and ending at the second node's end, counts once on both nodes and their edge,
        /// giving the isoform a coverage of one read.
        /// </summary>
        [Fact]
        public void OverlappingPairCountsOnceAlongIsoform()
        {
            var nodes = new[]
            {
                new Node(100, 150, 0, new Dictionary<uint, int> { { 0u, 0 } }, new Dictionary<int, int> { { 1, 0 } }, new Range[0], true),
                new Node(150, 200, 1, new Dictionary<uint, int>(), new Dictionary<int, int>(), new Range[0], false)
            };
            var graph = new SpliceGraph(nodes, new[] { new Edge(0, 0, 1) }, new[] { "t1" }, new[,] { { true }, { true } }, true);
            graph.InitScore(1);
            byte[] cigar = BitConverter.GetBytes((uint)(100 << 4)); // 100M
            var pair = new Alignment<Record2>(new Record2(0, 100, 0, 100, 100, 60, 1, 99, cigar),
                new Record2(0, 100, 0, 100, -100, 60, 1, 147, cigar));
            graph.Add(pair, StrandSpecificityEnum.NotStranded, 0);
            Assert.Equal(1, graph.Nodes[0].Score[0]);
            Assert.Equal(1, graph.Nodes[1].Score[0]);
            Assert.Equal(1, graph.Edges[0].Score[0]);
            Assert.Equal(1, graph.GetEachCoverage(0)[0]);
        }

        // The splice graph of a forward gene with one transcript of one exon, 1000-2000.
        private static SpliceGraph SingleExonForwardGraph() =>
            new SpliceGraph(new Dictionary<string, Transcript>
            {
                { "t1", new Transcript("t1", "g1", new string[0], new[] { new Exon(1000, 2000, "e1") }, BioTypeEnum.ProteinCoding, "", new TagEnum[0]) }
            }, true);

        /// <summary>
        /// A forward gene of one exon gives a one-node forward graph, so a forward read inside it
        /// is taken under forward-stranded counting.
        /// </summary>
        [Fact]
        public void SingleExonForwardGeneTakesForwardRead()
        {
            var graph = SingleExonForwardGraph();
            byte[] cigar = BitConverter.GetBytes((uint)(100 << 4)); // 100M
            Assert.True(graph.Add(new Record2(0, 1200, -1, -1, 0, 60, 1, 0, cigar), StrandSpecificityEnum.StrandedForward, false));
        }

        /// <summary>
        /// A forward-stranded pair on a forward gene, first mate forward and second mate reverse,
        /// is taken as a whole, as each of its mates is on its own.
        /// </summary>
        [Fact]
        public void StrandedPairOnForwardGeneIsTaken()
        {
            var graph = SingleExonForwardGraph();
            byte[] cigar = BitConverter.GetBytes((uint)(100 << 4)); // 100M
            var pair = new Alignment<Record2>(new Record2(0, 1200, 0, 1400, 300, 60, 1, 99, cigar),
                new Record2(0, 1400, 0, 1200, -300, 60, 1, 147, cigar));
            Assert.True(graph.Add(pair, StrandSpecificityEnum.StrandedForward, false));
        }
    }
}
