/*
 * Creates protein files without ExecutionParams, from an info folder, a core count, a search
 * folder and a parameter file given directly. The core count sets both the thread count and the
 * task count, so there is one task per core. Each task passes the total and its own index to
 * DatabaseWishList.CreateProteinFilesImpl.
 */
using MaxQuantPLibS.Search;
using BaseLibS.Util;

namespace MaxQuantPLibS.Work
{
    public class ProteinFileCreator : MaxQuantWorkDispatcher
    {
        private readonly string searchFolder;
        private readonly string mqparFile;
        /// <summary>
        /// Kept separately because the tasks need the total core count as an argument, not only the
        /// base's thread setting.
        /// </summary>
        private readonly int nCores;

        /// <summary>
        /// Example: nCores 4 creates tasks 0 to 3 on 4 threads, and each task receives 4 as args[2]
        /// and its index as args[3].
        /// </summary>
        public ProteinFileCreator(string infoFolder, int nCores, string searchFolder, string mqparFile, CalculationType calculationType, bool dotNetCore)
            : base(nCores, nCores, infoFolder, calculationType, dotNetCore)
        {
            this.searchFolder = searchFolder;
            this.mqparFile = mqparFile;
            this.nCores = nCores;
        }

        public ProteinFileCreator() { }

        public override void Calculation(string[] args)
        {
            DatabaseWishList.CreateProteinFilesImpl(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        /// <summary>
        /// The order is search folder, parameter file, core count and index; Calculation parses
        /// positions 2 and 3 as ints.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { searchFolder, mqparFile, nCores, taskIndex };
        }

        protected override int Id => taskCreateProteinFiles;

        protected override string MessagePrefix => "Creating protein files";
    }
}
