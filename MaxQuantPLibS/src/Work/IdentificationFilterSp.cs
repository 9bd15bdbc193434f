/*
 * Runs the SP identification filter per task index, passing the parameter file and the task's own
 * index to MaxQuantTasks.FilterIdentificationsSp.
 */
using MaxQuantPLibS.Basic;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class IdentificationFilterSp : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IdentificationFilterSp(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// epar stays null with this constructor, so only Calculation can be used.
        /// </summary>
        internal IdentificationFilterSp()
        {
        }

        public override void Calculation(string[] args)
        {
            MaxQuantTasks.FilterIdentificationsSp(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index is the second argument and is parsed back with int.Parse in Calculation.
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 44; }
        }

        protected override string MessagePrefix
        {
            get { return "Filtering identifications (SP)"; }
        }
    }
}
