/*
 * Runs table preparation as a single task on one thread. Its only argument is the parameter file,
 * which is passed to TableUtilsP.PrepareTables.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Table;

namespace MaxQuantPLibS.Work
{
    internal class PrepareTable : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal PrepareTable(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal PrepareTable() { }

        public override void Calculation(string[] args)
        {
            TableUtilsP.PrepareTables(args[0]);
        }

        /// <summary>
        /// Every call returns just the parameter file, whatever taskIndex is, because the task
        /// count is fixed at 1.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile };
        }

        protected override int Id => taskWriteTablePrepare;

        protected override string MessagePrefix => "Prepare writing tables ";
    }
}
