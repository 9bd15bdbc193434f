/*
 * Finds dependent peptides with one task per file on the configured threads. Each task passes its
 * file index and the parameter file to DependentSearch.FindDependentPeptides.
 */
using MaxQuantPLibS.Dependent;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DependentPeptide : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentPeptide(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DependentPeptide()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.FindDependentPeptides(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index comes before the path here, matching Calculation, which parses args[0] as
            // an integer.
            return new object[]{taskIndex, epar.ParameterFile};
        }

        protected override int Id => 30;

        protected override string MessagePrefix => "Finding Dependent Peptides";
    }
}
