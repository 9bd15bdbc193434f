/*
 * Runs Avalon quantification as a single task on one thread, passing the parameter file and
 * combined folder from the execution parameters to Avalon.Quantify. GetArguments builds the values
 * and Calculation reads them back by position, so both must keep the same order.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Lfq;

namespace MaxQuantPLibS.Work
{
    public class AvalonWorker : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal AvalonWorker(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// This constructor leaves epar null, so on such an instance only Calculation, which reads
        /// nothing but args, can run.
        /// </summary>
        internal AvalonWorker()
        {
        }

        public override void Calculation(string[] args)
        {
            Avalon.Quantify(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {epar.ParameterFile, epar.CombinedFolder, false};
        }

        protected override int Id => 52;

        protected override string MessagePrefix => "AVALON";
    }
}
