/*
 * TIMS variant of table preparation. It runs a single task on one thread that hands the parameter
 * file to TableUtilsP.PrepareTablesTims.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Table;

namespace MaxQuantPLibS.Work
{
    internal class PrepareTableTims : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal PrepareTableTims(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal PrepareTableTims() { }

        public override void Calculation(string[] args)
        {
            TableUtilsP.PrepareTablesTims(args[0]);
        }

        /// <summary>
        /// Every call returns just the parameter file, whatever taskIndex is, because the task
        /// count is fixed at 1.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile };
        }

        protected override int Id => taskWriteTablePrepareTims;

        protected override string MessagePrefix => "Prepare writing tables (TIMS)";
    }
}
