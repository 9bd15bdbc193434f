/*
 * Stores a pair of unsigned Start and End positions, orders ranges by Start and then End, and can
 * pack both into one long and back.
 */
using System;
using System.IO;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class Range : IComparable<Range>, ISavable
    {
        public uint Start;
        public uint End;
        /// <summary>
        /// Computed as End minus Start, so 10 to 20 gives 10.
        /// </summary>
        public uint Length => End - Start;
        /// <summary>
        /// Start 1 and End 2 pack to 0x0000000100000002.
        /// </summary>
        public long GetLong => (long) Start << 32 | End;
        public Range(uint start, uint end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Start takes the high 32 bits of x and End the low 32, the inverse of GetLong.
        /// </summary>
        public Range(long x)
        {
            Start = (uint) (x >> 32);
            End = (uint) x;
        }

        public Range(BinaryReader reader)
        {
            Start = reader.ReadUInt32();
            End = reader.ReadUInt32();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Start);
            writer.Write(End);
        }

        /// <summary>
        /// Ties on Start are broken by End, so (5,9) sorts before (5,12).
        /// </summary>
        public int CompareTo(Range other) => Start == other.Start ? End.CompareTo(other.End) : Start.CompareTo(other.Start);
    }
}
