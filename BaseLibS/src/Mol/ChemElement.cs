/*
 * Holds one element's isotope masses and abundances as parallel arrays, and derives the average
 * mass from them when constructed.
 */
using System;

namespace BaseLibS.Mol {
    public class ChemElement {
        public string Symbol { get; }
        public string Name { get; }
        public double[] Masses { get; }
        public double[] Composition { get; }

        public ChemElement(string symbol, string name, double[] masses, double[] composition) {
            Symbol = symbol;
            Name = name;
            Masses = masses;
            Composition = composition;
            // Abundance-weighted sum: for chlorine, 34.96885268 × 0.7576 + 36.96590259 × 0.2424 ≈
            // 35.453. Composition needs at least as many entries as Masses.
            double sum = 0;
            for (int i = 0; i < masses.Length; i++) {
                sum += masses[i] * composition[i];
            }
            AverageMass = sum;
        }

        public double MonoIsotopicMass => Masses[0];
        public double AverageMass { get; }

        public override string ToString() {
            return Symbol;
        }
    }
}
