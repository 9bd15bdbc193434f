/*
 * Adds the fixed formula entries keyed 360 to 379 to the caller's dictionary, each as an array of
 * SmallMoleculeCluster objects. Keys skip values such as 363 and 365, and none repeats, so the Add
 * calls cannot clash with each other.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules036
    {
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            result.Add(360, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H32C18O7", new[] { -1 }), new SmallMoleculeCluster(new[] { "H21C7O7N8P", "H21C6CxO7N8P", "H21C7O6OxN8P" }, new[] { -1 }), new SmallMoleculeCluster(new[] { "C3O9NaK4H", "C3O9NaK3KxH" }, new[] { -1, 1 }) });
            result.Add(361, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H39C23O2N", new[] { 1 }) });
            // The fourth string carries both Cx and Ox, combining the single moves of the second
            // and third strings while keeping C5 and O10 in total. H4C5O10Na6 also opens a sodium
            // ladder that steps up by 68 per key.
            result.Add(362, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H42C24O2", new[] { 1 }), new SmallMoleculeCluster("H26C16O9", new[] { 1 }), new SmallMoleculeCluster(new[] { "H4C5O10Na6", "H4C4CxO10Na6", "H4C5O9OxNa6", "H4C4CxO9OxNa6" }, new[] { 1 }) });
            result.Add(364, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H32C25O2", new[] { 1 }) });
            // C3O9Na3K3 sits 16 above 350's C3O9Na4K2 and 16 below 382's C3O9Na2K4, one Na-to-K
            // exchange each way.
            result.Add(366, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H46C24O2", new[] { 1 }), new SmallMoleculeCluster("C3O9Na3K3", new[] { -1, 1 }) });
            result.Add(368, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H48C23ON2", new[] { 1 }), new SmallMoleculeCluster("H44C23O3", new[] { 1 }), new SmallMoleculeCluster("H48C24O2", new[] { 1 }) });
            result.Add(369, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H35C24O2N", new[] { 1 }), new SmallMoleculeCluster("H47C22ON3", new[] { 1 }) });
            result.Add(371, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H37C24O2N", new[] { 1 }) });
            result.Add(372, new SmallMoleculeCluster[] { new SmallMoleculeCluster("C3O9Na5K2-H", new[] { 1 }) });
            result.Add(373, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H39C24O2N", new[] { 1 }) });
            result.Add(375, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H41C24O2N", new[] { 1 }), new SmallMoleculeCluster("H45C21O4N", new[] { 1 }) });
            result.Add(376, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H40C15ON10", "H40C14CxON10", "H40C13Cx2ON10" }, new[] { 1 }), new SmallMoleculeCluster(new[] { "HC3O9K5", "HC3O9K4Kx" }, new[] { -1, 1 }) });
            // This is the longest variant list. Besides single moves of one C or of the S, it has
            // Cx2 and Cx3 forms and one with Cx and Sx together, all keeping 18 carbons and one
            // sulfur.
            result.Add(379, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] {  "H25C18O4N3S", "H25C17CxO4N3S", "H25C18O4N3Sx", "H25C16Cx2O4N3S", "H25C17CxO4N3Sx", "H25C15Cx3O4N3S"}, new[] { 1 }), new SmallMoleculeCluster("H29C16O9N", new[] { 1 }) });
        }
    }
}
