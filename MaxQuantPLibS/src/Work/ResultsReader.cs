/*
 * Reads search engine results with one task per input file. Each task passes the parameter file,
 * the combined folder and its index to ReadAndromedaResults.ReadSearchEngineResultsNormalTask and
 * is labelled with that file's name.
 */
using System;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class ResultsReader : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Math.Min caps the threads at 64: Nthreads 128 gives 64. The task count stays Nfiles.
        /// </summary>
        internal ResultsReader(ExecutionParams epar)
            : base(Math.Min(epar.Nthreads, 64), epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ResultsReader() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadSearchEngineResultsNormalTask(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The parameter file comes before the combined folder, the reverse of
            // MatchingBetweenRunsFdr; Calculation reads them in this order.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }
       
        protected override int Id => taskResultReader;

        protected override string MessagePrefix => "Reading search engine results";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
