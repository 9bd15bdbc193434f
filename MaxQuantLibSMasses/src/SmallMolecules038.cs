/*
 * Adds the fixed formula entries keyed 382 to 399 to the caller's dictionary. Every key holds a
 * short array of SmallMoleculeCluster objects, and no key repeats.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules038
    {
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            // C3O9Na2K4 continues the six-metal series at 16 per Na-to-K exchange: 366 Na3K3, 382
            // Na2K4, 398 NaK5.
            result.Add(382, new SmallMoleculeCluster[] { new SmallMoleculeCluster("C3O9Na2K4", new[] { -1, 1 }) });
            result.Add(383, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H37C25O2N", new[] { 1 }) });
            result.Add(384, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H48C24O3", new[] { 1 }) });
            result.Add(385, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H31C21O2N5", new[] { 1 }), new SmallMoleculeCluster("H39C25O2N", new[] { 1 }), new SmallMoleculeCluster(new[] { "H35C16O9N", "H35C15CxO9N" }, new[] { 1 }) });
            result.Add(386, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H26C22O6", new[] { 1 }) });
            result.Add(387, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H41C25O2N", new[] { 1 }) });
            result.Add(388, new SmallMoleculeCluster[] { new SmallMoleculeCluster("C3O9Na4K3-H", new[] { 1 }) });
            // From 387 to 391, each key step of 2 adds two H to the C25O2N formula. Keys 393 to
            // 399 repeat the pattern with C26.
            result.Add(389, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H43C25O2N", new[] { 1 }) });
            result.Add(391, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H45C25O2N", new[] { 1 }) });
            result.Add(393, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H35C26O2N", new[] { 1 }) });
            result.Add(395, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H37C26O2N", new[] { 1 }) });
            result.Add(397, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H39C26O2N", new[] { 1 }) });
            result.Add(398, new SmallMoleculeCluster[] { new SmallMoleculeCluster("C3O9NaK5", new[] { 1 }) });
            result.Add(399, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H41C26O2N", new[] { 1 }) });
        }
    }
}
