/*
 * Computes peak properties with one task per file, using the configured thread count. Each task
 * passes the parameter file and its zero-based file index, which Calculation parses back from text
 * before calling PeakProperties.CalcPeakProperties.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Work
{
    internal class CalcPeakProperties : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal CalcPeakProperties(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal CalcPeakProperties()
        {
        }

        public override void Calculation(string[] args)
        {
            PeakProperties.CalcPeakProperties(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order must match Calculation: args[0] is the file path and args[1] is the index
            // parsed with int.Parse.
            return new object[]{epar.ParameterFile, taskIndex};
        }

        protected override int Id => 49;

        protected override string MessagePrefix => "Calculating peak properties";
    }
}
