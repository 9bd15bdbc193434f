/*
 * Holds one stop position and stores it as a four-byte int, which the reader constructor reads
 * back in the same format.
 */
using System.IO;

namespace Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap
{
    public class StopCodon
    {
        public int Stop { get; }

        public StopCodon(int stop)
        {
            Stop = stop;
        }

        public StopCodon(BinaryReader reader)
        {
            Stop = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Stop);
        }
    }
}
