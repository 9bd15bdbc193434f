/*
 * Finishes reading search engine results for DIA as step number 94. The dispatching side builds it
 * with ExecutionParams and uses GetArguments to pack the arguments for each task, while the task
 * process builds it without arguments and runs Calculation only on the strings it receives.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class ResultsReaderDiaFinish : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal ResultsReaderDiaFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// This is the constructor GetWorker uses. It leaves epar null and chains to
        /// MaxQuantWorkDispatcher(), which passes zero threads, zero tasks and an empty info
        /// folder, so only Calculation may run on this instance.
        /// </summary>
        internal ResultsReaderDiaFinish() { }

        public override void Calculation(string[] args)
        {
            // Arguments are parameter file, combined folder and task index, matching GetArguments.
            ReadAndromedaResults.FinishSearchEngineResultsDia(args[0], args[1], int.Parse(args[2]));
        }

        /// <summary>
        /// This reads epar, so it works only on an instance built with ExecutionParams.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskFinishReadingResultsDia;

        protected override string MessagePrefix => "Finish search engine results (DIA)";

        public override bool IsFallbackPosition => false;
    }
}
