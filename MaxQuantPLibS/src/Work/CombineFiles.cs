/*
 * Writes the combined apl files as one task on one thread. The configured thread count is not used
 * for dispatching; it is forwarded as an argument to MsmsFileWriting.WriteCombinedFiles.
 */
using MaxQuantPLibS.Search;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class CombineFiles : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        public CombineFiles(ExecutionParams epar, bool firstSearch) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
            this.firstSearch = firstSearch;
        }

        internal CombineFiles()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, epar.CombinedFolder, epar.Nthreads};
        }

        public override void Calculation(string[] args)
        {
            MsmsFileWriting.WriteCombinedFiles(args[0], args[1], int.Parse(args[2]));
        }

        readonly bool firstSearch;
        /// <summary>
        /// firstSearch is read only here. It changes the progress label, while first-search and
        /// main-search runs send identical arguments.
        /// </summary>
        protected override string MessagePrefix => "Combining apl files for " + (firstSearch ? "first search" : "main search");

        protected override int Id => 41;
    }
}
