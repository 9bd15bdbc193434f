/*
 * Runs retention time alignment as a single task on a single thread. The configured thread count
 * is passed on as the second argument instead, so any parallelism happens inside
 * RetentionTimeAlignment.Align.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Matching;

namespace MaxQuantPLibS.Work
{
    internal class RtAlign : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal RtAlign(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal RtAlign()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(string[] args)
        {
            RetentionTimeAlignment.Align(args[0], Int32.Parse(args[1]));
        }

        protected override int Id => 29;

        protected override string MessagePrefix => "Retention time alignment";

        protected override string GetComment(int taskIndex)
        {
            // With one task, taskIndex is 0 and the comment shows the first file name.
            return epar.Filenames[taskIndex];
        }
    }
}
