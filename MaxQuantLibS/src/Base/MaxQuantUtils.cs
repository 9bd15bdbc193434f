using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using MsLib.Instrument;
using MsLib.Util;
using Utils.Util;

namespace MaxQuantLibS.Base {
    public static class MaxQuantUtils {
        /// <summary>
        /// Name of the server program that a multi-process session starts; the main window ends
        /// the processes of this name when it closes.
        /// </summary>
        public const string serverProcessName = "MaxQuantServer";

        /// <summary>
        /// Stores the value rounded to the given number of significant digits. NaN and infinities
        /// are stored as they are.
        /// </summary>
        public static void SetDouble(DataRow2 row, string colName, double value, int digits) {
            row[colName] = RoundSignificant(value, digits);
        }

        public static double RoundSignificant(double value, int digits) {
            if (double.IsNaN(value) || double.IsInfinity(value) || value == 0) {
                return value;
            }
            int magnitude = (int)Math.Floor(Math.Log10(Math.Abs(value))) + 1;
            int decimals = digits - magnitude;
            if (decimals >= 0) {
                return Math.Round(value, Math.Min(decimals, 15));
            }
            double scale = Math.Pow(10, -decimals);
            return Math.Round(value / scale) * scale;
        }

        /// <summary>
        /// Joins the per-file parts of a table (txtName + "_" + i in txtFolder, serName + "_" + i in
        /// serFolder, the row positions in the text part's name + "Pos") into txtName and serName.
        /// The header lines are taken from the first part only. The row positions of all parts,
        /// shifted to the joined serialization file, are added to filePos. Parts are deleted after
        /// joining; a missing part is skipped.
        /// </summary>
        public static void CollapseFiles(LongList<long> filePos, string txtFolder, string serFolder, int nparts,
            string txtName, string serName) {
            string txtFile = Path.Combine(txtFolder, txtName);
            string serFile = Path.Combine(serFolder, serName);
            List<string> header = null;
            using (StreamWriter txtWriter = new StreamWriter(txtFile, false))
            using (FileStream serStream = new FileStream(serFile, FileMode.Create, FileAccess.Write)) {
                for (int i = 0; i < nparts; i++) {
                    string txtPart = txtFile + "_" + i;
                    string serPart = serFile + "_" + i;
                    string posPart = txtPart + "Pos";
                    if (File.Exists(txtPart)) {
                        header = AppendTextPart(txtWriter, txtPart, header);
                        File.Delete(txtPart);
                    }
                    long offset = serStream.Position;
                    if (File.Exists(posPart)) {
                        BinaryReader reader = FileUtils.GetBinaryReader(posPart);
                        long[] pos = FileUtils.ReadInt64Array(reader);
                        reader.Close();
                        foreach (long p in pos) {
                            filePos.Add(p + offset);
                        }
                        File.Delete(posPart);
                    }
                    if (File.Exists(serPart)) {
                        using (FileStream part = File.OpenRead(serPart)) {
                            part.CopyTo(serStream);
                        }
                        File.Delete(serPart);
                    }
                }
            }
        }

        private static List<string> AppendTextPart(TextWriter writer, string file, List<string> header) {
            bool first = header == null;
            List<string> partHeader = new List<string>();
            using (StreamReader reader = new StreamReader(file)) {
                string line;
                int lineIndex = 0;
                while ((line = reader.ReadLine()) != null) {
                    bool isHeader = first
                        ? lineIndex == 0 || lineIndex == 1 && line.StartsWith("#!")
                        : lineIndex < header.Count && line == header[lineIndex];
                    if (isHeader && partHeader.Count == lineIndex) {
                        partHeader.Add(line);
                        if (first) {
                            writer.WriteLine(line);
                        }
                    } else {
                        writer.WriteLine(line);
                    }
                    lineIndex++;
                }
            }
            return first ? partHeader : header;
        }

        /// <summary>Appends the content of sourceFile to the end of targetFile.</summary>
        public static void Append(string targetFile, string sourceFile) {
            using (FileStream target = new FileStream(targetFile, FileMode.Append, FileAccess.Write))
            using (FileStream source = File.OpenRead(sourceFile)) {
                source.CopyTo(target);
            }
        }

        /// <summary>
        /// One parameter set per selectable instrument, in the order of the instrument choice,
        /// filled with that instrument's defaults for peptide data. Unit choices use 0 for ppm and
        /// 1 for Da.
        /// </summary>
        public static Parameters[] CreateInstrumentSubParams() {
            MsInstrument[] instruments = MsInstruments.GetAllInstruments(global::Utils.BuildType.versionType != global::Utils.VersionType.Release);
            Parameters[] result = new Parameters[instruments.Length];
            for (int i = 0; i < instruments.Length; i++) {
                result[i] = CreateInstrumentParams(instruments[i], MsDataType.Peptides);
            }
            return result;
        }

        private static readonly string[] units = { "ppm", "Da" };

        private static SingleChoiceParam Unit(string name, bool inPpm) {
            return new SingleChoiceParam(name, inPpm ? 0 : 1) { Values = units };
        }

        public static Parameters CreateInstrumentParams(MsInstrument instrument, MsDataType dataType) {
            return new Parameters(
                new DoubleParam("First search peptide tolerance", instrument.PrecursorToleranceFirstSearchDefault),
                new DoubleParam("Main search peptide tolerance", instrument.PrecursorToleranceMainSearchDefault),
                Unit("Peptide tolerance unit", instrument.PrecursorToleranceUnitPpmDefault),
                new BoolParam("Individual peptide mass tolerance", instrument.IndividualPeptideMassTolerancesDefault),
                new DoubleParam("Isotope match tolerance", instrument.GetIsotopeMatchTolDefault(dataType)),
                Unit("Isotope match tolerance unit", instrument.IsotopeMatchTolInPpmDefault),
                new DoubleParam("Centroid match tolerance", instrument.GetCentroidMatchTolDefault(dataType)),
                Unit("Centroid match tolerance unit", instrument.CentroidMatchTolInPpmDefault),
                new DoubleParam("Centroid half width", instrument.CentroidHalfWidthDefault),
                Unit("Centroid half width unit", instrument.CentroidHalfWidthInPpmDefault),
                new DoubleParam("Time valley factor", instrument.GetValleyFactorDefault(dataType)),
                new DoubleParam("Isotope valley factor", instrument.GetIsotopeValleyFactorDefault(dataType)),
                new DoubleParam("Isotope time correlation", instrument.IsotopeTimeCorrelationDefault),
                new DoubleParam("Theoretical isotope correlation", instrument.TheorIsotopeCorrelationDefault),
                new BoolParam("Check mass deficit", true),
                Unit("Recalibration unit", instrument.RecalibrationInPpmDefault),
                new DoubleParam("Min score for recalibration", instrument.MinScoreForCalibrationDefault),
                new BoolParam("Intensity dependent calibration", instrument.IntensityDependentCalibrationDefault),
                new IntParam("Min. peak length", instrument.GetMinPeakLengthDefault(dataType)),
                new IntParam("Max. charge", instrument.GetMaxChargeDefault(dataType)),
                new BoolParam("Cut peaks", instrument.CutPeaksDefault),
                new IntParam("Gap scans", instrument.GapScansDefault),
                new BoolParam("Advanced peak splitting", instrument.GetAdvancedPeakSplittingDefault(dataType)),
                new SingleChoiceParam("Intensity determination", 0) {
                    Values = new[] { "Automatic", "Lower bound", "Upper bound", "Apex" }
                },
                new DoubleParam("Intensity threshold", instrument.IntensityThresholdDefault),
                new BoolParam("Use MS1 centroids", instrument.UseMs1CentroidsDefault),
                new BoolParam("Use MS2 centroids", instrument.UseMs2CentroidsDefault));
        }

        /// <summary>
        /// Starts the server program (beside the running program) that serves a multi-process
        /// session on the given port; its console window is shown only when asked for.
        /// </summary>
        public static Process StartServerProcess(int port, bool showShell) {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string exe = Path.Combine(folder, serverProcessName + ".exe");
            ProcessStartInfo info = new ProcessStartInfo(exe, port.ToString()) {
                UseShellExecute = showShell,
                CreateNoWindow = !showShell,
                WorkingDirectory = folder
            };
            return Process.Start(info);
        }
    }
}
