using System.Collections.Generic;
using BaseLibS.Util;

namespace MsLib.Search
{
    /// <summary>
    /// Columns of the search result (.res) lines.
    /// </summary>
    public static class AndromedaAnalysisResults
    {
        /// <summary>
        /// The protein column: each protein as "name:N", or "name:M&lt;flag&gt;!&lt;base peptide&gt;"
        /// when its mutation flag is non-zero, quoted and joined with ';' (read back by
        /// AndromedaMonoPeptide.Parse).
        /// </summary>
        public static string CombinedProteinNames(IList<string> protNames, IList<byte> isMutated, IList<string> basePeptides)
        {
            var combs = new string[protNames.Count];
            for (int i = 0; i < combs.Length; i++)
            {
                string mpString = isMutated != null && i < isMutated.Count && isMutated[i] > 0
                    ? "M" + isMutated[i] + "!" + basePeptides?[i]
                    : "N";
                combs[i] = "\"" + protNames[i] + ":" + mpString + "\"";
            }
            return StringUtils.Concat(";", combs);
        }
    }
}
