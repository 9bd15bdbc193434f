/*
 * Finishes the dependent peptide calculations as one task on one thread. The configured thread
 * count is forwarded to DependentSearch.DependentCalculation, together with the parameter file,
 * rather than used for dispatching.
 */
using MaxQuantPLibS.Dependent;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DependentCalculator : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public DependentCalculator(ExecutionParams epar) : base(1, 1, epar.InfoFolder,
            epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }
        internal DependentCalculator()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        public override void Calculation(string[] args)
        {
            // args[1] is the thread count in text form.
            DependentSearch.DependentCalculation(args[0], int.Parse(args[1]));
       }

        protected override string MessagePrefix => "Finish dependent peptide calculations";

        protected override int Id => 43;
    }
}
