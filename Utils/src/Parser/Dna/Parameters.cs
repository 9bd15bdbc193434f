/*
 * Describes an alphabet for the packed sequences: C2B maps a character value below 256 to its
 * code, B2C maps a code back to a character, X is the number of codes and Y how many base-X digits
 * fit in a ulong. Powers holds X^(Y-1) down to 1 for digit extraction.
 */
using System;
using System.IO;
using System.Linq;

namespace Utils.Parser.Dna
{
    public class Parameters
    {
        public readonly int Id;
        public readonly byte[] C2B;
        public readonly char[] B2C;
        public readonly ulong[] Powers;
        public readonly byte X;
        public readonly byte Y;

        public Parameters(BinaryReader br)
        {
            Id = br.ReadInt32();
            B2C = new char[br.ReadInt32()];
            for (var i = 0; i < B2C.Length; i++)
                B2C[i] = br.ReadChar();
            C2B = new byte[256];
            for (var i = 0; i < 256; i++)
                C2B[i] = br.ReadByte();
            Get(B2C, out Powers, out X, out Y);
        }

        public Parameters(char[] cs, byte[] bs, int id)
        {
            Id = id;
            if (cs.Length != bs.Length)
                throw new Exception("Length of byte and char array is different.");
            // Several characters may share a code, and B2C keeps the last one, so in DnaU code 3
            // decodes as U.
            B2C = new char[bs.Max() + 1];
            C2B = new byte[256];
            for (var i = 0; i < bs.Length; i++)
            {
                B2C[bs[i]] = cs[i];
                C2B[char.ToLower(cs[i])] = bs[i];
                C2B[char.ToUpper(cs[i])] = bs[i];
            }
            Get(B2C, out Powers, out X, out Y);
        }

        public Parameters(char[] b2C, int id = 0)
        {
            Id = id;
            B2C = b2C;
            C2B = new byte[256];
            // Index 0 is not registered, but unlisted characters map to code 0 anyway and so
            // decode as the first symbol.
            for (var i = 1; i < b2C.Length; i++)
            {
                C2B[char.ToLower(B2C[i])] = (byte)i;
                C2B[char.ToUpper(B2C[i])] = (byte)i;
            }
            Get(B2C, out Powers, out X, out Y);
        }

        private static ulong[] GetPower(byte x, byte y)
        {
            var f = new ulong[y];
            f[--y] = 1;
            while (y-- != 0)
            {
                f[y] = f[y + 1] * x;
            }
            return f;
        }

        private static void Get(char[] b2C, out ulong[] p, out byte x, out byte y)
        {
            x = (byte)b2C.Length;
            // Floor of log base X of ulong.MaxValue: for five symbols Y is 27.
            y = (byte)Math.Log(ulong.MaxValue, x);
            p = GetPower(x, y);
        }

        public long Write(BinaryWriter bw)
        {
            bw.Write(Id);
            bw.Write(B2C.Length);
            foreach (var i in B2C)
            {
                bw.Write(i);
            }
            foreach (var i in C2B)
            {
                bw.Write(i);
            }
            // Counts 4 bytes for Id, 4 for the count, 256 table bytes and one byte per ASCII
            // symbol.
            return 264 + B2C.Length;
        }
    }
}
