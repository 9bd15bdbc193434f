/*
 * Runs a two-pass peptide identification over all-ion-fragmentation data. TwoStep loads the search
 * database, the modification tables and the maps from MS2 peaks to parent MS1 multiplets, isotope
 * clusters and peaks. A first pass (CollectIdentifications, then CollectInfo) scores every
 * multiplet and greedily accepts forward hits until reverse hits exceed one percent of forward
 * hits. CalcInfo rebuilds each accepted hit, keeps only peaks that match theoretical fragments,
 * and derives FDR thresholds and retention-time prediction data. The second pass (both Process
 * overloads) rescores with those thresholds, greedily assigns hits and writes peak-list files.
 * Each greedy loop shares index-keyed dictionaries that shrink as winners are consumed, and it
 * rescores the neighbours each removal affects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Data.Protein;
using MsLib.Data.Peptide;
using MsLib.Data.ModPep;
using BaseLibS.Util;
using BaseLibS.Param;
using MsLib;
using MaxQuantPLibS.Basic;
using BaseLibS.Graph.Base;
using BaseLibS.Graph;
using BaseLibS.Data;
using BaseLibS.Api;
using MsLib.Data;
using MaxQuantPLibS.Data;
using MaxQuantPLibS;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Search;
using MsLib.Raw;
using Utils;
using MsLib.Util;
using MaxQuantLibS;
using MaxQuantLibS.Data;

namespace MaxQuantPLibS.Aif
{
    public static class TwoStepAif
    {
        /// <summary>
        /// The order is fixed: first-pass identifications, then CalcInfo statistics, then
        /// thresholds, then the final pass, because each step consumes the previous step's result.
        /// specialMods stays empty and reaches only CalcInfo. Dependent modifications are always
        /// null here and travel with false flags.
        /// </summary>
        public static void TwoStep(RawFileLayer rawFile, RunLayer run, int scanOffset, bool singlet, bool useDeltaScore, PeakListLayer pl, GroupParams param, MaxQuantParams mqpar)
        {
            // load data
            // no dependent mods in aif 
            Dictionary<ushort, Modification2> specialMods = new Dictionary<ushort, Modification2>();
            // The FDR level that resInfo.CalculateThresholds turns into the score thresholds used
            // by the final pass.
            double filterThres = mqpar.aifThresholdFdr;
            AndromedaParams sp = param.GetAifSearchEngineParams(false, mqpar);
            // Configures the search parameters for all-ion fragmentation, using the AIF MS/MS
            // tolerance in ppm and the AIF top-x setting.
            sp.SetForAllIonFragmentation(mqpar.aifMsmsTol, "ppm", mqpar.aifTopx, 100);
            string searchFolder = mqpar.GetSearchFolder();
            PeptideListController cont = new PeptideListController(searchFolder);
            ProteinSet proteinSet;
            PeptideSet peptideSet;
            ModifiedPeptideSet modifiedPeptideSet;
            // Fills the protein, peptide and modified-peptide sets from the search folder; all
            // three are shared by both passes.
            cont.GetData(out proteinSet, out peptideSet, out modifiedPeptideSet, sp, 1, searchFolder, BuildType.externalCalculations);
            Modification2[][] lMods = sp.GetLabelModifications2();
            // Null here and passed with a false flag in every call below, so no
            // dependent-modification lookup happens in either pass.
            Modification2[][][] dependentMods = null;

            Modification2[][][] allDependentMods = null;
            // Per-label residue mass shifts derived from the label modifications; they are handed
            // unchanged to every scoring call.
            Dictionary<char, double>[] lmodShifts = sp.GetLmodShifts(lMods);
            Modification[] vmods = Tables.FromStrings(sp.VariableModifications);
            Modification[] multiVmods = Tables.FromStrings(sp.MultiModifications);
            bool hasAddVmods = sp.HasAdditionalVariableModifications;
            Modification[] allVmods = null;
            // allVmods is built only when additional variable modifications exist; otherwise it
            // stays null and travels with hasAddVmods set to false.
            if (hasAddVmods)
            {
                allVmods = ArrayUtils.Concat(vmods, Tables.FromStrings(sp.AdditionalVariableModifications));
            }
            Modification[] fmods = Tables.FromStrings(sp.FixedModifications);
            Dictionary<char, ushort> fmodDic = Modification.ToDictionary(fmods);
            // ushort.MaxValue marks "no terminal fixed modification". It stays in place unless the
            // loop below finds a non-internal fixed modification.
            ushort ntermMod = ushort.MaxValue;
            ushort ctermMod = ushort.MaxValue;

            // Each non-internal fixed modification that is N-terminal sets ntermMod, and every
            // other one sets ctermMod. If two qualify for the same side, the later one in fmods
            // wins.
            foreach (Modification fm in (from fx in fmods where !fx.IsInternal select fx))
            {
                if (fm.IsNterminal)
                {
                    ntermMod = fm.Index;
                }
                else
                {
                    ctermMod = fm.Index;
                }
            }
            char[] aa = AminoAcids.GetSingleLetters(param.GetAllAas());
            // Both caches are bounded by andromedaCacheSize. The same instances go to the first
            // pass and the final pass, so entries filled in the first pass can serve the second.
            Cache<long, DatabasePeptidePair> peptideCache = new Cache<long, DatabasePeptidePair>()
            {
                MaxEntries = mqpar.andromedaCacheSize
            };
            Cache<MassListKey, MassListValue> massListCache = new Cache<MassListKey, MassListValue>()
            {
                MaxEntries = mqpar.andromedaCacheSize
            };
            float[] ms1Rts = run.Ms1Rt;

            // load ms2 extra data
            int[] ms2IndToMs1Ind = rawFile.GetMs2IndToMs1Ind(scanOffset);
            // Two views over the same peak list layer, one for MS1 data and one for MS2 fragment
            // data.
            IPeakListLayer peakList = new PeakListLayerMs1(pl);
            IPeakListLayer peakListFrag = new PeakListLayerMs2(pl);
            // The three parent lookups take the same constant and the same instrument centroid
            // tolerances, so they stay consistent with each other; change them together.
            var parentMultiplets = pl.GetParentMultiplets(peakList, peakListFrag, ms2IndToMs1Ind, 0.55d, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Ms), param.msInstrument.CentroidMatchTolInPpmDefault);
            var parentIsotopeClusters = pl.GetParentIsotopeClusters(peakList, peakListFrag, ms2IndToMs1Ind, 0.55d, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Ms), param.msInstrument.CentroidMatchTolInPpmDefault);
            var parentPeaks = pl.GetParentPeaks(ms2IndToMs1Ind, 0.55d, param.msInstrument.GetCentroidMatchTolDefault(MsDataType.Ms), param.msInstrument.CentroidMatchTolInPpmDefault);
            // Retention-time bounds for each AIF isotope cluster, computed once here and reused by
            // every GetMs1Sil call in both passes.
            var isoAifRtMin = new float[pl.IsotopeClusterCountAif];
            var isoAifRtMax = new float[pl.IsotopeClusterCountAif];
            for (int i = 0; i < pl.IsotopeClusterCountAif; i++)
            {
                pl.CalcIsoFullRtMinMax(i, out isoAifRtMin[i], out isoAifRtMax[i]);
            }

            Enzyme[] enzymes = Tables.ToEnzymes(sp.Enzymes);
            EnzymeMode enzymeMode = sp.EnzymeModeEnum;

            // collect the fixed conflicting modifications
            var fixedMassesDic = MolUtil.GetConflictingModMasses(sp.FixedModifications);
            var fixedMassesAas = fixedMassesDic.Keys.ToArray();
            Array.Sort(fixedMassesAas);
            var fixedMasses = new double[fixedMassesAas.Length];
            for (int i = 0; i < fixedMasses.Length; i++)
            {
                fixedMasses[i] = fixedMassesDic[fixedMassesAas[i]];
            }
            // collect the fixed term mods
            Modification fixedNtermMod;
            Modification fixedCtermMod;
            // Extracts the fixed N- and C-terminal modifications as Modification objects,
            // separately from the ushort indices found above.
            MolUtil.GetTerminalModifications(sp.FixedModifications, out fixedNtermMod, out fixedCtermMod);

            // The first pass uses the looser first-pass correlation threshold. It passes sp both
            // as the main parameters and as the separate scoring parameters (sp2).
            var seqinfo = CollectIdentifications(aa, sp, proteinSet, peptideSet, modifiedPeptideSet, mqpar.aifCorrelationFirstPass,
                mqpar.aifMinMass, singlet, useDeltaScore, pl, mqpar, lMods, false, dependentMods, vmods, fmodDic, sp, ntermMod, ctermMod,
                lmodShifts, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, isoAifRtMin,
                isoAifRtMax, ms1Rts, peptideCache, massListCache, enzymes, enzymeMode, sp.IndependentEnzymes, hasAddVmods, allVmods, false, allDependentMods,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // Rebuilds the accepted hits with the final correlation threshold, so the statistics
            // describe spectra as the final pass will build them.
            var resInfo = CalcInfo(seqinfo, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks,
                ms2IndToMs1Ind, mqpar.aifCorrelation, isoAifRtMin, isoAifRtMax, mqpar.aifMinMass, ms1Rts, aa, mqpar, fmodDic, sp, fixedMasses,
                fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            // Converts the collected intensity, correlation and retention-time statistics into
            // thresholds at the configured FDR.
            var thres = resInfo.CalculateThresholds(filterThres);
            // The final pass rescores all multiplets from scratch with the thresholds and writes
            // the output files.
            Process(aa, sp, proteinSet, peptideSet, modifiedPeptideSet, mqpar.aifCorrelation, run, mqpar.aifMinMass, singlet, useDeltaScore, pl, mqpar,
                thres, lMods, false, dependentMods, vmods, fmodDic, sp, ntermMod, ctermMod, lmodShifts, peakList,
                peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, isoAifRtMin, isoAifRtMax, ms1Rts,
                peptideCache, massListCache, enzymes, enzymeMode, sp.IndependentEnzymes, hasAddVmods, allVmods, false, allDependentMods,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        }

        /// <summary>
        /// seqinfo is indexed by multiplet index, and a null sequence marks a multiplet that the
        /// first pass did not accept. Each accepted multiplet is rebuilt from the peak list without
        /// thresholds. Its sequence, modifications and retention time feed the retention-time
        /// predictor. Its spectrum is cut down to peaks matching theoretical fragments before the
        /// intensities, correlations and fragment lengths are recorded.
        /// </summary>
        private static AifInfo CalcInfo(AifSequenceInfo seqinfo, bool singlet, PeakListLayer pl, IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks,
            int[] ms2IndToMs1Ind, double corrThresh, float[] isoAifRtMin, float[] isoAifRtMax, double minMz, float[] ms1Rts, char[] aa, MaxQuantParams ap,
            IDictionary<char, ushort> fmods, AndromedaParams sp, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod,
            Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods)
        {
            // Local, fresh dictionaries that every GetMs1Sil call in this loop shares; they are
            // separate from those used in the first pass.
            Dictionary<int, AifMs2Multi> ms2sils = new Dictionary<int, AifMs2Multi>();
            Dictionary<int, AifMs2IsoPeak> ms2iso = new Dictionary<int, AifMs2IsoPeak>();
            Dictionary<int, AifMs2IsoPeak> ms2peaks = new Dictionary<int, AifMs2IsoPeak>();
            var res = new AifInfo();
            var rtPredictDataCollector = new RtPredictDataCollector(sp.VariableModifications);
            for (int i = 0; i < seqinfo.Count; i++)
            {
                var sequence = seqinfo.Sequences[i];
                if (sequence == null)
                {
                    continue;
                }
                var mods = seqinfo.Mods[i];
                var ms1Sil = IterativeAif.GetMs1Sil(i, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks,
                    ms2IndToMs1Ind, corrThresh, isoAifRtMin, isoAifRtMax, ms2sils, ms2iso, ms2peaks, minMz, null, ms1Rts);
                rtPredictDataCollector.Add(sequence, mods, ms1Sil.RetentionTime);
                var spectrum = ms1Sil.GetSpectrum(aa, ap, singlet);
                // Returns the indices of spectrum peaks lying within tolerance of a theoretical
                // fragment. Extract then keeps only those peaks, so unexplained peaks never enter
                // the statistics.
                int[] matches = GetMatches(fmods, sequence, sp, mods, ms1Sil.Charge, ap, spectrum.Masses, fixedMasses, fixedMassesAas, fixedNtermMod,
                    fixedCtermMod, specialMods);
                spectrum = spectrum.Extract(matches);
                res.Add(spectrum.Intensities, spectrum.Corrs, spectrum.FragmentLengths, ms1Sil.Intensity);
            }
            // Added after the loop so the predictor sees every accepted sequence at once.
            res.AddRtPrediction(rtPredictDataCollector);
            return res;
        }

        /// <summary>
        /// Builds the theoretical fragment masses of the sequence under its fixed, variable and
        /// terminal modifications at the given charge. For each observed mass it takes the closest
        /// theoretical mass and keeps the observed index on a match. The result is in ascending
        /// spectrum order.
        /// </summary>
        private static int[] GetMatches(IDictionary<char, ushort> fmods, string sequence, AndromedaParams sp, PeptideModificationState varMods,
            int charge, MaxQuantParams ap, IList<double> specMasses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods)
        {
            var fragType = FragmentationType.FromName(sp.FragType);
            // Tolerance is in ppm and scales with mass. For example, 20 ppm at mass 1000
            // corresponds to 0.02.
            Tolerance tol = new Tolerance(ap.aifMsmsTol, Unit.Ppm);
            PeptideModificationInfo pi = new PeptideModificationInfo(sequence, fmods);
            PeakAnnotation[] annot;
            short[] queIsotopeLabel, queModPosToPepPos, queModPos;
            var queryMasses = fragType.GetQueryMasses(sequence, null, null, null, null, pi, varMods, charge,
                out annot, out queIsotopeLabel, false, out queModPosToPepPos, out queModPos, true, true, true, true, true, true,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            // Sorted ascending before ArrayUtils.ClosestIndex is applied to it; annotations are
            // not needed here, so their order is discarded.
            Array.Sort(queryMasses);

            var matches = new List<int>();
            for (int i = 0; i < specMasses.Count; i++)
            {
                // Only the single nearest theoretical mass is tested, so each observed peak is
                // counted at most once, however many fragments lie nearby.
                int queIndex = ArrayUtils.ClosestIndex(queryMasses, specMasses[i]);
                if (tol.Matches(specMasses[i], queryMasses[queIndex]))
                {
                    matches.Add(i);
                }
            }
            return matches.ToArray();
        }

        /// <summary>
        /// Builds and scores one AifMs1Multi per multiplet with no thresholds and no retention-time
        /// prediction data. It passes true where the final pass passes false. It then hands
        /// everything to CollectInfo for greedy selection.
        /// </summary>
        private static AifSequenceInfo CollectIdentifications(char[] aa, AndromedaParams sp, ProteinSet proteinSet, PeptideSet peptideSet,
            ModifiedPeptideSet modifiedPeptideSet, double corrThresh, double minMz, bool singlet, bool useDeltaScore, PeakListLayer pl, MaxQuantParams ap,
            Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods,
            AndromedaParams sp2, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks,
            int[] ms2IndToMs1Ind, float[] isoAifRtMin, float[] isoAifRtMax, float[] ms1Rts, Cache<long, DatabasePeptidePair> peptideCache,
            Cache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
            bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Keyed by multiplet index. These dictionaries are filled here and then shrunk by
            // CollectInfo as hits are consumed.
            var ms1Sils = new Dictionary<int, AifMs1Multi>();
            var ms2Sils = new Dictionary<int, AifMs2Multi>();
            var ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
            var ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();
            for (int i = 0; i < pl.MultipletCount; i++)
            {
                var ms1Sil = IterativeAif.GetMs1Sil(i, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks,
                    ms2IndToMs1Ind, corrThresh, isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, null, ms1Rts);
                ms1Sil.CalcScore(proteinSet, peptideSet, modifiedPeptideSet, aa, ap, singlet, sp2,
                    lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache,
                    massListCache, enzymes, enzymeMode, independentEnzymes, true, hasAddVmods, allVmods, hasAllDependentMods,
                    allDependentMods, null, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, sp.ConnectedScore0, sp.ConnectedScore1,
                    sp.ConnectedScore2, sp.CacheBinInds, sp.EtdIncludeB);
                ms1Sils.Add(i, ms1Sil);
            }
            return CollectInfo(proteinSet, peptideSet, modifiedPeptideSet, singlet, aa, ap, sp, sp2, lMods, hasDependentMods,
                dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, useDeltaScore, ms1Sils, ms2Sils,
                ms2Isos, ms2Peaks, enzymes, enzymeMode, independentEnzymes, hasAddVmods,
                allVmods, hasAllDependentMods, allDependentMods, sp.ConnectedScore0, sp.ConnectedScore1, sp.ConnectedScore2, sp.EtdIncludeB, sp.TopxWindow);
        }

        /// <summary>
        /// Greedily takes the best remaining multiplet (by delta score when useDeltaScore is set),
        /// strips conflicting assignments via Remove, and records it if a forward hit survives. It
        /// frees its MS1 and MS2 entries and rescores the multiplets that Remove listed. It stops
        /// early once reverse hits pass one percent of forward hits.
        /// </summary>
        private static AifSequenceInfo CollectInfo(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet, bool singlet, char[] aa, MaxQuantParams ap, AndromedaParams sp,
                         AndromedaParams sp2, Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
                          Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache,
                         Cache<MassListKey, MassListValue> massListCache, bool useDeltaScore, IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils, IDictionary<int, AifMs2IsoPeak> ms2Isos,
                        IDictionary<int, AifMs2IsoPeak> ms2Peaks,
                        Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
                        bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            // collect the fixed conflicting modifications
            var fixedMassesDic = MolUtil.GetConflictingModMasses(sp.FixedModifications);
            var fixedMassesAas = fixedMassesDic.Keys.ToArray();
            Array.Sort(fixedMassesAas);
            var fixedMasses = new double[fixedMassesAas.Length];
            for (int i = 0; i < fixedMasses.Length; i++)
            {
                fixedMasses[i] = fixedMassesDic[fixedMassesAas[i]];
            }
            // collect the fixed term mods
            Modification fixedNtermMod;
            Modification fixedCtermMod;
            MolUtil.GetTerminalModifications(sp.FixedModifications, out fixedNtermMod, out fixedCtermMod);

            // Sized by the initial multiplet count, so results can be stored at their multiplet
            // index.
            AifSequenceInfo res = new AifSequenceInfo(ms1Sils.Count);
            bool[] processed = new bool[ms1Sils.Count];
            int n = 0;
            int m = 0;
            for (int i = 0; i < processed.Length; i++)
            {
                // processed keeps GetBestInd2 from returning the same index twice; the loop runs
                // at most once per initial multiplet.
                int ind = IterativeAif.GetBestInd2(ms1Sils, processed, useDeltaScore);
                processed[ind] = true;
                AifMs1Multi silac = ms1Sils[ind];
                HashSet<int> reCalculate = new HashSet<int>();
                if (silac.Count > 0)
                {
                    // Removes hits that conflict with already consumed data and fills reCalculate
                    // with the indices of multiplets whose scores must be recomputed.
                    silac.Remove(reCalculate, peptideSet, aa, ap, singlet, sp,
                        lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                        enzymes, enzymeMode, independentEnzymes, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
                    if (silac.Count > 0)
                    {
                        if (silac.IsReverse)
                        {
                            m++;
                        }
                        else
                        {
                            n++;
                        }
                        // stop once the reverse hits exceed one percent of the forward hits
                        if (((double)m) * 100.0 > (double)n)
                        {
                            break;
                        }
                        // Reverse hits count toward the stopping rule but are never stored as
                        // identifications.
                        if (!silac.IsReverse)
                        {
                            res.Add(silac.Index, silac.Sequence, silac.Modifications);
                        }
                    }
                }
                // Consumed MS1 and MS2 entries leave the shared dictionaries so that later picks
                // and rescoring cannot reuse them. This must happen before Dispose, while the Ms2
                // key sets are still read.
                ms1Sils.Remove(silac.Index);
                foreach (AifMs2Multi ms2 in silac.Ms2Sil.Keys)
                {
                    ms2Sils.Remove(ms2.Index);
                }
                foreach (AifMs2IsoPeak ms2 in silac.Ms2Iso.Keys)
                {
                    ms2Isos.Remove(ms2.Index);
                }
                foreach (AifMs2IsoPeak ms2 in silac.Ms2Peak.Keys)
                {
                    ms2Peaks.Remove(ms2.Index);
                }
                silac.Dispose();
                // Each index in reCalculate must still be present in ms1Sils, because it is looked
                // up directly; rescoring uses the same first-pass settings as the initial scoring.
                foreach (int rind in reCalculate)
                {
                    ms1Sils[rind].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap, singlet, sp2,
                         lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache,
                         massListCache, enzymes, enzymeMode, independentEnzymes, true, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                         null, fixedMasses,  fixedMassesAas,  fixedNtermMod,  fixedCtermMod, sp.ConnectedScore0, sp.ConnectedScore1, sp.ConnectedScore2, sp.CacheBinInds, sp.EtdIncludeB);

                }
            }
            return res;
        }

        /// <summary>
        /// Opens the text and binary peak-list outputs and scores every multiplet with the
        /// thresholds and retention-time prediction data. It runs the greedy writer, then closes
        /// the files and publishes the parent assignments and MS/MS data to the peak list and run.
        /// Finally it rewrites the text file sorted by mass.
        /// </summary>
        private static void Process(char[] aa, AndromedaParams sp, ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, double corrThresh,
            RunLayer run, double minMz, bool singlet, bool useDeltaScore, PeakListLayer pl, MaxQuantParams ap, AifThresholds thres,
            Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, AndromedaParams sp2, ushort ntermMod, ushort ctermMod,
            Dictionary<char, double>[] lmodShifts, IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks,
            int[] ms2IndToMs1Ind, float[] isoAifRtMin, float[] isoAifRtMax, float[] ms1Rts,
            Cache<long, DatabasePeptidePair> peptideCache, Cache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes,
            EnzymeMode enzymeMode, bool independentEnzymes, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var evPath = pl.basePath + Suffix.fullApl;
            var paramPath = pl.basePath + Suffix.fullApar;
            var bytesFName = pl.basePath + Suffix.fullAplBin;
            var indexFName = pl.basePath + Suffix.fullAplInd;
            StreamWriter writer = new StreamWriter(evPath);
            var writerBinary = FileUtils.GetBinaryWriter(bytesFName);
            // One file pointer per multiplet, filled while hits are written and later handed to
            // MsmsDataAif together with the binary file name.
            long[] filePointers = new long[pl.MultipletCount];
            int[] aifParentMultipletInds = new int[pl.PeakCountAif];
            // -1 marks an AIF peak with no parent multiplet; silac.Process fills in the indices
            // for peaks it assigns.
            for (int i = 0; i < aifParentMultipletInds.Length; i++)
            {
                aifParentMultipletInds[i] = -1;
            }

            var ms1Sils = new Dictionary<int, AifMs1Multi>();
            var ms2Sils = new Dictionary<int, AifMs2Multi>();
            var ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
            var ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();
            for (int i = 0; i < pl.MultipletCount; i++)
            {
                var ms1Sil = IterativeAif.GetMs1Sil(i, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks,
                    ms2IndToMs1Ind, corrThresh, isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, thres, ms1Rts);
                ms1Sil.CalcScore(proteinSet, peptideSet, modifiedPeptideSet, aa, ap, singlet, sp2,
                    lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache,
                    massListCache, enzymes, enzymeMode, independentEnzymes, false, hasAddVmods, allVmods, hasAllDependentMods,
                    allDependentMods, thres.rtPredictData, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, sp.ConnectedScore0, sp.ConnectedScore1,
                    sp.ConnectedScore2, sp.CacheBinInds, sp.EtdIncludeB);
                ms1Sils.Add(i, ms1Sil);
            }
            // The greedy writer works on these same dictionaries, so they shrink as hits are
            // written.
            Process(proteinSet, peptideSet, modifiedPeptideSet, pl, aifParentMultipletInds, singlet, run, writer, writerBinary, filePointers, aa, ap,
                sp, sp2, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache,
                massListCache, useDeltaScore, ms1Sils, ms2Sils, ms2Isos, ms2Peaks, hasAddVmods,
                allVmods, hasAllDependentMods, allDependentMods, thres, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // Both writers are closed before the text file is sorted and replaced below, so the
            // sort reads complete data.
            writerBinary.Close();
            writer.Close();
            pl.AifParentMultipletInds = aifParentMultipletInds;
            pl.WriteAifParent();
            run.MsmsDataAif = new MsmsDataAif(bytesFName, indexFName, filePointers);
            sp.Write(paramPath);

            // sort and rewrite apl file
            AplParser.SortByMass(evPath, evPath + "_");
            File.Delete(evPath);
            File.Move(evPath + "_", evPath);
        }

        /// <summary>
        /// This is the same greedy selection as CollectInfo, minus the reverse-hit counting and the
        /// early stop. Every multiplet with a hit left after Remove is passed to silac.Process
        /// along with its index, the shared writers, the file pointers and the parent array.
        /// Rescoring here uses the thresholds and the prediction data.
        /// </summary>
        private static void Process(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet, PeakListLayer pl, int[] aifParentMultipletInds,
            bool singlet, RunLayer run, TextWriter writer, BinaryWriter writerBinary, long[] filePointers, char[] aa, MaxQuantParams ap, AndromedaParams sp,
            AndromedaParams sp2, Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods,
            ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache,
            Cache<MassListKey, MassListValue> massListCache, bool useDeltaScore, IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils,
            IDictionary<int, AifMs2IsoPeak> ms2Isos, IDictionary<int, AifMs2IsoPeak> ms2Peaks, bool hasAddVmods, Modification[] allVmods,
            bool hasAllDependentMods, Modification2[][][] allDependentMods, AifThresholds thres, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Rebuilt from sp instead of being passed in, and used both for Remove and for
            // rescoring.
            Enzyme[] enzymes = Tables.ToEnzymes(sp.Enzymes);
            EnzymeMode enzymeMode = sp.EnzymeModeEnum;
            bool[] processed = new bool[ms1Sils.Count];
            for (int i = 0; i < processed.Length; i++)
            {
                int ind = IterativeAif.GetBestInd2(ms1Sils, processed, useDeltaScore);
                processed[ind] = true;
                AifMs1Multi silac = ms1Sils[ind];
                HashSet<int> reCalculate = new HashSet<int>();
                if (silac.Count > 0)
                {
                    silac.Remove(reCalculate, peptideSet, aa, ap, singlet, sp,
                        lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                        enzymes, enzymeMode, sp.IndependentEnzymes, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, sp.ConnectedScore0, sp.ConnectedScore1, sp.ConnectedScore2, sp.EtdIncludeB, sp.TopxWindow);
                    if (silac.Count > 0)
                    {
                        // Writes the hit's spectra to the text and binary outputs, storing its
                        // position in filePointers and its parent index in aifParentMultipletInds.
                        silac.Process(aa, pl, ind, aifParentMultipletInds, singlet, ap, run, writer, writerBinary, filePointers, useDeltaScore);
                    }
                }
                // As in CollectInfo, consumed MS1 and MS2 entries are removed before Dispose, and
                // only afterwards are the listed neighbours rescored against the reduced data.
                ms1Sils.Remove(silac.Index);
                foreach (AifMs2Multi ms2 in silac.Ms2Sil.Keys)
                {
                    ms2Sils.Remove(ms2.Index);
                }
                foreach (AifMs2IsoPeak ms2 in silac.Ms2Iso.Keys)
                {
                    ms2Isos.Remove(ms2.Index);
                }
                foreach (AifMs2IsoPeak ms2 in silac.Ms2Peak.Keys)
                {
                    ms2Peaks.Remove(ms2.Index);
                }
                silac.Dispose();
                foreach (int rind in reCalculate)
                {
                    ms1Sils[rind].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap, singlet, sp2,
                         lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache,
                         massListCache, enzymes, enzymeMode, sp.IndependentEnzymes, false, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                         thres.rtPredictData, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, sp.ConnectedScore0, sp.ConnectedScore1, sp.ConnectedScore2, sp.CacheBinInds, sp.EtdIncludeB);
                }
            }
        }
    }
}
