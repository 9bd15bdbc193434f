/*
 * Holds one BED line as up to twelve columns and converts it between tab-separated text, a compact
 * binary form and field values. Optional columns use MaxValue or null to mean "absent", and the
 * columns are treated as a prefix. GetNumColumn counts the leading present columns, and every
 * writer stops at the first absent one, so a later value is dropped even if it is set. The binary
 * constructor reads the column-count byte written by Write(BinaryWriter), then the same fields in
 * the same order, so the two must change together. The block columns are comma-separated lists
 * whose length comes from BlockCount.
 */
using System;
using System.IO;

namespace Utils.Parser.GenomeRange.Bed
{
    public class BedRecord : IGenomeRangeRecord
    {
        public string Chr { get; set; }
        public uint Start { get; set; }
        public uint End { get; set; }

        /// <summary>
        /// Columns 4 onwards; each initial value is the absent marker that the text constructor
        /// falls back to and that the writers and GetNumColumn test for.
        /// </summary>
        public string Name;
        public float Score = float.MaxValue;
        public char Strand = char.MaxValue;
        public ulong ThickStart = ulong.MaxValue;
        public ulong ThickEnd = ulong.MaxValue;
        /// <summary>
        /// Holds either one byte or three bytes, depending on whether the text column had a single
        /// value or a comma-separated triple; the binary form stores whatever length it holds.
        /// </summary>
        private byte[] _itemRgb;
        public string ItemRgb
        {
            get
            {
                string ret;
                // A one-byte value prints as a plain number; otherwise the first three bytes are
                // joined, so {255,0,0} gives "255,0,0".
                if (_itemRgb.Length == 1)
                    ret = _itemRgb[0].ToString();
                else
                {
                    ret = "";
                    for (var i = 0; i < 3; i++)
                        ret += _itemRgb[i] + ",";
                    ret = ret.TrimEnd(',');
                }
                return ret;
            }
            set
            {
                // A null value leaves the current bytes untouched, which the text constructor
                // relies on when column 9 is missing.
                if (value == null) return;
                var x = value.Split(',');
                // Any part count other than one reads only the first three parts, so "1,2,3,4"
                // keeps 1, 2 and 3; values outside 0 to 255 make byte.Parse throw.
                if (x.Length == 1)
                {
                    _itemRgb = new byte[1];
                    _itemRgb[0] = byte.Parse(x[0]);
                }
                else
                {
                    _itemRgb = new byte[3];
                    for (var i = 0; i < 3; i++)
                        _itemRgb[i] = byte.Parse(x[i]);
                }
            }
        }
        public int BlockCount = int.MaxValue;
        private int[] _blockSizes;
        public string BlockSizes
        {
            get
            {
                var ret = "";
                // Emits exactly BlockCount entries from the stored array, joined by commas with no
                // trailing comma.
                for (var i = 0; i < BlockCount; ++i)
                    ret += _blockSizes[i] + ",";
                return ret.TrimEnd(',');
            }
            set
            {
                if (value == null) return;
                var x = value.Split(',');
                // Only the first BlockCount parts are parsed, so with BlockCount 2 the empty last
                // part of "10,20," is ignored.
                _blockSizes = new int[BlockCount];
                for (var i = 0; i < BlockCount; ++i)
                    _blockSizes[i] = int.Parse(x[i]);
            }
        }
        private int[] _blockStarts;
        public string BlockStarts
        {
            get
            {
                var ret = "";
                for (var i = 0; i < BlockCount; ++i)
                    ret += _blockStarts[i] + ",";
                return ret.TrimEnd(',');
            }
            set
            {
                if (value == null) return;
                var x = value.Split(',');
                // The same rule as BlockSizes applies: BlockCount entries are taken in order.
                _blockStarts = new int[BlockCount];
                for (var i = 0; i < BlockCount; ++i)
                    _blockStarts[i] = int.Parse(x[i]);
            }
        }
        /// <summary>
        /// Counts both ends, so Start 10 and End 20 give 11.
        /// </summary>
        public uint Length => End - Start + 1;
        public BedRecord(string chr, uint start, uint end)
        {
            Chr = chr;
            Start = start;
            End = end;
        }
        public BedRecord(string line)
        {
            // Columns are split on tabs only, and anything past the twelfth column is ignored.
            var arr = line.Split('\t');
            if (arr.Length < 3) throw new Exception("BEDRecord: Wrong Bed-line: '" + line + "'.");
            Chr = arr[0];
            Start = uint.Parse(arr[1]);
            End = uint.Parse(arr[2]);
            Name = arr.Length > 3 ? arr[3] : null;
            Score = arr.Length > 4 ? float.Parse(arr[4]) : float.MaxValue;
            // Only the first character of the strand column is kept, such as '+' or '-'.
            Strand = arr.Length > 5 ? arr[5][0] : char.MaxValue;
            ThickStart = arr.Length > 6 ? ulong.Parse(arr[6]) : ulong.MaxValue;
            ThickEnd = arr.Length > 7 ? ulong.Parse(arr[7]) : ulong.MaxValue;
            ItemRgb = arr.Length > 8 ? arr[8] : null;
            // BlockCount is assigned before BlockSizes and BlockStarts because their setters size
            // the arrays from it.
            BlockCount = arr.Length > 9 ? int.Parse(arr[9]) : int.MaxValue;
            BlockSizes = arr.Length > 10 ? arr[10] : null;
            BlockStarts = arr.Length > 11 ? arr[11] : null;
        }

        public BedRecord(BinaryReader stream)
        {
            // The first byte is the column count from GetNumColumn, and each later field is read
            // only while that count reaches its column.
            var l = stream.ReadByte();
            if (l < 3)
                throw new Exception("Bed line should contain at least 3 columns.");
            Chr = stream.ReadString();
            Start = stream.ReadUInt32();
            End = stream.ReadUInt32();
            if (l < 4) return;
            Name = stream.ReadString();
            if (l < 5) return;
            Score = stream.ReadSingle();
            if (l < 6) return;
            Strand = stream.ReadChar();
            if (l < 7) return;
            ThickStart = stream.ReadUInt64();
            if (l < 8) return;
            ThickEnd = stream.ReadUInt64();
            if (l < 9) return;
            // The colour bytes are length-prefixed, so both the one-byte and the three-byte forms
            // round-trip.
            var length = stream.ReadInt32();
            _itemRgb = stream.ReadBytes(length);
            if (l < 10) return;
            BlockCount = stream.ReadInt32();
            if (l < 11) return;
            // The block arrays are read with their own stored lengths rather than BlockCount, and
            // they bypass the string setters.
            length = stream.ReadInt32();
            _blockSizes = new int[length];
            for (var i = 0; i < length; i++)
                _blockSizes[i] = stream.ReadInt32();
            if (l < 12) return;
            length = stream.ReadInt32();
            _blockStarts = new int[length];
            for (var i = 0; i < length; i++)
                _blockStarts[i] = stream.ReadInt32();
        }
        public void Write(BinaryWriter stream)
        {
            // The count goes first as a single byte so that the reader knows how many fields
            // follow.
            stream.Write(GetNumColumn());
            stream.Write(Chr);
            stream.Write(Start);
            stream.Write(End);
            if (string.IsNullOrEmpty(Name)) return;
            stream.Write(Name);
            // Comparing within float.Epsilon of float.MaxValue amounts to testing for the absent
            // marker.
            if (Math.Abs(Score - float.MaxValue) < float.Epsilon) return;
            stream.Write(Score);
            if (Strand == char.MaxValue) return;
            // BinaryWriter encodes a char with its own encoding, so ReadChar must come from a
            // reader built with the same encoding.
            stream.Write(Strand);
            if (ThickStart == ulong.MaxValue) return;
            stream.Write(ThickStart);
            if (ThickEnd == ulong.MaxValue) return;
            stream.Write(ThickEnd);
            if (_itemRgb == null) return;
            stream.Write(_itemRgb.Length);
            stream.Write(_itemRgb);
            if (BlockCount == int.MaxValue) return;
            stream.Write(BlockCount);
            if (_blockSizes == null) return;
            stream.Write(_blockSizes.Length);
            foreach (var t in _blockSizes)
                stream.Write(t);
            if (_blockStarts == null) return;
            stream.Write(_blockStarts.Length);
            foreach (var t in _blockStarts)
                stream.Write(t);
        }
        /// <summary>
        /// For example, chr1, 100, 200 with strand '+' gives "chr1:100-200+"; without a strand the
        /// suffix is left off.
        /// </summary>
        public string Coordinates() => Strand == char.MaxValue ? $"{Chr}:{Start}-{End}" : $"{Chr}:{Start}-{End}{Strand}";
        public void Write(StreamWriter stream)=>stream.Write($"{string.Join("\t",Write())}\n");

        public System.Collections.Generic.List<string> Write()
        {
            var arr = new System.Collections.Generic.List<string> { Chr, Start.ToString(), End.ToString() };
            if (string.IsNullOrEmpty(Name)) return arr;
            arr.Add(Name);
            if (Math.Abs(Score - float.MaxValue) < float.Epsilon) return arr;
            arr.Add(Score.ToString());
            if (Strand == char.MaxValue) return arr;
            arr.Add(Strand.ToString());
            if (ThickStart == ulong.MaxValue) return arr;
            arr.Add(ThickStart.ToString());
            if (ThickEnd == ulong.MaxValue) return arr;
            arr.Add(ThickEnd.ToString());
            if (_itemRgb == null) return arr;
            arr.Add(ItemRgb);
            if (BlockCount == int.MaxValue) return arr;
            arr.Add(BlockCount.ToString());
            if (_blockSizes == null) return arr;
            arr.Add(BlockSizes);
            if (_blockStarts == null) return arr;
            arr.Add(BlockStarts);
            return arr;
        }

        /// <summary>
        /// Returns 3 to 12, the number of leading columns present; a record with Strand set but
        /// Score absent still returns 4.
        /// </summary>
        public byte GetNumColumn()
        {
            if (string.IsNullOrEmpty(Name)) return 3;
            if (Math.Abs(Score - float.MaxValue) < float.Epsilon) return 4;
            if (Strand == char.MaxValue) return 5;
            if (ThickStart == ulong.MaxValue) return 6;
            if (ThickEnd == ulong.MaxValue) return 7;
            if (_itemRgb == null) return 8;
            if (BlockCount == int.MaxValue) return 9;
            if (_blockSizes == null) return 10;
            return _blockStarts == null ? (byte)11 : (byte)12;
        }
    }
}
