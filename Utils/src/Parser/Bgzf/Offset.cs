/*
 * Names a position in BGZF data as the compressed offset of a block plus an offset inside its
 * decompressed bytes. Compact packs both into one value with the block offset shifted left 16
 * bits; for example, block 0x1234 and inner 0x56 give 0x12340056, and the long constructor splits
 * such a value back, keeping only the low 16 bits as Uoffset. The binary form is an int64 and an
 * int32, 12 bytes in all.
 */
namespace Utils.Parser.Bgzf
{
    public class Offset
    {
        public long Coffset;
        public int Uoffset;

        public long Compact => (Coffset << 16) | Uoffset;

        public Offset(System.IO.BinaryReader br)
        {
            Coffset = br.ReadInt64();
            Uoffset = br.ReadInt32();
        }

        public Offset(long cmpOffset, ushort decmpOffset)
        {
            Coffset = cmpOffset;
            Uoffset = decmpOffset;
        }

        public Offset(long combinedOffset)
        {
            Coffset = combinedOffset >> 16;
            Uoffset = (ushort)(combinedOffset & 0xFFFF);
        }

        public void Write(System.IO.BinaryWriter bw)
        {
            bw.Write(Coffset);
            bw.Write(Uoffset);
        }
    }
}
