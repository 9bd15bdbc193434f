/*
 * Turns the reader's scan descriptions for one ion polarity into per-level parallel arrays, then
 * answers lookups and spectrum reads from them. The constructor makes one ordered pass over
 * RawFile.GetScanInfos. It sorts scans into MS1, MS2 and the rest, recording for each MS2 scan the
 * preceding MS1 index and its event number since that MS1, and for each other scan the latest
 * preceding MS2 index. Afterwards the per-scan arrays are filled and MS3 scans are linked to MS2
 * scans by precursor m/z. Spectrum methods map a level index to a scan number and delegate to the
 * owning RawFile. Dispose unregisters the layer so that GetLayer builds a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Ms;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Search;

namespace MsLib.Raw
{
	/// <summary>
	/// The scans of one ion polarity of a raw file, split by MS level. Each level keeps its scans
	/// in acquisition order; a scan is addressed by its index within its level ("Ms1 index",
	/// "Ms2 index", ...), and the arrays below are parallel to these indices.
	/// </summary>
	public class RawFileLayer : IDisposable
	{
		private readonly RawFile rawFile;
		public bool Positive { get; }

		public int[] Ms1ScanNumbers { get; private set; }
		public double[] Ms1Rt { get; private set; }
		public double[] Ms1Tic { get; private set; }
		/// <summary>
		/// Lowest and highest m/z scanned over all MS1 scans (Ms2MassMin/Max: over all MS2 scans) of the layer.
		/// </summary>
		public double Ms1MassMin { get; private set; }
		public double Ms1MassMax { get; private set; }
		/// <summary>
		/// Per-scan scanned m/z bounds as the reader gave them; NaN entries are allowed and are
		/// skipped by WholeRange when the layer-wide minimum and maximum are formed.
		/// </summary>
		private double[] ms1MassMins;
		private double[] ms1MassMaxs;
		public double[] Ms1BasepeakIntensities { get; private set; }
		public double[] Ms1IonInjectionTimes { get; private set; }
		public double[] Ms1ElapsedTimes { get; private set; }
		public double[] Ms1Resolution { get; private set; }
		public bool[] Ms1IsSim { get; private set; }
		/// <summary>
		/// Kept so the diagnostic getters can read fields that are not copied into arrays; Dispose
		/// sets ms1Infos and ms2Infos to null.
		/// </summary>
		private bool[] ms1HasProfile;
		private ScanInfo[] ms1Infos;

		public int[] Ms2ScanNumbers { get; private set; }
		public double[] Ms2Rt { get; private set; }
		public double[] Ms2Tic { get; private set; }
		public double Ms2MassMin { get; private set; }
		public double Ms2MassMax { get; private set; }
		private double[] ms2MassMins;
		private double[] ms2MassMaxs;
		public double[] Ms2BasepeakIntensities { get; private set; }
		public double[] Ms2IonInjectionTimes { get; private set; }
		public double[] Ms2ElapsedTimes { get; private set; }
		public double[] Ms2Resolution { get; private set; }
		public double[] Ms2Mz { get; private set; }
		public double[] Ms2MonoisotopicMz { get; private set; }
		public double[] Ms2IsolationMin { get; private set; }
		public double[] Ms2IsolationMax { get; private set; }
		public double[] Ms2Energies { get; private set; }
		public int[] Ms2Summations { get; private set; }
		public int[] Ms2ScanEventNumbers { get; private set; }
		public MsmsMassAnalyzerEnum[] Ms2MassAnalyzers { get; private set; }
		/// <summary>
		/// Returns the same array object as the public field ms2FragmentationTypes, so a write
		/// through either is seen by both.
		/// </summary>
		public FragmentationTypeEnum[] Ms2FragTypes => ms2FragmentationTypes;
		public FragmentationTypeEnum[] ms2FragmentationTypes;
		private bool[] ms2HasProfile;
		private ScanInfo[] ms2Infos;
		/// <summary>
		/// For each Ms2 index the Ms3 indices of the MS3 scans that fragment its products.
		/// </summary>
		public int[][] Ms2DependentMs3Inds { get; private set; }

		public int[] Ms3ScanNumbers { get; private set; }
		public double[] Ms3Rt { get; private set; }
		public double[] Ms3Tic { get; private set; }
		public double[] Ms3IonInjectionTimes { get; private set; }
		public double[] Ms3ParentMz1 { get; private set; }
		public double[] Ms3ParentMz2 { get; private set; }
		public MsmsMassAnalyzerEnum[] Ms3MassAnalyzers { get; private set; }
		public FragmentationTypeEnum[] ms3FragmentationTypes;
		private bool[] ms3HasProfile;

		/// <summary>
		/// The distinct resolution values of the MS1 scans, ascending.
		/// </summary>
		public double[] Ms1ResolutionValues { get; private set; }
		/// <summary>
		/// Distinct (min, max) MS1 scan ranges in order of first appearance; ms1MassRangeIndex
		/// gives each MS1 scan its position in this list.
		/// </summary>
		private double[][] ms1MassRanges;
		private byte[] ms1MassRangeIndex;
		/// <summary>
		/// Holds ms1.Count - 1 at the moment the MS2 scan was met, so it is -1 for MS2 scans that
		/// come before any MS1 scan.
		/// </summary>
		private int[] ms2PreviousMs1Ind;
		/// <summary>
		/// Refers to the same array as Ms2ScanEventNumbers once the constructor has run.
		/// </summary>
		private int[] ms2ScanEventNumbers;
		/// <summary>
		/// Inverse of Ms2ScanNumbers; if a scan number occurred twice, the later Ms2 index wins.
		/// </summary>
		private readonly Dictionary<int, int> ms2IndexOfScanNumber = new Dictionary<int, int>();

		public RawFileLayer(RawFile rawFile, bool positive)
		{
			this.rawFile = rawFile;
			Positive = positive;
			List<KeyValuePair<int, ScanInfo>> ms1 = new List<KeyValuePair<int, ScanInfo>>();
			List<KeyValuePair<int, ScanInfo>> ms2 = new List<KeyValuePair<int, ScanInfo>>();
			List<KeyValuePair<int, ScanInfo>> ms3 = new List<KeyValuePair<int, ScanInfo>>();
			List<int> prevMs1 = new List<int>();
			List<int> eventNumbers = new List<int>();
			List<int> ms3Master = new List<int>();
			// Counts MS2 scans since the last MS1 scan and is reset at each MS1. Example: MS1,
			// MS2, MS2, MS1, MS2 gives event numbers 1, 2, 1.
			int eventNumber = 0;
			foreach (KeyValuePair<int, ScanInfo> p in rawFile.GetScanInfos())
			{
				// Scans of the other polarity are left out completely, so every index in this
				// layer counts only scans of its own polarity.
				if (p.Value.positiveIonMode != positive)
				{
					continue;
				}
				switch (p.Value.msLevel)
				{
					case MsLevel.ms1:
						ms1.Add(p);
						eventNumber = 0;
						break;
					case MsLevel.ms2:
						ms2.Add(p);
						prevMs1.Add(ms1.Count - 1);
						eventNumbers.Add(++eventNumber);
						break;
					// Any level other than ms1 and ms2 lands in the MS3 lists.
					default:
						ms3.Add(p);
						// The provisional master is the latest MS2 index so far, or -1 when no MS2
						// scan has been seen yet.
						ms3Master.Add(ms2.Count - 1);
						break;
				}
			}
			ms1Infos = ms1.Select(p => p.Value).ToArray();
			Ms1ScanNumbers = ms1.Select(p => p.Key).ToArray();
			Ms1Rt = ms1Infos.Select(s => (double)s.rt).ToArray();
			Ms1Tic = ms1Infos.Select(s => (double)s.tic).ToArray();
			ms1MassMins = ms1Infos.Select(s => s.min).ToArray();
			ms1MassMaxs = ms1Infos.Select(s => s.max).ToArray();
			Ms1MassMin = WholeRange(ms1MassMins, true);
			Ms1MassMax = WholeRange(ms1MassMaxs, false);
			Ms1BasepeakIntensities = ms1Infos.Select(s => (double)s.basepeakIntensity).ToArray();
			Ms1IonInjectionTimes = ms1Infos.Select(s => (double)s.ionInjectionTime).ToArray();
			Ms1ElapsedTimes = ms1Infos.Select(s => (double)s.elapsedTime).ToArray();
			Ms1Resolution = ms1Infos.Select(s => s.resolution).ToArray();
			Ms1IsSim = ms1Infos.Select(s => s.isSim).ToArray();
			// With no MS1 scans, DefaultIfEmpty makes this 1 instead of Max throwing on an empty
			// sequence.
			Ms1MaxNumIms = ms1Infos.Select(s => s.numIms).DefaultIfEmpty(1).Max();
			ms1HasProfile = ms1Infos.Select(s => s.hasProfile).ToArray();
			// NaN resolutions are dropped, so GetMs1IndsForResolution addresses only real values
			// by their position in this ascending list.
			Ms1ResolutionValues = Ms1Resolution.Where(r => !double.IsNaN(r)).Distinct().OrderBy(r => r).ToArray();
			List<double[]> ranges = new List<double[]>();
			ms1MassRangeIndex = new byte[ms1Infos.Length];
			for (int i = 0; i < ms1Infos.Length; i++)
			{
				// Matching uses ==, so a scan with NaN bounds never matches an earlier entry and
				// adds a new range each time.
				int ind = ranges.FindIndex(r => r[0] == ms1MassMins[i] && r[1] == ms1MassMaxs[i]);
				if (ind < 0)
				{
					ind = ranges.Count;
					ranges.Add(new[] {ms1MassMins[i], ms1MassMaxs[i]});
				}
				// The byte caps the stored index at 255; every scan whose range is the 256th or
				// later distinct one shares index 255, while ms1MassRanges and Ms1MassRangeCount
				// keep all of them.
				ms1MassRangeIndex[i] = (byte)Math.Min(ind, byte.MaxValue);
			}
			ms1MassRanges = ranges.ToArray();

			ms2Infos = ms2.Select(p => p.Value).ToArray();
			Ms2ScanNumbers = ms2.Select(p => p.Key).ToArray();
			for (int i = 0; i < Ms2ScanNumbers.Length; i++)
			{
				ms2IndexOfScanNumber[Ms2ScanNumbers[i]] = i;
			}
			Ms2Rt = ms2Infos.Select(s => (double)s.rt).ToArray();
			Ms2Tic = ms2Infos.Select(s => (double)s.tic).ToArray();
			ms2MassMins = ms2Infos.Select(s => s.min).ToArray();
			ms2MassMaxs = ms2Infos.Select(s => s.max).ToArray();
			Ms2MassMin = WholeRange(ms2MassMins, true);
			Ms2MassMax = WholeRange(ms2MassMaxs, false);
			Ms2BasepeakIntensities = ms2Infos.Select(s => (double)s.basepeakIntensity).ToArray();
			Ms2IonInjectionTimes = ms2Infos.Select(s => (double)s.ionInjectionTime).ToArray();
			Ms2ElapsedTimes = ms2Infos.Select(s => (double)s.elapsedTime).ToArray();
			Ms2Resolution = ms2Infos.Select(s => s.resolution).ToArray();
			Ms2Mz = ms2Infos.Select(s => s.ms2ParentMz).ToArray();
			Ms2MonoisotopicMz = ms2Infos.Select(s => s.ms2MonoMz).ToArray();
			Ms2IsolationMin = ms2Infos.Select(s => s.ms2IsolationMin).ToArray();
			Ms2IsolationMax = ms2Infos.Select(s => s.ms2IsolationMax).ToArray();
			Ms2Energies = ms2Infos.Select(s => (double)s.energy).ToArray();
			Ms2Summations = ms2Infos.Select(s => s.summations).ToArray();
			Ms2MassAnalyzers = ms2Infos.Select(s => s.analyzer).ToArray();
			ms2FragmentationTypes = ms2Infos.Select(s => s.ms2FragType).ToArray();
			ms2HasProfile = ms2Infos.Select(s => s.hasProfile).ToArray();
			ms2PreviousMs1Ind = prevMs1.ToArray();
			Ms2ScanEventNumbers = eventNumbers.ToArray();
			ms2ScanEventNumbers = Ms2ScanEventNumbers;

			ScanInfo[] ms3Infos = ms3.Select(p => p.Value).ToArray();
			Ms3ScanNumbers = ms3.Select(p => p.Key).ToArray();
			Ms3Rt = ms3Infos.Select(s => (double)s.rt).ToArray();
			Ms3Tic = ms3Infos.Select(s => (double)s.tic).ToArray();
			Ms3IonInjectionTimes = ms3Infos.Select(s => (double)s.ionInjectionTime).ToArray();
			Ms3ParentMz1 = ms3Infos.Select(s => s.ms2ParentMz).ToArray();
			Ms3ParentMz2 = ms3Infos.Select(s => s.ms3ParentMz).ToArray();
			Ms3MassAnalyzers = ms3Infos.Select(s => s.analyzer).ToArray();
			ms3FragmentationTypes = ms3Infos.Select(s => s.ms2FragType).ToArray();
			ms3HasProfile = ms3Infos.Select(s => s.hasProfile).ToArray();
			List<int>[] dependents = new List<int>[Ms2ScanNumbers.Length];
			for (int i = 0; i < dependents.Length; i++)
			{
				dependents[i] = new List<int>();
			}
			// Every MS3 index gets a master here before the dependent lists are built.
			for (int i = 0; i < ms3Master.Count; i++)
			{
				// The MS3 scan belongs to the last preceding MS2 scan whose precursor it fragments.
				int master = ms3Master[i];
				// Searches back from the provisional master through at most 20 MS2 scans (master
				// 30 checks 30 down to 11) for a precursor within 0.01 of the MS3 scan's first
				// parent m/z. If none matches, the provisional master is kept; if it is -1, the
				// loop does not run and the MS3 scan is attached to no MS2 scan.
				for (int j = master; j >= 0 && j > master - 20; j--)
				{
					if (Math.Abs(Ms2Mz[j] - Ms3ParentMz1[i]) < 0.01)
					{
						master = j;
						break;
					}
				}
				if (master >= 0)
				{
					dependents[master].Add(i);
				}
			}
			Ms2DependentMs3Inds = dependents.Select(l => l.ToArray()).ToArray();
		}

		public string Name => rawFile.Name;
		public int Ms1Count => Ms1ScanNumbers.Length;
		public int Ms2Count => Ms2ScanNumbers.Length;
		public int Ms3Count => Ms3ScanNumbers.Length;

		/// <summary>
		/// Number of ion-mobility steps per MS1 frame; 1 for files without ion mobility.
		/// </summary>
		public int Ms1MaxNumIms { get; private set; }
		public int Ms1MassRangeCount => ms1MassRanges.Length;

		public double GetMs1Time(int ms1Ind) => Ms1Rt[ms1Ind];
		public double GetMs2Time(int ms2Ind) => Ms2Rt[ms2Ind];

		/// <summary>
		/// The span runs from the midpoint with the previous scan time to the midpoint with the
		/// next one. Example: times 10, 12, 16 give [11, 14] for index 1. The first and last scans
		/// use their own time on their open side.
		/// </summary>
		public double[] GetTimeSpan(int ms1Ind)
		{
			double start = ms1Ind > 0 ? (Ms1Rt[ms1Ind - 1] + Ms1Rt[ms1Ind]) / 2 : Ms1Rt[ms1Ind];
			double end = ms1Ind < Ms1Count - 1 ? (Ms1Rt[ms1Ind] + Ms1Rt[ms1Ind + 1]) / 2 : Ms1Rt[ms1Ind];
			return new[] {start, end};
		}

		/// <summary>
		/// The MS1 index whose retention time is closest to rt.
		/// </summary>
		public int GetMs1IndexFromRt(double rt)
		{
			if (Ms1Count == 0)
			{
				return -1;
			}
			// BinarySearch relies on Ms1Rt being ascending. A miss returns the complement of the
			// first larger element's index, which is undone on the next line.
			int ind = Array.BinarySearch(Ms1Rt, rt);
			if (ind >= 0)
			{
				return ind;
			}
			ind = ~ind;
			if (ind == 0)
			{
				return 0;
			}
			if (ind >= Ms1Count)
			{
				return Ms1Count - 1;
			}
			// Ties go to the earlier scan. Example: times 10 and 12 with rt 11 give ind 1, and 1
			// <= 1 picks index 0.
			return rt - Ms1Rt[ind - 1] <= Ms1Rt[ind] - rt ? ind - 1 : ind;
		}

		public int GetMs2IndexFromScanNumber(int scanNumber)
		{
			return ms2IndexOfScanNumber.TryGetValue(scanNumber, out int ind) ? ind : -1;
		}

		public int GetScanNumberFromMs2Index(int ms2Ind) => Ms2ScanNumbers[ms2Ind];
		public int GetScanEventNumberForMs2Ind(int ms2Ind) => ms2ScanEventNumbers[ms2Ind];

		/// <summary>
		/// The precursor m/z of an MS2 scan, shifted by the given amount.
		/// </summary>
		public double GetMs2ParentMz(int ms2Ind, double shift) => Ms2Mz[ms2Ind] + shift;
		public double GetMs2MonoisotopicMz(int ms2Ind) => Ms2MonoisotopicMz[ms2Ind];
		public double GetMs2IsolationMin(int ms2Ind) => Ms2IsolationMin[ms2Ind];
		public double GetMs2IsolationMax(int ms2Ind) => Ms2IsolationMax[ms2Ind];
		public double GetMs3ParentMz1(int ms3Ind) => Ms3ParentMz1[ms3Ind];
		public FragmentationTypeEnum GetMs2FragmentationType(int ms2Ind) => ms2FragmentationTypes[ms2Ind];
		public FragmentationTypeEnum GetMs3FragmentationType(int ms3Ind) => ms3FragmentationTypes[ms3Ind];
		/// <summary>
		/// The MS/MS analyzer value is cast by its underlying number into MassAnalyzerEnum.
		/// </summary>
		public MassAnalyzerEnum GetMs2MassAnalyzer(int ms2Ind) => (MassAnalyzerEnum)Ms2MassAnalyzers[ms2Ind];
		public MassAnalyzerEnum GetMs3MassAnalyzer(int ms3Ind) => (MassAnalyzerEnum)Ms3MassAnalyzers[ms3Ind];
		public bool HasMs1Profile(int ms1Ind) => ms1HasProfile[ms1Ind];
		public bool HasMs2Profile(int ms2Ind) => ms2HasProfile[ms2Ind];
		public bool HasMs3Profile(int ms3Ind) => ms3HasProfile[ms3Ind];

		/// <summary>
		/// The MS1 scan acquired last before the MS2 scan, or -1 when there is none.
		/// </summary>
		public int GetPreviousMs1IndForMs2Ind(int ms2Ind) => ms2PreviousMs1Ind[ms2Ind];

		/// <summary>
		/// The MS1 scan closest in time to the MS2 scan.
		/// </summary>
		public int GetClosestMs1IndForMs2Ind(int ms2Ind) => GetMs1IndexFromRt(Ms2Rt[ms2Ind]);

		/// <summary>
		/// The MS1 scan on which the MS2 precursor was selected (the one acquired before it, or the
		/// first one when the MS2 scan precedes all MS1 scans).
		/// </summary>
		public int GetMasterMs1Index(int ms2Ind) => Math.Max(0, Math.Min(ms2PreviousMs1Ind[ms2Ind], Ms1Count - 1));

		/// <summary>
		/// Reads the analyzer recorded on the MS2 scan itself, not a value stored for its MS1
		/// master.
		/// </summary>
		public MassAnalyzerEnum GetMasterMassAnalyzer(int ms2Ind) => (MassAnalyzerEnum)Ms2MassAnalyzers[ms2Ind];

		/// <summary>
		/// For each Ms2 index plus offset the Ms1 index of its master scan.
		/// </summary>
		public int[] GetMs2IndToMs1Ind(int offset)
		{
			int[] result = new int[Ms2Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = GetMasterMs1Index(i) + offset;
			}
			return result;
		}

		public int[] GetMs1IndsForResolution(int resolutionIndex)
		{
			// An index past the known values yields NaN. Since NaN equals nothing, no scan is
			// returned then, unless there are no known values at all; in that case every MS1 scan
			// is returned.
			double res = Ms1ResolutionValues.Length > resolutionIndex ? Ms1ResolutionValues[resolutionIndex] : double.NaN;
			List<int> result = new List<int>();
			for (int i = 0; i < Ms1Count; i++)
			{
				if (Ms1ResolutionValues.Length == 0 || Ms1Resolution[i] == res)
				{
					result.Add(i);
				}
			}
			return result.ToArray();
		}

		public double GetMaxMs2IsolationWidth()
		{
			double max = 0;
			for (int i = 0; i < Ms2Count; i++)
			{
				// Widths that come out NaN are ignored; with no MS2 scans, or only NaN widths, the
				// result is 0.
				double w = Ms2IsolationMax[i] - Ms2IsolationMin[i];
				if (!double.IsNaN(w) && w > max)
				{
					max = w;
				}
			}
			return max;
		}

		/// <summary>
		/// The MS2 scans whose precursor lies in the m/z range and whose time lies in the time range.
		/// </summary>
		public List<int> GetMs2InRectangle(double lowerMz, double upperMz, double lowerTime, double upperTime, double shift)
		{
			List<int> result = new List<int>();
			for (int i = 0; i < Ms2Count; i++)
			{
				// Both bounds and both time limits are inclusive, and the shift is added to the
				// precursor m/z before the test.
				double mz = GetMs2ParentMz(i, shift);
				if (mz >= lowerMz && mz <= upperMz && Ms2Rt[i] >= lowerTime && Ms2Rt[i] <= upperTime)
				{
					result.Add(i);
				}
			}
			return result;
		}

		/// <summary>
		/// The distinct isolation windows of the MS2 scans (DIA windows), ordered by lower bound.
		/// </summary>
		public void GetDiaRanges(out double[] mzMin, out double[] mzMax)
		{
			List<Tuple<double, double>> windows = new List<Tuple<double, double>>();
			for (int i = 0; i < Ms2Count; i++)
			{
				Tuple<double, double> w = Tuple.Create(Ms2IsolationMin[i], Ms2IsolationMax[i]);
				// Tuple equality compares the doubles with Equals, so windows with NaN bounds are
				// collected once rather than repeatedly.
				if (!windows.Contains(w))
				{
					windows.Add(w);
				}
			}
			// Tuples sort by lower bound first, then by upper bound for equal lower bounds.
			windows.Sort();
			mzMin = windows.Select(w => w.Item1).ToArray();
			mzMax = windows.Select(w => w.Item2).ToArray();
		}

		/// <summary>
		/// For each DIA window (ordered as in <see cref="GetDiaRanges"/>) the MS2 indices acquired with it.
		/// </summary>
		public int[][] GetDiaMs2Indices()
		{
			GetDiaRanges(out double[] mzMin, out double[] mzMax);
			List<int>[] result = new List<int>[mzMin.Length];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = new List<int>();
			}
			for (int i = 0; i < Ms2Count; i++)
			{
				for (int j = 0; j < mzMin.Length; j++)
				{
					// Equals rather than == is used so that NaN windows still find their slot from
					// GetDiaRanges. The break assigns each scan to only one window.
					if (mzMin[j].Equals(Ms2IsolationMin[i]) && mzMax[j].Equals(Ms2IsolationMax[i]))
					{
						result[j].Add(i);
						break;
					}
				}
			}
			return result.Select(l => l.ToArray()).ToArray();
		}

		/// <summary>
		/// Runs of consecutive SIM scans between full MS1 scans, as lists of Ms1 indices.
		/// </summary>
		public int[][] GetConsecutiveSimScans()
		{
			List<int[]> result = new List<int[]>();
			List<int> current = new List<int>();
			for (int i = 0; i < Ms1Count; i++)
			{
				// A full scan closes the current run. Example: full, SIM, SIM, full, SIM gives
				// [[1, 2], [4]], and a trailing run is added after the loop.
				if (Ms1IsSim[i])
				{
					current.Add(i);
				}
				else if (current.Count > 0)
				{
					result.Add(current.ToArray());
					current.Clear();
				}
			}
			if (current.Count > 0)
			{
				result.Add(current.ToArray());
			}
			return result.ToArray();
		}

		private static double WholeRange(double[] x, bool min)
		{
			double[] valid = x.Where(v => !double.IsNaN(v)).ToArray();
			// Returns NaN when the array is empty or all its values are NaN.
			return valid.Length == 0 ? double.NaN : min ? valid.Min() : valid.Max();
		}

		public void GetMs1MassRange(int ms1Ind, out double min, out double max)
		{
			min = ms1MassMins[ms1Ind];
			max = ms1MassMaxs[ms1Ind];
		}

		public void GetMs2MassRange(int ms2Ind, out double min, out double max)
		{
			min = ms2MassMins[ms2Ind];
			max = ms2MassMaxs[ms2Ind];
		}

		/// <summary>
		/// Bins the points (x, y) with x in [minTime, maxTime] into binCount equal bins and returns
		/// the minimum (row 0) and maximum (row 1) of y per bin; empty bins hold NaN.
		/// </summary>
		public static double[][] CalcBinMinMaxInSpectrum(double minTime, double maxTime, int binCount, double[] x, double[] y)
		{
			double[] min = new double[binCount];
			double[] max = new double[binCount];
			for (int i = 0; i < binCount; i++)
			{
				min[i] = double.NaN;
				max[i] = double.NaN;
			}
			// Example: a range from 0 to 10 with 5 bins gives width 2, so x = 3 falls into bin 1.
			// A non-positive width skips every point, leaving all bins NaN.
			double width = (maxTime - minTime) / binCount;
			for (int i = 0; i < x.Length; i++)
			{
				if (x[i] < minTime || x[i] > maxTime || width <= 0)
				{
					continue;
				}
				// A point exactly at maxTime would compute bin binCount, so it is clamped into the
				// last bin (x = 10 above gives 5, stored in bin 4).
				int bin = Math.Min(binCount - 1, (int)((x[i] - minTime) / width));
				if (double.IsNaN(min[bin]) || y[i] < min[bin])
				{
					min[bin] = y[i];
				}
				if (double.IsNaN(max[bin]) || y[i] > max[bin])
				{
					max[bin] = y[i];
				}
			}
			return new[] {min, max};
		}

		public byte GetMs1MassRangeIndex(int ms1Ind) => ms1MassRangeIndex[ms1Ind];

		public void GetMs1DiagnosticData(int ms1Ind, out double intensityCorrectionFactor, out double emIntenseComp,
			out double rawOvFtT, out double agcFill)
		{
			GetDiagnosticData(ms1Infos[ms1Ind], out intensityCorrectionFactor, out emIntenseComp, out rawOvFtT, out agcFill);
		}

		public void GetMs2DiagnosticData(int ms2Ind, out double intensityCorrectionFactor, out double emIntenseComp,
			out double rawOvFtT, out double agcFill)
		{
			GetDiagnosticData(ms2Infos[ms2Ind], out intensityCorrectionFactor, out emIntenseComp, out rawOvFtT, out agcFill);
		}

		private static void GetDiagnosticData(ScanInfo info, out double intensityCorrectionFactor,
			out double emIntenseComp, out double rawOvFtT, out double agcFill)
		{
			intensityCorrectionFactor = info.intenseCompFactor;
			emIntenseComp = info.emIntenseComp;
			rawOvFtT = info.rawOvFtT;
			agcFill = info.agcFill;
		}

		/// <summary>
		/// Peaks of the MS1 scans between the two Ms1 indices (summed by the reader when they differ).
		/// </summary>
		public Spectrum GetMs1Spectrum(int ms1IndMin, int ms1IndMax, int imsIndexMin, int imsIndexMax,
			bool readCentroids, float resolution, double mzMin, double mzMax)
		{
			// Indices are turned into scan numbers here because RawFile.ReadSpectrum addresses
			// scans by number; any combining of the scans in the range is done by the reader.
			return rawFile.ReadSpectrum(Ms1ScanNumbers[ms1IndMin], Ms1ScanNumbers[ms1IndMax], imsIndexMin,
				imsIndexMax, readCentroids, resolution, mzMin, mzMax);
		}

		public Spectrum GetMs1Spectrum(int ms1Ind)
		{
			// Centroids are read exactly when the scan has no profile data.
			return rawFile.ReadSpectrum(Ms1ScanNumbers[ms1Ind], !HasMs1Profile(ms1Ind));
		}

		public Spectrum GetMs2Spectrum(int ms2IndMin, int ms2IndMax, int imsIndexMin, int imsIndexMax,
			bool readCentroids, double resolution, double mzMin, double mzMax)
		{
			return rawFile.ReadSpectrum(Ms2ScanNumbers[ms2IndMin], Ms2ScanNumbers[ms2IndMax], imsIndexMin,
				imsIndexMax, readCentroids, (float)resolution, mzMin, mzMax);
		}

		/// <summary>
		/// The ref arrays are replaced with new ones, not filled in place, so callers must use the
		/// arrays they get back.
		/// </summary>
		public void GetMs1SpectrumArray(int ms1Ind, bool readCentroids, ref double[] masses, ref double[] intensities)
		{
			ReadArrays(Ms1ScanNumbers[ms1Ind], readCentroids, ref masses, ref intensities);
		}

		public void GetMs2SpectrumArray(int ms2Ind, bool readCentroids, ref double[] masses, ref double[] intensities)
		{
			ReadArrays(Ms2ScanNumbers[ms2Ind], readCentroids, ref masses, ref intensities);
		}

		public void GetMs3SpectrumArray(int ms3Ind, bool readCentroids, ref double[] masses, ref double[] intensities)
		{
			ReadArrays(Ms3ScanNumbers[ms3Ind], readCentroids, ref masses, ref intensities);
		}

		public int PasefMsmsCount => rawFile.PasefMsmsCount;

		public PasefFrameMsMsInfo GetPasefMsmsInfo(int index) => rawFile.GetPasefMsmsInfo(index);

		public PasefPrecursorInfo GetPasefPrecursorInfo(int precursorId) => rawFile.GetPasefPrecursorInfo(precursorId);

		/// <summary>
		/// Releases the scan descriptions; the raw file builds a new layer on the next GetLayer.
		/// </summary>
		public void Dispose()
		{
			// RawFile removes the layer only if it is still the one registered for this polarity,
			// so disposing a stale layer leaves a newer one in place.
			rawFile.RemoveLayer(this);
			ms1Infos = null;
			ms2Infos = null;
		}

		private void ReadArrays(int scanNumber, bool readCentroids, ref double[] masses, ref double[] intensities)
		{
			Spectrum s = rawFile.ReadSpectrum(scanNumber, readCentroids);
			masses = s.masses;
			// The masses array is taken from the spectrum as it is, while the float intensities
			// are converted into a new double array.
			intensities = Array.ConvertAll(s.intensities, x => (double)x);
		}
	}
}
