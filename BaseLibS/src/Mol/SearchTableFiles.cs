/*
 * Persists configuration tables as UTF-8 text: a tab-joined header line, then one row per line,
 * with cells escaped so that tabs and newlines survive. Read maps each line to a column-name
 * dictionary and returns null when the file is absent, which Tables.Reload uses to fall back on
 * its built-in lists. The ToRow methods and the To... converters use the same column names, and a
 * cell missing from a row reads as an empty string through Get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Util;

namespace BaseLibS.Mol {
    // The search engine's configuration tables (modifications, proteases, cross-linkers, sequence
    // databases) as tab-separated text files with a header line in the "andromeda" folder of the
    // configuration path. Rows are read and written as column name -> cell text; the conversions
    // to and from the table entries of Tables are here too, so that Tables and the configuration
    // tab read the same files the same way.
    public static class SearchTableFiles {
        public const string modifications = "Modifications";
        public const string proteases = "Proteases";
        public const string crosslinks = "Crosslinks";
        public const string databases = "Databases";

        /// <summary>
        /// Every table is a .txt file in this folder, named after one of the constants above.
        /// </summary>
        public static string Folder => Path.Combine(FileUtils.GetConfigPath(), "andromeda");

        public static string GetFile(string name) {
            return Path.Combine(Folder, name + ".txt");
        }

        public static bool Exists(string name) {
            return File.Exists(GetFile(name));
        }

        // The rows of the saved table, or null while none has been saved.
        public static List<Dictionary<string, string>> Read(string name) {
            string file = GetFile(name);
            if (!File.Exists(file)) {
                return null;
            }
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            using (StreamReader reader = new StreamReader(file, Encoding.UTF8)) {
                // A file with no header line is read as having a single empty column name; blank
                // lines are skipped.
                string[] header = (reader.ReadLine() ?? "").Split('\t');
                string line;
                while ((line = reader.ReadLine()) != null) {
                    if (line.Length == 0) {
                        continue;
                    }
                    string[] items = line.Split('\t');
                    Dictionary<string, string> row = new Dictionary<string, string>();
                    // Cells beyond the header, and header columns beyond the row's cells, are
                    // ignored; a column left out this way is absent from the row, and Get then
                    // yields an empty string.
                    for (int i = 0; i < header.Length && i < items.Length; i++) {
                        row[header[i]] = Unescape(items[i]);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static void Write(string name, IList<string> columns, IEnumerable<IList<string>> rows) {
            Directory.CreateDirectory(Folder);
            // Overwrites any existing file and writes UTF-8 without a byte order mark.
            using (StreamWriter writer = new StreamWriter(GetFile(name), false, new UTF8Encoding(false))) {
                writer.WriteLine(string.Join("\t", columns));
                foreach (IList<string> row in rows) {
                    // Null cells are written as empty strings.
                    writer.WriteLine(string.Join("\t", row.Select(s => Escape(s ?? ""))));
                }
            }
        }

        // Tabs and line breaks inside a cell would break the line-per-row format.
        private static string Escape(string s) {
            // Backslashes are doubled first, so the escapes added after them are not doubled
            // themselves. A tab becomes a backslash followed by t, a newline a backslash followed
            // by n, and carriage returns are dropped.
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "");
        }

        private static string Unescape(string s) {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                // A backslash before t or n gives a tab or newline, and before any other character
                // gives that character, so a doubled backslash reads back as one; a backslash at
                // the very end is kept as is.
                if (s[i] == '\\' && i + 1 < s.Length) {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
                } else {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        private static string Get(IDictionary<string, string> row, string column) {
            return row.TryGetValue(column, out string s) ? s : "";
        }

        public static bool ParseBool(string s) {
            // Accepts "true" in any case or "1"; anything else, including the empty string from a
            // missing column, is false.
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
        }

        private static string Bool(bool b) {
            return b ? "True" : "False";
        }

        //------------------------------------------------------ modifications

        // Losses and peaks are listed as "aa:short name:composition" (or "aa:composition"),
        // separated by ';'.
        public static Dictionary<string, string> ToRow(Modification m) {
            // The Amino acids cell joins the sites' letters, e.g. "STY". Each site's losses and
            // peaks become entries keyed by its letter, and the description falls back to the
            // name.
            return new Dictionary<string, string> {
                {"Name", m.Name},
                {"Description", m.Description ?? m.Name},
                {"Composition", m.Composition},
                {"Position", m.Position.ToString()},
                {"Type", m.ModificationType.ToString()},
                {"Amino acids", new string(m.Sites.Select(s => s.Aa).ToArray())},
                {"Neutral losses", string.Join(";", m.Sites.Where(s => s.HasNeutralLoss)
                    .SelectMany(s => s.neutralloss_collection.Select(l => Entry(s.Aa, l.ShortName, l.Composition))))},
                {"Diagnostic peaks", string.Join(";", m.Sites.Where(s => s.HasDiagnosticPeak)
                    .SelectMany(s => s.diagnostic_collection.Select(p => Entry(s.Aa, p.ShortName, p.Composition))))},
                {"TMT-like correction", Bool(m.ReporterCorrectionType)}
            };
        }

        private static string Entry(char aa, string shortName, string composition) {
            // Without a short name an entry has two fields, e.g. "S:H(3) O(4) P"; with one it has
            // three, e.g. "S:p:H(3) O(4) P".
            return string.IsNullOrEmpty(shortName) ? aa + ":" + composition : aa + ":" + shortName + ":" + composition;
        }

        public static Modification ToModification(IDictionary<string, string> row) {
            string name = Get(row, "Name");
            Dictionary<char, List<NeutralLoss>> losses = new Dictionary<char, List<NeutralLoss>>();
            // The loss's name and short name both take the short-name field, because a row stores
            // no separate name.
            foreach (string[] e in Entries(Get(row, "Neutral losses"))) {
                Add(losses, e[0][0], new NeutralLoss(e[1], e[1], e[2]));
            }
            Dictionary<char, List<DiagnosticPeak>> peaks = new Dictionary<char, List<DiagnosticPeak>>();
            foreach (string[] e in Entries(Get(row, "Diagnostic peaks"))) {
                Add(peaks, e[0][0], new DiagnosticPeak(e[1], e[1], e[2]));
            }
            // Each letter of the Amino acids cell becomes a site carrying the losses and peaks
            // keyed by that letter; entries for letters not in that cell are dropped.
            ModificationSite[] sites = Get(row, "Amino acids").Select(aa => new ModificationSite(aa,
                losses.TryGetValue(aa, out List<NeutralLoss> l) ? l.ToArray() : new NeutralLoss[0],
                peaks.TryGetValue(aa, out List<DiagnosticPeak> p) ? p.ToArray() : new DiagnosticPeak[0])).ToArray();
            string description = Get(row, "Description");
            // Enum.Parse throws on a Position or Type cell that is empty or not a member name, and
            // the exception propagates out of Tables.Reload.
            return new Modification(name, Get(row, "Composition"),
                (ModificationPosition) Enum.Parse(typeof(ModificationPosition), Get(row, "Position")),
                (ModificationType) Enum.Parse(typeof(ModificationType), Get(row, "Type")), sites) {
                Description = description.Length > 0 ? description : name,
                ReporterCorrectionType = ParseBool(Get(row, "TMT-like correction"))
            };
        }

        // Each entry as {aa, short name (the composition where none is given), composition}.
        private static IEnumerable<string[]> Entries(string s) {
            // Empty pieces between semicolons are skipped. The last colon field is always the
            // composition, so "S:H(3) O(4) P" gives {"S", "H(3) O(4) P", "H(3) O(4) P"}.
            foreach (string entry in s.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)) {
                string[] w = entry.Split(':');
                string composition = w[w.Length - 1].Trim();
                yield return new[] {w[0].Trim(), w.Length > 2 ? w[1].Trim() : composition, composition};
            }
        }

        /// <summary>
        /// Groups items by letter, creating each letter's list on first use.
        /// </summary>
        private static void Add<T>(Dictionary<char, List<T>> map, char aa, T item) {
            if (!map.TryGetValue(aa, out List<T> list)) {
                map[aa] = list = new List<T>();
            }
            list.Add(item);
        }

        //------------------------------------------------------ proteases

        public static Dictionary<string, string> ToRow(Enzyme e) {
            return new Dictionary<string, string> {
                {"Name", e.Name}, {"Description", e.Description}, {"Cleave after", e.CleaveAfter},
                {"Not before", e.NotBefore}, {"Cleave before", e.CleaveBefore}, {"Not after", e.NotAfter}
            };
        }

        public static Enzyme ToEnzyme(IDictionary<string, string> row) {
            // The six cells are passed in the order ToRow lists them, which is also the argument
            // order of the built-in enzymes in Tables.
            return new Enzyme(Get(row, "Name"), Get(row, "Description"), Get(row, "Cleave after"), Get(row, "Not before"),
                Get(row, "Cleave before"), Get(row, "Not after"));
        }

        //------------------------------------------------------ cross-linkers

        public static Dictionary<string, string> ToRow(CrossLinker c) {
            return new Dictionary<string, string> {
                {"Name", c.Name},
                {"Specificity 1", c.Specificity1},
                {"Protein N-term 1", Bool(c.DoesCrosslinkProteinNterm1)},
                {"Protein C-term 1", Bool(c.DoesCrosslinkProteinCterm1)},
                {"Specificity 2", c.Specificity2},
                {"Protein N-term 2", Bool(c.DoesCrosslinkProteinNterm2)},
                {"Protein C-term 2", Bool(c.DoesCrosslinkProteinCterm2)},
                {"Linked composition", c.LinkedComposition},
                {"Saturated composition", c.SaturatedComposition},
                {"Unsaturated composition", c.UnsaturatedComposition},
                {"Cleavable", Bool(c.IsCleavable)},
                {"Cleaved composition short", c.CleavedCompositionShort ?? ""},
                {"Cleaved composition long", c.CleavedCompositionLong ?? ""}
            };
        }

        public static CrossLinker ToCrossLinker(IDictionary<string, string> row) {
            // The two cleaved compositions are read only for a cleavable linker; otherwise null is
            // passed and any text in those cells is ignored.
            bool cleavable = ParseBool(Get(row, "Cleavable"));
            return new CrossLinker(Get(row, "Name"), Get(row, "Specificity 1"), ParseBool(Get(row, "Protein N-term 1")),
                ParseBool(Get(row, "Protein C-term 1")), Get(row, "Specificity 2"), ParseBool(Get(row, "Protein N-term 2")),
                ParseBool(Get(row, "Protein C-term 2")), Get(row, "Linked composition"), Get(row, "Saturated composition"),
                Get(row, "Unsaturated composition"), cleavable ? Get(row, "Cleaved composition short") : null,
                cleavable ? Get(row, "Cleaved composition long") : null);
        }
    }
}
