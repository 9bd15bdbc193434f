/*
 * Prepares the crosslink search as a single task on a single dispatcher thread. That task gets the
 * parameter file, the combined folder, the full thread count, the info folder and a search folder
 * chosen by the caller, and passes them to CrosslinkUtils.PrepareSearch.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Cross;

namespace MaxQuantPLibS.Work
{
    internal class PrepareCrosslinkSearch : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly string searchFolder;
        /// <summary>
        /// Copied from epar.InfoFolder when the object is built, so later changes to epar are not
        /// seen.
        /// </summary>
        private readonly string infoFolder;

        internal PrepareCrosslinkSearch(ExecutionParams epar, string searchFolder)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;

            this.searchFolder = searchFolder;
            this.infoFolder = epar.InfoFolder;
        }

        internal PrepareCrosslinkSearch() { }

        public override void Calculation(string[] args)
        {
            CrosslinkUtils.PrepareSearch(args[0], args[1], int.Parse(args[2]), args[3], args[4]);

        }

        /// <summary>
        /// Builds the same five values whatever taskIndex is, because the constructor fixes the
        /// task count at 1. epar.Nthreads becomes args[2], which Calculation parses as an int.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.Nthreads, infoFolder, searchFolder };
        }

        protected override int Id => taskCrosslinkSearchPrepare;

        protected override string MessagePrefix => "Prepare crosslink search ";
    }
}
