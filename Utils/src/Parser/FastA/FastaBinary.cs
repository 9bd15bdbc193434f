/*
 * Converts FASTA text into a binary file made of magic bytes, an IndexesShort table of names and
 * offsets, and one BitArrayX record per sequence, and reads those records back by position or by
 * name. Conversion encodes every sequence in memory first, because the table, written before the
 * records, holds offsets that depend on each record's size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Parser.Bgzf;
using Utils.Parser.Dna;

namespace Utils.Parser.FastA
{
    public class FastaBinary : IDisposable
    {
        private BinaryReader BinaryStream { get; }
        public IndexesShort Indexes { get; }

        public FastaBinary(BinaryReader br)
        {
            // Reading the magic bytes advances the stream to the index table that IndexesShort
            // then reads.
            if (!IsOriginalFormat(br))
                throw new Exception("It's not a binary fasta file.");

            Indexes = new IndexesShort(br);
            BinaryStream = br;
        }

        public static bool IsOriginalFormat(BinaryReader br)
        {
            var tmp = new byte[MagicSet.FastaBinary.Length];
            br.Read(tmp, 0, MagicSet.FastaBinary.Length);
            return MagicSet.FastaBinary.SequenceEqual(tmp);
        }

        public BitArrayX this[int i]
        {
            get
            {
                BinaryStream.BaseStream.Seek(Indexes[i].Offset, SeekOrigin.Begin);
                return new BitArrayX(BinaryStream);
            }
        }

        public BitArrayX this[string i]
        {
            get
            {
                // Linear search over the stored names, which were uppercased and stripped of a
                // leading CHR when written; returns null when none matches.
                for (var mi = 0; mi < Indexes.Length; mi++)
                    if (Indexes[mi].Name == i)
                    {
                        BinaryStream.BaseStream.Seek(Indexes[mi].Offset, SeekOrigin.Begin);
                        return new BitArrayX(BinaryStream);
                    }
                return null;
            }
        }

        public static void FastaBinaryMaker(StreamReader fastaReader, BinaryWriter fastaBinary, Parameters p)
        {
            var lines = new List<IndexShort>();
            IndexShort line;

            var bitArrayXes = new List<BitArrayX>();

            // A one-element array shares the header line between this loop and the Get iterator,
            // which stores the next header there once it has been fully enumerated.
            var tmp = new string[1];
            if (string.IsNullOrEmpty(tmp[0] = fastaReader.ReadLine())) return;
            long start = MagicSet.FastaBinary.Length;
            do
            {
                var ii = 1;
                while (ii != tmp[0].Length && !char.IsWhiteSpace(tmp[0][ii])) ii++;
                // The name runs from after the first character up to the first whitespace.
                line = new IndexShort(Utils.ParseName(tmp[0].Substring(1, ii - 1)), 0);
                lines.Add(line);
                start += line.Size;
                bitArrayXes.Add(new BitArrayX(Get(fastaReader, tmp), p));
            } while (!string.IsNullOrEmpty(tmp[0]));

            var indexes = new IndexesShort(lines.ToArray());
            start += 4;
            for (var i = 0; i < indexes.Length; i++)
            {
                indexes[i].Offset = start;
                // Record size: words rounded up times 8, plus the 16-byte header that
                // BitArrayUtils.Write emits.
                start += (bitArrayXes[i].Length - 1) / p.Y + 1 << 3;
                start += 16;
            }
            fastaBinary.Write(MagicSet.FastaBinary, 0, MagicSet.FastaBinary.Length);
            indexes.Write(fastaBinary);

            foreach (var i in bitArrayXes)
            {
                i.Write(fastaBinary);
            }
        }

        private static IEnumerable<char> Get(StreamReader sr, string[] lines)
        {
            string line;
            // Stops at the next header or at an empty line; an empty line or the end of input also
            // ends the outer loop.
            while (!string.IsNullOrEmpty(line = sr.ReadLine()) && line[0] != '>')
            {
                foreach (var c in line)
                {
                    yield return c;
                }
            }
            lines[0] = line;
        }

        public void Dispose()
        {
            BinaryStream.Dispose();
        }
    }
}
