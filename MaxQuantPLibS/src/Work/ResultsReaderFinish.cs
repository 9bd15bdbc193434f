/*
 * Runs the finishing step for search engine results as one task per file, spread over the
 * configured thread count. GetArguments packs the parameter file, combined folder and task index.
 * Calculation receives them as strings in that order and parses the index back.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class ResultsReaderFinish : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderFinish(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar unset; Calculation reads only its args.
        /// </summary>
        internal ResultsReaderFinish()
        {
        }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.FinishSearchEngineResultsNormal(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => 54;

        protected override string MessagePrefix => "Finish search engine results";

        public override bool IsFallbackPosition => false;
    }
}
