/*
 * Filters MS/MS identifications with one task per index. Each task receives the parameter file,
 * its own taskIndex and the isTims flag, which Calculation parses back and passes to
 * MaxQuantTasks.FilterIdentifications.
 */
using MaxQuantPLibS.Basic;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class IdentificationFilter : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        /// <summary>
        /// Sent as text and recovered with bool.Parse, so it round-trips as True or False.
        /// </summary>
        private readonly bool isTims;

        internal IdentificationFilter(ExecutionParams epar, bool isTims)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
            this.isTims = isTims;
        }

        internal IdentificationFilter()
        {
        }

        public override void Calculation(string[] args)
        {
            MaxQuantTasks.FilterIdentifications(args[0], int.Parse(args[1]), bool.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order fixes the indices in Calculation: file, then index, then flag.
            return new object[] { epar.ParameterFile, taskIndex, isTims};
        }

        protected override int Id
        {
            get { return 40; }
        }

        protected override string MessagePrefix
        {
            get { return "Filter identifications (MS/MS)"; }
        }

        public override bool IsFallbackPosition
        {
            get { return false; }
        }
    }
}
