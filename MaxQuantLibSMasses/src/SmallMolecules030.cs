/*
 * Adds formula-cluster arrays for keys 300 through 318 to the supplied dictionary, but skips 313
 * and 316, so looking up those keys finds nothing from this method. Each cluster is built from one
 * formula string or a group of strings, plus one or two trailing integers, and each formula
 * checked has a nominal mass equal to its key.
 */
using System;
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules030
    {

        /// <summary>
        /// Adds seventeen keys. Dictionary.Add throws ArgumentException on any key already present,
        /// so earlier keys stay added when that happens.
        /// </summary>
        internal static void InitCompositions(Dictionary<Int32, SmallMoleculeCluster[]> result)
        {
            result.Add(300, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H16C16N2O4", 1), new SmallMoleculeCluster("H24C15O6", -1, 1), new SmallMoleculeCluster("H28C20O2", -1), new SmallMoleculeCluster("H32C17O4", -1), new SmallMoleculeCluster("H36C18O3", -1, 1), new SmallMoleculeCluster("H40C19O2", 1) });
			result.Add(301, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H15C15N3O2S", -1), new SmallMoleculeCluster("H15C16NO5", -1), new SmallMoleculeCluster("H27C15NO5", 1), new SmallMoleculeCluster("H27C18N3O", -1, 1) });
			result.Add(302, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H38C18O3", 1), new SmallMoleculeCluster("H34C17O4", -1) });
			result.Add(303, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H37C21N", 1), new SmallMoleculeCluster("H21C16N3O3", -1) });
			// H28C10ON10 gives 28 + 120 + 16 + 140 = 304.
			result.Add(304, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H24C14O7", -1), new SmallMoleculeCluster("H28C10ON10", 1) });
			// Element order varies between strings: H23C16O3N3 writes O before N, yet 23 + 192 +
			// 48 + 42 = 305 matches the key, just as H35C16O4N gives 35 + 192 + 64 + 14 = 305.
			result.Add(305, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H23C16O3N3", -1), new SmallMoleculeCluster("H35C16O4N", 1) });
			// C3O9Na2K2H2 writes hydrogen last: 36 + 144 + 46 + 78 + 2 = 306.
			result.Add(306, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H30C15O6", -1), new SmallMoleculeCluster(new String[] { "H18C12O9", "H18C12O8Ox", "H18C11CxO9"}, -1), new SmallMoleculeCluster("H26C18O4", 1), new SmallMoleculeCluster(new String[] { "C3O9Na2K2H2", "C2CxO9Na2K2H2", "C3O9Na2KKxH2"}, -1, 1) });
			result.Add(307, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H33C19O2N", 1), new SmallMoleculeCluster("H29C18O3N", -1) });
			result.Add(308, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H28C18O4", 1), new SmallMoleculeCluster("H32C19O3", 1), new SmallMoleculeCluster("H24C21O2", 1), new SmallMoleculeCluster("H20C15O3N2S", 1), new SmallMoleculeCluster("H32C15O6", -1) });
			result.Add(309, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H39C20ON", 1), new SmallMoleculeCluster("H23C15O4N3", -1) });
			result.Add(310, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H34C19O3", 1), new SmallMoleculeCluster("H26C21O2", 1), new SmallMoleculeCluster("H38C20O2", -1, 1) });
			result.Add(311, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H41C20ON", 1), new SmallMoleculeCluster("H37C19O2N", 1), new SmallMoleculeCluster("H29C17O4N", -1) });
			result.Add(312, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H36C19O3", 1), new SmallMoleculeCluster("H28C21O2", 1), new SmallMoleculeCluster("H40C20O2", -1), new SmallMoleculeCluster("H28C17O3S", -1), new SmallMoleculeCluster(new String[] { "HC3O9Na4K", "HC2CxO9Na4K", "HC3O9Na4Kx"}, -1, 1) });
			// Key 313 is never added; the sequence jumps from 312 to 314.
			result.Add(314, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H34C18O4", -1), new SmallMoleculeCluster(new String[] { "C2O6K5-H", "C2O6K4Kx-H"}, 1) });
			result.Add(315, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H41C19NO2", 1), new SmallMoleculeCluster(new String[] { "H29C16O5N", "H29C15CxO5N"}, 1) });
			// Key 316 is never added; 317 maps to one cluster, H19C16N3O4, which gives 19 + 192 +
			// 42 + 64 = 317.
			result.Add(317, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H19C16N3O4", -1) });
			// C3O9Na6 gives 36 + 144 + 138 = 318, the highest key added in these files.
			result.Add(318, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H22C18O5", -1), new SmallMoleculeCluster("H38C18O4", 1), new SmallMoleculeCluster(new String[] { "C3O9Na6", "C2CxO9Na6", "C3O8OxNa6"}, -1, 1) });
		}
	}
}
