/*
 * Finishes SP search engine results as one task per file across the configured threads. The three
 * strings Calculation reads must keep the order GetArguments builds: parameter file, combined
 * folder, then the task index, which is parsed back to an int.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class ResultsReaderSpFinish : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderSpFinish(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar unset; Calculation uses only args.
        /// </summary>
        internal ResultsReaderSpFinish()
        {
        }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.FinishSearchEngineResultsSp(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => 58;

        protected override string MessagePrefix => "Finish search engine results (SP)";
    }
}
