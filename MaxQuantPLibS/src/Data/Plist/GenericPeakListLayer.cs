using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MsLib.Util;
using IntensityDetermination = BaseLibS.Ms.IntensityDetermination;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Search;
using MaxQuantPLibS.Data.RunTypes;
using MsLib.Raw;

namespace MaxQuantPLibS.Data.Plist {
    /// <summary>
    /// This holds the disk-backed peak list of one raw file. Each data kind lives in its own file
    /// derived from basePath, and most getters load lazily on first use.
    /// </summary>
    public abstract class GenericPeakListLayer : IRecalibrationData {
        internal string basePath;
        protected string isotopeClusterPath;
        private readonly string diaCountPath;
        protected readonly string multipletPath;
        #region()
        /// <summary>
        /// Every persistent array's relative name is made absolute by prefixing basePath before any
        /// access.
        /// </summary>
        protected GenericPeakListLayer(string basePath) {
            this.basePath = basePath;
            minTimes.PrependPath(basePath);
            minTimesNeucode.PrependPath(basePath);
            maxTimes.PrependPath(basePath);
            maxTimesNeucode.PrependPath(basePath);
            centerMz.PrependPath(basePath);
            centerMzNeucode.PrependPath(basePath);
            intensities.PrependPath(basePath);
            intensitiesNeucode.PrependPath(basePath);
            filePos.PrependPath(basePath);
            filePosNeucode.PrependPath(basePath);
            neucodeClusters.PrependPath(basePath);
            neucodePeakToCluster.PrependPath(basePath);
            ms2ScanNumbers.PrependPath(basePath);
            intensityFractionsMs.PrependPath(basePath);
            isotopeClusterIndices.PrependPath(basePath);
            minMz.PrependPath(basePath);
            maxMz.PrependPath(basePath);
            minMzNeucode.PrependPath(basePath);
            maxMzNeucode.PrependPath(basePath);

            isotopeClusterPath = basePath + Suffix.iso;
            diaCountPath = basePath + Suffix.diaCount;
            multipletPath = basePath + Suffix.sil;
            massErrorNormPath = basePath + Suffix.errNorm;
            chargePairsPath = basePath + Suffix.cPairs;
            intensityCorrectionsPath = basePath + Suffix.intCor;
            quartilePath = basePath + Suffix.quart;
            msmsMatchesPath = basePath + Suffix.msmsMat;
            msmsMatchesMultiPath = basePath + Suffix.msmsMatSil;
            versionPath = basePath + Suffix.dotVer;
            calibrationPath = basePath + Suffix.cal;
            compositionInfoPath = basePath + Suffix.compred;
            intensityFractionPath = basePath + Suffix.If;
            precursorDataPath = basePath + Suffix.pd;
            string basePeakPath = basePath + Suffix.peaks;
            dataPath = basePeakPath;
            dataPathNeucode = basePeakPath + Suffix.neucode;
            countPath = basePeakPath + Suffix.count;
            countPathDia = basePeakPath + Suffix.countDia;
            countPathNeucode = basePeakPath + Suffix.countNeucode;
            scanInfoPathMulti = basePeakPath + Suffix.scanInfoS;
            scanInfoPathIso = basePeakPath + Suffix.scanInfoI;
            scanInfoPathPeak = basePeakPath + Suffix.scanInfoP;
            mzrtInfoPath = basePeakPath + Suffix.mzRtInfo;
                // Every DIA slot recorded on disk is registered up front. The DIA intensity and
                // file-position getters need their dictionary entries and, unlike the others, do
                // not create them.
                if (File.Exists(diaCountPath)) {
                    BinaryReader read = FileUtils.GetBinaryReader(diaCountPath);
                    int dias = read.ReadInt32();
                    read.Close();
                    for (int index = 0; index < dias; index++) {
                        SetIndexDataDiaEmpty(index);
                    }
                }
        }
        #endregion
        #region EasyAccess
        #region protected
        /// <summary>
        /// DIA peak files carry a ".dia" suffix plus the window index. The multiplet path below
        /// appends "dia" without a dot.
        /// </summary>
        protected string GetDataPathDia(int index) {
            return dataPath + ".dia" + index;
        }
        protected string GetMultipletPathDia(int index) {
            return multipletPath + "dia" + index;
        }
        #endregion
        #region per multiplet

        public int GetMultipletCharge(int index) {
            return GetMultipletCharge(GetMultiplet(index));
        }
        public double GetMultipletRetentionTime(int index) {
            return GetMultiplet(index).RetentionTime;
        }
        #endregion
        #region per peak list info

        private readonly PersistentHybridArray minTimes = new PersistentHybridArray(Suffix.peaksMinT);

        public double[] MinTimes {
            get {
                return minTimes.Data;
            }
            set {
                minTimes.Data = value;
            }
        }
        private readonly PersistentHybridArray minTimesNeucode = new PersistentHybridArray(Suffix.peaksMinTNeucode);

        private readonly Dictionary<int, PersistentHybridArray> minTimesDia = new Dictionary<int, PersistentHybridArray>();
        public double[] GetMinTimesDia(int index) {
            if (!minTimesDia.ContainsKey(index)) {
                minTimesDia[index] = new PersistentHybridArray(Suffix.peaksMinT + ".dia" + index);
                minTimesDia[index].PrependPath(basePath);
            }
            return minTimesDia[index].Data;
        }
        public void SetMinTimesDia(int index, double[] value) {
            if (!minTimesDia.ContainsKey(index)) {
                minTimesDia[index] = new PersistentHybridArray(Suffix.peaksMinT + ".dia" + index);
                minTimesDia[index].PrependPath(basePath);
            }
            minTimesDia[index].Data = value;
        }

        public double[] MinTimesNeucode {
            get {
                return minTimesNeucode.Data;
            }
            set {
                minTimesNeucode.Data = value;
            }
        }
        private readonly PersistentHybridArray minMz = new PersistentHybridArray(Suffix.peaksMinM);
        private readonly PersistentHybridArray minMzNeucode = new PersistentHybridArray(Suffix.peaksMinMNeucode);
        public double[] MaxMz {
            get {
                return maxMz.Data;
            }
            set {
                maxMz.Data = value;
            }
        }
        public double[] MinMz {
            get {
                return minMz.Data;
            }
            set {
                minMz.Data = value;
            }
        }
        public double[] MinMzNeucode {
            get {
                return minMzNeucode.Data;
            }
            set {
                minMzNeucode.Data = value;
            }
        }
        private readonly PersistentHybridArray maxMz = new PersistentHybridArray(Suffix.peaksMaxM);
        private readonly PersistentHybridArray maxMzNeucode = new PersistentHybridArray(Suffix.peaksMaxMNeucode);
        public double[] MaxMzNeucode {
            get {
                return maxMzNeucode.Data;
            }
            set {
                maxMzNeucode.Data = value;
            }
        }

        private readonly PersistentHybridArray maxTimes = new PersistentHybridArray(Suffix.peaksMaxT);

        public double[] MaxTimes {
            get {
                return maxTimes.Data;
            }
            set {
                maxTimes.Data = value;
            }
        }
        private readonly PersistentHybridArray maxTimesNeucode = new PersistentHybridArray(Suffix.peaksMaxTNeucode);

        public double[] MaxTimesNeucode {
            get {
                return maxTimesNeucode.Data;
            }
            set {
                maxTimesNeucode.Data = value;
            }
        }
        private readonly Dictionary<int, PersistentHybridArray> maxTimesDia = new Dictionary<int, PersistentHybridArray>();
        public double[] GetMaxTimesDia(int index) {
            if (!maxTimesDia.ContainsKey(index)) {
                maxTimesDia[index] = new PersistentHybridArray(Suffix.peaksMaxT + ".dia" + index);
                maxTimesDia[index].PrependPath(basePath);
            }
            return maxTimesDia[index].Data;
        }
        public void SetMaxTimesDia(int index, double[] value) {
            if (!maxTimesDia.ContainsKey(index)) {
                maxTimesDia[index] = new PersistentHybridArray(Suffix.peaksMaxT + ".dia" + index);
                maxTimesDia[index].PrependPath(basePath);
            }
            maxTimesDia[index].Data = value;
        }

        public double[] CenterMz {
            get {
                return centerMz.Data;
            }
            set {
                centerMz.Data = value;
            }
        }
        private readonly PersistentArray<double> centerMz = new PersistentArray<double>(Suffix.peaksCmz);
        private readonly Dictionary<int, PersistentArray<double>> centerMzDia = new Dictionary<int, PersistentArray<double>>();
        public double[] GetCenterMzDia(int index) {
            if (!centerMzDia.ContainsKey(index)) {
                centerMzDia[index] = new PersistentArray<double>(Suffix.peaksCmz + ".dia" + index);
                centerMzDia[index].PrependPath(basePath);
            }
            return centerMzDia[index].Data;
        }
        public void SetCenterMzDia(int index, double[] value) {
            if (!centerMzDia.ContainsKey(index)) {
                centerMzDia[index] = new PersistentArray<double>(Suffix.peaksCmz + ".dia" + index);
                centerMzDia[index].PrependPath(basePath);
            }
            centerMzDia[index].Data = value;
        }

        private readonly PersistentArray<double> centerMzNeucode = new PersistentArray<double>(Suffix.peaksCmzNeucode);
        public double[] CenterMzNeucode {
            get {
                return centerMzNeucode.Data;
            }
            set {
                centerMzNeucode.Data = value;
            }
        }

        public double[] Intensities {
            get {
                return intensities.Data;
            }
            set {
                intensities.Data = value;
            }
        }
        private readonly PersistentHybridArray intensities = new PersistentHybridArray(Suffix.peaksInt);
        private readonly PersistentHybridArray intensitiesNeucode = new PersistentHybridArray(Suffix.peaksIntNeucode);
        private readonly Dictionary<int, PersistentHybridArray> intensitiesDia = new Dictionary<int, PersistentHybridArray>();
        public double[] GetIntensitiesDia(int index) {
            // This requires the slot to exist, created by the constructor, SetIndexDataDia or
            // SetIndexDataDiaEmpty.
            return intensitiesDia[index].Data;
        }
        public void SetIntensitiesDia(int index, double[] value) {
            intensitiesDia[index].Data = value;
        }
        public double[] IntensitiesNeucode {
            get {
                return intensitiesNeucode.Data;
            }
            set {
                intensitiesNeucode.Data = value;
            }
        }

        public long[] FilePos {
            get {
                return filePos.Data;
            }
            set {
                filePos.Data = value;
            }
        }
        protected System.IO.BinaryReader dataReader;
        protected System.IO.BinaryReader dataReaderNeucode;
        protected string dataPath;
        private string dataPathNeucode;
        private readonly PersistentArray<long> filePos = new PersistentArray<long>(Suffix.peaksFilePos);
        private readonly Dictionary<int, PersistentArray<long>> filePosDia = new Dictionary<int, PersistentArray<long>>();
        public long[] GetFilePosDia(int index) {
            return filePosDia[index].Data;
        }
        private readonly PersistentArray<long> filePosNeucode = new PersistentArray<long>(Suffix.peaksFilePosNeucode);
        public long[] FilePosNeucode {
            get {
                return filePosNeucode.Data;
            }
            set {
                filePosNeucode.Data = value;
            }
        }
        private readonly PersistentArray<int[]> neucodeClusters = new PersistentArray<int[]>(Suffix.neucodeClusters);
        public int[][] NeucodeClusters {
            get {
                return neucodeClusters.Data;
            }
            set {
                neucodeClusters.Data = value;
            }
        }
        private readonly PersistentArray<int> neucodePeakToCluster = new PersistentArray<int>(Suffix.neucodePeakToCluster);
        public int[] NeucodePeakToCluster {
            get {
                return neucodePeakToCluster.Data;
            }
            set {
                neucodePeakToCluster.Data = value;
            }
        }
        //per scan
        private readonly PersistentArray<int> ms2ScanNumbers = new PersistentArray<int>(Suffix.peaks + Suffix.scanNum);

        public int[] Ms2ScanNumbers {
            get {
                return ms2ScanNumbers.Data;
            }
            set {
                ms2ScanNumbers.Data = value;

            }
        }

        private readonly PersistentHybridArray intensityFractionsMs = new PersistentHybridArray(Suffix.ifm);

        private string quartilePath;

        public double[] IntensityFractionsMs {
            get {
                return intensityFractionsMs.Data;
            }
            set {
                intensityFractionsMs.Data = value;
            }
        }

        private readonly string countPath;

        private readonly string countPathNeucode;

        private readonly string countPathDia;

        private Dictionary<int, int> peakCountDia;

        private readonly string msmsMatchesPath;

        private readonly string msmsMatchesMultiPath;

        private readonly string versionPath;
        private string version;

        private readonly string mzrtInfoPath;
        protected double[] ms1Rt;
        private double[] ms1RtCorrected;
        private double[] ms2Rt;
        private double[] ms2RtCorrected;

        private readonly PersistentArray<int> isotopeClusterIndices = new PersistentArray<int>(Suffix.peaksIcl);
        private readonly Dictionary<int, PersistentArray<int>> isotopeClusterIndicesDia = new Dictionary<int, PersistentArray<int>>();

        public int[] IsotopeClusterIndices {
            get {
                return isotopeClusterIndices.Data;
            }
            set {
                isotopeClusterIndices.Data = value;
            }
        }
        public int[] GetIsotopeClusterIndicesDia(int index) {
            if (!isotopeClusterIndicesDia.ContainsKey(index)) {
                isotopeClusterIndicesDia[index] = new PersistentArray<int>(Suffix.peaksIcl + ".dia" + index);
                isotopeClusterIndicesDia[index].PrependPath(basePath);
            }
            return isotopeClusterIndicesDia[index].Data;
        }
        public void SetIsotopeClusterIndicesDia(int index, int[] value) {
            if (!isotopeClusterIndicesDia.ContainsKey(index)) {
                isotopeClusterIndicesDia[index] = new PersistentArray<int>(Suffix.peaksIcl + ".dia" + index);
                isotopeClusterIndicesDia[index].PrependPath(basePath);
            }
            isotopeClusterIndicesDia[index].Data = value;
        }

        private readonly string intensityFractionPath;

        private readonly string precursorDataPath;

        private readonly string scanInfoPathMulti;
        protected Dictionary<int, int[]> msmsScanNumberToMultipletInfo;
        private readonly string scanInfoPathIso;
        protected internal Dictionary<int, int> msmsScanNumberToIsotopeIndex;

        private readonly string scanInfoPathPeak;
        protected Dictionary<int, int> msmsScanNumberToPeakIndex;

        protected Dictionary<int, BinaryReader> dataReaderDia = new Dictionary<int, BinaryReader>();
        internal readonly Dictionary<int, int[][]> isotopeClusterIdsByChargeDia = new Dictionary<int, int[][]>();
        #endregion
        #region per feature
        internal System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> IsotopeClusterIndexToMsmsScanNumbers {
            get {
                EnsureIsotopeClusters();
                var isotope2Peaks = PeakIndexToMsmsScanNumber;
                var isotopeToMss = new Dictionary<int, List<int>>();
                for (int i = 0; i < IsotopeClusterCount; i++) {
                    int[] members = GetIsotopeClusterMembers(i);
                    List<int> allScanNumbers = new List<int>();
                    foreach (int m in members) {
                        if (isotope2Peaks.ContainsKey(m)) {
                            List<int> scanNumbers = isotope2Peaks[m];
                            allScanNumbers.AddRange(scanNumbers);
                        }
                    }
                    // Clusters with no MS/MS scans are left out of the map rather than mapped to
                    // empty lists.
                    if (allScanNumbers.Count > 0)
                        isotopeToMss.Add(i, allScanNumbers);
                }
                return isotopeToMss;
            }
        }
        private Dictionary<int, List<int>> PeakIndexToMsmsScanNumber {
            get {
                if (msmsScanNumberToPeakIndex == null)
                    ReadScanInfoPeak();
                Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();
                foreach (int key in msmsScanNumberToPeakIndex.Keys) {
                    int index = msmsScanNumberToPeakIndex[key];
                    // Peaks stored as -1, meaning no peak, are dropped. Every other peak collects
                    // all scan numbers mapped to it.
                    if (index != -1 && !result.ContainsKey(index))
                        result.Add(index, new List<int>());
                    if (index == -1)
                        continue;
                    result[index].Add(key);
                }
                return result;
            }
        }
        public int[] GetMsmsMatchesForIsotopeCluster(int i) {
            if (MsmsMatches == null)
                ReadMsmsMatches();
            int[] indis = GetIsotopeClusterMembers(i);
            List<int> peaks = new List<int>();
            foreach (var ii in indis) {
                var tmp = MsmsMatches[ii];
                if (tmp != null)
                    peaks.AddRange(tmp);
            }
            // The result is sorted ascending across all members of the cluster and may contain
            // repeats if several peaks share a scan.
            peaks.Sort();
            return peaks.ToArray();
        }
        private MaxQuantLibS.Data.AutocorrFitfunc massErrorNormalization;
        public MaxQuantLibS.Data.AutocorrFitfunc MassErrorNormalization {
            get {
                if (massErrorNormalization == null) {
                    ReadMassErrorNorm();
                }
                return massErrorNormalization;
            }
            set {
                massErrorNormalization = value;
            }
        }

        private readonly string calibrationPath;
        private readonly string compositionInfoPath;
        internal double[] scanDependentCalibration;
        internal LinearInterpolator intensDependentCalibration;
        internal MaxQuantPLibS.Features.CompositionInfo compositionInfo;

        public double[] ScanDependentCalibration {
            get {
                if (scanDependentCalibration == null) {
                    ReadCalibration();
                }
                return scanDependentCalibration;
            }
        }

        public MaxQuantPLibS.Features.CompositionInfo CompositionInfo {
            get {
                if (compositionInfo == null) {
                    ReadCompositionInfo();
                }
                return compositionInfo;
            }
            set {
                compositionInfo = value;
            }
        }

        public bool IsRecalibrated {
            get {
                if (MzDependentCalibration == null)
                    ReadCalibration();
                if (MzDependentCalibration == null)
                    return false;
                // A run counts as recalibrated only if at least one m/z spline has nodes. Constant
                // splines from GetSpline do not count.
                foreach (CubicSpline t in MzDependentCalibration) {
                    if(t.Length >0)
                        return true;
                }
                return false;
            }
        }

        public string Version {
            get {
                if (version == null)
                    ReadVersion();
                return version;
            }
            set {
                version = value;
            }
        }

        private readonly string massErrorNormPath;





        internal int[][] MsmsMatches { get; set; }

        internal int[][] MsmsMatchesMultiplet { get; set; }

        private readonly string chargePairsPath;
        protected int[][] chargePairs;
        public int[][] ChargePairs {
            get {
                if (chargePairs == null) {
                    ReadChargePairs();
                }
                // This never returns null. A missing file yields an empty pair list that is then
                // cached.
                return chargePairs ?? (chargePairs = new int[0][]);
            }
        }

        private readonly string intensityCorrectionsPath;
        protected BaseLibS.Num.LinearInterpolator intensityCorrectionMz = null;
        protected BaseLibS.Num.LinearInterpolator intensityCorrectionRt = null;
        public BaseLibS.Num.LinearInterpolator IntensityCorrectionMz {
            get {
                if (intensityCorrectionMz == null) {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionMz;
            }
        }
        public BaseLibS.Num.LinearInterpolator IntensityCorrectionRt {
            get {
                if (intensityCorrectionRt == null) {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionRt;
            }
        }

        public double[] IntensityFractionsWindow { get; set; }
        public double[] IntensityFractionsTotal { get; set; }
        public double[] BasePeakFractions { get; set; }
        public int[] PrecursorFullScanNumbers { get; set; }
        public double[] PrecursorIntensities { get; set; }
        public double[] PrecursorApexFractions { get; set; }
        public int[] PrecursorApexOffsets { get; set; }
        public double[] PrecursorApexOffsetsTime { get; set; }

        public double[] IntensityFractionWindow {
            get {
                if (IntensityFractionsWindow == null) {
                    ReadIntensityFractions();
                }
                return IntensityFractionsWindow;
            }
        }

        public double[] IntensityFractionTotal {
            get {
                if (IntensityFractionsTotal == null) {
                    ReadIntensityFractions();
                }
                return IntensityFractionsTotal;
            }
        }

        public double[] BasePeakFraction {
            get {
                if (BasePeakFractions == null) {
                    ReadIntensityFractions();
                }
                return BasePeakFractions;
            }
        }

        public int[] PrecursorFullScanNumber {
            get {
                if (PrecursorFullScanNumbers == null)
                    ReadPrecursorData();
                return PrecursorFullScanNumbers;
            }
        }

        public double[] PrecursorIntensity {
            get {
                if (PrecursorIntensities == null)
                    ReadPrecursorData();
                return PrecursorIntensities;
            }
        }

        public double[] PrecursorApexFraction {
            get {
                if (PrecursorApexFractions == null)
                    ReadPrecursorData();
                return PrecursorApexFractions;
            }
        }

        public int[] PrecursorApexOffset {
            get {
                if (PrecursorApexOffsets == null)
                    ReadPrecursorData();
                return PrecursorApexOffsets;
            }
        }
        public double[] PrecursorApexOffsetTime {
            get {
                if (PrecursorApexOffsetsTime == null)
                    ReadPrecursorData();
                return PrecursorApexOffsetsTime;
            }
        }
        #endregion
        #region easy mass access

        internal double GetMz(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity) {
            return GetMz(peakIndex, out npoints, out _, out firstScanInd, out lastScanInd, intensity);
        }
        internal double GetMzUncalibrated(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity) {
            return GetMzUncalibrated(peakIndex, out npoints, out _, out firstScanInd, out lastScanInd, intensity);
        }
        internal double GetMzDia(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity,
            int diaInd) {
            return GetMzDia(peakIndex, out npoints, out _, out firstScanInd, out lastScanInd, intensity, diaInd);
        }

        /// <summary>
        /// The calibrated m/z of the peak at its own intensity.
        /// </summary>
        public double GetMz(int peakIndex) {
            return GetMz(peakIndex, Intensities[peakIndex]);
        }

        public double GetMz(int peakIndex, double intensity) {
            if (MzDependentCalibration == null)
                ReadCalibration();
            return GetMz(peakIndex, out _, out _, out _, intensity);
        }
        public void GetMs2PrecursorData(int ind, out int fullScanNumber, out double intensity, out double apexFraction,
            out int apexOffset, out double apexOffsetTime) {
            // These are the defaults returned when precursor data are missing or ind is out of
            // range: -1 scan, NaN values and zero offset.
            fullScanNumber = -1;
            intensity = Double.NaN;
            apexFraction = Double.NaN;
            apexOffset = 0;
            apexOffsetTime = Double.NaN;
            if (PrecursorIntensities == null) {
                ReadPrecursorData();
            }
            if (PrecursorIntensities == null)
                return;
            if (ind < 0 || ind >= PrecursorIntensities.Length)
                return;
            fullScanNumber = PrecursorFullScanNumbers[ind];
            intensity = PrecursorIntensities[ind];
            apexFraction = PrecursorApexFractions[ind];
            apexOffset = PrecursorApexOffsets[ind];
            apexOffsetTime = PrecursorApexOffsetsTime[ind];
        }
        #endregion

        #endregion
        #region Raw Access
        #region Read
        protected void InitReader() {
            dataReader = BaseLibS.Util.FileUtils.GetBinaryReader(dataPath);
        }
        protected void InitReaderDia(int index) {
            dataReaderDia.Add(index, BaseLibS.Util.FileUtils.GetBinaryReader(GetDataPathDia(index)));
        }
        protected void InitReaderNeucode() {
            dataReaderNeucode = BaseLibS.Util.FileUtils.GetBinaryReader(dataPathNeucode);
        }
        private void ReadVersion() {
            if (!File.Exists(versionPath))
                return;
            BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(versionPath);
            version = read.ReadString();
            read.Close();
        }
        internal void ReadMsmsMatches() {
            if (!File.Exists(msmsMatchesPath))
                return;
            BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(msmsMatchesPath);
            // Reading the match file also sets peakCount from its header, overriding any count
            // read from countPath.
            peakCount = read.ReadInt32();
            MsmsMatches = new int[peakCount][];
            for (int index = 0; index < peakCount; index++) {
                int length = read.ReadInt32();
                // A non-positive length leaves that peak's slot null. This matches the writer,
                // which writes 0 for a null list.
                if (length <= 0)
                    continue;
                int[] matches = new int[length];
                for (int j = 0; j < length; j++) {
                    matches[j] = read.ReadInt32();
                }
                MsmsMatches[index] = matches;
            }
            read.Close();
        }
        internal void ReadMsmsMatchesMulti() {
            if (!File.Exists(msmsMatchesMultiPath))
                return;
            BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(msmsMatchesMultiPath);
            peakCount = read.ReadInt32();
            MsmsMatchesMultiplet = new int[peakCount][];
            for (int index = 0; index < peakCount; index++) {
                int length = read.ReadInt32();
                if (length <= 0)
                    continue;
                int[] matches = new int[length];
                for (int j = 0; j < length; j++) {
                    matches[j] = read.ReadInt32();
                }
                MsmsMatchesMultiplet[index] = matches;
            }
            read.Close();
        }
        /// <summary>
        /// Derives from the MS/MS matches of the peaks (MsmsMatches, MS/MS indices per peak) which
        /// MS/MS scan belongs to which peak, isotope cluster and multiplet (with the label state of
        /// the cluster in it), and the MS/MS matches per multiplet, and writes them. Needs the
        /// isotope clusters with their multiplet indices and the multiplets.
        /// </summary>
        public void CreateMsmsScanInfo(int[] ms2ScanNumbers) {
            msmsScanNumberToPeakIndex = new Dictionary<int, int>();
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            List<int>[] perMultiplet = new List<int>[Math.Max(0, MultipletCount)];
            int[] isoIndices = IsotopeClusterIndices;
            for (int p = 0; p < MsmsMatches.Length; p++) {
                if (MsmsMatches[p] == null) {
                    continue;
                }
                int icInd = isoIndices != null && p < isoIndices.Length ? isoIndices[p] : -1;
                foreach (int ms2Ind in MsmsMatches[p]) {
                    int scanNumber = ms2ScanNumbers[ms2Ind];
                    msmsScanNumberToPeakIndex[scanNumber] = p;
                    if (icInd < 0) {
                        continue;
                    }
                    msmsScanNumberToIsotopeIndex[scanNumber] = icInd;
                    int m = GetGenericIsotopeCluster(icInd).MultipletIndex;
                    if (m < 0 || m >= perMultiplet.Length) {
                        continue;
                    }
                    int layer = Math.Max(0, Array.IndexOf(GetMultiplet(m).IsotopeClusterIndices, icInd));
                    msmsScanNumberToMultipletInfo[scanNumber] = new[] {m, layer, 0};
                    if (perMultiplet[m] == null) {
                        perMultiplet[m] = new List<int>();
                    }
                    perMultiplet[m].Add(ms2Ind);
                }
            }
            MsmsMatchesMultiplet = perMultiplet.Select(l => l?.ToArray()).ToArray();
            WriteScanInfoPeak();
            WriteScanInfoIso();
            WriteScanInfoMulti();
            WriteMsmsMatchesMulti();
        }

        public void WriteMsmsMatchesMulti() {
            BinaryWriter writer = BaseLibS.Util.FileUtils.GetBinaryWriter(msmsMatchesMultiPath);
            writer.Write(MsmsMatchesMultiplet.Length);
            foreach (var array in MsmsMatchesMultiplet) {
                // Null and empty lists are both written as length 0 and read back as null.
                if (array == null || array.Length == 0) writer.Write(0);
                else {
                    writer.Write(array.Length);
                    foreach (var num in array) writer.Write(num);
                }
            }
            writer.Close();
        }
        public void ReadScanInfoMulti() {
            if (!File.Exists(scanInfoPathMulti))
                return;
            System.IO.BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(scanInfoPathMulti);
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            int size = read.ReadInt32();
            for (int i = 0; i < size; i++) {
                int key = read.ReadInt32();
                int[] info = BaseLibS.Util.FileUtils.ReadInt32Array(read);
                msmsScanNumberToMultipletInfo.Add(key, info);
            }
            read.Close();
        }
        public void WriteScanInfoMulti() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(scanInfoPathMulti);
            write.Write(msmsScanNumberToMultipletInfo.Count);
            int[] keys = msmsScanNumberToMultipletInfo.Keys.ToArray();
            foreach (int key in keys) {
                write.Write(key);
                BaseLibS.Util.FileUtils.Write(msmsScanNumberToMultipletInfo[key], write);
            }
            write.Close();
        }
        protected void ReadScanInfoIso() {
            if (!File.Exists(scanInfoPathIso))
                return;
            System.IO.BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(scanInfoPathIso);
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();
            int size = read.ReadInt32();
            for (int i = 0; i < size; i++) {
                int key = read.ReadInt32();
                int info = read.ReadInt32();
                msmsScanNumberToIsotopeIndex.Add(key, info);
            }
            read.Close();
        }
        public void WriteScanInfoIso() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(scanInfoPathIso);
            write.Write(msmsScanNumberToIsotopeIndex.Count);
            int[] keys = msmsScanNumberToIsotopeIndex.Keys.ToArray();
            foreach (int key in keys) {
                write.Write(key);
                int info = msmsScanNumberToIsotopeIndex[key];
                write.Write(info);
            }
            write.Close();
        }
        private void ReadScanInfoPeak() {
            if (!File.Exists(scanInfoPathPeak))
                return;
            System.IO.BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(scanInfoPathPeak);
            msmsScanNumberToPeakIndex = new Dictionary<int, int>();
            int size = read.ReadInt32();
            for (int i = 0; i < size; i++) {
                int key = read.ReadInt32();
                int info = read.ReadInt32();
                msmsScanNumberToPeakIndex.Add(key, info);
            }
            read.Close();
        }
        public void WriteScanInfoPeak() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(scanInfoPathPeak);
            write.Write(msmsScanNumberToPeakIndex.Count);
            int[] keys = msmsScanNumberToPeakIndex.Keys.ToArray();
            foreach (int key in keys) {
                write.Write(key);
                int info = msmsScanNumberToPeakIndex[key];
                write.Write(info);
            }
            write.Close();
        }


        private void ReadMzrtInfo() {
            if (!File.Exists(mzrtInfoPath))
                return;
            System.IO.BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(mzrtInfoPath);
            int size = read.ReadInt32();
            ms1Rt = new double[size];
            for (int i = 0; i < ms1Rt.Length; i++) {
                ms1Rt[i] = read.ReadDouble();
            }
            size = read.ReadInt32();
            ms2Rt = new double[size];
            for (int i = 0; i < ms2Rt.Length; i++) {
                ms2Rt[i] = read.ReadDouble();
            }
            size = read.ReadInt32();
            ms1RtCorrected = new double[size];
            for (int i = 0; i < ms1RtCorrected.Length; i++) {
                ms1RtCorrected[i] = read.ReadDouble();
            }
            size = read.ReadInt32();


            ms2RtCorrected = new double[size];

            for (int i = 0; i < ms2RtCorrected.Length; i++) {
                ms2RtCorrected[i] = read.ReadDouble();
            }
            read.Close();
        }
        #endregion
        #region Write
        public void SetIndexData(bool hasMassBounds) {
            MsUtil.ReadData(
                out double[] cmz,
                out long[] fp,
                out double[] intens,
                out double[] minTimes,
                out double[] maxTimes,
                basePath + Suffix.peaksI,
                hasMassBounds,
                out double[] minMz, out double[] maxMz);
            // The peak count comes from the freshly read index and replaces any cached value.
            peakCount = cmz.Length;
            CenterMz = cmz;
            Intensities = intens;
            MinTimes = minTimes;
            MaxTimes = maxTimes;
            FilePos = fp;
            // The m/z bounds are stored only when the index file carries them. Otherwise the
            // existing arrays are left untouched.
            if (hasMassBounds) {
                MinMz = minMz;
                MaxMz = maxMz;
            }
        }
        public void SetIndexDataDiaCount(int count) {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(diaCountPath);
            write.Write(count);
            write.Close();
        }
        public void SetIndexDataDia(int index) {
            MsUtil.ReadData(
                out double[] cmz,
                out long[] fp,
                out double[] intens,
                out double[] minTimes,
                out double[] maxTimes,
                basePath + Suffix.peaks + ".dia" + index + "i", false,
                out _, out _);
            if (peakCountDia == null) {
                peakCountDia = new Dictionary<int, int>();
            }
            // The count is kept only in memory until WriteCountDia persists it.
            peakCountDia[index] = cmz.Length;
            centerMzDia[index] = new PersistentArray<double>(Suffix.peaksCmz + ".dia" + index);
            centerMzDia[index].PrependPath(basePath);
            centerMzDia[index].Data = cmz;

            intensitiesDia[index] = new PersistentHybridArray(Suffix.peaksInt + ".dia" + index);
            intensitiesDia[index].PrependPath(basePath);
            intensitiesDia[index].Data = intens;

            minTimesDia[index] = new PersistentHybridArray(Suffix.peaksMinT + ".dia" + index);
            minTimesDia[index].PrependPath(basePath);
            minTimesDia[index].Data = minTimes;

            maxTimesDia[index] = new PersistentHybridArray(Suffix.peaksMaxT + ".dia" + index);
            maxTimesDia[index].PrependPath(basePath);
            maxTimesDia[index].Data = maxTimes;

            filePosDia[index] = new PersistentArray<long>(Suffix.peaksFilePos + ".dia" + index);
            filePosDia[index].PrependPath(basePath);
            filePosDia[index].Data = fp;
        }
        public void SetIndexDataDiaEmpty(int index) {
            centerMzDia[index] = new PersistentArray<double>(Suffix.peaksCmz + ".dia" + index);
            centerMzDia[index].PrependPath(basePath);
            intensitiesDia[index] = new PersistentHybridArray(Suffix.peaksInt + ".dia" + index);
            intensitiesDia[index].PrependPath(basePath);
            minTimesDia[index] = new PersistentHybridArray(Suffix.peaksMinT + ".dia" + index);
            minTimesDia[index].PrependPath(basePath);
            maxTimesDia[index] = new PersistentHybridArray(Suffix.peaksMaxT + ".dia" + index);
            maxTimesDia[index].PrependPath(basePath);
            filePosDia[index] = new PersistentArray<long>(Suffix.peaksFilePos + ".dia" + index);
            filePosDia[index].PrependPath(basePath);
        }
        public void SetIndexDataNeucode() {
            MsUtil.ReadData(out double[] cmz, out long[] fp, out double[] intens, out double[] minTimes, out double[] maxTimes,
                basePath + Suffix.peaksNeucodeI, true, out double[] minMz, out double[] maxMz);
            peakCountNeucode = cmz.Length;
            CenterMzNeucode = cmz;
            IntensitiesNeucode = intens;
            MinTimesNeucode = minTimes;
            MaxTimesNeucode = maxTimes;
            FilePosNeucode = fp;
            MinMzNeucode = minMz;
            MaxMzNeucode = maxMz;
        }

        public void WriteVersion() {
            BinaryWriter versionWriter = BaseLibS.Util.FileUtils.GetBinaryWriter(versionPath);
            versionWriter.Write("1.0.0.0");
            versionWriter.Close();
        }

        public void WriteMsmsMatches() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(msmsMatchesPath);
            write.Write(MsmsMatches.Length);
            // The file layout is: the number of peaks, then for each peak its match count followed
            // by that many MS2 indices. ReadMsmsMatches expects exactly this layout.
            foreach (var arr in MsmsMatches) {
                if (arr == null)
                    write.Write(0);
                else {
                    write.Write(arr.Length);
                    foreach (int ind in arr) {
                        write.Write(ind);
                    }
                }
            }
            write.Close();
        }

        public void WriteIntensityFractions() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(intensityFractionPath);
            BaseLibS.Util.FileUtils.Write(IntensityFractionsWindow, write);
            BaseLibS.Util.FileUtils.Write(IntensityFractionsTotal, write);
            BaseLibS.Util.FileUtils.Write(BasePeakFractions, write);
            write.Close();
        }
        public void WritePrecursorData() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(precursorDataPath);
            BaseLibS.Util.FileUtils.Write(PrecursorFullScanNumbers, write);
            BaseLibS.Util.FileUtils.Write(PrecursorIntensities, write);
            BaseLibS.Util.FileUtils.Write(PrecursorApexFractions, write);
            BaseLibS.Util.FileUtils.Write(PrecursorApexOffsets, write);
            BaseLibS.Util.FileUtils.Write(PrecursorApexOffsetsTime, write);
            write.Close();
        }
        public void WriteQuartiles() {
            // Three dictionaries are written in order, each as a count followed by key and
            // interpolator pairs. ReadQuartiles depends on this order.
            var write = FileUtils.GetBinaryWriter(quartilePath);
            write.Write(Medians10.Count);
            foreach (var item in Medians10) {
                write.Write(item.Key);
                item.Value.Write(write);
            }
            write.Write(Medians20.Count);
            foreach (var item in Medians20) {
                write.Write(item.Key);
                item.Value.Write(write);
            }
            write.Write(Medians21.Count);
            foreach (var item in Medians21) {
                write.Write(item.Key);
                item.Value.Write(write);
            }
            write.Close();
        }

        public Dictionary<int, LinearInterpolator> Medians10 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21 { get; set; }
        private void ReadQuartiles() {
            var read = FileUtils.GetBinaryReader(quartilePath);
            int num = read.ReadInt32();
            Medians10 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < num; i++) {
                var key = read.ReadInt32();
                LinearInterpolator value = new LinearInterpolator(read);
                Medians10.Add(key, value);
            }
            num = read.ReadInt32();
            Medians20 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < num; i++) {
                int key = read.ReadInt32();
                LinearInterpolator value = new LinearInterpolator(read);
                Medians20.Add(key, value);
            }
            num = read.ReadInt32();
            Medians21 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < num; i++) {
                int key = read.ReadInt32();
                LinearInterpolator value = new LinearInterpolator(read);
                Medians21.Add(key, value);
            }
            read.Close();
        }
        internal void ReadIntensityFractions() {
            if (!File.Exists(intensityFractionPath))
                return;
            BinaryReader read = FileUtils.GetBinaryReader(intensityFractionPath);
            IntensityFractionsWindow = FileUtils.ReadDoubleArray(read);
            IntensityFractionsTotal = FileUtils.ReadDoubleArray(read);
            BasePeakFractions = FileUtils.ReadDoubleArray(read);
            read.Close();
        }
        internal void ReadPrecursorData() {
            if (!File.Exists(precursorDataPath))
                return;
            BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(precursorDataPath);
            PrecursorFullScanNumbers = FileUtils.ReadInt32Array(read);
            PrecursorIntensities = FileUtils.ReadDoubleArray(read);
            PrecursorApexFractions = FileUtils.ReadDoubleArray(read);
            PrecursorApexOffsets = FileUtils.ReadInt32Array(read);
            PrecursorApexOffsetsTime = FileUtils.ReadDoubleArray(read);
            read.Close();
        }
        public void WriteMzrtInfo() {
            System.IO.BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(mzrtInfoPath);
            // Four arrays are written, each prefixed by its length, in the order ReadMzrtInfo
            // expects.
            write.Write(ms1Rt.Length);
            foreach (double t in ms1Rt) {
                write.Write(t);
            }
            write.Write(ms2Rt.Length);
            foreach (double t in ms2Rt) {
                write.Write(t);
            }
            write.Write(ms1RtCorrected.Length);
            foreach (double t in ms1RtCorrected) {
                write.Write(t);
            }
            write.Write(ms2RtCorrected.Length);
            foreach (double t in ms2RtCorrected) {
                write.Write(t);
            }
            write.Close();
        }
        #endregion
        #region Optimization (not stored in member)
        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax, bool recalTimes) {
            List<int> peaksInInterval = new List<int>();
            for (int i = 0; i < PeakCount; i++) {
                double s = MinTimes[i];
                // With recalTimes, both peak time bounds are mapped through the retention-time
                // calibration before comparison, so the query range is in calibrated time.
                if (recalTimes) {
                    s = GetCalibratedRtFromRt(s);
                }
                double e = MaxTimes[i];
                if (recalTimes) {
                    e = GetCalibratedRtFromRt(e);
                }
                // Time overlap is strict, so a peak that merely touches the range boundary is
                // excluded.
                if (s >= rtRangeMax || e <= rtRangeMin) continue;
                // A peak is kept if its m/z widened by 50 ppm either way overlaps the query range.
                // A peak at 1000.0 spans 999.95 to 1000.05.
                if (!(CenterMz[i] * 0.99995 < mzRangeMax) || !(CenterMz[i] * 1.00005 > mzRangeMin)) continue;
                peaksInInterval.Add(i);
            }
            return peaksInInterval.ToArray();
        }
        public int[] GetPeaksInRectangleNeucode(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax, bool recalTimes) {
            List<int> peaksInInterval = new List<int>();
            for (int i = 0; i < PeakCountNeucode; i++) {
                double s = MinTimesNeucode[i];
                if (recalTimes) {
                    s = GetCalibratedRtFromRt(s);
                }
                double e = MaxTimesNeucode[i];
                if (recalTimes) {
                    e = GetCalibratedRtFromRt(e);
                }
                if (s >= rtRangeMax || e <= rtRangeMin) continue;
                if (!(CenterMzNeucode[i] * 0.99995 < mzRangeMax) || !(CenterMzNeucode[i] * 1.00005 > mzRangeMin)) continue;
                peaksInInterval.Add(i);
            }
            return peaksInInterval.ToArray();
        }
        public int[] GetPeaksInRectangleDia(double xMin, double xMax, double yMin, double yMax, bool recalTimes, int diaInd) {
            List<int> peaksInInterval = new List<int>();
            for (int i = 0; i < GetPeakCountDia(diaInd); i++) {
                double s = GetMinTimesDia(diaInd)[i];
                if (recalTimes) {
                    s = GetCalibratedRtFromRt(s);
                }
                double e = GetMaxTimesDia(diaInd)[i];
                if (recalTimes) {
                    e = GetCalibratedRtFromRt(e);
                }
                if (s >= yMax || e <= yMin) continue;
                if (!(GetCenterMzDia(diaInd)[i] * 0.99995 < xMax) || !(GetCenterMzDia(diaInd)[i] * 1.00005 > xMin)) continue;
                peaksInInterval.Add(i);
            }
            return peaksInInterval.ToArray();
        }

        /// <summary>
        /// Only the main data reader is closed here. The DIA and NeuCode readers stay open.
        /// </summary>
        public void DisposeDataReaders() {
            if (dataReader != null) {
                dataReader.Close();
                dataReader = null;
            }
        }
        #endregion
        #region advanced Write
        internal void WriteMassErrorNorm() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(massErrorNormPath);
            // Without a fitted normalisation, a default function built from 5.0 is written, so the
            // file always exists after this call.
            if (massErrorNormalization == null) {
                (new MaxQuantLibS.Data.AutocorrFitfunc(5.0)).Write(write);
            }
            else {
                massErrorNormalization.Write(write);
            }
            write.Close();
        }
        public void WriteChargePairs() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(chargePairsPath);
            write.Write(chargePairs.Length);
            foreach (int[] cp in chargePairs) {
                write.Write(cp[0]);
                write.Write(cp[1]);
            }
            write.Close();
        }
        public void WriteIntensityCorrection() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(intensityCorrectionsPath);
            intensityCorrectionMz.Write(write);
            intensityCorrectionRt.Write(write);
            write.Close();
        }
        public void WriteCompositionInfo() {
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(compositionInfoPath);
            compositionInfo.Write(write);
            write.Close();
        }
        public virtual void WriteCalibration() {
            // The layout is: spline count, each spline, the scan-correction count with its
            // doubles, the intensity interpolator, then the ppm flag. ReadCalibration reads it in
            // this exact order.
            BinaryWriter write = BaseLibS.Util.FileUtils.GetBinaryWriter(calibrationPath);
            write.Write(MzDependentCalibration.Length);
            for (int i = 0; i < MzDependentCalibration.GetLength(0); i++) {
                MzDependentCalibration[i].Write(write);
            }
            write.Write(scanDependentCalibration.Length);
            foreach (double t in scanDependentCalibration) {
                write.Write(t);
            }
            // intensDependentCalibration and scanDependentCalibration must both be set before
            // writing.
            intensDependentCalibration.Write(write);
            write.Write(MassRecalibrationInPpm);
            write.Close();
        }
        #endregion
        #region advanced read
        public virtual void ReadCalibration() {
            if (!File.Exists(calibrationPath))
                return;
            BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(calibrationPath);
            int mzSplineCount = read.ReadInt32();
            // Calibration is loaded lazily. Many accessors call this when MzDependentCalibration
            // is null, so a missing file leaves every calibration member null.
            MzDependentCalibration = new CubicSpline[mzSplineCount];
            for (int index = 0; index < mzSplineCount; index++) {
                MzDependentCalibration[index] = new CubicSpline(read);
            }
            int scanNumberCount = read.ReadInt32();
            scanDependentCalibration = new double[scanNumberCount];
            for (int index = 0; index < scanNumberCount; index++) {
                scanDependentCalibration[index] = read.ReadDouble();
            }
            intensDependentCalibration = new LinearInterpolator(read);
            MassRecalibrationInPpm = read.ReadBoolean();
            read.Close();
        }


        public CubicSpline[] MzDependentCalibration { get; set; }

        public bool MassRecalibrationInPpm { get; set; }

        public void ReadCompositionInfo() {
            if (!File.Exists(compositionInfoPath))
                return;
            BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(compositionInfoPath);
            compositionInfo = new MaxQuantPLibS.Features.CompositionInfo(read);
            read.Close();
        }

        internal void ReadMassErrorNorm() {
            if (!File.Exists(massErrorNormPath))
                return;
            System.IO.BinaryReader read = FileUtils.GetBinaryReader(massErrorNormPath);
            massErrorNormalization = new MaxQuantLibS.Data.AutocorrFitfunc(read);
            read.Close();
        }

        internal void ReadChargePairs() {
            if (!File.Exists(chargePairsPath))
                return;
            System.IO.BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(chargePairsPath);
            int pairCount = read.ReadInt32();
            chargePairs = new int[pairCount][];
            for (int index = 0; index < chargePairs.Length; index++) {
                chargePairs[index] = new int[2];
                chargePairs[index][0] = read.ReadInt32();
                chargePairs[index][1] = read.ReadInt32();
            }
            read.Close();
        }

        internal void ReadIntensityCorrection() {
            if (!File.Exists(intensityCorrectionsPath))
                return;
            System.IO.BinaryReader read = BaseLibS.Util.FileUtils.GetBinaryReader(intensityCorrectionsPath);
            intensityCorrectionMz = new BaseLibS.Num.LinearInterpolator(read);
            intensityCorrectionRt = new BaseLibS.Num.LinearInterpolator(read);
            read.Close();
        }
        #endregion
        #region advanced mass access
        #region Details
        /// <summary>
        /// calculates an improved mass esimate using the full isotope pattern
        /// </summary>
        /// <returns>the calibrated masss of the monoisotopic peak</returns>
        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts) {
            return GetMassEstimate(isoClusterIndices, isoPatternStart, massShifts, out _, out _, out _);
        }
        public double GetMassEstimateDia(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, int diaInd) {
            return GetMassEstimateDia(isoClusterIndices, isoPatternStart, massShifts, out _, diaInd);
        }
        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, out int npoints,
            out int nscans, out int niso) {
            if (MzDependentCalibration == null)
                ReadCalibration();
            return GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices, isoPatternStart, massShifts, out npoints, out nscans,
                out niso);
        }
        internal double GetMassEstimateDia(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, out int npoints,
            int diaInd) {
            if (MzDependentCalibration == null)
                ReadCalibration();
            return GetFullIsotopePatternMassEstimateNoBootstrapDia(isoClusterIndices, isoPatternStart, massShifts, out npoints, diaInd);
        }
        private double GetFullIsotopePatternMassEstimateNoBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, out int npoints, out int nscans, out int niso) {
            npoints = 0;
            niso = 0;
            double sum = 0;
            double intens = 0;
            int firstScanInd = int.MaxValue;
            int lastScanInd = int.MinValue;
            int isop = 0;
            while (isop < isoClusterIndices.Count) {
                // A negative cluster index marks an absent label state. It adds nothing to the
                // weighted mass, the intensity, the points or the isotope count.
                if (isoClusterIndices[isop] < 0) {
                    isop++;
                    continue;
                }
                double mass =
                GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices[isop], isotopePatternStart[isop],
                    out double iInt,
                    out int npo, out int fsi, out int lsi, out int isonum);
                firstScanInd = Math.Min(fsi, firstScanInd);
                lastScanInd = Math.Max(lsi, lastScanInd);
                // Each cluster's mass is moved back by its label mass shift before averaging. All
                // label states thus estimate the same base mass, weighted by cluster intensity.
                sum += (mass - massShifts[isop]) * iInt;
                intens += iInt;
                npoints += npo;
                niso += isonum;
                isop++;
            }
            // nscans counts inclusive scans. Indices 10 to 14 give 5. If every cluster is absent,
            // the int.MaxValue and int.MinValue extremes remain.
            nscans = lastScanInd - firstScanInd + 1;
            // With no present cluster, intens stays 0 and the result is NaN.
            return sum / intens;
        }
        private double GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, out int npoints, out int nscans, out int niso) {
            npoints = 0;
            niso = 0;
            double sum = 0;
            double intens = 0;
            int firstScanInd = int.MaxValue;
            int lastScanInd = int.MinValue;
            int isop = 0;
            while (isop < isoClusterIndices.Count) {
                if (isoClusterIndices[isop] < 0) {
                    isop++;
                    continue;
                }
                double mass =
                GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(isoClusterIndices[isop], isotopePatternStart[isop],
                    out double iInt,
                    out int npo, out int fsi, out int lsi, out int isonum);
                firstScanInd = Math.Min(fsi, firstScanInd);
                lastScanInd = Math.Max(lsi, lastScanInd);
                sum += (mass - massShifts[isop]) * iInt;
                intens += iInt;
                npoints += npo;
                niso += isonum;
                isop++;
            }
            nscans = lastScanInd - firstScanInd + 1;
            return sum / intens;
        }
        private double GetFullIsotopePatternMassEstimateNoBootstrapDia(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, out int npoints, int diaInd) {
            npoints = 0;
            double sum = 0;
            double intens = 0;
            for (int isop = 0; isop < isoClusterIndices.Count; isop++) {
                if (isoClusterIndices[isop] < 0) continue;
                double mass =
                    GetFullIsotopePatternMassEstimateNoBootstrapDia(isoClusterIndices[isop], isotopePatternStart[isop], out double iInt,
                        out int npo, diaInd);
                sum += (mass - massShifts[isop]) * iInt;
                intens += iInt;
                npoints += npo;
            }
            return sum / intens;
        }
        #endregion
        #region multiplet access

        internal int GetMultipletCharge(Multiplet sc) {
            // The charge of a multiplet is taken from its first isotope cluster.
            return (GetIsotopeClusterCharge(sc.IsotopeClusterIndices[0]));
        }
        internal int GetMultipletChargeDia(Multiplet sc, int diaInd) {
            return (GetIsotopeClusterChargeDia(sc.IsotopeClusterIndices[0], diaInd));
        }

        public Dictionary<int, int> GetMultipletCluster2ChargePair() {
            if (chargePairs == null)
                ReadCalibration();
            Dictionary<int, int> result = new Dictionary<int, int>();
            for (int index = 0; index < ChargePairs.Length; index++) {
                int[] pair = chargePairs[index];
                if (!result.ContainsKey(pair[0]))
                    result.Add(pair[0], index);
                if (!result.ContainsKey(pair[1]))
                    result.Add(pair[1], index);
            }
            return result;
        }
        internal double GetCalibratedMultipletMass(Multiplet sc) {
            return GetFullIsotopePatternMassEstimateNoBootstrap(sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, out _,
                out _, out _);
        }
        internal double GetUncalibratedMultipletMass(Multiplet sc) {
            return GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, out _,
                out _, out _);
        }
        internal double GetCalibratedMultipletMassDia(Multiplet sc, int diaInd) {
            return GetFullIsotopePatternMassEstimateNoBootstrapDia(sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, out _,
                diaInd);
        }
        #endregion
        #region easy mass access

        public int[] GetMsmsIdsForMultiplet(int multipletId) {
            if (MsmsMatchesMultiplet == null)
                ReadMsmsMatchesMulti();
            // This returns an empty array when the file is absent or the multiplet has no matches,
            // never null.
            return MsmsMatchesMultiplet != null ? (MsmsMatchesMultiplet[multipletId] ?? new int[0]) : new int[0];
        }
        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber) {
            if (msmsScanNumberToMultipletInfo == null)
                ReadScanInfoMulti();
            if (msmsScanNumberToMultipletInfo == null)
                return null;
            if (!(msmsScanNumberToMultipletInfo.ContainsKey(scanNumber)))
                return null;
            int[] value = msmsScanNumberToMultipletInfo[scanNumber];
            // An empty info array is reported as null, the same as an unknown scan.
            return (value.Length == 0) ? null : value;
        }
        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber) {
            if (msmsScanNumberToIsotopeIndex == null)
                ReadScanInfoIso();
            if (msmsScanNumberToIsotopeIndex == null)
                return -1;
            // -1 stands for no cluster or no mapping file.
            return !(msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber)) ? -1 : msmsScanNumberToIsotopeIndex[scanNumber];
        }
        public int GetPeakIndexForMsmsScanNumber(int scanNumber) {
            if (msmsScanNumberToPeakIndex == null)
                ReadScanInfoPeak();
            if (msmsScanNumberToPeakIndex == null)
                return -1;
            if (!(msmsScanNumberToPeakIndex.ContainsKey(scanNumber)))
                return -1;
            return msmsScanNumberToPeakIndex[scanNumber];
        }
        public void SetRawInfo(int[] ms2ScanNumbersIn, double[] ms1RtIn, double[] ms2RtIn) {
            Ms2ScanNumbers = ms2ScanNumbersIn;
            ms1Rt = ms1RtIn;
            // The corrected arrays start as copies of the raw ones, so a later calibration never
            // changes ms1Rt or ms2Rt.
            ms1RtCorrected = (double[])ms1Rt.Clone();
            ms2Rt = ms2RtIn;
            ms2RtCorrected = (double[])ms2Rt.Clone();
        }
        #endregion
        #region easy RT access
        public void SetCalibratedRt(double[] newRt) {
            if (ms1Rt == null)
                ReadMzrtInfo();
            if (newRt == null)
                newRt = ms1Rt;
            if (newRt == null || ms1Rt == null)
                return;
            double[] newDelta = new double[newRt.Length];
            for (int i = 0; i < newDelta.Length; i++) {
                // newRt must have at least ms1Rt's length. The delta for each MS1 scan is the
                // corrected time minus the raw time.
                newDelta[i] = newRt[i] - ms1Rt[i];
            }
            // MS2 times get no own calibration. Each takes the delta of the closest MS1 time.
            ms2RtCorrected = Apply(ms1Rt, newDelta, ms2Rt);
            ms1RtCorrected = newRt;
        }
        private static double Apply(double[] t, IList<double> deltat, double oldTime) {
            int index = ArrayUtils.ClosestIndex(t, oldTime);
            // If no valid closest index exists, the time passes through unchanged.
            return ((index < 0) || (index >= deltat.Count)) ? oldTime : oldTime + deltat[index];
        }
        private static double[] Apply(double[] t, IList<double> deltat, IList<double> oldTimes) {
            double[] results = new double[oldTimes.Count];
            for (int i = 0; i < oldTimes.Count; i++) {
                results[i] = Apply(t, deltat, oldTimes[i]);
            }
            return results;
        }
        public double[] CalibratedRt {
            get {
                if (ms1Rt == null)
                    ReadMzrtInfo();
                return ms1RtCorrected;
            }

        }

        public void GetRtCalibrationFunction(out double[] rt, out double[] deltaRt) {
            if (ms1Rt == null || ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0)
                ReadMzrtInfo();
            rt = ms1Rt;
            if (rt == null) {
                deltaRt = null;
                return;
            }
            deltaRt = new double[rt.Length];
            for (int i = 0; i < rt.Length; i++) {
                deltaRt[i] = ms1RtCorrected[i] - ms1Rt[i];
            }
        }
        public double GetCalibratedRtFromRt(double time) {
            if (ms1Rt == null || ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0)
                ReadMzrtInfo();
            if (ms1RtCorrected.Length == 0)
                return time;
            // Times outside the measured range are clamped to the first or last calibrated value
            // rather than extrapolated.
            if (time <= ms1Rt[0])
                return ms1RtCorrected[0];
            if (time >= ms1Rt[ms1Rt.Length - 1])
                return ms1RtCorrected[ms1Rt.Length - 1];
            //calculate weights
            int x = Array.BinarySearch(ms1Rt, time);
            if (x >= 0)
                return ms1RtCorrected[x];
            // For a missing value, BinarySearch returns the bitwise complement of the insertion
            // point. ind1 is that insertion point and ind0 is the element just below it.
            int ind0 = -x - 2; //indices sorounding x
            int ind1 = -x - 1;
            if ((ind0 < 0 || ind0 >= ms1Rt.Length) && (ind1 < 0 || ind1 >= ms1Rt.Length))
                return ms1RtCorrected.Length == 0 ? double.NaN : ms1RtCorrected.Last();
            if (ind0 < 0 || ind0 >= ms1Rt.Length)
                return ms1Rt[ind1];
            if (ind1 < 0 || ind1 >= ms1Rt.Length)
                return ms1Rt[ind1];
            double l = ms1Rt[ind0];
            double u = ms1Rt[ind1];
            // This is linear interpolation between the neighbouring calibrated times. For example,
            // raw 10 and 12 map to 10.5 and 12.9, so raw 11 maps to 11.7.
            return ((time - l) * ms1RtCorrected[ind1] + (u - time) * ms1RtCorrected[ind0]) /
                   (u - l);
        }
        public double GetDecalibratedRt(double time) {
            if (ms1Rt == null)
                ReadMzrtInfo();
            if (ms1RtCorrected == null)
                return time;
            if (time <= ms1RtCorrected[0])
                return ms1Rt[0];
            if (time >= ms1RtCorrected[ms1RtCorrected.Length - 1])
                return ms1Rt[ms1Rt.Length - 1];
            //calculate weights
            int x = Array.BinarySearch(ms1RtCorrected, time);
            if (x >= 0)
                return ms1Rt[x];
            int ind0 = -x - 2; //indices sorounding x
            int ind1 = -x - 1;
            double l = ms1RtCorrected[ind0];
            if (ind1 >= ms1RtCorrected.Length)
                return ms1Rt[ind0];
            double u = ms1RtCorrected[ind1];
            // This is the inverse mapping: the corrected time is located in ms1RtCorrected and
            // interpolated back onto raw ms1Rt. It assumes the corrected times are ascending.
            return ((time - l) * ms1Rt[ind1] + (u - time) * ms1Rt[ind0]) / (u - l);
        }
        #endregion
        #region Quartile access
        public void GetRatioNorm10(double r, double intens, out double rnorm, int[] counts, int maxLabeledAa) {
            if (Medians10 == null)
                ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians10, counts, maxLabeledAa + 1);
        }
        public void GetRatioNorm20(double r, double intens, out double rnorm, int[] counts, int maxLabeledAa) {
            if (Medians10 == null)
                ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians20, counts, maxLabeledAa + 1);
        }
        public void GetRatioNorm21(double r, double intens, out double rnorm, int[] counts, int maxLabeledAa) {
            if (Medians10 == null)
                ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians21, counts, maxLabeledAa + 1);
        }
        #endregion
        #region access to Multiplets
        public Multiplet[] Multiplets {
            get {
                if (multiplets == null)
                    ReadMultiplets();
                return multiplets;
            }
            set {
                multiplets = value;
            }
        }

        public void ReadMultiplets() {
            BinaryReader multipletReader = FileUtils.GetBinaryReader(multipletPath);
            int num = multipletReader.ReadInt32();
            multiplets = new Multiplet[num];
            for (int i = 0; i < num; i++) {
                multiplets[i] = new Multiplet(multipletReader);
            }
            multipletReader.Close();
        }
        public int MultipletCount {
            get {
                if (multiplets == null) {
                    try {
                        ReadMultiplets();
                    } catch (FileNotFoundException) {
                        multiplets = new Multiplet[0];
                        return 0;
                    }
                }
                return multiplets.Length;
            }
        }
        #endregion
        #region misc
        /// <summary>
        /// This releases cached arrays and readers so that large per-file data can be collected.
        /// Many members are null afterwards, and later accessors reload from disk.
        /// </summary>
        public virtual void Dispose() {
            minTimes.Dispose();
            maxTimes.Dispose();
            centerMz.Dispose();
            if (MsmsMatches != null) {
                for (int i = 0; i < MsmsMatches.Length; i++) {
                    MsmsMatches[i] = null;
                }
                MsmsMatches = null;
            }
            if (MsmsMatchesMultiplet != null) {
                for (int i = 0; i < MsmsMatchesMultiplet.Length; i++) {
                    MsmsMatchesMultiplet[i] = null;
                }
                MsmsMatchesMultiplet = null;
            }
            if (chargePairs != null) {
                for (int i = 0; i < chargePairs.Length; i++) {
                    chargePairs[i] = null;
                }
                chargePairs = null;
            }
            if (intensityCorrectionMz != null) {
                intensityCorrectionMz.Dispose();
                intensityCorrectionMz = null;
            }
            if (intensityCorrectionRt != null) {
                intensityCorrectionRt.Dispose();
                intensityCorrectionRt = null;
            }
            if (IsoClusterIdsByCharge != null) {
                for (int i = 0; i < IsoClusterIdsByCharge.Length; i++) {
                    IsoClusterIdsByCharge[i] = null;
                }
                IsoClusterIdsByCharge = null;
            }
            if (dataReader != null) {
                dataReader.Close();
                dataReader = null;
            }
            if (msmsScanNumberToMultipletInfo != null) {
                int[] keys = msmsScanNumberToMultipletInfo.Keys.ToArray();
                foreach (int key in keys) {
                    msmsScanNumberToMultipletInfo[key] = null;
                }
                msmsScanNumberToMultipletInfo.Clear();
                msmsScanNumberToMultipletInfo = null;
            }
            if (msmsScanNumberToPeakIndex != null) {
                msmsScanNumberToPeakIndex.Clear();
                msmsScanNumberToPeakIndex = null;
            }
            if (msmsScanNumberToIsotopeIndex != null) {
                msmsScanNumberToIsotopeIndex.Clear();
                msmsScanNumberToIsotopeIndex = null;
            }
            if (multiplets != null) {
                for (int i = 0; i < multiplets.Length; i++) {
                    if (multiplets[i] != null) {
                        multiplets[i].Dispose();
                        multiplets[i] = null;
                    }
                }
                multiplets = null;
            }
            version = null;
            Intensities = null;
            FilePos = null;
            FilePosNeucode = null;
            isotopeClusterPath = null;
            dataPath = null;
            dataPathNeucode = null;
            quartilePath = null;
            IsotopeClusterIndices = null;
            MsmsMatches = null;
            chargePairs = null;
            MzDependentCalibration = null;
            if (intensDependentCalibration != null) {
                intensDependentCalibration.Dispose();
                intensDependentCalibration = null;
            }
            Ms2ScanNumbers = null;
            ms1Rt = null;
            ms2Rt = null;
            ms1RtCorrected = null;
            ms2RtCorrected = null;
            IsoClusterIdsByCharge = null;
            scanDependentCalibration = null;
            if (Medians10 != null) {
                int[] medianKeys = Medians10.Keys.Where(key => Medians10[key] != null).ToArray();
                foreach (int key in medianKeys) {
                    Medians10[key].Dispose();
                    Medians10[key] = null;
                }
                Medians10.Clear();
                Medians10 = null;
            }
            if (Medians20 != null) {
                int[] medianKeys = Medians20.Keys.Where(key => Medians20[key] != null).ToArray();
                foreach (int key in medianKeys) {
                    Medians20[key].Dispose();
                    Medians20[key] = null;
                }
                Medians20.Clear();
                Medians20 = null;
            }
            if (Medians21 != null) {
                int[] medianKeys = Medians21.Keys.Where(key => Medians21[key] != null).ToArray();
                foreach (int key in medianKeys) {
                    Medians21[key].Dispose();
                    Medians21[key] = null;
                }
                Medians21.Clear();
                Medians21 = null;
            }
        }


        public int CountSequencedPeaks(out int multi) {
            if (MsmsMatches == null)
                ReadMsmsMatches();
            if (MsmsMatches == null) {
                multi = 0;
                return 0;
            }
            int sequenced = 0;
            multi = 0;

            for (int ind = 0; ind < PeakCount; ind++) {
                int[] msms = MsmsMatches[ind];
                // Peaks with null match lists count neither as sequenced nor as multiply
                // sequenced.
                if (msms == null) continue;
                if (msms.Length != 0) sequenced++;
                if (msms.Length > 1) multi++;
            }
            return sequenced;
        }

        public int CountSequencedSils(Identifications silIden, out int multi, out int identified) {
            if (MsmsMatches == null)
                ReadMsmsMatches();
            if (MsmsMatches == null) {
                multi = 0;
                identified = 0;
                return 0;
            }
            int sequenced = 0;
            multi = 0;
            identified = 0;
            for (int mI = 0; mI < MultipletCount; mI++) {
                int[] msmsIds = GetMsmsIdsForMultiplet(mI);
                if (msmsIds.Length != 0) sequenced++;
                if (msmsIds.Length > 1) multi++;
                if (IsIdentified(msmsIds, silIden)) identified++;
            }
            return sequenced;
        }
        private bool IsIdentified(IEnumerable<int> msmsIds, Identifications silIden) {
            foreach (var id in msmsIds) {
                // msmsIds are MS2 indices and are mapped to scan numbers through Ms2ScanNumbers
                // before the lookup.
                int scanNumber = Ms2ScanNumbers[id];
                int peakIndex = silIden.GetIndexByScanNumber(scanNumber);
                if (peakIndex < 0)
                    continue;

                // One identified scan is enough.
                return true;
            }
            return false;
        }

        #endregion
        #endregion
        #endregion
        private MaxQuantLibS.Data.Multiplet[] multiplets;


        public void SetTimeDependentMassCorrection(double[] corr, bool isPpm) {
            scanDependentCalibration = corr;
            MassRecalibrationInPpm = isPpm;
        }
        public static int Convert(int[] ms2IndToMs1Ind, int ms2Ind) {
            if (ms2Ind < 0)
                return ms2Ind;
            // Negative indices pass through unchanged. Indices past the end map to one past the
            // last MS1 index. For example, a final entry of 41 gives 42.
            if (ms2Ind >= ms2IndToMs1Ind.Length) return ms2IndToMs1Ind[ms2IndToMs1Ind.Length - 1] + 1;
            return ms2IndToMs1Ind[ms2Ind];
        }

        public void FillIntensityPercentage(RawFileLayer rawFile) {
            // The arrays are zero-filled placeholders sized to the MS2 count and written to disk
            // immediately.
            IntensityFractionsWindow = new double[rawFile.Ms2Count];
            IntensityFractionsTotal = new double[rawFile.Ms2Count];
            BasePeakFractions = new double[rawFile.Ms2Count];
            WriteIntensityFractions();
        }
        public void FillPrecursorIntensity(RawFileLayer rawFile, GenericPeakListLayer peakList) {
            peakList.PrecursorFullScanNumbers = new int[rawFile.Ms2Count];
            peakList.PrecursorIntensities = new double[rawFile.Ms2Count];
            peakList.PrecursorApexFractions = new double[rawFile.Ms2Count];
            peakList.PrecursorApexOffsets = new int[rawFile.Ms2Count];
            peakList.PrecursorApexOffsetsTime = new double[rawFile.Ms2Count];
            for (int i = 0; i < rawFile.Ms2Count; i++) {
                // -1 marks MS2 scans with no assigned precursor full scan.
                peakList.PrecursorFullScanNumbers[i] = -1;
            }
            peakList.WritePrecursorData();
        }
        public abstract void EnsureIsotopeClusters();
        public abstract void EnsureIsotopeClustersDia(int index);
        public abstract void ClearIsotopeClustersDia();
        public abstract int IsotopeClusterCount { get; }
        public abstract int GetIsotopeClusterCountDia(int index);
        public abstract int[] GetIsotopeClusterMembers(int index);
        public int[][] IsoClusterIdsByCharge { get; set; }

        public int[][] GetIsotopeClusterIdsByChargeDia(int index) { return isotopeClusterIdsByChargeDia[index]; }

        public void SetIsotopeClusterIdsByChargeDia(int index, int[][] value) {
            isotopeClusterIdsByChargeDia[index] = value;
        }
        public void Recalibrate3(LinearInterpolator li) {
            intensDependentCalibration = li;
        }

        public void Recalibrate2(int nranges, CubicSpline cs) {
            // Every range shares the same spline instance.
            MzDependentCalibration = new CubicSpline[nranges];
            for (int i = 0; i < nranges; i++) {
                MzDependentCalibration[i] = cs;
            }
        }
        public static CubicSpline GetSpline(double[] mz, double[] dmmz) {
            CubicSpline cs;
            // With fewer than three points no spline can be fitted, and a constant zero correction
            // is used instead.
            if (mz.Length < 3) {
                cs = new CubicSpline(0.0);
            }
            else {
                cs = new CubicSpline(mz, dmmz, 0.0, 0.0);
                cs.CalcSpline();
            }
            return cs;
        }
        public static void CalcComplexityData(int fileIndex, string mqparFile) {
            ComplexityData cd = new ComplexityData(fileIndex, mqparFile);
            cd.Write();
        }
        public ComplexityData GetComplexityData() {
            ComplexityData cd = new ComplexityData(basePath + Suffix.compl);
            cd.Read();
            return cd;
        }
        public void WriteCounts(LcmsRunType lcmsRunType, RawFileLayer rawFile) {
            WriteCount();
            // The in-memory file positions are dropped once the count is persisted. The count
            // comes from CenterMz, not FilePos.
            FilePos = null;
            // The NeuCode counts are written only when the raw file has more than one MS1
            // resolution value.
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode) && rawFile.Ms1ResolutionValues.Length > 1) {
                WriteCountNeucode();
                FilePosNeucode = null;
            }
            if (lcmsRunType is DiaRunType) {
                WriteCountDia();
            }
        }
        public abstract void CorrectMasses(double[] scanDependentCali, bool isPpm, IntensityDetermination intensityDetermination);
        public abstract int GetIsotopeClusterCharge(int index);
        public abstract int GetIsotopeClusterChargeDia(int i, int diaInd);
        public abstract double GetIsotopeClusterIntensity(int ind, Func<int, GenericPeak> getPeak);
        public abstract double GetIsotopeClusterIntensityDia(int ind, Func<int, GenericPeak> getPeak, int diaIndex);
        public abstract void FindChargePairs(BasicGroupParams par);
        public abstract void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile);

        public void WriteCount() {
            BinaryWriter countWriter = BaseLibS.Util.FileUtils.GetBinaryWriter(countPath);
            // The stored count is the length of CenterMz, so CenterMz must be loaded or set before
            // this call.
            countWriter.Write(CenterMz.Length);
            countWriter.Close();
        }
        private int peakCount = -1;
        public int PeakCount {
            get {
                // -1 means not yet known. If the count file is missing, the getter keeps returning
                // -1.
                if (peakCount == -1 && File.Exists(countPath)) {
                    BinaryReader countReader = BaseLibS.Util.FileUtils.GetBinaryReader(countPath);
                    peakCount = countReader.ReadInt32();
                    countReader.Close();
                }
                return peakCount;
            }
            set {
                peakCount = value;
            }
        }

        public int GetPeakCountDia(int index) {
            if (peakCountDia == null && File.Exists(countPathDia)) {
                BinaryReader countReader = BaseLibS.Util.FileUtils.GetBinaryReader(countPathDia);
                peakCountDia = FileUtils.ReadDictionaryIntInt(countReader);
                countReader.Close();
            }
            // An unknown DIA index throws, because no default count is supplied.
            return peakCountDia[index];
        }

        public void WriteCountDia() {
            BinaryWriter countWriter = BaseLibS.Util.FileUtils.GetBinaryWriter(countPathDia);
            if (peakCountDia == null) {
                peakCountDia = new Dictionary<int, int>();
            }
            FileUtils.Write(peakCountDia, countWriter);
            countWriter.Close();
        }
        private int peakCountNeucode = -1;
        public int PeakCountNeucode {
            get {
                if (peakCountNeucode == -1 && File.Exists(countPathNeucode)) {
                    BinaryReader countReader = BaseLibS.Util.FileUtils.GetBinaryReader(countPathNeucode);
                    peakCountNeucode = countReader.ReadInt32();
                    countReader.Close();
                }
                return peakCountNeucode;
            }
        }

        public void WriteCountNeucode() {
            BinaryWriter countWriter = BaseLibS.Util.FileUtils.GetBinaryWriter(countPathNeucode);
            countWriter.Write(CenterMzNeucode.Length);
            countWriter.Close();
        }

        public double GetMultipletClusterIntensity(int ind, Func<int, GenericPeak> getPeak) {
            Multiplet mp = GetMultiplet(ind);
            int[] ics = mp.IsotopeClusterIndices;
            double inten = 0;
            for (int i = 0; i < ics.Length; i++) {
                int icIndex = ics[i];
                if (icIndex == -1)
                    continue;
                double icInten = GetIsotopeClusterIntensity(icIndex, getPeak);
                inten += icInten;
            }
            return inten;
        }

        public double GetMs2ParentIntensityFractionWindow(int ind) {
            if (IntensityFractionsWindow == null)
                ReadIntensityFractions();
            if (IntensityFractionsWindow == null)
                return double.NaN;
            if (ind < 0 || ind >= IntensityFractionsWindow.Length)
                return double.NaN;
            return IntensityFractionsWindow[ind];
        }
        public double GetMs2ParentIntensityFractionTotal(int ind) {
            if (IntensityFractionsTotal == null)
                ReadIntensityFractions();
            if (IntensityFractionsTotal == null)
                return double.NaN;
            if (ind < 0 || ind >= IntensityFractionsTotal.Length)
                return double.NaN;
            return IntensityFractionsTotal[ind];
        }
        public double GetMs2ParentBasePeakFraction(int ind) {
            if (BasePeakFractions == null)
                ReadIntensityFractions();
            if (BasePeakFractions == null)
                return double.NaN;
            if (ind < 0 || ind >= BasePeakFractions.Length)
                return double.NaN;
            return BasePeakFractions[ind];
        }
        public abstract double GetMz(int peakIndex, out int npoints, out double fwhm, out int firstScanInd, out int lastScanInd, double intensity);
        public abstract double GetMzUncalibrated(int peakIndex, out int npoints, out double fwhm, out int firstScanInd, out int lastScanInd, double intensity);
        public abstract double GetMzDia(int peakIndex, out int npoints, out double fwhm, out int firstScanInd, out int lastScanInd, double intensity, int diaInd);

        public abstract double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso);
        public abstract double GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso);
        public abstract double GetFullIsotopePatternMassEstimateNoBootstrapDia(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints, int diaInd);

        public abstract double GetRt(int scanNumber, out int charge, out double intens,
out double ionMobilityInd);

        public abstract double GetMassEstimate(int isotopeIndex);
        public abstract double GetMzNodispose(MaxQuantLibS.Data.GenericPeak p, out int npoints, out double fwhm, out int firstScanInd, out int lastScanInd, double intensity);

        public double GetMzNodispose(MaxQuantLibS.Data.GenericPeak p, out int npoints, double intensity) {
            double fwhm;
            int first;
            int last;
            return GetMzNodispose(p, out npoints, out fwhm, out first, out last, intensity);
        }

        public abstract MaxQuantLibS.Data.IsotopeCluster GetGenericIsotopeCluster(int index);
        public abstract void ReadPeaks(BaseLibS.Data.Cache<int, MaxQuantLibS.Data.GenericPeak> cache, int[] peakInds);

        public double GetFullIsotopePatternMassEstimateNoBootstrapBoth(int isotopeClusterIndex, int isotopePatternStart, out double intensity,
            out double uncalibrated, out int npoints, out int niso, out int firstScanInd, out int lastScanInd, ICollection<double> fwhms, Func<int, GenericPeak> peakCache,out double highestIntensMz) {
            if (MzDependentCalibration == null)
                ReadCalibration();
            MaxQuantLibS.Data.IsotopeCluster isoc = GetGenericIsotopeCluster(isotopeClusterIndex);
            double sum = 0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = isoc.Charge;
            double maxIntens = 0;
            highestIntensMz = double.NaN;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int isoInd = 0; isoInd < isoc.Members.Length; isoInd++) {
                // Members whose isotope position would be negative, because they lie before the
                // pattern start, do not contribute.
                if (isoInd + isotopePatternStart < 0)
                    continue;
                int peakInd = isoc.Members[isoInd];
                GenericPeak peak = peakCache(peakInd);
                double updatedMass = GetMzNodispose(peak, out int np, out double fwhm, out int firstInd, out int lastInd, isoc.Intensity);
                if (!double.IsNaN(fwhm))
                    fwhms.Add(fwhm);
                // The scan range is widened over all members, so the caller can derive the number
                // of scans spanned.
                firstScanInd = Math.Min(firstInd, firstScanInd);
                lastScanInd = Math.Max(lastInd, lastScanInd);
                double iMass = CenterMz[peakInd];
                // The peak m/z is converted to neutral mass as (m/z - proton) × charge. For
                // example, 500.5 at charge 2 gives about 998.985.
                double ePass = (updatedMass - BaseLibS.Mol.Molecule.massProton) * charge;
                double eui = (iMass - BaseLibS.Mol.Molecule.massProton) * charge;
                // The average spacing for this peak's isotope position, isoInd +
                // isotopePatternStart, is subtracted. Every member then estimates the monoisotopic
                // mass.
                double averageMassDifference = MolUtil.GetAverageDifferenceToMonoisotope(ePass, isoInd + isotopePatternStart);
                double intens = Intensities[peakInd];
                if (intens > maxIntens) {
                    maxIntens = intens;
                    highestIntensMz = updatedMass;
                }
                // The sum is intensity weighted. A member with intensity 3 at 1000.0 and one with
                // intensity 1 at 1000.4 give a weighted mean of 1000.1.
                sum += intens * (ePass - averageMassDifference);
                uncalibrated += intens * (eui - averageMassDifference);
                intensity += intens;
                npoints += np;
                niso++;
            }
            // This fallback runs when the accumulated intensity is effectively zero. It covers
            // every member, including those skipped above, and scales the position-1 average
            // spacing by the isotope position.
            if (Math.Abs(intensity) < double.Epsilon) {
                for (int isoInd = 0; isoInd < isoc.Members.Length; isoInd++) {
                    int peakInd = isoc.Members[isoInd];
                    double updatedMass = GetMzNodispose(peakCache(peakInd), out int np, isoc.Intensity);
                    double iMass = CenterMz[peakInd];
                    double ePass = (updatedMass - BaseLibS.Mol.Molecule.massProton) * charge;
                    double eui = (iMass - BaseLibS.Mol.Molecule.massProton) * charge;
                    double averageMassDifference = MolUtil.GetAverageDifferenceToMonoisotope(ePass, 1);
                    double intens = Intensities[peakInd];
                    if (intens > maxIntens) {
                        maxIntens = intens;
                        highestIntensMz = updatedMass;
                    }
                    sum += intens * (ePass - (isoInd + isotopePatternStart) * averageMassDifference);
                    uncalibrated += intens * (eui - (isoInd + isotopePatternStart) * averageMassDifference);
                    intensity += intens;
                }
            }
            // If the total intensity is still zero here, both results come out NaN from 0/0.
            uncalibrated /= intensity;
            return sum / intensity;
        }

        public double GetFullIsotopePatternMassEstimateNoBootstrapBoth(int[] isoClusterIndices, int[] isotopePatternStart,
            double[] massShifts, out double uncalibrated, out int npoints, out int niso, out int nscans, out double fwhm, Func<int, GenericPeak> peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs) {
            if (MzDependentCalibration == null)
                ReadCalibration();
            double sum = 0;
            uncalibrated = 0;
            double intens = 0;
            npoints = 0;
            List<double> fwhms = new List<double>();
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];
            niso = 0;
            int firstScanInd = int.MaxValue;
            int lastScanInd = int.MinValue;
            for (int isop = 0; isop < isoClusterIndices.Length; isop++) {
                if (isoClusterIndices[isop] < 0) {
                    continue;
                }
                double mass =
                    GetFullIsotopePatternMassEstimateNoBootstrapBoth(isoClusterIndices[isop], isotopePatternStart[isop], out double iInt,
                        out double iuncal,
                        out int npo, out int isonum, out int firstInd, out int lastInd, fwhms, peakCache, out highestPeakMzs[isop]);
                firstScanInd = Math.Min(firstInd, firstScanInd);
                lastScanInd = Math.Max(lastInd, lastScanInd);
                monoIsoMzs[isop] = mass;
                sum += (mass - massShifts[isop]) * iInt;
                uncalibrated += (iuncal - massShifts[isop]) * iInt;
                intens += iInt;
                npoints += npo;
                niso += isonum;
            }
            uncalibrated /= intens;
            // The resolution-relevant width is the median of all member FWHMs across every cluster
            // of the multiplet. Members reporting NaN are excluded.
            fwhm = ArrayUtils.Median(fwhms.ToArray());
            nscans = lastScanInd - firstScanInd + 1;
            return sum / intens;
        }
        public double GetCalibratedAndUncalibratedMultipletMass(int mInd, out double uncalibratedMass, out int npoints, out int niso, out int nscans, out double fwhm, Func<int, GenericPeak> peakCache, out double[] monoIsoMzs,
out double[] highestPeakMzs) {
            Multiplet sc = GetMultiplet(mInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBoth(sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, out uncalibratedMass, out npoints, out niso, out nscans, out fwhm, peakCache, out monoIsoMzs, out highestPeakMzs);
        }

        internal int[] GetNextPeakInds(ref int cacheEnd, int maxPeaks) {
            var cache = new List<int>();
            while (cache.Count < maxPeaks && cacheEnd < MultipletCount) {
                int[] cur = GetPeakInds(cacheEnd);
                // Only whole multiplets are taken, so no multiplet ever has part of its peaks
                // outside the cache. Loading stops at the first multiplet that would exceed
                // maxPeaks.
                if (cur.Length + cache.Count <= maxPeaks) {
                    cache.AddRange(cur);
                    cacheEnd++;
                }
                else {
                    break;
                }
            }
            // Peak indices are handed to ReadPeaks in ascending order.
            cache.Sort();
            return cache.ToArray();
        }
        private int[] GetPeakInds(int ind) {
            var result = new List<int>();
            Multiplet multiplet = GetMultiplet(ind);
            IsotopeCluster[] ics = multiplet.IsotopeClusterIndices.Select(GetGenericIsotopeCluster).ToArray();
            foreach (IsotopeCluster iscl in ics) {
                result.AddRange(iscl.Members);
            }
            return result.ToArray();
        }

        public void PrecalcMasses(int maxPeaks) {
            Cache<int, MaxQuantLibS.Data.GenericPeak> peakCache = new Cache<int, MaxQuantLibS.Data.GenericPeak>() { MaxEntries = maxPeaks };
            int cacheEnd = 0;
            for (int mplI = 0; mplI < MultipletCount; mplI++) {
                // The peak cache is refilled only when the loop reaches the first multiplet not
                // yet covered. GetNextPeakInds advances cacheEnd past every multiplet whose peaks
                // it loaded.
                if (mplI == cacheEnd) {
                    peakCache.Clear();
                    int[] ass = GetNextPeakInds(ref cacheEnd, maxPeaks);
                    ReadPeaks(peakCache, ass);
                }
                Multiplet sc = GetMultiplet(mplI);
                int charge = GetMultipletCharge(mplI);
                double[] mzs;
                double mass = GetCalibratedAndUncalibratedMultipletMass(mplI, out double uncalibratedMass, out int npoints, out int niso, out int nscans,
                    out double fwhm, ind => peakCache[ind], out mzs, out double[] highestMzs);
                sc.SetMass(mass);
                sc.UncalibratedMass = uncalibratedMass;
                sc.Npoints = npoints;
                sc.Niso = niso;
                sc.Nscans = nscans;
                // Resolution is the monoisotopic m/z divided by FWHM. For example, mass 998.985 at
                // charge 2 gives m/z about 500.5. With an FWHM of 0.005 that is about 100,100.
                sc.Resolution = (float)((sc.Mass / charge + BaseLibS.Mol.Molecule.massProton) / fwhm);
                sc.HighestPeakMzs = highestMzs;
            }
        }
        public void WriteMultiplets() {
            BinaryWriter write = FileUtils.GetBinaryWriter(multipletPath);
            // A null multiplet array is written as a file with zero entries.
            if (multiplets == null) {
                multiplets = new Multiplet[0];
            }
            write.Write(multiplets.Length);
            foreach (Multiplet multiplet in multiplets) {
                multiplet.Write(write);
            }
            write.Close();
        }
        public int[] GetMultipletCountByCharge(int maxCharge) {
            if (multiplets == null) {
                ReadMultiplets();
            }
            int[] array = new int[maxCharge + 1];
            for (int i = 0; i < Multiplets.Length; i++) {
                // The result is indexed by charge, so every multiplet charge must be at most
                // maxCharge.
                array[GetMultipletCharge(i)]++;
            }
            return array;
        }
        public Multiplet GetMultiplet(int index) {
            if (Multiplets == null) {
                ReadMultiplets();
            }
            // Out-of-range indices give null instead of throwing.
            return !(index >= 0 && index < Multiplets.Length) ? null : Multiplets[index];
        }
        public double GetMultipletMassError(int id) {
            return GetMultiplet(id).GetMassError(MassErrorNormalization);
        }
        internal double GetMultipletMassError(int id, double mass) {
            return GetMultiplet(id).GetMassError(MassErrorNormalization, mass);
        }
        public double GetMultipletMass(int id, int index) {
            // The mass of a label state is the calibrated base mass plus that state's mass
            // difference.
            return GetCalibratedMultipletMass(id) + GetMultiplet(id).MassDiffs[index];
        }
        public double GetMultipletMassUncalibrated(int id, int index) {
            return GetUncalibratedMultipletMass(id) + GetMultiplet(id).MassDiffs[index];
        }

        public double GetCalibratedMultipletMass(int multipletInd) {
            if (MzDependentCalibration == null)
                ReadCalibration();
            Multiplet sc = GetMultiplet(multipletInd);
            return GetCalibratedMultipletMass(sc);
        }
        public double GetUncalibratedMultipletMass(int multipletInd) {
            if (MzDependentCalibration == null)
                ReadCalibration();
            Multiplet multiplet = GetMultiplet(multipletInd);
            return GetUncalibratedMultipletMass(multiplet);
        }

        public static double[] CalcMultipletProfile(Multiplet cl, out int minIndex, Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak, double[] intensities) {
            int[] idcs = cl.IsotopeClusterIndices;
            int len = idcs.Length;
            // A single-cluster multiplet returns that cluster's profile as is, without intensity
            // weighting or normalisation.
            if (len == 1) {
                IsotopeCluster ic = getIsotopeCluster(idcs[0]);
                return LabelAssembly.CalcIsotopeClusterProfile(ic, out minIndex, getPeak, true);
            }
            double[][] profiles = new double[len][];
            int[] minIndices = new int[len];
            int[] maxIndices = new int[len];
            double[] intens = new double[len];
            for (int i = 0; i < len; i++) {
                // An index of -1 marks an absent label state. Its profile slot stays null and its
                // minIndices entry stays 0, and that 0 takes part in the overall minimum.
                if (idcs[i] == -1)
                    continue;
                IsotopeCluster ic = getIsotopeCluster(idcs[i]);
                profiles[i] = LabelAssembly.CalcIsotopeClusterProfile(ic, out minIndices[i], getPeak, true);
                intens[i] = LabelAssembly.GetIsotopeClusterIntensity(ic, intensities, getPeak);
                maxIndices[i] = minIndices[i] + profiles[i].Length;
            }
            minIndex = ArrayUtils.Min(minIndices);
            int maxIndex = ArrayUtils.Max(maxIndices);
            int lct = maxIndex - minIndex;
            double[] lctData = new double[lct];
            double intSum = 0;
            for (int i = 0; i < len; i++) {
                if (idcs[i] == -1)
                    continue;
                intSum += intens[i];
                for (int k = 0; k < profiles[i].Length; k++) {
                    // Profiles are shifted onto a common scan axis starting at minIndex and summed
                    // weighted by cluster intensity. Dividing by the intensity sum below turns
                    // this into an intensity-weighted average profile.
                    lctData[k + minIndices[i] - minIndex] += profiles[i][k] * intens[i];
                }
            }
            for (int i = 0; i < lct; i++) {
                lctData[i] /= intSum;
            }
            return lctData;
        }
        /// <summary>
        /// Finds co-eluting pairs of multiplets with the same mass
        /// but different charges.
        /// </summary>
        internal static int[][] FindChargePairs(double matchTol, bool matchInPpm, double timeCorrelation, Multiplet[] multiplets,
Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak, double[] intensities, double[] centerMz) {
            double[] massEstimates = new double[multiplets.Length];
            for (int i = 0; i < massEstimates.Length; i++) {
                var sc = multiplets[i];
                // Pairing uses uncalibrated masses. Charge pairs can thus be found before any mass
                // calibration exists.
                massEstimates[i] = FeatureDetectionUtil.GetUncalibratedMultipletMass(sc, getIsotopeCluster, centerMz, intensities);
            }
            int[] ordering = ArrayUtils.Order(massEstimates);
            massEstimates = ArrayUtils.SubArray(massEstimates, ordering);
            List<int[]> chargePairs = new List<int[]>();
            for (int outerInd = 0; outerInd < massEstimates.Length; outerInd++) {
                Multiplet leftSc = multiplets[ordering[outerInd]];
                int leftCharge = getIsotopeCluster(leftSc.IsotopeClusterIndices[0]).Charge;
                double varMass = (massEstimates[outerInd]);
                // In ppm mode the absolute tolerance scales with mass. For example, 10 ppm at
                // 2,000 gives 0.02. The search window below reaches only 0.6 times that, here
                // 0.012, beneath the current mass.
                double tol = matchInPpm ? (matchTol * 1e-6 * varMass) : matchTol;
                int lowerBound = ArrayUtils.CeilIndex(massEstimates, varMass - 0.6 * tol);
                List<int> matchingInds = new List<int>();
                // Masses are sorted, so only lighter or equal neighbours inside the window are
                // scanned. Each unordered pair is therefore examined once, from its heavier
                // member.
                for (int innerInd = lowerBound; innerInd < outerInd; innerInd++) {
                    Multiplet rightSc = multiplets[ordering[innerInd]];
                    int rightCharge = getIsotopeCluster(rightSc.IsotopeClusterIndices[0]).Charge;
                    if (leftCharge == rightCharge)
                        continue;
                    // Candidates whose retention-time ranges do not overlap are rejected before
                    // the costlier profile correlation.
                    if (rightSc.RetentionTimeMin > leftSc.RetentionTimeMax)
                        continue;
                    if (rightSc.RetentionTimeMax < leftSc.RetentionTimeMin)
                        continue;
                    matchingInds.Add(ordering[innerInd]);
                }
                if (matchingInds.Count > 0) {
                    // The left profile is computed once per outer multiplet, and only when at
                    // least one candidate survived the charge and time filters.
                    double[] ucProfile = CalcMultipletProfile(leftSc, out int leftMinInd, getIsotopeCluster, getPeak, intensities);
                    foreach (int rightInd in matchingInds) {
                        Multiplet rightSc = multiplets[rightInd];
                        int rightCharge = getIsotopeCluster(rightSc.IsotopeClusterIndices[0]).Charge;
                        if (leftCharge == rightCharge) continue;
                        double[] rightProfile = CalcMultipletProfile(rightSc, out int rightMinIndex, getIsotopeCluster, getPeak, intensities);
                        double correlation = LabelAssembly.Correlate(ucProfile, leftMinInd, rightProfile, rightMinIndex);
                        if (correlation > timeCorrelation) {
                            // The pair stores original multiplet indices, not positions in the
                            // sorted order. ChargePairs is therefore indexed like Multiplets.
                            chargePairs.Add(new[] { ordering[outerInd], rightInd });
                            // At most one partner is recorded per outer multiplet: the first
                            // candidate in ascending mass order that passes the correlation
                            // threshold.
                            break; //per def at most one
                        }
                    }
                }
            }
            return chargePairs.ToArray();
        }

        public void FindChargePairs(BasicGroupParams par, Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak) {
            EnsureIsotopeClusters();

            // 0.55 is the minimum elution-profile correlation required to accept two charge states
            // as one species.
            chargePairs = FindChargePairs(par.MsInstrument1.GetCentroidMatchTolDefault(MsDataType.Peaks), par.MsInstrument1.CentroidMatchTolInPpmDefault,
                0.55, Multiplets, getIsotopeCluster, getPeak, Intensities, CenterMz);
        }
        internal static LinearInterpolator CalcIntensityCorrection(IList<Multiplet> multiplets, 
            IList<double> intensities,
            IList<double> centerMz,
                                                              out LinearInterpolator linRt,
Func<int, IsotopeCluster> getIsotopeCluster) {
            double[] masses = new double[multiplets.Count];
            double[] ints = new double[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++) {
                Multiplet sc = multiplets[i];
                double mass =
                    FeatureDetectionUtil.GetUncalibratedMultipletMass(sc, getIsotopeCluster, centerMz, intensities);
                int charge = getIsotopeCluster(sc.IsotopeClusterIndices[0]).Charge;
                double sum = ArrayUtils.Sum(sc.Intensities);
                // Intensity is divided by charge before taking the log. A zero intensity sum gives
                // negative infinity here, which then enters the window medians.
                ints[i] = Math.Log(sum / charge);
                // The x axis is the m/z of the singly protonated monoisotopic form, (mass +
                // proton) / charge. For example, 998.985 at charge 2 gives about 500.5.
                masses[i] = (mass + BaseLibS.Mol.Molecule.massProton) / charge;
            }

            int[] ordering = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, ordering);
            ints = ArrayUtils.SubArray(ints, ordering);
            // The number of interpolation nodes grows by one per thousand multiplets and is capped
            // at 30. For example, 5,000 multiplets give 5 nodes. Fewer than 1,500 round to 0 or 1
            // node, which takes the flat branch below, so no m/z-dependent correction is applied.
            int numNodes = Math.Min(30, (int)Math.Round((masses.Length / 1000.0)));
            LinearInterpolator li;
            if (numNodes > 1) {
                double[] x = new double[numNodes];
                double[] y = new double[numNodes];
                for (int nodeInd = 0; nodeInd < numNodes; nodeInd++) {
                    // Each node sits at the evenly spaced sorted position m. It summarises the
                    // window [l, u), which runs half a node spacing to either side. With 5 nodes
                    // and 5,001 masses, node 2 gets m = 2500, l = 1875 and u = 3125. Node 0 gets l
                    // = -625, which is clamped to 0 below.
                    int l = (int)Math.Round(((nodeInd - 0.5) / (numNodes - 1.0) * (masses.Length - 1)));
                    int m = (int)Math.Round(((nodeInd) / (numNodes - 1.0) * (masses.Length - 1)));
                    int u = (int)Math.Round(((nodeInd + 0.5) / (numNodes - 1.0) * (masses.Length - 1)));
                    l = Math.Max(l, 0);
                    // u is an exclusive upper bound for SubArray, so it may equal the array
                    // length. m is used as an index, and after rounding it can reach at most
                    // Length - 1.
                    u = Math.Min(u, masses.Length);
                    m = Math.Max(m, 0);
                    m = Math.Min(m, masses.Length);
                    x[nodeInd] = masses[m];
                    // The median of log intensities in the window resists outliers better than a
                    // mean, so one very bright multiplet does not drag a node.
                    y[nodeInd] = ArrayUtils.Median(ArrayUtils.SubArray(ints, l, u));
                }
                // Subtracting the mean centres the curve at zero in log space. The correction then
                // redistributes intensity across m/z without changing the overall level.
                double meanY = ArrayUtils.Mean(y);
                for (int nodeInd = 0; nodeInd < numNodes; nodeInd++) {
                    y[nodeInd] -= meanY;
                }
                li = new LinearInterpolator(x, y);
            }
            else {
                li = new LinearInterpolator(0.0);
            }
            foreach (Multiplet sc in multiplets) {
                int thisCharge = getIsotopeCluster(sc.IsotopeClusterIndices[0]).Charge;
                double thisMass = FeatureDetectionUtil.GetUncalibratedMultipletMass(sc, getIsotopeCluster, centerMz,
                                                                                    intensities);
                double thisMassNorm = (thisMass + BaseLibS.Mol.Molecule.massProton) / thisCharge;
                // The factor is exp(-curve) divided by charge. A multiplet whose log-intensity
                // curve sits 0.5 above the mean at charge 2 gets 1 / e^0.5 / 2, about 0.303.
                double factor = 1.0 / Math.Exp(li.Get(thisMassNorm)) / thisCharge;
                sc.IntensityCorrection = (float)factor;
            }
            //call again because we need the first intensity correction
            //rt correction only works for single species with many data points
            double[] rts = new double[multiplets.Count];
            ints = new double[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++) {
                Multiplet sc = multiplets[i];
                double sum = ArrayUtils.Sum(sc.Intensities);
                // This retention-time pass reads the m/z-based IntensityCorrection just assigned
                // above. The two passes therefore must stay in this order, and the time curve is
                // fitted on already m/z-corrected intensities.
                ints[i] = Math.Log(sum * sc.IntensityCorrection);
                rts[i] = sc.RetentionTime;
            }
            ordering = ArrayUtils.Order(rts);
            rts = ArrayUtils.SubArray(rts, ordering);
            ints = ArrayUtils.SubArray(ints, ordering);
            // The same node scheme is used as for m/z, but capped at 40 nodes. It is built from
            // retention times sorted ascending.
            numNodes = Math.Min(40, (int)Math.Round((rts.Length / 1000.0)));
            if (numNodes > 1) {
                double[] x = new double[numNodes];
                double[] y = new double[numNodes];
                for (int nodeInd = 0; nodeInd < numNodes; nodeInd++) {
                    int l = (int)Math.Round(((nodeInd - 0.5) / (numNodes - 1.0) * (rts.Length - 1)));
                    int m = (int)Math.Round(((nodeInd) / (numNodes - 1.0) * (rts.Length - 1)));
                    int u = (int)Math.Round(((nodeInd + 0.5) / (numNodes - 1.0) * (rts.Length - 1)));
                    l = Math.Max(l, 0);
                    u = Math.Min(u, rts.Length);
                    m = Math.Max(m, 0);
                    m = Math.Min(m, rts.Length);
                    x[nodeInd] = rts[m];
                    y[nodeInd] = ArrayUtils.Median(ArrayUtils.SubArray(ints, l, u));
                }
                double meanY = ArrayUtils.Mean(y);
                for (int nodeInd = 0; nodeInd < numNodes; nodeInd++) {
                    y[nodeInd] -= meanY;
                }
                linRt = new LinearInterpolator(x, y);
            }
            else {
                linRt = new LinearInterpolator(0.0);
            }
            foreach (Multiplet sc in multiplets) {
                double thisRt = sc.RetentionTime;
                double add = 1.0 / Math.Exp(linRt.Get(thisRt));
                // The time factor multiplies into the existing correction and does not replace it.
                // The final factor is the product of the m/z and time terms.
                sc.IntensityCorrection *= (float)add;
            }
            // Only the m/z curve is returned. The retention-time curve leaves through the out
            // parameter linRt.
            return li;
        }
        public void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile,
            Func<int, IsotopeCluster> getIsotopeCluster) {
            EnsureIsotopeClusters();

            intensityCorrectionMz = CalcIntensityCorrection(Multiplets, Intensities, CenterMz, out intensityCorrectionRt, getIsotopeCluster);
        }
        public void SetMsmsPeakMatches(int[][] matches, RawFileLayer rawFile) {
            MsmsMatches = matches;
            // The multiplet-level match lists are rebuilt from the peak-level matches. They
            // therefore must be recomputed whenever MsmsMatches changes.
            MsmsMatchesMultiplet = new int[MultipletCount][];
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            for (int mpInd = 0; mpInd < MultipletCount; mpInd++) {
                Multiplet sc = GetMultiplet(mpInd);
                int[] icIndices = sc.IsotopeClusterIndices;
                List<int> multipletPeakMatches = new List<int>();
                for (int isoID = 0; isoID < icIndices.Length; isoID++) {
                    int icIndex = icIndices[isoID];
                    if (icIndex == -1)
                        continue;
                    int isoPatStart;
                    // Only three charge-state slots are distinguished. Any cluster at position 2
                    // or later takes IsotopePatternStarts[2].
                    if (isoID == 0) {
                        isoPatStart = sc.IsotopePatternStarts[0];
                    } else if (isoID == 1) {
                        isoPatStart = sc.IsotopePatternStarts[1];
                    } else {
                        isoPatStart = sc.IsotopePatternStarts[2];
                    }
                    int[] pInd = GetIsotopeClusterMembers(icIndex);

                    for (int ppInd = 0; ppInd < pInd.Length; ++ppInd) {
                        int[] msms = MsmsMatches[pInd[ppInd]];
                        if (msms != null) {
                            foreach (int msmsInd in msms) {
                                int msId = rawFile.GetScanNumberFromMs2Index(msmsInd);
                                int chargeStateId = isoID;
                                // The isotope position of an MS/MS match is the pattern start plus
                                // the member's offset within the cluster. For example, start -1
                                // and the third member give 1.
                                int isotopePattId = isoPatStart + ppInd;
                                // When one scan matches several multiplets, the first multiplet
                                // reached in index order is kept. The stored triple is multiplet
                                // index, charge-state slot and isotope position.
                                if (!msmsScanNumberToMultipletInfo.ContainsKey(msId)) {
                                    msmsScanNumberToMultipletInfo.Add(msId, new[] { mpInd, chargeStateId, isotopePattId });
                                }
                            }
                            multipletPeakMatches.AddRange(msms);
                        }
                    }
                }
                MsmsMatchesMultiplet[mpInd] = multipletPeakMatches.ToArray();
            }
            msmsScanNumberToPeakIndex = new Dictionary<int, int>();
            for (int i = 0; i < MsmsMatches.Length; ++i) {
                int[] msmss = MsmsMatches[i];
                if (msmss != null) {
                    foreach (int mss in msmss) {
                        int msScanNumber = rawFile.GetScanNumberFromMs2Index(mss);
                        // A scan matched to several peaks keeps only the lowest peak index.
                        if (!msmsScanNumberToPeakIndex.ContainsKey(msScanNumber)) {
                            msmsScanNumberToPeakIndex.Add(msScanNumber, i);
                        }
                    }
                }
            }
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();
            for (int i = 0; i < MsmsMatches.Length; ++i) {
                // Peaks not assigned to any isotope cluster (negative index) get no
                // scan-to-cluster entry.
                if (IsotopeClusterIndices[i] < 0)
                    continue;
                int[] msmss = MsmsMatches[i];
                if (msmss != null) {
                    foreach (int mss in msmss) {
                        int msScanNumber = rawFile.GetScanNumberFromMs2Index(mss);
                        if (!msmsScanNumberToIsotopeIndex.ContainsKey(msScanNumber)) {
                            msmsScanNumberToIsotopeIndex.Add(msScanNumber, IsotopeClusterIndices[i]);
                        }
                    }
                }
            }
        }
    }
}
