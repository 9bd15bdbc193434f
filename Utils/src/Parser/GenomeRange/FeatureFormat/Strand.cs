/*
 * Wraps a feature strand as one of three enum values, parsed from '+', '-' or '.', printed back
 * the same way, and stored as two booleans.
 */
using System;
using System.IO;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class Strand
    {
        public StrandEnum Value { get; }
        public bool IsPositive => Value == StrandEnum.Pos;

        /// <summary>
        /// Both tables are indexed by the enum's integer value, so they require None, Neg and Pos
        /// to be 0, 1 and 2.
        /// </summary>
        private static readonly StrandEnum[] IntToStrandEnum = new[] { StrandEnum.None, StrandEnum.Neg, StrandEnum.Pos };
        private static readonly string[] StrandEnumToString = new[] { ".", "-", "+" };

        public Strand(BinaryReader reader)
        {
            // The first boolean is the high bit, matching Write; two true flags give index 3 and
            // throw.
            Value = IntToStrandEnum[((reader.ReadBoolean() ? 1 : 0) << 1) | (reader.ReadBoolean() ? 1 : 0)];
        }

        public Strand(string x)
        {
            if (x.Length != 1) throw new Exception("Bad strand format: " + x);
            switch (x[0])
            {
                case '+':
                    Value = StrandEnum.Pos; break;
                case '-':
                    Value = StrandEnum.Neg; break;
                case '.':
                    Value = StrandEnum.None; break;
                default:
                    throw new Exception("There are no such stand: " + x + ".");
            }
        }

        public override string ToString()
        {
            return StrandEnumToString[(int)Value];
        }

        public void Write(BinaryWriter writer)
        {
            byte num = (byte)Value;
            writer.Write((num & 2) != 0);
            writer.Write((num & 1) != 0);
        }
    }
}
