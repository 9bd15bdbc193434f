/*
 * Detects features in one TIMS file by splitting its ion mobility range into steps. There is one
 * task per step on nthreads threads, and each task calls FeatureDetectionTimsUtil.DetectFeatures2
 * with the parameter file, the file index and the step index.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    public class FeatureDetectionTims2 : MaxQuantWorkDispatcher
    {
        private readonly string parameterFile;
        private readonly int fileIndex;

        /// <summary>
        /// The task count is the rounded-up ratio (numIms + imsStep - 1) / imsStep. For example,
        /// 100 and 30 give 129 / 30 = 4. An imsStep of zero throws DivideByZeroException.
        /// </summary>
        internal FeatureDetectionTims2(string parameterFile, string infoFolder, BaseLibS.Util.CalculationType calculationType, bool useDotNet, int nthreads, int numIms, int imsStep, int fileIndex) : base(nthreads, (numIms + imsStep - 1) / imsStep, infoFolder, calculationType, useDotNet)
        {
            this.parameterFile = parameterFile;
            this.fileIndex = fileIndex;
        }

        public FeatureDetectionTims2()
        {
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionTimsUtil.DetectFeatures2(args[0], int.Parse(args[1]), int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { parameterFile, fileIndex, taskIndex};
        }

        protected override int Id => 2;

        protected override string MessagePrefix => "Feature detection TIMS (" + fileIndex + ")";

        protected override string GetComment(int taskIndex)
        {
            // Task labels are one-based: task 0 shows as "1".
            return "" + (taskIndex + 1);
        }
    }
}
