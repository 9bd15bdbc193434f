/*
 * Holds the label strings for the tune, status and scan trailer sections of a raw file, the
 * numeric device codes, and a lookup helper that reads a labelled value from a string dictionary
 * and converts it to a requested type. ThermoRawFile uses some of the trailer labels here as keys
 * into the trimmed trailer dictionary it builds for each scan.
 */
using System;
using System.Collections.Generic;

namespace PluginRawThermo2 {
    /// <summary>
    /// Labels are compared as plain strings, so the exact text matters, including the trailing
    /// colon. The tune and status groups share identical strings for capillary temperature, source
    /// voltage and source current.
    /// </summary>
    public static class RawfileConstants {

        /// <summary>
        /// Device codes, with -1 meaning no device.
        /// </summary>
        public static readonly int CONTROLLER_NO_DEVICE = -1;
        public static readonly int CONTROLLER_MS = 0;
        public static readonly int CONTROLLER_ANALOG = 1;
        public static readonly int CONTROLLER_AD_CARD = 2;
        public static readonly int CONTROLLER_PDA = 3;
        public static readonly int CONTROLLER_UV = 4;

        public static readonly string TUNE_LBL_FTMS_FULL_AGCTARGET = "FTMS Full AGC Target:";
        public static readonly string TUNE_LBL_FTMS_FULL_MAXIONTIME = "FTMS Full Max Ion Time (ms):";

        public static readonly string TUNE_LBL_FTMS_MSN_AGCTARGET = "FTMS MSn AGC Target:";
        public static readonly string TUNE_LBL_FTMS_MSN_MAXIONTIME = "FTMS MSn Max Ion Time (ms):";

        public static readonly string TUNE_LBL_IONTRAP_FULL_AGCTARGET = "Ion Trap Full AGC Target:";
        public static readonly string TUNE_LBL_IONTRAP_FULL_MAXIONTIME = "Ion Trap Full Max Ion Time (ms):";

        public static readonly string TUNE_LBL_IONTRAP_MSN_AGCTARGET = "Ion Trap MSn AGC Target:";
        public static readonly string TUNE_LBL_IONTRAP_MSN_MAXIONTIME = "Ion Trap MSn Max Ion Time (ms):";
        public static readonly string TUNE_LBL_CAPILLARY_TEMP = "Capillary Temp (C):";
        public static readonly string TUNE_LBL_VOLTAGE = "Source Voltage (kV):";
        public static readonly string TUNE_LBL_CURRENT = "Source Current (uA):";

        public static readonly string STATUS_LBL_RETENTIONTIME = "RT";
        public static readonly string STATUS_LBL_CAPILLARY_TEMP = "Capillary Temp (C):";
        public static readonly string STATUS_LBL_VOLTAGE = "Source Voltage (kV):";
        public static readonly string STATUS_LBL_CURRENT = "Source Current (uA):";
        public static readonly string STATUS_LBL_VACUUM_OK = "Vacuum OK:";

        /// <summary>
        /// Trailer labels keep their colon, because ThermoRawFile looks them up in a dictionary
        /// keyed by trimmed trailer labels that still end in a colon.
        /// </summary>
        public static readonly string TRAILER_LBL_BASE_PEAK_INTENSITY = "Base Peak Intensity:";
        public static readonly string TRAILER_LBL_IONINJECTTIME = "Ion Injection Time (ms):";
        public static readonly string TRAILER_LBL_MONOMZ = "Monoisotopic M/Z:";
        public static readonly string TRAILER_LBL_CHARGE = "Charge State:";
        public static readonly string TRAILER_LBL_FT_ANALYZER_SETTING = "FT Analyzer Settings:";
        public static readonly string TRAILER_LBL_SCAN_EVENT = "Scan Event:";
        public static readonly string TRAILER_LBL_RESOLUTION = "FT Resolution:";
        public static readonly string TRAILER_LBL_MULTIPLE = "Multiple Injection:";
        public static readonly string TRAILER_LBL_AGC = "AGC:";
        public static readonly string TRAILER_LBL_INTENSE_COMP_FACTOR = "Intens Comp Factor:";
        public static readonly string TRAILER_LBL_EM_INTENSE_COMP = "EM Intens Comp:";
        public static readonly string TRAILER_LBL_CTCD_COMP = "CTCD Comp:";
        public static readonly string TRAILER_LBL_RAW_OV_FT_T = "RawOvFtT:";
        public static readonly string TRAILER_LBL_AGC_FILL = "AGC Fill:";

        /// <summary>
        /// Tries the key as given, then retries with every ':' removed and the result trimmed, so
        /// "AGC Fill:" also finds a dictionary key "AGC Fill". A value that is found is converted
        /// with Convert.ChangeType in the current culture, so text that doesn't fit the requested
        /// type throws FormatException or InvalidCastException instead of falling through to the
        /// sentinels below.
        /// </summary>
        public static object GetValue(Dictionary<string, string> dictionary, string key, Type type) {
            if (dictionary.ContainsKey(key)) {
                return Convert.ChangeType(dictionary[key], type);
            }

            // Try again with a removed ":" and removed whitespace
            key = key.Replace(":", "").Trim();
            if (dictionary.ContainsKey(key)) {
                return Convert.ChangeType(dictionary[key], type);
            }

            // Value is nonexistent; return NaN if floating point, min if int, or null
            if (type == typeof(double)) return Double.NaN;
            if (type == typeof(float)) return Single.NaN;
            if (type == typeof(int)) return Int32.MinValue;
            // For any type other than the three above, Convert.ChangeType(null, type) gives null
            // when the type is a reference type.
            return Convert.ChangeType(null, type);
        }
    }
}
