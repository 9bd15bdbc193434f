/*
 * Computes isobaric reporter-ion intensities for one raw file and writes them as a
 * ReporterQuantResult. Quantify reads the parameters and returns early unless the run is a
 * reporter-ion run, or a timsDda run with isobaric labels. It then builds one mass window per
 * channel and sends spectra of the matching scan level to the per-spectrum Quantify. That method
 * gets channel intensities through Quant, can refine them with b and y fragment ratios, applies
 * the correction matrix, and adds one record per scan. The result is written once after all scans.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Ms;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Fragment;
using MsLib.Util;
using Utils.Num;
using MsLib.Raw;

namespace MaxQuantPLibS.Reporter {
    public static class ReporterQuantification {
        public static void Quantify(string mqparFile, int fileIndex) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var useSeriesReporters = mqpar.useSeriesReporters;
            var posLayer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            var result = new ReporterQuantResult(posLayer.BasePath + Suffix.repQuant);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            if (!(param.lcmsRunType is ReporterIon) && !param.lcmsRunType.Equals(LcmsRunTypes.timsDda))
            {
                return;
            }        
            if (param.lcmsRunType.Equals(LcmsRunTypes.timsDda))
            {
                if (!param.timsIsobaricLabels)
                {
                    return;
                }
            }

            double[] rmasses;
            string[] names;
            Modification[][] mods;
            double[,] correction;
            param.GetIsobaricLabels(out rmasses, out names, out mods, out correction);
            int n = rmasses.Length;

            double[] allMassesMin = new double[n];
            double[] allMassesMax = new double[n];
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            double massTol = groupParams.reporterMassTolerance;
            // Each reporter gets mass ± massTol, but a side facing a neighbour is clipped at the
            // midpoint of the two masses, so with ascending masses adjacent windows meet at most
            // there. Example: masses 100.000 and 100.004 with tol 0.003 give [99.997, 100.002] and
            // [100.002, 100.007]. Index 0 is set unconditionally, so at least one reporter mass is
            // needed.
            allMassesMin[0] = rmasses[0] - massTol;
            for (int i = 1; i < n; i++)
            {
                double mean = (rmasses[i] + rmasses[i - 1])*0.5;
                allMassesMin[i] = Math.Max(rmasses[i] - massTol, mean);
            }
            for (int i = 0; i < n - 1; i++)
            {
                double mean = (rmasses[i] + rmasses[i + 1])*0.5;
                allMassesMax[i] = Math.Min(rmasses[i] + massTol, mean);
            }
            allMassesMax[n - 1] = rmasses[n - 1] + massTol;

            string[] fixedMods = param.GetSearchFixedModifications();

            // Only the MS2 path can use complementary ions. Any run type that passed the checks
            // above but is neither MS2 nor MS3 reporter ion takes the tims path.
            if (param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs2))
            {
                QuantifyMs2(posLayer, rmasses, allMassesMin, allMassesMax,
                    correction, result, param.complementaryReporterType,
                    mqpar.complementaryIonPpm, fixedMods, useSeriesReporters);
            }
            else if (param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs3))
            {
                QuantifyMs3(posLayer.RawFileLayer, posLayer.Ms3Data, rmasses, allMassesMin,
                    allMassesMax, correction, result, mqpar.complementaryIonPpm, fixedMods, useSeriesReporters);
            }
            else
            {
                QuantifyTimsDda(mqpar.FilePaths[fileIndex], rmasses, allMassesMin, allMassesMax,
                  correction, result, mqpar.complementaryIonPpm, fixedMods, useSeriesReporters);
            }
            
            result.Write();
        }

        private static void Quantify(MsmsSpectrum s, IList<double> allMasses,
            IList<double> allMassesMin, IList<double> allMassesMax, double[,] correction,
            ReporterQuantResult result, int snum, double iit, double tic, bool isEtd,
            ComplementaryReporterType reporterType, double mass, int charge,
            double complementaryIonPpm, AndromedaPeptide apep, string[] fixedMod,
            bool useSeriesReporters, int isotopeIndex) {
            // A missing spectrum, or complementary mode without a precursor mass, still adds an
            // all-zero record, so the scan has an entry. Here the deviations are 0, not the NaN
            // that Quant gives channels without a peak.
            if (s == null || reporterType != ComplementaryReporterType.None && double.IsNaN(mass)) {
                result.Add(snum, new double[allMassesMin.Count], new double[allMassesMin.Count], new double[allMassesMin.Count], 0, 0);
            } else {
                double[] mz = s.masses;
                if (mz == null) {
                    result.Add(snum, new double[allMassesMin.Count], new double[allMassesMin.Count], new double[allMassesMin.Count], 0, 0);
                }
                else {
                    // For NeutralLoss the complementary ion is sought one charge below the
                    // precursor. Quant uses this reduced charge.
                    if (reporterType == ComplementaryReporterType.NeutralLoss) {
                        charge -= 1;
                    }
                    double[] intensNotCorrected, dm;
                    List<int> valids;
                    double reporterFraction;
                    Quant(s, allMasses, allMassesMin, allMassesMax, isEtd, reporterType, mass,
                        charge, complementaryIonPpm, iit, tic, out intensNotCorrected, out dm,
                        out valids, out reporterFraction);
                    double[] intens;
                    // Runs only with a complementary type, the option set and an identified
                    // peptide. Quant is rerun for every b and y fragment of the peptide, with the
                    // fragment as the mass at charge 1.
                    if (reporterType != ComplementaryReporterType.None && useSeriesReporters && apep != null) {
                        AndromedaMonoPeptide apepm = apep.Peptide1;
                        var fixedMods = new Modification2[fixedMod.Length];
                        for (int i = 0; i < fixedMod.Length; i++) {
                            fixedMods[i] = new Modification2(fixedMod[i]);
                        }
                        var pmi = new PeptideModificationInfo(fixedMods, apepm.Sequence, false, false);
                        var pms = apepm.Modifications;
                        int lastAa;
                        double[] cms = FragmentSeries.GetCtermMasses(apepm.Sequence, null, null, out lastAa, pmi, pms, new double[0], new char[0], null, null, new Dictionary<ushort, Modification2>());
                        int firstAa;
                        double[] nms = FragmentSeries.GetNtermMasses(apepm.Sequence, null, null, out lastAa, out firstAa, pmi, pms, new double[0], new char[0], null, null, new Dictionary<ushort, Modification2>());
                        double[] yMasses = FragmentSeries.GetYSeries(cms);
                        double[] bMasses = FragmentSeries.GetBSeries(nms);
                        double[][] yrints = new double[yMasses.Length][];
                        double[][] brints = new double[bMasses.Length][];
                        // Only the channel intensities of each fragment run are kept; the
                        // deviations, valids and fraction are discarded.
                        for (int i = 0; i < yMasses.Length; i++) {
                            double yMz = yMasses[i] - Molecule.massProton;
                            Quant(s, allMasses, allMassesMin, allMassesMax, isEtd, reporterType, yMz, 1, complementaryIonPpm, iit, tic, out yrints[i], out double[] dm_, out List<int> valids_, out double r_);
                        }
                        for (int i = 0; i < bMasses.Length; i++) {
                            double bMz = bMasses[i] - Molecule.massProton;
                            Quant(s, allMasses, allMassesMin, allMassesMax, isEtd, reporterType, bMz, 1, complementaryIonPpm, iit, tic, out brints[i], out double[] dm_, out List<int> valids_, out double r_);
                        }
                        // Lower-triangular: row i1 holds entries for channels 0 to i1-1, so each
                        // pair appears once.
                        double[][] medianRatios = new double[allMassesMin.Count][];
                        for (int i = 0; i < allMassesMin.Count; i++) {
                            medianRatios[i] = new double[i];
                        }
                        for (int i1 = 0; i1 < allMassesMin.Count; i1++) {
                            for (int i2 = 0; i2 < i1; i2++) {
                                var ratios = new List<double>();
                                if (intensNotCorrected[i1] > 0 && intensNotCorrected[i2] > 0) {
                                    // The precursor log ratio is added twice. This doubles its
                                    // weight in the median, and the precursor alone already meets
                                    // the two-value minimum below.
                                    for (int i = 0; i < 2; i++) {
                                        ratios.Add(Math.Log(intensNotCorrected[i1] / intensNotCorrected[i2]));
                                    }
                                }
                                for (int j = 0; j < yMasses.Length; j++) {
                                    if (yrints[j][i1] > 0 && yrints[j][i2] > 0) {
                                        ratios.Add(Math.Log(yrints[j][i1] / yrints[j][i2]));
                                    }
                                }
                                for (int j = 0; j < bMasses.Length; j++) {
                                    if (brints[j][i1] > 0 && brints[j][i2] > 0) {
                                        ratios.Add(Math.Log(brints[j][i1] / brints[j][i2]));
                                    }
                                }
                                // Pairs with fewer than two log ratios get NaN. Example: precursor
                                // 0.2 (added twice) plus one fragment at 0.6 give {0.2, 0.2, 0.6},
                                // median 0.2.
                                medianRatios[i1][i2] = ratios.Count >= 2
                                    ? ArrayUtils.Median(ratios)
                                    : double.NaN;
                            }
                        }
                        // The output of CalcResultIntensitiesWeights over the chosen block
                        // replaces the uncorrected intensities; valids still comes from the
                        // precursor measurement.
                        int[] block = GetQuantificationBlock(medianRatios, intensNotCorrected);
                        intensNotCorrected = ProteinRatiosAndSignificance.CalcResultIntensitiesWeights(block,
                            medianRatios.Length, medianRatios, intensNotCorrected);
                    }
                    // Correction needs at least two channels with a peak; with fewer, the
                    // corrected and uncorrected arrays are the same object.
                    intens = valids.Count < 2 ? intensNotCorrected : Correct(intensNotCorrected, correction, valids);
                    result.Add(snum, intens, intensNotCorrected, dm, reporterFraction, isotopeIndex);
                }
            }
        }

        /// <summary>
        /// Chooses the channels to combine: the largest blocks from GetBlocks over the ratio matrix
        /// and, when several remain, the one whose channels sum to the most intensity.
        /// </summary>
        private static int[] GetQuantificationBlock(IList<double[]> lratios, IList<double> intens)
        {
            int[] block;
            int[][] blocks = ProteinRatiosAndSignificance.GetBlocks(lratios);
            blocks = ProteinRatiosAndSignificance.GetLargestBlocks(blocks);
            if (blocks.Length == 1)
            {
                block = blocks[0];
            }
            else
            {
                var sumInt = new double[blocks.Length];
                for (int i = 0; i < blocks.Length; i++)
                {
                    sumInt[i] = ArrayUtils.Sum(ArrayUtils.SubArray(intens, blocks[i]));
                }
                block = blocks[ArrayUtils.MaxInd(sumInt)];
            }
            return block;
        }

        /// <summary>
        /// Measures every channel in one spectrum. A channel's intensity is the sum of all peaks
        /// inside its m/z window, and dm is the offset of the window's most intense peak from the
        /// window centre. Channels without a peak keep zero intensity and NaN deviation and are
        /// left out of valids.
        /// </summary>
        private static void Quant(MsmsSpectrum s, IList<double> allMasses,
            IList<double> allMassesMin, IList<double> allMassesMax, bool isEtd, ComplementaryReporterType reporterType,
            double mass, int charge, double complementaryIonPpm, double iit, double tic,
            out double[] intensNotCorrected, out double[] dm, out List<int> valids, out double reporterFraction) {
            double[] mz = s.masses;
            double[] intens = s.intensities;
            intensNotCorrected = new double[allMassesMin.Count];
            dm = ArrayUtils.FillArray(double.NaN, allMassesMin.Count);
            reporterFraction = 0;
            valids = new List<int>();
            for (int j = 0; j < allMassesMin.Count; j++) {
                // For ETD spectra both window edges move down by 12.
                double min = allMassesMin[j] - (isEtd ? 12 : 0), max = allMassesMax[j] - (isEtd ? 12 : 0);
                // Complementary mode replaces the reporter window with one at (mass - rm +
                // proton)/charge + proton ± dx, where dx comes from complementaryIonPpm. Example:
                // mass 2000, rm 130, charge 2 and 10 ppm give about 936.511 ± 0.01. NeutralLoss2
                // subtracts the reporter mass twice.
                if (reporterType != ComplementaryReporterType.None) {
                    // distinguish between comp and reporter here
                    double dx = complementaryIonPpm * mass / charge * 1e-6;
                    double rm = allMasses[j] - (isEtd ? 12 : 0);
                    if (reporterType == ComplementaryReporterType.NeutralLoss2) {
                        rm += allMasses[j];
                    }
                    min = (mass - rm + Molecule.massProton) / charge + Molecule.massProton - dx;
                    max = (mass - rm + Molecule.massProton) / charge + Molecule.massProton + dx;
                }
                // A negative index, or a start past the end, means no peak lies in the window, so
                // the channel is skipped.
                int startIndex = ArrayUtils.CeilIndex(mz, min);
                int endIndex = ArrayUtils.FloorIndex(mz, max);
                if (startIndex < 0 || endIndex < 0 || startIndex > endIndex) continue;
                intensNotCorrected[j] = 0;
                int m = -1;
                double maxi = double.MinValue;
                for (int i = startIndex; i <= endIndex; i++) {
                    double intensNc = intens[i];
                    intensNotCorrected[j] += intensNc;
                    if (intensNc > maxi) {
                        maxi = intensNc;
                        m = i;
                    }
                }
                double target = 0.5 * (min + max);
                dm[j] = mz[m] - target;
                // Collects raw channel sums before scaling, so after the final division it is the
                // channels' share of total spectrum intensity.
                reporterFraction += intensNotCorrected[j];
                valids.Add(j);
            }
            double sumIntens = ArrayUtils.Sum(intens);
            for (int i = 0; i < intensNotCorrected.Length; i++) {
                // The factor is iit times tic over the summed spectrum intensity, divided by 1000.
                // Example: iit 50, tic 1e6 and sum 5e5 give 0.1. A NaN factor, as the tims path
                // produces, or a zero one fails the test and leaves sums raw.
                double c = iit * tic / sumIntens / 1000.0;
                if (!(c > 0)) continue;
                intensNotCorrected[i] *= c;
            }
            // With no spectrum intensity at all this is 0/0, giving NaN.
            reporterFraction /= sumIntens;
        }

        private static void QuantifyTimsDda(string filename, IList<double> allMasses,
            IList<double> allMassesMin, IList<double> allMassesMax, double[,] correction,
            ReporterQuantResult result, double complementaryIonPpm, string[] fixedMods,
            bool useSeriesReporters) {

            // Spectra come from the apl binary and index files under the run's base path. The
            // index must be read before scan numbers or spectra can be used.
            var run = new TimsRun(filename);
            var runLayer = run.GetPosLayer();
            MsmsData msmsData;
            string filenameBase = runLayer.BasePath;
            string msmsFilename = filenameBase + Suffix.aplBin;
            string indexFilename = filenameBase + Suffix.aplInd;
            msmsData = new MsmsData(msmsFilename, indexFilename);

            msmsData.ReadIndex();
            int[] scanNums = msmsData.ScanNumbers;
            foreach (int snum in scanNums)
            {
                MsmsSpectrum specFromScanNumber = msmsData.GetSpectrumFromScanNumber(snum);
                // Tims spectra are never ETD or complementary. NaN injection time and TIC leave
                // intensities unscaled, and the isotope index is 0.
                Quantify(specFromScanNumber, allMasses, allMassesMin, allMassesMax, correction, result, snum,
                  double.NaN, double.NaN, false, ComplementaryReporterType.None, double.NaN, 0, complementaryIonPpm,
                  null, fixedMods, useSeriesReporters, 0);
            }
        }

        private static void QuantifyMs2(RunLayer run, IList<double> allMasses,
            IList<double> allMassesMin, IList<double> allMassesMax,
            double[,] correction, ReporterQuantResult result,
            ComplementaryReporterType reporterType,
            double complementaryIonPpm,
            string[] fixedMods, bool useSeriesReporters) {
            RawFileLayer rawFile = run.RawFileLayer;
            MsmsData msmsData = run.MsmsData;
            PeakListLayer peakList = run.PeakListLayer;
            // Records are added in the order of the raw file's MS2 scan list; the result's
            // scan-number lookups need it ascending.
            for (int i = 0; i < rawFile.Ms2Count; i++) {
                int snum = rawFile.Ms2ScanNumbers[i];
                double iit = rawFile.Ms2IonInjectionTimes[i];
                double tic = rawFile.Ms2Tic[i];
                bool isEtd = rawFile.ms2FragmentationTypes[i] == FragmentationTypeEnum.Etd;
                double mass = double.NaN;
                int charge = 0;
                AndromedaPeptide apep = null;
                int isotopeIndex = 0;
                // Mass, charge and peptide are only fetched for complementary ions. When no mass
                // is found, the scan gets an all-zero record.
                if (reporterType != ComplementaryReporterType.None) {
                    mass = GetMass(peakList, snum, out charge);
                    apep = run.GetPeptide(snum);
                    // Neutral mass from the isolated m/z, minus the peptide mass and rounded,
                    // tells which isotope peak was isolated. Example: m/z 751.51, charge 2,
                    // peptide 1500.000 give (751.51 - 1.00728) * 2 = 1501.005, index 1.
                    double jpcm = (rawFile.Ms2Mz[i] - Molecule.massProton) * charge;
                    isotopeIndex = apep != null ? (int) Math.Round(jpcm - apep.Mass): 0;
                }
                MsmsSpectrum specFromScanNumber = msmsData.GetSpectrumFromScanNumber(snum);
                Quantify(specFromScanNumber, allMasses, allMassesMin, allMassesMax, correction, result, snum, iit, tic, isEtd, reporterType, mass, charge, complementaryIonPpm, apep, fixedMods, useSeriesReporters, isotopeIndex);
            }
        }

        /// <summary>
        /// Uses the first two multiplet-info entries for the scan. Without multiplet info the
        /// charge is 0 and the mass NaN.
        /// </summary>
        private static double GetMass(GenericPeakListLayer peakList, int snum, out int charge) {
            int[] multipletInfoForMsmsScanNumber = peakList.GetMultipletInfoForMsmsScanNumber(snum);
            charge = multipletInfoForMsmsScanNumber == null
                ? 0 : peakList.GetMultipletCharge(multipletInfoForMsmsScanNumber[0]);
            return multipletInfoForMsmsScanNumber == null
                ? double.NaN : peakList.GetMultipletMassUncalibrated(multipletInfoForMsmsScanNumber[0],
                    multipletInfoForMsmsScanNumber[1]);
        }

        private static void QuantifyMs3(RawFileLayer rawFile, Ms3Data ms3Data,
            IList<double> allMasses, IList<double> allMassesMin, IList<double> allMassesMax,
            double[,] correction, ReporterQuantResult result,
            double complementaryIonPpm, string[] fixedMods, bool useSeriesReporters) {
            // MS3 scans are quantified on plain reporter windows only, with isotope index 0.
            for (int i = 0; i < rawFile.Ms3Count; i++) {
                int snum = rawFile.Ms3ScanNumbers[i];
                double iit = rawFile.Ms3IonInjectionTimes[i];
                double tic = rawFile.Ms3Tic[i];
                bool isEtd = rawFile.ms3FragmentationTypes[i] == FragmentationTypeEnum.Etd;
                MsmsSpectrum specFromScanNumber = ms3Data.GetSpectrumFromScanNumber(snum);
                Quantify(specFromScanNumber, allMasses, allMassesMin, allMassesMax, correction, result, snum, iit, tic, isEtd, ComplementaryReporterType.None, double.NaN, 0, complementaryIonPpm, null, fixedMods, useSeriesReporters, 0);
            }
        }

        /// <summary>
        /// Solves only over channels that had a peak: the vector and matrix are cut to those
        /// indices, corrected, then scattered back, and other channels stay 0. Example: valids 0
        /// and 2 of three channels use the 2x2 matrix from rows and columns 0 and 2.
        /// </summary>
        private static double[] Correct(double[] q, double[,] correction, IList<int> valids) {
            int n = q.Length;
            q = ArrayUtils.SubArray(q, valids);
            correction = SubMatrix(correction, valids);
            double[] r = Correct(q, correction);
            var result = new double[n];
            for (int i = 0; i < valids.Count; i++) {
                result[valids[i]] = r[i];
            }
            return result;
        }

        private static double[,] SubMatrix(double[,] x, IList<int> valids) {
            var result = new double[valids.Count, valids.Count];
            for (int i = 0; i < valids.Count; i++) {
                for (int j = 0; j < valids.Count; j++) {
                    result[i, j] = x[valids[i], valids[j]];
                }
            }
            return result;
        }

        /// <summary>
        /// Solves the correction system for the observed intensities; any negative solution is set
        /// to 0.
        /// </summary>
        private static double[] Correct(double[] q, double[,] correction) {
            double[] r = NumUtil.SolveLinearEquation(correction, q);
            for (int i = 0; i < r.Length; i++) {
                if (r[i] < 0) {
                    r[i] = 0;
                }
            }
            return r;
        }
    }
}
