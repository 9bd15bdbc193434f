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
        /// Records written through small BGZF blocks are found again from their virtual offsets
        /// (compressed block start, offset inside the block), in any order; the file ends with
        /// the empty EOF block.
        /// </summary>
        [Fact]
        public void RecordsAreReadBackFromTheirVirtualOffsets()
        {
            var file = new MemoryStream();
            var offsets = new List<long>();
            using (var bgzf = new BgzfStream(file, CompressionMode.Compress, CompressionLevel.Optimal, true, 128))
            {
                for (var i = 0; i < 20; i++)
                {
                    offsets.Add(bgzf.Offset.Compact);
                    var r = Record(i);
                    bgzf.Write(r, 0, r.Length);
                }
            }
            var bytes = file.ToArray();
            Assert.True(offsets[19] >> 16 > 0);
            Assert.Equal(0x1f, bytes[bytes.Length - 28]);
            Assert.Equal(0x43, bytes[bytes.Length - 28 + 13]);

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
            }
        }

        private static byte[] ReadAll(byte[] file)
        {
            var output = new MemoryStream();
            using (var reader = new BgzfStream(new MemoryStream(file), CompressionMode.Decompress))
            {
                var buffer = new byte[1000];
                int n;
                while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
                    output.Write(buffer, 0, n);
            }
            return output.ToArray();
        }

        /// <summary>
        /// A full 64 kb block of read sequences compresses to far more than GZipStream hands back
        /// in one call; all of it is read back.
        /// </summary>
        [Fact]
        public void FullBlockOfSequenceIsReadBackWhole()
        {
            var random = new System.Random(1);
            var text = new StringBuilder();
            while (text.Length < 60000)
            {
                for (var i = 0; i < 100; i++) text.Append("ACGT"[random.Next(4)]);
                text.Append('\n');
            }
            var data = Encoding.ASCII.GetBytes(text.ToString());
            var file = new MemoryStream();
            using (var bgzf = new BgzfStream(file, CompressionMode.Compress))
                bgzf.Write(data, 0, data.Length);
            Assert.Equal(data, ReadAll(file.ToArray()));
        }

        /// <summary>
        /// A short write (as a header's magic) followed by one write longer than two buffers (as
        /// the header text) is written whole.
        /// </summary>
        [Fact]
        public void LongWriteAfterShortWriteIsKept()
        {
            var data = new byte[300];
            for (var i = 0; i < data.Length; i++) data[i] = (byte)('a' + i % 26);
            var file = new MemoryStream();
            using (var bgzf = new BgzfStream(file, CompressionMode.Compress, CompressionLevel.Optimal, true, 128))
            {
                bgzf.Write(data, 0, 4);
                bgzf.Write(data, 4, data.Length - 4);
            }
            Assert.Equal(data, ReadAll(file.ToArray()));
        }
    }
}
