/*
 * Fills the dictionary it is given with candidate formula clusters for integer keys 260 through
 * 279, one Add per key. Each key maps to an array of SmallMoleculeCluster objects. Each object is
 * built from one element-formula string, or from an array of formula strings grouped as one
 * candidate, plus one or two trailing integers passed unchanged to the constructor. In every plain
 * formula checked, the key equals the formula's nominal mass using integer element masses (H 1, C
 * 12, N 14, O 16, F 19, Na 23, P 31, S 32, Cl 35, K 39). Dictionary.Add throws ArgumentException
 * on a key already present, so a second call on the same dictionary stops at key 260.
 */
using System;
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    /// <summary>
    /// The class holds no fields, so it keeps no state between calls; its only work is the single
    /// InitCompositions method.
    /// </summary>
    internal static class SmallMolecules026
    {

        /// <summary>
        /// Precondition: result is non-null and holds none of the keys 260–279. The method adds
        /// twenty keys in ascending order. Every array and cluster is created anew on each call, so
        /// separate calls never share cluster objects.
        /// </summary>
        internal static void InitCompositions(Dictionary<Int32, SmallMoleculeCluster[]> result)
        {
            // Worked check against the key: H12C18S gives 12 + 216 + 32 = 260, and H16C11O7 gives
            // 16 + 132 + 112 = 260. The last cluster takes a string array instead of one formula;
            // its first string, C2O6NaK3, also sums to 24 + 96 + 23 + 117 = 260.
            result.Add(260, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H12C18S", -1), new SmallMoleculeCluster("H16C11O7", -1), new SmallMoleculeCluster("H20C12O6", -1), new SmallMoleculeCluster("H20C16O3", 1), new SmallMoleculeCluster("H20C15N2O2", -1, 1), new SmallMoleculeCluster("H24C17O2", 1), new SmallMoleculeCluster("H24C16N2O", 1), new SmallMoleculeCluster("H28C14O4", -1, 1), new SmallMoleculeCluster("H28C18O", 1), new SmallMoleculeCluster("H28C17N2", 1), new SmallMoleculeCluster("H32C15O3", 1), new SmallMoleculeCluster(new String[] { "C2O6NaK3", "C2O6NaK2Kx"}, 1) });
			// Key 261 has only four candidates, all with an odd hydrogen count. For example,
			// H19C15NO3 gives 19 + 180 + 14 + 48 = 261.
			result.Add(261, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H19C15NO3", -1), new SmallMoleculeCluster("H23C16NO2", 1), new SmallMoleculeCluster("H29C18O", 1), new SmallMoleculeCluster("H31C14NO3", 1) });
			// Phosphorus and chlorine count by integer mass as well: H9C3P7 gives 9 + 36 + 217 =
			// 262, and H6C7O2Cl4 gives 6 + 84 + 32 + 140 = 262. Some entries pass both -1 and 1,
			// others a single integer; the constructor receives exactly what is written.
			result.Add(262, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H9C3P7", -1), new SmallMoleculeCluster("H6C7O2Cl4", -1), new SmallMoleculeCluster("H15C6O5PS2", -1), new SmallMoleculeCluster("H10C12N2O5", -1), new SmallMoleculeCluster("H10C15N4O", 1), new SmallMoleculeCluster("H14C13N2O4", -1, 1), new SmallMoleculeCluster("H18C10N2O6", 1), new SmallMoleculeCluster("H18C15O4", -1, 1), new SmallMoleculeCluster("H18C11O7", -1), new SmallMoleculeCluster("H18C14N2O3", -1, 1), new SmallMoleculeCluster("H22C12O6", -1, 1), new SmallMoleculeCluster("H22C16O3", -1, 1), new SmallMoleculeCluster("H22C15N2O2", 1), new SmallMoleculeCluster("H26C13O5", -1), new SmallMoleculeCluster("H26C17O2", -1, 1), new SmallMoleculeCluster("H30C18O", -1, 1) });
			result.Add(263, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H17C14NO4", -1, 1), new SmallMoleculeCluster("H21C15NO3", -1, 1), new SmallMoleculeCluster("H21C13N5O", 1), new SmallMoleculeCluster("H25C16NO2", 1) });
			// The grouped cluster's first string, H16C12ON4S, sums to 16 + 144 + 16 + 56 + 32 =
			// 264. Its second string replaces one C with Cx, and both are kept in one cluster
			// rather than as two entries.
			result.Add(264, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H12C11N4O4", -1), new SmallMoleculeCluster("H14C15Cl2", -1), new SmallMoleculeCluster("H16C14OS2", -1, 1), new SmallMoleculeCluster("H16C14O5", -1, 1), new SmallMoleculeCluster("H16C13N2O4", -1, 1), new SmallMoleculeCluster("H16C18O2", 1), new SmallMoleculeCluster("H20C15O4", 1), new SmallMoleculeCluster("H20C14N2O3", -1, 1), new SmallMoleculeCluster("H20C13N4O2", -1, 1), new SmallMoleculeCluster("H24C16O3", -1, 1), new SmallMoleculeCluster("H24C15N2O2", 1), new SmallMoleculeCluster("H28C17O2", 1), new SmallMoleculeCluster("H32C18O", 1), new SmallMoleculeCluster(new String[] { "H16C12ON4S", "H16C11CxON4S"}, 1) });
			result.Add(265, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H10C10NOCl3", -1), new SmallMoleculeCluster("H19C13N3O3", -1), new SmallMoleculeCluster("H15C11N5O3", -1, 1), new SmallMoleculeCluster("H19C14NO4", -1, 1), new SmallMoleculeCluster("H23C15NO3", -1, 1), new SmallMoleculeCluster("H27C16NO2", 1) });
			// Key 266 holds nineteen clusters, the most in this file, including a three-string
			// group. Fluorine and phosphorus also appear: H11C17O2F gives 11 + 204 + 32 + 19 =
			// 266, and H27C12O4P gives 27 + 144 + 64 + 31 = 266.
			result.Add(266, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H10C10N4O5", -1), new SmallMoleculeCluster("H10C15N2O3", -1), new SmallMoleculeCluster("H11C17O2F", -1), new SmallMoleculeCluster("H14C13O6", -1, 1), new SmallMoleculeCluster("H14C12N2O5", -1, 1), new SmallMoleculeCluster("H14C11N4O4", -1, 1), new SmallMoleculeCluster("H14C16N2O2", 1), new SmallMoleculeCluster("H18C14O5", -1, 1), new SmallMoleculeCluster("H18C18O2", -1), new SmallMoleculeCluster("H18C13N2O4", -1, 1), new SmallMoleculeCluster("H23C15N2Cl", -1), new SmallMoleculeCluster("H22C15O4", 1), new SmallMoleculeCluster("H27C12O4P", 1), new SmallMoleculeCluster("H26C12O6", 1), new SmallMoleculeCluster("H26C16O3", -1, 1), new SmallMoleculeCluster("H26C15N2O2", 1), new SmallMoleculeCluster("H30C17O2", -1, 1), new SmallMoleculeCluster("H34C18O", 1), new SmallMoleculeCluster(new String[] { "C2O6Na3K2-H", "CCxO6Na3K2-H", "C2O6Na3KKx-H"}, 1) });
			result.Add(267, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H13C10N5O4", -1, 1), new SmallMoleculeCluster("H17C13NO5", 1), new SmallMoleculeCluster("H21C14NO4", -1, 1), new SmallMoleculeCluster("H25C15NO3", 1) });
			// Array order follows the literal as written, and here it is not sorted by hydrogen
			// count: H4C14O6 is first and H12C16O2S is fourth. H4C14O6 gives 4 + 168 + 96 = 268.
			result.Add(268, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H4C14O6", 1), new SmallMoleculeCluster("H28C16O3", 1), new SmallMoleculeCluster("H20C14O5", -1, 1), new SmallMoleculeCluster("H12C16O2S", -1), new SmallMoleculeCluster("H24C14N2O3", 1), new SmallMoleculeCluster("H32C17O2", -1, 1) });
			result.Add(269, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H15C10N5O4", 1), new SmallMoleculeCluster("H19C13NO5", -1, 1), new SmallMoleculeCluster("H23C14NO4", -1, 1), new SmallMoleculeCluster("H27C15NO3", 1), new SmallMoleculeCluster("H31C16NO2", 1), new SmallMoleculeCluster("H35C17NO", 1) });
			result.Add(270, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H14C16O2S", 1), new SmallMoleculeCluster("H18C12N2O5", -1, 1), new SmallMoleculeCluster("H18C13O6", -1, 1), new SmallMoleculeCluster("H22C13N2O4", -1, 1), new SmallMoleculeCluster("H22C17N2O", 1), new SmallMoleculeCluster("H26C15O4", -1, 1), new SmallMoleculeCluster("H30C16O3", -1, 1), new SmallMoleculeCluster("H30C20", 1), new SmallMoleculeCluster("H34C17O2", -1, 1) });
			// Key 271 maps to a one-element array: H29C15NO3 gives 29 + 180 + 14 + 48 = 271.
			result.Add(271, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H29C15NO3", -1, 1) });
			result.Add(272, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H8C14O6", 1), new SmallMoleculeCluster("H8C12N4O4", 1), new SmallMoleculeCluster("H12C19O2", 1), new SmallMoleculeCluster("H12C13N4O3", 1), new SmallMoleculeCluster("H16C15N2O3", 1), new SmallMoleculeCluster("H24C18O2", 1), new SmallMoleculeCluster("H24C14O5", -1), new SmallMoleculeCluster("H24C17N2O", 1), new SmallMoleculeCluster("H28C15O4", -1, 1), new SmallMoleculeCluster("H28C19O", 1), new SmallMoleculeCluster("H32C16O3", -1, 1) });
			// H27C10N9 has nine nitrogens and no oxygen: 27 + 120 + 126 = 273.
			result.Add(273, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H35C16NO2", 1), new SmallMoleculeCluster("H27C10N9", -1) });
			// H13C3ONaP6 gives 13 + 36 + 16 + 23 + 186 = 274. The three-string group starting with
			// H2C3O9Na4 (2 + 36 + 144 + 92 = 274) passes both trailing integers, unlike the
			// single-integer groups at keys 260 and 276.
			result.Add(274, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H18C12O7", -1), new SmallMoleculeCluster("H26C14O5", -1, 1), new SmallMoleculeCluster("H26C17N2O", 1), new SmallMoleculeCluster("H30C19O", 1), new SmallMoleculeCluster("H30C15O4", -1), new SmallMoleculeCluster("H13C3ONaP6", -1), new SmallMoleculeCluster("H34C16O3", 1), new SmallMoleculeCluster(new String[] { "H2C3O9Na4", "H2C2CxO9Na4", "H2C3O8OxNa4"}, -1, 1) });
			result.Add(275, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H17C14N3O3", -1), new SmallMoleculeCluster("H21C16NO3", 1), new SmallMoleculeCluster("H21C15N3O2", 1), new SmallMoleculeCluster("H25C17NO2", 1) });
			// C2O6K4 gives 24 + 96 + 156 = 276. Like the group at key 260, it pairs a
			// plain-potassium string with one written using Kx.
			result.Add(276, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H14C16Cl2", -1), new SmallMoleculeCluster("H12C13N2O5", -1), new SmallMoleculeCluster("H16C15O5", -1), new SmallMoleculeCluster("H16C19S", 1), new SmallMoleculeCluster("H16C14N2O4", -1, 1), new SmallMoleculeCluster("H20C12O7", -1, 1), new SmallMoleculeCluster("H20C16O4", 1), new SmallMoleculeCluster("H20C15N2O3", -1, 1), new SmallMoleculeCluster("H24C13O6", -1, 1), new SmallMoleculeCluster("H24C17O3", -1, 1), new SmallMoleculeCluster("H24C16N2O2", 1), new SmallMoleculeCluster("H28C18O2", 1), new SmallMoleculeCluster("H28C17N2O", 1), new SmallMoleculeCluster(new String[] { "C2O6K4", "C2O6K3Kx"}, 1) });
			result.Add(277, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H15C13N3O4", -1, 1), new SmallMoleculeCluster("H19C15NO4", 1), new SmallMoleculeCluster("H23C16NO3", 1), new SmallMoleculeCluster("H27C17NO2", 1) });
			// H26C21 has neither nitrogen nor oxygen: 26 + 252 = 278.
			result.Add(278, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H14C14O6", -1, 1), new SmallMoleculeCluster("H18C13N4O3", -1), new SmallMoleculeCluster("H15C18OP", 1), new SmallMoleculeCluster("H18C19O2", 1), new SmallMoleculeCluster("H22C16O4", -1, 1), new SmallMoleculeCluster("H26C17O3", -1, 1), new SmallMoleculeCluster("H26C16N2O2", 1), new SmallMoleculeCluster("H26C21", 1), new SmallMoleculeCluster("H30C18O2", -1, 1) });
			// This is the last key this class adds; keys from 280 are added by SmallMolecules028
			// in the same pattern.
			result.Add(279, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H25C16NO3", -1), new SmallMoleculeCluster("H17C14NO5", 1), new SmallMoleculeCluster("H21C15NO4", 1), new SmallMoleculeCluster("H21C13N5O2", 1), new SmallMoleculeCluster("H33C18NO", 1) });
		}
	}
}
