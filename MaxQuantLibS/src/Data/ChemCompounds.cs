using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// The known compounds by empirical formula (unlabelled, as Molecule.GetEmpiricalFormula(false)
    /// writes it), for naming the small-molecule masses. Filled with Add or Load.
    /// </summary>
    public static class ChemCompounds {
        public static readonly Dictionary<string, List<ChemCompound>> compositionToCompounds =
            new Dictionary<string, List<ChemCompound>>();

        public static void Add(ChemCompound compound) {
            string key = new Molecule(compound.formula).GetUnlabeledVersion().GetEmpiricalFormula(false);
            if (!compositionToCompounds.TryGetValue(key, out List<ChemCompound> list)) {
                list = new List<ChemCompound>();
                compositionToCompounds.Add(key, list);
            }
            list.Add(compound);
        }

        /// <summary>
        /// Reads a tab-separated file without header: formula, CAS number, name on each line.
        /// </summary>
        public static void Load(string path) {
            foreach (string line in File.ReadAllLines(path)) {
                string[] w = line.Split('\t');
                if (w.Length < 3 || w[0].Length == 0) {
                    continue;
                }
                Add(new ChemCompound(w[1], w[2], w[0]));
            }
        }
    }
}
