/*
 * Fills a caller-supplied dictionary with small-molecule formula groups under the integer keys 120
 * to 139, one Add call per key, in ascending order. Each key maps to an array of
 * SmallMoleculeCluster objects. Each cluster is built from either one formula string or an array
 * of formula strings, plus an int array holding -1, 1 or both. Keys follow the integer mass of the
 * plain formulas they list: for example, H4C7O2 under 120 gives 4 + 7×12 + 2×16 = 120. The class
 * keeps no state of its own, so everything it produces ends up in the dictionary passed to
 * InitCompositions.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses
{
    /// <summary>
    /// The class has no fields and no static constructor. Its data reaches a caller only through
    /// InitCompositions, and each call builds new cluster arrays.
    /// </summary>
    static class SmallMolecules012
    {
        /// <summary>
        /// result must not be null, or the first Add throws NullReferenceException. Dictionary.Add
        /// throws ArgumentException for a key that is already present. So a dictionary that already
        /// holds any key from 120 to 139, or a second call on the same dictionary, fails partway
        /// through and keeps the keys added before the failing one.
        /// </summary>
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            // A cluster with a single formula uses the one-string constructor. The int array marks
            // which of -1 and 1 apply: H4C6N2O gets both, while H4C7O2 gets only 1. As a trace,
            // HO4NaS sums to 1 + 64 + 23 + 32 = 120.
            result.Add(120, new[] { 
                new SmallMoleculeCluster("HO4NaS",   new[] { -1 }),
                new SmallMoleculeCluster("H4C3OS2",  new[] { -1 }),
                new SmallMoleculeCluster("H4C3O5",   new[] { -1 }),
                new SmallMoleculeCluster("H8C4O4",   new[] { -1 }),
                new SmallMoleculeCluster("H4C7O2",   new[] {  1 }),
                new SmallMoleculeCluster("H4C6N2O",  new[] { -1,  1 }),
                new SmallMoleculeCluster("H8C8O",    new[] { -1,  1 }),
                new SmallMoleculeCluster("H8C7N2",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H12C5O3",  new[] { -1,  1 }),
                new SmallMoleculeCluster("H12C9",    new[] {  1 }),
            });
            // In the two-string cluster, the plain H11C4NO3 comes first and sums to 11 + 48 + 14 +
            // 48 = 121. The second string swaps one C for Cx. As the note under key 124 shows, Cx
            // raises the mass, so this variant is filed under its plain formula's key rather than
            // its own mass.
            result.Add(121, new[] { 
                new SmallMoleculeCluster("H3C5N3O",          new[] { -1 }),
                new SmallMoleculeCluster("H7C7NO",           new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C6N3",           new[] {  1 }),
                new SmallMoleculeCluster("H7C3NO2S",         new[] {  1 }),
                new SmallMoleculeCluster(new[] { "H11C4NO3", "H11C3CxNO3" },   new[] { -1,  1 }),
                new SmallMoleculeCluster("H11C8N",           new[] {  1 }),
            });
            // The four-string cluster starts with plain CO3KNa, which sums to 12 + 48 + 39 + 23 =
            // 122. Each later string replaces exactly one atom with its x form (Kx, Ox or Cx). In
            // the multi-string clusters here, the plain formula comes first and the substituted
            // forms follow.
            result.Add(122, new[] { 
                new SmallMoleculeCluster("H6C3O3S",   new[] { -1 }),
                new SmallMoleculeCluster(new[] { "CO3KNa", "CO3KxNa", "CO2OxKNa", "CxO3KNa" },  new[] {  1 }),
                new SmallMoleculeCluster("H6C2N2O4",  new[] {  1 }),
                new SmallMoleculeCluster(new[] { "H6C7O2", "H6C6CxO2" },      new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H6C6N2O", "H6C5CxN2O" },      new[] { -1,  1 }),
                new SmallMoleculeCluster("H10C8O",    new[] { -1,  1 }),
                new SmallMoleculeCluster("H10C7N2",   new[] {  1 }),
                new SmallMoleculeCluster("H14C9",     new[] {  1 }),
            });
            // H13C8N sums to 13 + 96 + 14 = 123 and is listed only for 1. H5C5N3O is listed only
            // for -1.
            result.Add(123, new[] { 
                new SmallMoleculeCluster("H5C6NO2",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H5C5N3O",   new[] { -1 }),
                new SmallMoleculeCluster("H9C7NO",    new[] { -1,  1 }),
                new SmallMoleculeCluster("H9C6N3",    new[] { -1,  1 }),
                new SmallMoleculeCluster("H13C8N",    new[] {  1 }),
            });
            // The first formula here is H6C6N2O (listed at 122) with two of its carbons as Cx,
            // which brings it to 124.
            result.Add(124, new[] { 
                new SmallMoleculeCluster("H6C4Cx2N2O",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H8C3OS2",      new[] { -1 }),
                new SmallMoleculeCluster("H5C2O4P",      new[] {  1 }),
                new SmallMoleculeCluster("H4C6O3",       new[] { -1 }),
                new SmallMoleculeCluster(new[] { "H2CO4Na2", "H2CxO4Na2", "H2CO3OxNa2" },      new[] { -1 }),
                new SmallMoleculeCluster("H8C3O3S",      new[] { -1 }),
                new SmallMoleculeCluster("H4C5N2O2",     new[] { -1 }),
                new SmallMoleculeCluster("H8C7O2",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H8C6N2O",      new[] { -1,  1 }),
                new SmallMoleculeCluster("H12C8O",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H12C7N2",      new[] { -1,  1 }),
                new SmallMoleculeCluster("H16C9",        new[] {  1 }),
            });
            // The H7C2NO3S cluster swaps one C, O or S for its x form, one substitution per
            // string. H4C3O3NNa sums to 4 + 36 + 48 + 14 + 23 = 125 and places N after O. The
            // strings therefore do not follow one fixed element order.
            result.Add(125, new[] { 
                new SmallMoleculeCluster(new[] { "H4C3O3NNa", "H4C2CxO3NNa" },     new[] { -1 }),
                new SmallMoleculeCluster("HCO5S",        new[] { -1 }),
                new SmallMoleculeCluster(new[] { "H7C2NO3S", "H7CCxNO3S", "H7C2NO2OxS", "H7C2NO3Sx" },   new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C6NO2",      new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C5N3O",      new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C4N5",       new[] {  1 }),
                new SmallMoleculeCluster("H11C7NO",      new[] { -1,  1 }),
                new SmallMoleculeCluster("H11C6N3",      new[] { -1 }),
                new SmallMoleculeCluster("H15C8N",       new[] {  1 }),
            });
            // The second cluster mixes single swaps (C4Cx, NNx, OOx) with double ones. C3Cx2
            // replaces two carbons, and C4CxNNx replaces one carbon and one nitrogen. H6C3N6 sums
            // to 6 + 36 + 84 = 126.
            result.Add(126, new[] { 
                new SmallMoleculeCluster(new[] { "H6C6O3", "H6C5CxO3" },       new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H6C5N2O2", "H6C4CxN2O2", "H6C5NNxO2", "H6C3Cx2N2O2", "H6C4CxNNxO2", "H6C5N2OOx" },    new[] { -1,  1 }),
                new SmallMoleculeCluster("H6C4N4O",      new[] {  1 }),
                new SmallMoleculeCluster("H6C3N6",       new[] {  1 }),
                new SmallMoleculeCluster("H10C7O2",      new[] { -1,  1 }),
                new SmallMoleculeCluster("H10C6N2O",     new[] { -1,  1 }),
                new SmallMoleculeCluster("H10C5N4",      new[] {  1 }),
                new SmallMoleculeCluster("H14C8O",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H14C7N2",      new[] {  1 }),
            });
            // Each cluster here has a single formula. H7C10 sums to 7 + 120 = 127, and H9C6NS to 9
            // + 72 + 14 + 32 = 127.
            result.Add(127, new[] { 
                new SmallMoleculeCluster("H5C4N3O2",      new[] { -1 }),
                new SmallMoleculeCluster("H5C3N5O",       new[] {  1 }),
                new SmallMoleculeCluster("H9C6NS",        new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C10",         new[] {  1 }),
                new SmallMoleculeCluster("H9C6NO2",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H9C5N3O",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H13C7NO",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H17C8N",        new[] {  1 }),
            });
            // In CO3Na3-H, the trailing -H removes one hydrogen. CO3Na3 sums to 12 + 48 + 69 =
            // 129, and taking off H leaves 128; the Cx and Ox variants keep the same suffix. For
            // the chlorine entries, H5C2O4Cl sums to 5 + 24 + 64 + 35 = 128.
            result.Add(128, new[] { 
                new SmallMoleculeCluster("H5C2O4Cl",      new[] { -1 }),
                new SmallMoleculeCluster("H5C6OCl",       new[] { -1 }),
                new SmallMoleculeCluster("H4C4N2O3",      new[] { -1 }),
                new SmallMoleculeCluster("H4C5O4",        new[] {  1 }),
                new SmallMoleculeCluster("H8C6O3",        new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H8C5N2O2", "H8C4CxN2O2" },      new[] { -1,  1 }),
                new SmallMoleculeCluster("H8C10",         new[] {  1 }),
                new SmallMoleculeCluster("H12C7O2",       new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H12C6N2O", "H12C5CxN2O" },      new[] {  1 }),
                new SmallMoleculeCluster("H16C8O",        new[] { -1,  1 }),
                new SmallMoleculeCluster("H16C7N2",       new[] {  1 }),
                new SmallMoleculeCluster(new[] { "CO3Na3-H", "CxO3Na3-H", "CO2OxNa3-H" },       new[] {  1 }),
            });
            // The H7C5NO3 cluster lists one, two and three carbon swaps (C4Cx, C3Cx2, C2Cx3) after
            // the plain formula. H19C8N sums to 19 + 96 + 14 = 129 and is listed only for 1.
            result.Add(129, new[] { 
                new SmallMoleculeCluster("H3C3N3O3",          new[] { -1 }),
                new SmallMoleculeCluster(new[] { "H7C5NO3", "H7C4CxNO3", "H7C3Cx2NO3", "H7C2Cx3NO3" },       new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C5NOS",           new[] {  1 }),
                new SmallMoleculeCluster("H7C9N",             new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H11C6NO2", "H11C5CxNO2" },        new[] { -1,  1 }),
                new SmallMoleculeCluster("H11C5N3O",          new[] {  1 }),
                new SmallMoleculeCluster("H11C6NS",           new[] { -1 }),
                new SmallMoleculeCluster("H15C7NO",           new[] { -1,  1 }),
                new SmallMoleculeCluster("H19C8N",            new[] {  1 }),
            });
            // This is the longest group in the method, with fourteen clusters, all of them
            // single-string. H4C2O2Cl2 sums to 4 + 24 + 32 + 70 = 130. H18C8O is the one entry
            // listed only for -1.
            result.Add(130, new[] { 
                new SmallMoleculeCluster("H4C2O2Cl2",     new[] {  1 }),
                new SmallMoleculeCluster("H6C5O4",        new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C5N2Cl",      new[] {  1 }),
                new SmallMoleculeCluster("H6C9O",         new[] {  1 }),
                new SmallMoleculeCluster("H10C2O6",       new[] {  1 }),
                new SmallMoleculeCluster("H6C8N2",        new[] {  1 }),
                new SmallMoleculeCluster("H10C5N2S",      new[] {  1 }),
                new SmallMoleculeCluster("H10C6O3",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H10C5N2O2",     new[] { -1,  1 }),
                new SmallMoleculeCluster("H10C10",        new[] {  1 }),
                new SmallMoleculeCluster("H14C7S",        new[] {  1 }),
                new SmallMoleculeCluster("H14C7O2",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H14C6N2O",      new[] { -1,  1 }),
                new SmallMoleculeCluster("H18C8O",        new[] { -1 }),
            });
            // The H13C6NO2 cluster swaps C, N or O once each for its x form. H5C7N3 sums to 5 + 84
            // + 42 = 131 and is listed only for -1.
            result.Add(131, new[] { 
                new SmallMoleculeCluster("H5C4NO4",       new[] { -1 }),
                new SmallMoleculeCluster("H5C7N3",        new[] { -1 }),
                new SmallMoleculeCluster("H9C5NOS",       new[] {  1 }),
                new SmallMoleculeCluster(new[] { "H9C5NO3", "H9C4CxNO3" },     new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H9C4N3O2", "H9C3CxN3O2", "H9C4N2NxO2" },   new[] {  1 }),
                new SmallMoleculeCluster("H9C9N",         new[] {  1 }),
                new SmallMoleculeCluster(new[] { "H13C6NO2", "H13C5CxNO2", "H13C6NxO2", "H13C6NOOx" },   new[] { -1,  1 }),
            });
            // Fluorine and phosphorus appear here. HC3F5 sums to 1 + 36 + 95 = 132, and H17C7P to
            // 17 + 84 + 31 = 132.
            result.Add(132, new[] { 
                new SmallMoleculeCluster("H4C3N2S2",      new[] { -1 }),
                new SmallMoleculeCluster("HC3F5",         new[] { -1 }),
                new SmallMoleculeCluster("H4C4O5",        new[] { -1 }),
                new SmallMoleculeCluster("H8C5O4",        new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H8C5O2S", "H8C4CxO2S" },       new[] {  1 }),
                new SmallMoleculeCluster("H8C9O",         new[] {  1 }),
                new SmallMoleculeCluster("H8C8N2",        new[] {  1 }),
                new SmallMoleculeCluster("H8C4N2O3",      new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H12C5N2S", "H12C4CxN2S" },     new[] {  1 }),
                new SmallMoleculeCluster("H12C6O3",       new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H12C5N2O2", "H12C4CxN2O2" },     new[] { -1,  1 }),
                new SmallMoleculeCluster("H16C6N2O",      new[] {  1 }),
                new SmallMoleculeCluster("H17C7P",        new[] { -1 }),
                new SmallMoleculeCluster("H12C10",        new[] {  1 }),
            });
            // H7C4NO4 sums to 7 + 48 + 14 + 64 = 133. Its variants replace one C with Cx or one O
            // with Ox.
            result.Add(133, new[] { 
                new SmallMoleculeCluster("H7C4NO2S",      new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H7C4NO4", "H7C3CxNO4", "H7C4NO3Ox" },    new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C8NO",        new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C7N3",        new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H11C5NO3", "H11C4CxNO3" },     new[] { -1,  1 }),
                new SmallMoleculeCluster("H11C9N",        new[] {  1 }),
                new SmallMoleculeCluster("H15C6NO2",      new[] { -1,  1 }),
            });
            // The first cluster raises the Cx count from one to four until Cx4 replaces all four
            // carbons of H6C4O5, which sums to 6 + 48 + 80 = 134. That cluster is listed only for
            // -1.
            result.Add(134, new[] { 
                new SmallMoleculeCluster(new[] { "H6C4O5", "H6C3CxO5", "H6C2Cx2O5", "H6CCx3O5", "H6Cx4O5" },     new[] { -1 }),
                new SmallMoleculeCluster("H6C6N4",        new[] { -1 }),
                new SmallMoleculeCluster("H6C8O2",        new[] {  1 }),
                new SmallMoleculeCluster("H6C7N2O",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H10C5O4",       new[] {  1 }),
                new SmallMoleculeCluster("H10C5O2S",      new[] { -1 }),
                new SmallMoleculeCluster("H10C9O",        new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H14C6O3", "H14C5CxO3" },      new[] { -1,  1 }),
                new SmallMoleculeCluster("H14C10",        new[] {  1 }),
            });
            // The H5C5N5 cluster holds seven strings, including an Hx swap and pairs such as
            // C4CxN4Nx and N3Nx2. The plain form sums to 5 + 60 + 70 = 135.
            result.Add(135, new[] { 
                new SmallMoleculeCluster("H5C7NS",        new[] { -1,  1 }),
                new SmallMoleculeCluster("H5C7NO2",       new[] { -1,  1 }),
                new SmallMoleculeCluster("H9C4NO2S",      new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H5C5N5", "H4HxC5N5", "H5C4CxN5", "H5C5N4Nx", "H5C3Cx2N5", "H5C4CxN4Nx", "H5C5N3Nx2" },   new[] { -1,  1 }),
                new SmallMoleculeCluster("H5C6N3O",       new[] { -1 }),
                new SmallMoleculeCluster(new[] { "H9C8NO", "H9C7CxNO" },       new[] { -1,  1 }),
                new SmallMoleculeCluster("H13C9N",        new[] {  1 }),
                new SmallMoleculeCluster("H13C5NO3",      new[] { -1 }),
            });
            // H5C4O3Cl sums to 5 + 48 + 48 + 35 = 136 and is listed only for -1. The three
            // two-string clusters each add a single Cx variant.
            result.Add(136, new[] { 
                new SmallMoleculeCluster("H5C4O3Cl",      new[] { -1 }),
                new SmallMoleculeCluster("H8C4O5",        new[] { -1 }),
                new SmallMoleculeCluster("H4C6N2O2",      new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H4C5N4O", "H4C4CxN4O" },       new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H8C8O2", "H8C7CxO2" },        new[] { -1,  1 }),
                new SmallMoleculeCluster(new[] { "H8C7N2O", "H8C6CxN2O" },       new[] { -1,  1 }),
                new SmallMoleculeCluster("H12C9O",        new[] { -1,  1 }),
                new SmallMoleculeCluster("H12C8N2",       new[] {  1 }),
                new SmallMoleculeCluster("H16C10",        new[] {  1 }),
            });
            // This group holds four clusters. H15C9N sums to 15 + 108 + 14 = 137, has one Cx
            // variant and is listed only for 1.
            result.Add(137, new[] { 
                new SmallMoleculeCluster("H7C7NO2",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H7C6N3O",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H11C8NO",   new[] { -1,  1 }),                
                new SmallMoleculeCluster(new[] { "H15C9N", "H15C8CxN"},  new[] {  1 }),
            });
            // CO3K2 sums to 12 + 48 + 78 = 138, and its second string replaces one K with Kx.
            // H2C6O4 sums to 2 + 72 + 64 = 138 and is listed only for 1.
            result.Add(138, new[] { 
                new SmallMoleculeCluster("H2C6O4",    new[] {  1 }),
                new SmallMoleculeCluster("H6C7O3",    new[] { -1,  1 }),
                new SmallMoleculeCluster("H6C6N2O2",  new[] { -1,  1 }),
                new SmallMoleculeCluster("H6C5N4O",   new[] { -1 }),
                new SmallMoleculeCluster("H10C8O2",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H10C6N4",   new[] {  1 }),
                new SmallMoleculeCluster("H10C7N2O",  new[] { -1,  1 }),
                new SmallMoleculeCluster("H14C9O",    new[] { -1,  1 }),
                new SmallMoleculeCluster("H14C8N2",   new[] {  1 }),
                new SmallMoleculeCluster("H18C10",    new[] {  1 }),
                new SmallMoleculeCluster(new[] { "CO3K2", "CO3KKx" },   new[] {  1 }),
            });
            // This is the last key: once it is added, the method returns having added twenty keys,
            // from 120 to 139. H5C3N7 sums to 5 + 36 + 98 = 139 and is listed only for 1.
            result.Add(139, new[] { 
                new SmallMoleculeCluster("H5C6NO3",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H5C5N3O2",  new[] { -1,  1 }),
                new SmallMoleculeCluster("H9C7NS",    new[] { -1 }),
                new SmallMoleculeCluster("H9C7NO2",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H9C6N3O",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H5C3N7",    new[] {  1 }),
                new SmallMoleculeCluster("H13C8NO",   new[] { -1,  1 }),
                new SmallMoleculeCluster("H17C9N",    new[] {  1 }),
            });
        }
    }
}
