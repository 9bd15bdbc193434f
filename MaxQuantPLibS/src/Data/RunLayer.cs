/*
 * Polarity-specific view of a run. Calibration, multiplet mass errors, MS/MS ids and amino acid
 * counts are passed on to the peak list layer of the same polarity. The two ProcessMatchedPeptides
 * overloads attach cross-run matches to unidentified or identified peptides. The filter methods
 * drop Andromeda hits whose mass deviation exceeds six times a bootstrap mass error of the
 * precursor isotope cluster, then store and write back the compacted result. GetPrecursorInfo
 * resolves a scan's precursor charge and m/z, falling back from multiplet to isotope cluster to
 * single peak to raw file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Reporter;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Matching;
using MsLib.Search;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Util;
using MsLib.Raw;

namespace MaxQuantPLibS.Data
{
	public class RunLayer: GenericRunLayer
	{
		public RunLayer(Run run, bool positive)
		{
			Run = run;
			Init(positive);
		}

		public Run Run { get; }

		/// <summary>
		/// Looked up again on every access, so it always follows the layer's current Positive
		/// value.
		/// </summary>
		public PeakListLayer PeakListLayer => Run.PeakList.GetLayer(Positive);
		public override void ReadCalibration()
		{
			PeakListLayer.ReadCalibration();
		}

		protected override double GetMultipletMassError(int id, double mass)
		{
			return PeakListLayer.GetMultipletMassError(id, mass);
		}
		protected override int[] GetMultipletAacounts(int index)
		{
			return PeakListLayer.GetMultiplet(index).AaCounts;
		}
		protected override int[] GetMsmsIdsForMultiplet(int mid) {
			return PeakListLayer.GetMsmsIdsForMultiplet(mid);
		}
		public override GenericPeakListLayer GenericPeakListLayer => PeakListLayer;
		internal override void DeepDispose()
		{
			base.DeepDispose();
			PeakListLayer?.Dispose();
		}

		public override RawFileLayer RawFileLayer => Run.RawFile.GetLayer(Positive);
		public override string RawFileName => Run.RawFileName;
		public override string RawFileFolder => Run.RawFileFolder;

		/// <summary>
		/// Match i belongs to slot i + startInd - peptideSplitStartInd of unidentifiedPeptides. For
		/// example, startInd 100, split start 80 and i 5 give slot 25. Matches with no entry for
		/// this file, or whose slot falls outside the array, are skipped.
		/// </summary>
		public void ProcessMatchedPeptides(int fileIndex, UnidentifiedPeptide[] unidentifiedPeptides,
			MassList[] matches, int startInd, byte multiplicity, double timeTol, MaxQuantParams mqpar, ReporterQuantResult rqr, 
			GroupParams groupParams, int peptideSplitStartInd)
		{
			for (int i = 0; i < matches.Length; i++)
			{
				MassList matchedPeptide = matches[i];
				int matchedIndex = matchedPeptide.GetIndexFromFileIndex(fileIndex);
				if (matchedIndex < 0)
				{
					continue;
				}
				int multipletIndex = matchedPeptide.GetMultipletIndex(matchedIndex);
				Multiplet multiplet = PeakListLayer.GetMultiplet(multipletIndex);
				int upeptideInd = i + startInd - peptideSplitStartInd;
				if (upeptideInd < 0 || upeptideInd >= unidentifiedPeptides.Length)
					continue;
				// The match's average calibrated time and timeTol are passed on, together with
				// this layer's raw file and peak list layers.
				unidentifiedPeptides[upeptideInd].AddMatches(fileIndex, multipletIndex, multiplet, RawFileLayer, 
					PeakListLayer, multiplicity, matchedPeptide.AvCalibTime, timeTol, mqpar, rqr, groupParams);
			}
		}

		/// <summary>
		/// peptideSequences must be sorted with the default string comparer for the binary search
		/// below, and aligned index by index with identifiedPeptides.
		/// </summary>
		public void ProcessMatchedPeptides(int fileIndex, IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences,
			MassList[] matches, byte multiplicity, MaxQuantParams mqpar)
		{
			int[] mbrDescr = null;
			double[] mbrDescrPEPs = null;
			// A PEP table is read only for LBD or GBD match types. The file at BasePath plus the
			// mbrFdr suffix holds multiplet indices, then a double array that is skipped, then
			// PEPs aligned with those indices.
			if (mqpar.matchBetweenRunsFdr)
			{
				switch (mqpar.GetGroupParamsForFile(fileIndex).GetMatchType())
				{
					case MatchType.LBD:
					case MatchType.GBD:
						var br = FileUtils.GetBinaryReader(BasePath + Suffix.mbrFdr);
						// These indices must be sorted, because they are searched with
						// Array.BinarySearch below.
						mbrDescr = FileUtils.ReadInt32Array(br);
						FileUtils.ReadDoubleArray(br);
						mbrDescrPEPs = FileUtils.ReadDoubleArray(br);
						br.Close();
						break;
				}
			}
			foreach (MassList match in matches)
			{
				int matchedIndex = match.GetIndexFromFileIndex(fileIndex);
				if (matchedIndex < 0)
				{
					continue;
				}
				int multipletIndex = match.GetMultipletIndex(matchedIndex);
				// The PEP stays NaN when no table was read or the multiplet is not listed in it.
				double pep = Double.NaN;
				if (mbrDescr != null)
				{
					int mbrMatchInd = Array.BinarySearch(mbrDescr, multipletIndex);
					if (mbrMatchInd >= 0)
						pep = mbrDescrPEPs[mbrMatchInd];
				}
				Multiplet multiplet = PeakListLayer.GetMultiplet(multipletIndex);
				// Matches whose multiplet cannot be loaded are ignored.
				if (multiplet == null)
				{
					continue;
				}
				// A multiplet already identified in this file does not receive a transferred
				// identification.
				if (MultipletIsIdentified(multipletIndex))
				{
					continue;
				}
				// A negative result means the sequence is not among the identified peptides, so
				// the match has nowhere to go.
				int peptideInd = Array.BinarySearch(peptideSequences, match.PeptideInfo.Sequence);
				if (peptideInd < 0)
				{
					continue;
				}
				// If ValidMatchScore accepts the match, its modifications, localization
				// probabilities, average mass, calibrated time, score and PEP are added.
				if (ValidMatchScore(match, mqpar))
					AddMatches(identifiedPeptides[peptideInd], match.PeptideInfo.GetTrueModifications(), fileIndex, multipletIndex, 
						multiplet, GenericPeakListLayer, match.PeptideInfo.ModProbabilities, match.AvMass, match.AvCalibTime, match.PeptideInfo.Score, pep);
			}
		}

		/// <summary>
		/// Calibration is read first because the mass estimates use calibrated peak centres. A hit
		/// survives if it passes the optional mass filter and its MinCountCross reaches minMatchXl.
		/// Scans left with no hits are removed from all five parallel arrays.
		/// </summary>
		public void FilterIsotopeIdentificationsCross(bool doMassFiltering, GroupParams groupParams, ProteinSet proteinSet)
		{
			ReadCalibration();
			var minMatchXl = groupParams.minMatchXl;
			var scanNumbers = IsotopeIdentificationsCross.ScanNumbers;
			var fixedModifications = IsotopeIdentificationsCross.FixedModifications;
			var highestScoringCorrect = IsotopeIdentificationsCross.HighestScoringCorrect;
			var highestScoringHalfDecoy = IsotopeIdentificationsCross.HighestScoringHalfDecoy;

			var peptides = new AndromedaPeptide[scanNumbers.Length][];
			for (int i = 0; i < scanNumbers.Length; i++)
			{
				var isoInd = GenericPeakListLayer.GetIsotopeIndexForMsmsScanNumber(scanNumbers[i]);
				// A scan with no precursor isotope cluster gets an empty hit list, so the
				// compaction below drops it.
				if (isoInd == -1)
				{
					peptides[i] = new AndromedaPeptide[0];
					continue;
				}
				var isoCluster = PeakListLayer.GetIsotopeCluster(isoInd);
				// Hits, scan numbers and flags all come from IsotopeIdentificationsCross.
				AndromedaPeptide[] andrpeps = IsotopeIdentificationsCross.GetPeptidesAt(i);
				List<AndromedaPeptide> newPeps = new List<AndromedaPeptide>();
				// Bootstrap mass error of this single cluster with no mass shift. It is stored on
				// the cluster before GetMassError is asked for each hit.
				isoCluster.MassError = GetMassErrorEstimate(
										new[] { isoInd },
										new[] { isoCluster.IsotopePatternStart },
										new double[1],
										PeakListLayer.IsotopeClusters,
										new PeakListLayerMs1(PeakListLayer)
				);
				bool hsi = false;
				for (int j = 0; j < andrpeps.Length; j++)
				{
					AndromedaPeptide ap = andrpeps[j];
					bool fits = true;
					if (doMassFiltering)
					{
						var me = isoCluster.GetMassError(GenericPeakListLayer.MassErrorNormalization, ap.Mass);
						// For example, a mass error of 0.002 admits hits with an absolute
						// DeltaMass up to 0.012.
						fits = Math.Abs(ap.DeltaMass) <= 6 * me;
					}
					if (fits && ap.MinCountCross >= minMatchXl)
						newPeps.Add(ap);
					// hsi is set only when the top-ranked hit fails the mass filter; the flags
					// then describe the best surviving hit. If no hit survives, the flags are kept.
					if (!fits && j == 0 && ap.MinCountCross >= minMatchXl)
						hsi = true;
				}
				if (hsi && newPeps.Count > 0)
				{
					highestScoringCorrect[i] = newPeps[0].IsForward(proteinSet);
					highestScoringHalfDecoy[i] = newPeps[0].IsHalfDecoy(proteinSet);
				}
				peptides[i] = newPeps.ToArray();

			}
			// goodInds lists the scans that kept at least one hit; hit counts {2,0,1} give {0,2}.
			// Each parallel array is cut to those rows so all stay aligned.
			int count = 0;
			var goodInds = new int[scanNumbers.Length];
			for (int i = 0; i < scanNumbers.Length; i++)
			{
				if (peptides[i].Length != 0)
					goodInds[count++] = i;
			}
			Array.Resize(ref goodInds, count);
			peptides = ArrayUtils.SubArray(peptides, goodInds);
			scanNumbers = ArrayUtils.SubArray(scanNumbers, goodInds);
			fixedModifications = ArrayUtils.SubArray(fixedModifications, goodInds);
			highestScoringCorrect = ArrayUtils.SubArray(highestScoringCorrect, goodInds);
			highestScoringHalfDecoy = ArrayUtils.SubArray(highestScoringHalfDecoy, goodInds);

			// The filtered arrays replace the stored data before Write is called.
			IsotopeIdentificationsCross.SetData(scanNumbers, peptides, fixedModifications, highestScoringCorrect, highestScoringHalfDecoy);
			IsotopeIdentificationsCross.Write();
		}

		/// <summary>
		/// Same filtering as the cross-link variant, but with no minMatchXl threshold. The
		/// HighestScoringCorrect flags of kept scans are carried over unchanged.
		/// </summary>
		public void FilterIsotopeIdentifications(bool doMassFiltering, GroupParams groupParams)
		{
			ReadCalibration();
			var scanNumbers = IsotopeIdentifications.ScanNumbers;
			var fixedModifications = IsotopeIdentifications.FixedModifications;
			var highestScoringCorrect = IsotopeIdentifications.HighestScoringCorrect;

			var peptides = new AndromedaPeptide[scanNumbers.Length][];
			for (int i = 0; i < scanNumbers.Length; i++)
			{
				var isoInd = GenericPeakListLayer.GetIsotopeIndexForMsmsScanNumber(scanNumbers[i]);
				if (isoInd == -1)
				{
					peptides[i] = new AndromedaPeptide[0];
					continue;
				}
				var isoCluster = PeakListLayer.GetIsotopeCluster(isoInd);
				AndromedaPeptide[] andrpeps = IsotopeIdentifications.GetPeptidesAt(i);
				List<AndromedaPeptide> newPeps = new List<AndromedaPeptide>();
				isoCluster.MassError = GetMassErrorEstimate(
					new[] { isoInd },
					new[] { isoCluster.IsotopePatternStart },
					new double[1],
					PeakListLayer.IsotopeClusters,
					new PeakListLayerMs1(PeakListLayer)
				);
				// Without mass filtering every hit is kept, so only scans lacking an isotope
				// cluster are removed.
				foreach (AndromedaPeptide ap in andrpeps)
				{
					bool fits = true;
					if (doMassFiltering)
					{
						var me = isoCluster.GetMassError(GenericPeakListLayer.MassErrorNormalization, ap.Mass);
						fits = Math.Abs(ap.DeltaMass) <= 6 * me;
					}
					if (fits)
						newPeps.Add(ap);
				}
				peptides[i] = newPeps.ToArray();

			}
			int count = 0;
			var goodInds = new int[scanNumbers.Length];
			for (int i = 0; i < scanNumbers.Length; i++)
			{
				if (peptides[i].Length != 0)
					goodInds[count++] = i;
			}
			Array.Resize(ref goodInds, count);
			peptides = ArrayUtils.SubArray(peptides, goodInds);
			scanNumbers = ArrayUtils.SubArray(scanNumbers, goodInds);
			fixedModifications = ArrayUtils.SubArray(fixedModifications, goodInds);
			highestScoringCorrect = ArrayUtils.SubArray(highestScoringCorrect, goodInds);
			
			IsotopeIdentifications.SetData(scanNumbers, peptides, fixedModifications, highestScoringCorrect);
			IsotopeIdentifications.Write();
		}

		/// <summary>
		/// Runs 150 bootstrap mass estimates over the same peaks. It returns their population
		/// standard deviation, dividing by 150, about their mean. If all estimates are equal, the
		/// error is 0.
		/// </summary>
		public static double GetMassErrorEstimate(int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList)
		{
			const int bootstrapCount = 150;
			var massesBootstrap = new double[bootstrapCount];
			// Peaks are loaded into a dictionary once and shared by all 150 estimates.
			var peaks = GetPeaks(isoClusterIndices, isotopeClusters, isotopePatternStart, peakList);
			for (int i = 0; i < bootstrapCount; i++)
			{
				massesBootstrap[i] = GetFullIsotopePatternMassEstimateBootstrap(
					isoClusterIndices,
					isotopePatternStart,
					massShifts,
					isotopeClusters,
					peaks);
			}
			double newExpMass = 0;
			for (int i = 0; i < bootstrapCount; i++)
			{
				newExpMass += massesBootstrap[i];
			}
			newExpMass /= bootstrapCount;
			double massError = 0;
			for (int i = 0; i < bootstrapCount; i++)
			{
				massError += (newExpMass - massesBootstrap[i]) * (newExpMass - massesBootstrap[i]);
			}
			massError /= bootstrapCount;
			massError = Math.Sqrt(massError);
			return massError;
		}

		/// <summary>
		/// A peak index that appears more than once, for example a member shared by two clusters,
		/// is fetched only once.
		/// </summary>
		private static Dictionary<int, Peak> GetPeaks(IList<int> isoClusterIndices, IList<IsotopeCluster> isotopeClusters, IList<int> isotopePatternStart, IPeakListLayer peakList)
		{
			var allPeakIndices = GetAllPeakIndices(isoClusterIndices, isotopeClusters, isotopePatternStart);
			var peaks = new Dictionary<int, Peak>();
			foreach (var id in allPeakIndices)
			{
				if (!peaks.ContainsKey(id))
				{
					var peak = peakList.GetPeak(id);
					peaks.Add(id, peak);
				}
			}

			return peaks;
		}

		/// <summary>
		/// Negative cluster indices mark absent entries and are skipped. For example, Count 4 with
		/// start -1 gives positions -1 to 2, so member 0 is skipped. Count 2 with start -3 gives -3
		/// and -2, so both members are kept.
		/// </summary>
		private static IEnumerable<int> GetAllPeakIndices(IList<int> isoClusterIndices, IList<IsotopeCluster> isotopeClusters, IList<int> isotopePatternStart)
		{
			var isoPeakIndices = new List<int>();
			for (int i = 0; i < isoClusterIndices.Count; i++)
			{
				if (isoClusterIndices[i] < 0)
					continue;
				IsotopeCluster ic = isotopeClusters[isoClusterIndices[i]];
				for (int j = 0; j < ic.Count; j++)
				{
					// Isotope positions below the monoisotopic peak, where start plus j is
					// negative, are skipped unless every position of the cluster is negative.
					if (j + isotopePatternStart[i] < 0 && ic.Count + isotopePatternStart[i] > 0)
						continue;
					isoPeakIndices.Add(ic.Members[j]);
				}
			}
			return isoPeakIndices.ToArray();
		}

		/// <summary>
		/// Every centroid of each peak at a non-negative isotope position becomes a neutral mass,
		/// corrected by the average offset of that isotope from the monoisotope and by the entry's
		/// mass shift. Each mass is weighted by its original intensity. If no such point exists,
		/// the second pass below takes every member.
		/// </summary>
		private static double GetFullIsotopePatternMassEstimateBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, IList<IsotopeCluster> isotopeClusters, IDictionary<int, Peak> peaks)
		{
			List<double> masses = new List<double>();
			List<double> intensities = new List<double>();

			for (int i = 0; i < isoClusterIndices.Count; i++)
			{
				if (isoClusterIndices[i] < 0)
					continue;
				IsotopeCluster ic = isotopeClusters[isoClusterIndices[i]];
				var charge = ic.Charge;
				for (int j = 0; j < ic.Count; j++)
				{
					if (j + isotopePatternStart[i] < 0)
						continue;
					int ind = ic.Members[j];
					var peak = peaks[ind];
					for (int k = 0; k < peak.Count; k++)
					{
						intensities.Add(peak.OrigIntensityProfile[k]);
						double calibMz = peak.GetCalibCenterMz(k);
						// For example, m/z 500.5 at charge 2 gives about (500.5 - 1.007) * 2 =
						// 998.99.
						double mass = (calibMz - Molecule.massProton) * charge;
						masses.Add(mass
							- MolUtil.GetAverageDifferenceToMonoisotope(mass, j + isotopePatternStart[i])
							- massShifts[i]);
					}
				}
			}
			if (masses.Count > 0)
			{
				var weightedMeanBtStrp =
					FeatureDetectionUtil.BootstrapWeightedMean(masses.ToArray(), intensities.ToArray());
				return weightedMeanBtStrp;
			}

			// Fallback pass: it subtracts position times the one-isotope offset, so negative
			// positions are also corrected.
			for (int i = 0; i < isoClusterIndices.Count; i++)
			{
				if (isoClusterIndices[i] < 0)
					continue;
				IsotopeCluster ic = isotopeClusters[isoClusterIndices[i]];
				var charge = ic.Charge;
				for (int j = 0; j < ic.Count; j++)
				{
					int ind = ic.Members[j];
					var peak = peaks[ind];
					for (int k = 0; k < peak.Count; k++)
					{
						intensities.Add(peak.OrigIntensityProfile[k]);
						double calibMz = peak.GetCalibCenterMz(k);
						double mass = (calibMz - Molecule.massProton) * charge;
						masses.Add(mass
							- (j + isotopePatternStart[i]) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1)
							- massShifts[i]);
					}
				}
			}
			return FeatureDetectionUtil.BootstrapWeightedMean(masses.ToArray(), intensities.ToArray());
		}

		/// <summary>
		/// precursorType is 0 for a multiplet scan, 1 for an isotope cluster scan and 2 otherwise.
		/// Types 0 and 1 take the charge from the multiplet or cluster and compute m/z as mass /
		/// charge + proton mass. Type 2 sets charge 0.
		/// </summary>
		public void GetPrecursorInfo(out byte charge, out double mz, out byte precursorType, int scanNumber,
				   double ms2PrecShift)
		{
			//check whether this scan is a combined one
			var idAndMs2PosList = GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumber);
			if (idAndMs2PosList != null)
			{
				// Only the first entry is used, as the multiplet index.
				int multipletIndex = idAndMs2PosList[0];
				charge = (byte)GenericPeakListLayer.GetMultipletCharge(multipletIndex);
				double mass = PeakListLayer.GetMultiplet(multipletIndex).Mass;
				mz = mass / charge + Molecule.massProton;
				precursorType = (byte)0;
			}
			else
			{
				var isoIndex = GenericPeakListLayer.GetIsotopeIndexForMsmsScanNumber(scanNumber);
				//check whether this scan is the isotope cluster which was selected for MS/MS
				IsotopeCluster ic = null;
				if (isoIndex != -1)
				{
					ic = PeakListLayer.GetIsotopeCluster(isoIndex);
				}
				if (isoIndex != -1 && ic != null)
				{
					charge = (byte)ic.Charge;
					// The mass estimate covers just this cluster, at its own pattern start, with
					// zero mass shift.
					var mass = GenericPeakListLayer.GetMassEstimate(
						new[] { isoIndex },
						new[] { ic.IsotopePatternStart },
						new[] { 0d }
					);
					mz = mass / charge + Molecule.massProton;
					precursorType = (byte)1;
				}
				//otherwise it is a normal one
				else
				{
					var ind = GenericPeakListLayer.GetPeakIndexForMsmsScanNumber(scanNumber);
					if (ind != -1)
					{
						// The m/z is taken from the single peak picked for this scan.
						mz = GenericPeakListLayer.GetMz(ind);
					}
					else
					{
						// Last resort: the parent m/z of the raw MS/MS scan, shifted by
						// ms2PrecShift. An unknown scan gives 0.0, and 0.0, NaN or anything below
						// 1 ends as 1.0.
						var ms2Index = RawFileLayer.GetMs2IndexFromScanNumber(scanNumber);
						mz = ms2Index >= 0 ? RawFileLayer.GetMs2ParentMz(ms2Index, ms2PrecShift) : 0.0;
						if (Double.IsNaN(mz) || mz < 1)
						{
							mz = ms2Index >= 0 ? RawFileLayer.GetMs2ParentMz(ms2Index, ms2PrecShift) : 0.0;
							if (Double.IsNaN(mz) || mz < 1)
							{
								mz = 1.0;
							}
						}
					}
					charge = 0;
					precursorType = (byte)2;
				}
			}
		}
	}
}
