using System.Linq;

namespace BaseLibS.Mol {
    // A protease: it cuts C-terminal to the residues in CleaveAfter and N-terminal to those in
    // CleaveBefore, unless the residue on the other side of the bond is in the matching
    // exception list (e.g. trypsin does not cut before proline).
    public class Enzyme {
        public string Name { get; }
        public string Description { get; }
        public string CleaveAfter { get; }
        public string NotBefore { get; }
        public string CleaveBefore { get; }
        public string NotAfter { get; }

        public Enzyme(string name, string description, string cleaveAfter, string notBefore, string cleaveBefore,
            string notAfter) {
            Name = name;
            Description = description;
            CleaveAfter = cleaveAfter;
            NotBefore = notBefore;
            CleaveBefore = cleaveBefore;
            NotAfter = notAfter;
        }

        public bool CleavesAnyCterm(char aa) {
            return CleaveAfter.IndexOf(aa) >= 0;
        }

        public bool CleavesAnyNterm(char aa) {
            return CleaveBefore.IndexOf(aa) >= 0;
        }

        // Whether the bond between residues left and right is cut.
        public bool Cleaves(char left, char right) {
            if (CleaveAfter.IndexOf(left) >= 0 && NotBefore.IndexOf(right) < 0) {
                return true;
            }
            return CleaveBefore.IndexOf(right) >= 0 && NotAfter.IndexOf(left) < 0;
        }

        // Whether the bond before sequence[pos] is cut; the protein ends always count as cut.
        public bool CleavesAt(string sequence, int pos) {
            if (pos <= 0 || pos >= sequence.Length) {
                return true;
            }
            return Cleaves(sequence[pos - 1], sequence[pos]);
        }

        // The residues whose presence decides cleavage.
        public string GetSpecialAas() {
            return new string((CleaveAfter + CleaveBefore).Distinct().ToArray());
        }

        public override string ToString() {
            return Name;
        }
    }
}
