using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Utils.Parser;
using Utils.Parser.Bgzf;
using Utils.Parser.Ngs;
using Utils.Parser.Ngs.Positions.VCF;
using Utils.Parser.Ngs.Positions.VCF.Head;
using Utils.Parser.Ngs.Sam;
using Xunit;

namespace Tests.Utils
{
    public class VcfSamTest
    {
        /// <summary>
        /// A multi-allelic VCF line yields its first allele and queues one line per further
        /// allele; a deletion is stored with REF and ALT swapped and ALT marked by '^'.
        /// </summary>
        [Fact]
        public void VcfRecordAndHeadAreParsed()
        {
            var head = new VcfHead(new List<string>
            {
                "##fileformat=VCFv4.2",
                "##INFO=<ID=DP,Number=1,Type=Integer,Description=\"Total depth\">",
                "##contig=<ID=1,length=1000>",
                "##contig=<ID=2,length=500>"
            });
            Assert.Equal(1, head.RefName2Id["2"]);

            var buffer = new List<string>();
            var rec = new VcfRecord("1\t100\trs7\tA\tG,T\t50\tPASS\tDP=12;SOMATIC", buffer);
            Assert.Equal("1", rec.Chr);
            Assert.Equal(100, rec.Pos);
            Assert.Equal("rs7_G", rec.Id);
            Assert.Equal("G", rec.Alt);
            Assert.Equal(50, rec.Qual);
            Assert.Equal("12", rec.InfoDict["DP"]);
            Assert.Equal("", rec.InfoDict["SOMATIC"]);
            var second = Assert.Single(buffer);
            Assert.Equal("T", new VcfRecord(second).Alt);

            var del = new VcfRecord("2\t7\t.\tACG\tA\t.\tq10\tDP=3");
            Assert.Equal("A", del.Ref);
            Assert.Equal("^ACG", del.Alt);
            Assert.Equal(0, del.Qual);
        }

        /// <summary>
        /// A multi-allelic line with the usual missing ID '.' queues its further allele with only
        /// the ID and ALT columns changed; an allele shorter than REF is stored swapped.
        /// </summary>
        [Fact]
        public void MultiAllelicLineWithMissingIdKeepsOtherColumns()
        {
            var buffer = new List<string>();
            var rec = new VcfRecord("1\t100\t.\tAC\tA,ACC\t50\tPASS\tAF=0.25,0.75;DP=12", buffer);
            Assert.Equal("A", rec.Ref);
            Assert.Equal("^AC", rec.Alt);
            Assert.Equal("0.25,0.75", rec.InfoDict["AF"]);
            var second = new VcfRecord(Assert.Single(buffer));
            Assert.Equal("ACC", second.Alt);
            Assert.Equal(50, second.Qual);
            Assert.Equal("0.25,0.75", second.InfoDict["AF"]);
        }

        /// <summary>
        /// QUAL as variant callers write it, with a fraction and above 255, is read rounded and
        /// capped at 255.
        /// </summary>
        [Fact]
        public void FractionalAndLargeQualityIsRead()
        {
            Assert.Equal(47, new VcfRecord("1\t100\t.\tA\tG\t46.77\tPASS\tDP=9").Qual);
            Assert.Equal(255, new VcfRecord("1\t200\t.\tC\tT\t1234.6\tPASS\tDP=40").Qual);
        }

        /// <summary>
        /// A SAM header gives reference ids (without a "chr" prefix), and a record's fields give
        /// its reference, position, flag, mapping quality, from the CIGAR its end, and its bases.
        /// </summary>
        [Fact]
        public void SamHeaderAndRecordAreParsed()
        {
            var head = new Head(new[]
            {
                "@HD\tVN:1.6\tSO:coordinate",
                "@SQ\tSN:chr1\tLN:5000",
                "@SQ\tSN:chr2\tLN:3000",
                "@CO\tsmall test"
            });
            Assert.Equal(1, head.RefName2Id["2"]);
            Assert.Equal("1", head.Id2RefName[0]);
            Assert.Equal("small test", Assert.Single(head.Comments));

            const string seq = "ACGTAGGACGTACGTACGTACGN";
            var rec = new Record1(("read1\t99\t2\t100\t60\t5M2I10M3D6M\t2\t300\t250\t" + seq + "\t" + new string('I', seq.Length)).Split('\t'),
                head.RefName2Id);
            Assert.Equal(1, rec.RefId);
            Assert.Equal(99, rec.Pos);
            Assert.Equal(60, rec.Mapq);
            Assert.Equal(299, rec.Pnext);
            Assert.Equal(250, rec.Tlen);
            Assert.True(RecordUtils.CheckFlag(rec.Flag, SamFlagEnum.PairedRead));
            // 5M 10M 3D 6M cover 24 reference bases; the insertion covers none.
            Assert.Equal(123, rec.PosEnd);
            Assert.Equal(seq.Length, rec.ReadLen);
            // The bases are packed two per byte in SAM's 4-bit code and read back as the caller does.
            Assert.Equal(seq, new string(rec.GetBitArray16().ToArray()));
            // A read name's lane and tile ids; a name whose only ':' comes first has none.
            Assert.True(RecordUtils.TryGetQnameId("M1:3:17", out int id));
            Assert.Equal(3 << 16 | 17, id);
            Assert.False(RecordUtils.TryGetQnameId(":17", out id));
        }

        /// <summary>
        /// A header read from a SAM stream leaves the first alignment line to the caller, and a
        /// mate on the same reference ('=') takes the read's own reference, its position 0-based.
        /// </summary>
        [Fact]
        public void SamStreamHeaderLeavesFirstRecordAndSameReferenceMateIsParsed()
        {
            var sr = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(
                "@HD\tVN:1.6\n@SQ\tSN:1\tLN:5000\nr1\t99\t1\t100\t60\t4M\t=\t200\t104\tACGT\tIIII\n")));
            var head = new Head(sr);
            var rec = new Record1(sr.ReadLine().Split('\t'), head.RefName2Id);
            Assert.Equal(0, rec.Rnext);
            Assert.Equal(199, rec.Pnext);
        }

        private static byte[] BamRecord(string name, int pos, int pnext)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(0);
            bw.Write(0); // refID
            bw.Write(pos);
            bw.Write((byte)(name.Length + 1));
            bw.Write((byte)60); // mapq
            bw.Write((ushort)0); // bin
            bw.Write((ushort)1); // n_cigar_op
            bw.Write((ushort)(pos < pnext ? 99 : 147));
            bw.Write(4); // l_seq
            bw.Write(0); // next_refID
            bw.Write(pnext);
            bw.Write(pos < pnext ? pnext - pos + 4 : pnext - pos - 4);
            bw.Write(Encoding.ASCII.GetBytes(name + "\0"));
            bw.Write(4 << 4); // 4M
            bw.Write(new byte[] { 0x12, 0x48 }); // ACGT
            bw.Write(new byte[] { 30, 30, 30, 30 });
            var b = ms.ToArray();
            BitConverter.GetBytes(b.Length - 4).CopyTo(b, 0);
            return b;
        }

        /// <summary>
        /// A read name whose first alignment's mate is not in the file (its left half stays
        /// alone) still gives its later, complete pair when the buffered reads are flushed.
        /// </summary>
        [Fact]
        public void BamPairAfterUnmatchedAlignmentOfSameNameIsKept()
        {
            var file = new MemoryStream();
            using (var bgzf = new BgzfStream(file, CompressionMode.Compress, CompressionLevel.Optimal, true))
            using (var bw = new BinaryWriter(bgzf))
            {
                var text = Encoding.ASCII.GetBytes("@HD\tVN:1.6\tSO:coordinate\n@SQ\tSN:1\tLN:5000\n");
                bw.Write(MagicSet.Bam);
                bw.Write(text.Length);
                bw.Write(text);
                bw.Write(1);
                bw.Write(2);
                bw.Write(Encoding.ASCII.GetBytes("1\0"));
                bw.Write(5000);
                bw.Write(BamRecord("y", 50, 900));
                bw.Write(BamRecord("x", 100, 500));
                bw.Write(BamRecord("x", 200, 300));
                bw.Write(BamRecord("x", 300, 200));
            }
            using (var bam = new Bam(new BgzfStream(new MemoryStream(file.ToArray()), CompressionMode.Decompress)))
            {
                var pair = Assert.Single(bam.GetAlignment(b => new Record1(b)).ToList());
                Assert.Equal(200, pair.SeqL.Pos);
                Assert.Equal(300, pair.SeqR.Pos);
            }
        }

        /// <summary>
        /// A handle built from a SAM file holds its alignment lines as records, not only its header.
        /// </summary>
        [Fact]
        public void SamHandleFromFileReadsRecords()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "@HD\tVN:1.6\tSO:coordinate\n@SQ\tSN:1\tLN:5000\n" +
                "r1\t99\t1\t100\t60\t4M\t=\t200\t104\tACGT\tIIII\n" +
                "r1\t147\t1\t200\t60\t4M\t=\t100\t-104\tTTGA\tIIII\n");
            var sam = new SAMHandle(path);
            File.Delete(path);
            Assert.Equal(new[] { 99, 199 }, sam.Records.Select(r => r.Pos));
            Assert.Equal("r1", sam.Records[1].Qname);
        }

        /// <summary>
        /// An unplaced read ('*' as reference and as mate reference) takes -1 for both, as in BAM.
        /// </summary>
        [Fact]
        public void SamRecordWithoutReferenceIsParsed()
        {
            var rec = new Record1("r2\t4\t*\t0\t0\t*\t*\t0\t0\tACGT\tIIII".Split('\t'), new Dictionary<string, int> { ["1"] = 0 });
            Assert.Equal(-1, rec.RefId);
            Assert.Equal(-1, rec.Rnext);
        }
    }
}
