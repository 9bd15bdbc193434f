/*
 * Runs the crosslink MS/MS search as max(Nfiles, Nthreads) tasks on the full configured thread
 * count, with one call to CrosslinkUtils.SearchFileCrosslink per task. For example, 2 files on 4
 * threads give 4 tasks, and each task receives its index and that total.
 */
using System;
using MaxQuantPLibS.Cross;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class CombinedSearcherCrosslink : MaxQuantWorkDispatcher
    {
        private readonly string searchFolder;
        private readonly ExecutionParams epar;

        public CombinedSearcherCrosslink(ExecutionParams epar, string searchFolder) : base(epar.Nthreads, Math.Max(epar.Nfiles, epar.Nthreads), epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.searchFolder = searchFolder;
            this.epar = epar;
        }

        internal CombinedSearcherCrosslink()
        {
        }

        public override void Calculation(string[] args)
        {
            // The calculation type arrives as text and Enum.Parse restores it, so it must name a
            // member of the same enum type GetArguments sent.
            CrosslinkUtils.SearchFileCrosslink(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), (BaseLibS.Util.CalculationType)Enum.Parse(typeof(BaseLibS.Util.CalculationType), args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The offset is 100 times the task index modulo the inherited Nthreads. For example,
            // task 5 on 4 threads gets 100.
            return new object[] { searchFolder, epar.CombinedFolder, taskIndex, Math.Max(epar.Nfiles, epar.Nthreads), 100 * (taskIndex % Nthreads), epar.CalculationType};
        }

        protected override int Id => 80;

        protected override string MessagePrefix => "MS/MS crosslink search";
    }
}
