/*
 * Defines a char sequence with 64-bit length and positions, a range indexer, and a Write method
 * that returns a long.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parsing.Dna {
    public interface IBitArray : IEnumerable<char> {
        IEnumerable<char> this[long index, long length] { get; }
        char this[long index] { get; }
        long Length { get; }
        long Write(BinaryWriter bw);
    }
}
