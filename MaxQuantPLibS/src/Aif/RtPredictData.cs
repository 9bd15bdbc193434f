/*
 * Predicts a peptide's retention time from a fitted regression model. Each peptide becomes a
 * vector counting every residue and modification column, and IsValid accepts an observed time that
 * lies within a fixed tolerance of the prediction.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using Utils.Num.OldRegression;
#pragma warning disable 67

namespace MaxQuantPLibS.Aif {
    public class RtPredictData {
        private readonly Dictionary<char, Dictionary<ushort, int>> map;
        private readonly int count;
        private readonly AbstractRegressionModel qcc;
        private readonly double rtTol;

        public RtPredictData(Dictionary<char, Dictionary<ushort, int>> map, int count, AbstractRegressionModel qcc, double rtTol) {
            this.map = map;
            this.count = count;
            this.qcc = qcc;
            this.rtTol = rtTol;
        }

        /// <summary>
        /// Any residue or modification missing from map makes the Dictionary indexer throw a
        /// KeyNotFoundException.
        /// </summary>
        public double Predict(string sequence, PeptideModificationState mods) {
            double[] countInRawData = new double[count];
            for (int i = 0; i < sequence.Length; i++) {
                char aa = sequence[i];
                ushort mod = mods.GetModificationAt(i);
                int ind = map[aa][mod];
                countInRawData[ind]++;
            }
            return qcc.Test(countInRawData);
        }

        public bool IsValid(string sequence, PeptideModificationState mods, double rt) {
            double eval = Predict(sequence, mods);
            // The bound is inclusive: a prediction of 28.5 with tolerance 2 accepts observed times
            // from 26.5 to 30.5.
            return (Math.Abs(rt - eval) <= rtTol);            
        }
    }
}
