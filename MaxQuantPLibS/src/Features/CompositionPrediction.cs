/*
 * Predicts how many sulfur, oxygen and hydrogen atoms each peptide feature in one raw file holds,
 * from the shape of its isotope pattern, and can also write the isotope profiles that training
 * uses. Predict loads per-charge normalization windows and regression models for each atom type,
 * then calls PredictS, PredictO and PredictH for every multiplet of charge 2 or 3 with at least
 * three isotope peaks; these store counts and intervals in one shared CompositionInfo, which is
 * written at the end. Train writes the profiles of identified, unmodified multiplets to one
 * isoPatterns file per atom type and then builds feature files per charge. Both paths get their
 * profiles from GetPeakData and AddPeak, which cut each isotope peak out of cached MS1 spectra.
 * The peak window is then widened or trimmed by CatchWholePeak, CheckForMoreMaxima and
 * CheckForMorePeaks, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BaseLibS.Api;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Util;

using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;

using MaxQuantLibS.Data;

using MsLib.Data;
using MsLib.Data.Features;
using MsLib.Peaks;
using MsLib.Search;
using MsLib.Raw;

namespace MaxQuantPLibS.Features {

	/// <summary>
	/// Provides functions to predict the isotope pattern atom composition.
	/// Uses several functions of the package IsoPattern.
	/// </summary>
	public static class CompositionPrediction {

		/// <summary>
		/// The order S, O, H must match isoPatternPaths in Train, because the index ie pairs each
		/// atom with its file path.
		/// </summary>
		private static readonly List<string> atomTypes = new List<string> { "S", "O", "H" };

		/// <summary>
		/// Models and normalization windows are built only for these charges, so lookups such as
		/// trueSMinMax[charge] in Predict work only because multiplets of other charges are skipped
		/// first.
		/// </summary>
		private static readonly List<int> allowedCharges = new List<int> { 2, 3 };

		/// <summary>
		/// Define all resolutions for which an isotope patterns and a regression model exists.
		/// </summary>
		private static readonly float[] availableResolutions = { 60000f, 120000f, 240000f };

		/// <summary>
		/// GetResolution returns this value, and it must appear in availableResolutions, which must
		/// stay sorted ascending for the binary search in Predict; otherwise Predict returns
		/// without writing anything.
		/// </summary>
		private const int currentResolution = 240000;

		/// <summary>
		/// Number of isotope positions kept per scan: GetPeakData drops positions outside 0 to 4,
		/// AddPeak sizes each scan's array to it, and CenterMassLightVersion uses it as the width
		/// of the point window around a maximum.
		/// </summary>
		private const int maxPeaks = 5;

		private const int requiredNumPeaks = 3;

		/// <summary>
		/// Compared with the charge-scaled distance from the monoisotopic peak to the current peak
		/// at isotope positions 1 and 2: below the threshold the neighbour search goes right,
		/// otherwise it goes left.
		/// </summary>
		private const double literatureMassDiffPmPm1 = 1d;

		private const double literatureMassDiffPmPm2 = 2d;

		/// <summary>
		/// fileIndex selects one raw file from the parameter file's list; the result is attached to
		/// that file's peak list layer and written through it.
		/// </summary>
		public static void Predict(string mqparFile, string combinedFolder, int fileIndex) {
			MaxQuantParams parameters = MaxQuantParams.Read(mqparFile);
			string rawFilePath = parameters.FilePaths[fileIndex];
			Run run = new Run(rawFilePath);
			// Only the positive-mode layer of the run is read.
			RunLayer rawFileLayerPos = run.GetPosLayer();

			PeakListLayer pll = rawFileLayerPos.PeakListLayer;
			RawFileLayer rl = rawFileLayerPos.RawFileLayer;

			int resolution = GetResolution();

			// An unsupported resolution leaves the peak list without composition info and writes
			// nothing.
			if (Array.BinarySearch(availableResolutions, resolution) < 0) {
				return; // Resolution not available
			}

			Dictionary<int, Dictionary<string, Tuple<double, double>>> trueSMinMax = GetNormWindows("S", resolution);
			Dictionary<int, Dictionary<string, Tuple<double, double>>> trueOMinMax = GetNormWindows("O", resolution);
			Dictionary<int, Dictionary<string, Tuple<double, double>>> trueHMinMax = GetNormWindows("H", resolution);

			Dictionary<int, RegressionModel> regressionModels_S = GetRegressionModels("S", resolution);
			Dictionary<int, RegressionModel> regressionModels_O = GetRegressionModels("O", resolution);
			Dictionary<int, RegressionModel> regressionModels_H = GetRegressionModels("H", resolution);

			// Holds at most 100 MS1 spectra keyed by scan index and is shared by the S, O and H
			// predictors, so spectra read for sulfur are reused for oxygen and hydrogen.
			var spectrumCache = new Cache<int, Spectrum> { MaxEntries = 100 };

			// Has one slot per multiplet, so the loop index can be used directly as the slot;
			// multiplets skipped below, or rejected inside a predictor, keep the slot's initial
			// values.
			CompositionInfo compInfo = new CompositionInfo(pll.MultipletCount);

			for (int multiplet = 0; multiplet < pll.MultipletCount; multiplet++) {
				Multiplet mtpl = pll.GetMultiplet(multiplet);
				int charge = pll.GetMultipletCharge(multiplet);
				if (!allowedCharges.Contains(charge)) continue;

				// Only the first isotope cluster of the multiplet is used.
				IsotopeCluster c = pll.GetIsotopeCluster(mtpl.IsotopeClusterIndices[0]);
				if (c.Members.Length < 3) continue;

				// Each predictor builds its own peak data because the window extension in AddPeak
				// depends on the atom type.
				PredictS(pll, c, spectrumCache, rl, charge, resolution, trueSMinMax[charge], regressionModels_S[charge], compInfo, multiplet);
				PredictO(pll, c, spectrumCache, rl, charge, resolution, trueOMinMax[charge], regressionModels_O[charge], compInfo, multiplet);
				PredictH(pll, c, spectrumCache, rl, charge, resolution, trueHMinMax[charge], regressionModels_H[charge], compInfo, multiplet);
			}

			// Must be assigned before WriteCompositionInfo, which writes what the layer holds.
			pll.CompositionInfo = compInfo;
			pll.WriteCompositionInfo();
		}

		/// <summary>
		/// Sulfur prediction for one multiplet: profiles per scan, pick the most intense scan,
		/// extract features, normalize, apply the regression model, denormalize, round to an atom
		/// count and look up its interval. Any early return leaves slot ind unchanged.
		/// </summary>
		private static void PredictS(PeakListLayer peakList, IsotopeCluster c, ICache<int, Spectrum> spectrumCache,
				RawFileLayer rawFile, int charge, int resolution, Dictionary<string, Tuple<double, double>> norm, RegressionModel reg,
                CompositionInfo compInfo, int ind) {
			// Keyed by scan index; each value holds maxPeaks (masses, intensities) pairs by
			// isotope position, with null where no peak was found.
			Dictionary<int, Tuple<double[], double[]>[]> data = GetPeakData(peakList, c, spectrumCache, rawFile, charge, "S");
			// Returns -1 when no scan holds a profile, which ends the prediction for this
			// multiplet.
			int scanIndex = GetBestScanIndex(data);
			if (scanIndex < 0) {
				return;
			}
			Tuple<double[], double[]>[] peaks = data[scanIndex];
			// Positions without a profile stay null in the spectra array, so the feature
			// extraction receives the isotope positions at their fixed indices.
			Spectrum[] spectra = new Spectrum[peaks.Length];
			for (int i = 0; i < spectra.Length; i++) {
				if (peaks[i] != null) {
					spectra[i] = new Spectrum(peaks[i].Item1, peaks[i].Item2);
				}
			}
			RegressionFeatures features = IsoPattern.PeaksToFeaturesS(spectra, scanIndex, out bool success);

			if (features == null) {
				return;
			}

			// Features are scaled with the per-charge min/max windows of the model, and the model
			// output is mapped back with the same windows before it is interpreted.
			features.NormalizeMinMax(norm);
			BaseVector input = features.GetSvmInputS();
			// A NaN or infinite feature, for example from a missing isotope position, makes the
			// model unusable for this multiplet.
			if (input.ContainsNaNOrInf()) {
				return;
			}
			double output = reg.Predict(input);
			output = features.DenormalizeOutputS((float) output, norm);
			// The continuous output is turned into an integer count together with the feature's
			// center mass; the interval then depends on that count, the charge, the atom and the
			// resolution.
			int predictedAtomCount = PredictionInterpretation.PredictionToAtomCount(features.centerMassPm, output);
			PredictionInterpretation.GetPredictionInterval(predictedAtomCount, charge, "S", resolution, out int lowerInterval, out int upperInterval);

			compInfo.countS[ind] = predictedAtomCount;
			compInfo.minS[ind] = lowerInterval;
            compInfo.maxS[ind] = upperInterval;
		}

		/// <summary>
		/// Same steps as PredictS, using the oxygen feature extraction, SVM input and
		/// denormalization, and filling the oxygen arrays of compInfo.
		/// </summary>
		private static void PredictO(PeakListLayer peakList, IsotopeCluster c, ICache<int, Spectrum> spectrumCache,
				RawFileLayer rawFile, int charge, int resolution, Dictionary<string, Tuple<double, double>> norm, RegressionModel reg,
                CompositionInfo compInfo, int ind) {
			Dictionary<int, Tuple<double[], double[]>[]> data = GetPeakData(peakList, c, spectrumCache, rawFile, charge, "O");
			int scanIndex = GetBestScanIndex(data);
			if (scanIndex < 0) {
				return;
			}
			Tuple<double[], double[]>[] peaks = data[scanIndex];
			Spectrum[] spectra = new Spectrum[peaks.Length];
			for (int i = 0; i < spectra.Length; i++) {
				if (peaks[i] != null) {
					spectra[i] = new Spectrum(peaks[i].Item1, peaks[i].Item2);
				}
			}
			RegressionFeatures features = IsoPattern.PeaksToFeaturesO(spectra, scanIndex, out bool success);

			if (features == null) {
				return;
			}

			features.NormalizeMinMax(norm);
			BaseVector input = features.GetSvmInputO();
			if (input.ContainsNaNOrInf()) {
				return;
			}
			double output = reg.Predict(input);
			output = features.DenormalizeOutputO((float) output, norm);
			int predictedAtomCount = PredictionInterpretation.PredictionToAtomCount(features.centerMassPm, output);
			PredictionInterpretation.GetPredictionInterval(predictedAtomCount, charge, "O", resolution, out int lowerInterval, out int upperInterval);

			compInfo.countO[ind] = predictedAtomCount;
			compInfo.minO[ind] = lowerInterval;
			compInfo.maxO[ind] = upperInterval;
		}

		/// <summary>
		/// Same steps as PredictS, using the hydrogen feature extraction, SVM input and
		/// denormalization, and filling the hydrogen arrays of compInfo.
		/// </summary>
		private static void PredictH(PeakListLayer peakList, IsotopeCluster c, ICache<int, Spectrum> spectrumCache,
				RawFileLayer rawFile, int charge, int resolution, Dictionary<string, Tuple<double, double>> norm, RegressionModel reg,
                CompositionInfo compInfo, int ind) {
			Dictionary<int, Tuple<double[], double[]>[]> data = GetPeakData(peakList, c, spectrumCache, rawFile, charge, "H");
			int scanIndex = GetBestScanIndex(data);
			if (scanIndex < 0) {
				return;
			}
			Tuple<double[], double[]>[] peaks = data[scanIndex];
			Spectrum[] spectra = new Spectrum[peaks.Length];
			for (int i = 0; i < spectra.Length; i++) {
				if (peaks[i] != null) {
					spectra[i] = new Spectrum(peaks[i].Item1, peaks[i].Item2);
				}
			}
			RegressionFeatures features = IsoPattern.PeaksToFeaturesH(spectra, scanIndex, out bool success);

			if (features == null) {
				return;
			}

			features.NormalizeMinMax(norm);
			BaseVector input = features.GetSvmInputH();
			if (input.ContainsNaNOrInf()) {
				return;
			}
			double output = reg.Predict(input);
			output = features.DenormalizeOutputH((float) output, norm);
			int predictedAtomCount = PredictionInterpretation.PredictionToAtomCount(features.centerMassPm, output);
			PredictionInterpretation.GetPredictionInterval(predictedAtomCount, charge, "H", resolution, out int lowerInterval, out int upperInterval);

			compInfo.countH[ind] = predictedAtomCount;
			compInfo.minH[ind] = lowerInterval;
			compInfo.maxH[ind] = upperInterval;
		}

		/// <summary>
		/// Loads one model per allowed charge for this atom and resolution; Dictionary.Add throws
		/// if allowedCharges holds a charge twice.
		/// </summary>
		private static Dictionary<int, RegressionModel> GetRegressionModels(string elem, int resolution) {
			Dictionary<int, RegressionModel> regressionModels = new Dictionary<int, RegressionModel>();
			foreach (int charge in allowedCharges) {
				regressionModels.Add(charge, CreateFiles.GetRegressionModel(charge, elem, resolution));
			}
			return regressionModels;
		}

		/// <summary>
		/// Loads one set of feature min/max windows per allowed charge, keyed like the models, so
		/// both can be looked up with the same charge.
		/// </summary>
		private static Dictionary<int, Dictionary<string, Tuple<double, double>>> GetNormWindows(string elem, int resolution) {
			Dictionary<int, Dictionary<string, Tuple<double, double>>> normWindows = new Dictionary<int, Dictionary<string, Tuple<double, double>>>();
			foreach (int charge in allowedCharges) {
				normWindows.Add(charge, Normalization.GetFeaturesMinMaxDict(charge, elem, resolution));
			}
			return normWindows;
		}

		private static int GetResolution() {
			return currentResolution;
		}

		/// <summary>
		/// Picks the scan whose highest intensity over all isotope positions is largest, for
		/// example scans 10 and 11 with maxima 500 and 900 give 11. A tie keeps the scan enumerated
		/// first, and a dictionary with no usable profile gives -1.
		/// </summary>
		private static int GetBestScanIndex(Dictionary<int, Tuple<double[], double[]>[]> data) {
			double maxIntensity = double.MinValue;
			int result = -1;
			foreach (int key in data.Keys) {
				double intensity = GetMax(data[key]);
				if (intensity > maxIntensity) {
					maxIntensity = intensity;
					result = key;
				}
			}
			return result;
		}

		/// <summary>
		/// Null positions are skipped, so a scan with only null entries yields double.MinValue and
		/// can never be chosen by GetBestScanIndex.
		/// </summary>
		private static double GetMax(IEnumerable<Tuple<double[], double[]>> x) {
			double maxIntensity = double.MinValue;
			foreach (Tuple<double[], double[]> y in x) {
				if (y == null) continue;
				double newMax = ArrayUtils.Max(y.Item2);
				if (newMax > maxIntensity) {
					maxIntensity = newMax;
				}
			}
			return maxIntensity;
		}

		/// <summary>
		/// Writes the training data for one raw file: for each atom type, every identified
		/// multiplet's per-scan isotope profiles go into an isoPatterns file, which is then read
		/// back per charge and turned into a features file.
		/// </summary>
		public static void Train(string mqparFile, string combinedFolder, int fileIndex) {
			MaxQuantParams parameters = MaxQuantParams.Read(mqparFile);
			string rawFilePath = parameters.FilePaths[fileIndex];
			Run run = new Run(rawFilePath);
			RunLayer rawFileLayerPos = run.GetPosLayer();

			PeakListLayer pll = rawFileLayerPos.PeakListLayer;
			RawFileLayer rl = rawFileLayerPos.RawFileLayer;

			var spectrumCache = new Cache<int, Spectrum> { MaxEntries = 100 };

			// Create isotope pattern files.
			List<string> isoPatternPaths = new List<string> {
				rawFileLayerPos.BasePath + "_S.isoPatterns",
				rawFileLayerPos.BasePath + "_O.isoPatterns",
				rawFileLayerPos.BasePath + "_H.isoPatterns"
			};

			// The whole multiplet loop runs once per atom, because GetPeakData widens peak windows
			// differently for S, O and H.
			for (int ie = 0; ie < CompositionPrediction.atomTypes.Count; ie++) {
				string isoFilePath = isoPatternPaths[ie];
				string atom = CompositionPrediction.atomTypes[ie];
				// Creating the writer replaces any earlier file at this path.
				StreamWriter sw = new StreamWriter(isoFilePath);
				for (int multiplet = 0; multiplet < pll.MultipletCount; multiplet++) {
					// Multiplets without an identification give null and are not written.
					var bestHit = rawFileLayerPos.GetBestHitForMultiplet(multiplet, out object _, out int siteIndex);
					if (bestHit == null) {
						continue;
					}

					AndromedaPeptide andTop = bestHit[0];
					// With a null top hit the state is null too, and null Count is not equal to 0,
					// so the check below skips missing hits as well as modified peptides.
					PeptideModificationState modificationState = andTop?.GetTrueModifications();
					if (modificationState?.Count != 0) {
						continue; // If the sequence has a modification the mass of the peptide has to be recalculated
					}

					Multiplet mtpl = pll.GetMultiplet(multiplet);
					int charge = pll.GetMultipletCharge(multiplet);
					// Unlike Predict, charges are not filtered here; every charge is written and
					// the split by charge happens when the file is read back.
					IsotopeCluster c = pll.GetIsotopeCluster(mtpl.IsotopeClusterIndices[0]);
					if (c.Members.Length < 3) continue;

					Dictionary<int, Tuple<double[], double[]>[]> peakData = GetPeakData(pll, c, spectrumCache, rl, charge, atom);
					Append(peakData, andTop.Peptide1.Sequence, charge, sw);
					sw.Flush();
				}
				// The file must be closed before it is read back for feature extraction.
				sw.Close();
				// Extract the profiles to train.
				foreach (int charge in allowedCharges) {
					var data = IsoPattern.ReadAndFilterIsoPatternFile(isoFilePath, charge, atom);
					// For atom S and charge 2 this gives BasePath + "_S_charge2.features.txt".
					string outFile = rawFileLayerPos.BasePath + "_" + atom + "_charge" + charge + ".features.txt";
					IsoPattern.PeaksToFeatures(data, outFile, isoFilePath);
				}
			}
		}

		/**
		 * Returns the peak profiles of the isotope cluster, per scan and isotope position.
		 */
		private static Dictionary<int, Tuple<double[], double[]>[]> GetPeakData(PeakListLayer peakList, IsotopeCluster c, ICache<int, Spectrum> spectrumCache,
				RawFileLayer rawFile, int charge, string atom) {
			// Filled by AddPeak: a scan gets an entry the first time any isotope peak of the
			// cluster is seen in it.
			var data = new Dictionary<int, Tuple<double[], double[]>[]>();

			// The m/z of the cluster's first member is passed on as the reference the neighbour
			// searches measure distances from.
			double monoisotopicMass = peakList.CenterMz[c.Members[0]];
			for (int isoInd = 0; isoInd < c.Members.Length; isoInd++) {
				// peakNum is the position within the cluster, while di is the position in the
				// isotope pattern; the searches use peakNum and the output slot uses di.
				int peakNum = isoInd;
				int peakInd = c.Members[isoInd];
				// IsotopePatternStart shifts positions, for example a start of -1 gives di -1 for
				// the first member, which is dropped, and di 2 for the fourth.
				int di = isoInd + c.IsotopePatternStart;
				if (di >= 0 && di < maxPeaks) {
					AddPeak(peakList.GetPeak(peakInd), spectrumCache, rawFile, peakList, charge, data, di, atom, peakNum, monoisotopicMass);
				}
			}
			return data;
		}


		/// <summary>
		/// For every scan in which the peak was observed, cuts the peak's m/z range out of the MS1
		/// spectrum, adjusts the window to the whole peak and its neighbours, and stores the
		/// converted masses and the intensities at data[scan][isoInd].
		/// </summary>
		private static void AddPeak(Peak peak, ICache<int, Spectrum> spectrumCache, RawFileLayer rawFile, IRecalibrationData pll, int charge, 
				IDictionary<int, Tuple<double[], double[]>[]> data, int isoInd, string atom, int peakNum, double monoisotopicMass) {
			int[] scanIndices = ((GenericPeak)peak).ScanIndices;
			// Calibration is read lazily, only when it has not been loaded yet.
			if (pll.MzDependentCalibration == null) {
				pll.ReadCalibration();
			}
			for (int i = 0; i < scanIndices.Length; i++) {
				int scanInd = scanIndices[i];
				Spectrum ms;
				// On a cache miss the spectrum is read from the raw file and stored under its scan
				// index for later peaks, atoms and predictors.
				if (!spectrumCache.ContainsKey(scanInd)) {
					ms = rawFile.GetMs1Spectrum(scanInd); // Spectrum is centroided with or without recalibration.
					spectrumCache.Add(scanInd, ms);
				} else {
					ms = spectrumCache[scanInd];
				}
				double minMz = peak.GetMinMz(i);
				double maxMz = peak.GetMaxMz(i);

				// The peak's m/z bounds for this scan are mapped to the nearest spectrum indices.
				int minInd = ms.GetClosestIndex(minMz);
				int maxInd = ms.GetClosestIndex(maxMz);

				// The indices must not be negative
				if (minInd < 0 || maxInd < 0) continue;

				bool delete = false;

				int maximumIntensityInd = GetMaxIntensityIndex(ms, minInd, maxInd);

				// Check for region where intensity is zero before and after this specific peak
				if (ms.GetIntensity(minInd).Equals(0) && ms.GetIntensity(maxInd).Equals(0)) {
					for (int j = minInd; j <= maxInd; j++) {
						if (!ms.GetIntensity(j).Equals(0)) {
							delete = true;
							break;
						}
					}
					if (delete) {
						CatchWholePeak(ms, minInd, maxInd, out minInd, out maxInd);

						CheckForMoreMaxima(ms, minInd, maxInd, maximumIntensityInd, charge, atom, monoisotopicMass, peakNum, out minInd, out maxInd);
						CheckForMorePeaks(ms, minInd, maxInd, maximumIntensityInd, charge, atom, monoisotopicMass, peakNum, out minInd, out maxInd);
					} else {
						continue;
					}
				} else {
					CatchWholePeak(ms, minInd, maxInd, out minInd, out maxInd);

					CheckForMoreMaxima(ms, minInd, maxInd, maximumIntensityInd, charge, atom, monoisotopicMass, peakNum, out minInd, out maxInd);
					CheckForMorePeaks(ms, minInd, maxInd, maximumIntensityInd, charge, atom, monoisotopicMass, peakNum, out minInd, out maxInd);
				}

				// The window is inclusive, so it has maxInd - minInd + 1 points.
				double[] yvals = new double[maxInd - minInd + 1];
				double[] masses = new double[maxInd - minInd + 1];
				for (int j = minInd; j <= maxInd; j++) {
					yvals[j - minInd] = ms.GetIntensity(j);
					// Converts m/z to mass by multiplying by the charge and subtracting one proton
					// mass; for example m/z 500.5 at charge 2 gives 1001 - Molecule.massProton.
					masses[j - minInd] = ms.GetMass(j) * charge - Molecule.massProton;
				}
				// A new scan entry starts with maxPeaks null slots; later isotope positions fill
				// the same array.
				if (!data.ContainsKey(scanInd)) {
					data.Add(scanInd, new Tuple<double[], double[]>[maxPeaks]);
				}
				data[scanInd][isoInd] = new Tuple<double[], double[]>(masses, yvals);
			}
		}

		/// <summary>
		/// Obtain index of maximum intensity within min and max indices.
		/// </summary>
		/// <param name="spectrum">Spectrum.</param>
		/// <param name="minInd">Lower bound index.</param>
		/// <param name="maxInd">Upper bound index.</param>
		/// <returns>Index of maximum intensity in <b>spectrum</b> from <b>minInd</b> to <b>maxInd</b>.</returns>
		private static int GetMaxIntensityIndex(Spectrum spectrum, int minInd, int maxInd) {
			// First pass keeps the first index of the highest intensity, since only a strictly
			// greater value replaces it.
			float maxIntensity = spectrum.GetIntensity(minInd);
			int maxIntensityInd = minInd;
			for (int j = minInd + 1; j <= maxInd; j++) {
				if (spectrum.GetIntensity(j).CompareTo(maxIntensity) > 0) {
					maxIntensity = spectrum.GetIntensity(j);
					maxIntensityInd = j;
				}
			}

			// Test for peak with several maxima in the intensity
			double intensityValAtMaxInd = spectrum.GetIntensity(maxIntensityInd);
			// The neighbours just outside the found index are read as well, so the result can move
			// beyond the given window.
			double intensityValAtMaxIndPlus = spectrum.GetIntensity(maxIntensityInd + 1);
			double intensityValAtMaxIndMinus = spectrum.GetIntensity(maxIntensityInd - 1);

			// There are two maxima next to each other, we want the second maximum
			if (intensityValAtMaxInd.CompareTo(intensityValAtMaxIndPlus) < 0) {
				// Climbs while the right neighbour is higher; for example indices 3 to 5 with
				// intensities 2, 4, 7 and 10 at index 6 first give 5, then 6.
				while (spectrum.GetIntensity(maxIntensityInd).CompareTo(spectrum.GetIntensity(maxIntensityInd + 1)) < 0)
					maxIntensityInd++;
			} else if (intensityValAtMaxInd.CompareTo(intensityValAtMaxIndMinus) < 0) { // There are two maxima next to each other, we want the first maximum
				while (spectrum.GetIntensity(maxIntensityInd).CompareTo(spectrum.GetIntensity(maxIntensityInd - 1)) < 0)
					maxIntensityInd--;
			}

			return maxIntensityInd;
		}

		/// <summary>
		/// Moves the window outward until it spans one whole peak with a single zero-intensity
		/// point on each side, and repeats until the ends are zero and their inner neighbours are
		/// not.
		/// </summary>
		private static void CatchWholePeak(Spectrum spectrum, int minInd, int maxInd, out int newMinInd, out int newMaxInd) {
			bool trustworthy = false;
			while (!trustworthy) {
				// Example: intensities 0, 0, 3, 8, 5, 0, 0 at indices 0 to 6 with a window of 1 to
				// 3 give 2 to 4 after the four walks and 1 to 5 after the steps below, which
				// passes the check.
				while (spectrum.GetIntensity(minInd).Equals(0))
					minInd++;

				while (!spectrum.GetIntensity(minInd - 1).Equals(0))
					minInd--;

				while (spectrum.GetIntensity(maxInd).Equals(0))
					maxInd--;

				while (!spectrum.GetIntensity(maxInd + 1).Equals(0))
					maxInd++;

				if (!spectrum.GetIntensity(minInd).Equals(0) && spectrum.GetIntensity(minInd - 1).Equals(0))
					minInd--;
				if (!spectrum.GetIntensity(maxInd).Equals(0) && spectrum.GetIntensity(maxInd + 1).Equals(0))
					maxInd++;

				if (spectrum.GetIntensity(minInd).Equals(0) && !spectrum.GetIntensity(minInd + 1).Equals(0) &&
					!spectrum.GetIntensity(maxInd - 1).Equals(0) && spectrum.GetIntensity(maxInd).Equals(0))
					trustworthy = true;
			}
			newMinInd = minInd;
			newMaxInd = maxInd;
		}

		/// <summary>
		/// Splits the window into rise-and-fall segments, with apexes in maxIndices and the valleys
		/// bounding them in minIndices. With two or more apexes, the window shrinks to the segment
		/// of the main maximum, then grows over adjacent segments whose apex lies within the atom's
		/// window size in m/z.
		/// </summary>
		private static void CheckForMoreMaxima(Spectrum spectrum, int minInd, int maxInd, int maximumIntensityInd, int charge, 
				string atom, double monoisotopicMass, int peakNum, out int newMinInd, out int newMaxInd) {
			bool moreMaxima = false;
			List<int> minIndices = new List<int> { minInd };
			List<int> maxIndices = new List<int>();
			int j = minInd;
			while (j < maxInd) {
				// Flat stretches are stepped over; otherwise the walk climbs to an apex, then
				// descends to the next valley or the window end.
				if (!spectrum.GetIntensity(j).Equals(spectrum.GetIntensity(j + 1))) {
					while (spectrum.GetIntensity(j) < spectrum.GetIntensity(j + 1))
						j++;
					maxIndices.Add(j);
					while (j < maxInd && spectrum.GetIntensity(j) > spectrum.GetIntensity(j + 1))
						j++;
					minIndices.Add(j);
					// Three valley entries, the start plus two, mean that at least two apexes were
					// found.
					if (minIndices.Count > 2) {
						moreMaxima = true;
					}
				} else {
					j++;
				}
			}
			if (moreMaxima) {
				double windowSizebtwTwoPeaks = GetWindowSizeBtwTwoPeaks(atom, charge);

				// The masses don't have to be recalculated as they are relative measurements.
				double realCenterMassOfActualPeak = CenterMassLightVersion(maximumIntensityInd, spectrum, CentroidPosition.Left);

				double realMassDifference = Math.Abs(monoisotopicMass - realCenterMassOfActualPeak) * charge; // Should be one or two

				double actualMass = spectrum.GetMass(maximumIntensityInd);

				int maximaIndex = maxIndices.IndexOf(maximumIntensityInd);

				// Segment i of the window runs from minIndices[i] to minIndices[i + 1].
				minInd = minIndices[maximaIndex];
				maxInd = minIndices[maximaIndex + 1];

				int minIndDefault = minInd;
				int maxIndDefault = maxInd;

				bool checkLeft = false;
				bool checkRight = false;

				bool foundMinIndChange = false;
				bool foundMaxIndChange = false;

				// S checks only the left side. For O and H, position 0 checks both sides,
				// positions 1 and 2 check one side depending on the measured distance, and later
				// positions check none.
				if (atom.Equals("S")) {
					// For 34S, there is no need to check whether there is a peak at -1.003355 Da
					// because this does not overlap
					checkLeft = true;
				} else {
					if (peakNum == 0) { // atom "O" and "H"
						checkLeft = true;
						checkRight = true;
					}
					if (peakNum == 1) {
						if (realMassDifference.CompareTo(literatureMassDiffPmPm1) < 0)
							checkRight = true;
						else
							checkLeft = true;
					}
					if (peakNum == 2) {
						if (realMassDifference.CompareTo(literatureMassDiffPmPm2) < 0)
							checkRight = true;
						else
							checkLeft = true;
					}
				}

				// Walks the apexes leftward and merges each one within the window size, for
				// example S at charge 2 has a window of 0.007, so an apex 0.005 away is merged;
				// the first apex farther away ends the walk.
				if (checkLeft) {
					// Look left of the peak, whether there is a center
					for (int i = maximaIndex - 1; i >= 0; i--) {
						int iMaxInd = maxIndices[i];

						double mass = spectrum.GetMass(iMaxInd);
						double difference = Math.Abs(actualMass - mass);
						int minIndToTest = minIndices[i];
						if (difference.CompareTo(windowSizebtwTwoPeaks) < 0 || difference.Equals(windowSizebtwTwoPeaks)) {
							// Found a center left of this peak, use minIndToTest for the newMinInd
							minInd = minIndToTest;
							foundMinIndChange = true;
							continue;
						}
						// No center within the given windowsize, throw it away.
						break;
					}
				}
				if (checkRight) {
					// Look right of the peak, whether there is a center
					for (int i = maximaIndex + 1; i < maxIndices.Count; i++) {
						int iMaxInd = maxIndices[i];

						double mass = spectrum.GetMass(iMaxInd);
						double difference = Math.Abs(actualMass - mass);
						// The right end of segment i is the valley after it, minIndices[i + 1].
						int maxIndToTest = minIndices[i + 1];
						if (difference.CompareTo(windowSizebtwTwoPeaks) < 0 || difference.Equals(windowSizebtwTwoPeaks)) {
							// Found a center right of this peak, use maxIndToTest for the newMaxInd
							maxInd = maxIndToTest;
							foundMaxIndChange = true;
							continue;
						}
						// No center within the given windowsize, throw it away.
						break;
					}
				}
				// If both sides grew and the span exceeds the window size, the extension on the
				// side closer in mass to the maximum is kept and the other side goes back to the
				// main segment's bound.
				if (checkLeft & checkRight & foundMinIndChange & foundMaxIndChange) {
					double minIndDefaultMass = spectrum.GetMass(minInd);
					double maxIndDefaultMass = spectrum.GetMass(maxInd);
					double differenceMinIndDefaultMassMono = Math.Abs(minIndDefaultMass - actualMass);
					double differencemaxIndDefaultMassMono = Math.Abs(maxIndDefaultMass - actualMass);

					double differencebtwDefaultMinMaxInd = Math.Abs(maxIndDefaultMass - minIndDefaultMass);

					if (differencebtwDefaultMinMaxInd.CompareTo(windowSizebtwTwoPeaks) > 0) {
						// More than 3 maxima in this peak. Use the newly found maxInd or minInd which is closer to the maximumIntensityInd
						if (differenceMinIndDefaultMassMono.CompareTo(differencemaxIndDefaultMassMono) < 0) {
							// the current maxind is closer to the mass and has the closest intensity possible, 
							// therefore use this one and remember it
							maxInd = maxIndDefault;
						} else {
							// the current minind is closer to the mass and has the closest intensity possible, 
							// therefore use this one and remember it
							minInd = minIndDefault;
						}
					}
				}
			}
			newMinInd = minInd;
			newMaxInd = maxInd;
		}

		/// <summary>
		/// Looks for a separate peak, bounded by zeros, about one window size to the left or right
		/// of the main maximum, and extends the window to it if found. At most one of checkLeft and
		/// checkRight is set here, so at most one side grows.
		/// </summary>
		private static void CheckForMorePeaks(Spectrum spectrum, int minInd, int maxInd, int maximumIntensityInd, int charge,
				string atom, double monoisotopicMass, int peakNum, out int newMinInd, out int newMaxInd) {
			// The out parameters start as the input window so that every return path has assigned
			// them.
			newMinInd = minInd;
			newMaxInd = maxInd;

			double actualCenterMass = spectrum.GetMass(maximumIntensityInd);
			double windowSizebtwTwoPeaks = GetWindowSizeBtwTwoPeaks(atom, charge);

			// Is is clear that the massError has to be recalculated as we have the correctedmass at this spot
			double massDiffMonoToCenterMass = Math.Abs(monoisotopicMass - actualCenterMass) * charge;

			bool leftCenter = false;
			bool rightCenter = false;
			int startLeft = -1;
			int meLeft = -1;
			bool foundLeftPeak = false;
			bool endLeft = false;

			int startRight = -1;
			int meRight = -1;
			bool foundRightPeak = false;
			bool endRight = false;

			bool checkLeft = false;
			bool checkRight = false;

			bool peakContinues = false;

			// Same direction rules as CheckForMoreMaxima, except that position 0 of O and H checks
			// only the left side here.
			if (atom.Equals("S")) {
				// For 34S, there is no need to check whether there is a peak at -1.003355 Da
				// because this does not overlap
				checkLeft = true;
			} else {
				if (peakNum == 0) { // atom "O" and "H"
					checkLeft = true;
				}
				if (peakNum == 1) {
					if (massDiffMonoToCenterMass.CompareTo(literatureMassDiffPmPm1) < 0)
						checkRight = true;
					else
						checkLeft = true;
				}
				if (peakNum == 2) {
					if (massDiffMonoToCenterMass.CompareTo(literatureMassDiffPmPm2) < 0)
						checkRight = true;
					else
						checkLeft = true;
				}
			}

			if (checkLeft) {
				double searchStartingMass = Math.Abs(actualCenterMass - windowSizebtwTwoPeaks);
				int searchStartInd = spectrum.GetClosestIndex(searchStartingMass);

				// The search runs only when the target point lies left of the current window.
				if (searchStartInd < minInd) {
					// Two cases, if the searchingInd is already at this point zero. Otherwise it is not.
					//Two cases, peak found before minInd-startMz 0 0 0 65 4984 5458 146265 0 0 0 0 0 search 0 0 0 0 220 1718 8149 22891 38935 37591 10166 3050 0 0 0 0 0
					if (spectrum.GetIntensity(searchStartInd).Equals(0)) {
						// Scans right toward minInd, keeping the last zero-to-nonzero rise as the
						// start and stopping at the first fall back to zero after it.
						for (int i = searchStartInd; i <= minInd; i++) {
							if (spectrum.GetIntensity(i).Equals(0) && !spectrum.GetIntensity(i + 1).Equals(0)) {
								startLeft = i;
								foundLeftPeak = true;
							}
							if (!spectrum.GetIntensity(i).Equals(0) && spectrum.GetIntensity(i + 1).Equals(0) && foundLeftPeak) {
								meLeft = 1 + i;
								break;
							}
						}
						if (startLeft > 0 && meLeft > 0)
							leftCenter = true;
					} else {
						// The target point lies inside a peak: walk down its left flank while
						// intensities decrease leftward; reaching zero gives the start.
						while (!spectrum.GetIntensity(searchStartInd).Equals(0) && spectrum.GetIntensity(searchStartInd).CompareTo(spectrum.GetIntensity(searchStartInd - 1)) > 0 && searchStartInd > 0) {
							searchStartInd--;
							peakContinues = true;
						}
						if (peakContinues) {
							if (spectrum.GetIntensity(searchStartInd).Equals(0)) {
								leftCenter = true;
								startLeft = searchStartInd;
							}
						}
					}
				}
			}
			peakContinues = false;

			if (checkRight) {
				double searchStartingMass = actualCenterMass + windowSizebtwTwoPeaks;
				int searchStartInd = spectrum.GetClosestIndex(searchStartingMass);

				//one at which peak continues, the other has another maxima
				if (maxInd < searchStartInd) {
					//Two cases, if the searchingInd is already at this point zero. Otherwise it is not.
					if (spectrum.GetIntensity(searchStartInd).Equals(0)) {
						// Mirror of the left search: scans left toward maxInd, keeping the last
						// nonzero-to-zero fall as the end and stopping at the rise before it.
						for (int i = searchStartInd; i >= maxInd; i--) {
							if (spectrum.GetIntensity(i).Equals(0) && !spectrum.GetIntensity(i - 1).Equals(0)) {
								meRight = i;
								foundRightPeak = true;
							}
							if (!spectrum.GetIntensity(i).Equals(0) && spectrum.GetIntensity(i - 1).Equals(0) && foundRightPeak) {
								startRight = i - 1;
								break;
							}
						}
						if (startRight > 0 && meRight > 0)
							rightCenter = true;
					} else {
						while (!spectrum.GetIntensity(searchStartInd).Equals(0) && spectrum.GetIntensity(searchStartInd).CompareTo(spectrum.GetIntensity(searchStartInd + 1)) > 0 && searchStartInd > 0) {
							searchStartInd++;
							peakContinues = true;
						}
						if (peakContinues) {
							if (spectrum.GetIntensity(searchStartInd).Equals(0)) {
								rightCenter = true;
								meRight = searchStartInd;
							}
						}
					}
				}

			}

			// If a center is present, extend the peak towards it.
			if (!leftCenter && !rightCenter) {
				// A left neighbour takes precedence when found; a right neighbour only moves the
				// upper bound.
				newMinInd = minInd;
				newMaxInd = maxInd;
			} else if (!leftCenter) {
				newMinInd = minInd;
				newMaxInd = meRight;
			} else {
				newMinInd = startLeft;
				newMaxInd = maxInd;
			}
		}

		/// <summary>
		/// Window sizes are given per atom in mass units and divided by the charge to work in m/z,
		/// for example S at charge 3 gives about 0.0047. H gives 0, so only apexes at exactly the
		/// same mass match, and an atom outside the table throws KeyNotFoundException.
		/// </summary>
		private static double GetWindowSizeBtwTwoPeaks(string atom, int charge) {
			Dictionary<string, double> windowSizebtwTwoPeaks = new Dictionary<string, double> { { "S", 0.014 },
				{ "O", 0.012 }, { "H", 0 } };
			return windowSizebtwTwoPeaks[atom] / charge;
		}

		/// <summary>
		/// Write peaks at one scan per line.
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="sequence">Sequence.</param>
		/// <param name="charge">Charge.</param>
		/// <param name="writer">Writer.</param>
		private static void Append(Dictionary<int, Tuple<double[], double[]>[]> data, string sequence, int charge, StreamWriter writer) {
			// A missing sequence is written as an empty string, so the header still has its
			// separator.
			if (sequence == null)
				sequence = "";
			// Header line ">sequence|charge"; below it, one line per scan in ascending scan order.
			writer.WriteLine(">" + sequence + "|" + Parser.ToString(charge));
			var scans = new List<int>(data.Keys);
			scans.Sort();
			foreach (int scan in scans) {
				Tuple<double[], double[]>[] arr = data[scan];
				if (arr != null) {
					// Each scan line has maxPeaks tab-terminated fields, each
					// "mass;mass;...|intensity;intensity;..." or empty for a null slot.
					writer.Write("scan_" + scan + "\t");
					foreach (Tuple<double[], double[]> tuple in arr) {
						bool first = true;
						if (tuple != null) {
							foreach (double mass in tuple.Item1) {
								if (first) {
									writer.Write(mass);
									first = false;
								} else {
									writer.Write(";" + mass);
								}
							}
							first = true;
							writer.Write("|");

							foreach (double inte in tuple.Item2) {
								float inteFloat = (float) inte; // reduces output size
								if (first) {
									writer.Write(inteFloat);
									first = false;
								} else {
									writer.Write(";" + inteFloat);
								}
							}
						}
						writer.Write("\t");
					}
				}
				// A newline ends every scan entry, including one whose array is null.
				writer.Write("\n");
			}
		}

		/*
		 * Used to determine the center mass more precisely. 
		 */
		public static double CenterMassLightVersion(int maximumIntensityInd, Spectrum spectrum, CentroidPosition centroidPosition) {
			var massestmp = new List<double>();
			var intestmp = new List<double>();
			for (int i = 0; i < maxPeaks; i++) {
				// Collects up to five points from index - 2 to index + 2 that lie inside the
				// spectrum, for example index 1 gives only indices 0 to 3.
				if (maximumIntensityInd - 2 + i >= 0 && maximumIntensityInd - 2 + i < spectrum.CopyMasses().Length) {
					massestmp.Add(spectrum.GetMass(maximumIntensityInd - 2 + i));
					intestmp.Add(spectrum.GetIntensity(maximumIntensityInd - 2 + i));
				}
			}
			double[] masses = massestmp.ToArray();
			double[] intes = intestmp.ToArray();

			switch (centroidPosition) {
				case CentroidPosition.Left:
					//Take always the right peak in case of even spanning
					int indForLeft = Convert.ToInt32(Math.Floor(Convert.ToDouble(masses.Length / 2)));
					return 0;

				case CentroidPosition.Right:
					return 0;

				default:
					// Any CentroidPosition value other than Left and Right ends in this exception.
					throw new System.Exception("Never get here.");
			}
		}
	}



}
