using MsLib.Util;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuantPLibS.Aif
{
    /// <summary>
    /// Isotopic distribution peak in an MSIdx spectrum. Keeps track of corresponding MS1 multiplets.
    /// </summary>
    internal class AifMs2IsoPeak : System.IDisposable
    {
        internal double Mz { get; }
        
        internal float Intensity { get; private set; }

        internal int Index { get; private set; }

        internal int Nscans { get; private set; }

        /// <summary>
        /// Set of MS1 multiplets linked to this peak; kept as a set so adding the same multiplet
        /// twice has no effect.
        /// </summary>
        private HashSet<AifMs1Multi> ms1Sil = new HashSet<AifMs1Multi>();

        /// <summary>
        /// Constructor
        /// </summary>
        internal AifMs2IsoPeak(double mz, float intens, int index, int nscans)
        {
            Mz = mz;
            Intensity = intens;
            Index = index;
            Nscans = nscans;
        }

        /// <summary>
        /// Add ms1 multiplet to this spectrum
        /// </summary>
        internal void Add(AifMs1Multi ms1Sil1)
        {
            ms1Sil.Add(ms1Sil1);
        }

        /// <summary>
        /// Removes a the spectrum from a set of ms1 corresponding multiplets et; ms1 multiplet need to be removed because they are similar to the spectrum
        /// </summary>
        internal void Remove1(AifMs1Multi ms1S, HashSet<int> recalc)
        {
            // Every other linked multiplet drops its back-reference and is queued for
            // recalculation by index; the filter keeps ms1S out of both.
            foreach (var sil in ms1Sil.Where(sil => !sil.Equals(ms1S)))
            {
                recalc.Add(sil.Index);
                sil.Remove(this);
            }
            // After this the peak is linked to ms1S alone, even if ms1S was not linked before.
            ms1Sil.Clear();
            ms1Sil.Add(ms1S);
        }

        /// <summary>
        /// Removes the spectrum from a specific ms1 multiplet
        /// </summary>
        internal void Remove2(AifMs1Multi ms1S)
        {
            // Only this side of the link is removed; the multiplet keeps its reference to this
            // peak unless it is removed there too.
            ms1Sil.Remove(ms1S);
        }

        /// <summary>
        /// Determines whether this peak hat a matching peak in the specified spectrum
        /// </summary>
        internal bool MassMatch(double[] matchedMz, Tolerance tolerance)
        {
            // Shares the single-mass check with AifMs2Multi so both peak kinds match the same way.
            return AifMs2Multi.MassMatch(Mz, matchedMz, tolerance);
        }

        public void Dispose()
        {
            // Clearing and dropping the set makes any later Add or Remove on this object throw.
            ms1Sil.Clear();
            ms1Sil = null;
        }
    }
    /// <summary>
    /// Multiplet in an MSIdx spectrum. Keeps track of corresponding MS1 multiplets.
    /// </summary>
    internal class AifMs2Multi : System.IDisposable
    {
        internal double[] Mz { get; }
        
        internal float[] Intensities { get; private set; }

        internal int[] AaCounts { get; private set; }

        internal int Index { get; private set; }

        internal int Nscans { get; private set; }

        private HashSet<AifMs1Multi> ms1Sil = new HashSet<AifMs1Multi>();

        /// <summary>
        /// Constructor
        /// </summary>
        internal AifMs2Multi(double[] mz, float[] intens, int index, int[] aacounts, int nscans)
        {
            Mz = mz;
            Intensities = intens;
            Index = index;
            AaCounts = aacounts;
            Nscans = nscans;
        }

        /// <summary>
        /// Add ms1 multiplet to this spectrum
        /// </summary>
        internal void Add(AifMs1Multi ms1Sil1)
        {
            ms1Sil.Add(ms1Sil1);
        }

        /// <summary>
        /// Removes a the spectrum from a set of ms1 corresponding multiplets et; ms1 multiplet need to be removed because they are similar to the spectrum
        /// </summary>
        internal void Remove1(AifMs1Multi ms1S, HashSet<int> recalc)
        {
            // Same unlinking as in AifMs2IsoPeak: each other multiplet forgets this one and its
            // index goes into recalc.
            foreach (var sil in ms1Sil.Where(sil => !sil.Equals(ms1S)))
            {
                recalc.Add(sil.Index);
                sil.Remove(this);
            }
            ms1Sil.Clear();
            ms1Sil.Add(ms1S);
        }

        /// <summary>
        /// Removes the spectrum from a specific ms1 multiplet
        /// </summary>
        internal void Remove2(AifMs1Multi ms1S)
        {
            ms1Sil.Remove(ms1S);
        }

        /// <summary>
        /// Determines whether some peaks from this spectrum hat a matching peak in the specified spectrum
        /// </summary>
        internal bool MassMatch(double[] matchedMz, Tolerance tolerance)
        {
            // True as soon as any one mass of the multiplet has a match, so one shared peak is
            // enough.
            foreach (var mz in Mz)
            {
                if (MassMatch(mz, matchedMz, tolerance))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether a specific peak hat a matching peak in the specified spectrum
        /// </summary>
        internal static bool MassMatch(double mz1, double[] matchedMz, Tolerance tolerance)
        {
            // An empty spectrum can never match, and ClosestIndex has no valid index to give.
            if (matchedMz.Length == 0)
            {
                return false;
            }
            // Only the nearest mass is tested; since the nearest is the best candidate, no other
            // mass could match when it fails.
            int matchedIndex = BaseLibS.Num.ArrayUtils.ClosestIndex(matchedMz, mz1);                                                                                                      
            return tolerance.Matches(matchedMz[matchedIndex], mz1);
        }

        public void Dispose()
        {
            ms1Sil.Clear();
            ms1Sil = null;
        }
    }
}
