using System;
using System.IO;
using System.Text;
using BaseLibS.Mol;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    public static class MsUtil {
        /// <summary>
        /// The sequence between underscores with each modification name in brackets after the
        /// residue it sits on, the N-terminal one right after the first underscore and the
        /// C-terminal one right before the last, e.g. "_(Acetyl (Protein N-term))M(Oxidation (M))PEPTIDE_".
        /// A null modification state gives the plain sequence between underscores.
        /// </summary>
        public static string GetModifiedSequence(string sequence, PeptideModificationState mods) {
            StringBuilder result = new StringBuilder("_");
            if (mods != null && mods.NTermModification != PeptideModificationState.unmodified) {
                AppendMod(result, mods.NTermModification);
            }
            for (int i = 0; i < sequence.Length; i++) {
                result.Append(sequence[i]);
                if (mods != null && i < mods.Length) {
                    ushort m = mods.GetModificationAt(i);
                    if (m != PeptideModificationState.unmodified) {
                        AppendMod(result, m);
                    }
                }
            }
            if (mods != null && mods.CTermModification != PeptideModificationState.unmodified) {
                AppendMod(result, mods.CTermModification);
            }
            result.Append('_');
            return result.ToString();
        }

        private static void AppendMod(StringBuilder sb, ushort index) {
            sb.Append('(');
            sb.Append(index < Tables.ModificationList.Length ? Tables.ModificationList[index].Name : index.ToString());
            sb.Append(')');
        }

        /// <summary>
        /// Makes a name usable as a file name on every system: each character other than a letter,
        /// a digit, '-', '_' or '.' becomes '_'.
        /// </summary>
        public static string ReplaceBadCharacters(string name) {
            StringBuilder result = new StringBuilder(name.Length);
            foreach (char c in name) {
                result.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            }
            return result.ToString();
        }

        /// <summary>
        /// Base path of the files written for the positive-mode layer of a raw file: a folder named
        /// after the raw file beside it, its "p0" subfolder, and the raw file's name, e.g.
        /// /data/run1.raw gives /data/run1/p0/run1.
        /// </summary>
        public static string CalcBasePathPos(this string rawFilePath) {
            string path = rawFilePath.TrimEnd('/', '\\');
            string name = Path.GetFileNameWithoutExtension(path);
            return Path.Combine(Path.GetDirectoryName(path) ?? "", name, "p0", name);
        }

        /// <summary>
        /// Reads a peak index file: the peak count, then per peak centre m/z, intensity, first
        /// and last retention time, position of the peak in the peak file and, with
        /// hasMassBounds, its lowest and highest m/z (else minMz and maxMz are empty).
        /// </summary>
        public static void ReadData(out double[] centerMz, out long[] filePos, out double[] intensities,
            out double[] minTimes, out double[] maxTimes, string path, bool hasMassBounds, out double[] minMz,
            out double[] maxMz) {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) {
                int n = reader.ReadInt32();
                centerMz = new double[n];
                filePos = new long[n];
                intensities = new double[n];
                minTimes = new double[n];
                maxTimes = new double[n];
                minMz = new double[hasMassBounds ? n : 0];
                maxMz = new double[hasMassBounds ? n : 0];
                for (int i = 0; i < n; i++) {
                    centerMz[i] = reader.ReadDouble();
                    intensities[i] = reader.ReadDouble();
                    minTimes[i] = reader.ReadDouble();
                    maxTimes[i] = reader.ReadDouble();
                    filePos[i] = reader.ReadInt64();
                    if (hasMassBounds) {
                        minMz[i] = reader.ReadDouble();
                        maxMz[i] = reader.ReadDouble();
                    }
                }
            }
        }

        /// <summary>Whether the records of a peak index file (see ReadData) carry m/z bounds, judged by its length.</summary>
        public static bool IndexHasMassBounds(string path) {
            long length = new FileInfo(path).Length;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) {
                int n = reader.ReadInt32();
                return n > 0 && length == 4 + 56L * n;
            }
        }

        /// <summary>
        /// Intensity map of a raw layer on a grid of rtCount time rows (from minRt in steps of
        /// rtStep) and massCount m/z columns (from minMass in steps of massStep): each cell holds
        /// the highest intensity of the scans whose time span reaches into its row, at m/z values
        /// in its column; blur spreads each value to that many columns on either side. With
        /// recalTimes the times are aligned, with recalMasses the m/z values recalibrated, both
        /// through the peak list's calibration.
        /// </summary>
        public static double[,] GetValuesOnGrid(IRawLayer rawLayer, IRecalibrationData recal, double minRt,
            double rtStep, int rtCount, double minMass, double massStep, int massCount, int blur, bool recalMasses,
            bool recalTimes, bool readCentroids) {
            double[,] values = new double[rtCount, massCount];
            if (recalMasses && recal.MzDependentCalibration == null) {
                recal.ReadCalibration();
            }
            for (int s = 0; s < rawLayer.Count; s++) {
                if (!GetRows(rawLayer, recal, s, minRt, rtStep, rtCount, recalTimes, out int r0, out int r1)) {
                    continue;
                }
                Spectrum spec = rawLayer.GetSpectrum(s, readCentroids);
                for (int k = 0; k < spec.masses.Length; k++) {
                    double mz = spec.masses[k];
                    if (recalMasses && recal.MzDependentCalibration != null) {
                        mz = GenericPeak.Calibrate(mz, recal.MzDependentCalibration, null, null, double.NaN,
                            recal.MassRecalibrationInPpm, 0);
                    }
                    int c = (int)Math.Floor((mz - minMass) / massStep);
                    if (c < -blur || c >= massCount + blur) {
                        continue;
                    }
                    double y = spec.intensities[k];
                    for (int cc = Math.Max(0, c - blur); cc <= Math.Min(massCount - 1, c + blur); cc++) {
                        for (int r = r0; r <= r1; r++) {
                            values[r, cc] = Math.Max(values[r, cc], y);
                        }
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Extracted ion chromatograms: for each of the masses (m/z) the highest intensity
        /// within 10 ppm (MS/MS data: 20 ppm) per time row, on rtCount rows from minRt in steps
        /// of rtStep; blur widens each value to that many rows on either side. With recalTimes
        /// the times are aligned through the peak list's calibration.
        /// </summary>
        public static double[,] GetMassTraces(IRawLayer rawLayer, IRecalibrationData recal, double minRt,
            double rtStep, int rtCount, double[] masses, int blur, VisibleData visibleData, bool recalTimes,
            bool readCentroids) {
            double ppm = visibleData == VisibleData.msms || visibleData == VisibleData.MS2 ? 20 : 10;
            double[,] values = new double[rtCount, masses.Length];
            for (int s = 0; s < rawLayer.Count; s++) {
                if (!GetRows(rawLayer, recal, s, minRt, rtStep, rtCount, recalTimes, out int r0, out int r1)) {
                    continue;
                }
                Spectrum spec = rawLayer.GetSpectrum(s, readCentroids);
                for (int j = 0; j < masses.Length; j++) {
                    double tol = masses[j] * ppm * 1e-6;
                    int k = Array.BinarySearch(spec.masses, masses[j] - tol);
                    if (k < 0) {
                        k = ~k;
                    }
                    double y = 0;
                    for (; k < spec.masses.Length && spec.masses[k] <= masses[j] + tol; k++) {
                        y = Math.Max(y, spec.intensities[k]);
                    }
                    for (int r = Math.Max(0, r0 - blur); r <= Math.Min(rtCount - 1, r1 + blur); r++) {
                        values[r, j] = Math.Max(values[r, j], y);
                    }
                }
            }
            return values;
        }

        private static bool GetRows(IRawLayer rawLayer, IRecalibrationData recal, int scan, double minRt,
            double rtStep, int rtCount, bool recalTimes, out int r0, out int r1) {
            double[] span = rawLayer.GetTimeSpan(scan);
            double t0 = span[0], t1 = span[1];
            if (recalTimes && recal != null) {
                t0 = recal.GetCalibratedRtFromRt(t0);
                t1 = recal.GetCalibratedRtFromRt(t1);
            }
            r0 = Math.Max(0, (int)Math.Floor((t0 - minRt) / rtStep));
            r1 = Math.Min(rtCount - 1, (int)Math.Floor((t1 - minRt) / rtStep));
            if (r1 < r0 && r0 < rtCount && r0 >= 0 && t1 >= minRt) {
                r1 = r0;
            }
            return r0 < rtCount && r1 >= 0 && r1 >= r0;
        }
    }
}
