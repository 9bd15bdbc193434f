/*
 * Builds elution profiles for DIA peaks by summing smoothed intensities per scan index into a
 * dense array that starts at MinInd, taken from a single peak or from every member of an isotope
 * cluster. Profiles can be merged in place, with m/z weighted by intensity. The static helpers
 * take profiles as (mz, scanInd, profile) tuples. These must be sorted ascending by m/z, because
 * the lookup uses binary search. For a query, the helpers find the candidate with the best cosine
 * inside a ppm window. They use this to pair up or exclude profiles between two sets, and to link
 * profiles that differ by an amino-acid mass into sequence tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Mol;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Dia.Lib;

namespace MaxQuantPLibS.Dia.Data
{
  [Serializable]
  public abstract class PeakProfile:IDiaNode {
    public double Mz { get; private set;}
    public int[] Charges { get; private set; }
    public int[] IsoInds { get; private set; }
    public int PeakInd { get; private set; }
    public int MinInd { get; private set; }
    public double[] Profile { get; private set; }

    public abstract (double mz, double intensity)[] FragmentPeaks { get; }
    public abstract (double,double) PrecursorPeak {get;}

    /// <summary>
    /// Pairs the m/z with the total intensity summed over the whole profile.
    /// </summary>
    protected (double,double) Peak {
      get {
        return (Mz, ArrayUtils.Sum(Profile));
      }
    }

    /// <summary>
    /// A lone peak carries no isotope or charge information, so both arrays start empty.
    /// </summary>
    protected PeakProfile(Peak peak,int peakInd):this(peak, peakInd, new int[0], new int[0]) {}

    protected PeakProfile(Peak peak, int peakInd, int[] isoInds, int[] charges) {
      Mz=peak.MzCentroidAvg;
      Charges=charges;
      (Profile, MinInd) = CalcProfile(new[] { peak }.Select(p=>(p.SmoothIntensities,p.ScanIndices)));
      IsoInds=isoInds;
      PeakInd=peakInd;
    }

    /// <summary>
    /// The m/z is the cluster's mass estimate plus one proton. PeakInd -1 means no single peak is
    /// behind it, and CombineWith's Math.Max lets a real index replace it.
    /// </summary>
    protected PeakProfile(IsotopeCluster ic, int icInd, IPeakListLayer pl) {
      Mz=pl.GetMassEstimate(icInd)+Molecule.massProton;
      Charges=new[] { ic.Charge };
      (Profile, MinInd) = CalcProfile(ic.Members.Select(pl.GetPeak).Select(p => (p.SmoothIntensities, p.ScanIndices)));
      IsoInds=new[] { icInd };
      PeakInd=-1;
    }

    /// <summary>
    /// Peaks that share a scan add together, and scans inside the range that no peak covers stay
    /// zero. Example: peak A has scans 5 and 6 with values 1 and 2, and peak B has scans 6 and 8
    /// with values 3 and 4. The dictionary becomes {5:1, 6:5, 8:4}, so MinInd is 5 and the profile
    /// is [1,5,0,4].
    /// </summary>
    static (double[], int) CalcProfile(IEnumerable<(double[] smoothIntensities, int[] scanIndices)> peaks) {
      var dict=new Dictionary<int, double>();
      foreach(var (profile, scanIndices) in peaks) {
        for(var i=0;i<scanIndices.Length;i++) {
          if(!dict.ContainsKey(scanIndices[i])) dict.Add(scanIndices[i], 0);
          dict[scanIndices[i]]+=profile[i];
        }
      }

      var scanIndices2=dict.Keys.ToArray();
      ArrayUtils.MinMax(scanIndices2, out var bestScanMinInd, out var bestScanMaxInd);
      var profileLength=bestScanMaxInd-bestScanMinInd+1;
      var bestScanProfile=new double[profileLength];

      foreach(var keyValuePair in dict) {
        bestScanProfile[keyValuePair.Key-bestScanMinInd]=keyValuePair.Value;
      }

      return (bestScanProfile, bestScanMinInd);
    }

    /// <summary>
    /// Lays both profiles on one scan axis that spans their union, where overlapping scans add.
    /// Example: this profile has MinInd 3 and length 2, and p has MinInd 4 and length 3. Then
    /// minInd is 3, maxInd is max(5,7)-1=6, and the combined length is 4.
    /// </summary>
    protected void CombineWith(PeakProfile p) {
      var minInd=Math.Min(MinInd, p.MinInd);
      var maxInd=Math.Max(MinInd+Profile.Length, p.MinInd+p.Profile.Length)-1;
      var l=maxInd-minInd+1;
      var combinedProfile=new double[l];

      for(var i=0;i<Profile.Length;i++) {
        combinedProfile[MinInd+i-minInd]=Profile[i];
      }
      
      for(var i=0;i<p.Profile.Length;i++) {
        combinedProfile[p.MinInd+i-minInd]+=p.Profile[i];
      }

      // Both sums are read before Profile is replaced, so the m/z weights come from the two
      // profiles as they were before merging.
      var sum1=ArrayUtils.Sum(Profile);
      var sum2=ArrayUtils.Sum(p.Profile);
      Mz=(sum1*Mz+sum2*p.Mz)/(sum1+sum2);
      Profile=combinedProfile;
      MinInd=minInd;
      Charges=ArrayUtils.UniqueValues(ArrayUtils.Concat(Charges, p.Charges));
      IsoInds=ArrayUtils.UniqueValues(ArrayUtils.Concat(IsoInds, p.IsoInds));
      PeakInd=Math.Max(PeakInd, p.PeakInd);
    }
  }

  public static class PeakProfiles {
    /// <summary>
    /// Compares by m/z alone, so probe tuples with a scan index of -1 and a null profile can be
    /// used as search keys.
    /// </summary>
    static ProfileMzComparer _profileMzComparer = new ProfileMzComparer();

    class ProfileMzComparer:IComparer<(double,int,double[])> {
      public int Compare((double, int, double[]) x, (double, int, double[]) y) {
        return x.Item1.CompareTo(y.Item1);
      }
    }

    /// <summary>
    /// Each entry of others is matched to its best partner in profiles. Matches come back as
    /// (profiles index, others index) pairs and misses as others indices. Several others may match
    /// the same profile.
    /// </summary>
    internal static (List<(int,int)> unionPx, List<int> distinctOthers) Union((double mz, int scanInd, double[] profile)[] profiles, (double mz, int scanInd, double[] profile)[] others, double tolPpm, double corrThreshold) {
      var matches = new List<(int, int)>();
      var misMatches = new List<int>();
      for (var i=0;i<others.Length;i++) {
        var profile=others[i];
        var ind=BestMatch(profiles, profile, tolPpm, corrThreshold, out _);
        if(ind>=0) {
          matches.Add((ind, i));
        } else {
          misMatches.Add(i);
        }
      }
      return (matches, misMatches);
    }

    /// <summary>
    /// Collects every profiles index that some entry of others matches, then hands that set and
    /// profiles.Length to ArrayUtils.Complement.
    /// </summary>
    internal static int[] Except((double mz, int scanInd, double[] profile)[] profiles, (double mz, int scanInd, double[] profile)[] others, double tolPpm, double corrThreshold) {
      var usedInds = new HashSet<int>();
      foreach(var profile in others) {
        var ind=BestMatch(profiles, profile, tolPpm, corrThreshold, out _);
        if (ind >= 0) {
          usedInds.Add(ind);
        }
      }
      return ArrayUtils.Complement(usedInds, profiles.Length);
    }

    /// <summary>
    /// Returns the first index whose element compares at or above value, or -1 if value is above
    /// the last element. Example: for m/z values [100,200,300] and value 150, BinarySearch gives
    /// -2, and -1-(-2) is 1. On an exact hit it steps back over neighbours that are equal by
    /// Equals.
    /// </summary>
    public static int CeilIndex<T>(T[] array, T value, IComparer<T> comparer) where T:IComparable<T> {
      var l=array.Length;
      if(l==0) return -1;
      if(comparer.Compare(value,array[l-1])>0) return -1;
      if(comparer.Compare(value, array[0])<0) return 0;
      var closestInd=Array.BinarySearch(array, value, comparer);
      if (closestInd<0) return -1-closestInd;
      
      while (closestInd>0 && array[closestInd-1].Equals(array[closestInd])) closestInd--;
      return closestInd;
    }

    /// <summary>
    /// Returns the last index whose element compares at or below value, or -1 if value is below the
    /// first element. Example: for [100,200,300] and value 250, BinarySearch gives -3, and -2-(-3)
    /// is 1. On an exact hit it steps forward over neighbours that are equal by Equals.
    /// </summary>
    public static int FloorIndex<T>(T[] array, T value, IComparer<T> comparer) where T:IComparable<T> {
      var l=array.Length;
      if(l==0) return -1;
      if(comparer.Compare(value,array[l-1])>0) return l-1;
      if(comparer.Compare(value, array[0])<0) return -1;
      var closestInd=Array.BinarySearch(array, value, comparer);
      if (closestInd<0) return -2-closestInd;
      
      while (closestInd<array.Length-1 && array[closestInd+1].Equals(array[closestInd])) closestInd++;
      return closestInd;
    }

    static int BestMatch((double mz, int scanInd, double[] profile)[] profiles, (double mz, int scanInd, double[] profile) profile, double tolPpm, double corrThreshold, out double correlation) {
      // The tolerance scales as tolPpm*mz*1e-6. Example: tolPpm 10 at mz 500 gives ±0.005.
      var mzTol=tolPpm*profile.mz*1e-6;
      var minMz=profile.mz-mzTol;
      var maxMz=profile.mz+mzTol;
      // If the window falls between two neighbouring entries, startInd ends up greater than endInd
      // and the loop below does not run, so the result is -1.
      var startInd = CeilIndex(profiles, (minMz, -1, null), _profileMzComparer);
      var endInd = FloorIndex(profiles, (maxMz, -1, null), _profileMzComparer);

      if (startInd<0 || endInd<0) {
        correlation=0;
        return -1;
      }

      var inds=new List<int>();
      var corrs=new List<double>();

      // Only candidates whose cosine reaches corrThreshold are kept, and among those the one with
      // the highest cosine is returned.
      for (var i=startInd;i<=endInd;i++) {
        var (_,scanInd,p)=profiles[i];
        var corr = DiaNodeUtils.Cosine((profile.scanInd, profile.profile), (scanInd, p));
        if (corr >= corrThreshold) {
          inds.Add(i);
          corrs.Add(corr);
        }
      }

      if (inds.Count==0) {
        correlation=0;
        return -1;
      }
      if(inds.Count==1) {
        correlation=corrs[0];
        return inds[0];
      }

      var bestInd=ArrayUtils.MaxInd(corrs);
      correlation=corrs[bestInd];
      return inds[bestInd];
    }

    /// <summary>
    /// Each profile is linked to at most one partner, the one whose m/z matches its own shifted by
    /// an amino-acid mass (fixed modifications included) with the best correlation. Each link is
    /// labelled with that letter. TagUtils.FindPaths turns the links into paths, which are ordered
    /// longest first and filtered with NonOverlapping.
    /// </summary>
    public static (int[] path, string sequence)[] FindTags((double mz, int scanInd, double[] profile)[] profiles, double tolPpm, double corrThreshold, Dictionary<char, double> fixedModificationMasses) {
      var (aas, deltaMasses) = TagUtils.AminoAcidsMassesWithFixedModifications(AminoAcids.standardAminoAcids, fixedModificationMasses).UnZip();

      var dict=new Dictionary<(int profileInd, int profileMatchInd), char>();
      for(var i=0;i<profiles.Length;i++) {
        var profile = profiles[i];
        var (ind, aaInd) = GetBestIndex(profiles, profile, deltaMasses, tolPpm, corrThreshold);
        if (ind<0) continue;
        dict[(i, ind)]=aas[aaInd];
      }
      var allPaths = TagUtils.FindPaths(dict).OrderByDescending(path => path.Item1.Length);
      var paths = allPaths.NonOverlapping(path => path.Item1).ToArray();
      return paths;
    }

    /// <summary>
    /// Runs BestMatch once per delta mass and keeps the hit with the highest correlation. The first
    /// item returned is an index into profiles, not a scan index. The result is (-1,-1) when no
    /// delta matches.
    /// </summary>
    static (int scanInd, int deltaInd) GetBestIndex((double mz, int scanInd, double[] profile)[] profiles, (double mz, int scanInd, double[] profile) profile, double[] deltaMasses, double tolPpm, double corrThreshold) {
      var results = new List<(int,int)>();
      var corrss = new List<double>();
      for (var deltaInd = 0; deltaInd < deltaMasses.Length; deltaInd++) {
        var deltaMass=deltaMasses[deltaInd];
        var ind=BestMatch(profiles, (profile.mz+deltaMass, profile.scanInd, profile.profile), tolPpm, corrThreshold, out var corrs);
        if (ind<0) continue;

        results.Add((ind, deltaInd));
        corrss.Add(corrs);
      }

      if (results.Count==0) {
        return (-1, -1);
      }

      if (results.Count==1) {
        return results[0];
      }

      var corrs2 = corrss.ToArray();
      var ind2=ArrayUtils.MaxInd(corrs2);
      return results[ind2];
    }
  }
}
