/*
 * Computes and filters the dependent-peptide FDR as one task on one thread. The parameter file and
 * the configured thread count go to DependentSearch.CalcAndFilterFdr, which receives the count as
 * text and parses it back.
 */
using MaxQuantPLibS.Dependent;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DependentPeptideApplyFdr : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentPeptideApplyFdr(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DependentPeptideApplyFdr()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.CalcAndFilterFdr(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.Nthreads};
        }

        protected override int Id => 35;

        protected override string MessagePrefix => "Dependent peptide apply FDR";
    }
}
