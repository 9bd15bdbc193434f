using System.Collections.Generic;
using BaseLibS.Util;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// The run-independent parameters of an analysis as the library sees them: the raw files with
    /// their experiments, fractions and parameter groups, the output folders, and how the work is
    /// run. The parameter file class of the analysis fills them.
    /// </summary>
    public abstract class BasicParams {
        public abstract string Name { get; set; }
        public abstract string MaxQuantVersion { get; set; }
        public abstract int NumThreads { get; set; }
        public abstract bool UseDotNetCore { get; }
        public abstract CalculationType CalculationType { get; }
        public abstract bool CalcPeakProperties { get; }

        public abstract string[] FilePaths { get; set; }
        public abstract string[] Experiments { get; set; }
        public abstract short[] Fractions { get; set; }
        public abstract bool[] Ptms { get; set; }
        public abstract int[] ParamGroupIndices { get; set; }
        public abstract int FileCount { get; }
        public abstract bool HasFractions { get; }
        public abstract bool HasExperiments { get; }
        public abstract string[] AllExperimentValues { get; }
        public abstract HashSet<int> GetFileIndices(string exp);
        public abstract int GetRawFileIndex(string rawFileName);
        public abstract string GetFileNameWithoutExtension(int index);
        public abstract string IndexFilePath(int fileIndex);
        public abstract string TempIndexFilePath(int fileIndex);
        /// <summary>Creates a new, unused folder in the temporary folder and returns its path.</summary>
        public abstract string GetNextTempFolder();

        public abstract string GlobalBaseFolder { get; }
        public abstract string CombinedFolder { get; }
        public abstract string ProcessFolder { get; }
        public abstract string TxtFolder { get; }

        public abstract bool SendEmail { get; set; }
        public abstract string EmailAddress { get; set; }
        public abstract string EmailFromAddress { get; set; }
        public abstract string SmtpHost { get; set; }
    }
}
