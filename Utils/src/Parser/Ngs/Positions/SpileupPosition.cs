/*
 * Accumulates, for one genome position, counts of observed single characters, inserted strings and
 * deletion lengths, each kept as a list of value–count pairs. The Add overloads either raise the
 * count of an existing pair or append a new one, and Get hands out array copies of the lists. Size
 * predicts the byte length that Write produces, which PositionRecord sums and stores ahead of the
 * payloads. The reading constructor parses the same layout that Write emits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Utils.Parser.Ngs.Positions
{
    public class SpileupPosition : IPosition
    {
        private readonly List<Element<char>> _sin = new List<Element<char>>();
        private readonly List<Element<string>> _ins = new List<Element<string>>();
        private readonly List<Element<ushort>> _del = new List<Element<ushort>>();
        public SpileupPosition() { }

        /// <summary>
        /// The layout is a flag byte (1 = characters, 2 = insertions, 4 = deletions), then, for
        /// each flagged group, a one-byte entry count followed by its entries. A count byte of 0
        /// reads no entries.
        /// </summary>
        public SpileupPosition(BinaryReader s)
        {
            var head = s.ReadByte();
            if ((head & 0x01) != 0)
            {
                for (var i = s.ReadByte(); i != 0; i--)
                {
                    // Each character is stored as one byte, and its count as two bytes.
                    var @char = new Element<char> { Value = (char)s.ReadByte() };
                    var buffer = new byte[2];
                    s.Read(buffer, 0, 2);
                    @char.Count = BitConverter.ToUInt16(buffer, 0);
                    _sin.Add(@char);
                }
            }
            if ((head & 0x02) != 0)
            {
                for (var i = s.ReadByte(); i != 0; i--)
                {
                    // An insertion is a length byte, that many UTF-8 bytes and a two-byte count.
                    var buffer = new byte[s.ReadByte()];
                    s.Read(buffer, 0, buffer.Length);
                    var str = new Element<string>
                    {
                        Value = Encoding.UTF8.GetString(buffer),
                        Count = s.ReadUInt16()
                    };
                    _ins.Add(str);
                }
            }
            if ((head & 0x04) != 0)
            {
                for (var i = s.ReadByte(); i != 0; i--)
                {
                    var u = new Element<ushort>
                    {
                        Value = s.ReadUInt16(),
                        Count = s.ReadUInt16()
                    };
                    _del.Add(u);
                }
            }
        }

        /// <summary>
        /// This is a linear search: a matching value has its count raised in place and the method
        /// returns, so each value appears only once in its list.
        /// </summary>
        public void Add(char c)
        {
            foreach (var p in _sin)
            {
                if (p.Value != c)
                    continue;
                p.Count++;
                return;
            }
            _sin.Add(new Element<char> { Count = 1, Value = c });
        }
        public void Add(string s)
        {
            foreach (var p in _ins)
            {
                if (p.Value != s)
                    continue;
                p.Count++;
                return;
            }
            _ins.Add(new Element<string> { Count = 1, Value = s });
        }
        public void Add(ushort d)
        {
            foreach (var i in _del)
            {
                if (i.Value != d)
                    continue;
                i.Count++;
                return;
            }
            _del.Add(new Element<ushort> { Count = 1, Value = d });
        }

        public void Get(out Element<char>[] c, out Element<string>[] s, out Element<ushort>[] u)
        {
            c = _sin.ToArray();
            s = _ins.ToArray();
            u = _del.ToArray();
        }
        public void Get(out Element<char>[] values)
        {
            values = _sin.ToArray();
        }
        public void Get(out Element<string>[] values)
        {
            values = _ins.ToArray();
        }
        public void Get(out Element<ushort>[] values)
        {
            values = _del.ToArray();
        }

        public int Size
        {
            get
            {
                // The size is one flag byte plus, for each non-empty group, a count byte and its
                // entries. Entries take 3 bytes per character, a length byte plus up to 255
                // characters plus 2 per insertion, and 4 per deletion. One character and one
                // deletion give 1 + (1 + 3) + (1 + 4) = 10.
                var size = 1;
                if (_sin.Count != 0)
                {
                    size += 1 + 3 * _sin.Count;
                }
                if (_ins.Count != 0)
                {
                    size += 1 + _ins.Sum(x => Math.Min(x.Value.Length, 255) + 1) + 2 * _ins.Count;
                }
                if (_del.Count != 0)
                {
                    size += 1 + 4 * _del.Count;
                }
                return size;
            }
        }

        public void Write(BinaryWriter bw)
        {
            // Flag bits are set only for non-empty groups, so an empty position writes a single
            // zero byte.
            bw.Write((Byte)((_sin.Count != 0 ? 1 : 0) + (_ins.Count != 0 ? 2 : 0) + (_del.Count != 0 ? 4 : 0)));
            if (_sin.Count != 0)
            {
                bw.Write((Byte)_sin.Count);
                foreach (var @char in _sin)
                {
                    bw.Write((byte)@char.Value);
                    bw.Write(BitConverter.GetBytes(@char.Count), 0, 2);
                }
            }
            if (_ins.Count != 0)
            {
                bw.Write((Byte)_ins.Count);
                foreach (var str in _ins)
                {
                    var bytes = Encoding.UTF8.GetBytes(str.Value);
                    // An insertion longer than 255 bytes is cut to its first 255 bytes so its
                    // length fits in one byte.
                    var len = Math.Min(bytes.Length, 255);
                    bw.Write((Byte)len);
                    bw.Write(bytes, 0, len);
                    bw.Write(BitConverter.GetBytes(str.Count));
                }
            }
            if (_del.Count != 0)
            {
                bw.Write((Byte)_del.Count);
                foreach (var @short in _del)
                {
                    bw.Write(BitConverter.GetBytes(@short.Value));
                    bw.Write(BitConverter.GetBytes(@short.Count));
                }
            }
        }
    }
}
