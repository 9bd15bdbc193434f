/*
 * Merges the elution profiles of the fragment peaks that form a sequence tag into one dense
 * profile over scan indices, and keeps the tag's sequence and each fragment's peak. A tag has no
 * precursor, so reading PrecursorPeak throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;

namespace MaxQuantPLibS.Dia.Data {
  [Serializable]
  public class TagProfile:IDiaNode {
    public int MinInd { get; }
    public double[] Profile { get; }
    public (double, double)[] FragmentPeaks { get; }

    public (double, double) PrecursorPeak {
      get {
        throw new ArgumentException($"{nameof(TagProfile)} does not contain a {nameof(PrecursorPeak)}.");
      }
    }

    public string Sequence { get; }

    public TagProfile(FragmentPeakProfile[] peakProfiles, string sequence) {
      Sequence=sequence;
      var dict = new Dictionary<int, double>();

      foreach (var peakProfile in peakProfiles) {
        for (var i = 0; i < peakProfile.Profile.Length; i++) {
          // Each fragment's scans start at its MinInd, overlapping scans add and uncovered scans
          // stay zero. Example: fragments with MinInd 2 and length 2, and MinInd 5 and length 1,
          // give MinInd 2 and a profile of length 4 with zero at scan 4.
          var scanInd = peakProfile.MinInd + i;
          if (!dict.ContainsKey(scanInd)) dict.Add(scanInd, 0);
          dict[scanInd] += peakProfile.Profile[i];
        }
      }

      var scanIndices2 = dict.Keys.ToArray();
      ArrayUtils.MinMax(scanIndices2, out var bestScanMinInd, out var bestScanMaxInd);
      MinInd = bestScanMinInd;
      Profile = new double[bestScanMaxInd - bestScanMinInd + 1];

      foreach (var keyValuePair in dict) {
        Profile[keyValuePair.Key - bestScanMinInd] = keyValuePair.Value;
      }

      // The fragment peaks follow the order of peakProfiles.
      FragmentPeaks = peakProfiles.Select(profile => profile.FragmentPeak).ToArray();
    }
  }
}
