/*
 * Does the same single-task table finishing as FinishTable but calls TableUtilsP.FinishTablesTims.
 * GetArguments and Calculation pass the combined folder and then the parameter file by position.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Table;

namespace MaxQuantPLibS.Work
{
    class FinishTableTims : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        internal FinishTableTims(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// With this constructor epar stays null, so GetArguments would throw; Calculation depends
        /// only on its args.
        /// </summary>
        internal FinishTableTims()
        {
        }

        public override void Calculation(string[] args)
        {
            TableUtilsP.FinishTablesTims(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 27; }
        }

        protected override string MessagePrefix
        {
            get { return "Finish writing tables (TIMS)"; }
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }
    }
}
