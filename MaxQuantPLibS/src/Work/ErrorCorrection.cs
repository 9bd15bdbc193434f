/*
 * Computes error correction as one task on one thread. The parameter file and the configured
 * thread count are passed to FeatureDetectionUtil.CalcErrorCorrection, which receives the count as
 * text.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class ErrorCorrection : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ErrorCorrection(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ErrorCorrection()
        {
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionUtil.CalcErrorCorrection(args[0], int.Parse(args[1]));
       }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, epar.Nthreads};
        }

        protected override int Id => 60;

        protected override string MessagePrefix => "Correcting errors";
    }
}
