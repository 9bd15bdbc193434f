/*
 * Runs one split of the best-hit search used for matching between runs. The constructor takes
 * explicit folders and counts instead of ExecutionParams. Each task passes the parameter file, the
 * combined folder, its taskIndex and the fixed isplit to
 * BetweenRunsMatching.FindBestSearchEngineHits1.
 */
using BaseLibS.Util;
using MaxQuantPLibS.Matching;

namespace MaxQuantPLibS.Work
{
    public class IdentifyMatches: MaxQuantWorkDispatcher
    {
        /// <summary>
        /// The same for every task of one instance, so each split value needs its own dispatcher.
        /// </summary>
        private readonly int isplit;
        private readonly string combinedFolder;
        private readonly string mqparFile;

        public IdentifyMatches(int nthreads, string combinedFolder, string mqparFile, int nfiles, int isplit, string infoFolder,
            CalculationType calculationType, bool dotNetCore)
            : base(nthreads, nfiles, infoFolder, calculationType, dotNetCore)
        {
            this.isplit = isplit;
            this.combinedFolder = combinedFolder;
            this.mqparFile = mqparFile;
        }

        public IdentifyMatches()
        {
        }

        public override void Calculation(string[] args)
        {
            BetweenRunsMatching.FindBestSearchEngineHits1(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The parameter file comes before the combined folder, matching args[0] and args[1] in
            // Calculation.
            return new object[] { mqparFile, combinedFolder, taskIndex, isplit };
        }

        protected override int Id
        {
            get { return 67; }
        }

        protected override string MessagePrefix
        {
            // Includes the split number; for example, isplit 2 gives "Identify matches 2".
            get { return "Identify matches " + isplit; }
        }
    }
}
