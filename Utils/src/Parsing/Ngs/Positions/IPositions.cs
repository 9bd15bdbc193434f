/*
 * Maps int keys to IPosition objects and adds char, string or ushort values directly by key.
 */
using System.Collections.Generic;

namespace Utils.Parsing.Ngs.Positions {
    public interface IPositions : IDictionary<int, IPosition> {
        void Add(int key, char value);
        void Add(int key, string value);
        void Add(int key, ushort value);
    }
}
