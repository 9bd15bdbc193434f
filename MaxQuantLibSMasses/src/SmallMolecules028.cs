/*
 * Adds formula-cluster arrays for integer keys 280 through 299 to the supplied dictionary, picking
 * up where SmallMolecules026 stops at 279. Each candidate is a SmallMoleculeCluster built from one
 * formula string, or from a group of alternative strings, plus one or two trailing integers
 * forwarded unchanged to the constructor. In the entries checked, a formula's nominal mass with
 * integer element masses equals its key; for example, H12C11N4O5 gives 12 + 132 + 56 + 80 = 280.
 * Dictionary.Add throws ArgumentException if any of these keys already exists, so each dictionary
 * can take this call only once.
 */
using System;
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules028
    {

        /// <summary>
        /// Requires a non-null dictionary. Every key from 280 to 299 is added, twenty in all, with
        /// no gaps, and the arrays are newly built on each call.
        /// </summary>
        internal static void InitCompositions(Dictionary<Int32, SmallMoleculeCluster[]> result)
        {
            result.Add(280, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H12C11N4O5", -1), new SmallMoleculeCluster("H16C14O6", -1, 1), new SmallMoleculeCluster("H16C12N4O4", -1, 1), new SmallMoleculeCluster("H20C15O5", -1, 1), new SmallMoleculeCluster("H20C14N2O4", -1, 1), new SmallMoleculeCluster("H20C18N2O", 1), new SmallMoleculeCluster("H24C16O4", -1, 1), new SmallMoleculeCluster("H24C15N2O3", 1), new SmallMoleculeCluster("H28C17O3", 1), new SmallMoleculeCluster("H32C18O2", -1, 1) });
			// H35C18NO gives 35 + 216 + 14 + 16 = 281, and it carries both trailing integers.
			result.Add(281, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H19C14NO5", 1), new SmallMoleculeCluster("H19C13N3O4", -1, 1), new SmallMoleculeCluster("H23C15NO4", 1), new SmallMoleculeCluster("H31C17NO2", 1), new SmallMoleculeCluster("H35C18NO", -1, 1) });
			// H11C17O2Cl gives 11 + 204 + 32 + 35 = 282. The grouped cluster's two strings both
			// end in -H; they are passed together as one string array, so they form a single
			// candidate.
			result.Add(282, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H11C17O2Cl", -1), new SmallMoleculeCluster("H14C17O2S", -1), new SmallMoleculeCluster("H14C11N4O5", 1), new SmallMoleculeCluster("H18C14O6", -1, 1), new SmallMoleculeCluster("H22C15O5", -1, 1), new SmallMoleculeCluster("H22C14N2O4", -1, 1), new SmallMoleculeCluster("H26C12O7", -1, 1), new SmallMoleculeCluster("H26C16O4", -1, 1), new SmallMoleculeCluster("H30C17O3", 1), new SmallMoleculeCluster("H30C16N2O2", -1, 1), new SmallMoleculeCluster("H34C18O2", -1, 1), new SmallMoleculeCluster(new String[] { "C2O6Na2K3-H", "C2O6Na2K2Kx-H"}, 1) });
			result.Add(283, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H21C13N3O4", -1), new SmallMoleculeCluster("H25C15NO4", 1), new SmallMoleculeCluster("H37C18NO", 1), new SmallMoleculeCluster("H41C19N", 1) });
			// H12C6O4PCl3 gives 12 + 72 + 64 + 31 + 105 = 284. The group starting with H36C18O2
			// (36 + 216 + 32 = 284) lists variants that replace one or two C with Cx.
			result.Add(284, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H12C6O4PCl3", 1), new SmallMoleculeCluster("H12C18N4", -1), new SmallMoleculeCluster("H16C17O4", 1), new SmallMoleculeCluster("H28C16O4", -1, 1), new SmallMoleculeCluster("H32C17O3", -1, 1), new SmallMoleculeCluster(new String[] { "H36C18O2", "H36C17CxO2", "H36C16Cx2O2"}, -1, 1) });
			result.Add(285, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H19C12N3O5", -1, 1), new SmallMoleculeCluster("H27C15NO4", 1), new SmallMoleculeCluster("H31C16NO3", -1, 1), new SmallMoleculeCluster("H35C17NO2", 1) });
			// Element order inside a string is not fixed: H14C11O7N2 writes O before N and still
			// sums to 14 + 132 + 112 + 28 = 286.
			result.Add(286, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H14C11O7N2", -1), new SmallMoleculeCluster("H18C13O7", 1), new SmallMoleculeCluster("H18C12N2O6", -1, 1), new SmallMoleculeCluster("H22C14O6", -1, 1), new SmallMoleculeCluster("H22C16N4O", 1), new SmallMoleculeCluster("H30C16O4", -1, 1), new SmallMoleculeCluster("H34C17O3", -1), new SmallMoleculeCluster("H38C18O2", -1), new SmallMoleculeCluster("H30C20O", 1) });
			result.Add(287, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H13C14N3O4", -1), new SmallMoleculeCluster("H13C15NO5", 1), new SmallMoleculeCluster("H25C14NO5", 1), new SmallMoleculeCluster("H25C18NO2", 1) });
			result.Add(288, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H16C12O8", -1), new SmallMoleculeCluster("H24C14O6", -1), new SmallMoleculeCluster("H20C17O4", 1), new SmallMoleculeCluster("H20C21O", 1), new SmallMoleculeCluster("H28C19O2", 1), new SmallMoleculeCluster("H28C18N2O", 1), new SmallMoleculeCluster("H32C16O4", -1, 1), new SmallMoleculeCluster("H36C17O3", 1) });
			// Only two candidates here. H15C15NOS2 gives 15 + 180 + 14 + 16 + 64 = 289.
			result.Add(289, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H23C9N9O2", -1), new SmallMoleculeCluster("H15C15NOS2", 1) });
			// This four-string cluster is the largest group in the file. Its first string,
			// H2C3O9Na3K, sums to 2 + 36 + 144 + 69 + 39 = 290, and H34C16S2 gives 34 + 192 + 64 =
			// 290.
			result.Add(290, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H10C14O5S", -1), new SmallMoleculeCluster("H14C14N2O5", -1), new SmallMoleculeCluster("H10C16N4O2", 1), new SmallMoleculeCluster("H18C16O5", -1, 1), new SmallMoleculeCluster("H26C18O3", -1, 1), new SmallMoleculeCluster("H26C14O6", -1), new SmallMoleculeCluster("H34C16S2", 1), new SmallMoleculeCluster("H30C19O2", 1), new SmallMoleculeCluster("H34C16O4", 1), new SmallMoleculeCluster(new String[] { "H2C3O9Na3K", "H2C2CxO9Na3K", "H2C3O8OxNa3K", "H2C3O9Na3Kx"}, -1, 1) });
			// H13C4N5O10 gives 13 + 48 + 70 + 160 = 291.
			result.Add(291, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H13C4N5O10", 1), new SmallMoleculeCluster("H21C16NO4", -1, 1), new SmallMoleculeCluster("H21C15N3O3", -1), new SmallMoleculeCluster("H25C13NO6", 1) });
			result.Add(292, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H32C15O3S", -1), new SmallMoleculeCluster("H16C10N2O8", 1), new SmallMoleculeCluster("H24C17O4", 1), new SmallMoleculeCluster("H28C14O6", 1), new SmallMoleculeCluster("H28C18O3", 1), new SmallMoleculeCluster("H28C17N2O2", 1), new SmallMoleculeCluster("H32C19O2", 1) });
			result.Add(293, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H23C12NO3S2", -1), new SmallMoleculeCluster("H19C14N3O4", -1), new SmallMoleculeCluster("H27C17NO3", -1, 1), new SmallMoleculeCluster("H31C14NO5", 1), new SmallMoleculeCluster("H23C12NO7", 1) });
			// Here the grouped cluster comes first in the array rather than last. H3C4O8Na5 gives
			// 3 + 48 + 128 + 115 = 294.
			result.Add(294, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new String[] { "H3C4O8Na5", "H3C3CxO8Na5", "H3C4O7OxNa5", "H3C3CxO7OxNa5"}, 1), new SmallMoleculeCluster("H18C15O6", 1), new SmallMoleculeCluster("H14C14O7", -1), new SmallMoleculeCluster("H18C17N4O", 1), new SmallMoleculeCluster("H22C15N2O4", 1), new SmallMoleculeCluster("H26C17O4", -1, 1), new SmallMoleculeCluster("H26C16N2O3", 1), new SmallMoleculeCluster("H30C18O3", 1), new SmallMoleculeCluster("H34C19O2", 1) });
			result.Add(295, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H17C12N5O4", -1), new SmallMoleculeCluster("H21C14N3O4", -1), new SmallMoleculeCluster("H17C14NO6", 1), new SmallMoleculeCluster("H25C16NO4", 1) });
			// C3O9Na5H writes its single hydrogen after the metals: 36 + 144 + 115 + 1 = 296.
			result.Add(296, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H12C8N2O10", 1), new SmallMoleculeCluster("H24C12O4S2", -1), new SmallMoleculeCluster("H28C17O4", -1), new SmallMoleculeCluster("H24C20O2", 1), new SmallMoleculeCluster("H32C18O3", 1), new SmallMoleculeCluster("H36C19O2", -1, 1), new SmallMoleculeCluster(new String[] { "C3O9Na5H", "C2CxO9Na5H", "C3O8OxNa5H"}, -1, 1) });
			result.Add(297, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H15C12N3O6", -1), new SmallMoleculeCluster("H23C15NO5", 1), new SmallMoleculeCluster("H27C16NO4", 1) });
			result.Add(298, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H10C14N4O4", 1), new SmallMoleculeCluster("H34C18O3", -1, 1), new SmallMoleculeCluster("H38C19O2", -1, 1), new SmallMoleculeCluster("H38C18N2O", 1), new SmallMoleculeCluster(new String[] { "C2O6NaK4-H", "C2O6NaK3Kx-H"}, 1) });
			// This is the last key here; SmallMolecules030 continues at 300.
			result.Add(299, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H21C14NO6", 1), new SmallMoleculeCluster("H21C17N3O2", -1), new SmallMoleculeCluster("H25C15NO5", 1), new SmallMoleculeCluster("H33C17NO3", 1), new SmallMoleculeCluster("H37C18NO2", 1) });
		}
	}
}
