/*
 * Computes deuterium content per task index. Each task sends its index first and the parameter
 * file second, and Calculation parses them for IsotopeCalculations.CalcDeuteriumContent.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class IsotopeCalc : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Uses Nthreads and Nfiles as the base counts.
        /// </summary>
        public IsotopeCalc(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal IsotopeCalc()
        {
        }

        public override void Calculation(string[] args)
        {
            IsotopeCalculations.CalcDeuteriumContent(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index precedes the file here, the reverse of the order used by the
            // identification filters.
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 91; }
        }

        protected override string MessagePrefix
        {
            get { return "Isotope calculations"; }
        }
    }
}
