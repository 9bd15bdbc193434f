using System;
using System.Collections.Generic;
using BaseLibS.Mol;

namespace MaxQuantPLibS.Dependent {
    /// <summary>
    /// The known mass shifts that clusters of dependent peptides are compared with: every
    /// standard modification and amino acid substitution of the modification table plus every
    /// exchange between two standard amino acids, sorted by mass (so that masses can be searched
    /// for the closest value). minMasses and maxMasses hold the windows of compositions that
    /// define one; values inside a window form one cluster.
    /// </summary>
    public static class DependentCompositions {
        public static readonly DependentComposition[] compositions;
        public static readonly double[] masses;
        public static readonly double[] minMasses;
        public static readonly double[] maxMasses;

        static DependentCompositions() {
            List<DependentComposition> list = new List<DependentComposition>();
            HashSet<string> names = new HashSet<string>();
            foreach (Modification mod in Tables.ModificationList) {
                DepModType type;
                switch (mod.ModificationType) {
                    case ModificationType.Standard:
                        type = DepModType.Modification;
                        break;
                    case ModificationType.AaSubstitution:
                        type = DepModType.AaSubstitution;
                        break;
                    default:
                        continue;
                }
                if (names.Add(mod.Name)) {
                    list.Add(new DependentComposition(mod.Name, mod.GetMolecule(), null, type));
                }
            }
            foreach (AminoAcid from in AminoAcids.standardAminoAcids) {
                foreach (AminoAcid to in AminoAcids.standardAminoAcids) {
                    if (from.Letter == to.Letter) {
                        continue;
                    }
                    string name = from.Letter + "->" + to.Letter;
                    if (!names.Add(name)) {
                        continue;
                    }
                    Tuple<Molecule, Molecule> diff = Molecule.GetDifferences(to, from);
                    DependentComposition c = new DependentComposition(name, diff.Item1, diff.Item2, DepModType.AaSubstitution);
                    // Exchanges of equal composition (I and L) are no mass shift.
                    if (Math.Abs(c.Mass) > 1e-6) {
                        list.Add(c);
                    }
                }
            }
            list.Sort((a, b) => a.Mass.CompareTo(b.Mass));
            compositions = list.ToArray();
            masses = new double[compositions.Length];
            List<double> mins = new List<double>();
            List<double> maxs = new List<double>();
            for (int i = 0; i < compositions.Length; i++) {
                masses[i] = compositions[i].Mass;
                if (!double.IsNaN(compositions[i].WindowMin)) {
                    mins.Add(compositions[i].WindowMin);
                    maxs.Add(compositions[i].WindowMax);
                }
            }
            minMasses = mins.ToArray();
            maxMasses = maxs.ToArray();
        }
    }
}
