/*
 * Clusters TIMS features with one task per file on the configured threads. Each task calls
 * FeatureDetectionTimsUtil.ClusterFeatures with the parameter file and its file index.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class FeatureClusteringTims : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FeatureClusteringTims(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal FeatureClusteringTims()
        {
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionTimsUtil.ClusterFeatures(args[0], int.Parse(args[1]));
       }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, taskIndex};
        }

        protected override int Id => 4;

        protected override string MessagePrefix => "Cluster features TIMS";

        protected override string GetComment(int taskIndex)
        {
            // The label is the task's file name, so every index below Nfiles must exist in
            // Filenames.
            return epar.Filenames[taskIndex];
        }
    }
}
