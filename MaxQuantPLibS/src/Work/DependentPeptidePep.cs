/*
 * Calculates the dependent-peptide PEP as one task on one thread. DependentSearch.CalcPep receives
 * the parameter file and the configured thread count, which is parsed from the second argument.
 */
using MaxQuantPLibS.Dependent;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DependentPeptidePep : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentPeptidePep(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DependentPeptidePep()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.CalcPep(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        protected override int Id => 34;

        protected override string MessagePrefix => "Dependent peptide PEP";
    }
}
