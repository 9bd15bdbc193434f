/*
 * Schedules variant extraction as one task per entry in filenames, with the caller choosing the
 * thread count. Each task is given its file name and the parameter file, and the same file name
 * labels the task.
 */
using BaseLibS.Util;
using MaxQuantPLibS.Work;

namespace MaxQuantPLibS.WorkNgs
{
    public class VariantExtraction : MaxQuantWorkDispatcher
    {
        private readonly string paramFile;
        private readonly string[] filenames;

        /// <summary>
        /// filenames is read for its length before the body runs, so a null array throws here.
        /// </summary>
        public VariantExtraction(string paramFile, int nthreads, string[] filenames, string infoFolder, CalculationType calculationType, bool dotNetCore) : base(nthreads, filenames.Length, infoFolder, calculationType, dotNetCore)
        {
            this.filenames = filenames;
            this.paramFile = paramFile;
        }

        internal VariantExtraction()
        {
        }

        public override void Calculation(string[] args)
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { filenames[taskIndex], paramFile };
        }

        protected override int Id => 86;

        protected override string MessagePrefix => "Variant extraction";

        protected override string GetComment(int taskIndex)
        {
            return filenames[taskIndex];
        }
    }
}
