/*
 * Adds the fixed formula entries keyed 401 to 419 to the caller's dictionary. No class in the
 * document adds keys 409 to 413.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules040
    {
        /// <summary>
        /// A key can hold clusters with different sign arrays, as 414 pairs a [1] cluster with a
        /// [-1, 1] one. Add throws if any key here was already inserted.
        /// </summary>
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            // Odd keys 401 to 407 repeat the O2N pattern, with two more H per key step of 2:
            // H43C26 at 401, H45C26 at 403, H47C26 at 405.
            result.Add(401, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H43C26O2N", new[] { 1 }) });
            result.Add(402, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H34C28O2", new[] { 1 }) });
            result.Add(403, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H26C17ON9P", new[] { 1 }), new SmallMoleculeCluster("H45C26O2N", new[] { 1 }) });
            // C3O9Na3K4-H sits 16 above 388's C3O9Na4K3-H, one more step of the Na-to-K series.
            result.Add(404, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H24C16O3N10", new[] { 1 }), new SmallMoleculeCluster("H36C28O2", new[] { 1 }), new SmallMoleculeCluster("C3O9Na3K4-H", new[] { 1 }) });
            result.Add(405, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H35C27O2N", new[] { 1 }), new SmallMoleculeCluster("H47C26O2N", new[] { 1 })});
            result.Add(406, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H38C28O2", new[] { 1 }), new SmallMoleculeCluster("H50C27O2", new[] { 1 }) });
            result.Add(407, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H37C27O2N", new[] { 1 }) });
            result.Add(408, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H52C27O2", new[] { 1 }), new SmallMoleculeCluster("H48C26O3", new[] { 1 }) });
            result.Add(414, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H30C24O6", new[] { 1 }), new SmallMoleculeCluster("C3O9K6", new[] { -1, 1 }) });
            result.Add(415, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H33C18O2N5S2", new[] { 1 }) });
            result.Add(417, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H43C22O6N", new[] { -1 }) });
            result.Add(419, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H29C22O7N", "H29C21CxO7N", "H29C22O6OxN" }, new[] { 1 }) });
        }
    }
}
