/*
 * Applies FDR thresholding as one task on one thread through AndromedaEnhancement.FdrThresholding,
 * passing the parameter file, thread count and combined folder.
 */
using MaxQuantPLibS.Search;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Dependent;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class FdrFilter : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Besides the single thread and task, the configured thread count is passed again as a
        /// sixth base argument.
        /// </summary>
        public FdrFilter(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.Nthreads)
        {
            this.epar = epar;
        }
        
        internal FdrFilter()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]
            {
                epar.ParameterFile,
                epar.Nthreads,
                epar.CombinedFolder
            };
        }

        public override void Calculation(string[] args)
        {
            // The parsing order mirrors GetArguments: args[1] is the thread count and args[2] is
            // the combined folder.
            AndromedaEnhancement.FdrThresholding(args[0], int.Parse(args[1]), args[2]);
        }

        /// <summary>
        /// Overrides the inherited IsFallbackPosition with a constant false.
        /// </summary>
        public override bool IsFallbackPosition
        {
            get { return false; }
        }

        protected override int Id
        {
            get { return 63; }
        }

        protected override string MessagePrefix
        {
            get { return "Applying FDR"; }
        }
    }
}
