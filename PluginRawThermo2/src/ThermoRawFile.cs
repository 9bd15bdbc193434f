/*
 * Reads .raw files through the ThermoFisher CommonCore RawFileReader and exposes them as a
 * RawFile: the scan number range, metadata for each scan, and mass and intensity arrays. PreInit
 * opens the shared rawFile handle and selects the first MS device, and the properties and scan
 * accessors call it whenever preInitialized is false. GetInfoForScanNumber merges three sources
 * into one ScanInfo: the scan filter (MS level, polarity, analyzer, signal type, fragmentation),
 * the scan statistics, and the trailer label and value lists. GetSpectrum turns the centroid
 * stream or segmented scan into parallel arrays. Both methods catch their own failures, and
 * Dispose releases the reader handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Util;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.FilterEnums;
using ThermoFisher.CommonCore.Data.Interfaces;
using ThermoFisher.CommonCore.RawFileReader;

namespace PluginRawThermo2 {
    public class ThermoRawFile : RawFile {
        /// <summary>
        /// Reader handle opened by PreInit and shared by every scan query below; it stays null
        /// until PreInit succeeds, and Dispose releases it.
        /// </summary>
        private IRawDataPlus rawFile;

        /// <summary>
        /// Opens the file on first use, then reports the value from GetMaxIntegratedIntensity
        /// rather than anything read from the scans.
        /// </summary>
        protected override float MaximumIntensity {
            get {
                if (!preInitialized) { PreInit(); }
                return (float) GetMaxIntegratedIntensity();
            }
        }

        /// <summary>
        /// Returns the same constant for every file; no scan data is read.
        /// </summary>
        public double GetMaxIntegratedIntensity() {
            return 1.0e10;
        }

        public override string Name => "Thermo raw file";

        public override MsInstrument DefaultInstrument => MsInstrument.thermoOrbi;

        public override bool IsInstalled => true;

        public override bool IsFolderBased => false;

        public override bool NeedsGrid => false;

        public override bool HasIms => false;

        public override string InstallMessage => "No external components are required to be installed.";

        /// <summary>
        /// Scan bounds come from the extended run header of the MS device selected in PreInit, so
        /// they describe that device only.
        /// </summary>
        public override int FirstScanNumber {
            get {
                if (!preInitialized) { PreInit(); }
                return rawFile.RunHeaderEx.FirstSpectrum;
            }
        }

        public override int LastScanNumber {
            get {
                if (!preInitialized) { PreInit(); }
                return rawFile.RunHeaderEx.LastSpectrum;
            }
        }

        /// <summary>
        /// Opens the file at Path and selects MS device 1, so later calls read mass spectra. Any
        /// failure is swallowed and leaves preInitialized false, so the next accessor that checks
        /// the flag tries to open the file again.
        /// </summary>
        protected override void PreInit() {
            try {
                rawFile = RawFileReaderAdapter.FileFactory(this.Path);
                rawFile.SelectInstrument(Device.MS, 1);
                preInitialized = true;
            } catch (Exception) {
                preInitialized = false;
            }
        }

        /// <summary>
        /// The whole body runs in one try block. An exception at any step therefore returns info
        /// with only the fields set before that step.
        /// </summary>
        protected override ScanInfo GetInfoForScanNumber(int scanNumber) {
            if (!preInitialized) { PreInit(); }
            var info = new ScanInfo();
            try {
                var filter = XfilterForScanNum(scanNumber);
                GetTrailerExtraForScanNum(scanNumber, out var label, out var value, out var size);
                // The reader's trailer arrays come back typed as object. They are cast once here
                // and passed to the helpers, which search them by label prefix.
                var labels = (string[]) label;
                var values = (string[]) value;
                var msLevel = GetMsLevel(filter);
                var signalType = GetSignalType(filter);
                if (filter == null) {
                    return null;
                }
                // Diagnostic fields are read from a second, trimmed dictionary view of the same
                // trailer, keyed by the RawfileConstants labels.
                GetDiagnosticData(scanNumber, out info.intenseCompFactor, out info.emIntenseComp, out info.rawOvFtT,
                    out info.agcFill);

                info.msLevel = msLevel;
                info.isSim = IsSim(filter);
                // Profile scans are marked profile-only and all other scans centroid-only.
                // GetSignalType throws for any data type besides these two, which ends this method
                // through the catch.
                if (signalType == SignalType.Profile) {
                    info.hasProfile = true; // high-mass accuracy MS2 flag (Note that we overwrite this later if MS1)
                    info.hasCentroid = false; // could actually check values here
                } else {
                    info.hasProfile = false;
                    info.hasCentroid = true;
                }

                info.positiveIonMode = IsPositiveIonMode(filter);
                info.analyzer = GetMassAnalyzer(filter);
                // For MS3, ms2ParentMz receives the first-generation precursor and ms3ParentMz the
                // second, as returned by GetMs3ParentMz. Energy and fragmentation type are read
                // from the filter only for MS2. MS1 scans get NaN as parent m/z, which makes the
                // isolation bounds below NaN as well.
                switch (info.msLevel) {
                case MsLevel.ms2:
                    info.ms2ParentMz = GetMs2ParentMz(scanNumber);
                    GetMs2FragmentationType(filter, out info.energy, out info.ms2FragType);
                    break;
                case MsLevel.ms3:
                    GetMs3ParentMz(scanNumber, out info.ms2ParentMz, out info.ms3ParentMz);
                    info.energy = 0;
                    info.ms2FragType = FragmentationTypeEnum.none;
                    break;
                default:
                    info.ms2ParentMz = Double.NaN;
                    info.ms2FragType = FragmentationTypeEnum.none;
                    info.energy = 0;
                    break;
                }

                // Only the low mass, high mass and base peak intensity are taken from the scan
                // statistics here; the TIC is read again through GetTic.
                GetScanHeaderInfoForScanNum(scanNumber, out _, out var lowMass, out var highMass, out var _,
                    out var _,
                    out var basePeakIntensity, out var _);
                info.min = lowMass;
                info.max = highMass;
                info.basepeakIntensity = (float) basePeakIntensity;
                info.resolution = GetResolution(labels, values);
                info.elapsedTime = GetElapsedScanTime(labels, values);
                var monoMz = GetMonoisotopicMz(labels, values);
                var isoWindow = GetMs2IsolationWindow(labels, values);
                info.ionInjectionTime = GetIonInjectionTime(labels, values);
                info.ms2MonoMz = monoMz;
                // The isolation range is centred on the parent m/z: a parent of 500.0 with a width
                // of 2.0 gives 499.0 to 501.0. A missing "MS2 Isolation Width" entry gives NaN for
                // both bounds.
                info.ms2IsolationMin = info.ms2ParentMz - isoWindow / 2;
                info.ms2IsolationMax = info.ms2ParentMz + isoWindow / 2;
                info.tic = GetTic(scanNumber);
                info.rt = GetRt(scanNumber);
            } catch (Exception) {
            }

            return info;
        }

        /// <summary>
        /// Copies one scan's statistics into out parameters from a single GetScanStatsForScanNumber
        /// call; callers discard the values they don't need. This method does not call PreInit
        /// itself.
        /// </summary>
        public void GetScanHeaderInfoForScanNum(int scanNumber, out double pdStartTime, out double pdLowMass,
            out double pdHighMass, out double pdTic,
            out double pdBasePeakMass, out double pdBasePeakIntensity, out int pnNumChannels) {
            var scanStatistics = rawFile.GetScanStatsForScanNumber(scanNumber);
            pdStartTime = scanStatistics.StartTime;
            pdLowMass = scanStatistics.LowMass;
            pdHighMass = scanStatistics.HighMass;
            pdTic = scanStatistics.TIC;
            pdBasePeakMass = scanStatistics.BasePeakMass;
            pdBasePeakIntensity = scanStatistics.BasePeakIntensity;
            pnNumChannels = scanStatistics.NumberOfChannels;
        }

        /// <summary>
        /// Returns the trailer labels and values as object, so callers cast them to string arrays.
        /// arraySize is the entry count reported by the reader, which the dictionary overload uses
        /// as its loop bound.
        /// </summary>
        public void GetTrailerExtraForScanNum(int scanNumber, out object labels, out object values,
            out int arraySize) {
            var extraData = rawFile.GetTrailerExtraInformation(scanNumber);
            labels = extraData.Labels;
            values = extraData.Values;
            arraySize = extraData.Length;
        }

        /// <summary>
        /// Returns the first trailer value whose label starts with either resolution prefix,
        /// rounded to an int: "70000.0" becomes 70000. A result of 0 means neither label is
        /// present. A value that doesn't parse throws to the caller.
        /// </summary>
        private static int GetResolution(IList<string> labels, IList<string> values) {
            for (var i = 0; i < labels.Count; i++) {
                if (labels[i].StartsWith("FT Resolution")) {
                    // Trailer numbers are parsed in the invariant culture, as the file writes them.
                    return (int) Math.Round(float.Parse(values[i], CultureInfo.InvariantCulture));
                }

                if (labels[i].StartsWith("Orbitrap Resolution")) {
                    return (int) Math.Round(float.Parse(values[i], CultureInfo.InvariantCulture));
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads one scan through GetMassList and splits its two rows into the masses and
        /// intensities arrays, casting intensities to float. A null list or any exception gives a
        /// fixed two-entry spectrum at masses 500 and 700 with zero intensities. The out arrays are
        /// therefore always set and always of equal length.
        /// </summary>
        protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax,
            bool readCentroids, out double[] masses, out float[] intensities,
            float resolution, double mzMin, double mzMax) {
            try {
                var massList = GetMassList(scanNumberMin, readCentroids);
                if (massList == null) {
                    masses = new[] {500.0, 700.0};
                    intensities = new float[2];
                    return;
                }

                // GetLength(1) is the peak count, because row 0 holds masses and row 1 holds
                // intensities. The zero-filled [2,1] fallback from GetMassList becomes one peak at
                // mass 0 with intensity 0.
                var n = massList.GetLength(1);
                masses = new double[n];
                intensities = new float[n];

                for (var i = 0; i < n; i++) {
                    masses[i] = massList[0, i];
                    intensities[i] = (float) massList[1, i];
                }
            } catch (Exception) {
                masses = new[] {500.0, 700.0};
                intensities = new float[2];
            }
        }

        /// <summary>
        /// The null check covers a PreInit that never ran or failed. Exceptions from the reader's
        /// Dispose are ignored so that base.Dispose still runs.
        /// </summary>
        public override void Dispose() {
            try {
                rawFile?.Dispose();
            } catch (Exception) {
                // never mind
            }

            base.Dispose();
        }

        public override string Suffix => ".raw";

        /// <summary>
        /// Asks the reader for the retention time of the scan and narrows it to float.
        /// </summary>
        private float GetRt(int scanNumber) {
            if (!preInitialized) { PreInit(); }
            return (float) rawFile.RetentionTimeFromScanNumber(scanNumber);
        }

        /// <summary>
        /// The TIC comes from the scan statistics, as the fourth out value of
        /// GetScanHeaderInfoForScanNum.
        /// </summary>
        private float GetTic(int scanNumber) {
            if (!preInitialized) { PreInit(); }
            GetScanHeaderInfoForScanNum(scanNumber, out _, out _, out _, out var tic, out _, out _, out _);
            return (float) tic;
        }

        /// <summary>
        /// Pairs the fragmentation type with the energy of the first activation step, at index 0.
        /// </summary>
        private static void GetMs2FragmentationType(IScanFilter filter, out float energy,
            out FragmentationTypeEnum frag) {
            frag = GetMs2FragmentationType(filter);
            energy = (float) filter.GetEnergy(0);
        }

        /// <summary>
        /// Flags are tested in a fixed priority: ETD combined with HCD or CID wins first, then ETD
        /// alone, HCD, PQD and photo dissociation, with cid as the default when none is set. A
        /// filter with ETD and HCD both on gives etciD even when its first activation is CID. The
        /// CID check changes the result only when ETD is on.
        /// </summary>
        private static FragmentationTypeEnum GetMs2FragmentationType(IScanFilter filter) {
            var cid = filter.GetActivation(0) == ActivationType.CID;
            var etd = filter.ElectronTransferDissociation == TriState.On;
            var hcd = filter.HigherEnergyCiD == TriState.On;
            var pqd = filter.PulsedQDissociation == TriState.On;
            var mpd = filter.PhotoIonization == TriState.On || filter.MultiplePhotonDissociation == TriState.On;

            if (etd && hcd) return FragmentationTypeEnum.etciD;
            if (etd && cid) return FragmentationTypeEnum.etcaD;
            if (etd) return FragmentationTypeEnum.etd;
            if (hcd) return FragmentationTypeEnum.hcd;
            if (pqd) return FragmentationTypeEnum.pqd;
            if (mpd) return FragmentationTypeEnum.mpd;
            return FragmentationTypeEnum.cid;
        }

        /// <summary>
        /// Prefers the "Multi Inject Info" entry: the text after its first '=' is split at ';', and
        /// the first piece is parsed in the invariant culture, giving NaN if it doesn't parse.
        /// Split always yields at least one piece, so once that label is found the method returns
        /// from the first loop. Otherwise the "Ion Injection Time (ms)" value is parsed, and NaN
        /// means neither label exists.
        /// </summary>
        private static float GetIonInjectionTime(string[] labels, string[] values) {
            for (var i = 0; i < labels.Length; i++) {
                if (labels[i].StartsWith("Multi Inject Info")) {
                    // e.g. "Multi Inject Info: 4 mu_scans; Final_IonTime = 3.66923 Moving_Max_Ion_Time = 3; Max_Ion_Time = 3; StopMsqTime = 3"
                    var text = values[i].Substring(values[i].IndexOf('=') + 1);
                    var ss = text.Split(';');
                    var l = new List<float>();
                    foreach (var s in ss) {
                        if (!float.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var x)) {
                            x = float.NaN;
                        }

                        l.Add(x);
                    }

                    if (l.Count > 0) {
                        return l[0];
                    }
                }
            }

            for (var i = 0; i < labels.Length; i++) {
                if (labels[i].StartsWith("Ion Injection Time (ms)")) {
                    return float.Parse(values[i], CultureInfo.InvariantCulture);
                }
            }

            return float.NaN;
        }

        /// <summary>
        /// Returns the first "Elapsed Scan Time (sec)" value, or NaN when that label is absent.
        /// </summary>
        private static float GetElapsedScanTime(string[] labels, string[] values) {
            for (var i = 0; i < labels.Length; i++) {
                if (labels[i].StartsWith("Elapsed Scan Time (sec)")) {
                    return float.Parse(values[i], CultureInfo.InvariantCulture);
                }
            }

            return float.NaN;
        }

        /// <summary>
        /// Matches on the full label constant, including its trailing colon. Scans without this
        /// entry get NaN, and so do their ms2MonoMz.
        /// </summary>
        private static double GetMonoisotopicMz(string[] labels, string[] values) {
            for (var i = 0; i < labels.Length; i++) {
                if (labels[i].StartsWith(RawfileConstants.TRAILER_LBL_MONOMZ)) {
                    return double.Parse(values[i], CultureInfo.InvariantCulture);
                }
            }

            return double.NaN;
        }

        /// <summary>
        /// Returns the full isolation width; the caller places half of it on each side of the
        /// parent m/z.
        /// </summary>
        private static double GetMs2IsolationWindow(string[] labels, string[] values) {
            for (var i = 0; i < labels.Length; i++) {
                if (labels[i].StartsWith("MS2 Isolation Width")) {
                    return double.Parse(values[i], CultureInfo.InvariantCulture);
                }
            }

            return double.NaN;
        }

        /// <summary>
        /// A scan counts as SIM when its scan mode is SIM or when multiplexing is on.
        /// </summary>
        private static bool IsSim(IScanFilter filter) {
            return filter.ScanMode == ScanModeType.SIM || filter.Multiplex == TriState.On;
        }

        /** Returns the mass list in the format [2, peakNum] */
        private double[,] GetMassList(int scanNumber, bool readCentroids) {
            // A reader exception gives a zero-filled [2,1] array rather than null, so GetSpectrum
            // then reports one zero peak.
            if (!preInitialized) { PreInit(); }
            try {
                GetMassListFromScanNum(ref scanNumber, readCentroids, out var x);
                return x;
            } catch (Exception) {
                return new double[2, 1];
            }
        }

        /// <summary>
        /// Uses the centroid stream when readCentroids is set, otherwise the segmented scan built
        /// from the scan statistics. Its positions and intensities are copied into rows 0 and 1 of
        /// a [2, n] array. Because n is the length of the mass array, an intensity array shorter
        /// than that throws IndexOutOfRangeException.
        /// </summary>
        public void GetMassListFromScanNum(ref int scanNumber, bool readCentroids,
            out double[,] massList) {
            var scanStatistics = rawFile.GetScanStatsForScanNumber(scanNumber);
            double[] masses;
            double[] intensities;
            if (readCentroids) {
                var cStream = rawFile.GetCentroidStream(scanNumber, false);
                masses = cStream.Masses;
                intensities = cStream.Intensities;
            } else {
                var scan = rawFile.GetSegmentedScanFromScanNumber(scanNumber, scanStatistics);
                masses = scan.Positions;
                intensities = scan.Intensities;
            }

            massList = new double[2, masses.Length];
            for (var i = 0; i < masses.Length; i++) {
                massList[0, i] = masses[i];
                massList[1, i] = intensities[i];
            }
        }

        /// <summary>
        /// Returns the reader's scan filter, which carries the MS order, polarity, analyzer, scan
        /// data type and activation flags that the helpers read.
        /// </summary>
        private IScanFilter XfilterForScanNum(int scanNumber) {
            if (!preInitialized) { PreInit(); }
            return rawFile.GetFilterForScanNumber(scanNumber);
        }

        /// <summary>
        /// Maps only MS1 to MS3. Any other order throws, and the catch in GetInfoForScanNumber then
        /// returns its ScanInfo without the remaining fields.
        /// </summary>
        private static MsLevel GetMsLevel(IScanFilter filter) {
            switch (filter.MSOrder) {
            case MSOrderType.Ms: return MsLevel.ms1;
            case MSOrderType.Ms2: return MsLevel.ms2;
            case MSOrderType.Ms3: return MsLevel.ms3;
            default: throw new Exception("Unknown MS level: " + filter);
            }
        }

        /// <summary>
        /// The parent m/z is the precursor mass of the first reaction in the scan event.
        /// </summary>
        private double GetMs2ParentMz(int scanNumber) {
            var scanEvent = rawFile.GetScanEventForScanNumber(scanNumber);
            var reaction = scanEvent.GetReaction(0);
            return reaction.PrecursorMass;
        }

        /// <summary>
        /// In GetInfoForScanNumber, mz1 becomes ms2ParentMz and mz2 becomes ms3ParentMz.
        /// </summary>
        private void GetMs3ParentMz(int scanNumber, out double mz1, out double mz2) {
            var scanEvent = rawFile.GetScanEventForScanNumber(scanNumber);
            var reaction = scanEvent.GetReaction(0);
            // When this scan has dependents, follows the dependent-scan chain twice, taking the first
            // entry each time: the first step gives the MS2 precursor m/z, the second the MS1 one.
            // Otherwise the precursor masses come from this scan's own reactions.
            var dependent = rawFile.GetScanDependents(scanNumber, 3);
            if (dependent == null || dependent.ScanDependentDetailArray == null ||
                dependent.ScanDependentDetailArray.Length == 0) {
                // Without dependents, reaction 0 supplies the first-generation precursor and
                // reaction 1 the second.
                mz1 = reaction.PrecursorMass;
                mz2 = scanEvent.GetReaction(1).PrecursorMass;
                return;
            }
            var scanDependentDetails = dependent.ScanDependentDetailArray[0];
            mz2 = scanDependentDetails.PrecursorMassArray[0];
            // The ScanIndex of the first dependent entry is passed back to GetScanDependents for
            // the second step.
            var dependentScanIndex = scanDependentDetails.ScanIndex;
            var dependent1 = rawFile.GetScanDependents(dependentScanIndex, 3);
            var scanDependentDetail = dependent1.ScanDependentDetailArray[0];
            mz1 = scanDependentDetail.PrecursorMassArray[0];
        }

        /// <summary>
        /// Any polarity other than Positive gives false.
        /// </summary>
        private static bool IsPositiveIonMode(IScanFilter filter) {
            return filter.Polarity == PolarityType.Positive;
        }

        /// <summary>
        /// Accepts only centroid and profile data; other scan data types throw, which ends
        /// GetInfoForScanNumber through its catch.
        /// </summary>
        private static SignalType GetSignalType(IScanFilter filter) {
            switch (filter.ScanData) {
            case ScanDataType.Centroid: return SignalType.Centroid;
            case ScanDataType.Profile: return SignalType.Profile;
            default: throw new Exception("Unknown spectrum type: " + filter);
            }
        }

        /// <summary>
        /// Unlike the MS level and signal type mappings, an unrecognised analyzer does not throw
        /// but maps to unknown.
        /// </summary>
        private static MsmsMassAnalyzerEnum GetMassAnalyzer(IScanFilter filter) {
            switch (filter.MassAnalyzer) {
            case MassAnalyzerType.MassAnalyzerFTMS: return MsmsMassAnalyzerEnum.ftms;
            case MassAnalyzerType.MassAnalyzerITMS: return MsmsMassAnalyzerEnum.itms;
            case MassAnalyzerType.MassAnalyzerSector: return MsmsMassAnalyzerEnum.sector;
            case MassAnalyzerType.MassAnalyzerTOFMS: return MsmsMassAnalyzerEnum.tof;
            case MassAnalyzerType.MassAnalyzerSQMS: return MsmsMassAnalyzerEnum.sq;
            case MassAnalyzerType.MassAnalyzerTQMS: return MsmsMassAnalyzerEnum.qq;
            default: return MsmsMassAnalyzerEnum.unknown;
            }
        }

        /// <summary>
        /// Each value is NaN when its label is missing from the trimmed trailer dictionary. Keys
        /// are the RawfileConstants labels with their trailing colon. Values that are present are
        /// parsed in the invariant culture and throw if they don't parse.
        /// </summary>
        private void GetDiagnosticData(int scanNumber, out double intenseCompFactor, out double emIntenseComp,
            out double rawOvFtT, out float agcFill) {
            var extra = GetTrailerExtraForScanNum(scanNumber);
            intenseCompFactor = extra.ContainsKey(RawfileConstants.TRAILER_LBL_INTENSE_COMP_FACTOR)
                ? double.Parse(extra[RawfileConstants.TRAILER_LBL_INTENSE_COMP_FACTOR], CultureInfo.InvariantCulture)
                : double.NaN;
            // CTCD Comp is preferred, and EM Intens Comp is used only when CTCD Comp is absent.
            emIntenseComp = extra.ContainsKey(RawfileConstants.TRAILER_LBL_CTCD_COMP)
                ? double.Parse(extra[RawfileConstants.TRAILER_LBL_CTCD_COMP], CultureInfo.InvariantCulture)
                : extra.ContainsKey(RawfileConstants.TRAILER_LBL_EM_INTENSE_COMP)
                    ? double.Parse(extra[RawfileConstants.TRAILER_LBL_EM_INTENSE_COMP], CultureInfo.InvariantCulture)
                    : double.NaN;
            rawOvFtT = extra.ContainsKey(RawfileConstants.TRAILER_LBL_RAW_OV_FT_T)
                ? double.Parse(extra[RawfileConstants.TRAILER_LBL_RAW_OV_FT_T], CultureInfo.InvariantCulture)
                : double.NaN;
            agcFill = extra.ContainsKey(RawfileConstants.TRAILER_LBL_AGC_FILL)
                ? float.Parse(extra[RawfileConstants.TRAILER_LBL_AGC_FILL], CultureInfo.InvariantCulture)
                : float.NaN;
        }

        /// <summary>
        /// Builds a label-to-value dictionary with both sides trimmed, so keys keep their trailing
        /// colon but lose surrounding spaces. Two labels that are equal after trimming make Add
        /// throw ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetTrailerExtraForScanNum(int scanNumber) {
            GetTrailerExtraForScanNum(scanNumber, out var labels, out var values, out var size);
            var kvp = new Dictionary<string, string>();
            for (var i = 0; i < size; i++) {
                kvp.Add(((string[]) labels)[i].Trim(), ((string[]) values)[i].Trim());
            }

            return kvp;
        }
    }
}
