/*
 * Detects features with one task per file on the configured threads. Each task calls
 * FeatureDetectionUtil.DetectFeatures with the parameter file and its file index, and GetComment
 * labels the task with the file name at that index.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class FeatureDetection : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FeatureDetection(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal FeatureDetection()
        {
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionUtil.DetectFeatures(args[0], int.Parse(args[1]));
       }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, taskIndex};
        }

        protected override int Id => 0;

        protected override string MessagePrefix => "Feature detection";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
