using System.Text.RegularExpressions;

namespace Utils.Parser
{
    /// <summary>
    /// Patterns for values in VCF meta-information lines.
    /// </summary>
    public static class RegexSet
    {
        /// <summary>
        /// Number of an INFO or FORMAT field: an integer, A, R, G or '.'.
        /// </summary>
        public static readonly Regex NumberInfoVcfRegex = new Regex(@"^(\d+|A|R|G|\.)$", RegexOptions.Compiled);

        /// <summary>
        /// Type of an INFO or FORMAT field.
        /// </summary>
        public static readonly Regex TypeInfoVcfRegex = new Regex(@"^(Integer|Float|Flag|Character|String)$", RegexOptions.Compiled);

        /// <summary>
        /// First level of a structural ALT allele id.
        /// </summary>
        public static readonly Regex AltIdVcfRegex = new Regex(@"^(DEL|INS|DUP|INV|CNV|BND)$", RegexOptions.Compiled);
    }
}
