/*
 * Prepares the combined folder as one task on one thread by calling MaxQuantTasks.Configure with
 * the parameter file and the combined folder path.
 */
using MaxQuantPLibS.Basic;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class ConfigureCombinedFolder : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ConfigureCombinedFolder(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ConfigureCombinedFolder()
        {
        }

        public override void Calculation(string[] args)
        {
            MaxQuantTasks.Configure(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Calculation reads args[0] as the parameter file and args[1] as the folder, so this
            // order must stay fixed.
            return new object[] {epar.ParameterFile, epar.CombinedFolder};
        }

        protected override int Id => 62;

        protected override string MessagePrefix => "Preparing combined folder ";
    }
}
