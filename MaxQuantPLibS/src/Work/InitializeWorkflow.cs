/*
 * Configures the workflow in a single task by passing the combined folder and the parameter file
 * to MaxQuantTasks.InitWorkflow.
 */
using MaxQuantPLibS.Basic;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class InitializeWorkflow : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal InitializeWorkflow(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }


        /// <summary>
        /// Without epar, GetArguments cannot run; Calculation needs only args.
        /// </summary>
        internal InitializeWorkflow()
        {
        }

        public override void Calculation(string[] args)
        {
            MaxQuantTasks.InitWorkflow(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The folder first, then the parameter file, as InitWorkflow receives them.
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 53; }
        }

        protected override string MessagePrefix
        {
            get { return "Configuring"; }
        }
    }
}
