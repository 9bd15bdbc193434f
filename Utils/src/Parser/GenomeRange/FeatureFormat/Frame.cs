/*
 * Holds the reading-frame column of a feature line as a FrameEnum, parsed from '.', '0', '1' or
 * '2' and stored in binary as one byte of the enum's value.
 */
using System;
using System.IO;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class Frame
    {
        public FrameEnum Value { get; }
        public Frame(BinaryReader reader)
        {
            Value = (FrameEnum)reader.ReadByte();
        }
        public Frame(string x)
        {
            // Only single-character values are accepted; anything else throws.
            if (x.Length != 1) throw new Exception("Bad frame format: " + x);
            switch (x[0])
            {
                case '0':
                    Value = FrameEnum.First;
                    break;
                case '1':
                    Value = FrameEnum.Second;
                    break;
                case '2':
                    Value = FrameEnum.Third;
                    break;
                case '.':
                    Value = FrameEnum.None;
                    break;
                default:
                    throw new Exception("There are no such frame: " + x + ".");
            }
        }

        /// <summary>
        /// ToString indexes this table by the enum's integer value, so its order must line up with
        /// FrameEnum's numbering.
        /// </summary>
        private static readonly string[] StringValues = { ".", "0", "1", "2" };
        public override string ToString() => StringValues[(int) Value];

        public void Write(BinaryWriter stream)
        {
            stream.Write((byte)Value);
        }
    }
}
