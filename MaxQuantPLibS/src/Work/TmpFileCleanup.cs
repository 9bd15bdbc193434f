/*
 * Cleans up the temporary folder as one task per file across the configured threads. GetArguments
 * sends the parameter file and the task index. Calculation parses the index back to an int before
 * calling FeatureDetectionUtil.CleanupTmpFolder.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Work
{
    internal class TmpFileCleanup : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal TmpFileCleanup(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal TmpFileCleanup()
        {
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionUtil.CleanupTmpFolder(args[0], Int32.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => 7;

        protected override string MessagePrefix => "Tmp folder cleanup";

        protected override string GetComment(int taskIndex)
        {
            // The task index is used as a file index, so each task is labeled with its file name.
            return epar.Filenames[taskIndex];
        }
    }
}
