/*
 * Trains the composition predictor with one task per file on the configured threads, sending the
 * parameter file, combined folder and file index to CompositionPrediction.Train. Its arguments
 * match the prediction dispatcher's exactly; only the library call, Id and label differ.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Work
{
    internal class CompositionPredictionTrain : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal CompositionPredictionTrain(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal CompositionPredictionTrain()
        {
        }

        public override void Calculation(string[] args)
        {
            CompositionPrediction.Train(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, epar.CombinedFolder, taskIndex};
        }

        protected override int Id => 8;

        protected override string MessagePrefix => "Train composition predictor";

        protected override string GetComment(int taskIndex)
        {
            // The task label is the file name at the task's index, so Filenames needs at least
            // Nfiles entries.
            return epar.Filenames[taskIndex];
        }
    }
}
