/*
 * Runs the protein assembly finishing step as a single dispatcher task. GetArguments packs the
 * combined folder, the parameter file and the thread count. Calculation parses the same positions
 * back from strings and hands them to ProteinAssembly.FinishProteinAssembly.
 */
using MaxQuantPLibS.ProteinTasks;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class FinishProteinAssembly : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Passes 1 for both base counts, where per-file workers such as IdentificationFilter pass
        /// Nthreads and Nfiles.
        /// </summary>
        internal FinishProteinAssembly(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so GetArguments would fail on such an instance; Calculation reads
        /// everything from args.
        /// </summary>
        internal FinishProteinAssembly()
        {
        }

        public override void Calculation(string[] args)
        {
            ProteinAssembly.FinishProteinAssembly(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id
        {
            get { return 48; }
        }

        protected override string MessagePrefix
        {
            get { return "Finish protein assembly"; }
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }
    }
}
