/*
 * Detects TIMS features with one task per file. The dispatcher uses a single thread and forwards
 * the configured thread count and the info folder to FeatureDetectionTimsUtil.DetectFeatures as
 * arguments.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class FeatureDetectionTims : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// The base thread count is the literal 1, while epar.Nthreads travels in the argument list
        /// instead.
        /// </summary>
        internal FeatureDetectionTims(ExecutionParams epar) : base(1, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal FeatureDetectionTims()
        {
        }

        public override void Calculation(string[] args)
        {
            // args[1] is the file index, args[2] the thread count and args[3] the info folder, in
            // the order GetArguments builds them.
            FeatureDetectionTimsUtil.DetectFeatures(args[0], int.Parse(args[1]), int.Parse(args[2]),args[3]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex, epar.Nthreads, epar.InfoFolder};
        }

        protected override int Id => 1;

        protected override string MessagePrefix => "Feature detection TIMS";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
