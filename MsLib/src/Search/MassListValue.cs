/*
 * Holds a computed mass list in compact form. Each mass is kept as an integer part plus a
 * fractional remainder, alongside the peak annotations, the dependent, left and right index
 * arrays, and the bin indices. The Masses property rebuilds full values from the two parts, and
 * CalcBinInds turns raw masses into bin indices. Dispose drops every array reference.
 */
using System;
using MsLib.Annot;

namespace MsLib.Search
{
    public class MassListValue : IDisposable
    {
        private ushort[] intMass;
        private float[] fracMass;

        internal PeakAnnotation[] PeakAnnotations { get; private set; }

        internal short[] Dependent { get; private set; }
        internal short[] Left { get; set; }
        internal short[] Right { get; set; }
        
        internal int MassesLen { get; }

        internal int[] BinInds { get; set; }

        internal MassListValue(double[] masses, int massesLen, PeakAnnotation[] peakAnnotations, short[] dependent)
            : this(masses, massesLen, peakAnnotations, dependent, null, null)
        {
        }

        internal MassListValue(double[] masses, int massesLen, PeakAnnotation[] peakAnnotations, short[] dependent, short[] left,
            short[] right)
        {
            intMass = new ushort[massesLen];
            fracMass = new float[massesLen];
            // Only the first massesLen entries are read, so masses may be longer. For 1234.5678,
            // the cast truncates to 1234 and the float keeps about 0.5678, losing some precision
            // of the fraction to float rounding.
            for (int i = 0; i < massesLen; i++)
            {
                var mass = masses[i];
                var intpmass = (ushort) mass;
                intMass[i] = intpmass;
                fracMass[i] = (float) (mass - intpmass);
            }
            MassesLen = massesLen;
            PeakAnnotations = peakAnnotations;
            Dependent = dependent;
            Left = left;
            Right = right;
        }

        internal double[] Masses
        {
            get
            {
                // A fresh array is built on each read, so callers can change it without affecting
                // the stored parts.
                var d = new double[MassesLen];
                for (int i = 0; i < d.Length; i++)
                    d[i] = intMass[i] + fracMass[i];
                return d;
            }
        }

        public static int[] CalcBinInds(double[] masses, int massesLen, bool isPpm, double f)
        {
            var ret = new int[massesLen];
            // Each mass is mapped by AndromedaScorePositioning.MassToInd, with isPpm and f passed
            // through unchanged.
            for (int i = 0; i < massesLen; i++)
                ret[i] = AndromedaScorePositioning.MassToInd(isPpm, f, masses[i]);
            return ret;
        }
        public void Dispose()
        {
            Dependent = null;
            Left = null;
            Right = null;
            intMass = null;
            fracMass = null;
            PeakAnnotations = null;
            BinInds = null;
        }


    }
}
