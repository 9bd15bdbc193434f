/*
 * Adds the fixed formula entries from 452 up to 974 to the caller's dictionary. Unlike the other
 * classes in the document, its keys are sparse and span far more than twenty values. Still, none
 * repeats and none falls in another class's range.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules044
    {
        /// <summary>
        /// Like its siblings, this must be called once per dictionary, since Dictionary.Add throws
        /// on a repeated key.
        /// </summary>
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            result.Add(452, new SmallMoleculeCluster[] { new SmallMoleculeCluster("C3O9K7-H", new[] { 1 }) });
            result.Add(465, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H32C15N9O6P", new[] { 1 }) });
            result.Add(484, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H25C15O5N12P", "H25C14CxO5N12P", "H25C15O4OxN12P" }, new[] { 1 }), new SmallMoleculeCluster(new[] { "H28C20O10N4", "H28C19CxO10N4", "H28C20O9OxN4" }, new[] { -1 }) });
            // The sodium entries form a ladder 68 apart: 362 H4C5O10Na6, 430, 498 here, then 566
            // and so on up to 974. Each step adds one H, one C, one Na and two O to the formula.
            result.Add(498, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H6C7O14Na8", "H6C6CxO14Na8", "H6C7O13OxNa8" }, new[] { 1 }) });
            result.Add(507, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H16C10N5O13P3", "H16C9CxN5O13P3" }, new[] { -1 }) });
            // The 509 list has no string without Ox. Both strings are 507's formula with one O
            // moved to Ox, and the second also moves one C to Cx.
            result.Add(509, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H16C10N5O12OxP3", "H16C9CxN5O12OxP3" }, new[] { -1 }) });
            result.Add(561, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H39C22O8N7S", new[] { 1 }) });
            result.Add(566, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H7C8O16Na9", "H7C7CxO16Na9", "H7C8O15OxNa9" }, new[] { 1 }) });
            result.Add(612, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H32C20N6O12S2", new[] { -1 }) });
            // This list moves one C, one O, or both, keeping 12 carbons and 6 oxygens. The F12
            // count is the same in every variant.
            result.Add(621, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H18C12F12N3O6P3", "H18C11CxF12N3O6P3", "H18C12F12N3O5OxP3", "H18C11CxF12N3O5OxP3" }, new[] { 1 }) });
            result.Add(634, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H8C9O18Na10", "H8C8CxO18Na10", "H8C9O17OxNa10" }, new[] { 1 }) });
            result.Add(653, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H40C21N19O4P", new[] { 1 }) });
            result.Add(663, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H27C21N7O14P2", new[] { 1 }) });
            result.Add(702, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H9C10O20Na11", "H9C9CxO20Na11", "H9C10O19OxNa11" }, new[] { 1 }) });
            result.Add(743, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H28C21N7O17P3", new[] { 1 }) });
            result.Add(770, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H10C11O22Na12", "H10C10CxO22Na12", "H10C11O21OxNa12" }, new[] { 1 }) });
            // Variants of the 809 formula move one C or one O only, while 823 and 867 below get a
            // single string each.
            result.Add(809, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H38C23N7O17P3S", "H38C22CxN7O17P3S", "H38C23N7O16OxP3S" }, new[] { 1 }) });
            result.Add(823, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H40C24N7O17P3S", new[] { 1 }) });
            result.Add(838, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H11C12O24Na13", "H11C11CxO24Na13", "H11C12O23OxNa13" }, new[] { 1 }) });
            result.Add(867, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H40C25N7O19P3S", new[] { 1 }) });
            result.Add(906, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H12C13O26Na14", "H12C12CxO26Na14", "H12C13O25OxNa14" }, new[] { 1 }) });
            result.Add(974, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H13C14O28Na15", "H13C13CxO28Na15", "H13C14O27OxNa15" }, new[] { 1 }) });
        }
    }
}
