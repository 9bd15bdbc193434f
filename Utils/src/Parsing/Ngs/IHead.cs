/*
 * Exposes an int-to-name map and a name-to-int map, plus binary output.
 */
using System.Collections.Generic;
using System.IO;

namespace Utils.Parsing.Ngs {
    public interface IHead {
        Dictionary<int, string> Id2RefName { get; }
        Dictionary<string, int> RefName2Id { get; }
        void Write(BinaryWriter bw);
    }
}
