/*
 * Runs the label-free collect step for one quantification index in a single task. GetArguments
 * packs the parameter file, combined folder, thread count, lfqInd and isCustomQuant, and
 * Calculation parses them in the same order for LfqCalc.Collect.
 */
using MaxQuantPLibS.Lfq;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class LfqCollect : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        /// <summary>
        /// lfqInd and isCustomQuant are fixed per instance, so each LFQ index or custom run needs
        /// its own dispatcher.
        /// </summary>
        private readonly int lfqInd;
        private readonly bool isCustomQuant;

        public LfqCollect(ExecutionParams epar, int lfqInd, bool isCustomQuant)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
            this.isCustomQuant = isCustomQuant;
        }

        internal LfqCollect()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.Nthreads, lfqInd, isCustomQuant };
        }

        public override void Calculation(string[] args)
        {
            // args[2] and args[3] both parse as int, so swapping Nthreads and lfqInd in
            // GetArguments would not raise an error.
            LfqCalc.Collect(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), bool.Parse(args[4]));
        }

        protected override string MessagePrefix
        {
            // Adds " (custom)" when isCustomQuant is true.
            get { return "Label-free collect" + (isCustomQuant ? " (custom)" : ""); }
        }

        protected override int Id
        {
            get { return 55; }
        }
    }
}
