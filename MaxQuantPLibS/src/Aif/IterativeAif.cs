/*
 * Assigns fragment features to precursor multiplets in all-ion-fragmentation (AIF) data, scores
 * the resulting pseudo-spectra and writes them out. Either the two-step search runs, or the
 * iterative path does. In the iterative path, each MS1 multiplet collects MS2 multiplets, isotope
 * clusters and lone peaks whose elution profiles correlate with its own. These fragment objects
 * are shared through index-keyed dictionaries, and all precursors are scored. The greedy loop in
 * Process then repeatedly takes the best remaining precursor, writes its spectrum, strips its
 * fragments from the shared pool and rescores the precursors it affected. Finally the mass-sorted
 * APL file, the parent assignments and the MS/MS index are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Features;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using MaxQuantPLibS.Data;
using BaseLibS.Data;
using MaxQuantPLibS.Search;
using Utils;

namespace MaxQuantPLibS.Aif {
    /// <summary>
    /// Holds no state of its own; all shared data travels between the methods as arguments, mainly
    /// the fragment dictionaries that GetMs1Sil fills and Process prunes.
    /// </summary>
    public static class IterativeAif {
        public static void ProcessAifMsmsIterative(RunLayer run, bool useDeltaScore,
            GroupParams param, MaxQuantParams mqpar) {
            // With the second-pass option set, the work goes entirely to TwoStepAif and none of
            // the code below runs.
            if (mqpar.aifSecondPass) {
                TwoStepAif.TwoStep(run.RawFileLayer, run,
                    0, param.Multiplicity == 1, useDeltaScore, run.PeakListLayer, param, mqpar);
            } else {
                // The iterative path uses a fixed top-x window of 100 and a scan offset of 0.
                ProcessAifMsmsIterativeImpl(run.RawFileLayer, mqpar.aifCorrelation, mqpar.aifTopx, 100,
                    run, 0, mqpar.aifMinMass, mqpar.aifMsmsTol, param.Multiplicity, useDeltaScore, run.PeakListLayer, param, mqpar);
            }
        }

        private static void ProcessAifMsmsIterativeImpl(MsLib.Raw.RawFileLayer rawFile, double corrThresh, int topx,
            double topxWindow, RunLayer run, int scanOffset, double minMz, double msmsTol,
            byte multiplicity, bool useDeltaScore, PeakListLayer pl, GroupParams param, MaxQuantParams mqpar) {
            // Two identically configured parameter sets are built. sp3 drives peptide loading,
            // modification and enzyme setup and the written parameter file, while sp2 is only
            // passed to the scoring calls.
            AndromedaParams sp3 = param.GetAifSearchEngineParams(false, mqpar);
            sp3.SetForAllIonFragmentation(msmsTol, "ppm", topx, topxWindow);
            AndromedaParams sp2 = param.GetAifSearchEngineParams(false, mqpar);
            sp2.SetForAllIonFragmentation(msmsTol, "ppm", topx, topxWindow);
            bool inPpm = param.recalibrationInPpm;
            string searchFolder = mqpar.GetSearchFolder();
            PeptideListController controller = new PeptideListController(searchFolder);
            ProteinSet proteinSet; PeptideSet peptideSet; ModifiedPeptideSet modPeptideSet;
            controller.GetData(out proteinSet, out peptideSet, out modPeptideSet, sp3, 1, searchFolder,
                BuildType.externalCalculations);
            Modification2[][] lmods = sp3.GetLabelModifications2();
            // Dependent modifications are not used here; these stay null and the matching flags
            // below are passed as false.
            Modification2[][][] dependentMods = null;
            Modification2[][][] allDependentMods = null;
            Dictionary<char, double>[] lmodShifts = sp3.GetLmodShifts(lmods);
            Modification[] fixedVmods = Tables.FromStrings(sp3.VariableModifications);
            Modification[] fixedMods = Tables.FromStrings(sp3.MultiModifications);
            bool hasAddVmods = sp3.HasAdditionalVariableModifications;
            Modification[] allVmods = null;
            if (hasAddVmods) {
                allVmods = ArrayUtils.Concat(fixedVmods, Tables.FromStrings(sp3.AdditionalVariableModifications));
            }
            Modification[] mods = Tables.FromStrings(sp3.FixedModifications);
            Dictionary<char, ushort> fixedModsDict = Modification.ToDictionary(mods);
            // ushort.MaxValue means no terminal fixed modification. If several non-internal fixed
            // modifications share a terminus, the last one in the array wins.
            ushort ntermMod = ushort.MaxValue;
            ushort ctermMod = ushort.MaxValue;
            foreach (Modification mod in mods.Where(fx => !fx.IsInternal)) {
                if (mod.IsNterminal) {
                    ntermMod = mod.Index;
                } else {
                    ctermMod = mod.Index;
                }
            }
            char[] aa = AminoAcids.GetSingleLetters(param.GetAllAas());
            int cacheLimit = mqpar.andromedaCacheSize;
            // Both caches are bounded by the configured Andromeda cache size and are shared by
            // every CalcScore and Remove call in this run.
            Cache<long, DatabasePeptidePair> peptideCache = new Cache<long, DatabasePeptidePair> { MaxEntries = cacheLimit };
            Cache<MassListKey, MassListValue> massListCache = new Cache<MassListKey, MassListValue> { MaxEntries = cacheLimit };
            float[] ms1Rts = run.Ms1Rt;
            // Maps each MS2 scan index to its MS1 scan, so fragment profiles can be aligned with
            // precursor profiles before correlation.
            int[] ms2IndToMs1Ind = rawFile.GetMs2IndToMs1Ind(scanOffset);
            IPeakListLayer ms1 = new PeakListLayerMs1(pl);
            IPeakListLayer ms2 = new PeakListLayerMs2(pl);
            // Indices of AIF features that are parents of precursors; the Get*Inds methods skip
            // them with Array.BinarySearch, which only works if these arrays are in ascending
            // order.
            int[] parentMultiplets = pl.GetParentMultiplets(ms1, ms2, ms2IndToMs1Ind, 0.55,
                param.msInstrument.GetCentroidMatchTolDefault(MsDataType.PeakList),
                param.msInstrument.CentroidMatchTolInPpmDefault);
            int[] parentIsotopeClusters = pl.GetParentIsotopeClusters(ms1, ms2, ms2IndToMs1Ind,
                0.55,
                param.msInstrument.GetCentroidMatchTolDefault(MsDataType.PeakList),
                param.msInstrument.CentroidMatchTolInPpmDefault);
            int[] parentPeaks = pl.GetParentPeaks(ms2IndToMs1Ind, 0.55,
                param.msInstrument.GetCentroidMatchTolDefault(MsDataType.PeakList),
                param.msInstrument.CentroidMatchTolInPpmDefault);
            // Full retention-time span of each AIF isotope cluster, indexed like the clusters that
            // GetIsoInds walks, used there for the overlap test.
            float[] isoAifRtMin = new float[pl.IsotopeClusterCountAif];
            float[] isoAifRtMax = new float[pl.IsotopeClusterCountAif];
            for (int i = 0; i < pl.IsotopeClusterCountAif; i++) {
                pl.CalcIsoFullRtMinMax(i, out isoAifRtMin[i], out isoAifRtMax[i]);
            }
            Enzyme[] enzsSp3 = Tables.ToEnzymes(sp3.Enzymes);
            EnzymeMode enzModeSp3 = sp3.EnzymeModeEnum;
            // Conflicting fixed-modification masses are split into two parallel arrays ordered by
            // amino acid letter. Sorting the keys first keeps conflictingMasses[i] belonging to
            // conflictingAas[i].
            Dictionary<char, double> conflictingVarMods =
                MolUtil.GetConflictingModMasses(sp3.FixedModifications);
            char[] conflictingAas = conflictingVarMods.Keys.ToArray();
            Array.Sort(conflictingAas);
            double[] conflictingMasses = new double[conflictingAas.Length];
            for (int i = 0; i < conflictingMasses.Length; i++) {
                conflictingMasses[i] = conflictingVarMods[conflictingAas[i]];
            }
            Modification fmodNterm, fmodCterm;
            MolUtil.GetTerminalModifications(sp3.FixedModifications, out fmodNterm, out fmodCterm);
            string outputFileAplFull = pl.basePath + Suffix.fullApl;
            string outputFileAparFull = pl.basePath + Suffix.fullApar;
            string outputFileBinFull = pl.basePath + Suffix.fullAplBin;
            string outputFileIndFull = pl.basePath + Suffix.fullAplInd;
            // These writers stay open through Process, which appends each accepted spectrum, and
            // must be closed before the APL file is sorted below.
            StreamWriter writer = new StreamWriter(outputFileAplFull);
            BinaryWriter writerBinary = FileUtils.GetBinaryWriter(outputFileBinFull);
            long[] filePointers = new long[pl.MultipletCount];
            // -1 marks an AIF peak not yet assigned to a parent multiplet; Process fills in
            // assignments, and the array is stored on the peak list afterwards.
            int[] ids = new int[pl.PeakCountAif];
            for (int i = 0; i < ids.Length; i++) {
                ids[i] = -1;
            }
            // Fragment dictionaries are keyed by feature index and shared by all precursors, so a
            // fragment correlated with several precursors becomes one object that links back to
            // each of them.
            Dictionary<int, AifMs1Multi> ms1SilMulti2 = new Dictionary<int, AifMs1Multi>();
            Dictionary<int, AifMs2Multi> ms2SilMulti2 = new Dictionary<int, AifMs2Multi>();
            Dictionary<int, AifMs2IsoPeak> ms2Iso2 = new Dictionary<int, AifMs2IsoPeak>();
            Dictionary<int, AifMs2IsoPeak> ms2Peak2 = new Dictionary<int, AifMs2IsoPeak>();
            // Every precursor must be built and scored before Process starts, because Process
            // picks precursors by score.
            for (int i = 0; i < pl.MultipletCount; i++) {
                AifMs1Multi m1 = GetMs1Sil(
                    i, param.Multiplicity == 1, pl, ms1, ms2, parentMultiplets, parentIsotopeClusters, parentPeaks,
                    ms2IndToMs1Ind, corrThresh, isoAifRtMin, isoAifRtMax,
                    ms2SilMulti2, ms2Iso2, ms2Peak2, minMz, null, ms1Rts);
                m1.CalcScore(proteinSet, peptideSet, modPeptideSet,
                    aa, mqpar, multiplicity == 1, sp2, lmods,
                    false, dependentMods, fixedVmods, fixedModsDict, ntermMod, ctermMod, lmodShifts,
                    peptideCache, massListCache, enzsSp3, enzModeSp3, mqpar.independentEnzymes, false,
                    hasAddVmods, allVmods, false, allDependentMods, null, conflictingMasses, conflictingAas,
                    fmodNterm, fmodCterm, (float)mqpar.connectedScore0, (float)mqpar.connectedScore1, (float)mqpar.connectedScore2,
                    mqpar.cacheBinInds, mqpar.etdIncludeB);
                // The key is the multiplet index i, the same index GetBestInd2 uses into the taken
                // array.
                ms1SilMulti2.Add(i, m1);
            }
            Process(proteinSet, peptideSet, modPeptideSet, pl, ids, multiplicity, run,
                writer, writerBinary, filePointers, aa, param, sp3, sp2, lmods, false,
                dependentMods, fixedVmods, fixedModsDict, ntermMod, ctermMod, lmodShifts,
                peptideCache, massListCache, useDeltaScore,
                ms1SilMulti2, ms2SilMulti2, ms2Iso2, ms2Peak2,
                hasAddVmods, allVmods, false, allDependentMods, mqpar,
                conflictingMasses, conflictingAas, fmodNterm, fmodCterm,
                (float)mqpar.connectedScore0, (float)mqpar.connectedScore1, (float)mqpar.connectedScore2,
                mqpar.cacheBinInds, mqpar.etdIncludeB, topxWindow);
            // Closing flushes both outputs; the sort below and MsmsDataAif read the finished
            // files.
            writerBinary.Close();
            writer.Close();
            pl.AifParentMultipletInds = ids;
            pl.WriteAifParent();
            run.MsmsDataAif = new MsmsDataAif(outputFileBinFull, outputFileIndFull, filePointers);
            sp3.Write(outputFileAparFull);
            // The sort writes to a temporary "_" file, which then replaces the original.
            AplParser.SortByMass(outputFileAplFull, outputFileAplFull + "_");
            File.Delete(outputFileAplFull);
            File.Move(outputFileAplFull + "_", outputFileAplFull);
        }

        /// <summary>
        /// Greedy assignment: it repeatedly takes the highest-scoring unprocessed precursor, lets
        /// Remove drop fragments and report affected precursors, and writes the spectrum if any
        /// fragments remain. It then removes the precursor and its fragments from the shared
        /// dictionaries and rescores the reported precursors, so later choices see the updated
        /// scores.
        /// </summary>
        private static void Process(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet,
            PeakListLayer pl, int[] aifParentMultipletInds, byte multiplicity,
            RunLayer run, TextWriter writer, BinaryWriter writerBinary,
            long[] filePointers, char[] aa, GroupParams param,
            AndromedaParams sp, AndromedaParams sp2,
            Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods,
            Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
            Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache,
            Cache<MassListKey, MassListValue> massListCache, bool useDeltaScore,
            IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils,
            IDictionary<int, AifMs2IsoPeak> ms2Isos, IDictionary<int, AifMs2IsoPeak> ms2Peaks,
            bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods,
            Modification2[][][] allDependentMods, MaxQuantParams ap,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB,
            double topxWindow) {
            Enzyme[] enzs = Tables.ToEnzymes(sp.Enzymes);
            EnzymeMode enzMode = sp.EnzymeModeEnum;
            // The loop runs exactly count times, and each pass marks one index as taken, so every
            // precursor is handled once.
            bool[] taken = new bool[ms1Sils.Count];
            int count = ms1Sils.Count;
            for (int i = 0; i < count; i++) {
                int indInMs1Sils2 = GetBestInd2(ms1Sils, taken, useDeltaScore);
                taken[indInMs1Sils2] = true;
                AifMs1Multi ms1S = ms1Sils[indInMs1Sils2];
                HashSet<int> idents = new HashSet<int>();
                // A precursor with no fragments skips output. Remove can also empty it, which is
                // why the count is checked again before Process.
                if (ms1S.Count > 0) {
                    ms1S.Remove(idents, peptideSet, aa,
                        ap, param.Multiplicity == 1, sp, lMods,
                        hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod,
                        lmodShifts, peptideCache, massListCache,
                        enzs, enzMode, sp.IndependentEnzymes, hasAddVmods, allVmods,
                        hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
                    if (ms1S.Count > 0) {
                        ms1S.Process(aa, pl, indInMs1Sils2, aifParentMultipletInds,
                            multiplicity == 1, ap, run, writer, writerBinary, filePointers, useDeltaScore);
                    }
                }
                // The precursor and every fragment it holds leave the shared pools, so precursors
                // still to come cannot use those fragments.
                ms1Sils.Remove(ms1S.Index);
                foreach (AifMs2Multi ms2S in ms1S.Ms2Sil.Keys) {
                    ms2Sils.Remove(ms2S.Index);
                }
                foreach (AifMs2IsoPeak ms2Iso in ms1S.Ms2Iso.Keys) {
                    ms2Isos.Remove(ms2Iso.Index);
                }
                foreach (AifMs2IsoPeak ms2Peak in ms1S.Ms2Peak.Keys) {
                    ms2Peaks.Remove(ms2Peak.Index);
                }
                // Dispose comes after the loops above, because they read this precursor's fragment
                // collections.
                ms1S.Dispose();
                // Precursors that Remove put into idents are rescored, so the next GetBestInd2
                // call sees their changed scores.
                foreach (int ident in idents) {
                    ms1Sils[ident].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap,
                        multiplicity == 1, sp2, lMods,
                        hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod,
                        lmodShifts, peptideCache, massListCache,
                        enzs, enzMode, sp.IndependentEnzymes, false, hasAddVmods, allVmods,
                        hasAllDependentMods, allDependentMods, null, fixedMasses, fixedMassesAas,
                        fixedNtermMod, fixedCtermMod,
                        connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB);
                }
            }
        }

        /// <summary>
        /// Linear scan for the untaken index with the largest score. Because the comparison is
        /// strict, ties go to the lowest index; if every entry is taken, the result is -1. Example:
        /// untaken scores 3, 5, 5 at indices 0, 1, 2 give 1.
        /// </summary>
        internal static int GetBestInd2(IDictionary<int, AifMs1Multi> ms1Sils, bool[] taken, bool useDeltaScore) {
            int res = -1; float e = float.MinValue;
            for (int i = 0; i < taken.Length; i++) {
                if (taken[i]) { continue; }
                float s = ms1Sils[i].GetScore(useDeltaScore);
                if (s > e) { e = s; res = i; }
            }
            return res;
        }

        /// <summary>
        /// Builds one precursor from MS1 multiplet ms1SilInd and gathers three kinds of correlated
        /// fragments: MS2 multiplets, isotope clusters outside multiplets, and peaks outside
        /// isotope clusters. It creates each fragment object once in the shared dictionaries and
        /// links fragment and precursor both ways.
        /// </summary>
        internal static AifMs1Multi GetMs1Sil(int ms1SilInd, bool singlets, PeakListLayer pl, IPeakListLayer peakList,
            IPeakListLayer peakListFrag, int[] parentMultiplets,
            int[] parentIsotopeClusters, int[] parentPeaks,
            int[] ms2IndToMs1Ind, double corrThresh,
            float[] isoAifRtMin, float[] isoAifRtMax,
            IDictionary<int, AifMs2Multi> ms2Sil, 
            IDictionary<int, AifMs2IsoPeak> ms2Iso,
            IDictionary<int, AifMs2IsoPeak> ms2Peak,
            double minMz, AifThresholds thres, float[] ms1Rts) {
            double m = pl.GetCalibratedMultipletMass(ms1SilInd);
            double maxScanWindow = double.MaxValue;
            // The window is 7.5 ppm of the precursor mass; for m = 2000 it is 0.015. The Min
            // against double.MaxValue leaves that value unchanged.
            maxScanWindow = Math.Min(maxScanWindow, 7.5 * (1e-6 * m));

            int c = pl.GetMultipletCharge(ms1SilInd);
            Multiplet si = pl.GetMultiplet(ms1SilInd);
            int[] aacounts = si.AaCounts;
            // Summed MS1 intensity, used as the reference in the threshold-based intensity filters
            // of the three candidate searches.
            float intensMs1 = (float)ArrayUtils.Sum(si.Intensities);
            AifMs1Multi ms1Multi = new AifMs1Multi(m, ms1SilInd, intensMs1, maxScanWindow, c, aacounts, si.RetentionTime);
            int argminI;
            // The precursor elution profile; argminI is its starting scan, and every fragment
            // profile is correlated against this one.
            float[] profile = GenericPeakListLayer.CalcMultipletProfile(si, out argminI,
                (ind) => peakList.GetIsotopeCluster(ind),
                (ind) => (GenericPeak)peakList.GetPeak(ind),
                pl.Intensities);

            int[][] aacountsSils;
            float[] corrs;
            int[] inds = GetSilInds(peakListFrag, parentMultiplets, c, si, aacounts,
                m, peakListFrag,
                ms2IndToMs1Ind, profile, argminI, corrThresh, out aacountsSils, out corrs, minMz,
                thres, intensMs1, ms1Rts, true);
            float[] isoCorrs;
            int[] inds2 = GetIsoInds(peakListFrag, parentIsotopeClusters, c, si,
                m, peakListFrag,
                ms2IndToMs1Ind, profile, argminI, corrThresh, isoAifRtMin, isoAifRtMax,
                out isoCorrs, minMz, thres, intensMs1, ms1Rts, true);
            float[] peakCorrs;
            int[] inds3 = GetPeakInds(peakListFrag, parentPeaks, si, m, ms2IndToMs1Ind,
                profile, argminI, corrThresh, out peakCorrs, minMz, thres, intensMs1, ms1Rts, true);
            // Each index has a matching entry at the same position in corrs and aacountsSils,
            // since GetSilInds fills them together.
            for (int i = 0; i < inds.Length; i++) {
                int ms2SilInd = inds[i];
                if (!ms2Sil.ContainsKey(ms2SilInd)) {
                    Multiplet si2 = pl.GetMultipletAif(ms2SilInd);
                    float[] intensities = si2.Intensities;
                    int nscans = GetNscans(si2.RetentionTimeMin, si2.RetentionTimeMax, ms1Rts);
                    // For singlets there is one mass, the calibrated multiplet mass plus a proton.
                    // For example, 1000.0 becomes about 1001.007.
                    if (singlets) {
                        double[] masses = new double[] { pl.GetCalibratedMultipletMassAif(ms2SilInd) + Molecule.massProton };
                        ms2Sil.Add(ms2SilInd, new AifMs2Multi(masses, intensities, ms2SilInd, aacountsSils[i],
                            nscans));
                    } else {
                        // Each labelled partner gets its own mass by adding its mass difference.
                        // With diffs {0, 8.014} and a base of 1001.007, the masses are 1001.007
                        // and 1009.021.
                        double[] diffs = si2.MassDiffs;
                        double[] masses = new double[diffs.Length];
                        double m2 = pl.GetCalibratedMultipletMassAif(ms2SilInd) + Molecule.massProton;
                        for (int j = 0; j < diffs.Length; j++) {
                            masses[j] = m2 + diffs[j];
                        }
                        ms2Sil.Add(ms2SilInd, new AifMs2Multi(masses, intensities, ms2SilInd, aacountsSils[i], nscans));
                    }
                }
                ms2Sil[ms2SilInd].Add(ms1Multi);
                ms1Multi.Add(ms2Sil[ms2SilInd], corrs[i]);
            }
            // Isotope clusters are stored with their mass estimate plus a proton and linked both
            // ways, as the multiplets are.
            for (int i = 0; i < inds2.Length; i++) {
                int ms2IsoInd = inds2[i];
                if (!ms2Iso.ContainsKey(ms2IsoInd)) {
                    IsotopeCluster isoCluster = pl.GetIsotopeClusterAif(ms2IsoInd);
                    int nscans = GetNscans(isoCluster.RetentionTimeMin, isoCluster.RetentionTimeMax, ms1Rts);
                    double m1H = pl.GetMassEstimateAif(ms2IsoInd) + Molecule.massProton;
                    ms2Iso.Add(ms2IsoInd, new AifMs2IsoPeak(m1H, isoCluster.Intensity, ms2IsoInd, nscans));
                }
                ms2Iso[ms2IsoInd].Add(ms1Multi);
                ms1Multi.AddIso(ms2Iso[ms2IsoInd], isoCorrs[i]);
            }
            // Lone peaks go into their own dictionary, separate from isotope clusters, even though
            // both use AifMs2IsoPeak.
            for (int i = 0; i < inds3.Length; i++) {
                int ms2PeakInd = inds3[i];
                if (!ms2Peak.ContainsKey(ms2PeakInd)) {
                    int charge;
                    double m1H = pl.GetMzAif(ms2PeakInd, out charge, double.NaN);
                    float intens = pl.IntensitiesAif[ms2PeakInd];
                    int nscans = GetNscans(pl.MinTimesAif[ms2PeakInd], pl.MaxTimesAif[ms2PeakInd], ms1Rts);
                    ms2Peak.Add(ms2PeakInd, new AifMs2IsoPeak(m1H, intens, ms2PeakInd, nscans));
                }
                ms2Peak[ms2PeakInd].Add(ms1Multi);
                ms1Multi.AddPeak(ms2Peak[ms2PeakInd], peakCorrs[i]);
            }
            return ms1Multi;
        }

        /// <summary>
        /// Returns the MS2 multiplets whose elution profiles correlate with precursor profile pi,
        /// with parallel arrays of correlations and amino acid counts. Cheap filters come first, so
        /// the profile correlation runs only for plausible fragments.
        /// </summary>
        public static int[] GetSilInds(IPeakListLayer pl, int[] parentMultiplets, int c, Multiplet si, int[] aacountsi,
            double m, IPeakListLayer peakListFrag,
            int[] ms2IndToMs1Ind, float[] pi, int mini, double corrThresh,
            out int[][] aacountsOut, out float[] corrsOut, double minMz, AifThresholds thres, float intensMs1,
            float[] ms1Rts, bool avoidParents) {
            List<int> res = new List<int>();
            List<float> corrs = new List<float>();
            List<int[]> aacounts = new List<int[]>();

            for (int i = 0; i < pl.MultipletCount; i++) {
                // Parent multiplets are excluded because they are precursor signal rather than
                // fragments.
                if (avoidParents && Array.BinarySearch(parentMultiplets, i) >= 0) { continue; }
                int c1 = pl.GetMultipletCharge(i);
                // A fragment cannot carry a higher charge than its precursor.
                if (c1 > c) { continue; }
                Multiplet multi = pl.GetMultiplet(i);
                // Candidates whose retention-time range does not overlap the precursor's are
                // skipped.
                if (multi.RetentionTimeMin > si.RetentionTimeMax ||
                    si.RetentionTimeMin > multi.RetentionTimeMax) { continue; }
                int[] aacounts1 = multi.AaCounts;
                bool aacountout = false;
                // If any residue count of the fragment exceeds the precursor's, the candidate is
                // excluded. The loop keeps running after the first excess, but the outcome is the
                // same.
                for (int j = 0; j < aacounts1.Length; j++) {
                    if (aacounts1[j] > aacountsi[j]) {
                        aacountout = true;
                    }
                }
                if (aacountout) { continue; }
                double m1 = pl.GetCalibratedMultipletMass(i);
                // A fragment must be lighter than its precursor; equal mass is rejected too.
                if (m1 >= m) { continue; }
                // The neutral mass becomes m/z: mass 1000 at charge 2 gives 500 + 1.007 ≈ 501.007,
                // which is then compared with minMz.
                double m1H = m1 / c1 + Molecule.massProton;
                if (m1H < minMz) { continue; }
                int argminI1;
                float[] profile1 = GenericPeakListLayer.CalcMultipletProfile(multi, out argminI1,
                    (ind) => peakListFrag.GetIsotopeCluster(ind),
                    (ind) => (GenericPeak)peakListFrag.GetPeak(ind),
                    pl.Intensities);
                // The fragment's start scan is converted to the MS1 scan index, so both profiles
                // start on the same scale before correlation.
                argminI1 = GenericPeakListLayer.Convert(ms2IndToMs1Ind, argminI1);
                float corr = (float)LabelAssembly.Correlate(pi, mini, profile1, argminI1);
                // With thresholds present, a combined check on intensity score, log2 scan width,
                // correlation and log2 intensity ratio replaces the plain correlation cutoff.
                if (thres != null) {
                    float intens = (float)ArrayUtils.Sum(multi.Intensities);
                    float intensScore = IntensityScore(intensMs1, intens);
                    int nscans = GetNscans(multi.RetentionTimeMin, multi.RetentionTimeMax, ms1Rts);
                    float rtlog2 = (float)Math.Log(nscans, 2);
                    // Log2 of fragment over precursor intensity; 250 against 1000 gives -2.
                    float intensRatio = (float)Math.Log(intens / intensMs1, 2);
                    if (thres.IsValid(intensScore, rtlog2, corr, intensRatio)) {
                        res.Add(i);
                        corrs.Add(corr);
                        aacounts.Add(aacounts1);
                    }
                } else {
                    // Without thresholds, only correlations strictly above corrThresh are kept.
                    if (corr > corrThresh) {
                        res.Add(i);
                        corrs.Add(corr);
                        aacounts.Add(aacounts1);
                    }
                }
            }
            // The three outputs stay parallel: position k of each describes the same candidate.
            aacountsOut = aacounts.ToArray();
            corrsOut = corrs.ToArray();
            return res.ToArray();
        }

        /// <summary>
        /// Same search as GetSilInds, but over isotope clusters. It returns cluster indices and
        /// their correlations, and uses the precomputed full retention-time spans for the overlap
        /// test.
        /// </summary>
        public static int[] GetIsoInds(IPeakListLayer pl, int[] parentIsotopeClusters, int c, Multiplet si,
            double m, IPeakListLayer peakListFrag,
            int[] ms2IndToMs1Ind, float[] pi, int mini, double corrThresh,
            float[] isoFullRtMin, float[] isoFullRtMax,
            out float[] corrsOut, double minMz, AifThresholds thres, float intensMs1, float[] ms1Rts,
            bool avoidParents) {
            List<int> res = new List<int>();
            List<float> corrs = new List<float>();
            for (int i = 0; i < pl.IsotopeClusterCount; i++) {
                if (avoidParents && Array.BinarySearch(parentIsotopeClusters, i) >= 0) { continue; }
                IsotopeCluster ic = pl.GetIsotopeCluster(i);
                // Clusters already inside a multiplet are skipped; GetSilInds covers them, so they
                // are not counted twice.
                if (ic.MultipletIndex >= 0) { continue; }
                int c1 = ic.Charge;
                if (c1 > c) continue;
                if (isoFullRtMin[i] > si.RetentionTimeMax ||
                    si.RetentionTimeMin > isoFullRtMax[i]) { continue; }
                double m1 = pl.GetMassEstimate(i);
                if (m1 >= m) { continue; }
                double m1H = m1 / c1 + Molecule.massProton;
                if (m1H < minMz) { continue; }
                int argminI1;
                // Profiles are intensity-normalized before correlation.
                float[] profile1 = LabelAssembly.CalcIsotopeClusterProfile(ic, out argminI1,
                    (ind) => (GenericPeak)peakListFrag.GetPeak(ind), intensityNormalization: true);
                argminI1 = GenericPeakListLayer.Convert(ms2IndToMs1Ind, argminI1);
                float corr = (float)LabelAssembly.Correlate(pi, mini, profile1, argminI1);
                if (thres != null) {
                    float intens = ic.Intensity;
                    float intensScore = IntensityScore(intensMs1, intens);
                    int nscans = GetNscans(ic.RetentionTimeMin, ic.RetentionTimeMax, ms1Rts);
                    float rtlog2 = (float)Math.Log(nscans, 2);
                    float intensRatio = (float)Math.Log(intens / intensMs1, 2);
                    if (thres.IsValid(intensScore, rtlog2, corr, intensRatio)) {
                        res.Add(i);
                        corrs.Add(corr);
                    }
                } else {
                    if (corr > corrThresh) {
                        res.Add(i);
                        corrs.Add(corr);
                    }
                }
            }
            corrsOut = corrs.ToArray();
            return res.ToArray();
        }

        /// <summary>
        /// Same search for lone peaks not in any isotope cluster. Peaks carry no charge here, so
        /// their centre m/z is tested directly.
        /// </summary>
        public static int[] GetPeakInds(IPeakListLayer pl, int[] parentPeaks, Multiplet si, double m,
            int[] ms2IndToMs1Ind, float[] pi, int mini, double corrThresh, out float[] corrsOut,
            double minMz, AifThresholds thres, float intensMs1,
            float[] ms1Rts, bool avoidParents) {
            List<int> res = new List<int>();
            List<float> corrs = new List<float>();

            for (int i = 0; i < pl.Count; i++) {
                if (avoidParents && Array.BinarySearch(parentPeaks, i) >= 0) { continue; }
                // Peaks already in an isotope cluster are skipped; GetIsoInds covers them.
                if (pl.GetIsotopeClusterIndex(i) >= 0) { continue; }
                // The centre m/z is compared with the precursor mass m.
                if (pl.CenterMz[i] >= m) { continue; }
                if (pl.MinTimes[i] > si.RetentionTimeMax ||
                    si.RetentionTimeMin > pl.MaxTimes[i]) { continue; }
                if (pl.CenterMz[i] < minMz) { continue; }
                int argminI1;
                Peak peak = pl.GetPeak(i);
                float[] profile1 = LabelAssembly.CalcPeakProfile(peak, out argminI1, intensityNormalization: true);
                argminI1 = GenericPeakListLayer.Convert(ms2IndToMs1Ind, argminI1);
                float corr = (float)LabelAssembly.Correlate(pi, mini, profile1, argminI1);
                if (thres != null) {
                    float intens = pl.Intensities[i];
                    float intensScore = IntensityScore(intensMs1, intens);
                    int nscans = GetNscans(pl.MinTimes[i], pl.MaxTimes[i], ms1Rts);
                    float rtlog2 = (float)Math.Log(nscans, 2);
                    float intensRatio = (float)Math.Log(intens / intensMs1, 2);
                    if (thres.IsValid(intensScore, rtlog2, corr, intensRatio)) {
                        res.Add(i);
                        corrs.Add(corr);
                    }
                } else {
                    if (corr > corrThresh) {
                        res.Add(i);
                        corrs.Add(corr);
                    }
                }
            }
            corrsOut = corrs.ToArray();
            return res.ToArray();
        }

        /// <summary>
        /// Width in scans of a retention-time range, taking the nearest MS1 scan at each end and
        /// counting inclusively. If rtMin is closest to index 10 and rtMax to index 14, the result
        /// is 5.
        /// </summary>
        private static int GetNscans(float rtMin, float rtMax, float[] rts) {
            int i1 = ArrayUtils.ClosestIndex(rts, rtMin);
            int i2 = ArrayUtils.ClosestIndex(rts, rtMax);
            return i2 - i1 + 1;
        }

        /// <summary>
        /// Log2 of int1·int2/(int1+int2), which the smaller intensity dominates. For 1024 and 1024
        /// this is 512, giving 9. A zero input makes the reciprocal infinite, so the score becomes
        /// negative infinity.
        /// </summary>
        public static float IntensityScore(float int1, float int2) {
            return (float)Math.Log(1d / (1d / int1 + 1d / int2), 2);
        }        
    }
}
