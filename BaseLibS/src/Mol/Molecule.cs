/*
 * Represents a molecule as atom counts indexed like ChemElements.Elements and derives masses,
 * formulas and isotope patterns from them. Masses sum each count times its element's mass, and the
 * arithmetic helpers build new count arrays element by element. The isotope distribution raises
 * each element's single-atom distribution to its count by repeated squaring with
 * ConvoluteWithoutErrors, then convolves the elements together. GetIsotopeSpectrum turns that
 * distribution into Gaussian peaks on an m/z grid. Counts may be negative, as in modification
 * deltas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BaseLibS.Mol {
    public class Molecule {
        public const double massProton = 1.007276466812;
        // Mass subtracted per charge when an m/z is turned into a neutral mass.
        public const decimal massProtonM = 1.007276466812m;
        public const double massElectron = 0.00054857990946;
        public const double massH = 1.00782503207;
        public const double massD = 2.0141017778;
        public const double massC = 12.0;
        public const double massN = 14.0030740048;
        public const double massO = 15.99491461956;
        /// <summary>
        /// Derived from the constants above: 2 * 1.00782503207 + 15.99491461956 = 18.0105646837.
        /// </summary>
        public const double massWater = 2 * massH + massO;
        /// <summary>
        /// Derived from the constants above: 14.0030740048 + 3 * 1.00782503207 = 17.02654910101.
        /// </summary>
        public const double massAmmonia = massN + 3 * massH;
        public const double c13C12Diff = 13.0033548378 - 12.0;
        public const double c = c13C12Diff;

        public int[] AtomCount { get; }

        public Molecule() {
            AtomCount = new int[ChemElements.Elements.Length];
        }

        public Molecule(string formula) {
            AtomCount = ChemElements.ParseComposition(formula);
        }

        /// <summary>
        /// The array is kept as given, not copied, so later changes to it show in this molecule.
        /// </summary>
        public Molecule(int[] atomCount) {
            AtomCount = atomCount;
        }

        public double MonoIsotopicMass => SumOverAtoms(e => e.MonoIsotopicMass);
        public double AverageMass => SumOverAtoms(e => e.AverageMass);

        /// <summary>Sum over the atoms of the given mass of each atom's element.</summary>
        private double SumOverAtoms(Func<ChemElement, double> mass) {
            double m = 0;
            for (int i = 0; i < AtomCount.Length; i++) {
                m += AtomCount[i] * mass(ChemElements.Elements[i]);
            }
            return m;
        }

        public int CountAtoms(string symbol) {
            int index = ChemElements.IndexOf(symbol);
            // An unknown symbol counts as zero rather than throwing.
            return index < 0 ? 0 : AtomCount[index];
        }

        public int GetHCount() {
            return CountAtoms("H");
        }

        public int GetOCount() {
            return CountAtoms("O");
        }

        public int GetSCount() {
            return CountAtoms("S");
        }

        /// <summary>
        /// Also true for an array with no entries, and for a difference molecule whose counts all
        /// cancel.
        /// </summary>
        public bool IsEmpty => AtomCount.All(x => x == 0);

        // Carbon first, then hydrogen, then the others in table order. With brackets the counts
        // are written as in modification compositions, "C(2) H(3) N O"; otherwise "C2H3NO".
        public string GetEmpiricalFormula(bool brackets = true) {
            List<int> order = new List<int>();
            foreach (string s in new[] {"C", "Cx", "H", "Hx"}) {
                order.Add(ChemElements.IndexOf(s));
            }
            for (int i = 0; i < AtomCount.Length; i++) {
                if (!order.Contains(i)) {
                    order.Add(i);
                }
            }
            StringBuilder sb = new StringBuilder();
            foreach (int i in order) {
                if (AtomCount[i] == 0) {
                    continue;
                }
                // Only the bracket form separates elements by spaces; a count of one is written
                // without a number, and a negative count keeps its sign, e.g. "C(-6)".
                if (brackets && sb.Length > 0) {
                    sb.Append(' ');
                }
                sb.Append(ChemElements.Elements[i].Symbol);
                if (AtomCount[i] != 1) {
                    sb.Append(brackets ? "(" + AtomCount[i] + ")" : "" + AtomCount[i]);
                }
            }
            return sb.ToString();
        }

        public override string ToString() {
            return GetEmpiricalFormula(false);
        }

        // Every isotope species (Cx, Hx, Sy, ...) counted as its element.
        public Molecule GetUnlabeledVersion() {
            // Works on a copy, so this molecule is unchanged. Example: Cx(6) H(2) becomes C(6)
            // H(2); a species whose element is not in the table keeps its count.
            int[] counts = (int[])AtomCount.Clone();
            for (int i = 0; i < counts.Length; i++) {
                string symbol = ChemElements.Elements[i].Symbol;
                if (counts[i] == 0 || symbol.Length < 2 || (symbol[symbol.Length - 1] != 'x' && symbol[symbol.Length - 1] != 'y')) {
                    continue;
                }
                int light = ChemElements.IndexOf(symbol.Substring(0, symbol.Length - 1));
                if (light >= 0) {
                    counts[light] += counts[i];
                    counts[i] = 0;
                }
            }
            return new Molecule(counts);
        }

        public static Molecule Sum(Molecule m1, Molecule m2) {
            // The length is taken from m1, so m2 needs at least as many entries; this holds for
            // molecules built on the same element table.
            int[] counts = new int[m1.AtomCount.Length];
            for (int i = 0; i < counts.Length; i++) {
                counts[i] = m1.AtomCount[i] + m2.AtomCount[i];
            }
            return new Molecule(counts);
        }

        public static Molecule Subtract(Molecule m1, Molecule m2) {
            int[] counts = new int[m1.AtomCount.Length];
            for (int i = 0; i < counts.Length; i++) {
                counts[i] = m1.AtomCount[i] - m2.AtomCount[i];
            }
            return new Molecule(counts);
        }

        public static Molecule Max(Molecule m1, Molecule m2) {
            int[] counts = new int[m1.AtomCount.Length];
            for (int i = 0; i < counts.Length; i++) {
                counts[i] = Math.Max(m1.AtomCount[i], m2.AtomCount[i]);
            }
            return new Molecule(counts);
        }

        // Item1 holds what m1 has in excess of m2, Item2 what m2 has in excess of m1.
        public static Tuple<Molecule, Molecule> GetDifferences(Molecule m1, Molecule m2) {
            int[] d1 = new int[m1.AtomCount.Length];
            int[] d2 = new int[m1.AtomCount.Length];
            for (int i = 0; i < d1.Length; i++) {
                // Example: m1 = C3 H8 and m2 = C2 H10 give Item1 = C1 and Item2 = H2; equal counts
                // add nothing to either.
                int d = m1.AtomCount[i] - m2.AtomCount[i];
                if (d > 0) {
                    d1[i] = d;
                } else {
                    d2[i] = -d;
                }
            }
            return new Tuple<Molecule, Molecule>(new Molecule(d1), new Molecule(d2));
        }

        public static double ConvertToMass(double mz, int charge) {
            // Example: m/z 500.5 at charge 2 gives (500.5 - 1.007276) * 2 ≈ 998.9854.
            return (mz - massProton) * charge;
        }

        public static double ConvertToMz(double mass, int charge) {
            // This is the inverse of ConvertToMass: 998.9854 at charge 2 gives back about 500.5.
            return mass / charge + massProton;
        }

        // Isotope distribution {masses, probabilities}. Peaks closer than resolution (Da) are
        // merged into their probability-weighted mean mass. Negative atom counts (difference
        // molecules) only shift the masses.
        public double[][] GetIsotopeDistribution(double resolution) {
            return GetIsotopeDistribution(resolution, -1, 0);
        }

        private double[][] GetIsotopeDistribution(double resolution, int shiftedElement, double shift) {
            double[] masses = {0.0};
            double[] probs = {1.0};
            // Collects the mass contributed by negative counts, which is added to every peak at
            // the end.
            double offset = 0;
            for (int i = 0; i < AtomCount.Length; i++) {
                int n = AtomCount[i];
                if (n == 0) {
                    continue;
                }
                ChemElement e = ChemElements.Elements[i];
                double[] em = e.Masses;
                if (n < 0) {
                    // A negative count adds no spread, only n times the first mass the element
                    // lists.
                    offset += n * em[0];
                    continue;
                }
                double[] pm = em;
                double[] pp = e.Composition;
                if (i == shiftedElement) {
                    // For the shifted element only the first two abundances are used, and shift is
                    // moved from the first to the second.
                    pp = new[] {pp[0] - shift, pp[1] + shift};
                }
                // Repeated squaring of the single-atom distribution.
                double[] rm = {0.0};
                double[] rp = {1.0};
                // Example with n = 5 (binary 101): bit 1 folds the single atom into rm and pm
                // becomes two atoms; bit 0 leaves rm alone and pm becomes four atoms; bit 1 folds
                // those in, giving five. Every step merges peaks within resolution and drops those
                // below 1e-12.
                while (n > 0) {
                    if ((n & 1) == 1) {
                        ConvoluteWithoutErrors(rm, rp, pm, pp, resolution, 1e-12, out rm, out rp);
                    }
                    n >>= 1;
                    if (n > 0) {
                        ConvoluteWithoutErrors(pm, pp, pm, pp, resolution, 1e-12, out pm, out pp);
                    }
                }
                ConvoluteWithoutErrors(masses, probs, rm, rp, resolution, 1e-12, out masses, out probs);
            }
            for (int i = 0; i < masses.Length; i++) {
                masses[i] += offset;
            }
            return new[] {masses, probs};
        }

        // As GetIsotopeDistribution, with shift moved from the abundance of 1H to that of deuterium.
        public double[][] GetIsotopeDistributionAlteredDeuterium(double shift, double resolution) {
            return GetIsotopeDistribution(resolution, ChemElements.IndexOf("H"), shift);
        }

        // Profile spectrum in m/z with Gaussian peaks whose FWHM is m/z divided by resolution.
        public double[][] GetIsotopeSpectrum(double resolution, int charge) {
            // Peaks within 0.005 Da are merged before the charge is applied.
            double[][] dist = GetIsotopeDistribution(0.005);
            // A charge of zero is treated as one; a negative charge removes protons instead of
            // adding them.
            int z = Math.Abs(charge == 0 ? 1 : charge);
            double[] mz = new double[dist[0].Length];
            for (int i = 0; i < mz.Length; i++) {
                mz[i] = charge < 0 ? (dist[0][i] - z * massProton) / z : (dist[0][i] + z * massProton) / z;
            }
            double maxMz = mz.Max();
            // All peaks share one width, set by the highest m/z. Example: resolution 60000 and a
            // highest m/z of 600 give a FWHM of 0.01, a sigma of about 0.00425 and a grid step of
            // 0.0005.
            double fwhm = maxMz / resolution;
            double sigma = fwhm / (2 * Math.Sqrt(2 * Math.Log(2)));
            // The grid extends four sigma beyond the outermost peaks.
            double start = mz.Min() - 4 * sigma;
            double end = maxMz + 4 * sigma;
            double step = fwhm / 20;
            int n = (int)Math.Ceiling((end - start) / step) + 1;
            double[] x = new double[n];
            double[] y = new double[n];
            for (int i = 0; i < n; i++) {
                x[i] = start + i * step;
                double s = 0;
                for (int j = 0; j < mz.Length; j++) {
                    double d = (x[i] - mz[j]) / sigma;
                    // Terms beyond eight sigma are skipped as negligible; heights are
                    // probabilities times the Gaussian, not normalized to area.
                    if (Math.Abs(d) < 8) {
                        s += dist[1][j] * Math.Exp(-0.5 * d * d);
                    }
                }
                y[i] = s;
            }
            return new[] {x, y};
        }

        public static double[][] Convolute(double[][] pattern1, double[][] pattern2, double resolution, double threshold) {
            ConvoluteWithoutErrors(pattern1[0], pattern1[1], pattern2[0], pattern2[1], resolution, threshold,
                out double[] masses, out double[] intensities);
            return new[] {masses, intensities};
        }

        // All pairwise mass sums with intensity products, sorted by mass; peaks closer than
        // resolution are merged (weighted mean mass, summed intensity) and merged peaks below
        // threshold are dropped.
        public static void ConvoluteWithoutErrors(double[] masses1, double[] intensities1, double[] masses2,
            double[] intensities2, double resolution, double threshold, out double[] masses,
            out double[] intensities) {
            int n = masses1.Length * masses2.Length;
            double[] m = new double[n];
            double[] w = new double[n];
            int k = 0;
            for (int i = 0; i < masses1.Length; i++) {
                for (int j = 0; j < masses2.Length; j++) {
                    m[k] = masses1[i] + masses2[j];
                    w[k] = intensities1[i] * intensities2[j];
                    k++;
                }
            }
            // Sorts the masses and carries each intensity along with its mass.
            Array.Sort(m, w);
            List<double> rm = new List<double>();
            List<double> rw = new List<double>();
            int a = 0;
            while (a < n) {
                double sw = 0;
                double swm = 0;
                int b = a;
                // A group spans everything within resolution of its first mass, not of its last,
                // so a chain of close peaks can split. Example: 0, 0.003 and 0.006 with resolution
                // 0.005 give the groups {0, 0.003} and {0.006}.
                while (b < n && m[b] - m[a] < resolution) {
                    sw += w[b];
                    swm += w[b] * m[b];
                    b++;
                }
                if (sw >= threshold) {
                    // A zero total weight falls back to the group's first mass instead of dividing
                    // by zero.
                    rm.Add(sw > 0 ? swm / sw : m[a]);
                    rw.Add(sw);
                }
                a = b;
            }
            masses = rm.ToArray();
            intensities = rw.ToArray();
        }
    }
}
