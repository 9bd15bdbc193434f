using BaseLibS.Util;

namespace MsLib.Search
{
    public static partial class AndromedaAnalysis
    {
        /// <summary>
        /// As the overload with externalCalculations, for the search tasks of the workflow, which
        /// pass how their work is run: the digestion and modification steps of the search then run
        /// in task processes of their own when calculationType is ExternalProcess, otherwise on
        /// threads. dotNetCore picks the workflow's task program; MsLib's steps always start their
        /// own task program (MsLibTask), so it does not change them.
        /// </summary>
        public static void SearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay,
            bool firstSearch, CalculationType calculationType, bool dotNetCore)
        {
            SearchFile(searchFolder, combinedFolder, jobIndex, jobCount, delay, firstSearch,
                calculationType == CalculationType.ExternalProcess);
        }

        /// <summary>
        /// As SearchFile with calculationType and dotNetCore, for the second-peptide search.
        /// </summary>
        public static void SecpepSearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay,
            CalculationType calculationType, bool dotNetCore)
        {
            SecpepSearchFile(searchFolder, combinedFolder, jobIndex, jobCount, delay,
                calculationType == CalculationType.ExternalProcess);
        }
    }
}
