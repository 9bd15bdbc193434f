/*
 * Extends dependent peptides with one task per file on the configured threads. Each task calls
 * DependentSearch.IncompletePeptides with the parameter file and its file index, parsed back from
 * text in Calculation.
 */
using MaxQuantPLibS.Dependent;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DependentExtendedPeptide : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentExtendedPeptide(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DependentExtendedPeptide()
        {
        }

        public override void Calculation(string[] args)
        {
            DependentSearch.IncompletePeptides(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, taskIndex};
        }

        protected override int Id => 31;

        protected override string MessagePrefix => "Extending dependent peptides";
    }
}
