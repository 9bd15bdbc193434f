/*
 * Precalculates masses per task index, passing the parameter file and the index to
 * FeatureDetectionUtil.PrecalcMasses. Each task is labeled with the matching entry of
 * epar.Filenames.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class MassCalculator : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public MassCalculator(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType,
            epar.UseDotNetCore) { this.epar = epar; }

        internal MassCalculator() {}

        protected override object[] GetArguments(int taskIndex)
        {
            // The index is parsed back with int.Parse as args[1].
            return new object[] { epar.ParameterFile, taskIndex };
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionUtil.PrecalcMasses(args[0], int.Parse(args[1]));
        }

        protected override string MessagePrefix
        {
            get { return "Calculating masses"; }
        }

        protected override int Id
        {
            get { return 19; }
        }

        protected override string GetComment(int taskIndex)
        {
            // taskIndex indexes Filenames directly, so the task count set by Nfiles must not
            // exceed the length of that array.
            return epar.Filenames[taskIndex];
        }
    }
}
