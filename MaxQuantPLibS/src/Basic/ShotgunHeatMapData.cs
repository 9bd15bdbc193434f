/*
 * Serves heat-map, chromatogram, peak-outline and MS/MS spectrum data for a set of runs, where
 * each run stands for one raw file. Runs are kept in an ordered list, and their positions are the
 * file indices used by every index-based member. Analysis results come from a CombinedData object
 * built from a "combined" folder, and table, evidence and peptide queries are passed through to
 * it. Optional parameters are read from that folder and supply per-file settings, with defaults
 * when they are absent. Grid and chromatogram values are computed by worker objects; before a new
 * worker starts, any earlier one for the same slot is aborted. AddRun must come before index
 * lookups, and InitCombinedData or LoadCombinedFolder before the CombinedData pass-throughs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Ms;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantLibS.Graph;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Table;
using MsLib.Search;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num.Vector;
using MaxQuantPLibS.Work;
using MsLib.Analyzer;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Raw;
using BaseLibS.Parse.Uniprot;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Data.RunTypes;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Sites;

namespace MaxQuantPLibS.Basic {
    /// <summary>
    /// Pairs per-run raw-file and peak-list layers with combined-folder results to implement both
    /// the heat-map data contract and the shotgun-specific queries.
    /// </summary>
    public class ShotgunHeatMapData : HeatMapData, IShotgunHeatMapData {
        /// <summary>
        /// Set by InitCombinedData, LoadCombinedFolder or LoadCombinedData and null until one of
        /// them runs, so members that dereference it without ?. throw until then.
        /// </summary>
        public CombinedData CombinedData { get; private set; }

        /// <summary>
        /// The position of a run in this list is the fileIndex, runIndex or selectedFileIndex used
        /// everywhere else, so the order of AddRun calls fixes the indices.
        /// </summary>
        public readonly List<Run> runs = new List<Run>();

        /// <summary>
        /// Held for the whole of GetValues, so the abort, replace, compute and close steps on
        /// gridValues run one call at a time; GetValuesAt does not take it.
        /// </summary>
        private readonly object locker = new object();

        /// <summary>
        /// Assigned only in InitCombinedData; while it is null, the per-file getters below fall
        /// back to defaults (IMS step 0, not BoxCar, resolution 30000, both flags false).
        /// </summary>
        private MaxQuantParams mqpar;

        /// <summary>
        /// Computes one run's intensity grid. Step sizes are the zoom span divided by the pixel
        /// count, e.g. X 400..1400 over width 500 gives a step of 2 per column. The rectangle's Y
        /// parameters are passed before its X parameters. The worker is keyed by runIndex, so a new
        /// request for the same run cancels the previous one.
        /// </summary>
        public override double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin,
            double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int runIndex,
            bool positive,
            int iresolution, VisibleData visibleData, double imsIndMin, double imsIndMax, double resolution,
            bool dotNetCore, int diaIndex) {
            // The stored entry may be null, hence the ?. call; the key is removed so that the Add
            // below does not meet a duplicate key.
            if (gridValuesMulti.ContainsKey(runIndex)) {
                gridValuesMulti[runIndex]?.Abort();
                gridValuesMulti.Remove(runIndex);
            }
            var run = GetRun(runIndex);
            var rawFileLayer = run.GetLayer(positive).RawFileLayer;
            // The count of MS1 resolution values comes from the run's raw-file layer for the
            // chosen polarity, and the three Neucode arguments come from the per-file parameters.
            var dispat = new GridValues(run.RawFilePath, zoomYMin, (zoomYMax - zoomYMin) / height, height, zoomXMin,
                (zoomXMax - zoomXMin) / width, width, blur, visibleData, positive, iresolution,
                rawFileLayer.Ms1ResolutionValues.Length, recalMasses, recalTimes, readCentroids, random, imsIndMin,
                imsIndMax, resolution, NeucodeInSilicoLowRes(runIndex), NeucodeResolution(runIndex),
                NeucodeResolutionInMda(runIndex), dotNetCore, diaIndex);
            try {
                // The worker is registered before it starts, so a later call for this run can find
                // it and abort it.
                gridValuesMulti.Add(runIndex, dispat);
                dispat.Start();
                // Any exception from Add, Start or GetValues is swallowed and the caller receives
                // null instead of a grid.
                return dispat.GetValues();
            }
            catch (Exception) {
                return null;
            }
            finally {
                // TryClose runs on both the success and the exception path; the dictionary entry
                // stays in place until the next request for this run removes it.
                dispat.TryClose();
            }
        }

        /// <summary>
        /// Same computation as GetValuesAt, but keyed by calcInd, a caller-chosen slot that may
        /// hold any run, and serialized by locker. Abort is called without ?., so entries in
        /// gridValues are expected to be non-null.
        /// </summary>
        public override double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin,
            double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int calcInd,
            int selectedFileIndex, bool positive, int iresolution, VisibleData visibleData, double imsIndMin,
            double imsIndMax, double resolution, bool dotNetCore, int diaIndex) {
            lock (locker) {
                if (gridValues.ContainsKey(calcInd)) {
                    gridValues[calcInd].Abort();
                    gridValues.Remove(calcInd);
                }
                var run = GetRun(selectedFileIndex);
                var rawFileLayer = run.GetLayer(positive).RawFileLayer;
                var dispat = new GridValues(run.RawFilePath, zoomYMin, (zoomYMax - zoomYMin) / height, height,
                    zoomXMin,
                    (zoomXMax - zoomXMin) / width, width, blur, visibleData, positive, iresolution,
                    rawFileLayer.Ms1ResolutionValues.Length, recalMasses, recalTimes, readCentroids, random,
                    imsIndMin, imsIndMax, resolution, NeucodeInSilicoLowRes(selectedFileIndex),
                    NeucodeResolution(selectedFileIndex), NeucodeResolutionInMda(selectedFileIndex), dotNetCore,
                    diaIndex);
                try {
                    gridValues.Add(calcInd, dispat);
                    dispat.Start();
                    return dispat.GetValues();
                }
                catch (Exception) {
                    return null;
                }
                finally {
                    dispat.TryClose();
                }
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances; it records the folder last loaded through
        /// LoadCombinedFolder or LoadCombinedData, and LoadCombinedData compares against it.
        /// </summary>
        private static string combinedPath;
        /// <summary>
        /// Builds a binned chromatogram from the mass traces that GetMassTraces yields for the
        /// view. The bin width is (maxTime - minTime) / bins, e.g. 0..60 with 120 bins gives 0.5.
        /// Only one worker is kept per instance, and starting a new one aborts the old one. Unlike
        /// the grid path, the worker is not closed here and stays referenced after it finishes.
        /// </summary>
        public override double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime,
            double maxTime, int bins, int selectedFileIndex, bool positive, VisibleData visibleData,
            double imsIndMin, double imsIndMax, double resolution, bool dotNetCore) {
            if (massTraceValues != null) {
                massTraceValues.Abort();
                massTraceValues = null;
            }
            var dispat = new MassTraceValues(GetRawFilePath(selectedFileIndex), minTime,
                (maxTime - minTime) / bins, bins,
                GetMassTraces(visibleData).ToArray(), blur, visibleData, positive,
                recalTimes, readCentroids, random, imsIndMin, imsIndMax, resolution, dotNetCore);
            // Exceptions from Start or GetValues yield null; massTraceValues still points at the
            // failed worker, so the next call aborts it.
            try {
                massTraceValues = dispat;
                dispat.Start();
                return dispat.GetValues();
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Indexes the list directly, so unlike GetRun it throws on an empty list instead of
        /// returning null.
        /// </summary>
        public override RawFile GetRawFile(int fileIndex) {
            return runs[fileIndex].RawFile;
        }
        /// <summary>
        /// Peak outlines are painted for every view, filtered by the show mode; MS/MS markers are
        /// added only in the ms view. IMS bounds are rounded with Math.Round's default to-even rule
        /// (12.5 becomes 12, 13.5 becomes 14), and -1 stays -1, which PaintPeaks reads as "no IMS
        /// window" in the ms view.
        /// </summary>
        public override Bitmap2 PaintSpecifics(Bitmap2 bitmap, int width, int height, double zoomXMin,
            double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses,
            int fileIndex, int lineWidth, bool positive, int iresolution, VisibleData visibleData, double imsIndMin,
            double imsIndMax, double resolution, int diaInd) {
            PaintPeaks(bitmap, width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes,
                recalMasses, fileIndex, lineWidth, positive, iresolution, visibleData, (int)Math.Round(imsIndMin),
                (int)Math.Round(imsIndMax), resolution, GetImsStep(fileIndex), IsBoxCar(fileIndex),
                NeucodeInSilicoLowRes(fileIndex), NeucodeResolution(fileIndex), NeucodeResolutionInMda(fileIndex), diaInd);
            if (visibleData == VisibleData.ms) {
                PaintMsms(bitmap, width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes,
                    fileIndex, positive, 0);
            }
            return bitmap;
        }

        /// <summary>
        /// Acts only on the first call that has file names: once mqpar is set, or when the list is
        /// empty, it returns null and changes nothing. The folder is "combined" beside the first
        /// file, e.g. /data/a.raw gives /data/combined. The first name must contain a directory
        /// separator, because LastIndexOf returns -1 otherwise and Substring then throws.
        /// </summary>
        public override string InitCombinedData(IList<string> fileNames) {
            string combinedFolder = null;
            if (mqpar == null && fileNames.Any()) {
                var fileOne = fileNames.First();
                combinedFolder = fileOne.Substring(0, fileOne.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) + Path.DirectorySeparatorChar + "combined";
                var cdata = new CombinedData(combinedFolder);
                CombinedData = cdata;
                // mqpar is read from the newly built CombinedData, so HasParams and the per-file
                // getters change from defaults to real values at this point.
                mqpar = cdata.GetMqParams();
            }
            return combinedFolder;
        }

        /// <summary>
        /// GetRun returns null for an empty list, so this is false before the first AddRun.
        /// </summary>
        public override bool IsInitialized() {
            return GetRun(0) != null;
        }

        /// <summary>
        /// Appends a run, so its index equals the run count before the call.
        /// </summary>
        public override void AddRun(string path) {
            var run = new Run(path);
            runs.Add(run);
        }

        /// <summary>
        /// The name must match a run's RawFileName exactly; for an unknown name GetRun returns
        /// null, and reading RawFile from it throws.
        /// </summary>
        public override RawFile GetRawFile(string filename) {
            return GetRun(filename).RawFile;
        }

        /// <summary>
        /// Yields null when there are no runs or the run has no layer for this polarity.
        /// </summary>
        protected override RawFileLayer GetRawFileLayer(int fileIndex, bool positive) {
            return GetRun(fileIndex)?.GetLayer(positive)?.RawFileLayer;
        }

        /// <summary>
        /// Returns the RT calibration as paired x and y sample arrays taken from the peak-list
        /// layer of file i.
        /// </summary>
        public override Tuple<double[], double[]> GetRtCalibrationFunction(int i, bool positive) {
            var peakList = GetPeakListLayer(i, positive);
            peakList.GetRtCalibrationFunction(out var x, out var y);
            return new Tuple<double[], double[]>(x, y);
        }

        /// <summary>
        /// This and the pass-through properties below read CombinedData directly and need it
        /// loaded.
        /// </summary>
        public override LabelFreeQuantResult[] LabelFreeResult => CombinedData.LabelFreeResult;

        public override int GetImsStep(int index) {
            // Per-file IMS step from the file's group parameters, or 0 when no parameters are
            // loaded.
            return mqpar?.GetGroupParamsForFile(index).timsStep ?? 0;
        }

        public override bool IsBoxCar(int index) {
            // True only when parameters are loaded and the file's group has the BoxCar LC-MS run
            // type.
            return mqpar != null && Equals(mqpar.GetGroupParamsForFile(index).lcmsRunType, LcmsRunTypes.boxCar);
        }

        public override bool NeucodeInSilicoLowRes(int index) {
            return mqpar?.GetGroupParamsForFile(index).neucodeInSilicoLowRes ?? false;
        }

        public override double NeucodeResolution(int index) {
            // Falls back to a resolution of 30000 when no parameters are loaded.
            return mqpar?.GetGroupParamsForFile(index).neucodeResolution ?? 30000;
        }

        public override bool NeucodeResolutionInMda(int index) {
            return mqpar?.GetGroupParamsForFile(index).neucodeResolutionInMda ?? false;
        }

        public override string GetRawFileName(int index) {
            return GetRun(index).RawFileName;
        }

        public override string GetRawFilePath(int index) {
            return GetRun(index).RawFilePath;
        }

        /// <summary>
        /// True when a run exists at this index and has a layer for the requested polarity.
        /// </summary>
        public override bool IsProcessed1(int fileIndex, bool positive) {
            return GetRunLayer(fileIndex, positive) != null;
        }

        /// <summary>
        /// Converts raw RT to calibrated RT with the run's peak-list layer; GetDecalibratedRt below
        /// converts the other way. Both throw if the layer is absent.
        /// </summary>
        public override double GetCalibratedRtFromRt(double time, int fileIndex, bool positive) {
            return GetPeakListLayer(fileIndex, positive).GetCalibratedRtFromRt(time);
        }

        public override double GetDecalibratedRt(double time, int fileIndex, bool positive) {
            return GetPeakListLayer(fileIndex, positive).GetDecalibratedRt(time);
        }

        /// <summary>
        /// True only after InitCombinedData has loaded parameters; LoadCombinedFolder does not set
        /// them.
        /// </summary>
        public override bool HasParams => mqpar != null;

        public override BasicParams BasicParams => mqpar;

        public override bool HasGeneNames => CombinedData.HasGeneNames;

        public override bool HasProteinNames => CombinedData.HasProteinNames;


        public override byte MaxMultiplicity => CombinedData.MaxMultiplicity;

        public override int TotalMaxCharge => CombinedData.TotalMaxCharge;

        public override EquatableArray<string>[] AllEnzymes => CombinedData.AllEnzymes;

        public override char[] AllAas => CombinedData.AllAas;

        public override string[] AllVarMods => CombinedData.AllVarMods;

        public override bool HasMsms => CombinedData.HasMsms;

        public override bool HasTims => CombinedData.HasTims;

        public override bool IsCustomQuantification => CombinedData.IsCustomQuantification;


        /// <summary>
        /// Also false when no CombinedData is loaded, because GetMsmsHit uses ?. and returns null.
        /// </summary>
        public override bool MsmsFound(int fileIndex, int scanNumber) {
            return GetMsmsHit(fileIndex, scanNumber) != null;
        }

        /// <summary>
        /// Returns the m/z values to trace for one evidence. Multiplet evidence uses measured peaks
        /// from every cluster, isotope evidence uses measured peaks plus label shifts, and
        /// MS/MS-only evidence uses theoretical masses plus label shifts. Any other evidence type
        /// returns null. mqpar and CombinedData are both dereferenced without a null check.
        /// </summary>
        public IList<double> CalcMzTracesForEvidence(int evidenceId, int fileIndex, bool positive) {
            var pll = GetPeakListLayer(fileIndex, positive);
            var evidence = CombinedData.GetEvidenceAt(evidenceId);
            var par = mqpar.GetGroupParamsForFile(fileIndex);
            IList<double> mzs;
            if (evidence is MultipletEvidence) {
                mzs = CalcMzTracesMulti((MultipletEvidence)evidence, pll);
            }
            else if (evidence is IsotopeEvidence) {
                mzs = CalcMzTracesIso((IsotopeEvidence)evidence, CombinedData, pll, par.GetLabels());
            }
            else if (evidence is PeakMsmsEvidence) {
                mzs = CalcMzTracesPeak(par.GetLabels(), evidence, CombinedData, par.fixedModifications);
            }
            else return null;
            return mzs;
        }

        /// <summary>
        /// Builds two theoretical traces, the monoisotopic m/z and the m/z one 13C-12C step higher,
        /// then repeats them for each label state. Here m/z = (M + modification delta) / z + proton
        /// mass, e.g. M 1000 with delta 16 at z 2 gives 508 + proton mass. This requires a best
        /// MS/MS hit, whose first multiplet index is read without a null check.
        /// </summary>
        private static IList<double> CalcMzTracesPeak(IList<string[]> labels, AbstractEvidence evidence,
            IProteinQuantData cdata, string[] fixedMods) {
            var mod = cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
            var pep = cdata.GetPeptideAt(mod.PeptideId);
            var seq = pep.Sequence;
            var charge = evidence.Charge;

            var mr = (AminoAcids.CalcMonoisotopicMass(pep.Sequence, fixedMods) + mod.DeltaMass) / charge +
                     Molecule.massProton;
            var mzs = new List<double>
            {
                mr,
                mr + Molecule.c13C12Diff / charge
            };
            var msms = evidence.GetBestPepMsmsHit();
            var mult = msms.MultipletIndexArray[0];

            // With fewer than two label states there is nothing to shift, so only the two
            // unlabeled traces are returned.
            int nstate = labels.Count;
            if (nstate < 2) {
                return mzs;
            }
            // Per state, labelMasses sums the deltas of non-internal labels, which are added once
            // per peptide. labelMassDiffs holds the per-residue delta of each internal label, and
            // NaN marks the entries already folded into labelMasses.
            var labelMasses = new double[nstate];
            var labelMassDiffs = new double[nstate][];
            for (int i = 0; i < nstate; i++) {
                labelMasses[i] = 0;
                labelMassDiffs[i] = new double[labels[i].Length];
                for (int j = 0; j < labels[i].Length; j++) {
                    var label = labels[i][j];
                    var modification = Tables.Modifications[label];
                    if (modification.IsInternal) {
                        labelMassDiffs[i][j] = modification.DeltaMass;
                    }
                    else {
                        labelMassDiffs[i][j] = double.NaN;
                        labelMasses[i] += modification.DeltaMass;
                    }
                }
            }

            // Each state's shift is its fixed label mass plus, for every label tied to an amino
            // acid, that label's per-residue delta times the residue count in the sequence. For
            // example, a delta of 8 on K in a sequence with two K adds 16.
            var deltas = new double[nstate];
            for (int nst = 0; nst < nstate; nst++) {
                deltas[nst] = labelMasses[nst];
                for (int j = 0; j < labels[nst].Length; j++) {
                    var label = labels[nst][j];
                    var aa = LabelModification.GetAminoAcidFromLabel(label);
                    if (aa != null) {
                        var letter = aa.Letter;
                        var n = ReQuantification.GetAaCount(letter, seq);
                        deltas[nst] += labelMassDiffs[nst][j] * n;
                    }
                }
            }

            // Each state's shift divided by the charge is added to both traces. For deltas {0, 8}
            // at charge 2 the output is m, m+i, m+4, m+i+4, where i is the isotope step. A
            // negative multiplet index stops the loop after the first state.
            var list = new List<double>();
            foreach (var delta in deltas) {
                foreach (var mz in mzs) {
                    list.Add(delta / charge + mz);
                }
                if (mult < 0) break;
            }

            return list;
        }

        /// <summary>
        /// Starts from the measured centroid m/z of each peak in the evidence's isotope cluster.
        /// Those values are returned unchanged when there is no best hit, when its first multiplet
        /// index is negative, or when there are fewer than two label states. Otherwise the
        /// per-state deltas are computed as in CalcMzTracesPeak and the values are expanded by
        /// them.
        /// </summary>
        private static IList<double> CalcMzTracesIso(IsotopeEvidence evidence,
            IProteinQuantData cdata, PeakListLayer pll, IList<string[]> labels) {
            int isotopeId = evidence.IsotopeId;
            int charge = evidence.Charge;
            var isotopeCluster = pll.GetIsotopeCluster(isotopeId);
            var list = new List<double>();
            foreach (int memberId in isotopeCluster.Members) {
                Peak peak = pll.GetPeak(memberId);
                double mz = peak.MzCentroidAvg;
                list.Add(mz);
            }
            var msms = evidence.GetBestPepMsmsHit();
            if (msms == null) {
                return list;
            }
            var mult = msms.MultipletIndexArray[0];
            if (mult < 0) {
                return list;
            }
            int nstate = labels.Count;
            if (nstate < 2) {
                return list;
            }
            var labelMasses = new double[nstate];
            var labelMassDiffs = new double[nstate][];
            for (int i = 0; i < nstate; i++) {
                labelMasses[i] = 0;
                labelMassDiffs[i] = new double[labels[i].Length];
                for (int j = 0; j < labels[i].Length; j++) {
                    var label = labels[i][j];
                    var modification = Tables.Modifications[label];
                    if (modification.IsInternal) {
                        labelMassDiffs[i][j] = modification.DeltaMass;
                    }
                    else {
                        labelMassDiffs[i][j] = double.NaN;
                        labelMasses[i] += modification.DeltaMass;
                    }
                }
            }
            var mod = cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
            var pep = cdata.GetPeptideAt(mod.PeptideId);
            var seq = pep.Sequence;
            var deltas = new double[nstate];
            for (int nst = 0; nst < nstate; nst++) {
                deltas[nst] = labelMasses[nst];
                for (int j = 0; j < labels[nst].Length; j++) {
                    var label = labels[nst][j];
                    var aa = LabelModification.GetAminoAcidFromLabel(label);
                    if (aa != null) {
                        var letter = aa.Letter;
                        var n = ReQuantification.GetAaCount(letter, seq);
                        deltas[nst] += labelMassDiffs[nst][j] * n;
                    }
                }
            }

            // The shifts for this multiplet index come from CalcDeltasForNplets. Every shift
            // divided by the charge is added to every cluster m/z, so the output is grouped shift
            // by shift, each group holding the full cluster.
            var mzs = ReQuantification.CalcDeltasForNplets(mult, deltas);
            var list2 = new List<double>();
            foreach (var mz in mzs) {
                foreach (var mz1 in list) {
                    list2.Add(mz / charge + mz1);
                }
            }
            return list2;
        }

        /// <summary>
        /// No label arithmetic is needed here, because the multiplet already links the detected
        /// clusters of all states. This returns every peak's centroid m/z, cluster by cluster in
        /// the order given by IsotopeClusterIndices.
        /// </summary>
        private static IList<double> CalcMzTracesMulti(MultipletEvidence evidence, PeakListLayer pll) {
            int multipletId = evidence.MultipletId;
            var multiplet = pll.GetMultiplet(multipletId);
            var list = new List<double>();
            foreach (var memberId in multiplet.IsotopeClusterIndices) {
                var cluster = pll.GetIsotopeCluster(memberId);
                foreach (int id in cluster.Members) {
                    Peak peak = pll.GetPeak(id);
                    double mz = peak.MzCentroidAvg;
                    list.Add(mz);
                }
            }
            return list;
        }

        /// <summary>
        /// The lookups from here down to GetEvidenceAt pass straight through to CombinedData and
        /// need it loaded.
        /// </summary>
        public ProteinGroup GetProteinGroupAt(int id) {
            return CombinedData.GetProteinGroupAt(id);
        }

        public string GetPeptideSequenceAt(int pepId) {
            return CombinedData.GetPeptideSequenceAt(pepId);
        }

        public bool PeptideIsUniqueGroup(int pepId) {
            return CombinedData.PeptideIsUniqueGroup(pepId);
        }

        public bool PeptideIsUniqueProtein(int pepId) {
            return CombinedData.PeptideIsUniqueProtein(pepId);
        }

        public Site GetSiteAt(int sid, int i) {
            return CombinedData.GetSiteAt(sid, i);
        }

        public BasicParams GetMqParams() {
            return CombinedData.GetMqParams();
        }

        public FeatureType[] GetAllFeatureTypes() {
            return CombinedData.GetAllFeatureTypes();
        }

        public AbstractEvidence GetEvidenceAt(int index) {
            return CombinedData.GetEvidenceAt(index);
        }

        /// <summary>
        /// Returns null instead of throwing when no CombinedData is loaded.
        /// </summary>
        public override string[] GetInternalModifications() {
            return CombinedData?.GetInternalModifications();
        }

        /// <summary>
        /// Always replaces CombinedData and updates the static combinedPath, so a later
        /// LoadCombinedData for the same folder reuses this object. mqpar is left unchanged.
        /// </summary>
        public override void LoadCombinedFolder(string combinedFolder) {
            combinedPath = combinedFolder;
            CombinedData = new CombinedData(combinedPath);
        }

        /// <summary>
        /// The row and count accessors from here on pass through to CombinedData; valid row indices
        /// for each table run below its matching count.
        /// </summary>
        public object[] GetProteinGroupTableRow(long row) {
            return CombinedData.GetProteinGroupTableRow(row);
        }

        public long GetProteinGroupTableCount() {
            return CombinedData.GetProteinGroupTableCount();
        }

        public object[] GetMsScansTableRow(long row) {
            return CombinedData.GetMsScansTableRow(row);
        }

        public object[] GetMsmsTableRow(long row) {
            return CombinedData.GetMsmsTableRow(row);
        }

        public object[] GetSummaryTableRow(long row) {
            return CombinedData.GetSummaryTableRow(row);
        }

        public object[] GetMzRangeTableRow(long row) {
            return CombinedData.GetMzRangeTableRow(row);
        }

        public object[] GetAllPeptideTableRow(long row) {
            return CombinedData.GetAllPeptideTableRow(row);
        }

        public object[] GetAllPeptideTimsTableRow(long row) {
            return CombinedData.GetAllPeptideTimsTableRow(row);
        }

        public object[] GetEvidenceTableRow(long row) {
            return CombinedData.GetEvidenceTableRow(row);
        }

        public object[] GetLibraryMatchTableRow(long row) {
            return CombinedData.GetLibraryMatchTableRow(row);
        }

        public object[] GetMatchedFeaturesTableRow(long row) {
            return CombinedData.GetMatchedFeaturesTableRow(row);
        }

        public object[] GetModifiedPeptideTableRow(long row) {
            return CombinedData.GetModifiedPeptideTableRow(row);
        }

        public object[] GetMs3ScansTableRow(long row) {
            return CombinedData.GetMs3ScansTableRow(row);
        }

        public object[] GetMsmsScansTableRow(long row) {
            return CombinedData.GetMsmsScansTableRow(row);
        }

        public object[] GetPasefMsmsScansTableRow(long row) {
            return CombinedData.GetPasefMsmsScansTableRow(row);
        }

        public object[] GetAccumulatedPasefMsmsScansTableRow(long row) {
            return CombinedData.GetAccumulatedPasefMsmsScansTableRow(row);
        }

        public object[] GetPeptideTableRow(long row) {
            return CombinedData.GetPeptideTableRow(row);
        }

        public object[] GetParametersTableRow(long row) {
            return CombinedData.GetParametersTableRow(row);
        }

        public long GetAllPeptideTimsTableCount() {
            return CombinedData.GetAllPeptideTimsTableCount();
        }

        public long GetEvidenceTableCount() {
            return CombinedData.GetEvidenceTableCount();
        }

        public long GetLibraryMatchTableCount() {
            return CombinedData.GetLibraryMatchTableCount();
        }

        public long GetMatchedFeaturesTableCount() {
            return CombinedData.GetMatchedFeaturesTableCount();
        }

        public long GetModifiedPeptideTableCount() {
            return CombinedData.GetModifiedPeptideTableCount();
        }

        public long GetPeptideTableCount() {
            return CombinedData.GetPeptideTableCount();
        }

        public long GetParametersTableCount() {
            return CombinedData.GetParametersTableCount();
        }

        public long GetSummaryTableCount() {
            return CombinedData.GetSummaryTableCount();
        }

        public long GetMsmsTableCount() {
            return CombinedData.GetMsmsTableCount();
        }

        /// <summary>
        /// The site table is chosen by imod; the row accessor also takes the modification name, but
        /// the count needs only imod.
        /// </summary>
        public object[] GetSiteTableRow(long row, string modName, int imod) {
            return CombinedData.GetSiteTableRow(row, modName, imod);
        }

        public long GetSiteTableCount(int imod) {
            return CombinedData.GetSiteCount(imod);
        }

        public long GetMzRangeTableCount() {
            return CombinedData.GetMzRangeTableCount();
        }

        public long GetAllPeptideTableCount() {
            return CombinedData.GetAllPeptideTableCount();
        }

        public long GetMs3ScansTableCount() {
            return CombinedData.GetMs3ScansTableCount();
        }

        public long GetMsmsScansTableCount() {
            return CombinedData.GetMsmsScansTableCount();
        }

        public long GetPasefMsmsScansTableCount() {
            return CombinedData.GetPasefMsmsScansTableCount();
        }

        public long GetAccumulatedPasefMsmsScansTableCount() {
            return CombinedData.GetAccumulatedPasefMsmsScansTableCount();
        }

        public long GetMsScansTableCount() {
            return CombinedData.GetMsScansTableCount();
        }

        /// <summary>
        /// Overlays peak outlines for the visible rectangle. The source layers are chosen by view.
        /// The ms view without an IMS window uses the run's peak list, wrapped for Neucode when
        /// iresolution &gt; 0. The ms view with a window, and the im view, open a TIMS peak list
        /// from a fresh Run. The dia view restricts the run's peak list to window diaInd. Peaks are
        /// then filtered by show mode and colored by color mode.
        /// </summary>
        private void PaintPeaks(Bitmap2 b, int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin,
            double zoomYMax, bool recalTimes, bool recalMasses, int fileIndex, int lineWidth, bool positive,
            int iresolution, VisibleData visibleData, int imsIndMin, int imsIndMax, double resolution, int imsStep,
            bool isBoxCar,
            bool neucodeInSilicoLowRes, double neucodeResolution, bool neucodeResolutionInMda, int diaInd) {
            if (GetShowPeakMode(visibleData) == ShowPeakMode.none) {
                return;
            }
            IRecalibrationData recalibrationData;
            IPeakListLayer peakList;
            IRawLayer rawFile;
            var rawFileLayer = GetRawFileLayer(fileIndex, positive);
            // The count of MS1 resolution values is passed to GridValues.GetRawFileLayer, so the
            // raw layer matches the one used to build the grid.
            var resCount = rawFileLayer.Ms1ResolutionValues.Length;
            int[] isotopeClusterIndices;
            switch (visibleData) {
                case VisibleData.ms:
                    // Only when both bounds are negative is there no IMS window; if just one is
                    // negative, the TIMS window branch is taken.
                    if (imsIndMin < 0 && imsIndMax < 0) {
                        var peakListLayer = GetPeakListLayer(fileIndex, positive);
                        recalibrationData = peakListLayer;
                        // Without a peak-list layer there is nothing to outline, so the method
                        // returns before drawing anything.
                        if (peakListLayer == null) {
                            return;
                        }
                        // The calibration is read only when missing, so it is loaded once per
                        // layer and reused on later paints.
                        if (peakListLayer.MzDependentCalibration == null) {
                            peakListLayer.ReadCalibration();
                        }
                        peakList = iresolution > 0
                            ? (IPeakListLayer)new PeakListLayerMs1Neucode(peakListLayer)
                            : new PeakListLayerMs1(peakListLayer);
                        rawFile = GridValues.GetRawFileLayer(rawFileLayer, iresolution, resCount, isBoxCar,
                            neucodeInSilicoLowRes, neucodeResolution, neucodeResolutionInMda);
                    }
                    else {
                        // This branch and the im branch dereference mqpar, so they need parameters
                        // loaded; each paint opens a new Run and TIMS peak list from the layer's
                        // base path.
                        var rawFilePath = mqpar.RawFilePath(fileIndex);
                        var run = new Run(rawFilePath);
                        var layer = run.GetLayer(positive);
                        string path = layer.BasePath;
                        var peakListLayer = new PeakListLayerTims(path);
                        recalibrationData = peakListLayer;
                        if (peakListLayer.MzDependentCalibration == null) {
                            peakListLayer.ReadCalibration();
                        }
                        // Both the raw layer and the peak list are restricted to the IMS index
                        // window and the m/z zoom range, and the peak list also receives the RT
                        // range and MS1 scan mapping.
                        rawFile = new RawLayerMs1TimsWindowSummedFrames(rawFileLayer, imsIndMin, imsIndMax, resolution, zoomXMin, zoomXMax);
                        peakList = new PeakListLayerMs1TimsWindowSummedFrames(peakListLayer, imsIndMin, imsIndMax,
                            imsStep,
                            resolution, zoomXMin, zoomXMax, zoomYMin, zoomYMax, rawFileLayer.Ms1Rt,
                            rawFileLayer.Ms1ScanNumbers);
                    }

                    break;
                case VisibleData.im:
                    var rawFilePath1 = mqpar.RawFilePath(fileIndex);
                    var run1 = new Run(rawFilePath1);
                    var layer1 = run1.GetLayer(positive);
                    string path1 = layer1.BasePath;
                    var peakListLayer1 = new PeakListLayerTims(path1);
                    recalibrationData = peakListLayer1;
                    if (peakListLayer1.MzDependentCalibration == null) {
                        peakListLayer1.ReadCalibration();
                    }
                    // Only timsStep is taken from these group parameters.
                    var gp = mqpar.GetGroupParamsForFile(fileIndex);
                    rawFile = new RawLayerMs1Im(rawFileLayer, imsIndMin, imsIndMax, resolution, zoomXMin, zoomXMax);
                    peakList = new PeakListLayerMs1Im(peakListLayer1, imsIndMin, imsIndMax, resolution, zoomXMin,
                        zoomXMax, zoomYMin, zoomYMax, rawFileLayer.Ms1Rt, rawFileLayer.Ms1ScanNumbers, gp.timsStep);
                    break;
                case VisibleData.dia:
                    var peakListLayer2 = GetPeakListLayer(fileIndex, positive);
                    recalibrationData = peakListLayer2;
                    if (peakListLayer2 == null) {
                        return;
                    }
                    if (peakListLayer2.MzDependentCalibration == null) {
                        peakListLayer2.ReadCalibration();
                    }
                    // diaInd must be a valid index into the DIA MS2 index array, because it
                    // selects both the raw MS2 layer and the peak-list window.
                    var indices = rawFileLayer.GetDiaMs2Indices();
                    peakList = new PeakListLayerMs2Dia(peakListLayer2, diaInd);
                    rawFile = new RawLayerMs2(rawFileLayer, indices[diaInd]);
                    break;
                default:
                    // Views other than ms, im and dia are not handled.
                    throw new Exception("Never get here.");
            }

            // Each index returned here is passed to GetPeak and GetIsotopeClusterIndex, so it
            // identifies a peak in the chosen layer.
            isotopeClusterIndices = peakList.GetPeaksInRectangle(zoomXMin, zoomXMax, zoomYMin,
                zoomYMax, recalTimes);

            if (isotopeClusterIndices.Length == 0) {
                return;
            }

            // Maps a multiplet index to its charge; multiplets missing from the map are treated as
            // having no charge.
            var multipletChargePairs = peakList.GetMultiplet2ChargePair();
            foreach (var isotopeClusterIndex in isotopeClusterIndices) {
                var peak = peakList.GetPeak(isotopeClusterIndex);
                if (peak == null) {
                    continue;
                }
                // -1 serves as "not assigned" at each level: a peak may have no cluster, a cluster
                // no multiplet, and a multiplet no charge. Each level is looked up only when the
                // level above it is set.
                var icIndex = peakList.GetIsotopeClusterIndex(isotopeClusterIndex);
                var customInd = peakList.GetCustomPeakColorIndex(isotopeClusterIndex);
                var mult = -1;
                if (icIndex != -1) {
                    var isotopeCluster = peakList.GetIsotopeCluster(icIndex);
                    mult = isotopeCluster.MultipletIndex;
                }
                var charge = -1;
                if (mult != -1) {
                    if (multipletChargePairs.ContainsKey(mult)) {
                        charge = multipletChargePairs[mult];
                    }
                }
                // The evidence mode keeps only peaks in a multiplet, ms2 only peaks in a cluster,
                // and charge only peaks with a known multiplet charge; any other mode keeps all
                // peaks.
                if (GetShowPeakMode(visibleData) == ShowPeakMode.evidence && mult == -1) continue;
                if (GetShowPeakMode(visibleData) == ShowPeakMode.ms2 && icIndex == -1) continue;
                if (GetShowPeakMode(visibleData) == ShowPeakMode.charge && charge == -1) continue;
                Color2 color;
                // Missing assignments are drawn light gray. In custom mode, a negative custom
                // index falls back to the peak's own index for the color.
                switch (GetPeakColorMode(visibleData)) {
                    case PeakColorMode.Cluster:
                        color = icIndex == -1
                            ? Color2.LightGray
                            : GraphUtil.GetPredefinedColor(icIndex);
                        break;
                    case PeakColorMode.Multiplet:
                        color = mult == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(mult);
                        break;
                    case PeakColorMode.custom:
                        color = GraphUtil.GetPredefinedColor(customInd < 0 ? isotopeClusterIndex : customInd);
                        break;
                    case PeakColorMode.Charge:
                        color = icIndex == -1
                            ? Color2.LightGray
                            : GraphUtil.GetPredefinedColor(peakList.GetIsotopeCluster(icIndex).Charge);
                        break;
                    case PeakColorMode.MultipletCharge:
                        color = charge == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(charge);
                        break;
                    default:
                        throw new Exception("Unknown case.");
                }
                PaintPeak(b, peak, color, peakList, rawFile, recalTimes, recalMasses, width, height, recalibrationData,
                    zoomXMin, zoomXMax, zoomYMin, zoomYMax, lineWidth);
            }
        }

        /// <summary>
        /// Draws one peak as a stack of per-scan boxes. Each box spans the scan's min to max m/z
        /// horizontally and its time span vertically, with a center line at the center m/z. A top
        /// edge is drawn only on the first scan and a bottom edge only on the last. Lines join the
        /// previous drawn scan's bottom to this scan's top for the center, min and max positions.
        /// </summary>
        private static void PaintPeak(Bitmap2 b, Peak peak, Color2 color, IPeakListLayer peakList,
            IRawLayer rawFile, bool calibratedRt, bool calibratedMz, int width,
            int height, IRecalibrationData pl, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax,
            int peakLineWidth) {
            int lastx = -1, lastxmin = -1, lastxmax = -1, ylasttop = -1;
            for (int j = 0; j < peak.Count; j++) {
                double mzc, mzmin, mzmax;
                // Calibrated m/z is used only when it is requested and a calibration is present;
                // otherwise the raw m/z values are drawn.
                if (calibratedMz && pl.MzDependentCalibration != null) {
                    mzc = peak.GetCenterMzCalib(j, pl.MzDependentCalibration, pl.MassRecalibrationInPpm);
                    mzmin = peak.GetMinMzCalib(j, pl.MzDependentCalibration, pl.MassRecalibrationInPpm);
                    mzmax = peak.GetMaxMzCalib(j, pl.MzDependentCalibration, pl.MassRecalibrationInPpm);
                }
                else {
                    mzc = peak.GetCenterMz(j);
                    mzmin = peak.GetMinMz(j);
                    mzmax = peak.GetMaxMz(j);
                }
                var x = ModelToViewX(mzc, width, zoomXMin, zoomXMax);
                var xmin = ModelToViewX(mzmin, width, zoomXMin, zoomXMax);
                var xmax = ModelToViewX(mzmax, width, zoomXMin, zoomXMax);
                var scanIndex = peak.GetScanIndex(j);
                // The vertical extent comes from the raw layer's time span for the scan, given as
                // a start and end pair, and is converted to calibrated RT when requested.
                var rawTimeSpan = rawFile.GetTimeSpan(scanIndex);
                var rtmin = rawTimeSpan[0];
                var rtmax = rawTimeSpan[1];
                if (calibratedRt) {
                    rtmin = peakList.GetCalibratedRtFromRt(rtmin);
                    rtmax = peakList.GetCalibratedRtFromRt(rtmax);
                }
                // Scans lying wholly above or below the zoom range are skipped. The last-drawn
                // positions are kept, so the next drawn scan still connects to the last drawn one.
                if (rtmax <= zoomYMin || rtmin >= zoomYMax) continue;
                var yvaltop = ModelToViewY(rtmin, height, zoomYMin, zoomYMax);
                var yvalbottom = ModelToViewY(rtmax, height, zoomYMin, zoomYMax);
                if (j == 0) { b.DrawLine(color, xmin, yvaltop, xmax, yvaltop, false, peakLineWidth); }
                if (j == peak.Count - 1) {
                    b.DrawLine(color, xmin, yvalbottom, xmax, yvalbottom, false, peakLineWidth);
                }
                if (lastx != -1) {
                    b.DrawLine(color, lastx, ylasttop, x, yvaltop, true, peakLineWidth);
                    b.DrawLine(color, lastxmin, ylasttop, xmin, yvaltop, false, peakLineWidth);
                    b.DrawLine(color, lastxmax, ylasttop, xmax, yvaltop, false, peakLineWidth);
                }
                b.DrawLine(color, x, yvaltop, x, yvalbottom, true, peakLineWidth);
                b.DrawLine(color, xmin, yvaltop, xmin, yvalbottom, false, peakLineWidth);
                b.DrawLine(color, xmax, yvaltop, xmax, yvalbottom, false, peakLineWidth);
                // ylasttop holds this scan's bottom y, which is where the next scan's connecting
                // lines start.
                ylasttop = yvalbottom;
                lastx = x;
                lastxmin = xmin;
                lastxmax = xmax;
            }
        }

        /// <summary>
        /// Returns null when no CombinedData is loaded.
        /// </summary>
        private MsmsHit GetMsmsHit(int rawFileIndex, int scanNumber) {
            return CombinedData?.GetMsmsHit(rawFileIndex, scanNumber);
        }

        /// <summary>
        /// Returns null only for an empty list; on a non-empty list an out-of-range index throws.
        /// </summary>
        private Run GetRun(int index) {
            return runs.Count == 0 ? null : runs[index];
        }

        /// <summary>
        /// Returns the first run whose RawFileName equals the name with ordinal, case-sensitive
        /// comparison, or null if there is none.
        /// </summary>
        private Run GetRun(string filename) {
            return runs.FirstOrDefault(run => run.RawFileName.Equals(filename));
        }

        private PeakListLayer GetPeakListLayer(int fileIndex, bool positive) {
            return GetRun(fileIndex)?.GetLayer(positive)?.PeakListLayer;
        }

        public RunLayer GetRunLayer(int index, bool positive) {
            return GetRun(index)?.GetLayer(positive);
        }

        /// <summary>
        /// With TIMS data, MS2 entries are counted from the run layer's MS/MS data; otherwise from
        /// the raw file's MS2 scan count.
        /// </summary>
        public override int GetMs2Count(int index, bool positive) {
            return HasTims ? GetRunLayer(index, positive).MsmsData.Count : GetRawFileLayer(index, positive).Ms2Count;
        }

        public override int GetMs2ScanNumber(int index, bool positive,
            int ind) {
            // With TIMS data, the selection index is used as the scan number directly; otherwise
            // it is mapped through the raw file's MS2 scan numbers.
            return HasTims ? ind : GetRawFileLayer(index, positive).Ms2ScanNumbers[ind];
        }

        /// <summary>
        /// Assembles spectrum, metadata and peptide hits for one selected MS2 entry. The combined
        /// folder is taken from the first run's directory, not the selected file's, and
        /// LoadCombinedData may replace CombinedData. Reading the spectrum and looking up each hit
        /// are done separately, with failures swallowed, so partial information is returned.
        /// </summary>
        public override SpectrumInfo ProvideMs2Data(int fileIndex, bool positive, int selected) {
            var scanNumber = GetMs2ScanNumber(fileIndex, positive, selected);
            var rlay = GetRunLayer(fileIndex, positive);
            var rawFile = rlay.RawFileLayer;
            var msmsData = rlay.MsmsData;
            string rawFilePath = GetRawFilePath(fileIndex);
            string referenceRawFilePath = GetRawFilePath(0);
            var parentDir = Path.GetDirectoryName(referenceRawFilePath);
            // GetDirectoryName yields null for a root path, and then no spectrum information is
            // returned.
            if (parentDir == null) {
                return null;
            }
            string combinedFolder = Path.Combine(parentDir, "combined");
            var cdata = LoadCombinedData(combinedFolder);
            var par = cdata.GetMqParams();
            var spectrumInfo = new SpectrumInfo { ScanNumber = scanNumber };
            try {
                spectrumInfo.spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
            }
            catch (Exception) {
                // ignored
            }

            GetRawData(rawFile, spectrumInfo);
            // Without parameters, fragment settings stay unset and the fixed modifications fall
            // back to an empty array.
            if (par != null) {
                spectrumInfo.FragmentSpectrumSettings =
                    par.GetFragmentSpectrumSettings(spectrumInfo.MassAnalyzer.ToString());
            }
            spectrumInfo.RawFileName = Path.GetFileNameWithoutExtension(rawFilePath);
            spectrumInfo.RawFilePath = rawFilePath;
            spectrumInfo.CombinedPath = combinedFolder;

            if (par != null) {
                var gp = par.GetGroupParamsForFile(fileIndex);
                spectrumInfo.FixedModifications = gp.fixedModifications;
            }
            else {
                spectrumInfo.FixedModifications = new string[0];
            }
            try {
                // par may be null here; any failure in the lookup or the conversion leaves MainHit
                // unset instead of aborting.
                var hit1 = cdata.GetMsmsHit(par, spectrumInfo.RawFileName, spectrumInfo.ScanNumber);
                var gp = par.GetGroupParamsForFile(fileIndex);
                var hit2 = AddToSpectra(cdata, hit1, gp);
                if (hit2 != null) {
                    spectrumInfo.MainHit = hit2;
                }
            }
            catch (Exception) {
                // ignored
            }
            try {
                var hit1 = cdata.GetSecondMsmsHit(par, spectrumInfo.RawFileName, spectrumInfo.ScanNumber);
                var gp = par.GetGroupParamsForFile(fileIndex);
                var hit2 = AddToSpectra(cdata, hit1, gp);
                if (hit2 != null) {
                    spectrumInfo.SecondPeptideHit = hit2;
                }
            }
            catch (Exception) {
                // ignored
            }
            // Forces a full garbage collection before every return.
            GC.Collect();
            return spectrumInfo;
        }

        public override void ClearTables() {
            CombinedData?.ClearRowReaders();
        }

        public override void ReadFileInfo() {
            CombinedData?.ReadFileInfo();
        }


        /// <summary>
        /// Fills the mass analyzer and fragmentation type by mapping the scan number to an MS2
        /// index in the layer; on any failure both keep their previous values. Without a layer, it
        /// opens the positive layer of the spectrum's raw file path instead.
        /// </summary>
        public static void GetRawData(RawFileLayer rawFile, SpectrumInfo spectrumInfo) {
            if (rawFile == null) {
                GetRawData(spectrumInfo);
            }
            else {
                try {
                    var spectrumIndex = rawFile.GetMs2IndexFromScanNumber(spectrumInfo.ScanNumber);
                    spectrumInfo.MassAnalyzer =
                        MsmsMassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(spectrumIndex));
                    spectrumInfo.FragmentationType =
                        FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(spectrumIndex));
                }
                catch (Exception) {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Opens a new Run for the spectrum's file, reads only its positive layer, and disposes
        /// that raw layer once the metadata is read.
        /// </summary>
        private static void GetRawData(SpectrumInfo spectrumInfo) {
            if (spectrumInfo != null) {
                var run = new Run(spectrumInfo.RawFilePath);
                var rawFile = run.GetPosLayer().RawFileLayer;
                GetRawData(rawFile, spectrumInfo);
                rawFile.Dispose();
            }
        }

        /// <summary>
        /// Caches CombinedData by folder. For example, a first call with "A" builds it, another "A"
        /// reuses it, and "B" rebuilds it. combinedPath is static, so the comparison is against the
        /// folder most recently recorded by any instance.
        /// </summary>
        private CombinedData LoadCombinedData(string combinedFolder) {
            if (string.IsNullOrEmpty(combinedPath) || combinedPath != combinedFolder) {
                combinedPath = combinedFolder;
                CombinedData = null;
            }
            return CombinedData ?? (CombinedData = new CombinedData(combinedPath));
        }

        /// <summary>
        /// Returns null for a null hit; otherwise it builds a peptide hit from the hit's peptide
        /// sequence. Protein IDs, protein names and gene names are added on a best-effort basis and
        /// stay unset if any lookup throws.
        /// </summary>
        private static PeptideHit AddToSpectra(CombinedData cdata, MsmsHit hit, GroupParams gp) {
            if (hit != null) {
                var pep = cdata.GetPeptide(hit);
                var peptideHit = new PeptideHit(pep.Sequence, hit, gp.fixedModifications);
                try {
                    peptideHit.ProteinIDs = PeptideTable.GetProteinIds(pep, cdata);
                    peptideHit.ProteinNames = PeptideTable.GetProteinNames(pep, cdata);
                    peptideHit.GeneNames = PeptideTable.GetGeneNames(pep, cdata);
                }
                catch (Exception) {
                }
                return peptideHit;
            }
            return null;
        }
    }
}
