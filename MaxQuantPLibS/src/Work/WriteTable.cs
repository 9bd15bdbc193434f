/*
 * Writes output tables over the configured threads, with the task count set by the caller's
 * nmatrix rather than by the file count. Each task gets the combined folder, parameter file and
 * its own index, which TableUtilsP.WriteTables receives in that order.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Table;

namespace MaxQuantPLibS.Work
{
    internal class WriteTable : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal WriteTable(ExecutionParams epar, int nmatrix) : base(epar.Nthreads, nmatrix, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar unset; Calculation uses only args.
        /// </summary>
        internal WriteTable()
        {
        }

        public override void Calculation(string[] args)
        {
            TableUtilsP.WriteTables(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id => 23;

        protected override string MessagePrefix => "Writing tables";

        public override bool IsFallbackPosition => false;
    }
}
