/*
 * Runs the second peptide search with at least as many tasks as threads, because the task count is
 * the larger of file count and thread count. For example, 2 files on 8 threads still give 8 tasks.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MsLib.Search;

namespace MaxQuantPLibS.Work
{
    internal class SecpepSearcher : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly string searchFolder;

        public SecpepSearcher(ExecutionParams epar, string searchFolder) : base(epar.Nthreads, Math.Max(epar.Nfiles, epar.Nthreads), epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
            this.searchFolder = searchFolder;
        }

        internal SecpepSearcher()
        {
        }

        public override void Calculation(string[] args)
        {
            AndromedaAnalysis.SecpepSearchFile(args[0], args[1], Int32.Parse(args[2]), Int32.Parse(args[3]), Int32.Parse(args[4]), (CalculationType)Enum.Parse(typeof(CalculationType), args[5]), Boolean.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The fifth value is 100 times the task's slot among the threads; task 6 with 4
            // threads gives 100 * 2 = 200. The total task count is passed as well.
            return new object[] { searchFolder, epar.CombinedFolder, taskIndex, Math.Max(epar.Nfiles, epar.Nthreads), 100 * (taskIndex % Nthreads), epar.CalculationType, epar.UseDotNetCore };
        }

        protected override int Id => 74;

        protected override string MessagePrefix => "Second peptide search";
    }
}
