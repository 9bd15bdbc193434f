/*
 * Computes Top 3 quantification in one task on one thread. Both arguments are plain strings, the
 * parameter file and then the combined folder. Calculation passes them to AbsQuant.QuantifyTop3
 * unparsed, in that order.
 */
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Lfq;

namespace MaxQuantPLibS.Work
{
    internal class Top3Worker : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal Top3Worker(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar unset; Calculation uses only args.
        /// </summary>
        internal Top3Worker()
        {
        }

        public override void Calculation(string[] args)
        {
            AbsQuant.QuantifyTop3(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }

        protected override int Id => 51;

        protected override string MessagePrefix => "Top 3";
    }
}
