/*
 * Computes label-free normalization coefficients for one lfqInd in a single task, passing the
 * parameter file, combined folder, Nthreads and lfqInd to LfqCalc.CalcNormCoeffs.
 */
using MaxQuantPLibS.Lfq;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class LfqNorm : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int lfqInd;

        /// <summary>
        /// The base counts are 1 and 1, while Nthreads is still forwarded as a plain argument to
        /// the calculation.
        /// </summary>
        public LfqNorm(ExecutionParams epar, int lfqInd)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
        }

        internal LfqNorm()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.Nthreads, lfqInd };
        }

        public override void Calculation(string[] args)
        {
            // args[2] is the thread count and args[3] the LFQ index; both parse as int, so a
            // swapped order would go unnoticed.
            LfqCalc.CalcNormCoeffs(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override string MessagePrefix
        {
            get { return "Label-free normalization"; }
        }

        protected override int Id
        {
            get { return 57; }
        }
    }
}
