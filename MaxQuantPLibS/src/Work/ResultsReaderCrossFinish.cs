using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    /// <summary>
    /// Finishes reading crosslink search results with one task per input file. Each task passes the
    /// parameter file, the combined folder and its index to
    /// ReadAndromedaResultsCross.FinishSearchEngineResultsCross; unlike the reading step, it has no
    /// per-file comment.
    /// </summary>
    internal class ResultsReaderCrossFinish : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal ResultsReaderCrossFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ResultsReaderCrossFinish() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResultsCross.FinishSearchEngineResultsCross(args[0], args[1], int.Parse(args[2]));
        }

        /// <summary>
        /// Same argument layout as ResultsReaderCross: parameter file, combined folder and task
        /// index.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskFinishReadingResultsCross;

        protected override string MessagePrefix => "Finish crosslink search engine results";

        /// <summary>
        /// Returns false explicitly, as ProteinAssembler does, while PrepareProteinAssembly returns
        /// true.
        /// </summary>
        public override bool IsFallbackPosition => false;
    }
}
