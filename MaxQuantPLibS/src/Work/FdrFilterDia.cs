/*
 * Applies FDR thresholding to DIA results as a single task on one thread through
 * AndromedaEnhancementDia.FdrThresholding. The arguments are the parameter file, thread count and
 * combined folder.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Dia;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class FdrFilterDia : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public FdrFilterDia(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.Nthreads)
        {
            this.epar = epar;
        }
        
        internal FdrFilterDia()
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
            // args[1] must be the integer thread count, because int.Parse throws on anything else.
            AndromedaEnhancementDia.FdrThresholding(args[0], int.Parse(args[1]), args[2]);
        }

        /// <summary>
        /// Reports false in place of the inherited IsFallbackPosition value.
        /// </summary>
        public override bool IsFallbackPosition
        {
            get { return false; }
        }

        protected override int Id
        {
            get { return 93; }
        }

        protected override string MessagePrefix
        {
            get { return "Applying FDR for DIA"; }
        }
    }
}
