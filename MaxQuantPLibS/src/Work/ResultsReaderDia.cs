/*
 * Reads DIA search engine results with one task per input file. Each task passes the parameter
 * file, the combined folder and its index to ReadAndromedaResults.ReadSearchEngineResultsDiaTask
 * and is labelled with that file's name.
 */
using System;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    /// <summary>
    /// The class is public, but both constructors are internal, so only this assembly can create
    /// it.
    /// </summary>
    public class ResultsReaderDia : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal ResultsReaderDia(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ResultsReaderDia() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadSearchEngineResultsDiaTask(args[0], args[1], Int32.Parse(args[2]));
        }

        /// <summary>
        /// args[2] is the task index, which Calculation parses with Int32.Parse.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskResultReaderDia;

        protected override string MessagePrefix => "Reading search engine results (DIA)";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
