/*
 * Fills a caller-supplied lookup table with candidate elemental formulas grouped under the integer
 * keys 140 through 159. Each formula's integer mass sum equals its key: for example, under 140,
 * H2O5NaCl gives 2 + 80 + 23 + 35 = 140. Every key gets an array of SmallMoleculeCluster entries.
 * Each entry pairs one formula, or a set of variant spellings of it, with a short integer list
 * drawn from -1 and 1. The only state is the dictionary passed in, which the single method adds to
 * in ascending key order.
 */
namespace MaxQuantLibS.Masses
{
    using System.Collections.Generic;

    /// <summary>
    /// Holds only one static initializer and keeps no fields of its own. The caller owns the
    /// dictionary, so this class has no lifetime or caching concerns.
    /// </summary>
    internal static class SmallMolecules014
    {
        /// <summary>
        /// Adds twenty entries, one per key from 140 to 159, with result.Add. Dictionary.Add throws
        /// ArgumentException when a key already exists, so this must run at most once per
        /// dictionary. It must also run against a dictionary that no other code has given any of
        /// these keys. If it fails partway, the keys added before the failure stay in the
        /// dictionary. A null result throws on the first Add. Within each array, entries are not
        /// strictly sorted by formula, so code reading them should not rely on their position.
        /// </summary>
        internal static void InitCompositions(Dictionary<int, SmallMoleculeCluster[]> result)
        {
            // Key 140: H16C9O sums 16 + 108 + 16 = 140, and H12C6N4 sums 12 + 72 + 56 = 140. The
            // two-spelling entry keeps seven carbons in total, split as C7 or as C6 plus one Cx.
            result.Add(140, new[] {
                new SmallMoleculeCluster("H2O5NaCl", new[] { -1 }),
                new SmallMoleculeCluster("H4C5N2O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C7OS", new[] { -1 }),
                new SmallMoleculeCluster(new[] { "H8C7O3", "H8C6CxO3" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C6N2O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C8O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C7N2O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C6N4", new[] { 1 }),
                new SmallMoleculeCluster("H16C9O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H16C8N2", new[] { 1 })
            });
            // Key 141: H19C9N gives 19 + 108 + 14 = 141, and H3C5NO4 gives 3 + 60 + 14 + 64 = 141.
            // Some entries here carry only 1 in their integer list, while others carry both -1 and
            // 1.
            result.Add(141, new[] {
                new SmallMoleculeCluster("H3C5NO4", new[] { -1 }),
                new SmallMoleculeCluster("H7C6NO3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H7C6NOS", new[] { 1 }),
                new SmallMoleculeCluster("H7C5N3O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H11C7NO2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H11C6N3O", new[] { 1 }),
                new SmallMoleculeCluster("H15C8NO", new[] { 1 }),
                new SmallMoleculeCluster("H19C9N", new[] { 1 })
            });
            // Key 142: H7C7OCl sums 7 + 84 + 16 + 35 = 142, and H10C11 sums 10 + 132 = 142. The
            // final entry gives H18C8N2 a second spelling that moves one carbon to Cx while
            // keeping the other atom counts.
            result.Add(142, new[] {
                new SmallMoleculeCluster("H2C4N2O4", new[] { -1 }),
                new SmallMoleculeCluster("H7C7OCl", new[] { -1 }),
                new SmallMoleculeCluster("H6C6O4", new[] { -1 }),
                new SmallMoleculeCluster("H6C6O2S", new[] { -1 }),
                new SmallMoleculeCluster("H2C7N4", new[] { -1 }),
                new SmallMoleculeCluster("H6C5N2O3", new[] { -1 }),
                new SmallMoleculeCluster("H10C7O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C6N2O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C11", new[] { 1 }),
                new SmallMoleculeCluster("H14C8O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H14C7N2O", new[] { 1 }),
                new SmallMoleculeCluster("H18C9O", new[] { -1 }),
                new SmallMoleculeCluster(new[] { "H18C8N2", "H18C7CxN2" }, new[] { 1 })
            });
            // Key 143: H5C8N3 gives 5 + 96 + 42 = 143. In the two-spelling sulfur entry, H9C6NOS
            // and H9C5CxNOS differ only in one carbon written as Cx.
            result.Add(143, new[] {
                new SmallMoleculeCluster("H5C5NO4", new[] { -1 }),
                new SmallMoleculeCluster("H5C8N3", new[] { -1 }),
                new SmallMoleculeCluster("H9C6NO3", new[] { -1, 1 }),
                new SmallMoleculeCluster(new[] { "H9C6NOS", "H9C5CxNOS" }, new[] { 1 }),
                new SmallMoleculeCluster("H9C5N3O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H9C10N", new[] { 1 }),
                new SmallMoleculeCluster("H13C7NO2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H17C8NO", new[] { 1 }),
                new SmallMoleculeCluster("H21C9N", new[] { 1 })
            });
            // Key 144 holds sixteen entries, including chlorine and sodium formulas. For example,
            // H2C2OSCl2 gives 2 + 24 + 16 + 32 + 70 = 144, and H5C7O2Na gives 5 + 84 + 32 + 23 =
            // 144.
            result.Add(144, new[] {
                new SmallMoleculeCluster("H4C4N2O2S", new[] { -1 }),
                new SmallMoleculeCluster("H7C4F3S", new[] { -1 }),
                new SmallMoleculeCluster("H2C2OSCl2", new[] { 1 }),
                new SmallMoleculeCluster("H6C3O2Cl2", new[] { 1 }),
                new SmallMoleculeCluster("H5C7O2Na", new[] { 1 }),
                new SmallMoleculeCluster(new[] { "H8C6O4", "H8C5CxO4" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C5N2O3", new[] { -1 }),
                new SmallMoleculeCluster("H8C10O", new[] { 1 }),
                new SmallMoleculeCluster("H8C9N2", new[] { 1 }),
                new SmallMoleculeCluster("H12C7O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C7OS", new[] { -1 }),
                new SmallMoleculeCluster("H12C6N2O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C11", new[] { 1 }),
                new SmallMoleculeCluster("H16C8O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H16C7N2O", new[] { 1 }),
                new SmallMoleculeCluster("H20C8N2", new[] { 1 })
            });
            // Key 145: H3C6N5 sums 3 + 72 + 70 = 145, and H7C5NO2S sums 7 + 60 + 14 + 32 + 32 =
            // 145. The H7C9NO entry has a variant with one carbon written as Cx.
            result.Add(145, new[] {
                new SmallMoleculeCluster("H7C5NO2S", new[] { 1 }),
                new SmallMoleculeCluster("H3C6N5", new[] { 1 }),
                new SmallMoleculeCluster("H7C5NO4", new[] { 1 }),
                new SmallMoleculeCluster(new[] { "H7C9NO", "H7C8CxNO" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H7C8N3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H11C6NOS", new[] { 1 }),
                new SmallMoleculeCluster("H11C5N3O2", new[] { 1 }),
                new SmallMoleculeCluster("H11C6NO3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H15C7NO2", new[] { 1 }),
                new SmallMoleculeCluster("H19C8NO", new[] { 1 }),
                new SmallMoleculeCluster("H19C7N3", new[] { 1 })
            });
            // Key 146 has the longest variant lists in this method. For H6C5O5, the spellings step
            // carbon from C5 down to Cx5, keeping five carbons in total. The H10C5N2O3 entry also
            // swaps single O, H or N atoms for Ox, Hx or Nx. H6C9O2 sums 6 + 108 + 32 = 146.
            result.Add(146, new[] {
                new SmallMoleculeCluster("H6C9O2", new[] { 1 }),
                new SmallMoleculeCluster(new[] { "H6C5O5", "H6C4CxO5", "H6C3Cx2O5", "H6C2Cx3O5", "H6CCx4O5", "H6Cx5O5" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H6C4N2O4", new[] { -1 }),
                new SmallMoleculeCluster("H6C8N2O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H6C4N2O2S", new[] { 1 }),
                new SmallMoleculeCluster("H10C6O4", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C6O2S", new[] { -1 }),
                new SmallMoleculeCluster("H8C9NO", new[] { 1 }),
                new SmallMoleculeCluster(new[] { "H10C5N2O3", "H10C4CxN2O3", "H10C3Cx2N2O3", "H10C5N2O2Ox", "H10C2Cx3N2O3", "H10CCx4N2O3", "H10Cx5N2O3", "H9HxCx5N2O3", "H10Cx5NNxO3" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C10O", new[] { 1 }),
                new SmallMoleculeCluster("H10C9N2", new[] { 1 }),
                new SmallMoleculeCluster("H14C7O3", new[] { -1, 1 }),
                new SmallMoleculeCluster(new[] { "H14C6N2O2", "H14C5CxN2O2", "H14C6NNxO2" }, new[] { 1 }),
                new SmallMoleculeCluster("H14C11", new[] { 1 }),
                new SmallMoleculeCluster("H18C8O2", new[] { 1 }),
                new SmallMoleculeCluster(new[] { "H3C2O6Na", "H3CCxO6Na", "H3CCxO6Na", "H3C2O5OxNa" }, new[] { -1, 1 })
            });
            // Key 147: the H9C5NO4 entry lists eight spellings, combining carbon swaps with one
            // oxygen written as Ox. H5C8NO2 sums 5 + 96 + 14 + 32 = 147.
            result.Add(147, new[] {
                new SmallMoleculeCluster("H5C8NO2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H5C7N3O", new[] { -1 }),
                new SmallMoleculeCluster("H9C5NO2S", new[] { -1, 1 }),
                new SmallMoleculeCluster(new[] { "H9C5NO4", "H9C4CxNO4", "H9C3Cx2NO4", "H9C2Cx3NO4", "H9CCx4NO4", "H9Cx5NO4", "H9C5NO3Ox", "H9Cx5NO3Ox" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H9C9NO", new[] { -1, 1 }),
                new SmallMoleculeCluster("H9C8N3", new[] { -1 }),
                new SmallMoleculeCluster("H13C6NO3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H13C10N", new[] { 1 }),
                new SmallMoleculeCluster("H17C7NO2", new[] { 1 })
            });
            // Key 148: H5C7N2P sums 5 + 84 + 28 + 31 = 148, and H8C9S sums 8 + 108 + 32 = 148. The
            // H8C5O5 entry repeats the six-step carbon pattern that key 146 uses for H6C5O5.
            result.Add(148, new[] {
                new SmallMoleculeCluster("H4C7N2O2", new[] { -1 }),
                new SmallMoleculeCluster(new[] { "H4C8O3", "H4C7CxO3" }, new[] { 1 }),
                new SmallMoleculeCluster("H5C7N2P", new[] { 1 }),
                new SmallMoleculeCluster("H8C9S", new[] { 1 }),
                new SmallMoleculeCluster(new[] { "H8C5O5", "H8C4CxO5", "H8C3Cx2O5", "H8C2Cx3O5", "H8CCx4O5", "H8Cx5O5" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C5O3S", new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C9O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C8N2O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C6O4", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C5N2OS", new[] { 1 }),
                new SmallMoleculeCluster("H12C10O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H16C7O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H16C6N2O2", new[] { 1 }),
                new SmallMoleculeCluster("H16C11", new[] { 1 })
            });
            // Key 149: the H11C5NO2S entry mixes Cx, Ox and Sx spellings, including one with both
            // Cx and Sx. H7C4NO3S sums 7 + 48 + 14 + 48 + 32 = 149.
            result.Add(149, new[] {
                new SmallMoleculeCluster("H7C4NO3S", new[] { -1 }),
                new SmallMoleculeCluster("H7C8NO2", new[] { -1, 1 }),
                new SmallMoleculeCluster(new[] { "H11C5NO2S", "H11C4CxNO2S", "H11C5NOOxS", "H11C5NO2Sx", "H11C4CxNO2Sx" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H11C5NO4", new[] { 1 }),
                new SmallMoleculeCluster("H7C6N5", new[] { -1, 1 }),
                new SmallMoleculeCluster("H7C7N3O", new[] { -1 }),
                new SmallMoleculeCluster("H11C9NO", new[] { -1, 1 }),
                new SmallMoleculeCluster("H15C6NO3", new[] { 1 }),
                new SmallMoleculeCluster("H15C10N", new[] { 1 })
            });
            // Key 150 holds fifteen entries, each a single spelling. For example, H4C4N2Cl2 gives
            // 4 + 48 + 28 + 70 = 150, and H14C6S2 gives 14 + 72 + 64 = 150.
            result.Add(150, new[] {
                new SmallMoleculeCluster("H4C4N2Cl2", new[] { -1 }),
                new SmallMoleculeCluster("H7C5O3Cl", new[] { -1 }),
                new SmallMoleculeCluster("H6C4O6", new[] { -1 }),
                new SmallMoleculeCluster("H6C8O3", new[] { -1 }),
                new SmallMoleculeCluster("H6C7N2O2", new[] { -1 }),
                new SmallMoleculeCluster("H6C6N4O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C9O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C9S", new[] { -1 }),
                new SmallMoleculeCluster("H10C5O5", new[] { -1 }),
                new SmallMoleculeCluster("H10C8N2O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H14C6O4", new[] { -1, 1 }),
                new SmallMoleculeCluster("H14C10O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H14C9N2", new[] { 1 }),
                new SmallMoleculeCluster("H14C6S2", new[] { -1 }),
                new SmallMoleculeCluster("H18C11", new[] { 1 })
            });
            // Key 151: H7C12 contains no nitrogen and sums 7 + 144 = 151. H5C5N5O sums 5 + 60 + 70
            // + 16 = 151.
            result.Add(151, new[] {
                new SmallMoleculeCluster("H5C7NO3", new[] { 1 }),
                new SmallMoleculeCluster("H5C7NOS", new[] { -1 }),
                new SmallMoleculeCluster("H7C12", new[] { -1 }),
                new SmallMoleculeCluster("H5C5N5O", new[] { 1 }),
                new SmallMoleculeCluster(new[] { "H9C8NO2", "H9C7CxNO2" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H9C7N3O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H13C5NO4", new[] { 1 }),
                new SmallMoleculeCluster("H13C9NO", new[] { -1, 1 }),
                new SmallMoleculeCluster("H17C10N", new[] { 1 })
            });
            // Key 152: H12C4N2S2 gives 12 + 48 + 28 + 64 = 152, and H8C3N2O3S gives 8 + 36 + 28 +
            // 48 + 32 = 152. Every entry here has a single spelling.
            result.Add(152, new[] {
                new SmallMoleculeCluster("H8C3N2O3S", new[] { 1 }),
                new SmallMoleculeCluster("H4C6N2O3", new[] { -1 }),
                new SmallMoleculeCluster("H8C4O2S2", new[] { -1 }),
                new SmallMoleculeCluster("H8C4O4S", new[] { -1 }),
                new SmallMoleculeCluster("H6C7NO3", new[] { 1 }),
                new SmallMoleculeCluster("H12C4N2S2", new[] { 1 }),
                new SmallMoleculeCluster("H8C8O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C7N2O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C9O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C5O5", new[] { -1 }),
                new SmallMoleculeCluster("H12C8N2O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H16C10O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H16C9N2", new[] { 1 })
            });
            // Key 153: H12C5NO2Cl sums 12 + 60 + 14 + 32 + 35 = 153, and H11C8NS sums 11 + 96 + 14
            // + 32 = 153.
            result.Add(153, new[] {
                new SmallMoleculeCluster("H7C7NO3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H7C6N3O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C5NO2Cl", new[] { -1 }),
                new SmallMoleculeCluster("H11C8NS", new[] { -1, 1 }),
                new SmallMoleculeCluster("H11C8NO2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H11C7N3O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H15C9NO", new[] { -1, 1 }),
                new SmallMoleculeCluster("H15C8N3", new[] { 1 }),
                new SmallMoleculeCluster("H19C10N", new[] { 1 })
            });
            // Key 154: H5C5O2F3 gives 5 + 60 + 32 + 57 = 154, and H11C4O4P gives 11 + 48 + 64 + 31
            // = 154.
            result.Add(154, new[] {
                new SmallMoleculeCluster("H5C5O2F3", new[] { -1 }),
                new SmallMoleculeCluster("H6C7O4", new[] { -1 }),
                new SmallMoleculeCluster("H6C6N2O3", new[] { -1 }),
                new SmallMoleculeCluster("H11C4O4P", new[] { 1 }),
                new SmallMoleculeCluster("H6C5N4O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C8O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C8OS", new[] { -1 }),
                new SmallMoleculeCluster("H10C7N2O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C12", new[] { 1 }),
                new SmallMoleculeCluster("H14C9O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H14C8N2O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H18C10O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H18C9N2", new[] { 1 })
            });
            // Key 155: H9C3NO6 sums 9 + 36 + 14 + 96 = 155. The H9C6N3O2 entry has three
            // alternates, each moving a single C, N or O atom to its x form.
            result.Add(155, new[] {
                new SmallMoleculeCluster("H5C6NO4", new[] { -1 }),
                new SmallMoleculeCluster("H5C5N3O3", new[] { -1 }),
                new SmallMoleculeCluster("H9C3NO6", new[] { 1 }),
                new SmallMoleculeCluster("H9C7NO3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H9C7NOS", new[] { -1 }),
                new SmallMoleculeCluster(new[] { "H9C6N3O2", "H9C5CxN3O2", "H9C6N2NxO2", "H9C6N3OOx" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H9C11N", new[] { 1 }),
                new SmallMoleculeCluster("H13C8NO2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H17C9NO", new[] { -1, 1 }),
                new SmallMoleculeCluster("H17C8N3", new[] { 1 }),
                new SmallMoleculeCluster("H21C10N", new[] { 1 })
            });
            // Key 156: H8C10N2 gives 8 + 120 + 28 = 156, and H20C10O gives 20 + 120 + 16 = 156.
            result.Add(156, new[] {
                new SmallMoleculeCluster("H4C5N2O4", new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C7O4", new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C6N2O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H8C10N2", new[] { 1 }),
                new SmallMoleculeCluster("H12C8O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C7N2O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H12C6N4O", new[] { 1 }),
                new SmallMoleculeCluster("H12C12", new[] { 1 }),
                new SmallMoleculeCluster("H16C9O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H16C8N2O", new[] { 1 }),
                new SmallMoleculeCluster("H20C10O", new[] { -1, 1 }),
                new SmallMoleculeCluster("H20C9N2", new[] { 1 })
            });
            // Key 157: H7C6NO2S sums 7 + 72 + 14 + 32 + 32 = 157. H15C8NO2 also has a one-Cx
            // variant.
            result.Add(157, new[] {
                new SmallMoleculeCluster("H7C6NO2S", new[] { -1, 1 }),
                new SmallMoleculeCluster("H7C6NO4", new[] { -1 }),
                new SmallMoleculeCluster("H11C7NO3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H11C11N", new[] { 1 }),
                new SmallMoleculeCluster(new[] { "H15C8NO2", "H15C7CxNO2" }, new[] { -1, 1 }),
                new SmallMoleculeCluster("H19C9NO", new[] { 1 }),
                new SmallMoleculeCluster("H19C8N3", new[] { 1 }),
                new SmallMoleculeCluster("H23C10N", new[] { 1 })
            });
            // Key 158 opens with a trisodium formula: HC2O4Na3 gives 1 + 24 + 64 + 69 = 158. Its
            // variants move one C to Cx or one O to Ox. H14C7N2S sums 14 + 84 + 28 + 32 = 158.
            result.Add(158, new[] {
                new SmallMoleculeCluster(new[] { "HC2O4Na3", "HCCxO4Na3", "HC2O3OxNa3" }, new[] { 1 }),
                new SmallMoleculeCluster("H7C7O2Cl", new[] { -1 }),
                new SmallMoleculeCluster("H6C6O5", new[] { -1 }),
                new SmallMoleculeCluster("H6C5N2O4", new[] { -1 }),
                new SmallMoleculeCluster("H6C10O2", new[] { 1 }),
                new SmallMoleculeCluster("H10C7O4", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C6N2O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H10C11O", new[] { 1 }),
                new SmallMoleculeCluster("H14C8OS", new[] { 1 }),
                new SmallMoleculeCluster("H10C10N2", new[] { 1 }),
                new SmallMoleculeCluster("H14C7N2S", new[] { 1 }),
                new SmallMoleculeCluster("H14C8O3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H14C7N2O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H14C12", new[] { 1 }),
                new SmallMoleculeCluster("H18C9S", new[] { -1, 1 }),
                new SmallMoleculeCluster("H18C9O2", new[] { -1, 1 }),
                new SmallMoleculeCluster("H18C8N2O", new[] { 1 })
            });
            // Key 159 is the last key added here: H7C7NFCl sums 7 + 84 + 14 + 19 + 35 = 159, and
            // H9C9N3 sums 9 + 108 + 42 = 159.
            result.Add(159, new[] {
                new SmallMoleculeCluster("H7C7NFCl", new[] { -1 }),
                new SmallMoleculeCluster("H9C9N3", new[] { -1 }),
                new SmallMoleculeCluster("H9C6NO2S", new[] { 1 }),
                new SmallMoleculeCluster("H9C6NO4", new[] { 1 }),
                new SmallMoleculeCluster("H9C10NO", new[] { 1 }),
                new SmallMoleculeCluster("H13C7NO3", new[] { -1, 1 }),
                new SmallMoleculeCluster("H13C11N", new[] { 1 }),
                new SmallMoleculeCluster("H17C8NO2", new[] { 1 }),
                new SmallMoleculeCluster("H21C9NO", new[] { 1 }),
                new SmallMoleculeCluster("H21C8N3", new[] { 1 })
            });
        }
    }
}
