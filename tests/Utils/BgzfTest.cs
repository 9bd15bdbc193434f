using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Utils.Parser.Bgzf;
using Xunit;

namespace Tests.Utils
{
    public class BgzfTest
    {
        private static byte[] Record(int i) => Encoding.ASCII.GetBytes($"record-{i:D4}-" + new string((char)('a' + i % 26), 40));

        /// <summary>
        /// Records written through small BGZF blocks are found again from their virtual offsets,
        /// both directly and through a BAI index made of one chunk per record.
        /// </summary>
        [Fact]
        public void RecordsAreReadBackThroughTheirIndex()
        {
            var file = new MemoryStream();
            var offsets = new List<long>();
            var ends = new List<long>();
            using (var bgzf = new BgzfStream(file, CompressionMode.Compress, CompressionLevel.Optimal, true, 128))
            {
                for (var i = 0; i < 20; i++)
                {
                    offsets.Add(bgzf.Offset.Compact);
                    var r = Record(i);
                    bgzf.Write(r, 0, r.Length);
                    ends.Add(bgzf.Offset.Compact);
                }
            }
            var bytes = file.ToArray();
            Assert.True(bytes.Length > 28);
            // More than one block was written, and the file ends with the empty EOF block.
            Assert.True(offsets[19] >> 16 > 0);
            Assert.Equal(0x1f, bytes[bytes.Length - 28]);
            Assert.Equal(0x43, bytes[bytes.Length - 28 + 13]);

            var refMaker = new ReferenceIndexMaker(1000);
            var bin = new Bin(4681);
            for (var i = 0; i < 20; i++) bin.Chunks.Add(new Chunk((ulong)offsets[i], (ulong)ends[i]));
            refMaker.Bins.Add(bin.BinNumber, bin);
            refMaker.FirstOffset = (ulong)offsets[0];
            refMaker.LastOffset = (ulong)ends[19];
            refMaker.MappedReadsCount = 20;
            var maker = new IndexMaker();
            maker.RefIndexes.Add(refMaker);
            var bai = new MemoryStream();
            maker.FinishIndexMaking().WriteBai(bai);

            var br = new BinaryReader(new MemoryStream(bai.ToArray()));
            Assert.Equal(new byte[] { (byte)'B', (byte)'A', (byte)'I', 1 }, br.ReadBytes(4));
            Assert.Equal(1, br.ReadInt32()); // references
            Assert.Equal(2, br.ReadInt32()); // the bin plus the metadata bin
            Assert.Equal(4681u, br.ReadUInt32());
            var nChunks = br.ReadInt32();
            var chunkStart = br.ReadUInt64();
            var chunkEnd = br.ReadUInt64();
            // Chunks ending in the same compressed block are merged, so the first chunk still
            // starts at the first record.
            Assert.InRange(nChunks, 2, 20);
            Assert.Equal((ulong)offsets[0], chunkStart);
            Assert.True(chunkEnd > chunkStart);

            using (var reader = new BgzfStream(new MemoryStream(bytes), CompressionMode.Decompress))
            {
                foreach (var i in new[] { 13, 0, 19, 7 })
                {
                    reader.Seek(new Offset(offsets[i]));
                    var expected = Record(i);
                    var buffer = new byte[expected.Length];
                    Assert.Equal(expected.Length, reader.Read(buffer, 0, buffer.Length));
                    Assert.Equal(expected, buffer);
                }
                reader.Seek(new Offset((long)chunkStart));
                var first = new byte[Record(0).Length];
                Assert.Equal(first.Length, reader.Read(first, 0, first.Length));
                Assert.Equal(Record(0), first);
            }
        }
    }
}
