/*
 * Defines a container that accepts char, string or ushort values. Get returns each kind as an
 * Element array, either all three at once or one kind at a time. Size and binary Write complete
 * it.
 */
using System.IO;

namespace Utils.Parsing.Ngs.Positions {
    public interface IPosition {
        int Size { get; }
        void Add(char value);
        void Add(string value);
        void Add(ushort value);
        void Get(out Element<char>[] c, out Element<string>[] s, out Element<ushort>[] u);
        void Get(out Element<char>[] values);
        void Get(out Element<string>[] values);
        void Get(out Element<ushort>[] values);
        void Write(BinaryWriter w);
    }
}
