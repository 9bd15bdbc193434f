/*
 * Bundles the inputs of a DIA analysis and stores them as given, without copying: precursor peak
 * profiles, single MS/MS fragment peak profiles, tags and an m/z range. The constructor checks the
 * expected orderings only through Debug.Assert.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace MaxQuantPLibS.Dia.Data
{
    [Serializable]
    public class DiaData
    {
        /// <summary>
        /// Precursors ordered by Mz
        /// </summary>
        public PrecursorPeakProfile[] Precursors;

        /// <summary>
        /// MS/MS peaks ordered by Mz
        /// </summary>
        public FragmentPeakProfile[] SingleMsmsPeaks;

        /// <summary>
        /// Tags ordered by precursor mass
        /// </summary>
        public TagProfile[] Tags;

        public double MzMin;
        public double MzMax;

        public DiaData(PrecursorPeakProfile[] precursors, FragmentPeakProfile[] singleMsmsPeaks, TagProfile[] tags, double mzMin, double mzMax)
        {
            // Debug.Assert is compiled out of release builds, so unsorted input is accepted
            // silently there. OrderBy is stable, so equal Mz values in any order still pass.
            Debug.Assert(precursors.OrderBy(profile => profile.Mz)
                .SequenceEqual(precursors));
            Debug.Assert(singleMsmsPeaks.OrderBy(profile => profile.Mz)
                .SequenceEqual(singleMsmsPeaks));
            foreach (var tag in tags)
            {
                // Within each tag the fragment peaks must ascend by their first tuple component.
                Debug.Assert(tag.FragmentPeaks.OrderBy(peak => peak.Item1)
                    .SequenceEqual(tag.FragmentPeaks));
            }

            Precursors = precursors;
            SingleMsmsPeaks = singleMsmsPeaks;
            Tags = tags;
            MzMin = mzMin;
            MzMax = mzMax;
        }
    }
}
