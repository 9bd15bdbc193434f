/*
 * Runs the Andromeda MS/MS search as max(Nfiles, Nthreads) tasks on about three quarters of the
 * configured threads. Each task sends its index, that total, an offset, the first-search flag, the
 * calculation type and the .NET Core flag. Calculation parses these back by position.
 */
using System;
using MaxQuantLibS.Base;
using MsLib.Search;

namespace MaxQuantPLibS.Work
{
    internal class CombinedSearcher : MaxQuantWorkDispatcher
    {
        private readonly string searchFolder;
        private readonly bool firstSearch;
        private readonly ExecutionParams epar;

        /// <summary>
        /// Math.Max(1, round(Nthreads * 0.75)) keeps at least one thread. For example, 8 gives 6, 3
        /// gives round(2.25) = 2, and 1 gives round(0.75) = 1. Two files on 8 threads give 8 tasks.
        /// </summary>
        public CombinedSearcher(ExecutionParams epar, string searchFolder, bool firstSearch) : base(Math.Max(1, (int)Math.Round(epar.Nthreads * 0.75)), Math.Max(epar.Nfiles, epar.Nthreads), epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.searchFolder = searchFolder;
            this.firstSearch = firstSearch;
            this.epar = epar;
        }

        internal CombinedSearcher()
        {
        }

        public override void Calculation(string[] args)
        {
            AndromedaAnalysis.SearchFile(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), bool.Parse(args[5]), (BaseLibS.Util.CalculationType) Enum.Parse(typeof(BaseLibS.Util.CalculationType), args[6]), bool.Parse(args[7]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The fifth value uses the inherited Nthreads. For example, with 6 threads, task 7
            // gets 100 * (7 % 6) = 100.
            return new object[] {searchFolder, epar.CombinedFolder, taskIndex, Math.Max(epar.Nfiles, epar.Nthreads), 100 * (taskIndex % Nthreads), firstSearch, epar.CalculationType, epar.UseDotNetCore};
        }

        protected override int Id => 73;

        protected override string MessagePrefix => "MS/MS " + (firstSearch ? "first search" : "main search");
    }
}
