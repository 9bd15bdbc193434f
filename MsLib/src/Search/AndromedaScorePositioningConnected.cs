/*
 * Each scoring entry point generates the theoretical fragment masses of one placement, together
 * with their dependency indices and the left and right neighbour indices within each ion series.
 * It then hands them to Score. On all-ion spectra, Score optionally adds labelled peaks and uses
 * AndromedaScore.ScoreF. Otherwise it first runs ScoreQSafe only to fill the annotations,
 * intensities, deviations and coverages, and then takes the returned score from
 * AndromedaScoreConnected.ScoreQSearchEngineM. The Fast variants call the full ones and discard
 * every output except the annotations.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Fragment;

namespace MsLib.Search
{
	/// <summary>
	/// The "connected" variants of the positioning scores: the score counts matched fragments
	/// with extra weight for neighbours in the same ion series that match as well
	/// (connectedScore0..2, see AndromedaScoreConnected), while the peak annotations, intensities
	/// and coverages are those of the plain matching. All-ion spectra are scored as without
	/// connection.
	/// </summary>
	internal static class AndromedaScorePositioningConnected
	{
		/// <summary>
		/// Writes its result only through out parameters; the score comes from Score with the
		/// connection weights and topxWindow passed straight through.
		/// </summary>
		internal static void ScoreMainCidImpl(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
			float[] specCorrelation, string sequence, long peptideIndex, PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
			FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
			bool hasNeutralLosses, bool hasSecondNeutralLoss, BaseLibS.Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave,
			bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
			out double score, out PeakAnnotation[] annot, out float[] intens, out float[] dm, out double[] matchedMasses, out float[] correlations,
			out float intensityCoverage, out float peakCoverage, float connectedScore0, float connectedScore1, float connectedScore2, double topxWindow)
		{
			// With true, the fragment generator also returns the left and right arrays that the
			// connected score needs to find series neighbours.
			double[] masses = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge,
				out PeakAnnotation[] annotations, out short[] dependent, true, out short[] left, out short[] right, hasNeutralLosses, hasSecondNeutralLoss,
				higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
			score = Score(masses, annotations, dependent, left, right, sequence, specMasses, specIntensities, specTopx, specWeights, specSilInds,
				specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, allIonFrag, lmodShifts, mass, nmods, ncleave,
				consecutiveCleave, useCorrection, correction, out annot, out intens, out dm, out matchedMasses, out correlations,
				out intensityCoverage, out peakCoverage, connectedScore0, connectedScore1, connectedScore2, topxWindow);
		}

		/// <summary>
		/// The same score as ScoreMainCidImpl, but it keeps only the score and the annotations.
		/// </summary>
		internal static double ScoreMainCidFastImpl(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
			float[] specCorrelation, string sequence, long peptideIndex, PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
			FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
			bool hasNeutralLosses, bool hasSecondNeutralLoss, BaseLibS.Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave,
			bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
			out PeakAnnotation[] annot, float connectedScore0, float connectedScore1, float connectedScore2, double topxWindow)
		{
			// The six discards are the intensities, mass deviations, matched masses, correlations
			// and both coverages.
			ScoreMainCidImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence,
				peptideIndex, fixedModifications, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater,
				includeAmmonia, dependentLosses, hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection,
				correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out double score, out annot, out _, out _, out _, out _,
				out _, out _, connectedScore0, connectedScore1, connectedScore2, topxWindow);
			return score;
		}

		/// <summary>
		/// The ETD counterpart: fragments come from FragmentationTypeEtd for the given series type,
		/// and the score follows the same path through Score as the CID variant.
		/// </summary>
		internal static double ScoreMainEtd(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
			float[] specCorrelation, string sequence, long peptideIndex, PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
			bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out PeakAnnotation[] annot, out float[] intensities,
			out float[] massDiffs, out double[] matchedMasses, out float[] correlations, BaseLibS.Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods,
			int ncleave, bool consecutiveCleave, out int nloss, bool useCorrection, Func<double, int, int, bool, double> correction, out float intensityCoverage,
			out float peakCoverage, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type,
			Dictionary<ushort, Modification2> specialMods, float connectedScore0, float connectedScore1, float connectedScore2, double topxWindow)
		{
			// The two false flags after right disable neutral and second neutral losses, and true
			// again requests the neighbour index arrays.
			double[] masses = FragmentationTypeEtd.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge,
				out PeakAnnotation[] annotations, out short[] dependent, true, out short[] left, out short[] right, false, false,
				higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
			// ETD scoring has no loss variants.
			nloss = 1;
			return Score(masses, annotations, dependent, left, right, sequence, specMasses, specIntensities, specTopx, specWeights, specSilInds,
				specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, allIonFrag, lmodShifts, mass, nmods, ncleave,
				consecutiveCleave, useCorrection, correction, out annot, out intensities, out massDiffs, out matchedMasses, out correlations,
				out intensityCoverage, out peakCoverage, connectedScore0, connectedScore1, connectedScore2, topxWindow);
		}

		/// <summary>
		/// Delegates to ScoreMainEtd and discards its extra outputs, including nloss.
		/// </summary>
		internal static double ScoreMainEtdFast(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
			float[] specCorrelation, string sequence, long peptideIndex, PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
			bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out PeakAnnotation[] annot,
			BaseLibS.Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
			double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type,
			Dictionary<ushort, Modification2> specialMods, float connectedScore0, float connectedScore1, float connectedScore2, double topxWindow)
		{
			return ScoreMainEtd(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation,
				sequence, peptideIndex, fixedModifications, tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater,
				includeAmmonia, dependentLosses, out annot, out _, out _, out _, out _, massListCache, mass, nmods, ncleave, consecutiveCleave, out _,
				useCorrection, correction, out _, out _, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, connectedScore0,
				connectedScore1, connectedScore2, topxWindow);
		}

		/// <summary>
		/// The shared scorer that both fragmentation types use. masses, annotations and dependent
		/// must be parallel arrays, with left and right indexing into the same arrays.
		/// </summary>
		private static double Score(double[] masses, PeakAnnotation[] annotations, short[] dependent, short[] left, short[] right, string sequence,
			double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts,
			bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm, int topx, bool allIonFrag,
			Dictionary<char, double>[] lmodShifts, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection,
			Func<double, int, int, bool, double> correction, out PeakAnnotation[] annot, out float[] intens, out float[] dm,
			out double[] matchedMasses, out float[] correlations, out float intensityCoverage, out float peakCoverage,
			float connectedScore0, float connectedScore1, float connectedScore2, double topxWindow)
		{
			if (allIonFrag)
			{
				// Stays null when there are no label shifts, so ScoreF then receives no label
				// indices for the theoretical peaks.
				int[] silInds = null;
				if (lmodShifts != null)
				{
					// Passed by ref, so masses, annotations and dependent are rebound to the
					// extended arrays that hold the labelled copies, and those are what ScoreF
					// scores.
					AndromedaScorePositioning.AddLabeledPeaks(ref masses, ref annotations, ref dependent, lmodShifts, out silInds, sequence);
				}
				// The all-ion path reports no coverage, so both coverages are 0.
				intensityCoverage = 0;
				peakCoverage = 0;
				return AndromedaScore.ScoreF(masses, annotations, dependent, silInds, specMasses, specIntensities, specTopx, specWeights, specSilInds,
					specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, sequence, out annot, out intens, out dm,
					out matchedMasses, out correlations, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
			}
			// Its returned score is dropped; the call only fills the out annotations, intensities,
			// deviations, matched masses and coverages, which therefore describe plain,
			// unconnected matching.
			AndromedaScorePositioning.ScoreQSafe(masses, annotations, dependent, specMasses, specIntensities, specTopx, specIsSinglyCharged,
				tolerance, isPpm, topx, out annot, out intens, out dm, out matchedMasses, mass, nmods, ncleave, consecutiveCleave, useCorrection,
				correction, out intensityCoverage, out peakCoverage, topxWindow);
			// Correlations are only produced on the all-ion path.
			correlations = null;
			// A null spectrum gives nspec 0, and with it an empty used buffer.
			int nspec = specMasses?.Length ?? 0;
			// Every bin index is set to -1, and the bin table below is empty with nbins 0. In the
			// bin test of AndromedaScore.ScoreQSearchEngineM, -1 skips the check, while any index
			// of 0 or more would be rejected against nbins 0.
			int[] binInds = new int[masses.Length];
			for (int i = 0; i < binInds.Length; i++)
			{
				binInds[i] = -1;
			}
			// A fresh used buffer and count array per call keep this score separate from the
			// ScoreQSafe pass above. The result adds the neighbour weights connectedScore0..2 to
			// the match counting, and it includes the correction when useCorrection is set.
			return AndromedaScoreConnected.ScoreQSearchEngineM(masses.Length, masses, dependent, left, right, nspec, specMasses, specTopx,
				new bool[nspec], tolerance, isPpm, topx, new float[topx], mass, nmods, ncleave, consecutiveCleave, useCorrection, correction,
				new bool[0], 0, binInds, connectedScore0, connectedScore1, connectedScore2, topxWindow);
		}
	}
}
