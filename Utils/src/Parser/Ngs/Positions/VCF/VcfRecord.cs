/*
 * Represents one VCF data line. The line-parsing constructor splits the columns and spreads a
 * multi-allelic ALT across this record and buffered copies of the line. It stores a deletion with
 * Ref and Alt swapped and a "^" marking Alt, and fills Info, whose setter builds InfoDict. Write
 * prints the columns again and undoes that swap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Utils.Parser.Ngs.Positions.VCF
{
    public class VcfRecord
    {
        private string _info;
        private Dictionary<string, string> _infoDict;

        public string Id { get; set; }
        public string Chr { get; }
        public int Pos { get; }
        public string Ref { get; }
        public string Alt { get; }
        public byte Qual { get; set; }
        public string Filter { get; set; }
        public VariantType Type { get; set; } // Variant type [SNP, INS, DEL, SNV, None]
        public IGenotypeInfo[] GenotypeField { get; set; }

        public string Info
        {
            get => _info;
            set
            {
                _infoDict = new Dictionary<string, string>();
                // Each ';' piece gives its text up to the first '=' as the key and the rest as the
                // value, or "" for a flag, so "DP=10;DB" gives DP → "10" and DB → "". An empty
                // piece, such as one after a trailing ';', has no match and is skipped, and a
                // repeated key throws.
                foreach (var m in value.Split(';').SelectMany(element => Regex.Matches(element, "([^=]+)=?(.+)?").Cast<Match>()))
                {
                    _infoDict.Add(m.Groups[1].Value, m.Groups[2].Value != "" ? m.Groups[2].Value : "");
                }
                _info = value;
            }
        }
        /// <summary>
        /// This is null until Info is set.
        /// </summary>
        public Dictionary<string, string> InfoDict => _infoDict;

        public VcfRecord(string chr, int pos, string refSeq, string altSeq, string id = "", VariantType varType = VariantType.None, byte qual = 255, string filter = ".", IGenotypeInfo[] genotypeField = null)
        {
            this.Id = id;
            this.Chr = chr;
            this.Pos = pos;
            this.Ref = refSeq;
            this.Alt = altSeq;
            this.Type = varType;
            this.Qual = qual;
            this.Filter = filter;
            this.GenotypeField = genotypeField;
        }

        /// <summary>
        /// A multi-allelic ALT is split: this record takes the first allele and its ID gets the
        /// suffix _allele, while copies of the line for the other alleles go into buffer to be
        /// parsed later. The copies replace only the ID and ALT columns of the line.
        /// </summary>
        public VcfRecord(string line, List<string> buffer = null)
        {
            var splitLine = line.Split('\t'); // CHROM, POS, ID, REF, ALT, QUAL, FILTER, INFO, FORMAT, SAMPLES[]
            this.Chr = splitLine[0];
            this.Pos = Convert.ToInt32(splitLine[1]);
            this.Ref = splitLine[3];

            if (splitLine[4].Split(',').Length > 1)
            {
                string[] vars = splitLine[4].Split(',');
                if (buffer != null)
                    for (int i = 1; i < vars.Length; i++)
                        buffer.Add(string.Join("\t", splitLine.Select((s, j) => j == 2 ? $"{splitLine[2]}_{vars[i]}" : j == 4 ? vars[i] : s)));
                // For ID "rs1" and ALT "A,T", this record gets ID "rs1_A" and ALT "A", and the
                // buffer gets the line with ID "rs1_T" and ALT "T".
                this.Id = $"{splitLine[2]}_{vars[0]}";
                this.Alt = vars[0];
            }
            else
            {
                this.Id = splitLine[2];
                this.Alt = splitLine[4];
            }

            // When Alt or Ref contains '.' or Alt contains '*', parsing stops here: Qual stays 0,
            // and Filter, Info and InfoDict stay null.
            if (Alt.Contains('.') || Ref.Contains('.') || Alt.Contains('*')) { }
            else
            {
                // A deletion is stored with the shorter allele in Ref, so REF "AT" with ALT "A"
                // becomes Ref "A" and Alt "^AT".
                if (Ref.Length > Alt.Length)
                {
                    var alt = Alt;
                    Alt = $"^{Ref}";
                    Ref = alt;
                }
                // A "." quality becomes 0. A fraction is rounded and values above 255 become 255.
                this.Qual = splitLine[5] == "." ? (byte)0 : (byte)Math.Min(255, Math.Round(double.Parse(splitLine[5], CultureInfo.InvariantCulture)));
                this.Filter = splitLine[6];
                this.Info = splitLine[7];
            }
        }

        public void Write(StreamWriter stream)
        {
            // Writes CHROM, POS, ID, REF and ALT, QUAL and FILTER, then Type in the eighth column
            // in place of Info (empty for None), then the genotype fields when there are any. A
            // "^" Alt is swapped back, so Ref "A" with Alt "^AT" prints "AT\tA", and a null
            // genotype entry prints as an empty field.
            if (GenotypeField != null)
                stream.WriteLine(string.Join("\t", new List<string>
                {
                    Chr,
                    Pos.ToString(CultureInfo.InvariantCulture),
                    Id,
                    Alt.Substring(0, 1) == "^" ? $"{Alt.Substring(1)}\t{Ref}" : $"{Ref}\t{Alt}",
                    Qual.ToString(CultureInfo.InvariantCulture),
                    Filter,
                    Type == VariantType.None ? "" : Type.ToString(),
                    string.Join("\t", GenotypeField.Select(t => t?.Write()).ToList())
                }));
            else
                stream.WriteLine(string.Join("\t", new List<string>
                {
                    Chr,
                    Pos.ToString(CultureInfo.InvariantCulture),
                    Id,
                    Alt.Substring(0, 1) == "^" ? $"{Alt.Substring(1)}\t{Ref}" : $"{Ref}\t{Alt}",
                    Qual.ToString(CultureInfo.InvariantCulture),
                    Filter,
                    Type == VariantType.None ? "" : Type.ToString(),
                }));
        }
    }
}
