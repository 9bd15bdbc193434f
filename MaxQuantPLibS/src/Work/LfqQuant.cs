/*
 * Runs label-free quantification split into tasks counted by Nthreads. Every task gets the
 * parameter file, combined folder, its own taskIndex, the total Nthreads, lfqInd and
 * isCustomQuant. Calculation parses these back for LfqCalc.Quantify.
 */
using MaxQuantPLibS.Lfq;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class LfqQuant : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int lfqInd;
        private readonly bool isCustomQuant;

        /// <summary>
        /// Passes Nthreads in the position where file-based workers pass Nfiles.
        /// </summary>
        public LfqQuant(ExecutionParams epar, int lfqInd, bool isCustomQuant)
            : base(epar.Nthreads, epar.Nthreads, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
            this.isCustomQuant = isCustomQuant;
        }

        internal LfqQuant()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Each task receives its index together with the total; for example, with Nthreads 4
            // every task gets 4 next to its own index.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex, epar.Nthreads, lfqInd, isCustomQuant };
        }

        public override void Calculation(string[] args)
        {
            LfqCalc.Quantify(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), bool.Parse(args[5]));
        }

        protected override string MessagePrefix
        {
            // Appends " (custom)" for custom quantification, as LfqCollect does.
            get { return "Label-free quantification" + (isCustomQuant ? " (custom)" : ""); }
        }

        protected override int Id
        {
            get { return 59; }
        }
    }
}
