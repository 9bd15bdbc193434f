/*
 * Holds a From and To Offset pair, keeping the given references rather than copies.
 */
namespace Utils.Parser.Bgzf
{
    public class PairOffset
    {
        public Offset From { get; }

        public Offset To { get; }

        public PairOffset(Offset firstOffset, Offset secondOffset)
        {
            From = firstOffset;
            To = secondOffset;
        }
    }
}
