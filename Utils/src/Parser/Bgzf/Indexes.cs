/*
 * Stores named offsets and serializes them as an int32 count followed by each Index: a
 * length-prefixed BinaryWriter string, then a 12-byte Offset. Reading mirrors Write, and a
 * negative count is rejected before any element is read.
 */
namespace Utils.Parser.Bgzf
{
    public class Indexes
    {
        private readonly Index[] _array;

        public Index this[int i] => _array[i];

        public Indexes(Index[] a)
        {
            _array = a;
        }

        public Indexes(System.IO.BinaryReader br)
        {
            var count = br.ReadInt32();
            if (count < 0)
                throw new System.IO.InvalidDataException("Invalid index count.");

            var list = new System.Collections.Generic.List<Index>();
            for (var i = 0; i < count; i++)
                list.Add(new Index(br));
            _array = list.ToArray();
        }

        public void Write(System.IO.BinaryWriter bw)
        {
            bw.Write(_array.Length);
            foreach (var a in _array)
                a.Write(bw);
        }
    }

    public class Index
    {
        public string Name;
        public Offset Offset;

        public Index(string name, Offset offset)
        {
            Name = name;
            Offset = offset;
        }

        public Index(System.IO.BinaryReader br)
        {
            Name = br.ReadString();
            Offset = new Offset(br);
        }

        public void Write(System.IO.BinaryWriter bw)
        {
            bw.Write(Name);
            Offset.Write(bw);
        }

    }
}
