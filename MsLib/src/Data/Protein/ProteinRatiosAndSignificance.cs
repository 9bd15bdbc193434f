/*
 * Computes protein-level quantities from peptide evidence: summed reporter intensities per
 * channel, a ratio between two labels with its spread, summed or ratio-derived per-channel
 * intensities, and iBAQ and Top3 values. GetRatio first drops evidences without a positive finite
 * ratio. It then takes medians of per-sequence median log ratios, or pools all log ratios, in
 * which case EstimateLogRatio may fit a linear or plateau model of ratio against log intensity.
 * The ratio-based channel intensities chain GetValues, GetRatios, GetQuantificationBlock and
 * CalcResultIntensitiesWeights, turning median pairwise log ratios into intensities for one
 * connected group of channels. The methods share no state and take all inputs as arguments.
 */
using System;
using System.Collections.Generic;
using MsLib.Data.Evidence;
using BaseLibS.Num;
using System.Linq;
using BaseLibS.Num.Test;

namespace MsLib.Data.Protein {
    public static partial class ProteinRatiosAndSignificance {
        
        /// <summary>
        /// Sums intensities per reporter channel over every reporter result that passes the
        /// filters. The PIF filter applies only when filterPif is set, and a NaN fraction or
        /// base-peak threshold disables that filter. Each intensity array may have at most mult
        /// entries, since entry i goes into v[i].
        /// </summary>
        public static void GetReporterIntensities(bool filterPif, double pifThreshold, double repFracThreshold, double bpfThreshold, int mult, IMsmsEvidence[] msmsEvidence, out double[] intens, out double[] intensNotCorrected, out int[] counts) {
            List<double>[] v = new List<double>[mult];
            List<double>[] vNoCorr = new List<double>[mult];
            for (int i = 0; i < mult; i++) v[i] = new List<double>();
            for (int i = 0; i < mult; i++) vNoCorr[i] = new List<double>();
            foreach (IMsmsEvidence ev in msmsEvidence) {
                foreach (ReporterResult rr in ev.GetReporterResults()) {
                    // The comparisons use <, so a value equal to its threshold passes, and a NaN
                    // value on the result side also passes because a comparison with NaN is false.
                    if (filterPif && rr.ReporterPif < pifThreshold) continue;
                    if (!double.IsNaN(repFracThreshold) && rr.ReporterFraction < repFracThreshold) continue;
                    if (!double.IsNaN(bpfThreshold) && rr.BasePeakFraction < bpfThreshold) continue;
                    if (rr.ReporterIntensities == null) continue;
                    for (int i = 0; i < rr.ReporterIntensities.Length; i++) {
                        // Zero entries are skipped, so they neither add to the sum nor raise
                        // counts[i].
                        if (rr.ReporterIntensities[i] == 0) continue;
                        v[i].Add(rr.ReporterIntensities[i]);
                    }
                }
            }
            // A second pass applies the same filters to the uncorrected intensities, and its list
            // sizes are not reported.
            foreach (IMsmsEvidence ev in msmsEvidence) {
                foreach (ReporterResult rr in ev.GetReporterResults()) {
                    if (filterPif && rr.ReporterPif < pifThreshold) continue;
                    if (!double.IsNaN(repFracThreshold) && rr.ReporterFraction < repFracThreshold) continue;
                    if (!double.IsNaN(bpfThreshold) && rr.BasePeakFraction < bpfThreshold) continue;
                    if (rr.ReporterIntensitiesNoCorrection == null) continue;
                    for (int i = 0; i < rr.ReporterIntensitiesNoCorrection.Length; i++) {
                        if (rr.ReporterIntensitiesNoCorrection[i] == 0) continue;
                        vNoCorr[i].Add(rr.ReporterIntensitiesNoCorrection[i]);
                    }
                }
            }
            intens = new double[mult];
            intensNotCorrected = new double[mult];
            counts = new int[mult];
            // counts reflects only the corrected values. For example, a channel with corrected
            // values 10, 0 and 30 gets intens 40 and count 2, and a channel with no values gets 0.
            for (int i = 0; i < mult; i++) {
                counts[i] = v[i].Count;
                if (counts[i] < 1) { intens[i] = 0; } else {
                    intens[i] = ArrayUtils.Sum(v[i]);
                }
                if (vNoCorr[i].Count < 1) { intensNotCorrected[i] = 0; } else {
                    intensNotCorrected[i] = ArrayUtils.Sum(vNoCorr[i]);
                }
            }
        }
        /// <summary>
        /// Same as the full overload, but the chosen RatioEstimation is discarded.
        /// </summary>
        public static void GetRatio(int ind1, int ind2, MultipletEvidence[] multiEvidence, IsotopeMsmsEvidence[] isoEvidence, int minRatioCount, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, bool advancedRatio, double pvalThres) {
            RatioEstimation estim;
            GetRatio(ind1, ind2, multiEvidence, isoEvidence, minRatioCount, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatio, pvalThres, out estim);
        }

        /// <summary>
        /// Returns the ind1/ind2 ratio, its normalized form, the number of evidences used, how many
        /// of them are isotope evidences, and dev, which is 100 times the standard deviation of the
        /// normalized log ratios. ratioEstimation reports which path produced the result.
        /// </summary>
        public static void GetRatio(int ind1, int ind2, MultipletEvidence[] multiEvidence, IsotopeMsmsEvidence[] isoEvidence, int minRatioCount, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, bool advancedRatio, double pvalThres, out RatioEstimation ratioEstimation) {
            ratioEstimation = RatioEstimation.Normal;
            // Keeps only evidences whose GetRatio(ind1, ind2) is positive and finite, so the
            // Math.Log of that ratio below is finite. The normalized ratio is not checked here.
            multiEvidence = FilterValid(multiEvidence, ind1, ind2);
            isoEvidence = FilterValid(isoEvidence, ind1, ind2);
            if (advancedRatio) {
                // Evidences without a sequence drop out of the grouping, although they are still
                // counted in multiEvidence.Length below.
                MultipletEvidence[][] syBySe = SortBySequence(multiEvidence);
                if (syBySe.Length > 2) { // with more than two sequences the ratios come from the multiplet evidences only, iso evidences are left out.
                    double[] lr, lrn;
                    // Each sequence's median log ratio becomes one value, and the median of those
                    // values is taken. minRatioCount is not applied on this path, and count still
                    // includes the isotope evidences that were left out.
                    EstimateLogRatio(syBySe, ind1, ind2, out lr, out lrn);
                    ratio = Math.Exp(lr.Median());
                    normalizedRatio = Math.Exp(lrn.Median());
                    ratioEstimation = RatioEstimation.LeaveOutIso;
                    count = multiEvidence.Length + isoEvidence.Length;
                    isoCount = isoEvidence.Length;
                    dev = 100 * Math.Sqrt(lrn.Variance());
                    return;
                } else if (syBySe.Length == 2 && multiEvidence.Length > 3) {
                    double[] lr, lrn;
                    EstimateLogRatio(syBySe, ind1, ind2, out lr, out lrn);
                    dev = 100 * Math.Sqrt(lrn.Variance());
                    if (dev < 50) {
                        ratio = Math.Exp(lr.Median());
                        normalizedRatio = Math.Exp(lrn.Median());
                        ratioEstimation = RatioEstimation.LeaveOutIso;
                        count = multiEvidence.Length + isoEvidence.Length;
                        isoCount = isoEvidence.Length;
                        return;
                    }
                }
            }
            // Pooled path: one log ratio, normalized log ratio and log summed intensity per
            // multiplet evidence.
            double[] lRatios = new double[multiEvidence.Length];
            double[] lNRatios = new double[multiEvidence.Length];
            double[] lIntens = new double[multiEvidence.Length];
            for (int i = 0; i < lRatios.Length; i++) {
                MultipletEvidence ev = multiEvidence[i];
                lRatios[i] = Math.Log(ev.GetRatio(ind1, ind2));
                lNRatios[i] = Math.Log(ev.GetNormalizedRatio(ind1, ind2));
                lIntens[i] = Math.Log(ev.GetIntensitySum());
            }

            double[] lRatiosI = new double[isoEvidence.Length];
            double[] lNRatiosI = new double[isoEvidence.Length];
            double[] lIntensI = new double[isoEvidence.Length];
            for (int i = 0; i < lRatiosI.Length; i++) {
                IsotopeMsmsEvidence ev = isoEvidence[i];
                lRatiosI[i] = Math.Log(ev.GetRatio(ind1, ind2));
                lNRatiosI[i] = Math.Log(ev.GetNormalizedRatio(ind1, ind2));
                // For isotope evidences, the log intensity comes from the single Intensity value
                // rather than from a sum.
                lIntensI[i] = Math.Log(ev.Intensity);
            }

            // Multiplet values come first and isotope values after them, in the same order in all
            // three arrays, so index k pairs a ratio with its own intensity for the rank
            // correlation and the fits.
            double[] lRatiosA = ArrayUtils.Concat(lRatios, lRatiosI);
            double[] lNRatiosA = ArrayUtils.Concat(lNRatios, lNRatiosI);
            double[] lIntensA = ArrayUtils.Concat(lIntens, lIntensI);
            count = lRatiosA.Length;
            isoCount = lRatiosI.Length;
            // Below minRatioCount, all three estimates are NaN while count and isoCount still
            // report what was found. For example, one evidence with minRatioCount 2 gives NaN.
            if (count < minRatioCount) {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
                dev = double.NaN;
                return;
            }
            // Both calls share ratioEstimation by ref. The value left is set by the normalized
            // call when that call fits a model; otherwise it keeps what the raw-ratio call set.
            ratio = Math.Exp(EstimateLogRatio(lRatiosA, lIntensA, advancedRatio, pvalThres, ref ratioEstimation));
            normalizedRatio = Math.Exp(EstimateLogRatio(lNRatiosA, lIntensA, advancedRatio, pvalThres, ref ratioEstimation));
            // A single value has no spread, so dev is NaN in that case.
            dev = count > 1 ? 100 * Math.Sqrt(lNRatiosA.Variance()) : double.NaN;
        }

        /// <summary>
        /// gibt die median-logarithmierten, bzw. medianlogarithmierten und normalisierten Ratios der Multiplet-Evidences für die jeweils angegebene mod. Sequenz zurück.
        /// </summary>
        private static void EstimateLogRatio(MultipletEvidence[][] mEvBySequence, int ind1, int ind2, out double[] lr, out double[] lrNorm) {
            // One entry per sequence group, in the group order from SortBySequence.
            lr = new double[mEvBySequence.Length];
            lrNorm = new double[mEvBySequence.Length];
            for (int i = 0; i < mEvBySequence.Length; i++) {
                EstimateLogRatio(mEvBySequence[i],out lr[i], out lrNorm[i], ind1, ind2);
            }
        }

        /// <summary>
        /// Median of log raw ratios and median of log normalized ratios over one sequence's
        /// evidences. Groups from SortBySequence are never empty, because a group is created only
        /// when its first evidence is added.
        /// </summary>
        private static void EstimateLogRatio(MultipletEvidence[] ev, out double lr, out double lrNorm, int ind1, int ind2) {
            double[] lRatios = new double[ev.Length];
            double[] lNRatios = new double[ev.Length];
            for (int i = 0; i < lRatios.Length; i++) {
                MultipletEvidence e = ev[i];
                lRatios[i] = Math.Log(e.GetRatio(ind1, ind2));
                lNRatios[i] = Math.Log(e.GetNormalizedRatio(ind1, ind2));
            }
            lr = lRatios.Median();
            lrNorm = lNRatios.Median();
        }

        /// <summary>
        /// Groups evidences by GetSequence, keeping their input order within each group and
        /// dropping those with a null sequence. The order of the groups follows the dictionary's
        /// key enumeration.
        /// </summary>
        private static MultipletEvidence[][] SortBySequence(MultipletEvidence[] multiEvidence) {
            Dictionary<string, List<MultipletEvidence>> dict = new Dictionary<string, List<MultipletEvidence>>();
            foreach (MultipletEvidence ev in multiEvidence) {
                string key = ev.GetSequence();
                if (key == null) continue;
                if (!dict.ContainsKey(key)) dict.Add(key, new List<MultipletEvidence>());
                dict[key].Add(ev);
            }
            string[] keys = Enumerable.ToArray(dict.Keys);
            MultipletEvidence[][] res = new MultipletEvidence[keys.Length][];
            for (int i = 0; i < keys.Length; i++) {
                res[i] = dict[keys[i]].ToArray();
            }
            return res;
        }

        /// <summary>
        /// Schaut ob die Beziehung zwischen Ratio und log-Intensities signifikant positiv korreliert ist.
        /// Wenn das der Fall ist, wird eine lineare bzw. eine lineare Regression mit Plateau durchgeführt, die den Ratio-Wert bei großen Intensitäten zurückgibt.
        /// Wenn nicht, wird einfach der Median der Ratios zurückgegeben.
        /// </summary>
        private static double EstimateLogRatio(double[] lr, double[] lIntens, bool advancedRatio, double pvalThres, ref RatioEstimation ratioEstimation) {
            if (!advancedRatio) {
                return lr.Median();
            }
            // Ranking both arrays before the Pearson correlation makes this a rank correlation.
            // The count passed to the test is the number of points.
            double[] rankRatios = lr.Rank();
            double[] rankIntens = lIntens.Rank();
            double corr = rankRatios.Correlation(rankIntens);
            double p, z, varZ;
            PearsonCorrelationTest.Test(corr, rankRatios.Length, out p, out z, out varZ);
            // Fitting happens only for a positive correlation with p strictly below pvalThres. A
            // zero or negative correlation, or p equal to the threshold, returns the median.
            if (corr <= 0 || p >= pvalThres) return lr.Median();

            double[] x = lIntens;
            double[] y = lr;
            double[] sig = new double[x.Length];
            // All points get unit weight in the fits.
            for (int i = 0; i < x.Length; i++) sig[i] = 1;
            double xMin = ArrayUtils.Min(lIntens);
            double xMax = ArrayUtils.Max(lIntens);
            double[] aLin;
            // The plateau fit starts from the linear fit's slope and intercept, so the linear fit
            // must run first.
            double devLinear = FitLinear(x, y, sig, 0.00005, out aLin);
            double[] aPla;
            double devPlateau = FitPlateau(x, y, sig, xMin, xMax, 0.00005, aLin, out aPla);
            // Each residual deviation is divided by the point count minus a constant that is one
            // larger for the four-parameter-like plateau, which penalizes its extra breakpoint.
            // For example, 10 points with devLinear 6 and devPlateau 5 give 0.857 and 0.833, so
            // the plateau wins. With exactly four points, the plateau divisor is zero, so the
            // linear branch wins whenever devLinear is a number.
            devLinear = devLinear / (x.Length - 3.0);
            devPlateau = devPlateau / (x.Length - 4.0);
            // The linear branch averages two predictions at the largest log intensity. One comes
            // from the y-on-x line. The other comes from the x-on-y line x = b0*y + b1, solved for
            // y. For example, aLin (0.5, 1) and aLin2 (1.6, -4) with xMax 4 give 3 and 5, so the
            // result is 4.
            if (double.IsNaN(devPlateau) || devLinear <= devPlateau) {
                ratioEstimation = RatioEstimation.Linear;
                double[] aLin2;
                FitLinear(y, x, sig, 0.00005, out aLin2);
                double yEstimationMax = xMax * aLin[0] + aLin[1];
                double xEstimationMax = xMax / aLin2[0] - aLin2[1]/aLin2[0];
                return 0.5 * (yEstimationMax + xEstimationMax);
            } else if (!double.IsNaN(devPlateau)) {
                ratioEstimation = RatioEstimation.Plateau;
                return aPla[0] * aPla[2] + aPla[1];
            }
            return double.NaN;
        }

        /// <summary>
        /// Fits y = a[0]*x + a[1] with NumUtils.FitNonlin, starting from slope 1 and intercept 0
        /// with no bounds. It returns the fit's deviation, which the caller uses to compare models.
        /// Any exception from the fit yields NaN, which the caller treats as a failed fit.
        /// </summary>
        private static double FitLinear(double[] x, double[] y, double[] sig, double epsilon, out double[] a1) {
            Func<double, double[], double> func = (x1, aa) => {
                return aa[0] * x1 + aa[1];
            };
            a1 = new double[] {1, 0 };
            double dev;
            try {
                NumUtils.FitNonlin(x, y, sig, a1, null, null, out dev, func, epsilon, 1);
            } catch (Exception) {
                dev = double.NaN;
            }
            return dev;
        }

        private static double FitPlateau(double[] x, double[] y, double[] sig, double minIntens, double maxIntens, double epsilon, IList<double> a1, out double[] a2) {
            // The model rises linearly up to the breakpoint aa[2] and stays constant beyond it. It
            // is continuous, because both pieces meet at aa[0]*aa[2] + aa[1].
            Func<double, double[], double> func = (x1, aa) => {
                return x1 >= aa[2] ? aa[0] * aa[2] + aa[1] : aa[0] * x1 + aa[1];
            };
            // The breakpoint starts at the middle of the intensity range and is bounded to that
            // range, while slope and intercept are unbounded. For example, log intensities from 2
            // to 6 start the breakpoint at 4. a1 is only read.
            a2 = new double[] {a1[0], a1[1], (minIntens + maxIntens) * 0.5 };
            double[] lb = new double[] { double.MinValue, double.MinValue, minIntens };
            double[] ub = new double[] { double.MaxValue, double.MaxValue, maxIntens };
            double dev;
            try {
                NumUtils.FitNonlin(x, y, sig, a2, lb, ub, out dev, func, epsilon, 1);
            } catch (Exception) {
                dev = double.NaN;
            }
            return dev;
        }

        /// <summary>
        /// Keeps isotope evidences whose ratio is strictly positive and finite, in input order, as
        /// a new array.
        /// </summary>
        private static IsotopeMsmsEvidence[] FilterValid(IEnumerable<IsotopeMsmsEvidence> multiEvidence, int ind1, int ind2) {
            List<IsotopeMsmsEvidence> v = new List<IsotopeMsmsEvidence>();
            foreach (IsotopeMsmsEvidence ev in multiEvidence) {
                double d = ev.GetRatio(ind1, ind2);
                if (d <= 0 || double.IsInfinity(d) || double.IsNaN(d)) continue;
                v.Add(ev);
            }
            return v.ToArray();
        }

        /// <summary>
        /// Applies the same rule as the isotope overload to multiplet evidences.
        /// </summary>
        private static MultipletEvidence[] FilterValid(IEnumerable<MultipletEvidence> multiEvidence, int ind1, int ind2) {
            List<MultipletEvidence> v = new List<MultipletEvidence>();
            foreach (MultipletEvidence ev in multiEvidence) {
                double d = ev.GetRatio(ind1, ind2);
                if (d <= 0 || double.IsInfinity(d) || double.IsNaN(d)) continue;
                v.Add(ev);
            }
            return v.ToArray();
        }

        /// <summary>
        /// Sums the intensity of label which. Both lists must hold only the cast types, or the cast
        /// throws. A requantified isotope evidence contributes its per-label intensity. Otherwise,
        /// it contributes its whole Intensity only when the first multiplet index of its best hit
        /// equals which.
        /// </summary>
        public static double GetIntensity(IList<AbstractEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences, int which) {
            double intens = 0;
            foreach (AbstractEvidence mev in multiEvidences) {
                MultipletEvidence ev = (MultipletEvidence)mev;
                intens += ev.GetIntensity(which);
            }
            foreach (AbstractEvidence mev in isoEvidences) {
                IsotopeMsmsEvidence ev = (IsotopeMsmsEvidence)mev;
                if (ev.IsRequantified) intens += ev.GetIntensity(which);
                else {
                    if (ev.GetBestPepMsmsHit().MultipletIndexArray[0] == which) intens += ev.Intensity; 
                }
            }
            return intens;
        }
        /// <summary>
        /// Total intensity over all labels. An isotope evidence uses its label sum only when that
        /// sum is positive and the evidence is requantified; otherwise it falls back to its single
        /// Intensity value.
        /// </summary>
        public static double GetIntensity(IList<AbstractEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences) {
            double intens = 0;
            foreach (AbstractEvidence mev in multiEvidences) {
                MultipletEvidence ev = (MultipletEvidence)mev;
                intens += ev.GetIntensitySum();
            }
            foreach (AbstractEvidence mev in isoEvidences) {
                IsotopeMsmsEvidence ev = (IsotopeMsmsEvidence)mev;
                double d = ev.GetIntensitySum();
                if (d > 0 && ev.IsRequantified) intens += d;
                else {
                    intens += ev.Intensity;
                }
            }
            return intens;
        }

        /// <summary>
        /// Returns ratio-based intensities when ratioBasedQuantification is set, otherwise the plain summed intensities.
        /// </summary>
        public static double[] GetNeucodeIntensities(MultipletEvidence[] me, int len, bool ratioBasedQuantification, bool stabilizeLargeRatios, int minRatioCount) {
            // minRatioCount means different things on the two paths. The plain sum needs that many
            // evidences with a positive total, while the ratio-based path needs that many log
            // ratios per channel pair.
            if (ratioBasedQuantification) return CalcNeucodeIntensitiesRatioBased(me, len, stabilizeLargeRatios, minRatioCount);
            return CalcNeucodeIntensities(me, len, minRatioCount);
        }

        /// <summary>
        /// Sums neucodeIntensities per channel, skipping evidences with null or empty arrays. Each
        /// remaining array needs at least len entries. If fewer than minRatioCount evidences have a
        /// positive total, it returns all zeros. For example, minRatioCount 2 with one such
        /// evidence gives zeros.
        /// </summary>
        private static double[] CalcNeucodeIntensities(MultipletEvidence[] me, int len, int minRatioCount) {
            double[] intens = new double[len];
            int nGoodEntries = 0;
            foreach (MultipletEvidence ev in me) {
                if (ev.neucodeIntensities == null || ev.neucodeIntensities.Length == 0) continue;
                if (ArrayUtils.Sum(ev.neucodeIntensities) > 0) nGoodEntries++;
                for (int i = 0; i < len; i++) {
                    intens[i] += ev.neucodeIntensities[i];
                }
            }
            if (nGoodEntries < minRatioCount) return new double[len];
            return intens;
        }

        private static double[] CalcNeucodeIntensitiesRatioBased(MultipletEvidence[] me, int len, bool stabilizeLargeRatios, int minRatioCount) {
            // Passing 1 means the totals are zeroed only when no evidence has a positive sum.
            double[] intens = CalcNeucodeIntensities(me, len, 1);
            List<double>[][] v = GetValues(me, len);
            double[][] lratios = GetRatios(v, minRatioCount);

            // Only the chosen block of connected channels receives intensity; the other channels
            // end up 0.
            int[] block = GetQuantificationBlock(lratios, intens);

            return CalcResultIntensitiesWeights(block, len, lratios, intens);
        }

        /// <summary>
        /// Spreads the block's mean total intensity over its channels by their relative log
        /// positions, with channels outside the block left at 0. A one-channel block keeps its own
        /// total. block must be ascending, as GetBlocks makes it, so that block[i[0]] &gt;
        /// block[i[1]] and the read stays inside the lower-triangular lratios.
        /// </summary>
        public static double[] CalcResultIntensitiesWeights(IList<int> block, int nexp, IList<double[]> lratios, IList<double> totalIntensities) {
            double[] weights = new double[nexp];
            if (block.Count == 1) {
                weights[block[0]] = totalIntensities[block[0]];
            } else {
                double[] dists = new double[block.Count];
                int[] distCount = new int[block.Count];
                IEnumerable<int[]> inds = GetIndices(block, lratios);
                foreach (int[] i in inds) { // i[0]: positives index fuer die Ratios, i[1]: negative index
                    // d is the median of log(higher channel / lower channel), so a positive d
                    // lifts the higher channel and lowers the other.
                    double d = lratios[block[i[0]]][block[i[1]]];
                    dists[i[0]] += d; // der positive wird immer weiter nach oben gezogen
                    distCount[i[0]]++;
                    dists[i[1]] -= d; // der negative wird immer weiter nach unten gezogen
                    distCount[i[1]]++;
                }
                for (int i = 0; i < dists.Length; i++) {
                    // Dividing by the pair count plus one acts as if each channel also had a zero
                    // distance to itself. For example, two channels with d = 0.6 end at -0.3 and
                    // 0.3.
                    dists[i] /= (distCount[i] + 1);
                }
                // geomMeanIntens holds the arithmetic mean of the block's total intensities.
                double geomMeanIntens = 0;
                foreach (int i in block) {
                    geomMeanIntens += totalIntensities[i];
                }
                geomMeanIntens /= block.Count;

                double[] estimatedIntensities = new double[block.Count];
                for (int i = 0; i < block.Count; i++) {
                    estimatedIntensities[i] = dists[i];
                }

                // Scaling by the mean total divided by the mean of the exponentials makes the
                // estimates keep the block's summed intensity. For example, totals 100 and 300
                // with distances -0.3 and 0.3 give about 141.7 and 258.3, which sum to 400.
                double sumAverageMedians = 0;
                for (int i = 0; i < block.Count; i++) {
                    sumAverageMedians += Math.Exp(estimatedIntensities[i]);
                }
                sumAverageMedians /= block.Count;

                for (int i = 0; i < block.Count; i++) {
                    estimatedIntensities[i] = Math.Exp(estimatedIntensities[i]);
                    estimatedIntensities[i] *= (geomMeanIntens / sumAverageMedians);
                }
                for (int i = 0; i < block.Count; i++) {
                    weights[block[i]] = estimatedIntensities[i];
                }
            }
            return weights;
        }

        /// <summary>
        /// Lists position pairs (i, j) with j &lt; i inside block whose ratio is not NaN. The
        /// positions index block, not channels.
        /// </summary>
        private static IEnumerable<int[]> GetIndices(IList<int> block, IList<double[]> lratios) {
            List<int[]> inds = new List<int[]>();
            
            for (int i = 0; i < block.Count; i++) {
                for (int j = 0; j < i; j++) {
                    if (double.IsNaN(lratios[block[i]][block[j]])) continue;
                    inds.Add(new int[] { i, j });
                }
            }
            return inds.ToArray();
        }

        /// <summary>
        /// Keeps the blocks with the most channels. Among several of equal size, it takes the one
        /// with the largest summed intensity over its channels.
        /// </summary>
        public static int[] GetQuantificationBlock(IList<double[]> lratios, IList<double> intens) {
            int[][] blocks = MsLib.Data.Protein.ProteinRatiosAndSignificance.GetBlocks(lratios);
            blocks = MsLib.Data.Protein.ProteinRatiosAndSignificance.GetLargestBlocks(blocks);
            int[] bestBlock;
            if (blocks.Length == 1) {
                bestBlock = blocks[0];
            } else {
                //number of experiments depend on largest block size, therefore we have to take the block with the largest total intensity
                double[] totalIntens = new double[blocks.Length];
                for (int i = 0; i < blocks.Length; i++) {
                    totalIntens[i] = ArrayUtils.Sum(ArrayUtils.SubArray(intens, blocks[i]));
                }
                bestBlock = blocks[ArrayUtils.MaxInd(totalIntens)];
            }
            return bestBlock;            
        }

        /// <summary>
        /// Returns every block of the maximal size, in input order. It enumerates blocks twice. An
        /// empty input gives an empty array.
        /// </summary>
        public static int[][] GetLargestBlocks(IEnumerable<int[]> blocks) {
            int maxSize = 0;
            foreach (int[] b in blocks) {
                if (b.Length > maxSize) maxSize = b.Length;
            }
            List<int[]> bestBlocks = new List<int[]>();
            foreach (int[] b in blocks) {
                if (b.Length == maxSize) bestBlocks.Add(b);
            }
            return bestBlocks.ToArray();
        }

        /// <summary>
        /// Partitions channel indices into connected groups, where two channels are linked when
        /// their median log ratio is not NaN. Each index lands in exactly one block, and each block
        /// is sorted ascending. For example, with four channels and ratios only for pairs (1,0) and
        /// (3,2), the blocks are {0,1} and {2,3}.
        /// </summary>
        public static int[][] GetBlocks(IList<double[]> lratios) {
            List<int[]> blocks = new List<int[]>();
            HashSet<int> todo = new HashSet<int>();
            for (int i = 0; i < lratios.Count; i++) {
                todo.Add(i);
            }
            while (todo.Count > 0) {
                int[] block = GetBlock(lratios, GetAny(todo));
                foreach (int i in block) {
                    todo.Remove(i);
                }
                Array.Sort(block);
                blocks.Add(block);
            }
            return blocks.ToArray();
        }

        public static T GetAny<T>(HashSet<T> set) {
            // Copies the whole set to take its first enumerated element. An empty set yields
            // default(T).
            return (set.Count == 0) ? default(T) : ArrayUtils.ToArray(set)[0];
        }

        /// <summary>
        /// Depth-first traversal from x over non-NaN ratios. It returns the reached indices
        /// unsorted, and x is always included.
        /// </summary>
        private static int[] GetBlock(IList<double[]> lratios, int x) {
            HashSet<int> set = new HashSet<int>();
            Stack<int> toDo = new Stack<int>();
            set.Add(x);
            toDo.Push(x);
            while (toDo.Count > 0) {
                int i = toDo.Pop();
                for (int j = 0; j < lratios.Count; j++) {
                    if (j == i) continue;
                    // Row i holds only i entries, so the pair (i, j) is stored at [larger
                    // index][smaller index].
                    double d = (j < i) ? lratios[i][j] : lratios[j][i];
                    if (double.IsNaN(d)) continue;
                    if (!set.Contains(j)) {
                        set.Add(j);
                        toDo.Push(j);
                    }
                }
            }
            return ArrayUtils.ToArray(set);
        }

        /// <summary>
        /// Replaces each pair's list of log ratios by its median, or by NaN when it has fewer than
        /// minRatioCount values. The triangular shape is kept.
        /// </summary>
        public static double[][] GetRatios(List<double>[][] v, int minRatioCount) {
            double[][] re = new double[v.Length][];
            for (int i = 0; i < re.Length; i++) {
                re[i] = new double[v[i].Length];
                for (int j = 0; j < v[i].Length; j++) {
                    List<double> cur = v[i][j];
                    if (cur.Count < minRatioCount) {
                        re[i][j] = double.NaN;
                        continue;
                    }
                    re[i][j] = cur.Median();
                }
            }
            return re;
        }

        /// <summary>
        /// Builds a lower-triangular table in which values[i][j], for j &lt; i, collects log(ai/aj)
        /// from every evidence where both channels are positive. Row 0 is empty. For example,
        /// intensities (200, 100, 0) add log(0.5) to values[1][0] and nothing to pairs involving
        /// channel 2.
        /// </summary>
        private static List<double>[][] GetValues(MultipletEvidence[] me, int len) {
            List<double>[][] values = new List<double>[len][];
            for (int i = 0; i < len; i++) {
                values[i] = new List<double>[i];
                for (int j = 0; j < values[i].Length; j++) {
                    values[i][j] = new List<double>();
                }
            }
            foreach (MultipletEvidence e in me) {
                if (e.neucodeIntensities == null || e.neucodeIntensities.Length == 0) continue;
                for (int i = 0; i < len; i++) {
                    double ai = e.neucodeIntensities[i];
                    for (int j = 0; j < i; j++) {
                        double aj = e.neucodeIntensities[j];
                        if (ai > 0 && aj > 0) {
                            values[i][j].Add(Math.Log(ai / aj));
                        }
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Like GetIntensity(which), but each evidence's contribution is optionally multiplied by
        /// IntensityCorrection before summing. A non-positive pepCount returns NaN.
        /// </summary>
        public static double GetIbaq(IList<AbstractEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences, int which, int pepCount, double a, double b, bool logFit, bool enhanced) {
            if (pepCount <= 0) return double.NaN;
            double intens = 0;
            foreach (AbstractEvidence mev in multiEvidences) {
                MultipletEvidence ev = (MultipletEvidence)mev;
                double d = ev.GetIntensity(which);
                if(enhanced) d *=ev.IntensityCorrection;
                intens += d;
            }
            foreach (AbstractEvidence mev in isoEvidences) {
                IsotopeMsmsEvidence ev = (IsotopeMsmsEvidence)mev;
                double d = 0;
                if (ev.IsRequantified) d = ev.GetIntensity(which);
                else if (ev.GetBestPepMsmsHit().MultipletIndexArray[0] == which) d = ev.Intensity;
                if (enhanced) d *= ev.IntensityCorrection;
                intens += d;
            }
            // The summed intensity is divided by pepCount, giving an intensity per peptide.
            intens /= pepCount;
            // Only positive values are mapped through a*x + b. With logFit, the mapping is done on
            // the log, which equals e^b * x^a; zero stays 0. For example, 1000 over 10 peptides is
            // 100, and with a=1, b=0 it stays 100.
            if (intens > 0) {
                if (logFit) intens = Math.Log(intens);
                intens = a * intens + b;
                if (logFit) intens = Math.Exp(intens);
            }         
            return intens;
        }

        /// <summary>
        /// Top3 value: the intensities of label "which" summed per peptide sequence, the mean of the
        /// three largest (of all when there are fewer), then passed through a*x+b like GetIbaq. For
        /// example, peptides of 100, 200, 300 and 50 give 200 with a=1 and b=0.
        /// </summary>
        public static double GetTop3(IList<AbstractEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences, int which, double a, double b, bool logFit) {
            // Distinct non-null sequences across both lists. Each sequence then filters both lists
            // again, so the cost grows with sequences times evidences.
            string[] sequences = multiEvidences.Concat(isoEvidences).Select(e => e.GetSequence()).Where(q => q != null).Distinct().ToArray();
            double[] peptideIntens = sequences.Select(q => GetIntensity(multiEvidences.Where(e => e.GetSequence() == q).ToArray(),
                isoEvidences.Where(e => e.GetSequence() == q).ToArray(), which)).Where(d => d > 0).ToArray();
            // Without any peptide of positive intensity, the result is 0 and no mapping is
            // applied.
            if (peptideIntens.Length == 0) return 0;
            double intens = peptideIntens.SubArray(peptideIntens.GetTopN(3)).Average();
            // All selected values are positive, so Math.Log is defined here.
            if (logFit) intens = Math.Log(intens);
            intens = a * intens + b;
            if (logFit) intens = Math.Exp(intens);
            return intens;
        }
    }

}
