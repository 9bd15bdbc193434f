/*
 * Fills a caller-supplied dictionary with formula clusters for the integer keys 71 through 79, one
 * Add per key. Each key maps to an array of clusters. A cluster is built either from a single
 * formula string or from a list of variant formulas, together with an int array holding -1, 1 or
 * both.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules006
    {
        /// <summary>
        /// Dictionary.Add throws ArgumentException on an existing key, so a second call on the same
        /// dictionary fails at key 71. Any earlier entries stay in place.
        /// </summary>
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
        // Each key matches the nominal mass of its formulas; for example, H9C4N gives 9·1 + 4·12 +
        // 14 = 71.
        result.Add(71, new SmallMoleculeCluster[1] { new SmallMoleculeCluster(new string[]{"H9C4N","H9C3CxN", "H9Cx3CN"}, new int[]{1}) });
        result.Add(73, new SmallMoleculeCluster[1] { new SmallMoleculeCluster(new string[]{"H3CN3O", "H3CxN3Ox"}, new int[]{-1}) });
        result.Add(74, new SmallMoleculeCluster[2] { new SmallMoleculeCluster("H6C2ON2", new int[]{1}), new SmallMoleculeCluster(new string[]{"H2CN2O2", "H2CN2OOx"}, new int[]{-1}) });
        result.Add(75, new SmallMoleculeCluster[2] { new SmallMoleculeCluster(new string[]{"H5C2NO2","H5CCxNO2", "H5C2NOOx"}, new int[]{1}), new SmallMoleculeCluster("H9C3NO", new int[]{1}) });
        result.Add(76, new SmallMoleculeCluster[2] { new SmallMoleculeCluster(new string[]{"H4C2O3","H4CCxO3","H4C2O2Ox"}, new int[]{-1}), new SmallMoleculeCluster("H4CN2S", new int[]{-1}) });
        // Key 77 is added with an empty array, so a lookup finds it and gets zero clusters. Key 72
        // is never added, so a lookup for it finds nothing.
        result.Add(77, new SmallMoleculeCluster[0] { });
        result.Add(78, new SmallMoleculeCluster[5] { new SmallMoleculeCluster("H2C4N2", new int[]{1}), new SmallMoleculeCluster("H6C2OS", new int[]{1}), new SmallMoleculeCluster("H6C6", new int[]{1}), new SmallMoleculeCluster(new string[]{"OKNa", "OKxNa"}, new int[]{1}), new SmallMoleculeCluster(new string[]{"H2CO2S", "H2CxO2S"}, new int[]{-1}) });
        result.Add(79, new SmallMoleculeCluster[2] { new SmallMoleculeCluster("H8CN2P", new int[]{1}), new SmallMoleculeCluster(new string[]{"H5C5N", "H5C4CxN"}, new int[]{1}) });
    }
    }
}
