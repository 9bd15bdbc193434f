/*
 * Searches each run for dependent peptides: MS/MS scans with no forward identification that still
 * match a known forward peptide's fragments once an unexplained mass is placed on one residue. A
 * library of base spectra from every file, each paired with a reversed-sequence copy, is kept in
 * parallel lists and scored against the run's multiplet and isolated isotope-cluster scans. The
 * other public stages each load every run in parallel, merge the per-file lists, compute one
 * shared result and write each run back. These stages cover clustering and naming, cluster
 * statistics, PEP, and an FDR cut; the FDR cut reads PEP values, so it belongs after CalcPep.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Matching;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using BaseLibS.Num;
using MaxQuantPLibS.Search;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Data.ModPep;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Util;
using Utils.Num.Clust;

namespace MaxQuantPLibS.Dependent
{
	public static class DependentSearch
	{
		/// <summary>
		/// Absolute tolerance for naming a cluster after a known composition that has no mass
		/// window. With a known mass of 42.0100, a cluster mean of 42.0120 differs by 0.0020 and
		/// matches, while 42.0140 differs by 0.0040 and does not.
		/// </summary>
		private const double massMatchTol = 0.0029;

		/// <summary>
		/// Runs the two-pass cluster recomputation over every file listed in the parameter file;
		/// the returned cluster count is not used here.
		/// </summary>
		public static void DependentCalculation(string mqparFile, int nThreads)
		{
			var param = MaxQuantParams.Read(mqparFile);
			var dependentClusterCount = ReCalculateClusterProperties(param.FilePaths, nThreads);
		}

		/// <summary>
		/// Computes PEP separately for the multiplet-based and the isotope-based identifications of
		/// all files, each with its own model trained on that kind alone.
		/// </summary>
		public static void CalcPep(string mqparFile, int nThreads)
		{
			var param = MaxQuantParams.Read(mqparFile);
			CalcPep(param.FilePaths, false, nThreads);
			CalcPep(param.FilePaths, true, nThreads);
		}

		/// <summary>
		/// Works on a single file, chosen by its index in the parameter file's list, first on its
		/// multiplet-based and then on its isotope-based identifications, writing each set back.
		/// </summary>
		public static void IncompletePeptides(string mqparFile, int index)
		{
			var mqpar = MaxQuantParams.Read(mqparFile);
			IncompletePeptides(false, mqpar.dependentPeptideMassBin, mqpar, index);
			IncompletePeptides(true, mqpar.dependentPeptideMassBin, mqpar, index);
		}

		/// <summary>
		/// Pass one gathers every file's masses per cluster index into a per-file map, so the
		/// parallel workers never write to a shared dictionary. The maps are merged, the old
		/// indices sorted, and mean and spread computed per cluster; pass two then rewrites each
		/// file with renumbered clusters. Returns the number of distinct clusters.
		/// </summary>
		private static int ReCalculateClusterProperties(IList<string> rawFiles, int nThreads)
		{
			var clusterMap1 = new Dictionary<int, MassCluster2>[rawFiles.Count];
			for (int i = 0; i < rawFiles.Count; i++)
			{
				clusterMap1[i] = new Dictionary<int, MassCluster2>();
			}

			// Each worker fills only its own map; the merge below reads all of them once Start
			// returns, so it relies on Start having finished every file.
			var t1 = new ThreadDistributor(nThreads, rawFiles.Count, i => ReCalculateClusterProperties1(rawFiles[i], clusterMap1[i]));
			t1.Start();

			var clusterMap = new Dictionary<int, MassCluster2>();
			for (int i = 0; i < rawFiles.Count; i++)
			{
				// A cluster seen in several files is folded into the first file's object, so
				// afterwards its count and decoy count span all files.
				foreach (var kvp in clusterMap1[i])
				{
					if (!clusterMap.ContainsKey(kvp.Key))
					{
						clusterMap.Add(kvp.Key, kvp.Value);
					}
					else
					{
						clusterMap[kvp.Key].Add(kvp.Value);
					}
				}
			}

			// Sorting makes each old index's rank its new index: old indices 3, 7 and 12 become 0,
			// 1 and 2, which the binary search in pass two recovers.
			var oldClusterIndices = clusterMap.Keys.ToArray();
			Array.Sort(oldClusterIndices);
			var means = new double[oldClusterIndices.Length];
			var sdevs = new double[oldClusterIndices.Length];
			for (int i = 0; i < means.Length; i++)
			{
				var masses = clusterMap[oldClusterIndices[i]].GetMasses();
				var count = clusterMap[oldClusterIndices[i]].Count;
				means[i] = masses.Mean();
				// Population standard deviation, divided by n rather than n-1: masses 10.0 and
				// 10.2 give mean 10.1 and deviation 0.1. A single-member cluster gets NaN instead
				// of zero.
				if (count > 1)
				{
					foreach (var m in masses)
					{
						sdevs[i] += (m - means[i]) * (m - means[i]);
					}
					sdevs[i] /= masses.Length;
					sdevs[i] = Math.Sqrt(sdevs[i]);
				}
				else
				{
					sdevs[i] = double.NaN;
				}
			}

			// Pass two only reads the merged map and statistics, so all workers share them. Each
			// cluster index a file holds was collected from that same file in pass one, which is
			// what lets the lookups find it.
			var t2 = new ThreadDistributor(nThreads, rawFiles.Count, i => ReCalculateClusterProperties2(rawFiles[i], clusterMap, oldClusterIndices, means, sdevs));
			t2.Start();

			return oldClusterIndices.Length;
		}

		/// <summary>
		/// Files the mass difference and decoy flag of every multiplet-based and isotope-based
		/// entry of one file under its current cluster index, creating a cluster object the first
		/// time an index appears.
		/// </summary>
		private static void ReCalculateClusterProperties1(string rawFile, IDictionary<int, MassCluster2> clusterMap1)
		{
			var run = new Run(rawFile).GetPosLayer();
			var multiDpi = run.MultiDpi;
			var isoDpi = run.IsoDpi;

			int count = multiDpi.Count;
			for (int i = 0; i < count; i++)
			{
				var dm = multiDpi.GetMassDifference(i);
				var decoy = multiDpi.GetDecoy(i);
				var clusterIndex = multiDpi.GetClusterIndex(i);
				if (!clusterMap1.ContainsKey(clusterIndex))
				{
					clusterMap1.Add(clusterIndex, new MassCluster2());
				}
				clusterMap1[clusterIndex].Add(dm, decoy);
			}

			count = isoDpi.Count;
			for (int i = 0; i < count; i++)
			{
				var dm = isoDpi.GetMassDifference(i);
				var decoy = isoDpi.GetDecoy(i);
				var clusterIndex = isoDpi.GetClusterIndex(i);
				if (!clusterMap1.ContainsKey(clusterIndex))
				{
					clusterMap1.Add(clusterIndex, new MassCluster2());
				}
				clusterMap1[clusterIndex].Add(dm, decoy);
			}

			run.Dispose();
		}

		/// <summary>
		/// Gives each entry of one file the dense cluster number and the merged statistics of its
		/// cluster (mean, deviation, total and decoy counts), then writes both identification sets
		/// back before releasing the run.
		/// </summary>
		private static void ReCalculateClusterProperties2(string rawFile, IDictionary<int, MassCluster2> clusterMap, int[] oldClusterIndices, IList<double> means, IList<double> sdevs)
		{
			var run = new Run(rawFile).GetPosLayer();
			var multiDpi = run.MultiDpi;
			var isoDpi = run.IsoDpi;

			int count = multiDpi.Count;
			for (int i = 0; i < count; i++)
			{
				var index = multiDpi.GetClusterIndex(i);
				var cluster = clusterMap[index];
				var newIndex = Array.BinarySearch(oldClusterIndices, index);
				multiDpi.UpdateClusterInfo(i, newIndex, means[newIndex], sdevs[newIndex], cluster.Count, cluster.DecoyCount);
			}
			multiDpi.Write();

			count = isoDpi.Count;
			for (int i = 0; i < count; i++)
			{
				var index = isoDpi.GetClusterIndex(i);
				var cluster = clusterMap[index];
				var newIndex = Array.BinarySearch(oldClusterIndices, index);
				isoDpi.UpdateClusterInfo(i, newIndex, means[newIndex], sdevs[newIndex], cluster.Count, cluster.DecoyCount);
			}
			isoDpi.Write();

			run.Dispose();
		}

		/// <summary>
		/// Clusters the mass differences of all entries of all files together. The per-file lists
		/// are concatenated in file order, multiplet block before isotope block, and pos records
		/// where each block starts so a global index can be mapped back to its file, block and
		/// local entry. Each cluster then gets a mean, a spread, distinct-sequence counts and a
		/// name, which are written into every file.
		/// </summary>
		public static void CalcMassHistogram(string mqparFile, int nThreads)
		{
			var mqpar = MaxQuantParams.Read(mqparFile);
			IList<string> rawFiles = mqpar.FilePaths;
			var dpiMassBin = mqpar.dependentPeptideMassBin;

			var pos1 = new List<int>[rawFiles.Count];
			var massDiffs1 = new List<double>[rawFiles.Count];
			var decoy1 = new List<bool>[rawFiles.Count];
			var baseSequence1 = new List<string>[rawFiles.Count];
			for (int j = 0; j < rawFiles.Count; j++)
			{
				pos1[j] = new List<int>();
				massDiffs1[j] = new List<double>();
				decoy1[j] = new List<bool>();
				baseSequence1[j] = new List<string>();
			}

			// Each worker adds exactly two block sizes to its pos1 list, multiplet count then
			// isotope count, using 1 for an empty block, so each file's slice of the merged lists
			// has the length the offsets assume.
			var t1 = new ThreadDistributor(nThreads, rawFiles.Count, i => CalcMassHistogram1(rawFiles[i], pos1[i], massDiffs1[i], decoy1[i], baseSequence1[i]));
			t1.Start();

			var pos = new List<int>();
			var massDiffs = new List<double>();
			var decoy = new List<bool>();
			var baseSequence = new List<string>();
			// pos holds the start of every block, with two blocks per file: even positions are
			// multiplet blocks and odd ones isotope blocks. With file 0 holding 3 multiplet and 2
			// isotope entries and file 1 holding 4 and 1, pos becomes 0, 3, 5, 9. Global index 6
			// then lies in the block starting at position 2, which is file 1's multiplet block,
			// local entry 1.
			for (int i = 0; i < rawFiles.Count; i++)
			{
				if (i == 0)
				{
					pos.Add(0);
					pos.Add(pos1[0][0]);
				}
				else
				{
					pos.Add(pos[pos.Count - 1] + pos1[i - 1][1]);
					pos.Add(pos[pos.Count - 1] + pos1[i][0]);
				}
				massDiffs.AddRange(massDiffs1[i]);
				decoy.AddRange(decoy1[i]);
				baseSequence.AddRange(baseSequence1[i]);
			}

			// For each cluster the result lists the global indices of its members in the
			// concatenated lists; the bin width and the minimum and maximum mass arrays are passed
			// on unchanged.
			var members = OneDClustering.Clustering(massDiffs, dpiMassBin, nThreads, DependentCompositions.minMasses, DependentCompositions.maxMasses);
			var mean = new double[members.Length];
			var err = new double[members.Length];
			var forwardCount = new int[members.Length];
			var reverseCount = new int[members.Length];
			var modName = new string[members.Length];

			var compositions = DependentCompositions.compositions;
			var masses = DependentCompositions.masses;

			for (int i = 0; i < members.Length; i++)
			{
				var forward = new List<int>();
				var reverse = new List<int>();
				// Members are split by decoy flag; the placeholder entries added for empty blocks
				// carry a true flag and land among the decoys.
				foreach (int ind in members[i])
				{
					if (decoy[ind])
					{
						reverse.Add(ind);
					}
					else
					{
						forward.Add(ind);
					}
				}
				// Counts are of distinct base sequences, not of entries, so ten entries on the
				// same base peptide count once.
				forwardCount[i] = baseSequence.SubArray(forward).UniqueValues().Length;
				reverseCount[i] = baseSequence.SubArray(reverse).UniqueValues().Length;
				// The mean and the spread below are taken over target members only.
				mean[i] = massDiffs.SubArray(forward).Mean();
				if (members[i].Length > 1)
				{
					err[i] = 0;
					foreach (double m in forward.Select(ind => massDiffs[ind]))
					{
						err[i] += (m - mean[i]) * (m - mean[i]);
					}
					err[i] /= forward.Count;
					err[i] = Math.Sqrt(err[i]);
				}
				else
				{
					err[i] = double.NaN;
				}

				// Naming looks only at the single known composition whose mass is closest to the
				// mean and accepts it if IsMatch does; a cluster whose mean is NaN stays unnamed
				// here.
				if (!double.IsNaN(mean[i]))
				{
					var bestInd = masses.ClosestIndex(mean[i]);
					if (IsMatch(compositions[bestInd], masses[bestInd], mean[i]))
					{
						if (modName[i] == null)
						{
							modName[i] = compositions[bestInd].Name;
						}
						else
						{
							modName[i] += ";" + compositions[bestInd].Name;
						}
					}
				}
			}

			// Clusters still without a name fall back to a Diffuse label when their mean lies near
			// a small whole number.
			for (int i = 0; i < members.Length; i++)
			{
				if (String.IsNullOrEmpty(modName[i]))
				{
					var special = GetSpecialName(mean[i]);
					if (!String.IsNullOrEmpty(special))
					{
						modName[i] = special;
					}
				}
			}

			// Each worker opens one file and writes the cluster results for the members that fall
			// into that file's two blocks.
			var t2 = new ThreadDistributor(nThreads, rawFiles.Count, i => CalcMassHistogram2(i, rawFiles[i], members, pos, mean, err, forwardCount, reverseCount, modName));
			t2.Start();
		}

		/// <summary>
		/// Labels a mass lying within 0.3 of a whole number from 1 to 7, bounds excluded: 2.1 gives
		/// Diffuse:2 and 6.72 gives Diffuse:7, while 1.5 or 0.5 give null.
		/// </summary>
		private static string GetSpecialName(double d)
		{
			if (d > 0.7 && d < 1.3)
			{
				return "Diffuse:1";
			}
			if (d > 1.7 && d < 2.3)
			{
				return "Diffuse:2";
			}
			if (d > 2.7 && d < 3.3)
			{
				return "Diffuse:3";
			}
			if (d > 3.7 && d < 4.3)
			{
				return "Diffuse:4";
			}
			if (d > 4.7 && d < 5.3)
			{
				return "Diffuse:5";
			}
			if (d > 5.7 && d < 6.3)
			{
				return "Diffuse:6";
			}
			if (d > 6.7 && d < 7.3)
			{
				return "Diffuse:7";
			}
			return null;
		}

		/// <summary>
		/// A composition with a defined window matches any mean strictly inside that window, and
		/// the fixed tolerance is ignored. Otherwise the mean must lie strictly within massMatchTol
		/// of the known mass.
		/// </summary>
		private static bool IsMatch(DependentComposition knownMod, double knownMass, double mean)
		{
			if (!double.IsNaN(knownMod.WindowMin))
			{
				return mean > knownMod.WindowMin && mean < knownMod.WindowMax;
			}
			return Math.Abs(knownMass - mean) < massMatchTol;
		}

		/// <summary>
		/// Every worker walks all clusters and all members but acts only on members whose block,
		/// located with FloorIndex on the block starts, belongs to file i. The block position
		/// divided by two gives the file, the remainder picks multiplet (0) or isotope (1), and
		/// subtracting the block start gives the local entry. Both sets are written even when none
		/// of their entries changed.
		/// </summary>
		private static void CalcMassHistogram2(int i, string rawFile, int[][] members, List<int> pos, IList<double> mean, IList<double> err, IList<int> forwardCount, IList<int> reverseCount, IList<string> modName)
		{
			var run = new Run(rawFile).GetPosLayer();
			var multiDpi = run.MultiDpi;
			var isoDpi = run.IsoDpi;
			for (int clusterNum = 0; clusterNum < members.Length; clusterNum++)
			{
				foreach (int ind in members[clusterNum])
				{
					int floorInd = pos.FloorIndex(ind);
					int quot = floorInd / 2;
					if (quot != i)
					{
						continue;
					}
					int rem = floorInd % 2;
					int localInd = ind - pos[floorInd];
					if (rem == 0)
					{
						multiDpi.SetClusterInfo(localInd, clusterNum, mean[clusterNum], err[clusterNum], forwardCount[clusterNum], reverseCount[clusterNum], modName[clusterNum]);
					}
					else
					{
						isoDpi.SetClusterInfo(localInd, clusterNum, mean[clusterNum], err[clusterNum], forwardCount[clusterNum], reverseCount[clusterNum], modName[clusterNum]);
					}
				}
			}
			multiDpi.Write();
			isoDpi.Write();

			run.Dispose();
		}

		/// <summary>
		/// Appends one file's entries to the given lists, multiplet block then isotope block. An
		/// empty block still contributes one entry and reports size 1: a maximal mass difference
		/// flagged as decoy with an empty sequence. This keeps the offsets built from pos1
		/// consistent with the lists.
		/// </summary>
		private static void CalcMassHistogram1(string rawFile, ICollection<int> pos1, ICollection<double> massDiffs1, ICollection<bool> decoy1, ICollection<string> baseSequence1)
		{
			var run = new Run(rawFile).GetPosLayer();
			var multiDpi = run.MultiDpi;
			var isoDpi = run.IsoDpi;

			var count = multiDpi.Count;
			pos1.Add(count > 0 ? count : 1);
			for (int i = 0; i < count; i++)
			{
				massDiffs1.Add(multiDpi.GetMassDifference(i));
				decoy1.Add(multiDpi.GetDecoy(i));
				baseSequence1.Add(multiDpi.GetBaseSequence(i));
			}
			if (count == 0)
			{
				massDiffs1.Add(Double.MaxValue);
				decoy1.Add(true);
				baseSequence1.Add("");
			}

			count = isoDpi.Count;
			pos1.Add(count > 0 ? count : 1);
			for (int i = 0; i < count; i++)
			{
				massDiffs1.Add(isoDpi.GetMassDifference(i));
				decoy1.Add(isoDpi.GetDecoy(i));
				baseSequence1.Add(isoDpi.GetBaseSequence(i));
			}
			if (count == 0)
			{
				massDiffs1.Add(Double.MaxValue);
				decoy1.Add(true);
				baseSequence1.Add("");
			}

			run.Dispose();
		}

		/// <summary>
		/// Ranks all entries of all files by ascending PEP. The global threshold is the largest PEP
		/// whose prefix has a decoy-to-target ratio at or under the configured FDR, and every file
		/// is then filtered with that one value.
		/// </summary>
		public static void CalcAndFilterFdr(string mqparFile, int nThreads)
		{
			var mqpar = MaxQuantParams.Read(mqparFile);
			IList<string> rawFiles = mqpar.FilePaths;
			var fdrThreshold = mqpar.dependentPeptideFdr;

			var correct1 = new List<bool>[rawFiles.Count];
			var pep1 = new List<double>[rawFiles.Count];

			for (int i = 0; i < rawFiles.Count; i++)
			{
				correct1[i] = new List<bool>();
				pep1[i] = new List<double>();
			}

			var t1 = new ThreadDistributor(nThreads, rawFiles.Count, i => CollectCorrectIndicatorsAndPeps(rawFiles[i], correct1[i], pep1[i]));
			t1.Start();

			var correct = new List<bool>();
			var pep = new List<double>();
			for (int i = 0; i < rawFiles.Count; i++)
			{
				correct.AddRange(correct1[i]);
				pep.AddRange(pep1[i]);
			}
			var pepArr = pep.ToArray();
			var pepOrder = pepArr.Order();
			pepArr = pepArr.SubArray(pepOrder);
			var correctArr = correct.SubArray(pepOrder);
			var incorrectCount = 0;
			var listValidPepThreshold = new List<double>();

			// The running FDR is decoys divided by targets among the first i+1 entries. Flags
			// target, target, decoy, target give ratios 0, 0, 0.5 and 0.33, so with an FDR of 0.4
			// the first, second and fourth prefixes pass and the fourth PEP is the largest. A
			// prefix with no target divides by zero, giving infinity, which fails any finite
			// threshold.
			for (int i = 0; i < pepArr.Length; i++)
			{
				if (!correctArr[i])
				{
					incorrectCount++;
				}
				var totalCount = i + 1;
				var fdr = (double)(incorrectCount) / (totalCount - incorrectCount);
				if (fdr <= fdrThreshold)
				{
					listValidPepThreshold.Add(pepArr[i]);
				}
			}

			// If no prefix meets the threshold, nothing passes. The threshold is the largest PEP whose
			// prefix FDR passes, and it need not be the last one.
			var pepThreshold = listValidPepThreshold.Count > 0 ? listValidPepThreshold.ToArray().Max() : double.NegativeInfinity;

			var t2 = new ThreadDistributor(nThreads, rawFiles.Count, i => FilterFdrAndPep(rawFiles[i], fdrThreshold, pepThreshold));
			t2.Start();
		}

		/// <summary>
		/// An FDR setting of 1 or more skips the PEP cut on both sets, but LimitPep still runs on
		/// the isotope set and both sets are written.
		/// </summary>
		private static void FilterFdrAndPep(string rawFile, double fdrThreshold, double pepThreshold)
		{
			var run = new Run(rawFile).GetPosLayer();
			var multiDpi = run.MultiDpi;
			var isoDpi = run.IsoDpi;

			if (fdrThreshold < 1)
			{
				multiDpi.FilterPep(pepThreshold);
			}

			multiDpi.Write();

			if (fdrThreshold < 1)
			{
				isoDpi.FilterPep(pepThreshold);
			}

			isoDpi.LimitPep();
			isoDpi.Write();

			run.Dispose();
		}

		/// <summary>
		/// Appends one target flag and one PEP per entry, multiplet entries first, in the same
		/// order in both lists so the later sort keeps them paired.
		/// </summary>
		private static void CollectCorrectIndicatorsAndPeps(string rawFile, ICollection<bool> correct1, ICollection<double> pep1)
		{
			var run = new Run(rawFile).GetPosLayer();
			var multiDpi = run.MultiDpi;
			var isoDpi = run.IsoDpi;

			var count = multiDpi.Count;
			for (int j = 0; j < count; j++)
			{
				correct1.Add(!multiDpi.GetDecoy(j));
				pep1.Add(multiDpi.GetPep(j));
			}

			count = isoDpi.Count;
			for (int j = 0; j < count; j++)
			{
				correct1.Add(!isoDpi.GetDecoy(j));
				pep1.Add(isoDpi.GetPep(j));
			}

			run.Dispose();
		}

		/// <summary>
		/// Entries whose absolute mass difference is under 57 are left unchanged. The rest go to
		/// CheckPeptideLengthChange with the file's group parameters, the mass bin and the protein
		/// set.
		/// </summary>
		private static void IncompletePeptides(bool iso, double dpiMassBin, MaxQuantParams mqpar, int index)
		{
			var run = new Run(mqpar.FilePaths[index]).GetPosLayer();
			DependentIdentifications dpi = iso ? run.IsoDpi : run.MultiDpi;
			int count = dpi.Count;
			ProteinSet proteinSet = mqpar.GetProteinSet();

			for (int j = 0; j < count; j++)
			{
				double dm = dpi.GetMassDifference(j);
				if (Math.Abs(dm) < 57)
				{
					continue;
				}
				dpi.CheckPeptideLengthChange(j, mqpar.GetGroupParamsForFile(index), dpiMassBin, proteinSet, mqpar);
			}
			dpi.Write();

			run.Dispose();
		}

		/// <summary>
		/// Collects each entry's target flag, score and log total cluster size from every file and
		/// fits one two-dimensional model on the pooled data; each file then computes its PEPs from
		/// that model. The model stays null when there are no entries, when only targets or only
		/// decoys exist, or when the fitted model reports itself invalid.
		/// </summary>
		private static void CalcPep(IList<string> rawFiles, bool iso, int nThreads)
		{
			var correctMod1 = new List<bool>[rawFiles.Count];
			var scoresMod1 = new List<double>[rawFiles.Count];
			var clusterSizeMod1 = new List<double>[rawFiles.Count];

			for (int i = 0; i < rawFiles.Count; i++)
			{
				correctMod1[i] = new List<bool>();
				scoresMod1[i] = new List<double>();
				clusterSizeMod1[i] = new List<double>();
			}

			var t1 = new ThreadDistributor(nThreads, rawFiles.Count, i => CalcPep1(rawFiles[i], iso, correctMod1[i], scoresMod1[i], clusterSizeMod1[i]));
			t1.Start();

			var correctMod = new List<bool>();
			var scoresMod = new List<double>();
			var clusterSizeMod = new List<double>();

			for (int i = 0; i < rawFiles.Count; i++)
			{
				correctMod.AddRange(correctMod1[i]);
				scoresMod.AddRange(scoresMod1[i]);
				clusterSizeMod.AddRange(clusterSizeMod1[i]);
			}

			BayesianInversion2D biMod = null;
			if (correctMod.Count > 0 && !MissingSupport(correctMod))
			{
				biMod = new BayesianInversion2D(scoresMod, clusterSizeMod, correctMod, nThreads);
			}
			if (biMod != null && !biMod.IsValid())
			{
				biMod = null;
			}

			// Every file's CalcPep receives the same model, including when it is null.
			var t2 = new ThreadDistributor(nThreads, rawFiles.Count, i => CalcPep2(rawFiles[i], iso, biMod));
			t2.Start();
		}

		private static void CalcPep2(string rawFile, bool iso, BayesianInversion2D biMod)
		{
			var run = new Run(rawFile).GetPosLayer();
			var dpi = iso ? run.IsoDpi : run.MultiDpi;
			dpi.CalcPep(biMod);
			dpi.Write();

			run.Dispose();
		}

		/// <summary>
		/// Cluster size enters on a log scale, so sizes 1, 10 and 100 become 0, 2.30 and 4.61.
		/// </summary>
		private static void CalcPep1(string rawFile, bool iso, ICollection<bool> correctMod1, ICollection<double> scoresMod1, ICollection<double> clusterSizeMod1)
		{
			var run = new Run(rawFile).GetPosLayer();
			var dpi = iso ? run.IsoDpi : run.MultiDpi;
			int count = dpi.Count;

			for (int j = 0; j < count; j++)
			{
				correctMod1.Add(!dpi.GetDecoy(j));
				scoresMod1.Add(dpi.GetScore(j));
				clusterSizeMod1.Add(Math.Log(dpi.GetTotalClusterSize(j)));
			}
			run.Dispose();
		}

		/// <summary>
		/// Returns false as soon as both a true and a false have been seen, and true otherwise. An
		/// empty or one-sided list therefore counts as missing support: {true, true} gives true,
		/// {true, false} gives false.
		/// </summary>
		private static bool MissingSupport(IEnumerable<bool> correct)
		{
			bool hasFalse = false;
			bool hasTrue = false;
			foreach (bool b in correct)
			{
				if (b)
				{
					hasTrue = true;
				}
				else
				{
					hasFalse = true;
				}

				bool both = hasFalse && hasTrue;
				if (both)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Runs the search for one file and writes both result sets; the tuple from
		/// IdentifyDependentPeptides holds the isotope set first and the multiplet set second.
		/// </summary>
		public static void FindDependentPeptides(int fileIndex, string mqparFile)
		{
			MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
			var run = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
			var tuple = IdentifyDependentPeptides(fileIndex, mqparFile);
			var iso = tuple.Item1;
			var multi = tuple.Item2;
			run.MultiDpi = multi;
			run.IsoDpi = iso;
			multi.Write();
			iso.Write();
		}

		/// <summary>
		/// Deletes this run's earlier result files, then builds the base library from this file
		/// followed by every file that GetOtherFileIndices returns. All entries go into the same
		/// parallel lists, so one index names one base spectrum across all of them. The scorer
		/// cache is shared by both searches and keyed by mass analyzer.
		/// </summary>
		public static ValueTuple<DependentIdentifications, DependentIdentifications> IdentifyDependentPeptides(int fileIndex, string mqparFile)
		{
			var mqpar = MaxQuantParams.Read(mqparFile);

			var others = Utils.GetOtherFileIndices(fileIndex, mqpar);
			var run = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
			FileUtils.DeleteFile(run.BasePath + Suffix.Dep(QueryType.Multiplet));
			FileUtils.DeleteFile(run.BasePath + Suffix.Dep(QueryType.Isotope));

			var proteinSet = mqpar.GetProteinSet();

			var indices = new List<int>();
			var fileIndices = new List<int>();
			var charges = new List<int>();
			var masses = new List<double[]>();
			var times = new List<double>();
			var msLists = new List<double[][]>();
			var peptideAnnotations = new List<PeakAnnotation[]>();
			var sequences = new List<string>();
			var cachedAndromedaFdrCalcForMassAnalyzers = new ConcurrentDictionary<string, ICachedAndromedaScore>();

			// decoy is true here, so each accepted base scan adds two consecutive entries: the
			// peptide at an even index and its reversed copy at the next odd index. The searches
			// rely on this when they test bi % 2.
			GetIdentifiedPeptideSpectra(fileIndex, mqpar, proteinSet, true, indices, fileIndices, charges, masses, times, msLists, peptideAnnotations, sequences, cachedAndromedaFdrCalcForMassAnalyzers);
			foreach (var otherFileIndex in others)
			{
				GetIdentifiedPeptideSpectra(otherFileIndex, mqpar, proteinSet, true, indices, fileIndices, charges, masses, times, msLists, peptideAnnotations, sequences, cachedAndromedaFdrCalcForMassAnalyzers);
			}

			var allDependentPeptidesFromMulti = SearchMulti(run, proteinSet, mqpar, indices, fileIndices, charges, masses, times, msLists, peptideAnnotations, sequences, cachedAndromedaFdrCalcForMassAnalyzers);
			var allDependentPeptidesFromIso = SearchIso(run, proteinSet, mqpar, indices, fileIndices, charges, masses, times, msLists, peptideAnnotations, sequences, cachedAndromedaFdrCalcForMassAnalyzers);

			// Returned as (isotope, multiplet), the reverse of the order in which they were
			// searched.
			return new ValueTuple<DependentIdentifications, DependentIdentifications>(allDependentPeptidesFromIso, allDependentPeptidesFromMulti);
		}

		/// <summary>
		/// Lazily yields the mass lists of the unidentified set first and then those of the
		/// identified set; nothing is read until the caller enumerates.
		/// </summary>
		private static IEnumerable<MassList> ReadMassLists(string combinedFolder)
		{
			foreach (var massList in ReadMassLists(combinedFolder, "matchesFilePosU", Suffix.tmpMassLists + "_unidentified"))
				yield return massList;
			foreach (var massList in ReadMassLists(combinedFolder, Suffix.matchesFilePos, Suffix.tmpMassLists))
				yield return massList;
		}

		/// <summary>
		/// Reads an array of byte offsets, then seeks to each offset in the mass-list file and
		/// reads one list there, in the stored order. If either file is missing, the sequence is
		/// simply empty.
		/// </summary>
		private static IEnumerable<MassList> ReadMassLists(string combinedFolder, string matchedFilePositionsPath, string massListPath)
		{
			string fullMatchedFilePositionsPath = Path.Combine(combinedFolder, matchedFilePositionsPath);
			if (!File.Exists(fullMatchedFilePositionsPath))
			{
				yield break;
			}
			var readerx = FileUtils.GetBinaryReader(fullMatchedFilePositionsPath);
			var matchesFilePosU = FileUtils.ReadInt64Array(readerx);
			readerx.Close();

			string fullMassListPath = Path.Combine(combinedFolder, massListPath);
			if (!File.Exists(fullMassListPath))
			{
				yield break;
			}
			var readerU = FileUtils.GetBinaryReader(fullMassListPath);
			foreach (long matchFilePos in matchesFilePosU)
			{
				readerU.BaseStream.Seek(matchFilePos, SeekOrigin.Begin);
				var ml = new MassList(readerU);
				yield return ml;
			}
		}

		/// <summary>
		/// Searches the MS/MS scans of every multiplet in the run that has scans, skipping any scan
		/// whose top identification is forward. Each remaining scan is scored against the whole
		/// library with the label state taken from its multiplet. A hit is kept only if its base
		/// scan is found again among the base file's multiplet or isotope identifications. Kept
		/// hits go into parallel arrays saved under the multiplet suffix.
		/// </summary>
		private static DependentIdentifications SearchMulti(RunLayer run, ProteinSet proteinSet, MaxQuantParams mqpar, IList<int> baseScanNumbers, IList<int> baseFileIndices, IList<int> charges, IList<double[]> masses, IList<double> times, IList<double[][]> massLists, IList<PeakAnnotation[]> peakAnnotations, IList<string> sequences, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoreForMassAnalyzer)
		{
			var pl = run.PeakListLayer;
			pl.ReadCalibration();
			MsmsData msmsData = run.MsmsData;

			var multiIdentifications = run.MultiIdentifications;
			var correct = new List<bool>();
			var scores = new List<double>();
			var profiles = new List<double[]>();
			var positions = new List<int>();
			var deltaMasses = new List<double>();
			var rts = new List<double>();
			var peptides = new List<AndromedaPeptide>();
			var fixedModifications = new List<object>();
			var scanNumbers1 = new List<int>();
			var fileIndices1 = new List<int>();
			var scanNumbers2 = new List<int>();
			var multipletIndices = new List<int>();
			var charges2 = new List<int>();

			for (int i = 0; i < pl.MultipletCount; i++)
			{
				var msmsIds = pl.GetMsmsIdsForMultiplet(i);
				if (msmsIds == null || msmsIds.Length == 0)
				{
					continue;
				}

				int charge = pl.GetMultipletCharge(i);
				Multiplet m = pl.GetMultiplet(i);
				double totalMass = m.Mass;
				foreach (int msmsIndex in msmsIds)
				{
					int scanNumber = pl.Ms2ScanNumbers[msmsIndex];
					int pepIndex = multiIdentifications.GetIndexByScanNumber(scanNumber);

					if (pepIndex >= 0)
					{
						AndromedaPeptide ap = multiIdentifications.GetPeptidesAt(pepIndex)[0];
						if (ap.IsForward(proteinSet))
						{
							continue;
						}
					}

					// which is this scan's label state within its multiplet; it is passed by
					// reference and holds the state of the best hit on return.
					int which = pl.GetMultipletInfoForMsmsScanNumber(scanNumber)[1];
					MsmsSpectrum msms = msmsData.GetSpectrumFromScanNumber(scanNumber);
					if (msms == null)
					{
						continue;
					}
					string massAnalyzer = msms.massAnalyzer;
					double[] msmsMasses = msms.masses;
					double[] msmsIntensities = msms.intensities;
					if (msmsMasses == null)
					{
						continue;
					}

					var spectrumSettings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);

					// One cached scorer per mass analyzer, built on first use from the analyzer's
					// top-x interval and 500, then reused for later scans and for the isotope
					// search.
					ICachedAndromedaScore cachedAndromedaScore;
					if (!cachedAndromedaScoreForMassAnalyzer.TryGetValue(massAnalyzer, out cachedAndromedaScore))
					{
						cachedAndromedaScore = new CachedAndromedaScoreDynamic(spectrumSettings.TopxInterval, 500);
						cachedAndromedaScoreForMassAnalyzer[massAnalyzer] = cachedAndromedaScore;
					}

					int bi = GetBestPositionScore(charges, masses, massLists, peakAnnotations
						, sequences, ref which
						, totalMass
						, charge
						, msmsMasses, msmsIntensities
						, out double bestScore
						, out double[] bestProfile, out int bestPos, out double bestDeltaMass
						, spectrumSettings, cachedAndromedaScore);

					// A negative index means no library entry scored above zero.
					if (bi < 0)
					{
						continue;
					}

					// Odd library indices hold the reversed copies, so this flag is true when the
					// match was to a reversed sequence.
					bool decoy = bi % 2 == 1;
					// The base file is opened again for every hit to look up the base peptide and
					// its fixed modifications, multiplet identifications first and isotope
					// identifications second, and released right after.
					var run1 = new Run(mqpar.FilePaths[baseFileIndices[bi]]).GetPosLayer();
					int baseScanNumber = baseScanNumbers[bi];
					int baseIndex = run1.MultiIdentifications.GetIndexByScanNumber(baseScanNumber);
					AndromedaPeptide baseAndromedaPeptide = null;
					object allFixedModifications = null;
					if (baseIndex >= 0)
					{
						baseAndromedaPeptide = run1.MultiIdentifications.GetPeptidesAt(baseIndex)[0];
						allFixedModifications = run1.MultiIdentifications.FixedModifications[baseIndex];
					}
					else
					{
						baseIndex = run1.IsotopeIdentifications.GetIndexByScanNumber(baseScanNumber);
						if (baseIndex >= 0)
						{
							baseAndromedaPeptide = run1.IsotopeIdentifications.GetPeptidesAt(baseIndex)[0];
							allFixedModifications = run1.IsotopeIdentifications.FixedModifications[baseIndex];
						}
					}
					run1.Dispose();
					if (baseAndromedaPeptide != null)
					{
						// The first array receives the reversed-match flag from above. The stored
						// retention time is this multiplet's time minus the base spectrum's time.
						correct.Add(decoy);
						scores.Add(bestScore);
						profiles.Add(bestProfile);
						positions.Add(bestPos);
						deltaMasses.Add(bestDeltaMass);
						rts.Add(m.RetentionTime - times[bi]);
						peptides.Add(baseAndromedaPeptide);
						scanNumbers1.Add(baseScanNumber);
						fileIndices1.Add(baseFileIndices[bi]);
						scanNumbers2.Add(scanNumber);
						multipletIndices.Add(i);
						charges2.Add(which);
						fixedModifications.Add(allFixedModifications);
					}
				}
			}
			DependentIdentifications allDependentPeptidesFromMulti = new DependentIdentifications(run.BasePath + Suffix.Dep(QueryType.Multiplet), correct.ToArray(), scores.ToArray(), profiles.ToArray(), positions.ToArray(), deltaMasses.ToArray(), rts.ToArray(), peptides.ToArray(), fixedModifications.ToArray(), scanNumbers1.ToArray(), fileIndices1.ToArray(), scanNumbers2.ToArray(), multipletIndices.ToArray(), charges2.ToArray());
			return allDependentPeptidesFromMulti;
		}

		/// <summary>
		/// Same search as for multiplets, but over isotope clusters that belong to no multiplet.
		/// The precursor mass comes from the cluster's own mass estimate, and the label state
		/// starts at -1 so that every label state of each base is tried.
		/// </summary>
		private static DependentIdentifications SearchIso(RunLayer run, ProteinSet proteinSet, MaxQuantParams mqpar, IList<int> baseScanNumbers, IList<int> baseFileIndices, IList<int> charges, IList<double[]> masses, IList<double> times, IList<double[][]> massLists, IList<PeakAnnotation[]> peakAnnotations, IList<string> sequences, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoreForMassAnalyzer)
		{
			var pl = run.PeakListLayer;
			pl.ReadCalibration();
			MsmsData msmsData = run.MsmsData;

			var isotopeIdentifications = run.IsotopeIdentifications;
			var correct = new List<bool>();
			var scores = new List<double>();
			var profiles = new List<double[]>();
			var positions = new List<int>();
			var deltaMasses = new List<double>();
			var rts = new List<double>();
			var peptides = new List<AndromedaPeptide>();
			var fixedModifications = new List<object>();
			var scanNumbers1 = new List<int>();
			var fileIndices1 = new List<int>();
			var scanNumbers2 = new List<int>();
			var multipletIndices = new List<int>();
			var charges2 = new List<int>();

			for (int i = 0; i < pl.IsotopeClusterCount; i++)
			{
				var cluster = pl.GetIsotopeCluster(i);
				// only consider clusters that are not associated to a multiplet
				if (cluster.MultipletIndex >= 0)
				{
					continue;
				}
				var msmsIds = pl.GetMsmsIdsForIsotopeCluster(i);
				if (msmsIds != null && msmsIds.Count > 0)
				{
					int charge = cluster.Charge;
					double totalMass = pl.GetMassEstimate(new[] { i }, new[] { cluster.IsotopePatternStart }, new double[1]);

					foreach (int msmsIndex in msmsIds)
					{
						int scanNumber = pl.Ms2ScanNumbers[msmsIndex];
						int pepIndex = isotopeIdentifications.GetIndexByScanNumber(scanNumber);

						if (pepIndex >= 0)
						{
							AndromedaPeptide ap = isotopeIdentifications.GetPeptidesAt(pepIndex)[0];
							bool decoy = !ap.IsForward(proteinSet);
							if (!decoy)
							{
								continue;
							}
						}

						MsmsSpectrum msms = msmsData.GetSpectrumFromScanNumber(scanNumber);
						if (msms == null)
						{
							continue;
						}
						string massAnalyzer = msms.massAnalyzer;
						double[] msmsMasses = msms.masses;
						double[] msmsIntensities = msms.intensities;
						if (msmsMasses == null)
						{
							continue;
						}
						// -1 makes GetBestPositionScore try each label state and report the best
						// one back through which.
						int which = -1;
						var spectrumSettings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
						ICachedAndromedaScore cachedAndromedaScore;
						if (!cachedAndromedaScoreForMassAnalyzer.TryGetValue(massAnalyzer, out cachedAndromedaScore))
						{
							cachedAndromedaScore = new CachedAndromedaScoreDynamic(spectrumSettings.TopxInterval, 500);
							cachedAndromedaScoreForMassAnalyzer[massAnalyzer] = cachedAndromedaScore;
						}
						int bi = GetBestPositionScore(charges, masses, massLists, peakAnnotations, sequences, ref which
							, totalMass
							, charge
							, msmsMasses, msmsIntensities
							, out double bestScore
							, out double[] bestProfile, out int bestPos, out double bestDeltaMass
							, spectrumSettings, cachedAndromedaScore);

						if (bi < 0)
						{
							continue;
						}
						bool decoy1 = bi % 2 == 1;
						var run1 = new Run(mqpar.FilePaths[baseFileIndices[bi]]).GetPosLayer();
						int baseIndex = run1.MultiIdentifications.GetIndexByScanNumber(baseScanNumbers[bi]);
						AndromedaPeptide baseAndromedaPeptide = null;
						object allFixedModifications = null;
						if (baseIndex >= 0)
						{
							baseAndromedaPeptide = run1.MultiIdentifications.GetPeptidesAt(baseIndex)[0];
							allFixedModifications = run1.MultiIdentifications.FixedModifications[baseIndex];
						}
						else
						{
							baseIndex = run1.IsotopeIdentifications.GetIndexByScanNumber(baseScanNumbers[bi]);
							if (baseIndex >= 0)
							{
								baseAndromedaPeptide = run1.IsotopeIdentifications.GetPeptidesAt(baseIndex)[0];
								allFixedModifications = run1.IsotopeIdentifications.FixedModifications[baseIndex];
							}
						}
						run1.Dispose();
						if (baseAndromedaPeptide != null)
						{
							correct.Add(decoy1);
							scores.Add(bestScore);
							profiles.Add(bestProfile);
							positions.Add(bestPos);
							deltaMasses.Add(bestDeltaMass);
							rts.Add(cluster.RetentionTime - times[bi]);
							peptides.Add(baseAndromedaPeptide);
							scanNumbers1.Add(baseScanNumbers[bi]);
							fileIndices1.Add(baseFileIndices[bi]);
							scanNumbers2.Add(scanNumber);
							// For isotope hits the cluster index fills the slot where multiplet
							// hits store the multiplet index.
							multipletIndices.Add(i);
							charges2.Add(which);
							fixedModifications.Add(allFixedModifications);
						}
					}
				}
			}
			DependentIdentifications allDependentPeptidesFromIso = new DependentIdentifications(run.BasePath + Suffix.Dep(QueryType.Isotope), correct.ToArray(), scores.ToArray(), profiles.ToArray(), positions.ToArray(), deltaMasses.ToArray(), rts.ToArray(), peptides.ToArray(), fixedModifications.ToArray(), scanNumbers1.ToArray(), fileIndices1.ToArray(), scanNumbers2.ToArray(), multipletIndices.ToArray(), charges2.ToArray());
			return allDependentPeptidesFromIso;
		}

		/// <summary>
		/// Scans the whole library for the entry whose best positional score is highest, trying
		/// only entries with the same charge that pass the mass filter below. Returns the winning
		/// library index, or -1 if none wins. It fills the score, normalized profile, position and
		/// mass difference, and passes the label state back through which.
		/// </summary>
		private static int GetBestPositionScore(IList<int> charges, IList<double[]> masses, IList<double[][]> massLists, IList<PeakAnnotation[]> peakAnnotations, IList<string> sequences, ref int which, double mass, int charge, double[] specMasses, double[] specIntensities, out double bestScore, out double[] bestProfile, out int bestPosition, out double bestDeltaMass, FragmentSpectrumSettings ftd, ICachedAndromedaScore cachedAndromedaScore)
		{
			bestScore = 0;
			bestProfile = null;
			int bestIndex = -1;
			int bestWhich = which;
			bestPosition = -1;
			bestDeltaMass = double.NaN;

			for (int i = 0; i < massLists.Count; i++)
			{
				if (charges[i] != charge)
				{
					continue;
				}
				double deltaMass = double.NaN;
				double m1Score = -1;
				double[] profile = null;
				int position = -1;
				int labelState = which;

				double quotientMassRatio = Math.Max(mass / masses[i][0], masses[i][0] / mass);
				// The larger-to-smaller mass ratio must be under 1.8, and the query may be at most
				// 800 lighter than the base's label state 0. Against a base of 1000, a query of
				// 1500 (ratio 1.5) passes and 2000 (ratio 2.0) fails. A query of 2100 against a
				// base of 3000 has ratio 1.43 but a difference of -900, so it fails. The filter
				// always uses label state 0, even when other states are scored.
				if (quotientMassRatio < 1.8 && mass - masses[i][0] > -800.0)
				{
					if (which >= 0)
					{
						deltaMass = mass - masses[i][0];
						m1Score = CalcScore(massLists[i][which], peakAnnotations[i], specMasses, specIntensities, deltaMass, sequences[i].Length, ftd.MatchTolerance, ftd.MatchToleranceInPpm, out profile, out position, ftd.Topx, cachedAndromedaScore, mass, quotientMassRatio);
					}
					else
					{
						// Without a fixed label state, each state j is scored with its own mass
						// difference and ratio, and the strict greater-than keeps the earliest
						// state on ties.
						for (int j = 0; j < massLists[i].Length; j++)
						{
							double newDeltaMass = mass - masses[i][j];
							double newQuotientMassRatio = Math.Max(mass / masses[i][j], masses[i][j] / mass);
							double score = CalcScore(massLists[i][j], peakAnnotations[i], specMasses, specIntensities, newDeltaMass, sequences[i].Length, ftd.MatchTolerance, ftd.MatchToleranceInPpm, out double[] newProfile, out int newPosition, ftd.Topx, cachedAndromedaScore, mass, newQuotientMassRatio);

							if (score > m1Score)
							{
								m1Score = score;
								profile = newProfile;
								position = newPosition;
								deltaMass = newDeltaMass;
								labelState = j;
							}
						}
					}
					// bestScore starts at 0, so an entry is only chosen with a positive score, and
					// ties keep the earlier index.
					if (m1Score > bestScore)
					{
						bestScore = m1Score;
						bestIndex = i;
						bestProfile = profile;

						bestPosition = position;
						bestDeltaMass = deltaMass;
						bestWhich = labelState;
					}
				}
			}
			which = bestWhich;
			if (bestProfile != null)
			{
				// Only the winning profile is converted to weights.
				bestProfile = TransformProfile(bestProfile);
			}

			return bestIndex;
		}

		/// <summary>
		/// Turns each positional score s into 10^((s-100)/10) and scales the results to sum to 1,
		/// so ten score points mean a factor of ten in weight. Scores 100 and 90 give 1 and 0.1,
		/// normalized to about 0.909 and 0.091; the offset of 100 cancels in the normalization.
		/// </summary>
		private static double[] TransformProfile(IList<double> profile)
		{
			var newProfile = new double[profile.Count];
			double sum = 0;
			for (int i = 0; i < profile.Count; i++)
			{
				newProfile[i] = Math.Exp((profile[i] - 100) * NumConstants.ln10 / 10);
				sum += newProfile[i];
			}
			for (int i = 0; i < profile.Count; i++)
			{
				newProfile[i] /= sum;
			}
			return newProfile;
		}

		/// <summary>
		/// Returns the highest positional score and its position; when no position scores above 0,
		/// the result is 0 with position -1.
		/// </summary>
		private static double CalcScore(IList<double> massList, IList<PeakAnnotation> annotations, double[] specMasses, double[] specIntensities, double deltaMass, int pepLen, double tolerance, bool inPpm, out double[] profile, out int bestPos, int topx, ICachedAndromedaScore cachedAndromedaScore, double mass, double massRatio)
		{
			profile = CalcScoreProfile(massList, annotations, specMasses, specIntensities, deltaMass, pepLen, tolerance, inPpm, topx, cachedAndromedaScore, mass, massRatio);
			bestPos = -1;
			double maxValue = 0;
			for (int i = 0; i < profile.Length; i++)
			{
				if (profile[i] > maxValue)
				{
					maxValue = profile[i];
					bestPos = i;
				}
			}
			return maxValue;
		}

		/// <summary>
		/// Scores the shifted fragment masses once per residue position. Position 0 puts the shift
		/// on every N-terminal fragment, and each later position updates the same array in place,
		/// so positions must be visited in increasing order. Peak ranks are computed once and
		/// reused for all positions.
		/// </summary>
		private static double[] CalcScoreProfile(IList<double> massList, IList<PeakAnnotation> annotations, double[] specMasses, double[] specIntensities, double deltaMass, int pepLen, double tolerance, bool inPpm, int topx, ICachedAndromedaScore cachedAndromedaScore, double mass, double massRatio)
		{
			int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(specMasses, specIntensities, cachedAndromedaScore.TopxWindow);
			var result = new double[pepLen];
			// Shift0 copies the stored masses, so the in-place updates never reach the library's
			// list.
			double[] masses = Shift0(massList, annotations, deltaMass);
			result[0] = Score(masses, null, specMasses, specIntensities, specTopx, tolerance, inPpm, topx, mass, massRatio, cachedAndromedaScore);
			for (int i = 1; i < pepLen; i++)
			{
				// For a peptide of length 5 at position 2, N-terminal fragments with index 1 and 2
				// have lost the shift and C-terminal fragments with index 4 and 3 have gained it.
				// With N-terminal indices counted from the start and C-terminal ones from the end,
				// every shifted fragment then covers residue 2.
				Shift(masses, annotations, i, pepLen, deltaMass);
				result[i] = Score(masses, null, specMasses, specIntensities, specTopx, tolerance, inPpm, topx, mass, massRatio, cachedAndromedaScore);
			}
			return result;
		}

		private static double Score(double[] masses, short[] dependent, double[] specMasses, double[] specIntensities, int[] specTopx, double tolerance, bool inPpm, int topx, double mass, double massRatio, ICachedAndromedaScore cachedAndromedaScore)
		{
			return Score(masses, null, dependent, specMasses, specIntensities, specTopx, tolerance, inPpm, out PeakAnnotation[] _, topx, mass, massRatio, cachedAndromedaScore);
		}

		/// <summary>
		/// Counts matched fragments per peak-rank level and passes the counts, a fragment count
		/// scaled by massRatio, and the precursor mass to the cached score function. With 40
		/// fragments tried and a ratio of 1.25 the scaled count is 50; the cast truncates, so a
		/// ratio of 1.26 (50.4) also gives 50.
		/// </summary>
		public static double Score(double[] masses, PeakAnnotation[] descriptions, short[] dependent, double[] specMasses, double[] specIntensities, int[] specTopx, double tolerance, bool inPpm, out PeakAnnotation[] description, int topx, double mass, double massRatio, ICachedAndromedaScore cachedAndromedaScore)
		{
			int n;
			var counts = CountMatchesSafe(masses, descriptions, dependent, specMasses, specIntensities, specTopx, tolerance, inPpm, out description, out double[] _, out double[] _, out double[] _, out n, topx);

			// normalize match count for mass difference between validation search and real search
			int massDiffInd = (int)(n * massRatio);
			var score = cachedAndromedaScore.ScoreFunc(massDiffInd, counts, mass);
			return score;
		}

		/// <summary>
		/// Matches each theoretical mass to its nearest spectrum peak within tolerance.
		/// countMatches[j] ends as the number of matches on peaks ranked at most j: with topx 4, a
		/// match on a rank-1 peak adds one to levels 1, 2 and 3. Annotation, intensity, error and
		/// mass outputs are filled only when descriptions are supplied and are null otherwise. A
		/// null or empty spectrum returns all-zero counts with n = 0.
		/// </summary>
		private static int[] CountMatchesSafe(double[] massesArray, PeakAnnotation[] descriptionsArray, short[] dependentArray, double[] specMasses, double[] specIntensities, int[] specTopx, double tolerance, bool isPpm, out PeakAnnotation[] description, out double[] intensities, out double[] massDiffs, out double[] matchedMasses, out int n, int topx)
		{
			if (specMasses == null)
			{
				n = 0;
				description = new PeakAnnotation[0];
				intensities = new double[0];
				massDiffs = new double[0];
				matchedMasses = new double[0];
				return new int[topx];
			}
			int specLen = specMasses.Length;
			if (specLen == 0)
			{
				n = 0;
				description = new PeakAnnotation[0];
				intensities = new double[0];
				massDiffs = new double[0];
				matchedMasses = new double[0];
				return new int[topx];
			}
			n = 0;
			List<PeakAnnotation> descriptions = null;
			List<double> matchedIntensities = null;
			List<double> matchedMassDiffs = null;
			List<double> foundMasses = null;
			if (descriptionsArray != null)
			{
				descriptions = new List<PeakAnnotation>();
				matchedIntensities = new List<double>();
				matchedMassDiffs = new List<double>();
				foundMasses = new List<double>();
			}
			var countMatches = new int[topx];
			var dependentUsed = new HashSet<int>();
			for (int i = 0; i < massesArray.Length; i++)
			{
				// Fragments that depend on another fragment are skipped unless that fragment was
				// recorded as used, which happens when it matches a peak.
				if (dependentArray != null && dependentArray[i] >= 0 && !dependentUsed.Contains(dependentArray[i]))
				{
					continue;
				}
				double q = massesArray[i];
				n = n + 1;
				// A result of -1 skips this fragment, but it has already been counted in n.
				int ind = AndromedaScorePositioning.ClosestIndexSafe(specMasses, specLen, q);
				if (ind == -1)
				{
					continue;
				}
				// In ppm mode the error is relative to the theoretical mass: 500 against a peak at
				// 500.005 is 10 ppm.
				bool b = isPpm ? Math.Abs(q - specMasses[ind]) / q * 1e6 <= tolerance : Math.Abs(q - specMasses[ind]) <= tolerance;
				if (b)
				{
					for (int j = specTopx[ind]; j < topx; j++)
					{
						countMatches[j]++;
					}
					dependentUsed.Add(i);

					if (descriptionsArray != null)
					{
						descriptions.Add(descriptionsArray[i]);
						matchedIntensities.Add(specIntensities[ind]);
						matchedMassDiffs.Add(q - specMasses[ind]);
						foundMasses.Add(specMasses[ind]);
					}
				}
			}
			dependentUsed.Clear();
			description = null;
			intensities = null;
			massDiffs = null;
			matchedMasses = null;
			if (descriptionsArray != null)
			{
				description = descriptions.ToArray();
				intensities = matchedIntensities.ToArray();
				massDiffs = matchedMassDiffs.ToArray();
				matchedMasses = foundMasses.ToArray();
			}
			return countMatches;
		}

		/// <summary>
		/// Returns a new array with deltaMass/charge added to every N-terminal fragment, the state
		/// with the shift on the first residue; a shift of 16 raises a doubly charged N-terminal
		/// fragment by 8.
		/// </summary>
		private static double[] Shift0(IList<double> massList, IList<PeakAnnotation> annotations, double deltaMass)
		{
			var result = new double[massList.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = massList[i];
				if (annotations[i].IsNTerminal)
				{
					int charge = annotations[i].Charge;
					result[i] += deltaMass / charge;
				}
			}
			return result;
		}

		/// <summary>
		/// Moves the shift in place from position index-1 to index. The N-terminal fragment whose
		/// index equals index loses deltaMass/charge, and the C-terminal fragment whose index
		/// equals length-index gains it; all others are untouched.
		/// </summary>
		private static void Shift(IList<double> massList, IList<PeakAnnotation> annotations, int index, int length, double deltaMass)
		{
			for (int i = 0; i < massList.Count; i++)
			{
				int aindex = annotations[i].Index;
				int charge = annotations[i].Charge;
				if (annotations[i].IsNTerminal)
				{
					if (aindex == index)
					{
						massList[i] -= deltaMass / charge;
					}
				}
				else
				{
					if (aindex == length - index)
					{
						massList[i] += deltaMass / charge;
					}
				}
			}
		}

		/// <summary>
		/// Adds to the library the best identified forward scan of each multiplet that has scans,
		/// then of each isotope cluster outside any multiplet, reading identifications from the
		/// matching set. All outputs are appended in parallel through Process.
		/// </summary>
		private static void GetIdentifiedPeptideSpectra(int fileIndex, MaxQuantParams mqpar, ProteinSet proteinSet, bool decoy, IList<int> scanNumbers, IList<int> fileIndices, IList<int> charges, IList<double[]> parentMass, IList<double> time, IList<double[][]> massList, IList<PeakAnnotation[]> peakAnnotation, IList<string> sequences, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoresForMassAnalyzer)
		{
			string rawFile = mqpar.FilePaths[fileIndex];
			GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
			var run = new Run(rawFile).GetPosLayer();
			var pl = run.PeakListLayer;
			MsmsData msmsData = run.MsmsData;
			for (int i = 0; i < pl.MultipletCount; i++)
			{
				int[] msmsIds = pl.GetMsmsIdsForMultiplet(i);
				if (msmsIds == null || msmsIds.Length == 0)
				{
					continue;
				}
				int charge = pl.GetMultipletCharge(i);
				Multiplet mp = pl.GetMultiplet(i);
				Process(fileIndex, msmsIds, pl, msmsData, run.MultiIdentifications, param, charge, mp.RetentionTime, scanNumbers, fileIndices, charges, parentMass, time, massList, peakAnnotation, sequences, decoy, proteinSet, mqpar, cachedAndromedaScoresForMassAnalyzer);
			}
			for (int i = 0; i < pl.IsotopeClusterCount; i++)
			{
				var isotopeCluster = pl.GetIsotopeCluster(i);
				if (isotopeCluster.MultipletIndex >= 0)
				{
					continue;
				}
				IList<int> msmsIds = pl.GetMsmsIdsForIsotopeCluster(i);
				if (msmsIds == null || msmsIds.Count <= 0)
				{
					continue;
				}
				int charge = isotopeCluster.Charge;
				Process(fileIndex, msmsIds, pl, msmsData, run.IsotopeIdentifications, param, charge, isotopeCluster.RetentionTime, scanNumbers, fileIndices, charges, parentMass, time, massList, peakAnnotation, sequences, decoy, proteinSet, mqpar, cachedAndromedaScoresForMassAnalyzer);
			}

			run.Dispose();
		}

		/// <summary>
		/// Picks the scan with the highest identification score among the given scans. Unidentified
		/// scans and those whose sequence fails ValidSequence keep score 0, and -1 is returned
		/// unless the best score is positive.
		/// </summary>
		private static int GetBestMsmsId(IList<int> msmsIds, GenericPeakListLayer pl, Identifications identifications)
		{
			if (msmsIds == null || msmsIds.Count == 0)
			{
				return -1;
			}
			var scores1 = new double[msmsIds.Count];
			var sequences = new string[msmsIds.Count];
			for (var j = 0; j < scores1.Length; j++)
			{
				sequences[j] = "";
				int msmsIndex = msmsIds[j];
				int scanNumber = pl.Ms2ScanNumbers[msmsIndex];
				int pepIndex = identifications.GetIndexByScanNumber(scanNumber);

				if (pepIndex >= 0)
				{
					AndromedaPeptide ap = identifications.GetPeptidesAt(pepIndex)[0];
					string seq = ap.Peptide1.Sequence;
					if (!AminoAcids.ValidSequence(seq))
					{
						continue;
					}
					sequences[j] = seq;
					scores1[j] = ap.Score;
				}
			}


			int bestIndex = scores1.MaxInd();
			if (bestIndex < 0)
			{
				return -1;
			}
			if (scores1[bestIndex] <= 0)
			{
				return -1;
			}
			return msmsIds[bestIndex];
		}

		/// <summary>
		/// Computes the theoretical fragments of the sequence with its modifications and returns
		/// the annotations of only those fragments that match a peak of this spectrum.
		/// </summary>
		private static PeakAnnotation[] GetPeakAnnotations(double[] specMasses, double[] specIntensities, string sequence, PeptideModificationState varMods, double mass, int charge, Modification2[] fixedMods, double tolerance, bool inPpm, FragmentSpectrumSettings ftd, FragmentationType fragType, bool higherCharges, Dictionary<ushort, Modification2> specialMods, ICachedAndromedaScore cachedAndromedaScore)
		{
			double massNoModifications = Modification2.CalcMonoisotopicMass(sequence, fixedMods, false, false);
			var modifiedPeptide1 = new ModifiedPeptide(massNoModifications, sequence.Length)
			{
				modifications = varMods,
				mass = mass
			};
			int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(specMasses, specIntensities, cachedAndromedaScore.TopxWindow);
			var fixedModifications = new PeptideModificationInfo(fixedMods, sequence, false, false);
			return GetAnnotations(sequence, specMasses, specIntensities, specTopx, fixedModifications, tolerance, inPpm, charge, ftd.Topx, modifiedPeptide1.modifications, fragType, higherCharges, ftd.IncludeWater, ftd.IncludeAmmonia, ftd.DependentLosses, mass, specialMods, cachedAndromedaScore);
		}

		private static PeakAnnotation[] GetAnnotations(string sequence, double[] specMasses, double[] specIntensities, int[] specTopx, PeptideModificationInfo fixedModifications, double tolerance, bool inPpm, int charge, int topx, PeptideModificationState modifications, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double mass, Dictionary<ushort, Modification2> specialMods, ICachedAndromedaScore cachedAndromedaScore)
		{
			double[] masses = fragType.GetQueryMasses(new EmptyIntensityPredictionModel(), sequence, null, null, null, null, fixedModifications, modifications, fragType, charge, false, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, new double[0], new char[0], null, null, specialMods, out PeakAnnotation[] annotations, out short[] dependent, out _, out _, out _);
			// A ratio of 1 leaves the fragment count unscaled; only the matched annotations from
			// this scoring pass are kept and the score itself is dropped.
			Score(masses, annotations, dependent, specMasses, specIntensities, specTopx, tolerance, inPpm, out PeakAnnotation[] a, topx, mass, 1, cachedAndromedaScore);
			return a;
		}

		/// <summary>
		/// Turns the best identified forward scan of one feature into library entries, and the
		/// matched-fragment annotations decide which fragments each entry keeps. Only fixed
		/// modifications accepted by IsStandardVarMod are passed on. When decoy is set, a reversed
		/// sequence with reversed variable modifications is annotated against the same spectrum and
		/// added right after the original, which keeps the even/odd pairing.
		/// </summary>
		private static void Process(int fileIndex, IList<int> msmsIds, GenericPeakListLayer pl, MsmsData msmsData, Identifications identifications, GroupParams param, int charge, double elutionTime, ICollection<int> scanNumbers, ICollection<int> fileIndices, ICollection<int> charges, ICollection<double[]> parentMass, ICollection<double> times, ICollection<double[][]> massList, ICollection<PeakAnnotation[]> peakAnnotation, ICollection<string> sequences, bool decoy, ProteinSet proteinSet, MaxQuantParams mqpar, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoresForMassAnalyzer)
		{
			var specialMods = new Dictionary<ushort, Modification2>();
			int best = GetBestMsmsId(msmsIds, pl, identifications);
			if (best < 0)
			{
				return;
			}

			int scanNumber = pl.Ms2ScanNumbers[best];
			int pepIndex = identifications.GetIndexByScanNumber(scanNumber);
			AndromedaPeptide ap = identifications.GetPeptidesAt(pepIndex)[0];
			if (!ap.IsForward(proteinSet))
			{
				return;
			}
			string sequence = ap.Peptide1.Sequence;
			PeptideModificationState varMods = ap.Peptide1.Modifications;
			double mass = ap.Mass;
			Modification2[] fixedMods = identifications.GetFixedModifications(pepIndex);
			MsmsSpectrum msms = msmsData.GetSpectrumFromScanNumber(scanNumber);
			string fragType = msms.fragType;
			string massAnalyzer = msms.massAnalyzer;

			double[] specMasses = msms.masses;
			double[] specIntensities = msms.intensities;
			FragmentSpectrumSettings spectrumSettings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
			FragmentationType ft = FragmentationType.FromName(fragType);
			ICachedAndromedaScore cachedAndromedaScoreForMassAnalyzer;
			if (!cachedAndromedaScoresForMassAnalyzer.TryGetValue(massAnalyzer, out cachedAndromedaScoreForMassAnalyzer))
			{
				cachedAndromedaScoreForMassAnalyzer = new CachedAndromedaScoreDynamic(spectrumSettings.TopxInterval, 500);
				cachedAndromedaScoresForMassAnalyzer[massAnalyzer] = cachedAndromedaScoreForMassAnalyzer;
			}
			// !Deisotope turns on higher fragment charges, here and in AddPeptide.
			PeakAnnotation[] annotations = GetPeakAnnotations(specMasses, specIntensities, sequence, varMods, mass, charge, fixedMods, spectrumSettings.MatchTolerance, spectrumSettings.MatchToleranceInPpm, spectrumSettings, ft, !spectrumSettings.Deisotope, specialMods, cachedAndromedaScoreForMassAnalyzer);
			var variableModifications = new List<Modification2>();
			foreach (var mod in fixedMods)
			{
				if (Modification.IsStandardVarMod(mod.ModificationType))
				{
					variableModifications.Add(mod);
				}
			}
			var varFixMod = variableModifications.ToArray();

			AddPeptide(fileIndex, annotations, sequence, varMods, varFixMod, param, charge, elutionTime, scanNumber, ft, scanNumbers, fileIndices, charges, parentMass, times, massList, peakAnnotation, sequences, !spectrumSettings.Deisotope, spectrumSettings.IncludeWater, spectrumSettings.IncludeAmmonia, spectrumSettings.DependentLosses, specialMods);

			if (decoy)
			{
				string newSequence = Revert(sequence);
				PeptideModificationState newVarMods = varMods.Revert();
				annotations = GetPeakAnnotations(specMasses, specIntensities, newSequence, newVarMods, mass, charge, fixedMods, spectrumSettings.MatchTolerance, spectrumSettings.MatchToleranceInPpm, spectrumSettings, ft, !spectrumSettings.Deisotope, specialMods, cachedAndromedaScoreForMassAnalyzer);
				AddPeptide(fileIndex, annotations, newSequence, newVarMods, varFixMod, param, charge, elutionTime, scanNumber, ft, scanNumbers, fileIndices, charges, parentMass, times, massList, peakAnnotation, sequences, !spectrumSettings.Deisotope, spectrumSettings.IncludeWater, spectrumSettings.IncludeAmmonia, spectrumSettings.DependentLosses, specialMods);
			}
		}

		/// <summary>
		/// Keeps the first and last residue and reverses the middle, so PEPTIDEK becomes PEDITPEK;
		/// sequences shorter than 2 come back unchanged.
		/// </summary>
		private static string Revert(string sequence)
		{
			if (sequence.Length < 2)
			{
				return sequence;
			}
			var builder = new StringBuilder();
			builder.Append(sequence[0]);
			for (int i = sequence.Length - 2; i >= 1; i--)
			{
				builder.Append(sequence[i]);
			}
			builder.Append(sequence[sequence.Length - 1]);
			return builder.ToString();
		}

		/// <summary>
		/// Builds one library entry. Label modifications are removed from the variable ones, and
		/// for each label state that state's label modifications are added to the fixed ones before
		/// fragment masses and precursor mass are computed. Each of the eight parallel collections
		/// is appended once, so one index stays valid across all of them.
		/// </summary>
		private static void AddPeptide(int fileIndex, PeakAnnotation[] peakAnnotations, string sequence, PeptideModificationState varMods, IList<Modification2> fixedMods, GroupParams param, int charge, double time, int scanNumber, FragmentationType fragType, ICollection<int> scanNumbers, ICollection<int> fileIndices, ICollection<int> charges, ICollection<double[]> parentMass, ICollection<double> times, ICollection<double[][]> massList, ICollection<PeakAnnotation[]> peakAnnotation, ICollection<string> sequences, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, Dictionary<ushort, Modification2> specialMods)
		{
			var ml = new double[param.Multiplicity][];
			var pm = new double[param.Multiplicity];
			varMods = varMods.RemoveLabelModifications();

			ml[0] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(0)), varMods, peakAnnotations, out pm[0], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses, specialMods);
			if (ml.Length > 1)
			{
				ml[1] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(1)), varMods, peakAnnotations, out pm[1], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses, specialMods);
			}
			if (ml.Length > 2)
			{
				ml[2] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(2)), varMods, peakAnnotations, out pm[2], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses, specialMods);
			}
			scanNumbers.Add(scanNumber);
			fileIndices.Add(fileIndex);
			charges.Add(charge);
			parentMass.Add(pm);
			massList.Add(ml);
			peakAnnotation.Add(peakAnnotations);
			sequences.Add(sequence);
			times.Add(time);
		}

		/// <summary>
		/// Recomputes all theoretical fragments under the given modifications. For each annotation
		/// kept from the spectrum it takes the mass of the fragment with the same annotation, so
		/// the result lines up index by index with annotations. parentMass is the mass with fixed
		/// modifications plus the variable-modification delta.
		/// </summary>
		private static double[] ConstructMsmsMasses(string sequence, Modification2[] fixedMods, PeptideModificationState varMods, IList<PeakAnnotation> annotations, out double parentMass, FragmentationType fragType, int charge, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, Dictionary<ushort, Modification2> specialMods)
		{
			double monoisotopicMass = Modification2.CalcMonoisotopicMass(sequence, fixedMods, false, false);
			var modifiedPeptide1 = SetVariableModifications(varMods, monoisotopicMass, sequence.Length);
			parentMass = modifiedPeptide1.mass;
			var allMods = new PeptideModificationInfo(fixedMods, sequence, false, false);
			double[] masses = fragType.GetQueryMasses(new EmptyIntensityPredictionModel(), sequence, null, null, null, null, allMods, varMods, fragType, charge, false, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, new double[0], new char[0], null, null, specialMods, out PeakAnnotation[] annotations1, out _, out _, out _, out _);
			var result = new double[annotations.Count];
			for (int i = 0; i < annotations.Count; i++)
			{
				result[i] = masses[annotations1.IndexOf(annotations[i])];
			}
			return result;
		}

		/// <summary>
		/// Starts from the mass with fixed modifications and adds the variable modifications' delta
		/// when there are any; null leaves the mass as given.
		/// </summary>
		private static ModifiedPeptide SetVariableModifications(PeptideModificationState varMods, double monoisotopicMass, int length)
		{
			var modPep = new ModifiedPeptide(monoisotopicMass, length)
			{
				modifications = varMods
			};
			if (varMods != null)
			{
				modPep.mass += varMods.GetDeltaMass();
			}
			return modPep;
		}
	}
}
