/*
 * Reads and writes the record layout shared by the packed sequence classes: an int parameter Id, a
 * long symbol count, an int word count, then the ulong words. The parameter set is restored by
 * looking up the Id in Set.ParametersArray, so a written Id must be that set's array index.
 */
using System.Collections.Generic;
using System.IO;

namespace Utils.Parser.Dna
{
    public static class BitArrayUtils
    {
        public static void Read(BinaryReader br, out Parameters p, out long length, out ulong[] a)
        {
            var q = br.ReadInt32();
            p = Set.ParametersArray[q];
            length = br.ReadInt64();
            a = new ulong[br.ReadInt32()];
            q = 0;
            for (; q < a.Length; q++)
            {
                a[q] = br.ReadUInt64();
            }
        }

        public static void Read(BinaryReader br, out Parameters p, out long length)
        {
            p = Set.ParametersArray[br.ReadInt32()];
            length = br.ReadInt64();
            // Consumes the word count, leaving the stream at the first word for the slice
            // constructors.
            br.ReadInt32();
        }

        public static long Write(BinaryWriter bw, Parameters p, long length, ulong[] a)
        {
            bw.Write(p.Id);
            bw.Write(length);
            bw.Write(a.Length);
            foreach (var i in a)
            {
                bw.Write(i);
            }
            // The header is 4+8+4 bytes, plus 8 per word.
            return 16 + a.Length * 8;
        }

        public static long Write(BinaryWriter bw, Parameters p, IEnumerable<char> s)
        {
            bw.Write(p.Id);
            // Words are packed in base X while streaming, so length and word count are first
            // written as zeros at this position and patched once the totals are known.
            var position = bw.BaseStream.Position;
            bw.Write(0L);
            bw.Write(0);

            var sl = 0;
            ulong tmp = 0;
            byte pi = 0;
            foreach (var c in s)
            {
                tmp = p.X * tmp + p.C2B[c];
                if (++pi != p.Y) continue;
                bw.Write(tmp);
                sl++;
                tmp = 0;
                pi = 0;
            }
            if (pi != 0)
            {
                // Padding moves a partial word's digits to the top, as BitArrayX expects;
                // Powers[pi-1] is X to the power Y-pi.
                tmp *= p.Powers[pi - 1];
                bw.Write(tmp);
                sl++;
                bw.Seek((int)position, SeekOrigin.Begin);
                bw.Write(p.Y * (long) (sl - 1) + pi);
            }
            else
            {
                bw.Seek((int)position, SeekOrigin.Begin);
                bw.Write(p.Y * (long) sl);
            }
            bw.Write(sl);
            bw.Seek(0, SeekOrigin.End);
            return bw.BaseStream.Position - position + 4;
        }
    }
}
