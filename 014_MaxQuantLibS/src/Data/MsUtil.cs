using System.IO;
using System.Text;
using BaseLibS.Mol;

namespace MaxQuantLibS.Data {
    public static class MsUtil {
        /// <summary>
        /// The sequence between underscores with each modification name in brackets after the
        /// residue it sits on, the N-terminal one right after the first underscore and the
        /// C-terminal one right before the last, e.g. "_(Acetyl (Protein N-term))M(Oxidation (M))PEPTIDE_".
        /// A null modification state gives the plain sequence between underscores.
        /// </summary>
        public static string GetModifiedSequence(string sequence, PeptideModificationState mods) {
            StringBuilder result = new StringBuilder("_");
            if (mods != null && mods.NTermModification != PeptideModificationState.unmodified) {
                AppendMod(result, mods.NTermModification);
            }
            for (int i = 0; i < sequence.Length; i++) {
                result.Append(sequence[i]);
                if (mods != null && i < mods.Length) {
                    ushort m = mods.GetModificationAt(i);
                    if (m != PeptideModificationState.unmodified) {
                        AppendMod(result, m);
                    }
                }
            }
            if (mods != null && mods.CTermModification != PeptideModificationState.unmodified) {
                AppendMod(result, mods.CTermModification);
            }
            result.Append('_');
            return result.ToString();
        }

        private static void AppendMod(StringBuilder sb, ushort index) {
            sb.Append('(');
            sb.Append(index < Tables.ModificationList.Length ? Tables.ModificationList[index].Name : index.ToString());
            sb.Append(')');
        }

        /// <summary>
        /// Makes a name usable as a file name on every system: each character other than a letter,
        /// a digit, '-', '_' or '.' becomes '_'.
        /// </summary>
        public static string ReplaceBadCharacters(string name) {
            StringBuilder result = new StringBuilder(name.Length);
            foreach (char c in name) {
                result.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            }
            return result.ToString();
        }

        /// <summary>
        /// Base path of the files written for the positive-mode layer of a raw file: a folder named
        /// after the raw file beside it, its "p0" subfolder, and the raw file's name, e.g.
        /// /data/run1.raw gives /data/run1/p0/run1.
        /// </summary>
        public static string CalcBasePathPos(string rawFilePath) {
            string path = rawFilePath.TrimEnd('/', '\\');
            string name = Path.GetFileNameWithoutExtension(path);
            return Path.Combine(Path.GetDirectoryName(path) ?? "", name, "p0", name);
        }
    }
}
