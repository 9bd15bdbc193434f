/*
 * Builds the dependent-peptide mass histogram as a single task on one thread. The configured
 * thread count is passed as an argument to DependentSearch.CalcMassHistogram instead of being used
 * for dispatching.
 */
using MaxQuantPLibS.Dependent;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DependentPeptideHistogram : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentPeptideHistogram(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DependentPeptideHistogram()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.CalcMassHistogram(args[0], int.Parse(args[1]));
       }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        protected override int Id => 33;

        protected override string MessagePrefix => "Dependent peptide histogram";
    }
}
