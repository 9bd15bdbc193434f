using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Util;

namespace MsLib.Search
{
    public static partial class AndromedaAnalysis
    {
        /// <summary>
        /// The label states of the parameters as modifications (one row per label state; none
        /// when no labels are given), as the search of a peak list builds them.
        /// </summary>
        public static Modification2[][] LabelModifications(AndromedaParams sp)
        {
            string[][] labelModsStr = sp.LabelModifications;
            if (labelModsStr == null)
            {
                return new Modification2[0][];
            }
            return labelModsStr.Select(state => state.Select(m => new Modification2(m)).ToArray()).ToArray();
        }

        /// <summary>
        /// Residues with conflicting fixed modifications in ascending order (Item1), their fixed
        /// masses (Item2, parallel to Item1) and the fixed N- and C-terminal modifications (Item3,
        /// Item4; null when there is none).
        /// </summary>
        public static (char[], double[], Modification, Modification) FixedMasses(AndromedaParams sp)
        {
            Dictionary<char, double> fixedMasses = MolUtil.GetConflictingModMasses(sp.FixedModifications);
            char[] aas = fixedMasses.Keys.ToArray();
            Array.Sort(aas);
            double[] masses = aas.Select(aa => fixedMasses[aa]).ToArray();
            MolUtil.GetTerminalModifications(sp.FixedModifications, out Modification nterm, out Modification cterm);
            return (aas, masses, nterm, cterm);
        }

        /// <summary>
        /// The variable modifications followed by the multi-modifications, the order in which
        /// the modified peptide set was built.
        /// </summary>
        public static Modification[] VariableModifications(AndromedaParams sp)
        {
            return ArrayUtils.Concat(Tables.FromStrings(sp.VariableModifications), Tables.FromStrings(sp.MultiModifications));
        }

        /// <summary>
        /// The dependent modifications of every label modification and whether any exists.
        /// </summary>
        public static (Modification2[][][] modifications, bool hasDependentMods) CreateDependentMods(IList<Modification2[]> lMods,
            Modification[] vMods)
        {
            Modification2[][][] mods = CreateDependentMods(lMods, vMods, out bool hasDependentMods);
            return (mods, hasDependentMods);
        }
    }
}
