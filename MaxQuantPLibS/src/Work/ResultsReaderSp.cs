/*
 * Reads the SP search engine results as one task per file over the configured threads. Calculation
 * takes the strings in GetArguments order (parameter file, combined folder, task index) and parses
 * the index back to an int.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class ResultsReaderSp : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderSp(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ResultsReaderSp()
        {
        }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadSearchEngineResultsSpTask(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => 38;

        protected override string MessagePrefix => "Reading search engine results (SP)";

        protected override string GetComment(int taskIndex)
        {
            // The task index doubles as a file index, so Filenames must have at least Nfiles
            // entries.
            return epar.Filenames[taskIndex];
        }
    }
}
