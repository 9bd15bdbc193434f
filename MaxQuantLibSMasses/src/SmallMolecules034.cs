/*
 * Adds the fixed formula entries keyed 340 to 359 to the caller's dictionary, with no key
 * repeated, so it can share one dictionary with the other SmallMolecules classes, whose key bands
 * do not overlap. Each key maps to one or more SmallMoleculeCluster objects. Each cluster gets
 * either one formula string or a list of variants, plus an array of -1, 1 or both.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules034
    {
        /// <summary>
        /// Only calls Dictionary.Add, so a second call on the same dictionary throws
        /// ArgumentException at key 340.
        /// </summary>
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            // Strings ending in "-H" are passed through as written. C3O9Na7-H starts a run that
            // recurs at 356, 372 and onward, rising 16 each time one Na is replaced by K, as in
            // C3O9Na6K-H at 356.
            result.Add(340, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H40C21O3", new[] { 1 }), new SmallMoleculeCluster("H44C22O2", new[] { 1 }), new SmallMoleculeCluster(new[] { "C3O9Na7-H", "C2CxO9Na7-H", "C3O8OxNa7-H" }, new[] { 1 }) });
            result.Add(341, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H31C22O2N", new[] { 1 }), new SmallMoleculeCluster("H27C20O2N3", new[] { -1 }) });
            result.Add(342, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H42C21O3", new[] { 1 }), new SmallMoleculeCluster("H38C19O3N2", new[] { 1 }), new SmallMoleculeCluster("H22C12O11", new[] { -1 }) });
            result.Add(344, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H32C18O6", new[] { -1 }), new SmallMoleculeCluster(new[] { "HC3O9Na2K3", "HC3O9Na2K2Kx" }, new[] { -1, 1 }) });
            result.Add(345, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H39C19O4N", new[] { 1 }) });
            result.Add(346, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H30C21O4", new[] { -1 }) });
            // In a variant list the first string is the plain formula, and each later one moves
            // atoms of one element to an x-suffixed token: C10 becomes C9 plus Cx, or O7 becomes
            // O6 plus Ox. Element totals stay unchanged.
            result.Add(347, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H14C10O7N5P", "H14C9CxO7N5P", "H14C10O6OxN5P" }, new[] { -1, 1 }), new SmallMoleculeCluster("H21C17O5N3", new[] { -1 }), new SmallMoleculeCluster("H41C19O4N", new[] { 1 }) });
            result.Add(348, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H32C21O4", new[] { -1 }) });
            result.Add(349, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H35C17O6N", new[] { 1 }) });
            result.Add(350, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H22C18O7", new[] { -1 }), new SmallMoleculeCluster(new[] { "C3O9Na4K2", "C3O9Na4KKx" }, new[] { -1, 1 }) });
            result.Add(351, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H21C16O6N3", new[] { -1 }), new SmallMoleculeCluster(new[] { "H21C16O4N3S", "H21C15CxO4N3S", "H21C16O4N3Sx", "H21C14Cx2O4N3S" }, new[] { 1 }) });
            result.Add(352, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H28C17O4N4", new[] { -1 }), new SmallMoleculeCluster("H40C22O3", new[] { 1 }), new SmallMoleculeCluster("H44C23O2", new[] { 1 })});
            result.Add(354, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H18C16O9", "H18C15CxO9", "H18C16O8Ox" }, new[] { 1 }), new SmallMoleculeCluster("H42C22O3", new[] { 1 }), new SmallMoleculeCluster("H46C23O2", new[] { 1 }) });
            result.Add(355, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H37C20O4N", new[] { 1 }) });
            result.Add(356, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H20C16O9", new[] { -1 }), new SmallMoleculeCluster(new[] { "C3O9Na6K-H", "C2CxO9Na6K-H", "C3O9Na6Kx-H" }, new[] { -1, 1 }) });
            result.Add(357, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H47C22O2N", "H47C21CxO2N" }, new[] { 1 }), new SmallMoleculeCluster("H35C23O2N", new[] { 1 }) });
            // The variants step through Cx, Cx2 and Cx3 while plain C falls from 21 to 18, so each
            // string still holds 21 carbons in total.
            result.Add(358, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H42C21O4", "H42C20CxO4", "H42C19Cx2O4", "H42C18Cx3O4" }, new[] { -1, 1 }) });
            result.Add(359, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H37C23O2N", new[] { 1 }) });
        }
    }
}
