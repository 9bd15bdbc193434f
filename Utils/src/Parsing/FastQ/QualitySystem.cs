/*
 * Converts between Phred scores, their quality characters by the fixed offset Diff, and error
 * probabilities in odds form.
 */
using System;

namespace Utils.Parsing.FastQ {
    public class QualitySystem {
        public int MinQphred { get; }
        byte MinASCII { get; }
        byte MaxASCII { get; set; }
        byte Diff { get; }

        public QualitySystem(int minQphred, byte minASCII, byte maxASCII) {
            MinQphred = minQphred;
            MinASCII = minASCII;
            MaxASCII = maxASCII;
            // With minQphred -5 and minASCII 59, Diff is 64.
            Diff = (byte)(MinASCII - MinQphred);
        }

        public char Qphred2Char(int qphred) => (char)(qphred + Diff);
        byte Char2Qphred(char c) => (byte)(c - Diff);
        public double Qphred2Prob(byte qphred) => 1 - 1 / (1 + Math.Pow(10, -(double)qphred / 10));
        /// <summary>
        /// The result is truncated toward zero; 0.0099 gives 20.
        /// </summary>
        public int Prob2Qphred(double prob) => (int)(-10 * Math.Log10(prob / (1 - prob)));
        public char Prob2Char(double prob) => Qphred2Char(Prob2Qphred(prob));
        public double Char2Prob(char c) => 1 - 1 / (1 + Math.Pow(10, -(double)(c - Diff) / 10));
    }
}
