/*
 * Describes one fasta file by its path and six header parse settings, all held as plain string
 * fields. The list vals names those fields in a fixed order. The string[] constructor and
 * ToStringArray both reach the fields by reflection through each entry's VariableName, so a row
 * written by one can be read back by the other. map indexes the same parameter objects by Name and
 * is excluded from XML serialization. Static helpers convert between arrays of paths and arrays of
 * infos.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Util;

namespace BaseLibS.Mol {
    /// <summary>
    /// One fasta file of the search with the rules that parse its headers. The string-row form
    /// (ToStringArray and the string[] constructor) holds the fields in the order of vals.
    /// </summary>
    public class FastaFileInfo : IComparable<FastaFileInfo> {
        /// <summary>
        /// Captures everything after '&gt;' up to the first whitespace character.
        /// </summary>
        public const string defaultIdentifierParseRule = ">([^\\s]*)";
        /// <summary>
        /// Captures the whole header line after '&gt;'.
        /// </summary>
        public const string defaultDescriptionParseRule = ">(.*)";

        public string fastaFilePath = "";
        public string identifierParseRule = defaultIdentifierParseRule;
        public string descriptionParseRule = defaultDescriptionParseRule;
        public string taxonomyParseRule = "";
        public string variationParseRule = "";
        public string modificationParseRule = "";
        public string taxonomyId = "";

        public readonly List<InputParameter> vals = new List<InputParameter> {
            new InputParameter<string>("fastaFilePath", "fastaFilePath", ""),
            new InputParameter<string>("identifierParseRule", "identifierParseRule", defaultIdentifierParseRule),
            new InputParameter<string>("descriptionParseRule", "descriptionParseRule", defaultDescriptionParseRule),
            new InputParameter<string>("taxonomyParseRule", "taxonomyParseRule", ""),
            new InputParameter<string>("variationParseRule", "variationParseRule", ""),
            new InputParameter<string>("modificationParseRule", "modificationParseRule", ""),
            new InputParameter<string>("taxonomyId", "taxonomyId", "")
        };

        /// <summary>
        /// Filled by the parameterless constructor, which every other constructor chains to; Add
        /// throws if two entries of vals share a Name.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public readonly Dictionary<string, InputParameter> map = new Dictionary<string, InputParameter>();

        public FastaFileInfo() {
            foreach (InputParameter v in vals) {
                map.Add(v.Name, v);
            }
        }

        public FastaFileInfo(string fastaFilePath) : this() {
            this.fastaFilePath = fastaFilePath ?? "";
        }

        /// <summary>
        /// Fills the fields in the order of vals from the row; missing trailing entries keep their
        /// defaults.
        /// </summary>
        public FastaFileInfo(string[] row) : this() {
            // Stops at the shorter of row and vals, so extra row entries are ignored; a null entry
            // becomes "".
            for (int i = 0; i < row.Length && i < vals.Count; i++) {
                GetType().GetField(vals[i].VariableName).SetValue(this, row[i] ?? "");
            }
        }

        public string[] ToStringArray() {
            string[] result = new string[vals.Count];
            for (int i = 0; i < result.Length; i++) {
                // The cast holds because every field named in vals is a string.
                result[i] = (string) GetType().GetField(vals[i].VariableName).GetValue(this);
            }
            return result;
        }

        /// <summary>
        /// A null input gives an empty array; each path becomes an info with the default parse
        /// rules.
        /// </summary>
        public static FastaFileInfo[] ToInfo(string[] fastaFilePaths) {
            if (fastaFilePaths == null) {
                return new FastaFileInfo[0];
            }
            FastaFileInfo[] result = new FastaFileInfo[fastaFilePaths.Length];
            for (int i = 0; i < result.Length; i++) {
                result[i] = new FastaFileInfo(fastaFilePaths[i]);
            }
            return result;
        }

        public static string[] ToPaths(FastaFileInfo[] infos) {
            if (infos == null) {
                return new string[0];
            }
            string[] result = new string[infos.Length];
            for (int i = 0; i < result.Length; i++) {
                result[i] = infos[i].fastaFilePath;
            }
            return result;
        }

        /// <summary>
        /// Paths are compared ordinally, and a null other sorts before this instance.
        /// </summary>
        public int CompareTo(FastaFileInfo other) {
            if (other == null) {
                return 1;
            }
            return string.CompareOrdinal(fastaFilePath, other.fastaFilePath);
        }

        public override string ToString() {
            return fastaFilePath;
        }
    }
}
