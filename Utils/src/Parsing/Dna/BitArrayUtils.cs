/*
 * Reads and writes the array layout shared by the bit arrays: an int32 id indexing
 * Set.ParametersArray, an int64 symbol count, an int32 word count, then the words. The second Read
 * stops after the header so a caller can seek to a word. The streaming Write packs characters
 * straight into the base-X form that BitArrayX uses, reserving the count fields and seeking back
 * to fill them once the total is known.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Utils.Parsing.Dna {
    public static class BitArrayUtils {
        public static void Read(BinaryReader br, out Parameters p, out long length, out ulong[] a) {
            var tmp = br.ReadInt32();
            p = Set.ParametersArray[tmp];
            length = br.ReadInt64();
            a = new ulong[br.ReadInt32()];
            for (tmp = 0; tmp < a.Length; tmp++) a[tmp] = br.ReadUInt64();
        }

        public static void Read(BinaryReader br, out Parameters p, out long length) {
            p = Set.ParametersArray[br.ReadInt32()];
            length = br.ReadInt64();
            br.ReadInt32();
        }

        public static long Write(BinaryWriter bw, Parameters p, long length, ulong[] a) {
            bw.Write(p.Id);
            bw.Write(length);
            bw.Write(a.Length);
            foreach (var i in a) {
                bw.Write(i);
            }
            // The 4-byte id, 8-byte length and 4-byte count make the 16.
            return 16 + a.Length * 8;
        }

        public static long Write(BinaryWriter bw, Parameters p, IEnumerable<char> s) {
            bw.Write(p.Id);
            var offset = bw.BaseStream.Position;
            bw.Write(0L);
            bw.Write(0);

            var blocks = 0;
            var tmp = 0UL;
            byte b = 0;
            foreach (var c in s) {
                tmp = p.X * tmp + p.C2B[c];
                if (++b != p.Y) continue;
                bw.Write(tmp);
                blocks++;
                tmp = 0UL;
                b = 0;
            }

            if (b == 0) {
                bw.Seek((int)offset, SeekOrigin.Begin);
                bw.Write((long)p.Y * blocks);
            }
            else {
                // Multiplying by Powers[b-1], which is X to the power Y-b, lifts the b packed
                // symbols into the top digits, as BitArrayX expects.
                tmp *= p.Powers[b - 1];
                bw.Write(tmp);
                blocks++;
                bw.Seek((int)offset, SeekOrigin.Begin);
                bw.Write((long)p.Y * (blocks - 1) + b);
            }
            bw.Write(blocks);
            bw.Seek(0, SeekOrigin.End);
            // Counts bytes from the id, which was written 4 bytes before offset, up to the
            // stream's end.
            return bw.BaseStream.Position + 4 - offset;
        }
    }
}
