using BaseLibS.Util;

namespace Utils
{
    /// <summary>
    /// The flavour of this build. The plain public build is VersionType.Release; branches that
    /// test for other flavours stay inactive.
    /// </summary>
    public static class BuildType
    {
        public static VersionType versionType = VersionType.Release;
        public static bool debug = false;
        public static bool externalCalculations = false;
        public static CalculationType calculationType = CalculationType.ExternalProcess;
    }
}
