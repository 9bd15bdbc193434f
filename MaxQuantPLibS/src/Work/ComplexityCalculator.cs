/*
 * Estimates complexity with one task per file on the configured threads. Each task calls
 * GenericPeakListLayer.CalcComplexityData with its file index and the parameter file.
 */
using MaxQuantPLibS.Data;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Dependent;

namespace MaxQuantPLibS.Work
{
    internal class ComplexityCalculator : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ComplexityCalculator(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ComplexityCalculator()
        {
        }

        public override void Calculation(string[] args)
        {
            GenericPeakListLayer.CalcComplexityData(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index comes first and the parameter file second, because Calculation parses
            // args[0] as an integer; changing one side requires changing the other.
            return new object[]{taskIndex, epar.ParameterFile};
        }

        protected override int Id => 12;

        protected override string MessagePrefix => "Estimating complexity";
    }
}
