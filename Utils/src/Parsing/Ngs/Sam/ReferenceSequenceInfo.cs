/*
 * Pairs a reference sequence name with its length as a small value type.
 */
namespace Utils.Parsing.Ngs.Sam
{
    public struct ReferenceSequenceInfo
    {
        public string Name;
        public uint Length;

        public ReferenceSequenceInfo(string name, uint length)
        {
            Name = name;
            Length = length;
        }
    }
}
