/*
 * Tests input files with one task per file. Each task passes its index and the parameter file to
 * MaxQuantTasks.TestFile and is labelled with that file's name.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;

namespace MaxQuantPLibS.Work
{
    internal class RawFileTester : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal RawFileTester(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal RawFileTester() { }

        public override void Calculation(string[] args)
        {
            MaxQuantTasks.TestFile(int.Parse(args[0]), args[1]);
        }

        /// <summary>
        /// The index comes first here, which is why Calculation parses args[0] as an int and reads
        /// args[1] as a string.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id => taskFileTester;

        protected override string MessagePrefix => "Testing files";

        /// <summary>
        /// taskIndex must be below the length of epar.Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
