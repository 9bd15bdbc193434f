/*
 * Runs MsmsConnection.ConnectMsms once per input file, giving it the parameter file and the task
 * index, with epar.Nfiles tasks on epar.Nthreads threads. This dispatcher has no GetComment
 * override.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class MsmsConnector : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public MsmsConnector(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder,
            epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal MsmsConnector() { }

        /// <summary>
        /// args[1] is the task index that GetArguments puts second; it is parsed back to an int.
        /// </summary>
        public override void Calculation(string[] args)
        {
            MsmsConnection.ConnectMsms(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskConnectMsms;

        protected override string MessagePrefix => "Connecting ms/ms";
    }
}
