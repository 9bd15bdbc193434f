using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MaxQuantPLibS.Basic;

namespace MaxQuantPLibS.Features {
    /// <summary>
    /// The ways two label states (labels1 and labels2, amino-acid labels) can differ for one
    /// peptide: every partition of up to maxLabeledAa labelled residues over the labelled amino
    /// acids aas that makes the states differ, with the atoms that each state has in excess of
    /// the other (CalcDiff1, CalcDiff2) and the mass difference state 2 minus state 1.
    /// Partitions are sorted by mass difference.
    /// </summary>
    public class LabelCombinations {
        private readonly char[] aas;
        private readonly Molecule[] label1;
        private readonly Molecule[] label2;
        private readonly int[][] partitions;
        private readonly double[] massDiffs;
        private readonly double[][][] distributions1;
        private readonly double[][][] distributions2;

        public LabelCombinations(LabelModification[] labels1, LabelModification[] labels2, int maxLabeledAa,
            char[] aas) {
            this.aas = aas;
            label1 = LabelsPerAa(labels1, aas);
            label2 = LabelsPerAa(labels2, aas);
            List<int[]> all = new List<int[]>();
            Enumerate(new int[aas.Length], 0, maxLabeledAa, all);
            List<int[]> parts = new List<int[]>();
            List<double> diffs = new List<double>();
            foreach (int[] p in all) {
                Molecule d1 = CalcDiff1(p), d2 = CalcDiff2(p);
                if (d1.AtomCount.All(c => c == 0) && d2.AtomCount.All(c => c == 0)) {
                    continue;
                }
                parts.Add(p);
                diffs.Add(d2.MonoIsotopicMass - d1.MonoIsotopicMass);
            }
            massDiffs = diffs.ToArray();
            int[] order = ArrayOrder(massDiffs);
            partitions = new int[order.Length][];
            double[] sorted = new double[order.Length];
            for (int i = 0; i < order.Length; i++) {
                partitions[i] = parts[order[i]];
                sorted[i] = massDiffs[order[i]];
            }
            massDiffs = sorted;
            distributions1 = new double[partitions.Length][][];
            distributions2 = new double[partitions.Length][][];
        }

        private static int[] ArrayOrder(double[] x) {
            int[] o = new int[x.Length];
            for (int i = 0; i < o.Length; i++) {
                o[i] = i;
            }
            Array.Sort((double[])x.Clone(), o);
            return o;
        }

        private static void Enumerate(int[] current, int pos, int remaining, List<int[]> result) {
            if (pos == current.Length) {
                int sum = 0;
                foreach (int c in current) {
                    sum += c;
                }
                if (sum > 0) {
                    result.Add((int[])current.Clone());
                }
                return;
            }
            for (int c = 0; c <= remaining; c++) {
                current[pos] = c;
                Enumerate(current, pos + 1, remaining - c, result);
            }
            current[pos] = 0;
        }

        /// <summary>Per amino acid of aas the summed formula of the state's labels on it (empty if unlabelled).</summary>
        private static Molecule[] LabelsPerAa(IEnumerable<LabelModification> labels, char[] aas) {
            Molecule[] result = new Molecule[aas.Length];
            for (int i = 0; i < aas.Length; i++) {
                result[i] = new Molecule();
            }
            foreach (LabelModification l in labels) {
                if (l is AminoAcidLabel a) {
                    int k = Array.IndexOf(aas, a.AminoAcid);
                    if (k >= 0 && !string.IsNullOrEmpty(l.Formula)) {
                        result[k] = Molecule.Sum(result[k], new Molecule(l.Formula));
                    }
                }
            }
            return result;
        }

        private static Molecule Total(Molecule[] perAa, int[] counts) {
            Molecule m = new Molecule();
            for (int i = 0; i < counts.Length; i++) {
                for (int j = 0; j < counts[i]; j++) {
                    m = Molecule.Sum(m, perAa[i]);
                }
            }
            return m;
        }

        public int PartitionCount => partitions.Length;
        public int[] GetPartition(int i) => partitions[i];
        public double GetMassDiff(int i) => massDiffs[i];
        public char[] Aas => aas;

        /// <summary>The largest absolute mass difference over the partitions.</summary>
        public double MaxMassDiff {
            get {
                double max = 0;
                foreach (double d in massDiffs) {
                    max = Math.Max(max, Math.Abs(d));
                }
                return max;
            }
        }

        /// <summary>The atoms that the first state has in excess of the second for these labelled residue counts.</summary>
        public Molecule CalcDiff1(int[] aaCounts) {
            return Molecule.GetDifferences(Total(label1, aaCounts), Total(label2, aaCounts)).Item1;
        }

        /// <summary>The atoms that the second state has in excess of the first.</summary>
        public Molecule CalcDiff2(int[] aaCounts) {
            return Molecule.GetDifferences(Total(label1, aaCounts), Total(label2, aaCounts)).Item2;
        }

        /// <summary>Isotope distribution (masses, intensities) of CalcDiff1 of partition i.</summary>
        public double[][] GetIsotopeDistribution1(int i) {
            return distributions1[i] ?? (distributions1[i] = CalcDiff1(partitions[i]).GetIsotopeDistribution(0.2));
        }

        public double[][] GetIsotopeDistribution2(int i) {
            return distributions2[i] ?? (distributions2[i] = CalcDiff2(partitions[i]).GetIsotopeDistribution(0.2));
        }

        /// <summary>Indices of the partitions whose mass difference lies within [min, max].</summary>
        public int[] GetPartitionsInRange(double min, double max) {
            List<int> result = new List<int>();
            int lo = Array.BinarySearch(massDiffs, min);
            if (lo < 0) {
                lo = ~lo;
            }
            while (lo > 0 && massDiffs[lo - 1] >= min) {
                lo--;
            }
            for (int i = lo; i < massDiffs.Length && massDiffs[i] <= max; i++) {
                result.Add(i);
            }
            return result.ToArray();
        }
    }
}
