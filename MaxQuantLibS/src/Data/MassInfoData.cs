using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantLibS.Masses;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// The mass lists the viewer can mark on the MS heat map: the user's custom lists and the
    /// small-molecule table, and which of them is shown.
    /// </summary>
    public class MassInfoData {
        public MassListMode mode = MassListMode.nn;
        public readonly List<CustomMassListData> customData = new List<CustomMassListData>();
        private SmallMoleculeIons positiveIons;
        private SmallMoleculeIons negativeIons;
        private readonly object lockObj = new object();

        /// <summary>Whether the current mode has masses to show.</summary>
        public bool ShowAnything =>
            mode == MassListMode.smallmolecule || mode == MassListMode.custom && customData.Count > 0;

        /// <summary>
        /// The masses of the first custom list in [start, end), with the values of its other
        /// columns (otherCols[j] parallel to the result).
        /// </summary>
        public double[] GetCustomMzValuesBetween(double start, double end, out List<string>[] otherCols) {
            CustomMassListData data = customData[0];
            int[] inds = data.GetIndicesBetween(start, end);
            double[] result = new double[inds.Length];
            otherCols = new List<string>[data.ColumnCount];
            for (int j = 0; j < otherCols.Length; j++) {
                otherCols[j] = new List<string>();
            }
            for (int i = 0; i < inds.Length; i++) {
                result[i] = data.mzs[inds[i]];
                for (int j = 0; j < otherCols.Length; j++) {
                    otherCols[j].Add(data.columns[j][inds[i]]);
                }
            }
            return result;
        }

        /// <summary>
        /// The m/z values in [start, end) of the small-molecule ions of the given polarity, sorted,
        /// with the ion composition and charge of each. The table lists neutral compositions with
        /// the polarities they are seen in; a positive ion is the protonated and a negative ion
        /// the deprotonated molecule.
        /// </summary>
        public double[] GetSmallMoleculeMzvaluesBetween(double start, double end, bool positive,
            out string[] compositions, out int[] charges) {
            SmallMoleculeIons ions = GetIons(positive);
            int first = ions.LowerBound(start);
            int last = ions.LowerBound(end);
            int n = Math.Max(0, last - first);
            double[] result = new double[n];
            compositions = new string[n];
            charges = new int[n];
            for (int i = 0; i < n; i++) {
                result[i] = ions.mzs[first + i];
                compositions[i] = ions.compositions[first + i];
                charges[i] = ions.charge;
            }
            return result;
        }

        private SmallMoleculeIons GetIons(bool positive) {
            lock (lockObj) {
                if (positive) {
                    return positiveIons ?? (positiveIons = new SmallMoleculeIons(true));
                }
                return negativeIons ?? (negativeIons = new SmallMoleculeIons(false));
            }
        }

        private class SmallMoleculeIons {
            public readonly double[] mzs;
            public readonly string[] compositions;
            public readonly int charge;

            public SmallMoleculeIons(bool positive) {
                charge = positive ? 1 : -1;
                Molecule proton = new Molecule("H");
                List<double> mzList = new List<double>();
                List<string> compList = new List<string>();
                foreach (SmallMoleculeCluster[] clusters in SmallMolecules.Compositions.Values) {
                    foreach (SmallMoleculeCluster cluster in clusters) {
                        if (!cluster.HasPolarity(positive)) {
                            continue;
                        }
                        foreach (string composition in cluster.compositions) {
                            Molecule neutral;
                            try {
                                neutral = new Molecule(composition);
                            } catch (ArgumentException) {
                                // a labelled element the element table does not know
                                continue;
                            }
                            Molecule ion = positive ? Molecule.Sum(neutral, proton) : Molecule.Subtract(neutral, proton);
                            mzList.Add(neutral.MonoIsotopicMass + charge * Molecule.massProton);
                            compList.Add(ion.GetEmpiricalFormula(false));
                        }
                    }
                }
                mzs = mzList.ToArray();
                compositions = compList.ToArray();
                Array.Sort(mzs, compositions);
            }

            public int LowerBound(double x) => ArrayUtils.LowerBound(mzs, x);
        }
    }
}
