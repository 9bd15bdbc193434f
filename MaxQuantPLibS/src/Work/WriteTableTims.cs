/*
 * Writes TIMS output tables through TableUtilsP.WriteTablesTims, with nmatrix from the caller
 * setting the task count and threads coming from the configuration. Each task passes the combined
 * folder, parameter file and its own index, and Calculation parses the index back to an int.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Table;

namespace MaxQuantPLibS.Work
{
    internal class WriteTableTims : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal WriteTableTims(ExecutionParams epar, int nmatrix) : base(epar.Nthreads, nmatrix, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar unset; Calculation uses only args.
        /// </summary>
        internal WriteTableTims()
        {
        }

        public override void Calculation(string[] args)
        {
            TableUtilsP.WriteTablesTims(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id => 26;

        protected override string MessagePrefix => "Writing tables (TIMS)";

        public override bool IsFallbackPosition => false;
    }
}
