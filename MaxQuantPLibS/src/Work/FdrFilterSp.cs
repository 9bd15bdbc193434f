/*
 * Applies the SP variant of FDR thresholding as one task on one thread, passing the combined
 * folder, parameter file and thread count to AndromedaEnhancement.FdrThresholdingSp. It adds no
 * extra base argument and does not override IsFallbackPosition.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Dependent;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class FdrFilterSp : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public FdrFilterSp(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }
        
        internal FdrFilterSp()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The combined folder comes first and the parameter file second, the reverse of the
            // other FDR steps. Calculation reads them in this same order, so any change must be
            // made on both sides.
            return new object[]
            {
                epar.CombinedFolder,
                epar.ParameterFile,
                epar.Nthreads
            };
        }

        public override void Calculation(string[] args)
        {
            AndromedaEnhancement.FdrThresholdingSp(args[0], args[1], int.Parse(args[2]));
        }

        protected override int Id
        {
            get { return 64; }
        }

        protected override string MessagePrefix
        {
            get { return "Apply FDR (SP)"; }
        }
    }
}
