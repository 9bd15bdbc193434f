/*
 * Declares a single method that writes an object through a BinaryWriter.
 */
using System.IO;

namespace Utils.Parsing.GenomeRange.FeatureFormat {
    public interface ISavable {
        void Write(BinaryWriter writer);
    }
}
