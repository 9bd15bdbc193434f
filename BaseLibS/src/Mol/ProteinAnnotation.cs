/*
 * Derives a protein name, a gene name and a reviewed flag from a fasta description with two
 * regular expressions when the object is built. Beside these it holds parallel arrays of known
 * modification sites and domain spans, plus a feature map. FillInAnnotation then supplies protein
 * names for descriptions that the header pattern did not match. The binary reader and Write must
 * list the fields in the same order; the feature map is not part of that form.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Util;

namespace BaseLibS.Mol {
    // What is known about one protein beyond its sequence. Names come from the fasta header
    // (UniProt style "sp|P12345|NAME_HUMAN Protein name OS=... GN=GENE ..."); known
    // modification sites, Pfam domains and UniProt features are filled by annotation imports.
    public class ProteinAnnotation {
        public string ProteinId { get; }
        public string Description { get; }
        public string ProteinName { get; set; }
        public string GeneName { get; set; }
        public bool IsReviewed { get; set; }
        /// <summary>
        /// ModTypesPsp and ModPosPsp are parallel arrays, as are the four Pfam arrays; they start
        /// empty, so HasKnownMods and Write work on a freshly built object.
        /// </summary>
        public string[] ModTypesPsp { get; set; } = new string[0];
        public int[] ModPosPsp { get; set; } = new int[0];
        public string[] PfamIds { get; set; } = new string[0];
        public string[] PfamNames { get; set; } = new string[0];
        public int[] PfamStart { get; set; } = new int[0];
        public int[] PfamEnd { get; set; } = new int[0];
        public Dictionary<FeatureType, List<UniprotFeature>> Features { get; } =
            new Dictionary<FeatureType, List<UniprotFeature>>();

        /// <summary>
        /// Group 1 is the sp or tr prefix, and group 2 is the text after the accession and entry
        /// name up to the first "XX=" key. For example, "&gt;sp|P12345|ABC_HUMAN Some protein
        /// OS=Homo sapiens GN=ABC" gives reviewed and "Some protein".
        /// </summary>
        private static readonly Regex uniprotHeader = new Regex(@"^>?(sp|tr)\|[^|]*\|\S*\s+(.*?)(\s+[A-Z]{2}=.*)?$");
        /// <summary>
        /// Searched anywhere in the description, so a gene name is found even when the header
        /// pattern fails.
        /// </summary>
        private static readonly Regex geneName = new Regex(@"\sGN=(\S+)");

        public ProteinAnnotation(string proteinId, string description) {
            ProteinId = proteinId;
            // A null description is stored as empty, so the regular expressions and Write always
            // get a string.
            Description = description ?? "";
            ProteinName = "";
            GeneName = "";
            Match m = uniprotHeader.Match(Description);
            if (m.Success) {
                IsReviewed = m.Groups[1].Value == "sp";
                ProteinName = m.Groups[2].Value.Trim();
            }
            Match g = geneName.Match(Description);
            if (g.Success) {
                GeneName = g.Groups[1].Value;
            }
        }

        // Annotations whose description is not in UniProt form get the description without its
        // leading identifier as protein name.
        public static void FillInAnnotation(IDictionary<string, ProteinAnnotation> annotations) {
            foreach (ProteinAnnotation a in annotations.Values) {
                // Names already found by the header pattern are kept.
                if (a.HasProteinNames || string.IsNullOrEmpty(a.Description)) {
                    continue;
                }
                // Strips a leading '>' and surrounding whitespace, then drops the first word when
                // it is the identifier or contains it. For example, ">P1 Some protein" with
                // identifier P1 becomes "Some protein", and a description that is only the
                // identifier becomes empty.
                string d = a.Description.TrimStart('>').Trim();
                int space = d.IndexOf(' ');
                string first = space < 0 ? d : d.Substring(0, space);
                if (first == a.ProteinId || (a.ProteinId != null && first.Contains(a.ProteinId))) {
                    d = space < 0 ? "" : d.Substring(space + 1).Trim();
                }
                a.ProteinName = d;
            }
        }

        public ProteinAnnotation(BinaryReader reader) {
            ProteinId = reader.ReadString();
            Description = reader.ReadString();
            ProteinName = reader.ReadString();
            GeneName = reader.ReadString();
            IsReviewed = reader.ReadBoolean();
            ModTypesPsp = FileUtils.ReadStringArray(reader);
            ModPosPsp = FileUtils.ReadInt32Array(reader);
            PfamIds = FileUtils.ReadStringArray(reader);
            PfamNames = FileUtils.ReadStringArray(reader);
            PfamStart = FileUtils.ReadInt32Array(reader);
            PfamEnd = FileUtils.ReadInt32Array(reader);
        }

        // Features are not written; they are re-attached from the annotation source.
        public void Write(BinaryWriter writer) {
            // A null identifier is written as empty, so it reads back as an empty string rather
            // than null.
            writer.Write(ProteinId ?? "");
            writer.Write(Description);
            writer.Write(ProteinName);
            writer.Write(GeneName);
            writer.Write(IsReviewed);
            WriteStrings(writer, ModTypesPsp);
            FileUtils.Write(ModPosPsp, writer);
            WriteStrings(writer, PfamIds);
            WriteStrings(writer, PfamNames);
            FileUtils.Write(PfamStart, writer);
            FileUtils.Write(PfamEnd, writer);
        }

        public bool HasProteinNames => !string.IsNullOrEmpty(ProteinName);
        public bool HasGeneNames => !string.IsNullOrEmpty(GeneName);
        public bool HasKnownMods => ModPosPsp.Length > 0;

        /// <summary>
        /// Writes an Int32 count followed by each string in BinaryWriter's length-prefixed form.
        /// </summary>
        private static void WriteStrings(BinaryWriter writer, string[] x) {
            writer.Write(x.Length);
            foreach (string s in x) {
                writer.Write(s);
            }
        }
    }
}
