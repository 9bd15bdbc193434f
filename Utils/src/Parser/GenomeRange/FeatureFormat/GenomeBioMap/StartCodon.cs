/*
 * Holds one start position and stores it as a four-byte int, which the reader constructor reads
 * back in the same format.
 */
using System.IO;

namespace Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap
{
    public class StartCodon
    {
        public int Start { get; }

        public StartCodon(int start)
        {
            Start = start;
        }

        public StartCodon(BinaryReader reader)
        {
            Start = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Start);
        }
    }
}
