/*
 * Reads and writes a binary positions file: a header of magic bytes and sample file names, then a
 * run of records. Each record holds a chromosome id, a coordinate and one optional IPosition slot
 * per multiplexed sample. PositionFileUtils handles the header and PositionRecord handles each
 * record, while the record payloads are decoded by a factory the caller passes in. ChrInfos and
 * ChrInfo describe each chromosome's file offset and position count, either as a tab-separated
 * text index or in binary form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.Ngs.Positions
{
    public class PositionRecord
    {
        private int _chrId;
        public int ChrId
        {
            get { return _chrId; }
        }

        private int _coordinate;
        public int Coordinate
        {
            get { return _coordinate; }
        }

        private IPosition[] _mp;
        public IPosition[] MultiPosition
        {
            get { return _mp; }
        }

        /// <summary>
        /// A record is laid out as an int32 chrId, an int32 coordinate, a presence bitmask with one
        /// bit per slot packed most significant bit first, an int32 payload size, and then the
        /// payloads of the present slots in slot order. If fewer than 4 bytes can be read, nothing
        /// else is read and MultiPosition stays null.
        /// </summary>
        public PositionRecord(BinaryReader br, Func<BinaryReader, IPosition> init, int multiplex = 1)
        {
            var buffer4 = new byte[4];
            if (br.BaseStream.Read(buffer4, 0, 4) == 4)
            {
                this._chrId = BitConverter.ToInt32(buffer4, 0);
                this._coordinate = br.ReadInt32();
                // The bitmask takes ceil(multiplex / 8) bytes; for multiplex 9 that is ((9 - 1) >>
                // 3) + 1 = 2 bytes.
                var len = ((multiplex - 1) >> 3) + 1;
                var buffer = new byte[len];
                br.Read(buffer, 0, buffer.Length);
                // The payload size is skipped because init reads each payload itself; init must
                // consume exactly one payload so the next slot starts at the right byte.
                br.ReadInt32();
                _mp = new IPosition[multiplex];
                for (var i = 0; i < multiplex; i++)
                {
                    // Slot i uses bit 7 - (i % 8) of byte i / 8, and a clear bit leaves that slot
                    // null.
                    if ((buffer[i >> 3] & (1 << (int)(7 - (i & 7)))) != 0)
                    {
                        _mp[i] = init(br);
                    }
                }
            }
        }

        public PositionRecord(int chrId, int coordinate, IPosition[] p)
        {
            _chrId = chrId;
            _coordinate = coordinate;
            _mp = p;
        }

        public PositionRecord(int chrId, int coordinate, IPosition p)
        {
            _chrId = chrId;
            _coordinate = coordinate;
            _mp = new[] { p };
        }

        public void Write(BinaryWriter bw)
        {
            bw.Write(_chrId);
            bw.Write(_coordinate);

            // Each slot's bit is shifted in from the right, and a partial last byte is then
            // shifted left so its first slot lands in the top bit, as the reader expects. For
            // three slots [x, null, y] the byte builds 1, 10, 101 and is shifted by 5 to 10100000.
            var buffer = new byte[((this._mp.Length - 1) / 8) + 1];
            var size = 0;
            for (int i = 0; i < this._mp.Length; i++)
            {
                var j = i >> 3;
                buffer[j] <<= 1;
                if (_mp[i] != null)
                {
                    size += _mp[i].Size;
                    buffer[j] |= 1;
                }
            }
            if ((_mp.Length & 7) != 0)
                buffer[buffer.Length - 1] <<= 8 - (_mp.Length & 7);
            bw.Write(buffer);
            bw.Write(size);
            foreach (var position in _mp)
                position?.Write(bw);
        }
    }

    public class ChrInfos
    {
        private string _head = "#chrName\tfileOffset\tpositionCount";
        public ChrInfo[] Chrs { get; private set; }

        public ChrInfos(ChrInfo[] chrs)
        {
            this.Chrs = chrs;
        }

        /// <summary>
        /// Expects exactly the header line, then rows of name, offset and count, and stops at the
        /// first empty line or at the end of the stream. A wrong or missing header, a missing
        /// column or a non-numeric value throws.
        /// </summary>
        public ChrInfos(StreamReader sr)
        {
            var line = sr.ReadLine();
            if (line != _head)
                throw new FormatException("It's not PositionFile indexer.");
            var chrInfos = new List<ChrInfo>();
            while (!string.IsNullOrEmpty(line = sr.ReadLine()))
            {
                var tmp = line.Split('\t');
                chrInfos.Add(new ChrInfo(tmp[0], Int64.Parse(tmp[1]), Int32.Parse(tmp[2])));
            }

            Chrs = chrInfos.ToArray();
        }

        public void Write(StreamWriter sw)
        {
            sw.WriteLine(_head);
            foreach (var chr in Chrs)
            {
                // Null entries and chromosomes with no positions are left out of the index.
                if (chr == null || chr.Count == 0)
                    continue;
                chr.Write(sw);
            }
        }
    }

    public class ChrInfo
    {
        public string ChrName { get; private set; }
        public long Offset { get; set; }
        public int Count { get; set; }

        public ChrInfo(string chrName, long offset, int count)
        {
            this.ChrName = chrName;
            this.Offset = offset;
            this.Count = count;
        }

        /// <summary>
        /// The binary form is a length-prefixed string, an int64 offset and an int32 count,
        /// matching Write(BinaryWriter).
        /// </summary>
        public ChrInfo(BinaryReader br)
        {
            this.ChrName = br.ReadString();
            this.Offset = br.ReadInt64();
            this.Count = br.ReadInt32();
        }

        public void Write(BinaryWriter bw)
        {
            bw.Write(ChrName);
            bw.Write(Offset);
            bw.Write(Count);
        }

        public void Write(StreamWriter sw)
        {
            sw.WriteLine($"{ChrName}\t{Offset}\t{Count}");
        }
    }

    public static class PositionFileUtils
    {
        public static void ReadHeader(BinaryReader br, out string[] fileNames)
        {
            if (!br.ReadBytes(MagicSet.Positions.Length).SequenceEqual(MagicSet.Positions))
                throw new FormatException("It's not PositionRecord file.");
            fileNames = new string[br.ReadInt32()];
            for (var i = 0; i < fileNames.Length; i++)
            {
                fileNames[i] = br.ReadString();
            }
        }

        public static void Write(BinaryWriter bw, string[] fileNames, IEnumerable<PositionRecord> positions)
        {
            bw.Write(MagicSet.Positions, 0, MagicSet.Positions.Length);
            bw.Write(fileNames.Length);
            foreach (var f in fileNames)
            {
                bw.Write(f);
            }

            foreach (var position in positions)
            {
                position.Write(bw);
            }
        }

        /// <summary>
        /// Rewrites the header at the start of the stream and leaves the bytes after it as they
        /// are, so the stream must be seekable.
        /// </summary>
        public static void Write(BinaryWriter bw, string[] fileNames)
        {
            bw.Seek(0, SeekOrigin.Begin);
            bw.Write(MagicSet.Positions, 0, MagicSet.Positions.Length);
            bw.Write(fileNames.Length);
            foreach (var f in fileNames)
            {
                bw.Write(f);
            }
        }
    }
}
