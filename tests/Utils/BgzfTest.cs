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
    }
}
