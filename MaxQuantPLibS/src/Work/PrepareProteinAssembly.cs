using MaxQuantLibS.Base;
using MaxQuantPLibS.ProteinTasks;

namespace MaxQuantPLibS.Work
{
    /// <summary>
    /// Prepares protein assembly as a single task on one dispatcher thread. The task calls
    /// ProteinAssembly.PrepareProteinAssembly with the combined folder, the parameter file and
    /// epar.Nthreads.
    /// </summary>
    internal class PrepareProteinAssembly : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal PrepareProteinAssembly(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal PrepareProteinAssembly() { }

        public override void Calculation(string[] args)
        {
            ProteinAssembly.PrepareProteinAssembly(args[0], args[1], int.Parse(args[2]));
        }

        /// <summary>
        /// taskIndex does not affect the arguments, since there is only one task; args[2] is the
        /// full thread count, parsed back to an int.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id => taskPrepareProteinAssembly;

        protected override string MessagePrefix => "Prepare protein assembly";

        /// <summary>
        /// Returns true, while ProteinAssembler, which has the neighbouring id 46, returns false.
        /// </summary>
        public override bool IsFallbackPosition => true;
    }
}
