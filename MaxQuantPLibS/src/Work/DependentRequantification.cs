/*
 * Re-quantifies dependent peptides with one task per file on the configured threads. Each task
 * calls ReQuantification.ReQuantifyDependentPeptides with the parameter file and its file index
 * parsed back from text.
 */
using MaxQuantPLibS.Dependent;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Work
{
    internal class DependentRequantification : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentRequantification(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DependentRequantification()
        {
        }

        public override void Calculation(string[] args)
        {
            ReQuantification.ReQuantifyDependentPeptides(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, taskIndex};
        }

        protected override int Id => 32;

        protected override string MessagePrefix => "Re-quantifying dependent peptides";
    }
}
