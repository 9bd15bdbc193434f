/*
 * Finishes writing the result tables in one task. The combined folder and parameter file from
 * ExecutionParams go out through GetArguments and come back as args[0] and args[1] for
 * TableUtilsP.FinishTables.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Table;

namespace MaxQuantPLibS.Work
{
    class FinishTable : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FinishTable(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal FinishTable()
        {
        }

        public override void Calculation(string[] args)
        {
            TableUtilsP.FinishTables(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order must match Calculation: the folder first, then the parameter file.
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 24; }
        }

        protected override string MessagePrefix
        {
            // This string ends in a space, unlike the prefix of the TIMS variant.
            get { return "Finish writing tables "; }
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }
    }
}
