/*
 * Presents the MS/MS scan table in two ways: as a virtual table whose rows are fetched one at a
 * time from a server session, and as a schema plus filler that builds one row per MS/MS scan of a
 * single raw file. CreateColumns adds a fixed block of scan columns, then optional blocks for
 * fractions, experiments, reporter ions, de novo results and dependent peptides, chosen by flags
 * on the parameters. FillTable reads the run's raw-file and peak-list layers, identifications, de
 * novo results, reporter results and dependent-peptide data, and writes the cells by column name.
 * It should receive a table built by CreateColumns with the same parameters, so that every name it
 * writes exists. FillReporters and FillReporterRatios fill the reporter block for each row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Table;
using BaseLibS.Util;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Mol;
using MsLib.Analyzer;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Search;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Denovo;
using MaxQuantPLibS.Dependent;
using MaxQuantPLibS.Reporter;
using Utils.Num;

namespace MaxQuantPLibS.Table {
    /// <summary>
    /// Row storage lives behind the server session proxy; this class keeps no row data of its own
    /// and only forwards requests by row index.
    /// </summary>
    public class MsmsScansTable : VirtualDataTable {
        /// <summary>
        /// The proxy supplies both the row count passed to the base class and every row's values.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is read once, when the object is built, and is handed to the base table.
        /// Rows the session gains later are not part of this count.
        /// </summary>
        public MsmsScansTable(string name, IServerSessionProxy serverSession)
                : base(name, "", serverSession.GetShotgunMsmsScansTableCount()) {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Each call asks the session for the row's values at the moment it is made. Nothing is
        /// cached, so reading the same row twice makes two requests.
        /// </summary>
        public override object[] GetRowData(long row) {
            return serverSession.GetShotgunMsmsScansTableRow(row);
        }

        /// <summary>
        /// The order of the AddColumn calls sets the column order: the fixed scan block, then
        /// Fraction, Experiment, reporter, de novo and dependent-peptide columns, then diagnostics
        /// and scan indices. FillTable writes cells by name, so a column renamed here must be
        /// renamed there too.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, MaxQuantParams mqpar) {
            // These flags decide whether the DP Gene Names and DP Protein Names columns exist.
            // FillTable checks its own flags from CombinedData before writing them, so both
            // sources must agree.
            var hasGeneNames = serverSession.HasGeneNames;
            var hasProteinNames = serverSession.HasProteinNames;

            table.AddColumn("Raw file", 120, ColumnType.Text,
                "Name of the RAW file the spectral MS/MS data was extracted from.");
            table.AddColumn("Scan number", TableUtils.MinColumnWidth, ColumnType.Int32,
                "RAW file derived scan number for the MS/MS spectrum.");
            table.AddColumn("Retention time", TableUtils.MinColumnWidth, ColumnType.Double,
                "Time point along the elution profile at which the MS/MS data was recorded.");
            table.AddColumn("Ion injection time", TableUtils.MinColumnWidth, ColumnType.Double,
                "The ion inject time for the MS/MS scan. This can be used to determine if this time equals to the maximum ion inject time, general indicative of a lower quality spectrum.");
            table.AddColumn("Total ion current", TableUtils.MinColumnWidth, ColumnType.Double,
                "The total ion current of the MS/MS scan. For Thermo data this value is calculated by summing all the intensity values found in the mass spectral data, which is different from the Xcalibur reported TIC (Xcalibur TIC is about 25% of the value reported here).");
            table.AddColumn("Collision energy", TableUtils.MinColumnWidth, ColumnType.Double,
                "The collision energy used for the fragmentation that resulted in this MS/MS scan.");
            table.AddColumn("Summations", TableUtils.MinColumnWidth, ColumnType.Double,
                "For time of flight instruments only.");
            table.AddColumn("Base peak intensity", TableUtils.MinColumnWidth, ColumnType.Double,
                "The intensity of the most intense ion in the spectrum.");
            table.AddColumn("Elapsed time", TableUtils.MinColumnWidth, ColumnType.Double,
                "The time the MS/MS scan took to complete.");
            table.AddColumn("Identified", 50, ColumnType.Text,
                "When marked with '+' this particular MS/MS scan was identified as a peptide; when marked with ‘-‘ no identification was made.");
            table.AddColumn("MS/MS IDs", 50, ColumnType.Int32,
                "Unique identifier linking this identification to the MS/MS scans.");
            table.AddColumn("Sequence", 200, ColumnType.Text16,
                "The identified AA sequence of the peptide.");
            table.AddColumn("Length", TableUtils.StandardNumColumnWidth, ColumnType.Int32,
                "The length of the sequence stored in the column “Sequence”.");
            table.AddColumn("Filtered peaks", 200, ColumnType.Int32,
                "Number of peaks after the 'top X per 100 Da' filtering.");
            table.AddColumn("m/z", TableUtils.StandardNumColumnWidth, ColumnType.Double,
                "Recalibrated m/z of the precursor ion.");
            table.AddColumn("Mass", TableUtils.StandardNumColumnWidth, ColumnType.Double,
                "Charge corrected mass of the precursor ion.");
            table.AddColumn("Charge", TableUtils.StandardNumColumnWidth, ColumnType.Int32,
                "Charge state of the precursor ion.");
            table.AddColumn("Type", TableUtils.StandardNumColumnWidth, ColumnType.Text,
                "The type of precursor ion as identified by MaxQuant. ISO – isotopic cluster.\nPEAK – single peak.\nMULTI – labeling cluster.");
            table.AddColumn("Fragmentation", TableUtils.StandardNumColumnWidth, ColumnType.Text,
                "The type of fragmentation used to create the MS/MS spectrum. CID – Collision Induced Dissociation.\nHCD – High energy Collision induced Dissociation.\nETD – Electron Transfer Dissociation.");
            table.AddColumn("Mass analyzer", TableUtils.MinColumnWidth, ColumnType.Text,
                "The mass analyzer used to record the MS/MS spectrum. ITMS – Ion trap.\nFTMS – Fourier transform ICR or orbitrap cell.\nTOF – Time of flight.");
            table.AddColumn("Parent intensity fraction", TableUtils.MinColumnWidth, ColumnType.Double,
                "The percentage the parent ion intensity makes up of the total intensity in the selection window.");
            table.AddColumn("Fraction of total spectrum", TableUtils.MinColumnWidth, ColumnType.Double,
                "The percentage the parent ion intensity makes up of the total intensity of the whole MS spectrum.");
            table.AddColumn("Base peak fraction", TableUtils.MinColumnWidth, ColumnType.Double,
                "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum.");
            table.AddColumn("Precursor full scan number", TableUtils.MinColumnWidth, ColumnType.Int32,
                "The full scan number where the precursor ion was selected for fragmentation.");
            table.AddColumn("Precursor intensity", TableUtils.MinColumnWidth, ColumnType.Double,
                "The intensity of the precursor ion at the scannumber it was selected.");
            table.AddColumn("Precursor apex fraction", TableUtils.MinColumnWidth, ColumnType.Double,
                "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.");
            table.AddColumn("Precursor apex offset", TableUtils.MinColumnWidth, ColumnType.Int32,
                "How many full scans the precursor ion is offset from the peak (apex) position.");
            table.AddColumn("Precursor apex offset time", TableUtils.MinColumnWidth, ColumnType.Double,
                "How much time the precursor ion is offset from the peak (apex) position.");
            table.AddColumn("Scan event number", TableUtils.StandardNumColumnWidth, ColumnType.Int32,
                "This number indicates which MS/MS scan this one is in the consecutive order of the MS/MS scans that are acquired after an MS scan.");
            table.AddColumn("Modifications", 120, ColumnType.Text16,
                "Post-translational modifications contained within the sequence. When no modifications exist, this is set to ‘unmodified’.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Modified sequence", 200, ColumnType.Text16,
                "Sequence representation of the peptide including location(s) of modified AAs.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Proteins", 120, ColumnType.Text16,
                "Identifiers of proteins this peptide is associated with.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Score", TableUtils.StandardNumColumnWidth, ColumnType.Double,
                "The score of the identification (higher is better).\n\nNote: This column only set when this MS/MS spectrum has been identified.");

            // The Fraction column exists only when fractions are set. FillTable uses the same flag
            // to decide whether it writes a fraction.
            if (mqpar.HasFractions) {
                table.AddColumn("Fraction", TableUtils.StandardNumColumnWidth - 20, ColumnType.Int32,
                    "The identifier of the fraction the sample was taken from.");
            }

            // The array holds either the single name "Experiment" or nothing, so the loop adds at
            // most one column. FillTable builds the same array so its cell loop matches.
            var sArr = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];
            foreach (var s in sArr) {
                table.AddColumn(s, TableUtils.StandardNumColumnWidth - 45, ColumnType.Text16);
            }

            // The reporter block is placed between Experiment and the de novo columns, and its
            // size depends on the reporter multiplicity.
            AddReporterColumns(mqpar, table);

            // The thirteen de novo columns come in two sets, one for the best result and one for
            // the second (suffix 2), plus their score difference. FillTable fills them only when
            // de novo results are also available.
            if (mqpar.deNovoSequencing) {
                table.AddColumn("DN Sequence", TableUtils.StandardNumColumnWidth - 30, ColumnType.Text16);
                table.AddColumn("DN Score", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN Normalized Score", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN nterm mass", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN cterm mass", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN missing mass", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN Sequence2", TableUtils.StandardNumColumnWidth - 30, ColumnType.Text16);
                table.AddColumn("DN Score2", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN Normalized Score2", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN nterm mass2", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN cterm mass2", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN missing mass2", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
                table.AddColumn("DN Score diff", TableUtils.StandardNumColumnWidth - 30, ColumnType.Double);
            }

            // Dependent-peptide columns are added as one group. FillTable leaves them empty for
            // scans that have no dependent-peptide entry.
            if (mqpar.dependentPeptides) {
                table.AddColumn("DP Mass Difference", TableUtils.MinColumnWidth, ColumnType.Double,
                    "This dependent peptide's mass difference to the associated identified peptide.");
                table.AddColumn("DP Time Difference", TableUtils.MinColumnWidth, ColumnType.Double,
                    "This dependent peptide's time difference to the associated identified peptide.");
                table.AddColumn("DP Score", TableUtils.MinColumnWidth, ColumnType.Double,
                    "The andromeda identification score.");
                table.AddColumn("DP PEP", TableUtils.MinColumnWidth, ColumnType.Double,
                    "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
                table.AddColumn("DP Positional Probability", TableUtils.MinColumnWidth, ColumnType.Double);
                table.AddColumn("DP Base Sequence", TableUtils.MinColumnWidth, ColumnType.Text16);
                table.AddColumn("DP Probabilities", TableUtils.MinColumnWidth, ColumnType.Text16);
                table.AddColumn("DP AA", TableUtils.MinColumnWidth, ColumnType.Text16);
                table.AddColumn("DP Base Raw File", TableUtils.MinColumnWidth, ColumnType.Text16);
                table.AddColumn("DP Base Scan Number", TableUtils.MinColumnWidth, ColumnType.Int32);
                table.AddColumn("DP Mod Scan Number", TableUtils.MinColumnWidth, ColumnType.Int32);
                table.AddColumn("DP Decoy", TableUtils.MinColumnWidth, ColumnType.Text16);
                table.AddColumn("DP Proteins", 100, ColumnType.Text16);
                table.AddColumn("DP Cluster Index", TableUtils.MinColumnWidth, ColumnType.Int32);
                table.AddColumn("DP Cluster Mass", TableUtils.MinColumnWidth, ColumnType.Double);
                table.AddColumn("DP Cluster Mass SD", TableUtils.MinColumnWidth, ColumnType.Double);
                table.AddColumn("DP Cluster Size Total", TableUtils.MinColumnWidth, ColumnType.Int32);
                table.AddColumn("DP Cluster Size Forward", TableUtils.MinColumnWidth, ColumnType.Int32);
                table.AddColumn("DP Cluster Size Reverse", TableUtils.MinColumnWidth, ColumnType.Int32);
                table.AddColumn("DP Modification", TableUtils.MinColumnWidth, ColumnType.Text16,
                    "Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'.");
                table.AddColumn("DP Peptide Length Difference", TableUtils.MinColumnWidth, ColumnType.Int32);
                // These two columns are optional inside the optional DP group. A row writes them
                // only under the matching flag in FillTable.
                if (hasGeneNames) {
                    table.AddColumn("DP Gene Names", 80, ColumnType.Text16,
                        "Names of proteins the identified peptide is associated with.");
                }
                if (hasProteinNames) {
                    table.AddColumn("DP Protein Names", 80, ColumnType.Text16,
                        "Descriptions of the proteins the identified peptide is associated with.");
                }
            }
            // The four diagnostic columns are text-typed, though FillTable writes doubles from
            // GetMs2DiagnosticData into them.
            table.AddColumn("Intens Comp Factor", 80, ColumnType.Text16,
                "Taken from the Thermo RAW file.");
            table.AddColumn("CTCD Comp", 80, ColumnType.Text16,
                "Taken from the Thermo RAW file.");
            table.AddColumn("RawOvFtT", 80, ColumnType.Text16,
                "For Thermo Fisher only. TIC estimation done with the orbitrap cell.");
            table.AddColumn("AGC Fill", 80, ColumnType.Text16,
                "Taken from the Thermo RAW file.");
            // Scan index is the position of the scan in the per-scan arrays. MS scan index and MS
            // scan number refer to the MS1 scan found before it by retention time.
            table.AddColumn("Scan index", TableUtils.MinColumnWidth, ColumnType.Int32,
                "Consecutive index of the MS/MS spectrum.");
            table.AddColumn("MS scan index", TableUtils.MinColumnWidth, ColumnType.Int32,
                "Consecutive index of the MS spectrum prior to this MS/MS spectrum.");
            table.AddColumn("MS scan number", TableUtils.MinColumnWidth, ColumnType.Int32,
                "Scan number of the MS spectrum prior to this MS/MS spectrum.");
        }

        /// <summary>
        /// A negative multiplicity means no reporter quantification, and in that case no reporter
        /// columns are added. FillReporters uses the same test.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table) {
            var multiplicity = TableUtilsP.GetMaxReporterMultiplicity(mqpar);
            // Zero is not rejected here. A multiplicity of 0 still adds Reporter PIF and Reporter
            // fraction, but no per-channel columns.
            if (multiplicity < 0) {
                return;
            }
            AddReporterColumns(multiplicity, table);
        }

        /// <summary>
        /// With mult = 3 the columns are added as "Reporter intensity corrected 0", 1 and 2, then
        /// "Reporter intensity 0", 1 and 2, then Reporter PIF and Reporter fraction. All corrected
        /// channels come before all uncorrected ones.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table) {
            // The channel index in the name starts at 0. FillReporterRatios builds the same names
            // from its loop index, so the two loops must use the same base.
            for (var i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity corrected " + i, TableUtils.MinColumnWidth,
                    ColumnType.Double);
            }
            for (var i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity " + i, TableUtils.MinColumnWidth,
                    ColumnType.Double);
            }
            // FillReporterRatios writes only the per-channel columns, so these two columns receive
            // no value in this code.
            table.AddColumn("Reporter PIF", TableUtils.MinColumnWidth,
                ColumnType.Double);
            table.AddColumn("Reporter fraction", TableUtils.MinColumnWidth,
                ColumnType.Double);
        }

        /// <summary>
        /// Builds one row per MS/MS scan, which is the index i into the raw-file ms2 arrays. The
        /// row count is the smaller of the retention-time array and the scan-number array. Optional
        /// sources (fractions, de novo, reporter, dependent peptides) fill their columns only when
        /// they are present. The table must already hold the columns CreateColumns adds for the
        /// same mqpar.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex,
            CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar) {
            // Every layer and array used below comes from this run, which is disposed after the
            // loop.
            var run = new Run(rawFile);
            var runLayer = run.GetPosLayer();
            var hasGeneNames = combinedData.HasGeneNames;
            var hasProteinNames = combinedData.HasProteinNames;
            var peakListLayer = runLayer.PeakListLayer;
            var rawFileLayer = runLayer.RawFileLayer;
            var denovoIdentifications = runLayer.DenovoIdentifications;
            // The de novo results are read once here. They are indexed by scan index inside the
            // loop.
            denovoIdentifications.Read();
            // The reporter result file path is the run's base path plus the reporter suffix.
            var reporterQuantResult = new ReporterQuantResult(runLayer.BasePath + MsLib.Util.Suffix.repQuant);
            var readResult = reporterQuantResult.Read();
            // If the read fails, the reference is cleared, and FillReporterRatios then returns
            // early for every scan. The reporter columns stay empty but still exist.
            if (!readResult) {
                reporterQuantResult = null;
            }
            // These arrays are all indexed by the same scan index. Fragment types, mass analyzers,
            // energies, summations and scan event numbers are read without a length check, so each
            // must have at least as many entries as rows are written.
            var ms2ScanNumbers = rawFileLayer.Ms2ScanNumbers;
            var ms1ScanNumbers = rawFileLayer.Ms1ScanNumbers;
            var msmsData = runLayer.MsmsData;
            var ms1Rt = rawFileLayer.Ms1Rt;
            var ms2Rt = rawFileLayer.Ms2Rt;
            var ms2IonInjectionTimes = rawFileLayer.Ms2IonInjectionTimes;
            var ms2Energies = rawFileLayer.Ms2Energies;
            var ms2Summations = rawFileLayer.Ms2Summations;
            var ms2BasepeakIntensities = rawFileLayer.Ms2BasepeakIntensities;
            var ms2FragTypes = rawFileLayer.Ms2FragTypes;
            var ms2MassAnalyzers = rawFileLayer.Ms2MassAnalyzers;
            var ms2SanEventNumbers = rawFileLayer.Ms2ScanEventNumbers;
            var ms2ElapsedTimes = rawFileLayer.Ms2ElapsedTimes;
            var ms2Tic = rawFileLayer.Ms2Tic;
            // The three fraction arrays start as null so that a failed read leaves them null. In
            // that case the loop writes 0 to their columns instead of a value.
            double[] parentIntensityFractions = null;
            double[] fractionOfTotalSpectrum = null;
            double[] basePeakFraction = null;
            // Any exception from these property reads is caught and ignored. Reading stops at the
            // first one that throws, so the arrays after it keep their null.
            try {
                parentIntensityFractions = peakListLayer.IntensityFractionWindow;
                fractionOfTotalSpectrum = peakListLayer.IntensityFractionTotal;
                basePeakFraction = peakListLayer.BasePeakFraction;
            }
            catch (Exception) {
                
            }
            // The five precursor arrays are used together. The loop checks only precursorIntensity
            // for null before indexing all five.
            var precursorIntensity = peakListLayer.PrecursorIntensity;
            var precursorFullScanNumber = peakListLayer.PrecursorFullScanNumber;
            var precursorApexFraction = peakListLayer.PrecursorApexFraction;
            var precursorApexOffset = peakListLayer.PrecursorApexOffset;
            var precursorApexOffsetTime = peakListLayer.PrecursorApexOffsetTime;
            var rawFileName = runLayer.RawFileName;
            // n is the MS2 retention-time count, but the loop also stops at the end of
            // ms2ScanNumbers. For example, 100 retention times and 98 scan numbers give 98 rows.
            var n = ms2Rt.Length;
            // short.MaxValue marks "no fraction", and the Fraction cell is written only when the
            // value differs from it. A configured fraction equal to short.MaxValue would therefore
            // also be left blank.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions) {
                fraction = mqpar.Fractions[rawFileIndex];
            }
            // This matches the experiment columns added by CreateColumns. The dictionary maps
            // "Experiment" to this raw file's experiment, and the same value goes into every row.
            var sArr = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];
            var d = new Dictionary<string, string>();
            foreach (var s in sArr) {
                d[s] = mqpar.Experiments[rawFileIndex];
            }

            // Dependent-peptide lookups try multiDpi first and fall back to isoDpi when the scan
            // has no entry there.
            var multiDpi = runLayer.MultiDpi;
            var isoDpi = runLayer.IsoDpi;
            // filling msms table
            for (var scanIndex = 0; scanIndex < n; scanIndex++) {
                // This stop makes the loop length the minimum of ms2Rt and ms2ScanNumbers, which
                // keeps the scan-number reads below inside range.
                if (scanIndex >= ms2ScanNumbers.Length) {
                    break;
                }
                var scanNumber = ms2ScanNumbers[scanIndex];
                var row = table.NewRow();
                row["Raw file"] = rawFileName;
                row["Scan number"] = scanNumber;
                row["Scan index"] = scanIndex;
                // The MS1 scan is found by retention time: FloorIndex of this scan's rt in ms1Rt
                // gives the MS scan index. That index is written as is, but it is used to look up
                // a scan number only when it is inside ms1ScanNumbers.
                if (ms2Rt.Length != 0) {
                    var rt = ms2Rt[scanIndex];
                    var prevMs1Index = ArrayUtils.FloorIndex(ms1Rt, rt);
                    row["Retention time"] = NumUtils.RoundSignificantDigits(rt, 5);
                    row["MS scan index"] = prevMs1Index;
                    // A negative index or one past the end leaves MS scan number unset for this
                    // row.
                    if (prevMs1Index >= 0 && prevMs1Index < ms1ScanNumbers.Length) {
                        row["MS scan number"] = ms1ScanNumbers[prevMs1Index];
                    }
                }
                // Each of these four optional arrays may be empty or shorter than the scan list.
                // When it has no entry for this scan, the cell is left unset rather than throwing.
                if (ms2IonInjectionTimes.Length != 0 && scanIndex < ms2IonInjectionTimes.Length) {
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(ms2IonInjectionTimes[scanIndex], 5);
                }
                if (ms2BasepeakIntensities.Length != 0 && scanIndex < ms2BasepeakIntensities.Length) {
                    row["Base peak intensity"] = NumUtils.RoundSignificantDigits
                        (ms2BasepeakIntensities[scanIndex], 5);
                }
                if (ms2Tic.Length != 0 && scanIndex < ms2Tic.Length) {
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(ms2Tic[scanIndex], 5);
                }
                if (ms2ElapsedTimes.Length != 0 && scanIndex < ms2ElapsedTimes.Length) {
                    row["Elapsed time"] = NumUtils.RoundSignificantDigits(ms2ElapsedTimes[scanIndex], 5);
                }
                // GetPrecursorInfo returns charge, m/z and type for this scan number. It is given
                // the ms2PrecursorShift setting from the parameters.
                byte charge;
                double mz;
                byte type;
                // The scan number is read again from the array; it is the same value as scanNumber
                // above.
                runLayer.GetPrecursorInfo(out charge, out mz, out type, ms2ScanNumbers[scanIndex], mqpar.ms2PrecursorShift);
                // The filtered peak count is looked up by scan number, not by scan index.
                var filteredPeaks = msmsData.GetSpectrumPeakCountFromScanNumber(ms2ScanNumbers[scanIndex]);
                row["Filtered peaks"] = filteredPeaks;
                row["m/z"] = mz;
                // The neutral mass is (m/z − proton mass) × charge. For example, m/z 500.5 at
                // charge 2 gives 1001 − 2 × massProton. A charge of 0 gives NaN, so an unknown
                // charge never produces a zero mass.
                var mass = charge <= 0 ? double.NaN : (mz - Molecule.massProton) * charge;
                row["Mass"] = mass;
                row["Charge"] = charge;
                string typeString;
                // The type byte is mapped to the labels listed in the Type column description: 0
                // is MULTI, 1 is ISO, 2 is PEAK.
                switch (type) {
                    case 0:
                        typeString = "MULTI";
                        break;
                    case 1:
                        typeString = "ISO";
                        break;
                    case 2:
                        typeString = "PEAK";
                        break;
                    // Any other code throws, which ends the whole fill at this scan. Rows added
                    // before it stay in the table.
                    default:
                        throw new Exception("Never get here.");
                }
                row["Type"] = typeString;
                // FromEnum turns the stored enum values into objects whose Name is written to the
                // cell, for both fragmentation and mass analyzer.
                row["Fragmentation"] = FragmentationType.FromEnum(ms2FragTypes[scanIndex]).Name;
                row["Mass analyzer"] = MsmsMassAnalyzer.FromEnum(ms2MassAnalyzers[scanIndex]).Name;
                row["Collision energy"] = ms2Energies[scanIndex];
                row["Summations"] = ms2Summations[scanIndex];
                // The out variables get defaults first, because IsIdentified runs inside a try and
                // the compiler needs them assigned before they are used after it.
                string s = "";
                string modifiedSequence = "";
                string modifications = "";
                double score = 0;
                string[] proteins = new string[0];
                bool isId = false;
                // If IsIdentified throws, the exception is ignored and isId stays false, so the
                // scan is shown as unidentified with placeholder values.
                try {
                    isId = runLayer.IsIdentified(scanNumber, out s, out modifiedSequence, out modifications,
                        out score, proteinSet, out proteins) ;
                } catch (Exception){
                }
                row["Identified"] = isId ? "+" : "-";
                // A null array, left by the failed read above, gives 0 for this scan instead of an
                // exception.
                row["Parent intensity fraction"] = parentIntensityFractions != null ? parentIntensityFractions[scanIndex] : 0;
                row["Fraction of total spectrum"] = fractionOfTotalSpectrum != null ? fractionOfTotalSpectrum[scanIndex] : 0;
                row["Base peak fraction"] = basePeakFraction != null ? basePeakFraction[scanIndex] : 0;
                // The precursor block is written only when the peak list supplied precursor data.
                // Otherwise all five cells stay unset.
                if (precursorIntensity != null) {
                    row["Precursor full scan number"] = precursorFullScanNumber[scanIndex];
                    row["Precursor intensity"] = precursorIntensity[scanIndex];
                    row["Precursor apex fraction"] = precursorApexFraction[scanIndex];
                    row["Precursor apex offset"] = precursorApexOffset[scanIndex];
                    row["Precursor apex offset time"] = precursorApexOffsetTime[scanIndex];
                }
                // The scan event number array is indexed without a length check, like the fragment
                // type and mass analyzer arrays.
                row["Scan event number"] = ms2SanEventNumbers[scanIndex];
                // For an identified scan, the MS/MS ID comes from the combined data's hit for this
                // raw file and scan number. If no hit is found, the ID is -1.
                if (isId) {
                    var hit = combinedData.GetMsmsHit(mqpar, runLayer.RawFileName, scanNumber);
                    // A null hit gives -1, the same ID used for unidentified scans.
                    row["MS/MS IDs"] = hit?.Id ?? -1;
                    row["Sequence"] = s;
                    row["Length"] = s.Length;
                    row["Score"] = score;
                    row["Modified sequence"] = modifiedSequence;
                    row["Modifications"] = modifications;
                    
                    row["Proteins"] = StringUtils.Concat(";", proteins);
                }
                else {
                    // Unidentified scans get -1, a single space in each text cell, a length of 0
                    // and a NaN score, so these cells are always set.
                    row["MS/MS IDs"] = -1;
                    row["Sequence"] = " ";
                    row["Length"] = 0;
                    row["Score"] = double.NaN;
                    row["Modified sequence"] = " ";
                    row["Modifications"] = " ";
                    row["Proteins"] = " ";
                }
                // De novo cells are written only when the parameters request de novo sequencing
                // and results exist. The results are indexed by scan index, so there must be one
                // per scan.
                if (mqpar.deNovoSequencing && denovoIdentifications != null) {
                    row["DN Sequence"] = denovoIdentifications.Result[scanIndex].Sequence;
                    row["DN Score"] = NumUtils.RoundSignificantDigits(denovoIdentifications.Result[scanIndex].Score, 5);
                    row["DN Normalized Score"] = NumUtils.RoundSignificantDigits(denovoIdentifications.Result[scanIndex].NormalizedScore, 5);
                    row["DN nterm mass"] = denovoIdentifications.Result[scanIndex].NtermMass;
                    row["DN cterm mass"] = denovoIdentifications.Result[scanIndex].CtermMass;
                    // The missing mass is the sum of the unmatched N-terminal and C-terminal
                    // masses. For example, 12.5 + 0 = 12.5. It is not rounded, unlike the scores.
                    row["DN missing mass"] = denovoIdentifications.Result[scanIndex].NtermMass
                        + denovoIdentifications.Result[scanIndex].CtermMass;
                    row["DN Sequence2"] = denovoIdentifications.Result[scanIndex].Sequence2;
                    row["DN Score2"] = NumUtils.RoundSignificantDigits(denovoIdentifications.Result[scanIndex].Score2, 5);
                    row["DN Normalized Score2"] = NumUtils.RoundSignificantDigits(denovoIdentifications.Result[scanIndex].NormalizedScore2, 5);
                    row["DN nterm mass2"] = denovoIdentifications.Result[scanIndex].NtermMass2;
                    row["DN cterm mass2"] = denovoIdentifications.Result[scanIndex].CtermMass2;
                    row["DN missing mass2"] = denovoIdentifications.Result[scanIndex].NtermMass2
                        + denovoIdentifications.Result[scanIndex].CtermMass2;
                    // The score difference is the best score minus the second score, using
                    // unrounded values. For example, 80 − 65 = 15.
                    row["DN Score diff"] = denovoIdentifications.Result[scanIndex].Score
                        - denovoIdentifications.Result[scanIndex].Score2;
                }
                // A scan is looked up first in multiDpi. If it has no row there (a negative row),
                // isoDpi is tried. Both branches write the same columns in the same way, so a
                // change to one must be copied to the other.
                if (mqpar.dependentPeptides && multiDpi != null) {
                    var row2 = multiDpi.GetRowByScanNumber(scanNumber);
                    // A negative row means this scan is not a dependent peptide in multiDpi, which
                    // sends it to the isoDpi branch.
                    if (row2 >= 0) {
                        row["DP Mass Difference"] = multiDpi.GetMassDifference(row2).RoundDecimals(8);
                        row["DP Time Difference"] = multiDpi.GetTimeDifference(row2).RoundDecimals(4);
                        row["DP Score"] = NumUtils.RoundSignificantDigits(multiDpi.GetScore(row2),5);
                        row["DP PEP"] = NumUtils.RoundSignificantDigits(multiDpi.GetPep(row2),5);
                        var baseSequence = multiDpi.GetBaseSequence(row2);
                        var dependentPeptideProfile = multiDpi.GetProfile(row2);
                        row["DP Base Sequence"] = baseSequence;
                        var pos = multiDpi.GetPosition(row2);
                        // The sequence positions are turned into a set of labels: position 0 adds
                        // "nterm", the last position adds "cterm", and every position adds its
                        // residue letter. For example, PEPTIDE with positions 0 and 3 gives nterm,
                        // P and T.
                        var positions = multiDpi.GetPositions(row2);
                        var set = new HashSet<string>();
                        // The set removes repeats. Positions 0 and 2 in PEPTIDE are both P, so P
                        // appears only once.
                        foreach (var p in positions) {
                            if (p == 0) {
                                set.Add("nterm");
                            }
                            if (p == baseSequence.Length - 1) {
                                set.Add("cterm");
                            }
                            set.Add(baseSequence[p]+"");
                        }
                        // The labels are joined with ";" in the set's enumeration order, which is
                        // not sorted.
                        row["DP AA"] = StringUtils.Concat(";",ArrayUtils.ToArray(set));
                        // The positional probability is the profile value at the single position
                        // from GetPosition. The full profile goes to DP Probabilities.
                        row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(dependentPeptideProfile[pos],7);
                        row["DP Probabilities"] = AllPeptidesTable.GetProbabilityString(baseSequence, dependentPeptideProfile);
                        // The base file index selects an entry in mqpar.FilePaths, and only its
                        // file name (without directory) is written.
                        row["DP Base Raw File"] = Path.GetFileName(mqpar.FilePaths[multiDpi.GetBaseFileIndex(row2)]);
                        row["DP Base Scan Number"] = multiDpi.GetBaseScanNumber(row2);
                        row["DP Mod Scan Number"] = multiDpi.GetModScanNumber(row2);
                        row["DP Proteins"] = StringUtils.Concat(";", multiDpi.GetProteinIds(row2, proteinSet));
                        if (hasGeneNames) {
                            row["DP Gene Names"] = StringUtils.Concat(";", multiDpi.GetGeneNames(row2, proteinSet));
                        }
                        if (hasProteinNames) {
                            row["DP Protein Names"] = StringUtils.Concat(";", multiDpi.GetProteinNames(row2, proteinSet));
                        }
                        // Only decoy entries get "+". For non-decoys the cell is not written.
                        if (multiDpi.GetDecoy(row2)) {
                            row["DP Decoy"] = "+";
                        }
                        // The cluster index is written as text padded with leading zeroes to width
                        // 6.
                        row["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(multiDpi.GetClusterIndex(row2), 6);
                        row.SetDouble("DP Cluster Mass", multiDpi.GetClusterMass(row2), 9);
                        row.SetDouble("DP Cluster Mass SD", multiDpi.GetClusterMassError(row2), 8);
                        // The total is the forward size plus the reverse size. For example, 5
                        // forward and 1 reverse give 6.
                        row["DP Cluster Size Total"] = multiDpi.GetForwardClusterSize(row2) + multiDpi.GetReverseClusterSize(row2);
                        row["DP Cluster Size Forward"] = multiDpi.GetForwardClusterSize(row2);
                        row["DP Cluster Size Reverse"] = multiDpi.GetReverseClusterSize(row2);
                        row["DP Modification"] = multiDpi.GetModName(row2);
                        row["DP Peptide Length Difference"] = multiDpi.GetPepLengthDifference(row2);
                        
                    }
                    else{
                        // This fallback runs only when multiDpi has no row for the scan. A scan
                        // found in neither source leaves every DP cell unset.
                        row2 = isoDpi.GetRowByScanNumber(scanNumber);
                        if (row2 >= 0) {
                            row["DP Mass Difference"] = isoDpi.GetMassDifference(row2).RoundDecimals(8);
                            row["DP Time Difference"] = isoDpi.GetTimeDifference(row2).RoundDecimals(4);
                            row["DP Score"] = NumUtils.RoundSignificantDigits(isoDpi.GetScore(row2), 5);
                            row["DP PEP"] = NumUtils.RoundSignificantDigits(isoDpi.GetPep(row2), 5);
                            var baseSequence = isoDpi.GetBaseSequence(row2);
                            var dependentPeptideProfile = isoDpi.GetProfile(row2);
                            row["DP Base Sequence"] = baseSequence;
                            var pos = isoDpi.GetPosition(row2);
                            var positions = isoDpi.GetPositions(row2);
                            var set = new HashSet<string>();
                            foreach (var p in positions) {
                                if (p == 0) {
                                    set.Add("nterm");
                                }
                                if (p == baseSequence.Length - 1) {
                                    set.Add("cterm");
                                }
                                set.Add(baseSequence[p] + "");
                            }
                            row["DP AA"] = StringUtils.Concat(";", ArrayUtils.ToArray(set));
                            row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(dependentPeptideProfile[pos], 7);
                            row["DP Probabilities"] = AllPeptidesTable.GetProbabilityString(baseSequence, dependentPeptideProfile);
                            row["DP Base Raw File"] = Path.GetFileName(mqpar.FilePaths[isoDpi.GetBaseFileIndex(row2)]);
                            row["DP Base Scan Number"] = isoDpi.GetBaseScanNumber(row2);
                            row["DP Mod Scan Number"] = isoDpi.GetModScanNumber(row2);
                            row["DP Proteins"] = StringUtils.Concat(";", isoDpi.GetProteinIds(row2, proteinSet));
                            if (hasGeneNames) {
                                row["DP Gene Names"] = StringUtils.Concat(";", isoDpi.GetGeneNames(row2, proteinSet));
                            }
                            if (hasProteinNames) {
                                row["DP Protein Names"] = StringUtils.Concat(";", isoDpi.GetProteinNames(row2, proteinSet));
                            }
                            if (isoDpi.GetDecoy(row2)) {
                                row["DP Decoy"] = "+";
                            }
                            row["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(isoDpi.GetClusterIndex(row2), 6);
                            row.SetDouble("DP Cluster Mass", isoDpi.GetClusterMass(row2), 9);
                            row.SetDouble("DP Cluster Mass SD", isoDpi.GetClusterMassError(row2), 8);
                            row["DP Cluster Size Total"] = isoDpi.GetForwardClusterSize(row2) + isoDpi.GetReverseClusterSize(row2);
                            row["DP Cluster Size Forward"] = isoDpi.GetForwardClusterSize(row2);
                            row["DP Cluster Size Reverse"] = isoDpi.GetReverseClusterSize(row2);
                            row["DP Modification"] = isoDpi.GetModName(row2);
                            row["DP Peptide Length Difference"] = isoDpi.GetPepLengthDifference(row2);
                        }
                    }
                }
                
                // Reporter values are written only when the parameters define a reporter
                // multiplicity and the reporter file was read.
                FillReporters(reporterQuantResult, mqpar, row, scanIndex);
                // The diagnostic values come from the raw-file layer by scan index. They are
                // written without rounding into the text-typed diagnostic columns.
                double intensityCorrectionFactor, ctcdComp, rawOvFtT, agcFill;
                runLayer.RawFileLayer.GetMs2DiagnosticData(scanIndex, out intensityCorrectionFactor,
                    out ctcdComp, out rawOvFtT, out agcFill);
                row["Intens Comp Factor"] = intensityCorrectionFactor;
                row["CTCD Comp"] = ctcdComp;
                row["RawOvFtT"] = rawOvFtT;
                row["AGC Fill"] = agcFill;

                // Only a real fraction is written; the short.MaxValue marker leaves the cell
                // empty.
                if (fraction != short.MaxValue) {
                    row["Fraction"] = fraction;
                }
                // At most one iteration, which writes this raw file's experiment name.
                foreach (var s1 in sArr) {
                    row[s1] = d[s1];
                }
                // The row is added only after all its cells are set.
                table.AddRow(row);
            }
            // Disposal comes after the loop, since every array and layer read above is taken from
            // this run.
            run.DeepDispose();
        }

        /// <summary>
        /// Uses the same multiplicity test as the column creation, so reporter cells are written
        /// only when the reporter columns exist.
        /// </summary>
        private static void FillReporters(ReporterQuantResult reporterQuantResult, MaxQuantParams mqpar,
            DataRow2 row, int scanIndex) {
            // A negative multiplicity means no reporter columns, so nothing is written.
            var multiplicity = TableUtilsP.GetMaxReporterMultiplicity(mqpar);
            if (multiplicity < 0) {
                return;
            }
            FillReporterRatios(reporterQuantResult, row, scanIndex);
        }

        /// <summary>
        /// Writes the corrected and uncorrected intensity for each channel of this scan. The cell
        /// names are built from the channel index in the same way as in AddReporterColumns.
        /// </summary>
        private static void FillReporterRatios(ReporterQuantResult reporterQuantResult, DataRow2 row,
            int scanIndex) {
            // A null result means the reporter file could not be read. All reporter cells for the
            // scan are left empty.
            if (reporterQuantResult == null) {
                return;
            }
            // Both arrays are looked up by the same scan index used for the row. Channel i of one
            // array matches channel i of the other.
            var ratios = reporterQuantResult.GetIntensitiesFromScanIndex(scanIndex);
            var ratiosNotCorrected = reporterQuantResult.GetIntensitiesNotCorrectedFromScanIndex(scanIndex);
            // A scan with no reporter intensities writes nothing.
            if (ratios == null) {
                return;
            }
            // The channel count comes from the corrected array. For example, 3 values fill "…
            // corrected 0" to "… corrected 2" and "Reporter intensity 0" to "Reporter intensity
            // 2".
            var n = ratios.Length;
            for (var i = 0; i < n; i++) {
                row.SetDouble("Reporter intensity corrected " + i, ratios[i], 5);
                row.SetDouble("Reporter intensity " + i, ratiosNotCorrected[i], 5);
            }
        }
    }
}
