/*
 * Runs iBAQ quantification as one task, sending the parameter file and the combined folder to
 * AbsQuant.Quantify.
 */
using MaxQuantPLibS.Lfq;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class IbaqWorker : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IbaqWorker(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal IbaqWorker()
        {
        }

        public override void Calculation(string[] args)
        {
            AbsQuant.Quantify(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The parameter file comes first here, the reverse of the folder-first order used by
            // FinishTable, and Calculation passes them on in this order.
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }

        protected override int Id
        {
            get { return 50; }
        }

        protected override string MessagePrefix
        {
            get { return "iBAQ"; }
        }
    }
}
