/*
 * Defines genotype info with Type and Data strings, plus binary and string output.
 */
using System.IO;

namespace Utils.Parsing.Ngs.Positions.VCF {
    public interface IGenotypeInfo {
        string Type { get; }
        string Data { get; }
        void Write(BinaryWriter bw);
        string Write();
    }
}
