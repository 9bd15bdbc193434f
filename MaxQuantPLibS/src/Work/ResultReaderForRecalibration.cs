/*
 * Reads search results for recalibration. Its task count is the thread count, not the file count,
 * and each task receives the combined folder, the parameter file, its index and the total thread
 * count.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class ResultReaderForRecalibration : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        /// <summary>
        /// Both counts are epar.Nthreads: with 8 threads there are tasks 0 to 7, and each task is
        /// told that 8 tasks exist.
        /// </summary>
        internal ResultReaderForRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nthreads, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ResultReaderForRecalibration() { }

        public override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadResultsForCalibration(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Positions 2 and 3 are the index and the total, which Calculation parses as ints.
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex, epar.Nthreads };
        }

        /// <summary>
        /// Uses taskDistributeResults (16), not one of the taskResultReader ids.
        /// </summary>
        protected override int Id => taskDistributeResults;

        protected override string MessagePrefix => "Read search results for recalibration";
    }
}
