/*
 * Defines two kinds of peak profile on the PeakProfile base: precursor profiles and MS/MS fragment
 * profiles. Each exposes the base Peak only through the accessor of its own kind and throws from
 * the other. Reading a fragment profile's precursor peak, or a precursor profile's fragment peaks,
 * therefore raises an exception. Constructors forward unchanged to the base from a single peak, a
 * peak with isotope indices and charges, or an isotope cluster in a peak list layer.
 */
using System;
using BaseLibS.Graph;

namespace MaxQuantPLibS.Dia.Data
{
    [Serializable]
    public class FragmentPeakProfile : PeakProfile
    {
        public override (double, double) PrecursorPeak { get { throw new Exception($"{typeof(FragmentPeakProfile)} does not contain a {nameof(PrecursorPeak)}"); } }
        /// <summary>
        /// Builds a new one-element array on every access.
        /// </summary>
        public override (double mz, double intensity)[] FragmentPeaks => new[] { FragmentPeak };

        public (double mz, double intensity) FragmentPeak => Peak;

        public FragmentPeakProfile(MaxQuantLibS.Data.Peak peak, int peakInd) : base(peak, peakInd)
        {
        }

        public FragmentPeakProfile(MaxQuantLibS.Data.Peak peak, int peakInd, int[] isoInds, int[] charges) : base(peak, peakInd, isoInds, charges)
        {
        }

        public FragmentPeakProfile(MaxQuantLibS.Data.IsotopeCluster ic, int icInd, MaxQuantLibS.Data.IPeakListLayer pl) : base(ic, icInd, pl)
        {
        }

        /// <summary>
        /// The typed overload only lets profiles of the same kind be merged; the merge itself
        /// happens in the base.
        /// </summary>
        public void CombineWith(FragmentPeakProfile peakProfile)
        {
            base.CombineWith(peakProfile);
        }
    }

    [Serializable]
    public class PrecursorPeakProfile : PeakProfile
    {
        public override (double mz, double intensity)[] FragmentPeaks { get { throw new Exception($"{typeof(PrecursorPeakProfile)} does not contain {nameof(FragmentPeaks)}"); } }

        public override (double, double) PrecursorPeak => Peak;

        public PrecursorPeakProfile(MaxQuantLibS.Data.Peak peak, int peakInd) : base(peak, peakInd)
        {
        }

        public PrecursorPeakProfile(MaxQuantLibS.Data.Peak peak, int peakInd, int[] isoInds, int[] charges) : base(peak, peakInd, isoInds, charges)
        {
        }

        public PrecursorPeakProfile(MaxQuantLibS.Data.IsotopeCluster ic, int icInd, MaxQuantLibS.Data.IPeakListLayer pl) : base(ic, icInd, pl)
        {
        }

        public void CombineWith(PrecursorPeakProfile peakProfile)
        {
            base.CombineWith(peakProfile);
        }
    }
}
