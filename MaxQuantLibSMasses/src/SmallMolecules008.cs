/*
 * Fills a caller-supplied dictionary with formula clusters for every integer key from 80 through
 * 99, one Add per key. Each key maps to an array of clusters. A cluster is built either from one
 * formula string or from an array of variant formulas, paired with an int array of {1}, {-1} or
 * {-1, 1}. These keys do not overlap the 71–79 range that SmallMolecules006 adds. Both
 * initializers can therefore fill one dictionary in either order, but neither can run twice on it.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules008
    {
        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key. A repeated call therefore
        /// stops at key 80, leaving the entries already present untouched.
        /// </summary>
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
        // The length in brackets must equal the number of initializers or the code will not
        // compile. Adding or removing a cluster means updating that count too. Here it is 5: H8C6
        // is 8 + 72 = 80, and H4CO4 is 4 + 12 + 64 = 80.
        result.Add(80, new SmallMoleculeCluster[5] { new SmallMoleculeCluster(new string[]{"H8C6","H8C5Cx"}, new int[]{1}), new SmallMoleculeCluster(new string[]{"HO3P","HO2OxP", "HOOx2P"}, new int[]{-1}), new SmallMoleculeCluster("H4CO4", new int[]{-1}), new SmallMoleculeCluster(new string[]{"H4C4N2","H4C3CxN2"}, new int[]{1}), new SmallMoleculeCluster(new string[]{"H4C5O","H4C4CxO"}, new int[]{1}) });
        // A single cluster can carry both -1 and 1 in its int array rather than being listed
        // twice. H4C2ONNa sums to 4 + 24 + 16 + 14 + 23 = 81.
        result.Add(81, new SmallMoleculeCluster[3] { new SmallMoleculeCluster("H4C2ONNa", new int[]{-1}), new SmallMoleculeCluster(new string[]{"H7C5N","H7C4CxN"}, new int[]{-1, 1}), new SmallMoleculeCluster("H3NO4", new int[]{-1, 1}) });
        // The four-variant cluster shows that a string array may hold any number of variant
        // spellings; here H2O3S gives 2 + 48 + 32 = 82.
        result.Add(82, new SmallMoleculeCluster[4] { new SmallMoleculeCluster("H6C5O", new int[]{1}), new SmallMoleculeCluster(new string[]{"H6C4N2","H6C4NNx","H6C3CxN2"}, new int[]{-1, 1}), new SmallMoleculeCluster(new string[]{"H10C6","H10C5Cx"}, new int[]{1}), new SmallMoleculeCluster(new string[]{"H2O3S","H2O3Sy","H2O3Sx","H2O2OxS"}, new int[]{-1, 1}) });
        result.Add(83, new SmallMoleculeCluster[3] { new SmallMoleculeCluster(new string[]{"H5C4NO","H5C3CxNO","H5C2Cx2NO","H5Cx4NO"}, new int[]{-1, 1}), new SmallMoleculeCluster("H5C3N3", new int[]{-1, 1}), new SmallMoleculeCluster(new string[]{"H9C5N","H9C4CxN"}, new int[]{1}) });
        // Key 84 holds the most clusters in this file, tied with key 98 at nine. It mixes
        // compositions such as HCO3Na (1 + 12 + 48 + 23 = 84) and H12C6 (12 + 72 = 84).
        result.Add(84, new SmallMoleculeCluster[9] { new SmallMoleculeCluster("HO3Cl", new int[]{-1}), new SmallMoleculeCluster("HCO3Na", new int[]{-1}), new SmallMoleculeCluster(new string[]{"H4C4O2","H4C3CxO2"}, new int[]{-1, 1}), new SmallMoleculeCluster("H4C4S", new int[]{1}), new SmallMoleculeCluster("H4C3N2O", new int[]{-1, 1}), new SmallMoleculeCluster("H4C2N4", new int[]{1}), new SmallMoleculeCluster("H8C5O", new int[]{-1, 1}), new SmallMoleculeCluster("H8C4N2", new int[]{1}), new SmallMoleculeCluster("H12C6", new int[]{1}) });
        result.Add(85, new SmallMoleculeCluster[4] { new SmallMoleculeCluster("H3C3NO2", new int[]{-1}), new SmallMoleculeCluster("H3C2N3O", new int[]{-1}), new SmallMoleculeCluster(new string[]{"H7C4NO","H7C3CxNO"}, new int[]{-1, 1}), new SmallMoleculeCluster(new string[]{"H11C5N","H11C4CxN"}, new int[]{1}) });
        // HCOF3 sums to 1 + 12 + 16 + 57 = 86, the same nominal mass as H10C4N2 (10 + 48 + 28).
        result.Add(86, new SmallMoleculeCluster[7] { new SmallMoleculeCluster("HCOF3", new int[]{-1}), new SmallMoleculeCluster("H2C2N2O2", new int[]{-1}), new SmallMoleculeCluster(new string[]{"H6C4O2","H6C3CxO2"}, new int[]{-1, 1}), new SmallMoleculeCluster("H6C4S", new int[]{1}), new SmallMoleculeCluster("H6C3N2O", new int[]{-1, 1}), new SmallMoleculeCluster("H10C5O", new int[]{-1, 1}), new SmallMoleculeCluster("H10C4N2", new int[]{1}) });
        result.Add(87, new SmallMoleculeCluster[5] { new SmallMoleculeCluster("H5C3NS", new int[]{1}), new SmallMoleculeCluster("H5C3NO2", new int[]{-1, 1}), new SmallMoleculeCluster("H5C2ON3", new int[]{1}), new SmallMoleculeCluster("H9C4ON", new int[]{-1, 1}), new SmallMoleculeCluster("H13C5N", new int[]{1}) });
        result.Add(88, new SmallMoleculeCluster[5] { new SmallMoleculeCluster(new string[]{"H4C3O3","H4C2CxO3","H4CCx2O3","H4Cx3O3"}, new int[]{-1}), new SmallMoleculeCluster("H4C2N2O2", new int[]{-1}), new SmallMoleculeCluster("H8C4O2", new int[]{-1, 1}), new SmallMoleculeCluster("H8C3N2O", new int[]{-1, 1}), new SmallMoleculeCluster("H12C4N2", new int[]{1}) });
        result.Add(89, new SmallMoleculeCluster[4] { new SmallMoleculeCluster("H3C2NO3", new int[]{-1}), new SmallMoleculeCluster("H7C3NS", new int[]{-1, 1}), new SmallMoleculeCluster(new string[]{"H7C3NO2","H7C2CxNO2","H7C3NOOx","H7Cx3NO2"}, new int[]{-1, 1}), new SmallMoleculeCluster("H11C4NO", new int[]{1}) });
        // CO2Na2 sums to 12 + 32 + 46 = 90, and H6C7 to 6 + 84 = 90; the two share this key
        // despite unrelated compositions.
        result.Add(90, new SmallMoleculeCluster[5] { new SmallMoleculeCluster(new string[]{"CO2Na2","CxO2Na2","COOxNa2"}, new int[]{1}), new SmallMoleculeCluster("H2C2O4", new int[]{-1}), new SmallMoleculeCluster("H6C7", new int[]{1}), new SmallMoleculeCluster(new string[]{"H6C3O3","H6C2CxO3","H6CCx2O3","H6Cx3O3"}, new int[]{-1}), new SmallMoleculeCluster("H10C4O2", new int[]{-1}) });
        result.Add(91, new SmallMoleculeCluster[2] { new SmallMoleculeCluster("H5C2NOS", new int[]{-1}), new SmallMoleculeCluster("H9C3NO2", new int[]{1}) });
        result.Add(92, new SmallMoleculeCluster[6] { new SmallMoleculeCluster(new string[]{"H8C7","H8C6Cx"}, new int[]{1}), new SmallMoleculeCluster(new string[]{"H8C3O3","H8C2CxO3"}, new int[]{-1, 1}), new SmallMoleculeCluster("H8C3OS", new int[]{-1}), new SmallMoleculeCluster("H4C5N2", new int[]{-1, 1}), new SmallMoleculeCluster("H4CN2OS", new int[]{1}), new SmallMoleculeCluster("H6C6N", new int[]{1}) });
        result.Add(93, new SmallMoleculeCluster[2] { new SmallMoleculeCluster("H3C4N3", new int[]{1}), new SmallMoleculeCluster(new string[]{"H7C6N","H7C5CxN"}, new int[]{1}) });
        // OK2 sums to 16 + 78 = 94, which matches HC3F3 at 1 + 36 + 57.
        result.Add(94, new SmallMoleculeCluster[8] { new SmallMoleculeCluster("HC3F3", new int[]{-1}), new SmallMoleculeCluster("H6C2O2S", new int[]{-1}), new SmallMoleculeCluster("H2C4N2O", new int[]{-1, 1}), new SmallMoleculeCluster("H6C2O4", new int[]{-1}), new SmallMoleculeCluster("OK2", new int[]{1}), new SmallMoleculeCluster(new string[]{"H6C6O","H6C5CxO"}, new int[]{-1, 1}), new SmallMoleculeCluster("H6C5N2", new int[]{1}), new SmallMoleculeCluster(new string[]{"H10C7","H10C6Cx"}, new int[]{-1, 1}) });
        result.Add(95, new SmallMoleculeCluster[4] { new SmallMoleculeCluster("H5CNO2S", new int[]{-1}), new SmallMoleculeCluster(new string[]{"H5C5NO","H5C4CxNO"}, new int[]{-1, 1}), new SmallMoleculeCluster("H5C4N3", new int[]{-1, 1}), new SmallMoleculeCluster("H9C6N", new int[]{1}) });
        // Key 96 is reached for KNaCl-H only if the trailing "-H" removes one hydrogen: 39 + 23 +
        // 35 − 1 = 96.
        result.Add(96, new SmallMoleculeCluster[8] { new SmallMoleculeCluster("KNaCl-H", new int[]{1}), new SmallMoleculeCluster("H4CO3S", new int[]{-1}), new SmallMoleculeCluster("H4C4N2O", new int[]{-1, 1}), new SmallMoleculeCluster(new string[]{"H4C5O2","H4C4CxO2"}, new int[]{-1, 1}), new SmallMoleculeCluster("H8C6O", new int[]{-1, 1}), new SmallMoleculeCluster("H8CN2O3", new int[]{1}), new SmallMoleculeCluster("H8C5N2", new int[]{-1, 1}), new SmallMoleculeCluster("H12C7", new int[]{1}) });
        result.Add(97, new SmallMoleculeCluster[8] { new SmallMoleculeCluster("HO4S", new int[]{-1}), new SmallMoleculeCluster("H4CNO2Cl", new int[]{-1}), new SmallMoleculeCluster("H3C3N3O", new int[]{-1}), new SmallMoleculeCluster("H7C4N3", new int[]{-1, 1}), new SmallMoleculeCluster("H7C5NO", new int[]{-1, 1}), new SmallMoleculeCluster("H2C5Cl", new int[]{1}), new SmallMoleculeCluster("H3C4NO2", new int[]{-1, 1}), new SmallMoleculeCluster("H11C6N", new int[]{1}) });
        // Nine clusters again; H3O4P sums to 3 + 64 + 31 = 98, and H3C5Cl to 3 + 60 + 35 = 98.
        result.Add(98, new SmallMoleculeCluster[9] { new SmallMoleculeCluster("H2O4S", new int[]{-1}), new SmallMoleculeCluster("H3O4P", new int[]{-1, 1}), new SmallMoleculeCluster(new string[]{"H3C2O2K","H2HxC2O2K","H3CCxO2K","H3C2OOxK"}, new int[]{-1}), new SmallMoleculeCluster("H3C5Cl", new int[]{-1}), new SmallMoleculeCluster("H6C5O2", new int[]{-1, 1}), new SmallMoleculeCluster("H6C4N2O", new int[]{-1, 1}), new SmallMoleculeCluster(new string[]{"H10C6O","H10C5CxO"}, new int[]{-1, 1}), new SmallMoleculeCluster("H10C5N2", new int[]{1}), new SmallMoleculeCluster("H14C7", new int[]{1}) });
        // Key 99 is the last one added, so this file covers 80 through 99 with no gaps. H13C6N
        // gives 13 + 72 + 14 = 99.
        result.Add(99, new SmallMoleculeCluster[6] { new SmallMoleculeCluster("H3C4O3", new int[]{-1}), new SmallMoleculeCluster(new string[]{"H5C4NO2","H5C3CxNO2"}, new int[]{-1, 1}), new SmallMoleculeCluster("H5C3N3O", new int[]{-1}), new SmallMoleculeCluster(new string[]{"H9C5NO","H9C4CxNO"}, new int[]{-1, 1}), new SmallMoleculeCluster("H9C4N3", new int[]{1}), new SmallMoleculeCluster(new string[]{"H13C6N","H13C5CxN"}, new int[]{1}) });
    }
    }
}
