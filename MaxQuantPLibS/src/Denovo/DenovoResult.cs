/*
 * Stores a primary and a secondary de novo candidate, each as a sequence with its score,
 * normalized score and N- and C-terminal masses. It can be read from a BinaryReader and written to
 * a BinaryWriter.
 */
using System.IO;

namespace MaxQuantPLibS.Denovo {
    public class DenovoResult {
        public string Sequence { get; }

        public double Score { get; }

        public double NormalizedScore { get; }

        public double NtermMass { get; }

        public double CtermMass { get; }

        public string Sequence2 { get; }

        public double Score2 { get; }

        public double NormalizedScore2 { get; }

        public double NtermMass2 { get; }

        public double CtermMass2 { get; }

        public DenovoResult(string sequence, double score, double normalizedScore, double ntermMass, double ctermMass,
            string sequence2, double score2, double normalizedScore2, double ntermMass2, double ctermMass2) {
            Sequence = sequence;
            Score = score;
            NormalizedScore = normalizedScore;
            NtermMass = ntermMass;
            CtermMass = ctermMass;
            Sequence2 = sequence2;
            Score2 = score2;
            NormalizedScore2 = normalizedScore2;
            NtermMass2 = ntermMass2;
            CtermMass2 = ctermMass2;
        }

        /// <summary>
        /// The read order must match Write exactly: score, normalized score, sequence, N-term mass
        /// and C-term mass, then the same five for the second candidate. This differs from the
        /// constructor's parameter order, which puts the sequence first.
        /// </summary>
        public DenovoResult(BinaryReader reader) {
            Score = reader.ReadDouble();
            NormalizedScore = reader.ReadDouble();
            Sequence = reader.ReadString();
            NtermMass = reader.ReadDouble();
            CtermMass = reader.ReadDouble();
            Score2 = reader.ReadDouble();
            NormalizedScore2 = reader.ReadDouble();
            Sequence2 = reader.ReadString();
            NtermMass2 = reader.ReadDouble();
            CtermMass2 = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(Score);
            writer.Write(NormalizedScore);
            // BinaryWriter writes strings with a length prefix and throws on null, so both
            // sequences must be non-null before writing.
            writer.Write(Sequence);
            writer.Write(NtermMass);
            writer.Write(CtermMass);
            writer.Write(Score2);
            writer.Write(NormalizedScore2);
            writer.Write(Sequence2);
            writer.Write(NtermMass2);
            writer.Write(CtermMass2);
        }
    }
}
