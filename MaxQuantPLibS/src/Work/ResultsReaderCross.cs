/*
 * Reads crosslink search engine results with one task per input file. Each task passes the
 * parameter file, the combined folder and its index to
 * ReadAndromedaResultsCross.ReadSearchEngineResultsCrossTask and is labelled with that file's
 * name.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class ResultsReaderCross : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal ResultsReaderCross(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ResultsReaderCross() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResultsCross.ReadSearchEngineResultsCrossTask(args[0], args[1], int.Parse(args[2]));
        }

        /// <summary>
        /// The order is parameter file, combined folder and index; args[2] is parsed back to an
        /// int.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        /// <summary>
        /// Id 81; ResultsReaderCrossFinish, with 82, uses the next id in the chain.
        /// </summary>
        protected override int Id => taskResultReaderCross;

        protected override string MessagePrefix => "Reading crosslink search engine results";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
