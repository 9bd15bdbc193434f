/*
 * Holds single start or stop positions, each stored as one int32 that its reader constructor reads
 * back, so the read and write order must stay in step.
 */
using System.IO;

namespace Utils.Parsing.GenomeRange.FeatureFormat.GenomeBioMap {

    public class StartCodon {
        public int Start { get; }
        public StartCodon(int start) {
            Start = start;
        }
        public StartCodon(BinaryReader reader) {
            Start = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(Start);
        }
    }

    public class StopCodon {
        public int Stop { get; }
        public StopCodon(int stop) {
            Stop = stop;
        }
        public StopCodon(BinaryReader reader) {
            Stop = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(Stop);
        }
    }

}
