/*
 * Entry point for rebuilding a modified peptide pair from a stored DatabaseModifiedPeptidePair.
 * GetModPepPair tries the given variable modifications first and then, when hasAddVmods is set,
 * the full set, and throws if no result comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Search;

namespace MsLib.Search
{
    internal static class ReconstructModsLinked
    {
        internal static ModifiedPeptidePair GetModPepPair(DatabaseModifiedPeptidePair dmp, bool useModHash, Modification[] varMods, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods,
            bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod, DatabasePeptidePair p)
        {
            var rt = GetModifiedPeptide(p, dmp, useModHash, varMods, labelMods, hasDependentMods, dependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            if (rt != null) return rt;
            if (hasAddVmods) return GetModifiedPeptide(p, dmp, useModHash, allVmods, labelMods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            throw new Exception("Modification reconstruction did not prove to be successful from a given ModifiedPeptide and the sequence it was pointing to.");
        }

        /// <summary>
        /// Builds the result from p alone; none of the other arguments are read.
        /// </summary>
        private static ModifiedPeptidePair GetModifiedPeptide(DatabasePeptidePair p, DatabaseModifiedPeptidePair dmp, bool useModHash, IList<Modification> varMods, Modification2[][] labelMods, bool hasDependentMods,
            Modification2[][][] dependentMods, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            return new ModifiedPeptidePair(p);
        }
    }
}
