/*
 * Applies crosslink FDR thresholding as one task on one thread through
 * AndromedaEnhancementXl2.FdrThresholding, using the parameter file, thread count and combined
 * folder.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Dependent;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class FdrFilterXl : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public FdrFilterXl(ExecutionParams epar) : base(1, 1, epar.InfoFolder,
            epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }
        
        internal FdrFilterXl()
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
            // The order is path, then thread count parsed with int.Parse, then folder, matching
            // GetArguments.
            AndromedaEnhancementXl2.FdrThresholding(args[0], int.Parse(args[1]), args[2]);
        }

        /// <summary>
        /// IsFallbackPosition is forced to false, as in the other non-SP FDR steps.
        /// </summary>
        public override bool IsFallbackPosition
        {
            get { return false; }
        }

        protected override int Id
        {
            get { return 90; }
        }

        protected override string MessagePrefix
        {
            get { return "Applying FDR (crosslink)"; }
        }
    }
}
