/*
 * Writes the combined tims apl files as one task on one thread, passing the parameter file,
 * combined folder and configured thread count to MsmsFileWritingTims.WriteCombinedFiles.
 */
using MaxQuantPLibS.Search;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class CombineFilesTims : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        public CombineFilesTims(ExecutionParams epar, bool firstSearch) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
            this.firstSearch = firstSearch;
        }

        internal CombineFilesTims()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, epar.CombinedFolder, epar.Nthreads};
        }

        public override void Calculation(string[] args)
        {
            MsmsFileWritingTims.WriteCombinedFiles(args[0], args[1], int.Parse(args[2]));
        }

        readonly bool firstSearch;
        /// <summary>
        /// firstSearch is used nowhere but this label. The tims writer therefore receives the same
        /// three arguments whether the run is the first search or the main search.
        /// </summary>
        protected override string MessagePrefix => "Combining tims apl files for " + (firstSearch ? "first search" : "main search");

        protected override int Id => 85;
    }
}
