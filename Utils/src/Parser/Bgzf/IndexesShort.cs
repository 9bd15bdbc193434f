/*
 * Uses the same count-prefixed layout as Indexes, but each entry holds a plain 64-bit offset and
 * writes its name as an int32 character count followed by the characters one at a time. Reader and
 * writer must therefore use the same BinaryReader/BinaryWriter text encoding.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Utils.Parser.Bgzf
{
    public class IndexesShort
    {
        private readonly IndexShort[] _array;

        public int Length => _array.Length;
        public IndexShort this[int i] => _array[i];

        public IndexesShort(IndexShort[] a)
        {
            _array = a;
        }

        public IndexesShort(BinaryReader br)
        {
            var count = br.ReadInt32();
            if (count < 0)
                throw new InvalidDataException("Invalid index count.");

            var list = new List<IndexShort>();
            for (var i = 0; i < count; i++)
                list.Add(new IndexShort(br));
            _array = list.ToArray();
        }

        public void Write(BinaryWriter bw)
        {
            bw.Write(_array.Length);
            foreach (var a in _array)
                a.Write(bw);
        }
    }

    public class IndexShort
    {
        public string Name;
        public long Offset;
        /// <summary>
        /// 12 covers the 4-byte length prefix and the 8-byte offset, and the name adds one per
        /// character, which equals its written size only when each character is stored in one byte.
        /// </summary>
        public int Size => 12 + Name.Length;

        public IndexShort(string name, long offset)
        {
            Name = name;
            Offset = offset;
        }

        public IndexShort(BinaryReader br)
        {
            // The prefix counts characters, not bytes, so ReadChar is called exactly that many
            // times.
            var length = br.ReadInt32();
            if (length < 0)
                throw new InvalidDataException("Invalid name length.");
            var name = new StringBuilder();
            for (var i = 0; i < length; i++)
                name.Append(br.ReadChar());
            Name = name.ToString();
            Offset = br.ReadInt64();
        }

        public void Write(BinaryWriter bw)
        {
            bw.Write(Name.Length);
            foreach (var c in Name)
                bw.Write(c);
            bw.Write(Offset);
        }

    }
}
