/*
 * Reads GFF text, plain or gzip-compressed, into an array of GffRecord, one per tab-separated line
 * after the header. GffRecord extends FeatureFormat with the ninth column kept as one raw string,
 * and writes itself back either as a tab-separated line or in binary form. Feature converts
 * feature-type names to FeatureEnum and back, storing one byte in binary form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class Gff : GenomeRange<GffRecord>
    {
        public Gff(FileStream baseStream, bool binaryInput = false)
        {
            var ret = new List<GffRecord>();
            var sig = new byte[MagicSet.Gzip.Length];
            // Peeks the gzip magic bytes, then rewinds in both branches so the reader sees the
            // data from its start. The stream must be seekable, and disposing the reader closes
            // it.
            baseStream.Read(sig, 0, MagicSet.Gzip.Length);
            if (MagicSet.Gzip.SequenceEqual(sig))
            {
                baseStream.Seek(0, SeekOrigin.Begin);
                using (var gzip = new GZipStream(baseStream, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip))
                {
                    string line;
                    // The line that ReadHeader hands back is parsed as the first record before the
                    // loop reads the rest.
                    ReadHeader(reader, out line);
                    ret.Add(new GffRecord(line.Split('\t')));

                    while ((line = reader.ReadLine()) != null)
                    {
                        ret.Add(new GffRecord(line.Split('\t')));
                    }
                }
            }
            else
            {
                baseStream.Seek(0, SeekOrigin.Begin);
                using (var reader = new StreamReader(baseStream))
                {
                    string line;
                    ReadHeader(reader, out line);
                    ret.Add(new GffRecord(line.Split('\t')));

                    while ((line = reader.ReadLine()) != null)
                    {
                        ret.Add(new GffRecord(line.Split('\t')));
                    }
                }
            }
            Records = ret.ToArray();
        }
    }

    public class GffRecord : FeatureFormat
    {
        public string Group { get; private set; }

        public GffRecord(BinaryReader stream)
        :base(stream)
        {
            Group = stream.ReadString();
        }

        /// <summary>
        /// line is the tab-split input and index 8 is its ninth column, so a line with fewer than
        /// nine fields throws.
        /// </summary>
        public GffRecord(string[] line)
        :base(line)
        {
            Group = line[8];
        }
        
        public string[] Write()
        {
            var ret = base.Write();
            ret.Add(Group);
            return ret.ToArray();
        }

        /// <summary>
        /// Ends each line with "\n" on every platform, not Environment.NewLine.
        /// </summary>
        public void Write(StreamWriter stream)
        {
            stream.Write($"{string.Join("\t", Write())}\n");
        }

        /// <summary>
        /// Field order must mirror the BinaryReader constructor: base fields first, then Group as a
        /// length-prefixed string.
        /// </summary>
        public void Write(BinaryWriter stream)
        {
            base.Write(stream);
            stream.Write(Group);
        }
    }

    /// <summary>
    /// Keeps two maps. The string table is indexed by enum value for ToString. The dictionary also
    /// accepts "five_prime_utr" and "three_prime_utr" as synonyms, so parsing a synonym and
    /// printing it yields the table entry at that enum's position, not the original spelling.
    /// </summary>
    public class Feature
    {
        private static readonly string[] StringFeatureEnum =
        {
            "exon", "CDS", "snp", "in-del", "substitution", "mixed",
            "Selenocysteine", "inter_CNS", "inter", "intron_CNS", "RegulatoryFeature",
            "start_codon", "stop_codon", "gene", "transcript", "UTR", "5UTR", "3UTR"
        };

        private static readonly Dictionary<string, FeatureEnum> StringToFeatureEnum =
            new Dictionary<string, FeatureEnum>
                                  {
                                      {"exon", FeatureEnum.Exon}, 
                                      {"CDS", FeatureEnum.Cds},
                                      {"snp", FeatureEnum.Snp},
                                      {"in-del", FeatureEnum.InDel},
                                      {"substitution", FeatureEnum.Substitution},
                                      {"mixed", FeatureEnum.Mixed},
                                      {"Selenocysteine", FeatureEnum.Selenocysteine},
                                      {"inter_CNS", FeatureEnum.InterCns},
                                      {"inter", FeatureEnum.Inter},
                                      {"intron_CNS", FeatureEnum.IntronCns},
                                      {"RegulatoryFeature", FeatureEnum.RegulatoryFeature},
                                      {"start_codon", FeatureEnum.StartCodon},
                                      {"stop_codon", FeatureEnum.StopCodon},
                                      {"gene", FeatureEnum.Gene},
                                      {"transcript", FeatureEnum.Transcript},
                                      {"UTR", FeatureEnum.Utr},
                                      {"5UTR", FeatureEnum.Utr5},
                                      {"3UTR", FeatureEnum.Utr3},
                                      {"five_prime_utr", FeatureEnum.Utr5},
                                      {"three_prime_utr", FeatureEnum.Utr3}
                                  };

        private readonly FeatureEnum _value;

        public FeatureEnum Value { get { return _value; } }

        /// <summary>
        /// The match is case-sensitive, and unknown names throw.
        /// </summary>
        public Feature (string x)
        {
            if (!StringToFeatureEnum.TryGetValue(x, out _value))
            {
                throw new Exception("Unknow feature: " + x);
            }
        }

        public Feature(BinaryReader reader)
        {
            _value = (FeatureEnum) reader.ReadByte();
        }

        public override string ToString()
        {
            return StringFeatureEnum[(int)Value];
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write((byte)_value);
        }
    }
}
