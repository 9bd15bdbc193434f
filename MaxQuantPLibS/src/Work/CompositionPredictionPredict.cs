/*
 * Predicts compositions with one task per file on the configured threads. Each task passes the
 * parameter file, combined folder and file index to CompositionPrediction.Predict, and GetComment
 * labels the task with its file name.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Work
{
    internal class CompositionPredictionPredict : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal CompositionPredictionPredict(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal CompositionPredictionPredict()
        {
        }

        public override void Calculation(string[] args)
        {
            CompositionPrediction.Predict(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, epar.CombinedFolder, taskIndex};
        }

        protected override int Id => 9;

        protected override string MessagePrefix => "Predict compositions";

        protected override string GetComment(int taskIndex)
        {
            // epar.Filenames is indexed directly, so it must hold an entry for every task index up
            // to Nfiles - 1; otherwise an out-of-range exception follows.
            return epar.Filenames[taskIndex];
        }
    }
}
