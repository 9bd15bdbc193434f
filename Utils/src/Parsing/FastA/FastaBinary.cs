/*
 * Converts FASTA text into a binary file holding magic bytes, an index table of sequence names and
 * offsets, and one BitArrayX record per sequence, and reads such files back. Opening a file checks
 * the magic bytes and loads the index. Each indexer seeks to a record's offset and deserializes it
 * from the shared reader, so every read moves that reader's position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Parsing.Bgzf;
using Utils.Parsing.Dna;

namespace Utils.Parsing.FastA {
    public class FastaBinary : IDisposable {
        BinaryReader BinaryStream { get; }
        public IndexesShort Indexes { get; }

        public FastaBinary(BinaryReader br) {
            // The magic check consumes its bytes, which leaves the stream at the index table.
            if (!IsOriginalFormat(br)) throw new Exception("It's not a binary fasta file.");
            Indexes = new IndexesShort(br);
            BinaryStream = br;
        }

        public static bool IsOriginalFormat(BinaryReader br) {
            var tmp = new byte[MagicSet.FastaBinary.Length];
            br.Read(tmp, 0, MagicSet.FastaBinary.Length);
            return MagicSet.FastaBinary.SequenceEqual(tmp);
        }

        public BitArrayX this[int i] {
            get {
                BinaryStream.BaseStream.Seek(Indexes[i].Offset, SeekOrigin.Begin);
                return new BitArrayX(BinaryStream);
            }
        }

        public BitArrayX this[string i] {
            get {
                for (var j = 0; j < Indexes.Length; j++) {
                    if (Indexes[j].Name != i) continue;
                    BinaryStream.BaseStream.Seek(Indexes[j].Offset, SeekOrigin.Begin);
                    return new BitArrayX(BinaryStream);
                }
                return null;
            }
        }

        public static void FastaBinaryMaker(StreamReader fastaReader, BinaryWriter fastaBinary, Parameters p) {
            var ia = new List<IndexShort>();
            IndexShort indexShort;
            var ba = new List<BitArrayX>();

            // A one-element array lets Get hand back the header line it stopped on, since an
            // iterator cannot have out parameters.
            var lines = new[] { fastaReader.ReadLine() };
            if (string.IsNullOrEmpty(lines[0])) return;
            long offset = MagicSet.FastaBinary.Length;
            do {
                var i = 1;
                while (i != lines[0].Length && !char.IsWhiteSpace(lines[0][i])) i++;
                // The name runs from after the first character up to the first whitespace.
                indexShort = new IndexShort(Utils.ParseName(lines[0].Substring(1, i - 1)), 0);
                ia.Add(indexShort);
                offset += indexShort.Size;
                // The constructor enumerates Get fully here, so lines[0] already holds the next
                // header before the loop test runs.
                ba.Add(new BitArrayX(Get(fastaReader, lines), p));
            } while (!string.IsNullOrEmpty(lines[0]));


            var indexes = new IndexesShort(ia.ToArray());
            offset += 4;
            for (var i = 0; i < indexes.Length; i++) {
                indexes[i].Offset = offset;
                // Each record is its 16-byte header plus ceil(Length/Y) words; 100 symbols with
                // Y=27 take 4 words, 48 bytes in all. These sums must match what indexes.Write and
                // BitArrayUtils.Write emit, or the indexers seek to the wrong place.
                offset += (((ba[i].Length + p.Y - 1) / p.Y) << 3) + 16;
            }

            fastaBinary.Write(MagicSet.FastaBinary, 0, MagicSet.FastaBinary.Length);
            indexes.Write(fastaBinary);
            foreach (var bitArrayX in ba) {
                bitArrayX.Write(fastaBinary);
            }
        }

        /// <summary>
        /// Stops at the end of the stream, at an empty line or at the next header.
        /// </summary>
        static IEnumerable<char> Get(StreamReader sr, string[] lines) {
            string line;
            while (!string.IsNullOrEmpty(line = sr.ReadLine()) && line[0] != '>') {
                foreach (var c in line) {
                    yield return c;
                }
            }
            lines[0] = line;
        }


        #region IDisposable Members

        public void Dispose() => BinaryStream.Dispose();

        #endregion
    }

    public static class Utils {
        public static string ParseName(string name) {
            name = name.ToUpper();
            // 'chr1' becomes '1', while 'chr' alone stays 'CHR'.
            return name.Length > 3 && name.Substring(0, 3) == "CHR" ? name.Substring(3) : name;
        }
    }
}
