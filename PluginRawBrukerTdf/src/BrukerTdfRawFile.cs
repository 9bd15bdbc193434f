/*
 * Opens a timsTOF .d folder in two steps. PreInit loads all frame, PASEF and precursor metadata
 * from the SQLite database into a TdfRawFileData, then opens the native handle used for peak
 * reads. The accessors that read data call PreInit first while preInitialized is false, so the
 * first access pays for loading. GetSpectrum sums peaks over a range of frames and mobility scans
 * by TOF index, pads profile runs with zeros, and converts all indices to m/z in one native call.
 * Dispose closes the handle once and zeroes it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using BaseLibS.Ms;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;

namespace PluginRawBrukerTdf {
    /// <summary>
    /// Reads timsTOF analyses (a .d folder with analysis.tdf and analysis.tdf_bin). The metadata
    /// comes from the analysis.tdf SQLite database; the peaks of the frames are read through the
    /// vendor's native timsdata library. Scan numbers are frame ids; the ion mobility index is
    /// the scan number within a frame.
    /// </summary>
    public class BrukerTdfRawFile : RawFile {
        /// <summary>
        /// Both names are looked up inside the .d folder, and IsSuitableFile requires both to
        /// exist.
        /// </summary>
        public const string tdfFileName = "analysis.tdf";
        public const string tdfBinFileName = "analysis.tdf_bin";

        /// <summary>
        /// Native handle from tims_open; 0 means not open, which Dispose relies on.
        /// </summary>
        private ulong handle;
        /// <summary>
        /// Filled by PreInit and null until then.
        /// </summary>
        private TdfRawFileData data;

        /// <summary>
        /// Bindings to the native timsdata library, which is loaded on the first call; the handle
        /// is passed as a 64-bit value.
        /// </summary>
        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong tims_open(byte[] analysisDirectoryName, uint useRecalibratedState);

        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        private static extern void tims_close(ulong handle);

        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint tims_get_last_error_string(StringBuilder buf, uint len);

        /// <summary>
        /// Returns the number of bytes needed for the requested scans, or 0 on error; len is given
        /// in bytes.
        /// </summary>
        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint tims_read_scans_v2(ulong handle, long frameId, uint scanBegin, uint scanEnd, uint[] buf, uint len);

        /// <summary>
        /// Writes cnt m/z values into mz, converted from the TOF indices of the given frame.
        /// </summary>
        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint tims_index_to_mz(ulong handle, long frameId, double[] index, double[] mz, uint cnt);

        /// <summary>
        /// Reads frames, PASEF MS/MS windows and precursors from an analysis.tdf database. Tables
        /// that the file lacks (e.g. no PASEF tables in DIA runs) stay empty.
        /// </summary>
        public static TdfRawFileData ReadFromSql(string tdfFilename) {
            TdfRawFileData result = new TdfRawFileData();
            // The database is opened read-only, and the using block closes the connection even
            // when a query throws.
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + tdfFilename + ";Read Only=True")) {
                conn.Open();
                List<int> ids = new List<int>();
                List<double> times = new List<double>();
                List<bool> positive = new List<bool>();
                List<int> msmsTypes = new List<int>();
                List<int> numScans = new List<int>();
                List<double> maxInt = new List<double>();
                List<double> sumInt = new List<double>();
                // Frames are collected into parallel lists in ascending Id order, so index k of
                // every frame array describes the same frame.
                ForEachRow(conn,
                    "SELECT Id, Time, Polarity, MsMsType, NumScans, MaxIntensity, SummedIntensities FROM Frames ORDER BY Id",
                    r => {
                        ids.Add(Convert.ToInt32(r.GetValue(0)));
                        times.Add(Convert.ToDouble(r.GetValue(1), CultureInfo.InvariantCulture));
                        // Any polarity other than "-" counts as positive, including an empty or
                        // NULL value.
                        positive.Add(!"-".Equals(Convert.ToString(r.GetValue(2), CultureInfo.InvariantCulture)));
                        msmsTypes.Add(Convert.ToInt32(r.GetValue(3)));
                        numScans.Add(Convert.ToInt32(r.GetValue(4)));
                        maxInt.Add(ToDouble(r.GetValue(5)));
                        sumInt.Add(ToDouble(r.GetValue(6)));
                    });
                result.frameIds = ids.ToArray();
                result.frameTimes = times.ToArray();
                result.framePositive = positive.ToArray();
                result.frameMsMsTypes = msmsTypes.ToArray();
                result.frameNumScans = numScans.ToArray();
                result.frameMaxIntensities = maxInt.ToArray();
                result.frameSummedIntensities = sumInt.ToArray();
                // Without this table or the two keys, the acquisition range fields keep their
                // defaults.
                if (HasTable(conn, "GlobalMetadata")) {
                    ForEachRow(conn,
                        "SELECT Key, Value FROM GlobalMetadata WHERE Key IN ('MzAcqRangeLower', 'MzAcqRangeUpper')",
                        r => {
                            double v = ToDouble(r.GetValue(1));
                            // Only the two keys are selected, so any key other than the lower one
                            // is the upper one.
                            if (r.GetString(0) == "MzAcqRangeLower") {
                                result.mzAcqRangeLower = v;
                            } else {
                                result.mzAcqRangeUpper = v;
                            }
                        });
                }
                if (HasTable(conn, "PasefFrameMsMsInfo")) {
                    List<PasefFrameMsMsInfo> infos = new List<PasefFrameMsMsInfo>();
                    // Sorted by frame and then by first scan, so the windows of a frame are
                    // adjacent and ordered by mobility scan; a NULL precursor becomes -1.
                    ForEachRow(conn,
                        "SELECT Frame, ScanNumBegin, ScanNumEnd, IsolationMz, IsolationWidth, CollisionEnergy, Precursor " +
                        "FROM PasefFrameMsMsInfo ORDER BY Frame, ScanNumBegin",
                        r => infos.Add(new PasefFrameMsMsInfo {
                            Frame = Convert.ToInt32(r.GetValue(0)),
                            ScanNumBegin = Convert.ToInt32(r.GetValue(1)),
                            ScanNumEnd = Convert.ToInt32(r.GetValue(2)),
                            TriggerMass = ToDouble(r.GetValue(3)),
                            IsolationWidth = ToDouble(r.GetValue(4)),
                            CollisionEnergy = ToDouble(r.GetValue(5)),
                            Precursor = r.IsDBNull(6) ? -1 : Convert.ToInt32(r.GetValue(6))
                        }));
                    result.pasefFrameMsMsInfos = infos.ToArray();
                }
                if (HasTable(conn, "Precursors")) {
                    List<PasefPrecursorInfo> precursors = new List<PasefPrecursorInfo>();
                    // A NULL charge becomes 0 and a NULL parent becomes -1; ScanNumber is read as
                    // a double.
                    ForEachRow(conn,
                        "SELECT Id, LargestPeakMz, AverageMz, MonoisotopicMz, Charge, ScanNumber, Intensity, Parent " +
                        "FROM Precursors ORDER BY Id",
                        r => precursors.Add(new PasefPrecursorInfo {
                            Id = Convert.ToInt32(r.GetValue(0)),
                            LargestPeakMz = ToDouble(r.GetValue(1)),
                            AverageMz = ToDouble(r.GetValue(2)),
                            MonoisotopicMz = ToDouble(r.GetValue(3)),
                            Charge = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                            ScanNumber = ToDouble(r.GetValue(5)),
                            Intensity = ToDouble(r.GetValue(6)),
                            Parent = r.IsDBNull(7) ? -1 : Convert.ToInt32(r.GetValue(7))
                        }));
                    result.pasefPrecursorInfos = precursors.ToArray();
                }
            }
            return result;
        }

        private static double ToDouble(object o) {
            // NULL or DBNull becomes NaN; other values are converted independently of the current
            // culture.
            return o == null || o is DBNull ? double.NaN : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        /// <summary>Runs the query and hands each row of its result to row.</summary>
        private static void ForEachRow(SQLiteConnection conn, string sql, Action<SQLiteDataReader> row) {
            // The command and reader are disposed even when the row callback throws.
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            using (SQLiteDataReader r = cmd.ExecuteReader()) {
                while (r.Read()) {
                    row(r);
                }
            }
        }

        private static bool HasTable(SQLiteConnection conn, string table) {
            // The table name is bound as a parameter, so it is never spliced into the SQL text.
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@n", conn)) {
                cmd.Parameters.AddWithValue("@n", table);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Triggers loading on first access, so callers may use it before any spectrum is read.
        /// </summary>
        public TdfRawFileData Data {
            get {
                if (!preInitialized) {
                    PreInit();
                }
                return data;
            }
        }

        /// <summary>
        /// After the base path check, requires both the database and the binary file inside the
        /// folder.
        /// </summary>
        public override bool IsSuitableFile(string path) {
            if (!PathIsValid(path)) {
                return false;
            }
            return System.IO.File.Exists(System.IO.Path.Combine(path, tdfFileName)) &&
                   System.IO.File.Exists(System.IO.Path.Combine(path, tdfBinFileName));
        }

        protected override void PreInit() {
            // Metadata is loaded before the handle is opened. If opening fails, ThrowLastError
            // throws before preInitialized is set, so the next access runs PreInit again.
            data = ReadFromSql(System.IO.Path.Combine(Path, tdfFileName));
            // The native library takes a zero-terminated UTF-8 path of the .d folder.
            byte[] folder = Encoding.UTF8.GetBytes(Path + "\0");
            // The second argument 0 passes false for useRecalibratedState.
            handle = tims_open(folder, 0);
            if (handle == 0) {
                ThrowLastError();
            }
            preInitialized = true;
        }

        private static void ThrowLastError() {
            // Two calls: the first, with length 0, returns the message length; the second reads
            // the message into a buffer with one extra slot.
            StringBuilder buf = new StringBuilder(1);
            uint len = tims_get_last_error_string(buf, 0);
            buf = new StringBuilder((int) len + 1);
            tims_get_last_error_string(buf, len + 1);
            throw new Exception("timsdata: " + buf);
        }

        /// <summary>
        /// Sums the peaks of the frames scanNumberMin..scanNumberMax over the mobility scans
        /// imsIndexMin..imsIndexMax (0-based, inclusive; the whole frame when imsIndexMax is negative) per TOF
        /// index and converts the indices to m/z with the calibration of the first frame.
        /// </summary>
        protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax,
            bool readCentroids, out double[] masses, out float[] intensities, float resolution, double mzMin, double mzMax) {
            if (!preInitialized) {
                PreInit();
            }
            // Keyed by TOF index, so the indices come out in ascending order.
            SortedDictionary<uint, double> sum = new SortedDictionary<uint, double>();
            // Scan numbers are frame ids; ids that the file does not list are skipped.
            for (int frameId = scanNumberMin; frameId <= scanNumberMax; frameId++) {
                int frameInd = data.GetFrameIndex(frameId);
                if (frameInd < 0) {
                    continue;
                }
                int numScans = data.frameNumScans[frameInd];
                // With imsIndexMax negative the whole frame is read; otherwise the range is
                // clipped to the frame and made end-exclusive. For example, 100 to 199 on a
                // 918-scan frame gives begin 100 and end 200.
                uint scanBegin = imsIndexMax >= 0 ? (uint) Math.Max(0, imsIndexMin) : 0;
                // imsIndexMax + 1L is computed as a long, so int.MaxValue does not overflow before
                // the clamp to numScans.
                uint scanEnd = imsIndexMax >= 0 ? (uint) Math.Min(numScans, imsIndexMax + 1L) : (uint) numScans;
                // An empty or inverted range adds nothing for this frame.
                if (scanEnd <= scanBegin) {
                    continue;
                }
                uint[] buf = ReadScans(frameId, scanBegin, scanEnd);
                // The peak counts fill the first nScans entries, so peak data starts at nScans.
                // For example, counts [2, 1] put indices at 2–3 and intensities at 4–5, then index
                // 6 and intensity 7.
                int nScans = (int) (scanEnd - scanBegin);
                int pos = nScans;
                for (int s = 0; s < nScans; s++) {
                    int npeaks = (int) buf[s];
                    for (int k = 0; k < npeaks; k++) {
                        uint index = buf[pos + k];
                        uint intensity = buf[pos + npeaks + k];
                        // Intensities at the same TOF index add up across scans and frames;
                        // TryGetValue leaves old at 0 for a new index.
                        sum.TryGetValue(index, out double old);
                        sum[index] = old + intensity;
                    }
                    pos += 2 * npeaks;
                }
            }
            // The library serves only the indices with signal; in a profile spectrum the indices
            // next to each run of them are zero, so that the run ends there.
            if (!readCentroids) {
                // Loops over a copy of the keys because the dictionary changes inside the loop;
                // the added zeros are not padded themselves. For example, indices 10 and 11 gain
                // zeros at 9 and 12, and index > 0 keeps the unsigned subtraction from wrapping.
                foreach (uint index in new List<uint>(sum.Keys)) {
                    if (index > 0 && !sum.ContainsKey(index - 1)) {
                        sum[index - 1] = 0;
                    }
                    if (!sum.ContainsKey(index + 1)) {
                        sum[index + 1] = 0;
                    }
                }
            }
            double[] indices = new double[sum.Count];
            double[] mz = new double[sum.Count];
            float[] ints = new float[sum.Count];
            int j = 0;
            foreach (KeyValuePair<uint, double> kv in sum) {
                indices[j] = kv.Key;
                ints[j] = (float) kv.Value;
                j++;
            }
            // Skipped for an empty spectrum, which then yields empty masses and intensities.
            if (indices.Length > 0) {
                tims_index_to_mz(handle, scanNumberMin, indices, mz, (uint) indices.Length);
            }
            List<double> m = new List<double>();
            List<float> y = new List<float>();
            for (int i = 0; i < mz.Length; i++) {
                // A NaN bound turns off that side of the filter; && binds tighter than ||, so each
                // comparison pairs with its own NaN check.
                if (!double.IsNaN(mzMin) && mz[i] < mzMin || !double.IsNaN(mzMax) && mz[i] > mzMax) {
                    continue;
                }
                m.Add(mz[i]);
                y.Add(ints[i]);
            }
            masses = m.ToArray();
            intensities = y.ToArray();
        }

        /// <summary>
        /// The buffer holds one peak count per scan, then per scan its TOF indices followed by
        /// their intensities. The library reports the size it needs; the read is repeated with a
        /// larger buffer when the first one was too small.
        /// </summary>
        private uint[] ReadScans(long frameId, uint scanBegin, uint scanEnd) {
            uint[] buf = new uint[4096];
            while (true) {
                // len is in bytes, hence four bytes per uint entry.
                uint required = tims_read_scans_v2(handle, frameId, scanBegin, scanEnd, buf, (uint) (buf.Length * 4));
                if (required == 0) {
                    ThrowLastError();
                }
                if (required <= buf.Length * 4) {
                    return buf;
                }
                // Rounds the byte count up to whole uints; for example, 16386 bytes need 4097
                // entries.
                buf = new uint[(required + 3) / 4];
            }
        }

        protected override ScanInfo GetInfoForScanNumber(int scanNumber) {
            if (!preInitialized) {
                PreInit();
            }
            // Returns null for a frame id that the file does not list.
            int ind = data.GetFrameIndex(scanNumber);
            if (ind < 0) {
                return null;
            }
            // Any non-zero MsMsType counts as MS/MS, and every such frame is reported as CID.
            bool isMsms = data.frameMsMsTypes[ind] != 0;
            // min and max come from the global acquisition range for every frame; rt is the stored
            // frame time divided by 60, so 1800 gives 30; numIms is the frame's mobility scan
            // count.
            ScanInfo info = new ScanInfo {
                msLevel = isMsms ? MsLevel.msn : MsLevel.ms,
                positiveIonMode = data.framePositive[ind],
                isSim = false,
                hasProfile = false,
                hasCentroid = true,
                min = data.mzAcqRangeLower,
                max = data.mzAcqRangeUpper,
                tic = (float) data.frameSummedIntensities[ind],
                rt = (float) (data.frameTimes[ind] / 60.0),
                basepeakIntensity = (float) data.frameMaxIntensities[ind],
                resolution = double.NaN,
                analyzer = MsmsMassAnalyzerEnum.tof,
                ms2FragType = isMsms ? FragmentationTypeEnum.cid : FragmentationTypeEnum.none,
                ionInjectionTime = 1,
                numIms = data.frameNumScans[ind]
            };
            if (isMsms) {
                // Only the first PASEF window of the frame fills the precursor fields; the
                // isolation range is centred on the trigger mass, so 600 with width 2 gives 599 to
                // 601.
                int[] pasef = data.GetPasefIndices(scanNumber);
                if (pasef.Length > 0) {
                    PasefFrameMsMsInfo p = data.pasefFrameMsMsInfos[pasef[0]];
                    info.ms2ParentMz = p.TriggerMass;
                    info.ms2IsolationMin = p.TriggerMass - 0.5 * p.IsolationWidth;
                    info.ms2IsolationMax = p.TriggerMass + 0.5 * p.IsolationWidth;
                    info.energy = (float) p.CollisionEnergy;
                }
            }
            return info;
        }

        /// <summary>
        /// These go through Data, so they also trigger loading.
        /// </summary>
        public override int PasefMsmsCount => Data.pasefFrameMsMsInfos.Length;

        public override PasefFrameMsMsInfo GetPasefMsmsInfo(int index) {
            return Data.pasefFrameMsMsInfos[index];
        }

        public override PasefPrecursorInfo GetPasefPrecursorInfo(int precursorId) {
            return Data.GetPrecursor(precursorId);
        }

        /// <summary>
        /// Closes the native handle only if it is open; zeroing it makes a second Dispose do
        /// nothing beyond the base call.
        /// </summary>
        public override void Dispose() {
            base.Dispose();
            if (handle != 0) {
                tims_close(handle);
                handle = 0;
            }
        }

        public override string Suffix => ".d";
        public override string Name => "Bruker TDF";
        public override MsInstrument DefaultInstrument => MsInstruments.brukerTims;

        /// <summary>
        /// Only checks that System.Data.SQLite loads; the timsdata library is not checked here.
        /// </summary>
        public override bool IsInstalled {
            get {
                try {
                    // Creating an SQLite type forces System.Data.SQLite to load.
                    new SQLiteException();
                } catch (Exception) {
                    return false;
                }
                return true;
            }
        }

        public override bool IsFolderBased => true;
        public override bool NeedsGrid => false;
        public override bool HasIms => true;
        public override string InstallMessage => "SQLite and the timsdata library are required to read Bruker TDF data.";

        public override int FirstScanNumber {
            get {
                if (!preInitialized) {
                    PreInit();
                }
                // With no frames, a first scan of 1 and a last scan of 0 describe an empty range.
                return data.FrameCount == 0 ? 1 : data.frameIds[0];
            }
        }

        public override int LastScanNumber {
            get {
                if (!preInitialized) {
                    PreInit();
                }
                return data.FrameCount == 0 ? 0 : data.frameIds[data.FrameCount - 1];
            }
        }

        protected override float MaximumIntensity {
            get {
                if (!preInitialized) {
                    PreInit();
                }
                // Takes the largest per-frame maximum; NaN entries never win the comparison, and
                // starting at 0 keeps the result at least 0.
                double max = 0;
                foreach (double v in data.frameMaxIntensities) {
                    if (v > max) {
                        max = v;
                    }
                }
                return (float) max;
            }
        }
    }
}
