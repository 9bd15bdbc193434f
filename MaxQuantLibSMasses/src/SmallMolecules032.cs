/*
 * Fills a caller-supplied dictionary with fixed chemical-formula entries. Each integer key maps to
 * an array of SmallMoleculeCluster objects. Each cluster is built from one formula string or a
 * list of variants, plus an array holding -1, 1 or both. The method only adds: it reads nothing
 * back, returns nothing and keeps no state, so the caller owns the dictionary and decides when to
 * call it. Keys here run from 320 to 338 with none repeated, which lets this class and the other
 * SmallMolecules classes in the document fill one shared dictionary.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    internal static class SmallMolecules032
    {
        /// <summary>
        /// Dictionary.Add throws ArgumentException on a key that is already present, so this must
        /// run once per dictionary and before anything else inserts keys 320 to 338. A null result
        /// fails on the first Add.
        /// </summary>
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            result.Add(320, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H28C15O7", new[] { -1 }), new SmallMoleculeCluster("H40C22O", new[] { 1 }) });
            result.Add(321, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H15C10N11O2", new[] { -1 }), new SmallMoleculeCluster("H35C20NO2", new[] { 1 }), new SmallMoleculeCluster("H36C20NP", new[] { 1 }) });
            // The third cluster passes two strings. The second copies the first with one K written
            // as Kx, so K3 becomes K2 plus Kx and the potassium total stays three.
            result.Add(322, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H34C20O3", new[] { 1 }), new SmallMoleculeCluster("H38C21O2", new[] { 1 }), new SmallMoleculeCluster(new[] { "C3O9NaK3H2", "C3O9NaK2KxH2" }, new[] { -1, 1 }) });
            result.Add(323, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H21C12NO9", "H21C11CxNO9", "H21C12NO8Ox" }, new[] { 1 }) });
            result.Add(324, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H28C17O4N2", new[] { -1 }), new SmallMoleculeCluster("H28C22O2", new[] { 1 }), new SmallMoleculeCluster("H40C21O2", new[] { 1 }) });
            result.Add(325, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H47C22N", new[] { 1 }), new SmallMoleculeCluster(new[] { "H35C19NO3", "H35C18CxNO3", "H35C17Cx2NO3" }, new[] { 1 }) });
            result.Add(326, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H26C17O6", new[] { 1 }), new SmallMoleculeCluster("H30C22O2", new[] { 1 }), new SmallMoleculeCluster("H38C20O3", new[] { 1 }), new SmallMoleculeCluster(new[] { "H42C21O2", "H42C20CxO2" }, new[] { 1 }), new SmallMoleculeCluster(new[] { "H42C20ON2", "H42C19CxON2" }, new[] { 1 }), new SmallMoleculeCluster("H30C18O3S", new[] { -1 }) });
            // The metal-salt formulas share C3O9 and each carries six of Na, K or H together:
            // NaK3H2 at 322, Na3K2H here, and H2K4 at 338. Key 338 is 16 above 322, and there one
            // Na has been exchanged for K.
            result.Add(328, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H36C19O4", new[] { -1, 1 }), new SmallMoleculeCluster(new[] { "C3O9Na3K2H", "C3O9Na3KKxH" }, new[] { -1, 1 }) });
            result.Add(329, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H39C19O3N", new[] { 1 }), new SmallMoleculeCluster("H31C21O2N", new[] { 1 }) });
            result.Add(330, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H38C19O4", new[] { -1, 1 }) });
            result.Add(331, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H41C23N", new[] { 1 }), new SmallMoleculeCluster("H33C21O2N", new[] { 1 }) });
            result.Add(332, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H20C13N2O8", new[] { -1 }) });
            result.Add(333, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H39C18O4N", new[] { 1 }) });
            result.Add(334, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H30C20O4", new[] { 1 }), new SmallMoleculeCluster("H30C19N2O3", new[] { -1 }), new SmallMoleculeCluster(new[] { "H18C16N2O4S", "H18C15CxN2O4S", "H18C16N2O4Sx", "H18C14Cx2N2O4S" }, new[] { -1, 1 }), new SmallMoleculeCluster(new[] { "C3O9Na5K", "C2CxO9Na5K", "C3O9Na5Kx" }, new[] { -1, 1 }) });
            result.Add(336, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H28C23O2", new[] { 1 }), new SmallMoleculeCluster("H40C22O2", new[] { 1 }), new SmallMoleculeCluster("H36C21O3", new[] { 1 }) });
            result.Add(337, new SmallMoleculeCluster[] { new SmallMoleculeCluster(new[] { "H43C22NO", "H43C21CxNO", "H43C20Cx2NO" }, new[] { -1, 1 }) });
            result.Add(338, new SmallMoleculeCluster[] { new SmallMoleculeCluster("H38C21O3", new[] { 1 }), new SmallMoleculeCluster("H42C22O2", new[] { 1 }), new SmallMoleculeCluster(new[] { "H2C3O9K4", "H2C3O9K3Kx" }, new[] { -1, 1 }) });
        }
    }
}
