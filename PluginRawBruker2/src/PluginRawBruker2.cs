/*
 * Reads Bruker ".d" folders through the native baf2sql library and the SQLite cache file that the
 * library names. PreInit opens the folder's BAF storage to get a handle, finds the cache database,
 * and loads per-spectrum metadata in retention-time order into parallel lists, along with the mass
 * axis of the first profile spectrum. GetSpectrum and GetInfoForScanNumber index those lists with
 * the scan number minus one and read peak arrays from the native storage by array id. The
 * accessors call PreInit lazily while preInitialized is false, so the lists and handle are filled
 * before any lookup.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Ms;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Util;

namespace PluginRawBruker2
{
    /// <summary>
    /// Holds one row of the AcquisitionKeys table; PreInit reads only polarity and msLevel from it,
    /// and the other two fields are stored but not consulted in this class.
    /// </summary>
    internal class AcquisitionKeys
    {
        internal int polarity;
        internal int scanMode;
        internal int acquisitionMode;
        internal int msLevel;
    }

    public class BrukerRawFileSqlite : RawFile
    {
        /// <summary>
        /// Values matched against the Variable column of the Variables table; only the ids listed
        /// in toBeRead are queried, so varMap holds keys for those four alone.
        /// </summary>
        private const int digitizerSummation = 2;
        private const int collisionEnergyAct = 5;
        private const int msmsPreCursorChargeState = 6;
        private const int msmsIsolationMassAct = 7;
        private const int quadrupoleIsolationResolutionAct = 8;
        private const int tofDeviceTempCurrentValue1 = 9;
        private const int tofDeviceTempCurrentValue2 = 10;
        private const int tofSwitchTempCompensation = 11;
        private const int tofUseOnlyOneTemperature = 12;
        private const int tofDeviceTempGradient1 = 13;
        private const int tofDeviceTempGradient2 = 14;
        private const int tofDeviceReferenceTemp1 = 15;
        private const int tofDeviceReferenceTemp2 = 16;
        /// <summary>
        /// PreInit builds one spectrum-id-to-value map per entry here; looking up any other
        /// constant in varMap would throw KeyNotFoundException.
        /// </summary>
        private static readonly int[] toBeRead = {digitizerSummation, collisionEnergyAct, msmsIsolationMassAct, quadrupoleIsolationResolutionAct};

        /// <summary>
        /// Native storage handle returned by baf2sql_array_open_storage and passed to every array
        /// read; zero means the open failed.
        /// </summary>
        private ulong handle;

        /// <summary>
        /// Parallel per-scan lists: element i describes scan number i + 1, in the order of the
        /// Rt-sorted Spectra query, and every list receives exactly one entry per row.
        /// </summary>
        private List<bool> hasProfiles
        , hasLines
        , polarityIsPositive;
        /// <summary>
        /// Array ids inside the BAF storage; zero marks an absent array, for which
        /// GetBafDoubleArray returns an empty array.
        /// </summary>
        private List<ulong> profileMzIds
        , profileIntensityIds
        , lineMzIds
        , lineIntensityIds;
        private List<double> rts
        , parentMzs
        , isolationMzsMin
        , isolationMzsMax
        , collisionEnergies
        , digitSummations
        , sumIntensities
        , maxIntensities;
        private List<MsLevel> levels;
        private bool hasAnyLines
        , hasAnyProfiles;
        /// <summary>
        /// Mass axis of the first spectrum that has a profile; when set, GetSpectrum returns it for
        /// every profile read instead of each scan's own m/z array.
        /// </summary>
        private double[] profileMassTemplate;
        /// <summary>
        /// maxIntensity is the largest per-scan MaxIntensity; minMz and maxMz are the first and
        /// last template entries and stay 0 when no spectrum has a profile.
        /// </summary>
        private double maxIntensity
        , minMz
        , maxMz;

        /// <summary>
        /// Native entry points; the byte[] file name arguments are the zero-terminated UTF-8 bytes
        /// built in PreInit, and the string-returning calls report the length they need.
        /// </summary>
        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint baf2sql_get_sqlite_cache_filename(StringBuilder sqlFilenameBuf, uint sqlFilenameBuflen, byte[] bafFilename);

        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong baf2sql_array_open_storage(int ignoreCalibratorAmi, byte[] filename);

        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern void baf2sql_array_close_storage(ulong handle);

        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern void baf2sql_array_get_num_elements(ulong handle, ulong id, ref ulong numElements);

        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern int baf2sql_array_read_double(ulong handle, ulong id, double[] buf);

        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern int baf2sql_array_read_float(ulong handle, ulong id, float[] buf);

        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern int baf2sql_array_read_uint32(ulong handle, ulong id, uint[] buf);

        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 baf2sql_get_last_error_string(StringBuilder buf, UInt32 len);

        [DllImport("baf2sql_c", CallingConvention = CallingConvention.Cdecl)]
        public static extern void baf2sql_set_num_threads(UInt32 n);

        /// <summary>
        /// Reads one spectrum: only scanNumberMin selects it, while the IMS indices, resolution and
        /// m/z limits are not used; the native doubles for intensity are narrowed to float.
        /// </summary>
        protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax, bool readCentroids, out double[] masses, out float[] intensities, float resolution, double mzMin, double mzMax)
        {
            if (!preInitialized)
                PreInit();

            // Scan numbers are 1-based over the Rt-sorted list, so scanNumberMin 3 reads index 2,
            // the third spectrum by retention time.
            int index = scanNumberMin - 1;

            if (readCentroids)
            {
                // When the scan has no line data both ids are 0, so masses and intensities come
                // back as empty arrays.
                masses = GetBafDoubleArray(handle, lineMzIds[index]);
                intensities = Array.ConvertAll(GetBafDoubleArray(handle, lineIntensityIds[index]), x => (float) x);
            }
            else
            {
                // Once any profile exists the shared template is returned, so this scan's own
                // profile m/z id is read only when no scan has a profile, in which case the id is
                // 0 and the result is empty.
                masses = profileMassTemplate ?? GetBafDoubleArray(handle, profileMzIds[index]);
                intensities = Array.ConvertAll(GetBafDoubleArray(handle, profileIntensityIds[index]), x => (float) x);
            }
        }

        /// <summary>
        /// Asks for the message length with a zero-size buffer, grows the builder to that length
        /// plus one for the terminator, reads the text, and then always throws it as a
        /// Baf2SqlException.
        /// </summary>
        private static void ThrowLastBaf2SqlError()
        {
            StringBuilder msg = new StringBuilder("");
            UInt32 strSize = baf2sql_get_last_error_string(msg, 0);
            msg.EnsureCapacity((int) strSize + 1);
            baf2sql_get_last_error_string(msg, strSize);
            throw new Baf2SqlException(msg.ToString());
        }

        private static string GetSqLiteCacheFilename(byte[] bafFilename)
        {
            StringBuilder filename = new StringBuilder("");
            // Same two-call sizing as the error text; a zero return from either call is treated as
            // failure and converted to an exception.
            UInt32 outSize = baf2sql_get_sqlite_cache_filename(filename, 0, bafFilename);
            if (outSize == 0) ThrowLastBaf2SqlError();
            filename.EnsureCapacity((int) outSize + 1);
            outSize = baf2sql_get_sqlite_cache_filename(filename, outSize, bafFilename);
            if (outSize == 0) ThrowLastBaf2SqlError();
            return filename.ToString();
        }

        private static double[] GetBafDoubleArray(ulong handle, ulong id)
        {
            // Id 0 is the marker PreInit stores for a missing array, so no native call is made for
            // it.
            if (id == 0) return new double[] { };
            ulong len = 0;
            baf2sql_array_get_num_elements(handle, id, ref len);
            // The native call reports the element count, and the managed buffer is sized to
            // exactly that count before the read fills it.
            double[] values = new double[len];
            int success = baf2sql_array_read_double(handle, id, values);
            if (success == 0)
                ThrowLastBaf2SqlError();
            return values;
        }

        private static float[] GetBafFloatArray(ulong handle, ulong id)
        {
            // Same count-then-read sequence as GetBafDoubleArray, but without the shortcut for id
            // 0.
            ulong len = 0;
            baf2sql_array_get_num_elements(handle, id, ref len);
            float[] values = new float[len];
            int success = baf2sql_array_read_float(handle, id, values);
            if (success == 0)
                ThrowLastBaf2SqlError();
            return values;
        }

        private static uint[] GetBafUInt32Array(ulong handle, ulong id)
        {
            ulong len = 0;
            baf2sql_array_get_num_elements(handle, id, ref len);
            uint[] values = new uint[len];
            int success = baf2sql_array_read_uint32(handle, id, values);
            if (success == 0)
                ThrowLastBaf2SqlError();
            return values;
        }

        protected override float MaximumIntensity
        {
            get { return (float) maxIntensity; }
        }

        /// <summary>
        /// Accepts a folder that contains the BAF file named by Suffix.analysisBaf and does not
        /// also contain analysis.UIMF.
        /// </summary>
        public override bool IsSuitableFile(string path)
        {
            if (!PathIsValid(path)) return false;
            string analysisBaf = System.IO.Path.Combine(path, MsLib.Util.Suffix.analysisBaf);
            string analysisUimf = System.IO.Path.Combine(path, "analysis.UIMF");
            return System.IO.File.Exists(analysisBaf) && !System.IO.File.Exists(analysisUimf);
        }

        protected override void PreInit()
        {
            string analysisBaf = System.IO.Path.Combine(Path, MsLib.Util.Suffix.analysisBaf);
            
            // Converts the path from the system default encoding to UTF-8 and appends a zero byte,
            // giving the C-style string that the native calls take.
            byte[] analysisBafBytes = ArrayUtils.Concat(Encoding.Convert(Encoding.Default, Encoding.UTF8, Encoding.Default.GetBytes(analysisBaf)), (byte)0);
            // Passes 1 as the ignoreCalibratorAmi argument; the handle must be valid before any
            // array read below.
            handle = baf2sql_array_open_storage(1, analysisBafBytes);
            if (handle == 0)
                ThrowLastBaf2SqlError();

            string outFile = GetSqLiteCacheFilename(analysisBafBytes);
            // Only the file name of the cache path is kept and combined with the folder path, so
            // the database is opened from inside the ".d" folder.
            outFile = System.IO.Path.Combine(Path, System.IO.Path.GetFileName(outFile));

            string connectionString = "Data Source=" + outFile;

            // One open connection serves the three lookup readers and the main Spectra query,
            // which run one after another.
            SQLiteConnection connection = new SQLiteConnection {ConnectionString = connectionString};
            connection.Open();

            // Maps each target spectrum Id to the masses listed for it in Steps.
            Dictionary<int, List<double>> parentMassMap = ReadParentMassMap(connection);

            Dictionary<int, AcquisitionKeys> keyIndexMap = ReadAcquisitionKeyMap(connection);

            // Maps each variable id in toBeRead to its spectrum-Id-to-value map.
            Dictionary<int, Dictionary<int, double>> varMap = new Dictionary<int, Dictionary<int, double>>();
            foreach (int var in toBeRead)
                varMap.Add(var, GetAddtlVariables(connection, var));

            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                hasProfiles = new List<bool>();
                hasLines = new List<bool>();
                profileMzIds = new List<ulong>();
                profileIntensityIds = new List<ulong>();
                lineMzIds = new List<ulong>();
                lineIntensityIds = new List<ulong>();
                rts = new List<double>();
                polarityIsPositive = new List<bool>();
                levels = new List<MsLevel>();
                sumIntensities = new List<double>();
                maxIntensities = new List<double>();
                parentMzs = new List<double>();
                isolationMzsMin = new List<double>();
                isolationMzsMax = new List<double>();
                collisionEnergies = new List<double>();
                digitSummations = new List<double>();

                hasAnyLines = false;
                hasAnyProfiles = false;

                // The ORDER BY Rt here defines scan numbering for every other member, so the lists
                // must all be appended in this one loop.
                cmd.CommandText = "SELECT ProfileMzId, ProfileIntensityId, LineMzId, LineIntensityId, Rt, AcquisitionKey, SumIntensity, MaxIntensity, Id FROM Spectra ORDER BY Rt";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        // A profile counts only when both ids are non-null; otherwise id 0 is
                        // stored so the list positions stay aligned.
                        bool thisHasProfile = !reader.IsDBNull(0) && !reader.IsDBNull(1);
                        ulong thisMzId = 0, thisIntensityId = 0;
                        if (thisHasProfile)
                        {
                            thisMzId = (ulong) reader.GetInt64(0);
                            thisIntensityId = (ulong) reader.GetInt64(1);
                            hasAnyProfiles = true;
                        }
                        hasProfiles.Add(thisHasProfile);
                        profileMzIds.Add(thisMzId);
                        profileIntensityIds.Add(thisIntensityId);

                        bool thisHasLine = !reader.IsDBNull(2) && !reader.IsDBNull(3);
                        ulong thisLineMzId = 0, thisLineIntensityId = 0;
                        if (thisHasLine)
                        {
                            thisLineMzId = (ulong) reader.GetInt64(2);
                            thisLineIntensityId = (ulong) reader.GetInt64(3);
                            hasAnyLines = true;
                        }
                        hasLines.Add(thisHasLine);
                        lineMzIds.Add(thisLineMzId);
                        lineIntensityIds.Add(thisLineIntensityId);

                        double thisRt = reader.GetDouble(4);
                        // The stored Rt is divided by 60, so a value of 120 becomes 2.0.
                        thisRt /= 60.0;
                        rts.Add(thisRt);

                        int accKey = reader.GetInt32(5);
                        // Throws KeyNotFoundException if the spectrum's key was skipped by
                        // ReadAcquisitionKeyMap for a null Id or Polarity.
                        int polarity = keyIndexMap[accKey].polarity;
                        int accMsLevel = keyIndexMap[accKey].msLevel;
                        // MsLevel 0 maps to ms and any other value to msn; polarity 0 is recorded
                        // as positive.
                        MsLevel thisMsLevel = accMsLevel == 0 ? MsLevel.ms : MsLevel.msn;
                        polarityIsPositive.Add(polarity == 0);
                        levels.Add(thisMsLevel);

                        int id = reader.GetInt32(8);

                        double parentMz = 0, isolationMin = 0, isolationMax = 0, collisionEnergy = 0;
                        // MS/MS fields are filled only for msn spectra that have a Steps entry,
                        // taking the first mass listed; the three varMap lookups here are not
                        // guarded by ContainsKey the way the digitizer summation is.
                        if (accMsLevel > 0 && parentMassMap.ContainsKey(id))
                        {
                            parentMz = parentMassMap[id][0];
                            double thisIsolationMz = varMap[msmsIsolationMassAct][id];
                            double isolationRes = varMap[quadrupoleIsolationResolutionAct][id];
                            // The isolation window is centred on the isolation mass with a width
                            // equal to the resolution value, so 500.0 and 2.0 give 499.0 to 501.0.
                            isolationMin = thisIsolationMz - isolationRes / 2;
                            isolationMax = thisIsolationMz + isolationRes / 2;
                            collisionEnergy = varMap[collisionEnergyAct][id];
                        }
                        double digitSum = 0;
                        if (varMap[digitizerSummation].ContainsKey(id))
                            digitSum = varMap[digitizerSummation][id];
                        parentMzs.Add(parentMz);
                        isolationMzsMin.Add(isolationMin);
                        isolationMzsMax.Add(isolationMax);
                        collisionEnergies.Add(collisionEnergy);
                        digitSummations.Add(digitSum);

                        double maxIntensity = 0, sumIntensity = 0;
                        // If SumIntensity or MaxIntensity cannot be read as a double, both values
                        // fall back to 0 for this scan.
                        try
                        {
                            sumIntensity = reader.GetDouble(6);
                            maxIntensity = reader.GetDouble(7);
                        } catch (Exception) { }
                        maxIntensities.Add(maxIntensity);
                        sumIntensities.Add(sumIntensity);
                    }
            }
            maxIntensity = ArrayUtils.Max(maxIntensities);
            if (hasAnyProfiles)
            {
                // Cannot reach its throw here because hasAnyProfiles guarantees at least one true
                // entry.
                ulong firstId = GetFirstProfileMzId(hasProfiles, profileMzIds);
                profileMassTemplate = GetBafDoubleArray(handle, firstId);
                minMz = profileMassTemplate[0];
                maxMz = profileMassTemplate[profileMassTemplate.Length - 1];
            }
                
            // Sets the native library to a single thread once the metadata is loaded.
            baf2sql_set_num_threads(1);

            preInitialized = true;
        }

        /// <summary>
        /// Returns spectrum Id to value for one variable id, which is concatenated into the query
        /// as an integer; a repeated spectrum Id would make Add throw.
        /// </summary>
        private static Dictionary<int, double> GetAddtlVariables(SQLiteConnection connection, int var)
        {
            Dictionary<int, double> result = new Dictionary<int, double>();
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText = "SELECT s.Id, v.Value FROM Variables v JOIN Spectra s ON s.Id=v.Spectrum WHERE Variable=" + var + " ORDER BY s.Rt";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0)) continue;
                        int id = reader.GetInt32(0);
                        double value = GetValue(reader);
                        result.Add(id, value);
                    }
            }
            return result;
        }

        /// <summary>
        /// Reads column 1 as a double, then as an int, and returns NaN when both reads throw, as
        /// for null or text values.
        /// </summary>
        private static double GetValue(IDataRecord reader)
        {
            try
            {
                return reader.GetDouble(1);
            }
            catch (Exception)
            {
                try
                {
                    return reader.GetInt32(1);
                } catch (Exception)
                {
                    return double.NaN;
                }
            }
        }

        /// <summary>
        /// Skips rows whose Id or Polarity is null and keeps the first row seen for each Id.
        /// </summary>
        private static Dictionary<int, AcquisitionKeys> ReadAcquisitionKeyMap(SQLiteConnection connection)
        {
            Dictionary<int, AcquisitionKeys> result = new Dictionary<int, AcquisitionKeys>();
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText = "SELECT Id, Polarity, ScanMode, AcquisitionMode, MsLevel FROM AcquisitionKeys";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0) || reader.IsDBNull(1)) continue;
                        int index = reader.GetInt32(0);
                        if (result.ContainsKey(index)) continue;
                        AcquisitionKeys accKey = new AcquisitionKeys {polarity = reader.GetInt32(1), scanMode = reader.GetInt32(2), acquisitionMode = reader.GetInt32(3), msLevel = reader.GetInt32(4)};
                        result.Add(index, accKey);
                    }
            }
            return result;
        }

        /// <summary>
        /// Groups Steps masses by TargetSpectrum in the order rows are returned; the query has no
        /// ORDER BY, so which mass is first follows SQLite's row order.
        /// </summary>
        private static Dictionary<int, List<double>> ReadParentMassMap(SQLiteConnection connection)
        {
            Dictionary<int, List<double>> result = new Dictionary<int, List<double>>();
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText = "SELECT TargetSpectrum, Mass FROM Steps";
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0) || reader.IsDBNull(1)) continue;
                        int targetSpec = reader.GetInt32(0);
                        double mass = reader.GetDouble(1);
                        if (!result.ContainsKey(targetSpec))
                            result.Add(targetSpec, new List<double>());
                        result[targetSpec].Add(mass);
                    }
            }
            return result;
        }

        /// <summary>
        /// Returns the profile m/z id of the lowest-indexed scan with a profile, and throws if none
        /// has one.
        /// </summary>
        private static ulong GetFirstProfileMzId(IList<bool> hasProfiles, IList<ulong> profileMzIds)
        {
            for (int i = 0; i < hasProfiles.Count; i++)
                if (hasProfiles[i])
                    return profileMzIds[i];
            throw new Exception("Never get here");
        }

        /// <summary>
        /// Carries the message text taken from baf2sql_get_last_error_string.
        /// </summary>
        [Serializable]
        public class Baf2SqlException : Exception
        {
            public Baf2SqlException()
            { }

            public Baf2SqlException(string message) : base(message)
            { }

            public Baf2SqlException(string message, Exception inner) : base(message, inner)
            { }

            protected Baf2SqlException(System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
            { }
        }

        public override string Suffix
        {
            get { return ".d"; }
        }
        public override string Name
        {
            get { return "Bruker folder"; }
        }
        public override MsInstrument DefaultInstrument
        {
            get { return MsInstruments.brukerTof; }
        }
        /// <summary>
        /// Reports false when constructing an SQLiteException throws, using that System.Data.SQLite
        /// type as a check that the library is usable.
        /// </summary>
        public override bool IsInstalled
        {
            get
            {
                try
                {
                    new SQLiteException();
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }
        public override bool IsFolderBased
        {
            get { return true; }
        }
        public override bool NeedsGrid
        {
            get { return false; }
        }
        public override bool HasIms
        { get { return false; } }
        public override string InstallMessage
        {
            get { return "SQLite is required to read Bruker data, but it appears not to be installed. It can be obtained here: http://system.data.sqlite.org/index.html/doc/trunk/www/downloads.wiki Setups for 64-bit Windows (.NET Framework 4.5)"; }
        }
        /// <summary>
        /// Always 1, but runs PreInit first so later calls see loaded lists.
        /// </summary>
        public override int FirstScanNumber
        {
            get
            {
                if (!preInitialized) PreInit();
                return 1;
            }
        }
        /// <summary>
        /// Equals the number of Spectra rows read, so valid scan numbers run from 1 to this count.
        /// </summary>
        public override int LastScanNumber
        {
            get
            {
                if (!preInitialized) PreInit();
                return profileMzIds.Count;
            }
        }

        /// <summary>
        /// Builds scan metadata from the per-scan lists; hasProfile and hasCentroid are set true
        /// for every scan regardless of the per-scan flags, and min and max are the shared template
        /// range.
        /// </summary>
        protected override ScanInfo GetInfoForScanNumber(int scanNumber)
        {
            if (!preInitialized) PreInit();

            int index = scanNumber - 1;

            ScanInfo info = new ScanInfo {
                positiveIonMode = polarityIsPositive[index],
                msLevel = levels[index],
                min = minMz,
                max = maxMz,
                ms2ParentMz = parentMzs[index],
                tic = (float) sumIntensities[index],
                rt = (float) rts[index],
                hasProfile = true,
                hasCentroid = true,
                isSim = false,
                ms2IsolationMin = isolationMzsMin[index],
                ms2IsolationMax = isolationMzsMax[index],
                analyzer = MsmsMassAnalyzerEnum.tof,
                resolution = double.NaN,
                basepeakIntensity = (float) maxIntensities[index],
                intenseCompFactor = double.NaN,
                emIntenseComp = double.NaN,
                rawOvFtT = double.NaN,
                ms2FragType = FragmentationTypeEnum.none,
                summations = (int) digitSummations[index],
                ionInjectionTime = 1,
            };
            // Collision energy is copied only for msn scans; for ms scans the energy field keeps
            // whatever ScanInfo initialises it to.
            if (info.msLevel == MsLevel.msn)
                info.energy = (float) collisionEnergies[index];
            return info;
        }
    }
}
