using BaseLibS.Util;

namespace MsLib.Data.ModPep {
    public static partial class ModPepUtil {
        /// <summary>
        /// ReduceTmpFilesBins with the merging run as separate processes when the calculation type
        /// says so.
        /// </summary>
        public static string[] ReduceTmpFilesBins(int nCores, int fact, string infoFolder, CalculationType calculationType,
            bool dotNetCore, string folder) {
            return ReduceTmpFilesBins(nCores, fact, infoFolder, calculationType == CalculationType.ExternalProcess, folder);
        }
    }
}
