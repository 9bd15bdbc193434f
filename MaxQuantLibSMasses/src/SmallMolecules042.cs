/*
 * Adds six fixed formula entries, keyed 420 to 436, to the caller's dictionary.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules042
    {
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            result.Add(420, new SmallMoleculeCluster[] { new SmallMoleculeCluster("C3O9Na2K5-H", new[] { 1 }) });
            // Element order in a string varies, with C before H here but H first elsewhere. The Cx
            // variant still totals 22 carbons.
            result.Add(428, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "C22H38O6P", "C21CxH38O6P" }, new[] { 1 }) });
            result.Add(430, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H5C6O12Na7", "H5C5CxO12Na7", "H5C6O11OxNa7", "H5C5CxO11OxNa7" }, new[] { 1 }) });
            result.Add(431, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H33C24O6N", "H33C23CxO6N", "H33C24O5OxN" }, new[] { 1 }) });
            result.Add(435, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H45C26NO4", new[] { 1 }) });
            // C3O9NaK6-H is 16 above 420's C3O9Na2K5-H, and the run ends at 452 with C3O9K7-H.
            result.Add(436, new SmallMoleculeCluster[] { new SmallMoleculeCluster("C3O9NaK6-H", new[] { 1 }) });
        }
    }
}
