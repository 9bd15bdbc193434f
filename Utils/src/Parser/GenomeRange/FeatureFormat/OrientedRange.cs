/*
 * Extends Range with an orientation flag that defaults to true and is stored in binary right after
 * Start and End.
 */
using System.IO;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class OrientedRange : Range
    {
        public bool Orient { get; }

        public OrientedRange(uint start, uint end, bool orient = true):base(start, end)
        {
            Orient = orient;
        }

        public OrientedRange(long x, bool orient = true):base(x)
        {
            Orient = orient;
        }

        public OrientedRange(BinaryReader reader):base(reader)
        {
            Orient = reader.ReadBoolean();
        }

        public new void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(Orient);
        }
    }
}
