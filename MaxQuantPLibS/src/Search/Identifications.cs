using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Matching;
using MsLib;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using MaxQuantPLibS.Reporter;

namespace MaxQuantPLibS.Search {
    /// <summary>
    /// The search engine identifications of one run and query type, one row per MS/MS scan:
    /// the scan number, the candidate peptides best-first, the fixed modifications of the query
    /// (ushort index arrays held as object) and whether the top candidate is a forward hit. Rows
    /// are sorted by scan number with one row per scan. Data are read from the file on first use.
    /// </summary>
    public class Identifications {
        private string filePath;
        private QueryType type;
        private int[] scanNumbers;
        private AndromedaPeptide[][] peptides;
        private object[] fixedModifications;
        private bool[] isHighestScoringCorrect;

        public Identifications(string filePath) {
            this.filePath = filePath ?? throw new Exception("Attempt to construct Identifications with null FilePath.");
        }

        /// <summary>
        /// Rows without candidates are dropped, the candidates of each row are ordered by
        /// descending score and several queries of one scan keep the best-scoring one.
        /// </summary>
        public Identifications(IList<AndromedaQueryStandard> queries, string filePath, QueryType type) : this(filePath) {
            this.type = type;
            int[] scans = new int[queries.Count];
            for (int i = 0; i < scans.Length; i++) {
                scans[i] = queries[i].ScanNum;
            }
            int[] order = ArrayUtils.Order(scans);
            scans = ArrayUtils.SubArray(scans, order);
            queries = ArrayUtils.SubArray(queries, order);
            AndromedaPeptide[][] peps = new AndromedaPeptide[queries.Count][];
            object[] fixMods = new object[queries.Count];
            for (int i = 0; i < queries.Count; i++) {
                peps[i] = SortByScore(((AndromedaQuery) queries[i]).GetPeptides());
                fixMods[i] = queries[i].FixedMods;
            }
            List<int> valid = new List<int>();
            for (int i = 0; i < peps.Length; i++) {
                if (peps[i].Length != 0) {
                    valid.Add(i);
                }
            }
            int[] inds = valid.ToArray();
            Reduce(ArrayUtils.SubArray(scans, inds), ArrayUtils.SubArray(peps, inds), ArrayUtils.SubArray(fixMods, inds),
                new bool[inds.Length]);
        }

        private static AndromedaPeptide[] SortByScore(AndromedaPeptide[] p) {
            double[] negScores = new double[p.Length];
            for (int i = 0; i < p.Length; i++) {
                negScores[i] = -p[i].Score;
            }
            return ArrayUtils.SubArray(p, ArrayUtils.Order(negScores));
        }

        public int Count {
            get {
                if (scanNumbers == null) {
                    Read();
                }
                return scanNumbers.Length;
            }
        }

        public int[] ScanNumbers {
            get {
                if (scanNumbers == null) {
                    Read();
                }
                return scanNumbers;
            }
        }

        public object[] FixedModifications {
            get {
                if (fixedModifications == null) {
                    Read();
                }
                return fixedModifications;
            }
        }

        public bool[] HighestScoringCorrect {
            get {
                if (isHighestScoringCorrect == null) {
                    Read();
                }
                return isHighestScoringCorrect;
            }
        }

        public AndromedaPeptide[] GetPeptidesAt(int index) {
            if (peptides == null) {
                Read();
            }
            return peptides[index];
        }

        /// <summary>
        /// The row of a scan number, or -1 when the scan has no identification.
        /// </summary>
        public int GetIndexByScanNumber(int scanNumber) {
            int ind = Array.BinarySearch(ScanNumbers, scanNumber);
            return ind < 0 ? -1 : ind;
        }

        /// <summary>
        /// The candidates of a scan best-first, or null when the scan has no identification.
        /// </summary>
        public AndromedaPeptide[] GetPeptidesByScanNumber(int scanNumber) {
            int ind = GetIndexByScanNumber(scanNumber);
            return ind < 0 ? null : GetPeptidesAt(ind);
        }

        public AndromedaPeptide GetBestAndromedaPeptide(int index) {
            return GetPeptidesAt(index)[0];
        }

        public double GetHighestScore(int index) {
            return GetPeptidesAt(index)[0].Score;
        }

        public string GetBestSequence(int index) {
            return GetPeptidesAt(index)[0].Peptide1.Sequence;
        }

        public double GetDeltaScore(int index) {
            AndromedaPeptide[] p = GetPeptidesAt(index);
            return CalcDeltaScore(p, p[0].Peptide1.Sequence, p[0].Score);
        }

        /// <summary>
        /// The score minus the score of the best candidate with another sequence; the score
        /// itself when there is none.
        /// </summary>
        public static double CalcDeltaScore(IList<AndromedaPeptide> p, string sequence, double score) {
            for (int i = 1; i < p.Count; i++) {
                if (!p[i].Peptide1.Sequence.Equals(sequence)) {
                    return score - p[i].Score;
                }
            }
            return score;
        }

        public bool IsHighestScoringCorrect(int index) {
            return HighestScoringCorrect[index];
        }

        public ModificationKey GetMods(int index) {
            return new ModificationKey(GetPeptidesAt(index)[0]);
        }

        public double GetSecondDimension(int index) {
            return GetPeptidesAt(index)[0].GetSecondDimension();
        }

        /// <summary>
        /// A match counts when its score and delta score reach the thresholds for unmodified or,
        /// with true modifications, modified peptides.
        /// </summary>
        public static bool ValidMatch(IMsmsHit hit, MaxQuantParams mqpar) {
            bool modified = hit.TrueModifications != null && hit.TrueModifications.Count > 0;
            double minScore = modified ? mqpar.minScoreModifiedPeptides : mqpar.minScoreUnmodifiedPeptides;
            double minDeltaScore = modified ? mqpar.minDeltaScoreModifiedPeptides : mqpar.minDeltaScoreUnmodifiedPeptides;
            return hit.Score >= minScore && hit.DeltaScore >= minDeltaScore;
        }

        public void SetIsHighestScoringCorrect(ProteinSet proteinSet) {
            int n = Count;
            isHighestScoringCorrect = new bool[n];
            for (int i = 0; i < n; i++) {
                isHighestScoringCorrect[i] = peptides[i][0].IsForward(proteinSet);
            }
        }

        /// <summary>
        /// The fixed modifications the peptides of the entry were searched with (stored as
        /// modification index arrays).
        /// </summary>
        public Modification2[] GetFixedModifications(int index) {
            ushort[] mods = FixedModifications[index] as ushort[] ?? new ushort[0];
            Modification2[] result = new Modification2[mods.Length];
            for (int i = 0; i < mods.Length; i++) {
                result[i] = new Modification2(Tables.ModificationList[mods[i]]);
            }
            return result;
        }

        /// <summary>
        /// The reporter result of the MS/MS scan with the given index: its reporter intensities
        /// and mass deviations from the reporter quantification, its precursor intensity fraction
        /// (PIF) and base peak fraction from the peak list.
        /// </summary>
        public static ReporterResult GetReporterResultMs2(GenericPeakListLayer peakList, ReporterQuantResult rqr,
            int ms2Index) {
            double[] intens = rqr.GetIntensitiesFromScanIndex(ms2Index);
            return new ReporterResult(intens ?? new double[0],
                rqr.GetIntensitiesNotCorrectedFromScanIndex(ms2Index) ?? new double[0],
                rqr.GetMassDevsFromScanIndex(ms2Index) ?? new double[0],
                peakList.GetMs2ParentIntensityFractionWindow(ms2Index),
                intens == null ? double.NaN : rqr.GetReporterFractionFromScanIndex(ms2Index),
                peakList.GetMs2ParentBasePeakFraction(ms2Index));
        }

        private static ReporterResult GetReporterResult(GroupParams param, GenericPeakListLayer peakList, RawFileLayer rf,
            ReporterQuantResult rqr, int ms2Index) {
            if (!param.lcmsRunType.Equals(LcmsRunTypes.reporterIonMs3)) {
                return GetReporterResultMs2(peakList, rqr, ms2Index);
            }
            int[] ms3Inds = rf.Ms2DependentMs3Inds[ms2Index];
            return ms3Inds.Length == 0 ? null : GetReporterResultMs3(rqr, ms3Inds[0]);
        }

        /// <summary>
        /// The reporter result of the MS3 scan with the given index; MS3 scans have no precursor
        /// intensity or base peak fraction (NaN).
        /// </summary>
        public static ReporterResult GetReporterResultMs3(ReporterQuantResult rqr, int ms3Index) {
            double[] intens = rqr.GetIntensitiesFromScanIndex(ms3Index);
            return new ReporterResult(intens ?? new double[0],
                rqr.GetIntensitiesNotCorrectedFromScanIndex(ms3Index) ?? new double[0],
                rqr.GetMassDevsFromScanIndex(ms3Index) ?? new double[0], double.NaN,
                intens == null ? double.NaN : rqr.GetReporterFractionFromScanIndex(ms3Index), double.NaN);
        }

        /// <summary>
        /// The arrays are stored as passed; they must be of equal length and sorted by scan number.
        /// </summary>
        public void SetData(int[] scanNumbersIn, AndromedaPeptide[][] peptidesIn, object[] fixedModificationsIn,
            bool[] isHighestScoringCorrectIn) {
            scanNumbers = scanNumbersIn;
            peptides = peptidesIn;
            fixedModifications = fixedModificationsIn;
            isHighestScoringCorrect = isHighestScoringCorrectIn;
        }

        public void Extract(int[] indices) {
            if (peptides == null) {
                Read();
            }
            scanNumbers = ArrayUtils.SubArray(scanNumbers, indices);
            peptides = ArrayUtils.SubArray(peptides, indices);
            fixedModifications = ArrayUtils.SubArray(fixedModifications, indices);
            isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, indices);
        }

        /// <summary>
        /// Adds the rows of another set of the same query type; a scan present in both keeps the
        /// row with the higher top score.
        /// </summary>
        public void Merge(Identifications other) {
            if (peptides == null) {
                Read();
            }
            if (other.peptides == null) {
                other.Read();
            }
            int[] scans = ArrayUtils.Concat(scanNumbers, other.scanNumbers);
            AndromedaPeptide[][] peps = ArrayUtils.Concat(peptides, other.peptides);
            object[] fixMods = ArrayUtils.Concat(fixedModifications, other.fixedModifications);
            bool[] correct = ArrayUtils.Concat(isHighestScoringCorrect, other.isHighestScoringCorrect);
            int[] order = ArrayUtils.Order(scans);
            Reduce(ArrayUtils.SubArray(scans, order), ArrayUtils.SubArray(peps, order), ArrayUtils.SubArray(fixMods, order),
                ArrayUtils.SubArray(correct, order));
        }

        /// <summary>
        /// Input sorted by scan number; of several rows of one scan the one with the higher top
        /// score is kept (the earlier one on ties).
        /// </summary>
        private void Reduce(int[] scans, AndromedaPeptide[][] peps, object[] fixMods, bool[] correct) {
            List<int> keep = new List<int>();
            for (int i = 0; i < scans.Length; i++) {
                if (keep.Count > 0 && scans[keep[keep.Count - 1]] == scans[i]) {
                    if (peps[keep[keep.Count - 1]][0].Score < peps[i][0].Score) {
                        keep[keep.Count - 1] = i;
                    }
                } else {
                    keep.Add(i);
                }
            }
            int[] k = keep.ToArray();
            SetData(ArrayUtils.SubArray(scans, k), ArrayUtils.SubArray(peps, k), ArrayUtils.SubArray(fixMods, k),
                ArrayUtils.SubArray(correct, k));
        }

        public void AddSequences(HashSet<string> x) {
            if (peptides == null) {
                Read();
            }
            foreach (AndromedaPeptide[] p in peptides) {
                x.Add(p[0].Peptide1.Sequence);
            }
        }

        /// <summary>
        /// Records, for each protein of an accepted top candidate, its sequence with the smallest
        /// mutation flag seen. Candidates below the score or delta score thresholds are skipped.
        /// </summary>
        public void FillProteinToPepTable(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs,
            ProteinSet proteinSet, MaxQuantParams mqpar, MsmsData msmsData, GroupParams param) {
            if (peptides == null) {
                Read();
            }
            foreach (AndromedaPeptide[] p in peptides) {
                AndromedaPeptide p1 = p[0];
                string sequence = p1.Peptide1.Sequence;
                if (!DigestionUtil.ValidPeptide(sequence)) {
                    continue;
                }
                bool modified = p1.Peptide1.Modifications.GetTrueModifications().Count > 0;
                double score = p1.Score;
                double deltaScore = CalcDeltaScore(p, sequence, score);
                if (score < (modified ? mqpar.minScoreModifiedPeptides : mqpar.minScoreUnmodifiedPeptides) ||
                    deltaScore < (modified ? mqpar.minDeltaScoreModifiedPeptides : mqpar.minDeltaScoreUnmodifiedPeptides)) {
                    continue;
                }
                int[] protInd = p1.Peptide1.ProteinIndex;
                for (int i = 0; i < protInd.Length; i++) {
                    byte isMutated = p1.Peptide1.IsMutated[i];
                    string proteinName = proteinSet.GetName(protInd[i]);
                    if (!protIdToPepSeqs.TryGetValue(proteinName, out Dictionary<string, byte> seqs)) {
                        seqs = new Dictionary<string, byte>();
                        protIdToPepSeqs.Add(proteinName, seqs);
                    }
                    seqs[sequence] = seqs.TryGetValue(sequence, out byte old) ? Math.Min(old, isMutated) : isMutated;
                }
            }
        }

        /// <summary>
        /// Turns each identified scan into evidence of its peptide: MS/MS scans of multiplets give
        /// multiplet evidence, those of isotope clusters (mass calibration) isotope evidence and
        /// those of single peaks peak evidence. Only matches that pass ValidMatch are added, to
        /// the modification-specific peptide of their true modifications. peptideSequences must
        /// be sorted and parallel to identifiedPeptides.
        /// </summary>
        public void ProcessPeptides(IntensityPredictionModel ipm, MaxQuantParams mqpar, int fileIndex,
            Dictionary<string, int> proteinIdToGroupIndex, GenericPeakListLayer peakList, RawFileLayer rf,
            MsmsData msmsData, IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences,
            ReQuantResult reQuantResult, NeucodeQuantResult ncQuantResult, ProteinSet proteinSet, string basePath,
            int[] topIntens, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoresForMassAnalyzer) {
            if (peptides == null) {
                Read();
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            bool hasTims = mqpar.HasTims;
            // The reporter intensities of the MS/MS scans (of their MS3 scans in MS3 runs).
            ReporterQuantResult rqr = param.IsReporterIon() ? new ReporterQuantResult(basePath + Suffix.repQuant) : null;
            if (rqr != null && !rqr.Read()) {
                rqr = null;
            }
            for (int i = 0; i < peptides.Length; i++) {
                AndromedaPeptide[] pi = peptides[i];
                int seqInd = Array.BinarySearch(peptideSequences, pi[0].Peptide1.Sequence);
                if (seqInd < 0) {
                    continue;
                }
                int scanNumber = scanNumbers[i];
                int ms2Ind = hasTims ? scanNumber : rf.GetMs2IndexFromScanNumber(scanNumber);
                double rt = double.NaN;
                double mzPurged = double.NaN;
                double mzUnpurged = double.NaN;
                int scanEventNumber = -1;
                double fractionWindow = double.NaN;
                double fractionTotal = double.NaN;
                double basePeakFraction = double.NaN;
                double precIntensity = double.NaN;
                double apexFraction = double.NaN;
                double apexOffsetTime = double.NaN;
                int fullScanNumber = -1;
                int apexOffset = -1;
                if (ms2Ind >= 0) {
                    scanEventNumber = rf.GetScanEventNumberForMs2Ind(ms2Ind);
                    rt = rf.GetMs2Time(ms2Ind);
                    mzPurged = rf.GetMs2ParentMz(ms2Ind, mqpar.ms2PrecursorShift);
                    mzUnpurged = rf.Ms2MonoisotopicMz[ms2Ind];
                    fractionWindow = peakList.GetMs2ParentIntensityFractionWindow(ms2Ind);
                    fractionTotal = peakList.GetMs2ParentIntensityFractionTotal(ms2Ind);
                    basePeakFraction = peakList.GetMs2ParentBasePeakFraction(ms2Ind);
                    peakList.GetMs2PrecursorData(ms2Ind, out fullScanNumber, out precIntensity, out apexFraction,
                        out apexOffset, out apexOffsetTime);
                }
                MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
                if (spectrum == null || spectrum.massAnalyzer == null) {
                    continue;
                }
                FragmentationType fragType = FragmentationType.FromName(spectrum.fragType);
                MsmsMassAnalyzer analyzer = MsmsMassAnalyzer.FromName(spectrum.massAnalyzer);
                MsmsHit msmsHit = new MsmsHit(pi, scanNumber, scanEventNumber, fileIndex, type, -1, rt, mzPurged, mzUnpurged,
                    fixedModifications[i], param.Multiplicity, param.GetLabels(), fragType.Index, analyzer.Index,
                    fractionWindow, fractionTotal, basePeakFraction, -1, precIntensity, double.NaN, -1, double.NaN, ms2Ind,
                    rqr == null || ms2Ind < 0 ? null : GetReporterResult(param, peakList, rf, rqr, ms2Ind)) {
                    PrecursorFullScanNumber = fullScanNumber, PrecursorApexFraction = apexFraction,
                    PrecursorApexOffset = apexOffset, PrecursorApexOffsetTime = apexOffsetTime
                };
                // The matched peaks and localization of the hit, with one score cache per mass
                // analyzer as in IdentificationsSp.
                FragmentSpectrumSettings settings = mqpar.msmsParams[spectrum.massAnalyzer];
                if (!cachedAndromedaScoresForMassAnalyzer.TryGetValue(spectrum.massAnalyzer, out ICachedAndromedaScore cas)) {
                    cas = new CachedAndromedaScoreDynamic(settings.TopxInterval, 500);
                    cachedAndromedaScoresForMassAnalyzer[spectrum.massAnalyzer] = cas;
                }
                msmsHit.CalcAndromedaScore(ipm, settings.MatchTolerance, settings.MatchToleranceInPpm, settings.Topx, cas,
                    Array.ConvertAll(GetFixedModifications(i), m => m.Name), spectrum.masses, spectrum.intensities, fragType, settings.HigherCharges,
                    settings.IncludeWater, settings.IncludeAmmonia, settings.DependentLosses, Tables.ToEnzymes(param.enzymes),
                    param.enzymeMode, mqpar.independentEnzymes, 3, param.GetSpecialMods(), mqpar.connected,
                    mqpar.connectedScore0, mqpar.connectedScore1, mqpar.connectedScore2, mqpar.etdIncludeB, topIntens);
                if (!ValidMatch(msmsHit, mqpar)) {
                    continue;
                }
                AbstractEvidence evidence = CreateEvidence(scanNumber, fileIndex, peakList, param.Multiplicity, pi[0], rt,
                    ncQuantResult);
                if (evidence == null) {
                    continue;
                }
                IdentifiedPeptide ip = identifiedPeptides[seqInd];
                PeptideModificationCounts modCount = pi[0].Peptide1.Modifications.GetTrueModifications().ProjectToCounts();
                if (!ip.modifiedPeptides.ContainsKey(modCount)) {
                    ip.modifiedPeptides.Add(modCount, new ModificationSpecificPeptide(ip.Mass, modCount));
                }
                // Several MS/MS scans of one multiplet or isotope cluster are one evidence with
                // several MS/MS hits.
                AbstractEvidence same = FindSameFeature(ip.modifiedPeptides[modCount].Evidence, evidence);
                if (same != null) {
                    same.AddMsmsHit(msmsHit);
                } else {
                    evidence.AddMsmsHit(msmsHit);
                    ip.modifiedPeptides[modCount].Evidence.Add(evidence);
                }
                ((same ?? evidence) as IsotopeEvidence)?.UpdateIntensities(param.Multiplicity);
                HashSet<int> groups = new HashSet<int>();
                foreach (int protInd in pi[0].Peptide1.ProteinIndex) {
                    if (proteinIdToGroupIndex.TryGetValue(proteinSet.GetName(protInd), out int g)) {
                        groups.Add(g);
                    }
                }
                ip.UniqueProtein = pi[0].Peptide1.ProteinIndex.Length == 1;
                ip.UniqueGroup = groups.Count == 1;
            }
        }

        /// <summary>
        /// The evidence among those given that stands for the same multiplet or isotope cluster of
        /// the same raw file as the new one; null if there is none or the new one is a single peak.
        /// </summary>
        private static AbstractEvidence FindSameFeature(IEnumerable<AbstractEvidence> evidences, AbstractEvidence evidence) {
            foreach (AbstractEvidence e in evidences) {
                if (e.GetType() != evidence.GetType() || e.RawFileIndex != evidence.RawFileIndex) {
                    continue;
                }
                if (e is MultipletEvidence m && m.MultipletId == ((MultipletEvidence) evidence).MultipletId) {
                    return e;
                }
                if (e is IsotopeEvidence ie && ie.IsotopeId == ((IsotopeEvidence) evidence).IsotopeId) {
                    return e;
                }
            }
            return null;
        }

        private AbstractEvidence CreateEvidence(int scanNumber, int fileIndex, GenericPeakListLayer peakList,
            byte multiplicity, AndromedaPeptide top, double rt, NeucodeQuantResult ncQuantResult) {
            switch (type) {
                case QueryType.Multiplet: {
                    int[] info = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
                    if (info == null) {
                        return null;
                    }
                    int multipletId = info[0];
                    Multiplet m = peakList.GetMultiplet(multipletId);
                    float[] ncIntens = null;
                    if (ncQuantResult != null) {
                        double[] nc = ncQuantResult.GetAt(multipletId);
                        ncIntens = nc == null ? null : Array.ConvertAll(nc, x => (float) x);
                    }
                    // TIMS runs: the evidence also carries the ion mobility indices of the feature.
                    if (peakList is PeakListLayerTims tims) {
                        tims.GetImsInd(multipletId, out int imsInd, out int imsIndMin, out int imsIndMax);
                        return new TimsMultipletMsmsEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
                            (float) peakList.GetCalibratedRtFromRt(m.RetentionTime), m.RetentionTime, m.RetentionTimeMin,
                            m.RetentionTimeMax, m.Ratios, m.Shifts, m.NormalizedRatios, m.Intensities, m.IntensityCorrection, m.Mass,
                            m.UncalibratedMass, m.Resolution, m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, ncIntens, imsInd,
                            imsIndMin, imsIndMax);
                    }
                    return new MultipletMsmsEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
                        (float) peakList.GetCalibratedRtFromRt(m.RetentionTime), m.RetentionTime, m.RetentionTimeMin,
                        m.RetentionTimeMax, m.Ratios, m.Shifts, m.NormalizedRatios, m.Intensities, m.IntensityCorrection, m.Mass,
                        m.UncalibratedMass, m.Resolution, m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, ncIntens);
                }
                case QueryType.Isotope: {
                    int isotopeId = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                    if (isotopeId < 0) {
                        return null;
                    }
                    IsotopeCluster ic = peakList.GetGenericIsotopeCluster(isotopeId);
                    // An isotope cluster carries no ratios: one entry per label pair, NaN ratios
                    // and zero shifts; a single label state holds the whole intensity.
                    int len = multiplicity * (multiplicity - 1) / 2;
                    float[] ratios = ArrayUtils.FillArray(i => float.NaN, len);
                    int[] shifts = new int[len];
                    float[] normRatios = ArrayUtils.FillArray(i => float.NaN, len);
                    float[] intensities = multiplicity == 1 ? new[] {ic.Intensity} : new float[multiplicity];
                    return new IsotopeMsmsEvidence(isotopeId, fileIndex, ic.Intensity, 1,
                        (float) peakList.GetCalibratedRtFromRt(ic.RetentionTime), ic.RetentionTime, ic.RetentionTimeMin,
                        ic.RetentionTimeMax, ic.Charge, ratios, shifts, normRatios, intensities);
                }
                case QueryType.Peak: {
                    if (peakList.GetPeakIndexForMsmsScanNumber(scanNumber) < 0 || double.IsNaN(rt)) {
                        return null;
                    }
                    return new PeakMsmsEvidence(fileIndex, top.Charge, (float) rt, (float) peakList.GetCalibratedRtFromRt(rt));
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// A missing file gives an empty set. Layout: row count, then per row the scan number,
        /// the candidates, the fixed modifications and the forward flag, then one byte for the
        /// query type.
        /// </summary>
        public void Read() {
            if (filePath == null || !File.Exists(filePath)) {
                SetData(new int[0], new AndromedaPeptide[0][], new object[0], new bool[0]);
                return;
            }
            using (BinaryReader reader = FileUtils.GetBinaryReader(filePath)) {
                int n = reader.ReadInt32();
                int[] scans = new int[n];
                AndromedaPeptide[][] peps = new AndromedaPeptide[n][];
                object[] fixMods = new object[n];
                bool[] correct = new bool[n];
                for (int i = 0; i < n; i++) {
                    scans[i] = reader.ReadInt32();
                    peps[i] = new AndromedaPeptide[reader.ReadInt32()];
                    for (int j = 0; j < peps[i].Length; j++) {
                        peps[i][j] = new AndromedaPeptide(reader);
                    }
                    fixMods[i] = ReadFixedMods(reader);
                    correct[i] = reader.ReadBoolean();
                }
                type = (QueryType) reader.ReadByte();
                SetData(scans, peps, fixMods, correct);
            }
        }

        public void Write(string fullPath) {
            filePath = fullPath;
            Write();
        }

        public void Write() {
            if (peptides == null) {
                Read();
            }
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath)) {
                writer.Write(scanNumbers.Length);
                for (int i = 0; i < scanNumbers.Length; i++) {
                    writer.Write(scanNumbers[i]);
                    writer.Write(peptides[i].Length);
                    foreach (AndromedaPeptide p in peptides[i]) {
                        p.Write(writer);
                    }
                    WriteFixedMods(fixedModifications[i], writer);
                    writer.Write(isHighestScoringCorrect[i]);
                }
                writer.Write((byte) type);
            }
        }

        /// <summary>
        /// Fixed modifications are ushort index arrays: a count followed by the indices; null is
        /// written as an empty array.
        /// </summary>
        public static void WriteFixedMods(object fixedMods, BinaryWriter writer) {
            ushort[] mods = fixedMods as ushort[] ?? new ushort[0];
            writer.Write(mods.Length);
            foreach (ushort m in mods) {
                writer.Write(m);
            }
        }

        public static ushort[] ReadFixedMods(BinaryReader reader) {
            ushort[] mods = new ushort[reader.ReadInt32()];
            for (int i = 0; i < mods.Length; i++) {
                mods[i] = reader.ReadUInt16();
            }
            return mods;
        }

        /// <summary>
        /// Drops the data; accessors read the file again.
        /// </summary>
        public void Dispose() {
            scanNumbers = null;
            peptides = null;
            fixedModifications = null;
            isHighestScoringCorrect = null;
        }

        /// <summary>
        /// Also disposes the candidates and forgets the file, so the instance cannot reload.
        /// </summary>
        public void DeepDispose() {
            if (peptides != null) {
                foreach (AndromedaPeptide[] row in peptides) {
                    if (row == null) {
                        continue;
                    }
                    foreach (AndromedaPeptide p in row) {
                        p?.Dispose();
                    }
                }
            }
            Dispose();
            filePath = null;
        }
    }
}
