/*
 * Filters crosslink identifications per task index. The parameter file and task index go out
 * through GetArguments and are parsed in Calculation for MaxQuantTasks.FilterIdentificationsXl.
 */
using MaxQuantPLibS.Basic;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class IdentificationFilterXl : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Uses Nthreads and Nfiles as the base counts, like the other identification filters.
        /// </summary>
        internal IdentificationFilterXl(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal IdentificationFilterXl()
        {
        }

        public override void Calculation(string[] args)
        {
            MaxQuantTasks.FilterIdentificationsXl(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Keep this order in step with args[0] and args[1] in Calculation.
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 89; }
        }

        protected override string MessagePrefix
        {
            get { return "Filter identifications (crosslinks)"; }
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }
    }
}
