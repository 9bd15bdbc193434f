/*
 * Matches entries of a tab-separated library to multiplets of each run and stores the matches per
 * run. MatchFile reads the library of every group that enables it. GetLibraryMatchData then sorts
 * rows by run name into LibraryMatchData objects. Process on each object opens the run and
 * searches charge by charge for a multiplet near each entry's m/z and retention time. It also
 * looks for a label partner shifted by the entry's cross-linker mass difference, and writes
 * everything to a binary file beside the run. The path constructor and Read load such a file back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MsLib.Util;

namespace MaxQuantPLibS.Matching
{
	public static class LibraryMatch
	{
		/// <summary>
		/// A group is skipped without error when its library is switched off, unnamed, absent on
		/// disk or lacking a required column.
		/// </summary>
		public static void MatchFile(string mqparFile, int nthreads)
		{
			MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
			Dictionary<string, int> f2I = mqpar.GetFileName2Index();
			foreach (GroupParams gp in mqpar.groups)
			{
				if (!gp.matchLibraryFromFile) continue;
				string libFile = gp.libraryFile;
				if (string.IsNullOrEmpty(libFile)) continue;
				if (!File.Exists(libFile)) continue;
				Dictionary<string, LibraryMatchData> lmds = GetLibraryMatchData(libFile, f2I);
				if (lmds == null) continue;
				foreach (LibraryMatchData lmd in lmds.Values)
				{
					lmd.Process(mqpar, gp.maxCharge, gp.matchLibraryMassTolPpm, gp.matchLibraryTimeTolMin, gp.matchLabelTimeTolMin);
				}
			}
		}

		/// <summary>
		/// Rows whose run name is not a file name known to the parameters are dropped, and one
		/// LibraryMatchData per run name, holding that file's index, collects the rest.
		/// </summary>
		private static Dictionary<string, LibraryMatchData> GetLibraryMatchData(string libFile, IDictionary<string, int> f2I)
		{
			// Columns are matched case-insensitively, and all four (m/z, retention time, charge,
			// run name) must exist or the method returns null.
			string[] colNames = TabSep.GetColumnNames(libFile, '\t');
			int mzInd = GetMzInd(colNames);
			if (mzInd < 0) return null;
			int rtInd = GetRtInd(colNames);
			if (rtInd < 0) return null;
			int chargeInd = GetChargeInd(colNames);
			if (chargeInd < 0) return null;
			int runInd = GetRunNameInd(colNames);
			if (runInd < 0) return null;
			double[] rts = TabSep.GetDoubleColumn(colNames[rtInd], libFile, '\t');
			double[] mzs = TabSep.GetDoubleColumn(colNames[mzInd], libFile, '\t');
			int[] chs = TabSep.GetIntColumn(colNames[chargeInd], libFile, '\t');
			string[] fns = TabSep.GetColumn(colNames[runInd], libFile, '\t');
			// Null when either cross-linker column is absent: no label difference.
			double[] labelMassDiffs = GetLabelMassDiff(colNames, libFile);
			Dictionary<string, LibraryMatchData> lmds = new Dictionary<string, LibraryMatchData>();
			for (int i = 0; i < fns.Length; i++)
			{
				string fn = fns[i];
				if (!f2I.ContainsKey(fn)) continue;
				if (!lmds.ContainsKey(fn))
				{
					int ind = f2I[fn];
					lmds.Add(fn, new LibraryMatchData(ind));
				}
				// Rows without cross-linker columns get a label difference of 0, which centres the
				// partner search on the matched multiplet's own m/z.
				lmds[fn].Add(mzs[i], rts[i], chs[i], labelMassDiffs?[i] ?? 0);
			}
			return lmds;
		}

		private static double[] GetLabelMassDiff(IList<string> colNames, string libFile)
		{
			int linkerInd = GetCrossLinkerInd(colNames);
			if (linkerInd < 0) return null;

			int numberOfLinkerInd = GetNumberOfCrossLinkerInd(colNames);
			if (numberOfLinkerInd < 0) return null;

			// The mass step per linker is four deuterium-for-hydrogen substitutions.
			double massDiffBs3 = 4*(Molecule.massD - Molecule.massH);

			string[] linkers = TabSep.GetColumn(colNames[linkerInd], libFile, '\t');
			int[] numbers = TabSep.GetIntColumn(colNames[numberOfLinkerInd], libFile, '\t');

			double[] labelDiffs = new double[linkers.Length];
			for (int i = 0; i < labelDiffs.Length; i++)
			{
				// Linker names compare case-insensitively: bs3 shifts the partner up by number
				// steps and bs3-d4 shifts it down. Any other value throws, and MatchFile does not
				// catch it.
				string linker = linkers[i].ToLower();
				int number = numbers[i];
				double labelDiff;
				if (linker.Equals("bs3"))
				{
					labelDiff = number * massDiffBs3;
				}
				else if (linker.Equals("bs3-d4"))
				{
					labelDiff = -number*massDiffBs3;
				}
				else
				{
					throw new Exception("Unknown type: " + linker);
				}
				labelDiffs[i] = labelDiff;
			}

			return labelDiffs;
		}
		
		/// <summary>
		/// Each of these column helpers returns the first column whose lower-cased name equals its
		/// fixed label, or -1 when none does.
		/// </summary>
		private static int GetRunNameInd(IList<string> colNames)
		{
			for (int i = 0; i < colNames.Count; i++)
			{
				string cn = colNames[i].ToLower();
				if (cn.Equals("run_name"))
				{
					return i;
				}
			}
			return -1;
		}

		private static int GetChargeInd(IList<string> colNames)
		{
			for (int i = 0; i < colNames.Count; i++)
			{
				string cn = colNames[i].ToLower();
				if (cn.Equals("precursor_charge"))
				{
					return i;
				}
			}
			return -1;
		}

		private static int GetRtInd(IList<string> colNames)
		{
			for (int i = 0; i < colNames.Count; i++)
			{
				string cn = colNames[i].ToLower();
				if (cn.Equals("ms2 retention time"))
				{
					return i;
				}
			}
			return -1;
		}

		private static int GetMzInd(IList<string> colNames)
		{
			for (int i = 0; i < colNames.Count; i++)
			{
				string cn = colNames[i].ToLower();
				if (cn.Equals("precursor_mz"))
				{
					return i;
				}
			}
			return -1;
		}
		
		private static int GetNumberOfCrossLinkerInd(IList<string> colNames)
		{
			for (int i = 0; i < colNames.Count; i++)
			{
				string cn = colNames[i].ToLower();
				if (cn.Equals("number of cross-linker"))
				{
					return i;
				}
			}
			return -1;
		}

		private static int GetCrossLinkerInd(IList<string> colNames)
		{
			for (int i = 0; i < colNames.Count; i++)
			{
				string cn = colNames[i].ToLower();
				if (cn.Equals("cross-linker"))
				{
					return i;
				}
			}
			return -1;
		}
	}

	/// <summary>
	/// Holds one run's library entries in parallel lists (m/z, retention time, charge, label mass
	/// difference). Parallel arrays hold each entry's matched multiplet and label partner, where an
	/// index of -1 means no match.
	/// </summary>
	public class LibraryMatchData
	{
		public readonly List<double> mzs = new List<double>();
		public readonly List<double> rts = new List<double>();
		public readonly List<int> chs = new List<int>();
		public readonly List<double> labelMassDiffs = new List<double>();

		private int fileIndex;
		public int[] multipletMatchInd;
		public double[] multipletMatchRt;
		public double[] multipletMatchMz;
		public double[] multipletMatchIntensities;
		// Label partner for cross-linking experiments
		public int[] labelPartnerMultipletInd;
		public double[] labelPartnerMultipletRt;
		public double[] labelPartnerMultipletMz;
		public double[] labelPartnerMultipletIntensities;

		internal string FilePath { get; set; }

		/// <summary>
		/// Loads from FilePath while the match arrays are still null; Read appends to the entry
		/// lists, so this guard keeps it from adding the same entries twice.
		/// </summary>
		public int Count
		{
			get
			{
				if (multipletMatchInd == null)
				{
					Read();
				}
				return mzs.Count;
			}
		}

		/// <summary>
		/// Returns with nothing set when the file is absent. The read order must mirror Write
		/// exactly: file index, entry count, then twelve values per entry.
		/// </summary>
		public void Read()
		{
			if (!File.Exists(FilePath))
			{
				return;
			}
			BinaryReader br = FileUtils.GetBinaryReader(FilePath);
			fileIndex = br.ReadInt32();
			int n = br.ReadInt32();
			multipletMatchInd = new int[n];
			multipletMatchRt = new double[n];
			multipletMatchMz = new double[n];
			multipletMatchIntensities = new double[n];
			labelPartnerMultipletInd = new int[n];
			labelPartnerMultipletRt = new double[n];
			labelPartnerMultipletMz = new double[n];
			labelPartnerMultipletIntensities = new double[n];
			for (int i = 0; i < n; i++)
			{
				mzs.Add(br.ReadDouble());
				rts.Add(br.ReadDouble());
				chs.Add(br.ReadInt32());
				labelMassDiffs.Add(br.ReadDouble());
				multipletMatchInd[i] = br.ReadInt32();
				multipletMatchRt[i] = br.ReadDouble();
				multipletMatchMz[i] = br.ReadDouble();
				multipletMatchIntensities[i] = br.ReadDouble();
				labelPartnerMultipletInd[i] = br.ReadInt32();
				labelPartnerMultipletRt[i] = br.ReadDouble();
				labelPartnerMultipletMz[i] = br.ReadDouble();
				labelPartnerMultipletIntensities[i] = br.ReadDouble();
			}
			br.Close();
		}

		/// <summary>
		/// Used when building from a library; FilePath is set later, by Process.
		/// </summary>
		public LibraryMatchData(int fileIndex)
		{
			this.fileIndex = fileIndex;
		}

		/// <summary>
		/// Used for loading a stored result, whose data arrives through Read.
		/// </summary>
		internal LibraryMatchData(string filePath)
		{
			FilePath = filePath;
		}

		/// <summary>
		/// Expects the match arrays to be filled (by FindMatches or Read), since it indexes every
		/// array once per entry.
		/// </summary>
		internal void Write()
		{
			BinaryWriter bw = FileUtils.GetBinaryWriter(FilePath);
			bw.Write(fileIndex);
			bw.Write(mzs.Count);
			for (int i = 0; i < mzs.Count; i++)
			{
				bw.Write(mzs[i]);
				bw.Write(rts[i]);
				bw.Write(chs[i]);
				bw.Write(labelMassDiffs[i]);
				bw.Write(multipletMatchInd[i]);
				bw.Write(multipletMatchRt[i]);
				bw.Write(multipletMatchMz[i]);
				bw.Write(multipletMatchIntensities[i]);
				bw.Write(labelPartnerMultipletInd[i]);
				bw.Write(labelPartnerMultipletRt[i]);
				bw.Write(labelPartnerMultipletMz[i]);
				bw.Write(labelPartnerMultipletIntensities[i]);
			}
			bw.Close();
		}

		public void Add(double mz, double rt, int ch, double labelMassDiff)
		{
			mzs.Add(mz);
			rts.Add(rt);
			chs.Add(ch);
			labelMassDiffs.Add(labelMassDiff);
		}

		private void FindMatches(PeakListLayer pll, int maxCharge, double matchMassTolPpm, double matchTimeTolMin, double matchTimeTolLabelMin)
		{
			// Arrays are sized to the entry count and indices start at -1, so entries with a
			// charge above maxCharge, or with no hit, stay unmatched.
			multipletMatchInd = new int[mzs.Count];
			multipletMatchRt = new double[mzs.Count];
			multipletMatchMz = new double[mzs.Count];
			multipletMatchIntensities = new double[mzs.Count];
			labelPartnerMultipletInd = new int[mzs.Count];
			labelPartnerMultipletRt = new double[mzs.Count];
			labelPartnerMultipletMz = new double[mzs.Count];
			labelPartnerMultipletIntensities = new double[mzs.Count];
			for (int i = 0; i < multipletMatchInd.Length; i++)
			{
				multipletMatchInd[i] = -1;
				labelPartnerMultipletInd[i] = -1;
			}
			for (int ch = 1; ch <= maxCharge; ch++)
			{
				FindMatchesCh(ch, pll, matchMassTolPpm, matchTimeTolMin, matchTimeTolLabelMin);
			}
		}

		public void Process(MaxQuantParams mqpar, int maxCharge, double matchMassTolPpm, double matchTimeTolMin, double matchTimeTolLabelMin)
		{
			// The run is the file at fileIndex. The result goes to its base path plus the
			// library-match suffix, and the run is disposed after writing.
			Run run = new Run(mqpar.FilePaths[fileIndex]);
			RunLayer rl = run.GetPosLayer();
			PeakListLayer pll = rl.PeakListLayer;
			FindMatches(pll, maxCharge, matchMassTolPpm, matchTimeTolMin, matchTimeTolLabelMin);
			FilePath = rl.BasePath + Suffix.libMatch;
			Write();
			run.DeepDispose();
		}

		private void FindMatchesCh(int ch, PeakListLayer pll, double matchMassTolPpm, double matchTimeTolMin, double matchTimeTolLabelMin)
		{
			// Multiplets of this charge come back sorted by m/z, which the index bounds in
			// SearchFor rely on.
			GetMultipletMzRt(ch, pll, out double[] multMzs, out double[] multRts, out double[] multIntensities, out int[] multipletInds);
			for (int i = 0; i < mzs.Count; i++)
			{
				if (chs[i] != ch) continue;
				double mz = mzs[i];
				double rt = rts[i];
				// Library retention times are compared with the multiplets' uncalibrated retention
				// times.
				int ind = SearchFor(mz, rt, multMzs, multRts, matchMassTolPpm, matchTimeTolMin);
				if (ind < 0) continue;
				multipletMatchInd[i] = multipletInds[ind];
				multipletMatchRt[i] = multRts[ind];
				multipletMatchMz[i] = multMzs[ind];
				multipletMatchIntensities[i] = multIntensities[ind];
				
				// The partner is sought at the matched m/z plus the label difference divided by
				// charge, at the matched multiplet's time, using the label time tolerance; at
				// charge 2 the m/z shift is half the mass difference.
				int partnerInd = SearchFor(multipletMatchMz[i] + labelMassDiffs[i] / chs[i], multipletMatchRt[i], multMzs, multRts, matchMassTolPpm, matchTimeTolLabelMin);
				if (partnerInd < 0) continue;
				labelPartnerMultipletInd[i] = multipletInds[partnerInd];
				labelPartnerMultipletRt[i] = multRts[partnerInd];
				labelPartnerMultipletMz[i] = multMzs[partnerInd];
				labelPartnerMultipletIntensities[i] = multIntensities[partnerInd];
			}
		}

		private static int SearchFor(double mz1, double rt1, double[] mz, double[] rt, double matchMassTolPpm, double matchTimeTolMin)
		{
			// The tolerance is in ppm of the query m/z: 10 ppm at m/z 500 gives ±0.005, a window
			// from 499.995 to 500.005.
			double targetErr = matchMassTolPpm * mz1 * 1e-6;
			double massLo = mz1 - targetErr;
			double massHi = mz1 + targetErr;
			// CeilIndex and FloorIndex give the range of the sorted m/z array to scan, and -1 from
			// either ends the search.
			int indLo = ArrayUtils.CeilIndex(mz, massLo);
			int indHi = ArrayUtils.FloorIndex(mz, massHi);
			if (indLo < 0 || indHi < 0) return -1;
			List<int> candidates = new List<int>();
			for (int j = indLo; j <= indHi; j++)
			{
				// The time test is strict, so a difference exactly equal to the tolerance is
				// rejected.
				if (Math.Abs(rt1 - rt[j]) < matchTimeTolMin)
				{
					candidates.Add(j);
				}
			}
			if (candidates.Count == 0) return -1;
			int index = GetBestCandidate(candidates, rt1, rt);
			return index;
		}

		/// <summary>
		/// Among candidates inside both tolerances, the one closest in retention time wins; m/z
		/// error plays no part.
		/// </summary>
		private static int GetBestCandidate(IList<int> candidates, double rt1, double[] rt)
		{
			if (candidates.Count == 1) return candidates[0];
			double[] rtErr = new double[candidates.Count];
			for (int i = 0; i < rtErr.Length; i++)
			{
				rtErr[i] = Math.Abs(rt1 - rt[candidates[i]]);
			}
			return candidates[ArrayUtils.MinInd(rtErr)];
		}

		private static void GetMultipletMzRt(int ch, PeakListLayer pll, out double[] mz, out double[] rt, out double[] intensities, out int[] inds)
		{
			List<double> mzList = new List<double>();
			List<double> rtList = new List<double>();
			List<double> intensityList = new List<double>();
			List<int> indsList = new List<int>();
			for (int i = 0; i < pll.MultipletCount; i++)
			{
				int chi = pll.GetMultipletCharge(i);
				if (ch != chi) continue;
				Multiplet m = pll.Multiplets[i];
				// Neutral mass becomes m/z by dividing by charge and adding one proton mass: mass
				// 1000 at charge 2 gives 500 plus the proton mass.
				mzList.Add(m.Mass / chi + Molecule.massProton);
				rtList.Add(m.RetentionTime);
				intensityList.Add(ArrayUtils.Sum(m.Intensities));
				indsList.Add(i);
			}
			// All four arrays are permuted by the same m/z order, so inds maps each sorted
			// position back to its multiplet index in the peak list.
			int[] order = ArrayUtils.Order(mzList);
			mz = ArrayUtils.SubArray(mzList, order);
			rt = ArrayUtils.SubArray(rtList, order);
			intensities = ArrayUtils.SubArray(intensityList, order);
			inds = ArrayUtils.SubArray(indsList, order);
		}
	}
}
