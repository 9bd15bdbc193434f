/*
 * Converts between Phred scores, quality characters and error probabilities, where a character
 * code is the score plus the fixed offset Diff = MinASCII - MinQphred.
 */
using System;

namespace Utils.Parser.FastQ
{
    public class QualitySystem
    {
        public int MinQphred { get; }
        private byte MinASCII { get; }
        private byte MaxASCII { get; set; }
        private byte Diff { get; }

        public QualitySystem(int minQphred, byte minASCII, byte maxASCII)
        {
            MinQphred = minQphred;
            MinASCII = minASCII;
            MaxASCII = maxASCII;
            Diff = (byte) (MinASCII - MinQphred);
        }


        public char Qphred2Char(int qphred)
        {
            return (char) (qphred + Diff);
        }

        private byte Char2Qphred(char c)
        {
            return (byte) (c - Diff);
        }

        /// <summary>
        /// Gives 10^(-q/10) / (1 + 10^(-q/10)); Prob2Qphred inverts this odds form and truncates
        /// toward zero.
        /// </summary>
        public double Qphred2Prob(byte qphred)
        {
            return 1 - 1 / (1 + Math.Pow(10, -qphred / 10d));
        }

        public int Prob2Qphred(double prob)
        {
            return (int) (-10 * Math.Log10(prob / (1 - prob)));
        }

        public char Prob2Char(double prob)
        {
            return Qphred2Char(Prob2Qphred(prob));
        }

        /// <summary>
        /// Same as Qphred2Prob after subtracting Diff from the character code.
        /// </summary>
        public double Char2Prob(char c)
        {
            return 1 - 1 / (1 + Math.Pow(10, -(c - Diff) / 10d));
        }
    }
}
