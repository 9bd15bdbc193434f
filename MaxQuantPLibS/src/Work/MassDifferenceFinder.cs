/*
 * Runs the mass difference search per task index. Each task passes its index and then the
 * parameter file to MassDifferenceSearch.FindDifferences.
 */
using MaxQuantPLibS.MassDiff;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class MassDifferenceFinder: MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Uses Nthreads and Nfiles as the base counts.
        /// </summary>
        public MassDifferenceFinder(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal MassDifferenceFinder()
        {
        }

        public override void Calculation(string[] args)
        {
            MassDifferenceSearch.FindDifferences(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index is first here; Calculation parses args[0] as int.
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 68; }
        }

        protected override string MessagePrefix
        {
            get { return "Mass difference search"; }
        }
    }
}
