/*
 * Describes an alphabet: B2C maps a code to its character, and C2B maps each of 256 character
 * values to a code in both upper and lower case. X is the alphabet size, Y is how many base-X
 * digits fit in a 64-bit word, and Powers holds X to the power Y-1-k at index k. The bit arrays
 * use these tables to pack and unpack symbols, and Write stores the id and both tables for the
 * stream constructor to read back.
 */
using System;
using System.IO;
using System.Linq;

namespace Utils.Parsing.Dna {
    public class Parameters {
        public readonly int Id;
        public readonly byte[] C2B;
        public readonly char[] B2C;
        public readonly ulong[] Powers;
        public readonly byte X;
        public readonly byte Y;

        public Parameters(BinaryReader br) {
            Id = br.ReadInt32();
            B2C = new char[br.ReadInt32()];
            for (var i = 0; i < B2C.Length; i++) {
                B2C[i] = br.ReadChar();
            }
            C2B = new byte[256];
            for (var i = 0; i < 256; i++) {
                C2B[i] = br.ReadByte();
            }
            Get(B2C, out Powers, out X, out Y);
        }

        /// <summary>
        /// Several characters may share a code; B2C keeps the last one given, so in Set.DnaU code 3
        /// decodes to 'U'.
        /// </summary>
        public Parameters(char[] cs, byte[] bs, int id) {
            Id = id;
            if (cs.Length != bs.Length) throw new Exception("Length of byte and char array is different.");
            B2C = new char[bs.Max() + 1];
            C2B = new byte[256];
            for (var i = 0; i < bs.Length; i++) {
                B2C[bs[i]] = cs[i];
                C2B[char.ToLower(cs[i])] = bs[i];
                C2B[char.ToUpper(cs[i])] = bs[i];
            }
            Get(B2C, out Powers, out X, out Y);
        }

        public Parameters(char[] b2C, int id = 0) {
            Id = id;
            B2C = b2C;
            C2B = new byte[256];
            // Starting at 1 leaves the first character unmapped, but it has code 0, the default of
            // every C2B entry, so it and any unlisted character both encode as 0.
            for (var i = 1; i < b2C.Length; i++) {
                C2B[char.ToLower(B2C[i])] = (byte)i;
                C2B[char.ToUpper(B2C[i])] = (byte)i;
            }
            Get(B2C, out Powers, out X, out Y);
        }

        static ulong[] GetPower(byte x, byte y) {
            var powers = new ulong[y];
            // For x=5 and y=27, index 26 is 1, index 25 is 5, and index 0 is 5 to the power 26.
            powers[(y -= 1)] = 1;
            while (y-- != 0) {
                powers[y] = powers[y + 1] * x;
            }
            return powers;
        }

        static void Get(char[] b2C, out ulong[] p, out byte x, out byte y) {
            x = (byte)b2C.Length;
            // Truncation keeps the largest whole Y, for example 27 when X is 5.
            y = (byte)Math.Log(ulong.MaxValue, x);
            p = GetPower(x, y);
        }

        public long Write(BinaryWriter bw) {
            bw.Write(Id);
            bw.Write(B2C.Length);
            foreach (var t in B2C) {
                bw.Write(t);
            }
            foreach (var t in C2B) {
                bw.Write(t);
            }
            // The 4-byte id, 4-byte count and 256 C2B bytes make 264, plus one byte per character,
            // which holds for ASCII under BinaryWriter's default UTF-8 encoding.
            return 264 + B2C.Length;
        }
    }
}
