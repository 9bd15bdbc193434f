/*
 * Performs first-search mass recalibration per task, sending taskIndex, the combined folder and
 * the parameter file, in that order, to Recalibration.FirstSearchRecalibration.
 */
using MaxQuantPLibS.Matching;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class MassRecalibration : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MassRecalibration(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder,
            epar.CalculationType, epar.UseDotNetCore)
        { this.epar = epar; }

        /// <summary>
        /// epar is not set here, so GetArguments would throw; only Calculation is usable.
        /// </summary>
        internal MassRecalibration() {}

        public override void Calculation(string[] args)
        {
            Recalibration.FirstSearchRecalibration(int.Parse(args[0]), args[1], args[2]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order must match args[0] to args[2] in Calculation.
            return new object[] { taskIndex, epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 20; }
        }

        protected override string MessagePrefix
        {
            get { return "Mass recalibration"; }
        }
    }
}
