/*
 * Runs the slice-matching pass for one TIMS file. It uses one task fewer than the rounded-up
 * number of ion mobility steps, and each task calls FeatureDetectionTimsUtil.MatchSlices with the
 * parameter file, the file index and its task index.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    public class FeatureDetectionTimsMatchSlices : MaxQuantWorkDispatcher
    {
        private readonly string parameterFile;
        private readonly int fileIndex;

        internal FeatureDetectionTimsMatchSlices(string parameterFile, string infoFolder, 
            int nthreads, int numIms, int imsStep, int fileIndex, BaseLibS.Util.CalculationType calculationType, bool dotNetCore) 
            : base(nthreads, (numIms + imsStep - 1) / imsStep - 1, infoFolder, calculationType, dotNetCore)
        {
            this.parameterFile = parameterFile;
            this.fileIndex = fileIndex;
        }

        public FeatureDetectionTimsMatchSlices()
        {
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionTimsUtil.MatchSlices(args[0], int.Parse(args[1]), int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { parameterFile, fileIndex, taskIndex};
        }

        protected override int Id => 3;

        protected override string MessagePrefix => "Feature detection match slices";

        protected override string GetComment(int taskIndex)
        {
            // Labels here are the zero-based task index, unlike the one-based labels of
            // FeatureDetectionTims2.
            return "" + taskIndex;
        }
    }
}
