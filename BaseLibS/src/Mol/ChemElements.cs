/*
 * Holds the table of elements and isotope-labelled pseudo-elements, and turns formula strings into
 * per-element counts and monoisotopic masses. ParseComposition returns an int array indexed like
 * Elements, using a symbol dictionary built once from the table. GetMassFromComposition multiplies
 * each count by that element's first listed mass. The dictionary initializer reads Elements, so it
 * has to stay below the array in the class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BaseLibS.Mol {
    // Isotope masses and abundances (IUPAC). The first isotope of each element is its
    // monoisotope. A symbol with an x stands for the element's most abundant other stable
    // isotope as a pure species (Hx deuterium, Cx carbon-13, Nx nitrogen-15, Ox oxygen-18,
    // Sx sulfur-34, Clx chlorine-37, ...), one with a y for the next one (Sy sulfur-33, Fey iron-57).
    public static class ChemElements {
        /// <summary>
        /// Array order defines the indices that IndexOf and ParseComposition use. Adding a symbol
        /// twice makes building symbolToIndex throw when the class is first used.
        /// </summary>
        public static readonly ChemElement[] Elements = {
            new ChemElement("H", "Hydrogen", new[] {1.00782503207, 2.0141017778}, new[] {0.999885, 0.000115}),
            new ChemElement("Hx", "Deuterium", new[] {2.0141017778}, new[] {1.0}),
            new ChemElement("C", "Carbon", new[] {12.0, 13.0033548378}, new[] {0.9893, 0.0107}),
            new ChemElement("Cx", "Carbon-13", new[] {13.0033548378}, new[] {1.0}),
            new ChemElement("N", "Nitrogen", new[] {14.0030740048, 15.0001088982}, new[] {0.99636, 0.00364}),
            new ChemElement("Nx", "Nitrogen-15", new[] {15.0001088982}, new[] {1.0}),
            new ChemElement("O", "Oxygen", new[] {15.99491461956, 16.99913170, 17.9991610}, new[] {0.99757, 0.00038, 0.00205}),
            new ChemElement("Ox", "Oxygen-18", new[] {17.9991610}, new[] {1.0}),
            new ChemElement("Sx", "Sulfur-34", new[] {33.96786690}, new[] {1.0}),
            new ChemElement("Sy", "Sulfur-33", new[] {32.97145876}, new[] {1.0}),
            new ChemElement("Clx", "Chlorine-37", new[] {36.96590259}, new[] {1.0}),
            new ChemElement("Kx", "Potassium-41", new[] {40.96182576}, new[] {1.0}),
            new ChemElement("Six", "Silicon-29", new[] {28.976494700}, new[] {1.0}),
            new ChemElement("Fex", "Iron-54", new[] {53.9396105}, new[] {1.0}),
            new ChemElement("Fey", "Iron-57", new[] {56.9353940}, new[] {1.0}),
            new ChemElement("Brx", "Bromine-81", new[] {80.9162906}, new[] {1.0}),
            new ChemElement("P", "Phosphorus", new[] {30.97376163}, new[] {1.0}),
            new ChemElement("S", "Sulfur", new[] {31.97207100, 32.97145876, 33.96786690, 35.96708076}, new[] {0.9499, 0.0075, 0.0425, 0.0001}),
            new ChemElement("Na", "Sodium", new[] {22.9897692809}, new[] {1.0}),
            new ChemElement("K", "Potassium", new[] {38.96370668, 39.96399848, 40.96182576}, new[] {0.932581, 0.000117, 0.067302}),
            new ChemElement("Li", "Lithium", new[] {7.01600455, 6.015122795}, new[] {0.9241, 0.0759}),
            new ChemElement("Mg", "Magnesium", new[] {23.985041700, 24.98583692, 25.982592929}, new[] {0.7899, 0.1000, 0.1101}),
            new ChemElement("Ca", "Calcium", new[] {39.96259098, 41.95861801, 42.9587666, 43.9554818, 45.9536926, 47.952534}, new[] {0.96941, 0.00647, 0.00135, 0.02086, 0.00004, 0.00187}),
            new ChemElement("F", "Fluorine", new[] {18.99840322}, new[] {1.0}),
            new ChemElement("Cl", "Chlorine", new[] {34.96885268, 36.96590259}, new[] {0.7576, 0.2424}),
            new ChemElement("Br", "Bromine", new[] {78.9183371, 80.9162906}, new[] {0.5069, 0.4931}),
            new ChemElement("I", "Iodine", new[] {126.904473}, new[] {1.0}),
            new ChemElement("Se", "Selenium", new[] {79.9165213, 73.9224764, 75.9192136, 76.9199140, 77.9173091, 81.9166994}, new[] {0.4961, 0.0089, 0.0937, 0.0763, 0.2377, 0.0873}),
            new ChemElement("Si", "Silicon", new[] {27.9769265325, 28.976494700, 29.97377017}, new[] {0.92223, 0.04685, 0.03092}),
            new ChemElement("Fe", "Iron", new[] {55.9349375, 53.9396105, 56.9353940, 57.9332756}, new[] {0.91754, 0.05845, 0.02119, 0.00282}),
            new ChemElement("Cu", "Copper", new[] {62.9295975, 64.9277895}, new[] {0.6915, 0.3085}),
            new ChemElement("Zn", "Zinc", new[] {63.9291422, 65.9260334, 66.9271273, 67.9248442, 69.9253193}, new[] {0.48268, 0.27975, 0.04102, 0.19024, 0.00631}),
            new ChemElement("Mn", "Manganese", new[] {54.9380451}, new[] {1.0}),
            new ChemElement("Co", "Cobalt", new[] {58.933195}, new[] {1.0}),
            new ChemElement("Ni", "Nickel", new[] {57.9353429, 59.9307864, 60.9310560, 61.9283451, 63.9279660}, new[] {0.680769, 0.262231, 0.011399, 0.036345, 0.009256}),
            new ChemElement("Al", "Aluminium", new[] {26.98153863}, new[] {1.0}),
            new ChemElement("As", "Arsenic", new[] {74.9215965}, new[] {1.0}),
            new ChemElement("Ag", "Silver", new[] {106.905097, 108.904752}, new[] {0.51839, 0.48161}),
            new ChemElement("Au", "Gold", new[] {196.9665687}, new[] {1.0}),
            new ChemElement("Hg", "Mercury", new[] {201.970643, 195.965833, 197.966769, 198.968280, 199.968326, 200.970302, 203.973494}, new[] {0.2986, 0.0015, 0.0997, 0.1687, 0.2310, 0.1318, 0.0687}),
        };

        /// <summary>
        /// Maps each symbol to its index in Elements for constant-time lookup in IndexOf.
        /// </summary>
        private static readonly Dictionary<string, int> symbolToIndex = CreateIndex();

        private static Dictionary<string, int> CreateIndex() {
            Dictionary<string, int> result = new Dictionary<string, int>();
            for (int i = 0; i < Elements.Length; i++) {
                result.Add(Elements[i].Symbol, i);
            }
            return result;
        }

        /// <summary>
        /// Symbols are case-sensitive exact matches: "Co" is cobalt, while "co" or an unlisted
        /// symbol gives -1.
        /// </summary>
        public static int IndexOf(string symbol) {
            return symbolToIndex.TryGetValue(symbol, out int index) ? index : -1;
        }

        // Parses both "C2H3NO" / "NxN-1" and the spaced form "C(2) H(3) N O". An unknown
        // element symbol throws.
        public static int[] ParseComposition(string formula) {
            // Every element has a slot, so unused ones stay 0; null or empty input gives all
            // zeros.
            int[] counts = new int[Elements.Length];
            if (string.IsNullOrEmpty(formula)) {
                return counts;
            }
            int pos = 0;
            // pos only moves forward; each pass consumes one whitespace character or one whole
            // symbol-and-count token.
            while (pos < formula.Length) {
                char c = formula[pos];
                // Whitespace between tokens is skipped, which is what allows the spaced form.
                if (char.IsWhiteSpace(c)) {
                    pos++;
                    continue;
                }
                // Each token has to start with an upper case letter, so a leading digit, a stray
                // parenthesis or a lower case letter throws.
                if (!char.IsUpper(c)) {
                    throw new ArgumentException("Illegal composition: " + formula);
                }
                int start = pos++;
                // The symbol takes every following lower case letter, so "CO" is carbon and
                // oxygen, "Co" is cobalt, and "Clx" is one symbol.
                while (pos < formula.Length && (char.IsLower(formula[pos]))) {
                    pos++;
                }
                string symbol = formula.Substring(start, pos - start);
                int index = IndexOf(symbol);
                if (index < 0) {
                    throw new ArgumentException("Unknown element " + symbol + " in " + formula);
                }
                // The parenthesis has to follow the symbol directly: in "C (2)" the carbon gets
                // count 1, and the later '(' then throws as a token start.
                bool paren = pos < formula.Length && formula[pos] == '(';
                if (paren) {
                    pos++;
                }
                int numStart = pos;
                // An optional sign lets a formula subtract atoms, as in "H-2".
                if (pos < formula.Length && (formula[pos] == '-' || formula[pos] == '+')) {
                    pos++;
                }
                while (pos < formula.Length && char.IsDigit(formula[pos])) {
                    pos++;
                }
                string num = formula.Substring(numStart, pos - numStart);
                // No digits means one atom, a lone '-' means minus one and a lone '+' means one;
                // otherwise the signed digits are parsed, and a number too large for int throws.
                int n = num.Length == 0 || num == "-" || num == "+" ? (num == "-" ? -1 : 1) : int.Parse(num, CultureInfo.InvariantCulture);
                if (paren) {
                    // A parenthesised count must close with ')' right after the digits, so "C(2"
                    // throws.
                    if (pos >= formula.Length || formula[pos] != ')') {
                        throw new ArgumentException("Illegal composition: " + formula);
                    }
                    pos++;
                }
                // Counts add up, so a repeated symbol accumulates: "CHC" gives two carbons.
                counts[index] += n;
            }
            return counts;
        }

        public static double GetMassFromComposition(string composition) {
            // For "C2H3NO": 2 × 12 + 3 × 1.00782503207 + 14.0030740048 + 15.99491461956 ≈
            // 57.02146. Isotope labels count at their own mass, so "Cx" adds 13.0033548378 per
            // atom.
            int[] counts = ParseComposition(composition);
            double m = 0;
            for (int i = 0; i < counts.Length; i++) {
                // Negative counts subtract mass, so "NxN-1" gives 15.0001088982 − 14.0030740048 ≈
                // 0.99703.
                m += counts[i] * Elements[i].MonoIsotopicMass;
            }
            return m;
        }
    }
}
