/*
 * Provides the shared base for nine-column feature records: it parses the first eight
 * tab-separated columns, stores them, and writes them back as text or binary, while a subclass
 * handles column nine. Start is kept 0-based by subtracting one on parse and adding one on text
 * output, and End is kept as written. So "100" and "200" become Start 99 and End 200, and they
 * print as 100 and 200 again. A '.' score is held as float.MaxValue and printed back as '.'. The
 * binary constructor reads fields in the order Write(BinaryWriter) writes them, which differs from
 * the text column order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public abstract class FeatureFormat : IGenomeRangeRecord
    {
        public string Chr { get; set; }
        private uint _start;
        public uint Start { get => _start; set => _start = value; }
        private uint _end;
        public uint End { get => _end; set => _end = value; }
        public string Source { get; }
        public Feature Feature { get; }
        private readonly float _score;
        public float Score => _score;
        public Strand Strand { get; }
        public Frame Frame { get; }
        public FeatureFormat(BinaryReader stream)
        {
            Chr = stream.ReadString();
            Source = stream.ReadString();
            Feature = new Feature(stream);
            Start = stream.ReadUInt32();
            End = stream.ReadUInt32();
            _score = stream.ReadSingle();
            Strand = new Strand(stream);
            Frame = new Frame(stream);
        }

        public FeatureFormat(string[] lineArr)
        {
            // Exactly nine columns are required, even though this class reads only the first
            // eight.
            if (lineArr.Length != 9) throw new Exception("The line '" + string.Join("\t", lineArr) + "' doesn'T contain 9 columns.");

            Chr = lineArr[0];
            Source = lineArr[1];
            Feature = new Feature(lineArr[2]);
            if (!uint.TryParse(lineArr[3], out _start)) throw new Exception("Expect number, but found '" + lineArr[3] + "' in line '" + string.Join("\t", lineArr) + "'.");
            // Converts the 1-based text start to the 0-based value held in Start.
            --_start;
            if (!uint.TryParse(lineArr[4], out _end)) throw new Exception("Expect number, but found '" + lineArr[4] + "' in line '" + string.Join("\t", lineArr) + "'.");
            _score = float.MaxValue;
            // A score whose first character is '.' keeps the float.MaxValue marker; anything else
            // must parse with the invariant culture, so "1,000.5" is read as 1000.5.
            if (lineArr[5][0] != '.' && !float.TryParse(lineArr[5], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _score))
            {
                throw new Exception("Expect number (or '.'), but found '" + lineArr[5] + "' in line '" + string.Join("\t", lineArr) + "'.");
            }
            Strand = new Strand(lineArr[6]);
            Frame = new Frame(lineArr[7]);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Chr);
            writer.Write(Source);
            Feature.Write(writer);
            writer.Write(Start);
            writer.Write(End);
            writer.Write(_score);
            Strand.Write(writer);
            Frame.Write(writer);
        }

        public void Write(StreamWriter stream) => stream.Write($"{string.Join("\t", Write())}\n");

        public List<string> Write()
        { 
            var ret = new List<string>();
            ret.Add(Chr);
            ret.Add(Source);
            ret.Add(Feature.ToString());
            ret.Add((Start + 1).ToString());
            ret.Add(End.ToString());
            // Scores are rounded to two decimals with the invariant culture, so 3.14159 prints as
            // 3.14.
            ret.Add(Equals(_score, float.MaxValue) ? "." : Math.Round(Score, 2).ToString(CultureInfo.InvariantCulture));
            ret.Add(Strand.ToString());
            ret.Add(Frame.ToString());
            return ret;
        }
    }
}
