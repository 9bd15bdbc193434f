using BaseLibS.Util;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// What a work step needs to run: thread and file counts, the folders it reads and writes, the
    /// parameter file, the raw file names and how the jobs are run.
    /// </summary>
    public class ExecutionParams {
        public int Nthreads { get; set; }
        public int Nfiles { get; set; }
        public string InfoFolder { get; set; }
        public string CombinedFolder { get; set; }
        public string ParameterFile { get; set; }
        public string[] Filenames { get; set; }
        public CalculationType CalculationType { get; set; }
        public bool UseDotNetCore { get; set; }

        public ExecutionParams() {
        }

        public ExecutionParams(int nthreads, string[] filenames, string infoFolder, string combinedFolder,
            string parameterFile, CalculationType calculationType, bool useDotNetCore) {
            Nthreads = nthreads;
            Filenames = filenames;
            Nfiles = filenames.Length;
            InfoFolder = infoFolder;
            CombinedFolder = combinedFolder;
            ParameterFile = parameterFile;
            CalculationType = calculationType;
            UseDotNetCore = useDotNetCore;
        }
    }
}
