/*
 * Holds per-scan reporter quantification results in parallel lists and stores them in a binary
 * file named at construction. Entries are either appended scan by scan with Add and saved with
 * Write, or loaded with Read. Lookups go either by list position or by scan number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Util;

namespace MaxQuantPLibS.Reporter {
    public class ReporterQuantResult {
        private readonly string filename;
        /// <summary>
        /// Position i in all six lists belongs to the same scan. The scan-number lookups
        /// binary-search this list, so it must be ascending, which holds when Add is called in scan
        /// order.
        /// </summary>
        private readonly List<int> scanNumbers = new List<int>();
        private readonly List<double[]> intensities = new List<double[]>();
        private readonly List<double[]> massDeviations = new List<double[]>();
        private readonly List<double[]> intensitiesNotCorrected = new List<double[]>();
        private readonly List<double> reporterFractions = new List<double>();
        private readonly List<int> isotopeIndices = new List<int>();

        public ReporterQuantResult(string filename) {
            this.filename = filename;
        }

        public void Add(int scanNumber, double[] intens, double[] intensNotCorrected, double[] massDev, double reporterFraction, int isotopeIndex) {
            scanNumbers.Add(scanNumber);
            intensities.Add(intens);
            intensitiesNotCorrected.Add(intensNotCorrected);
            massDeviations.Add(massDev);
            reporterFractions.Add(reporterFraction);
            isotopeIndices.Add(isotopeIndex);
        }

        /// <summary>
        /// Returns false and changes nothing when the file is missing. Records are appended to
        /// whatever the lists already hold, so Read after Add, or a second Read, duplicates
        /// entries.
        /// </summary>
        public bool Read() {
            if (!File.Exists(filename)) return false;
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            // Layout: record count, then per record the scan number, the corrected intensities,
            // the uncorrected intensities, the mass deviations, the reporter fraction and the
            // isotope index. Write emits the same order, and the two must stay in step.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                scanNumbers.Add(reader.ReadInt32());
                intensities.Add(FileUtils.ReadDoubleArray(reader));
                intensitiesNotCorrected.Add(FileUtils.ReadDoubleArray(reader));
                massDeviations.Add(FileUtils.ReadDoubleArray(reader));
                reporterFractions.Add(reader.ReadDouble());
                isotopeIndices.Add(reader.ReadInt32());
            }
            reader.Close();
            return true;
        }

        public void Write() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(scanNumbers.Count);
            for (int i = 0; i < scanNumbers.Count; i++) {
                writer.Write(scanNumbers[i]);
                FileUtils.Write(intensities[i], writer);
                FileUtils.Write(intensitiesNotCorrected[i], writer);
                FileUtils.Write(massDeviations[i], writer);
                writer.Write(reporterFractions[i]);
                writer.Write(isotopeIndices[i]);
            }
            writer.Close();
        }

        /// <summary>
        /// Unlike the array getters below, this and the next getter do no range check and throw for
        /// an index past the end.
        /// </summary>
        public double GetReporterFractionFromScanIndex(int ind) {
            return reporterFractions[ind];
        }

        public int GetIsotopeIndexFromScanIndex(int ind) {
            return isotopeIndices[ind];
        }

        /// <summary>
        /// An index at or past the end yields null; a negative index still throws.
        /// </summary>
        public double[] GetIntensitiesFromScanIndex(int ind) {
            return ind >= intensities.Count ? null : intensities[ind];
        }

        public double[] GetIntensitiesNotCorrectedFromScanIndex(int ind) {
            return ind >= intensitiesNotCorrected.Count ? null : intensitiesNotCorrected[ind];
        }

        public double[] GetMassDevsFromScanIndex(int ind) {
            return ind >= massDeviations.Count ? null : massDeviations[ind];
        }

        public double GetReporterFractionFromScanNumber(int snum) {
            // BinarySearch returns a negative value when the scan number is absent, which maps to
            // NaN here and to null in the array lookups.
            int ind = scanNumbers.BinarySearch(snum);
            return ind < 0 ? double.NaN : reporterFractions[ind];
        }

        public double[] GetIntensitiesFromScanNumber(int snum) {
            int ind = scanNumbers.BinarySearch(snum);
            return ind < 0 ? null : intensities[ind];
        }

        public double[] GetIntensitiesNotCorrectedFromScanNumber(int snum) {
            int ind = scanNumbers.BinarySearch(snum);
            return ind < 0 ? null : intensitiesNotCorrected[ind];
        }
    }
}
