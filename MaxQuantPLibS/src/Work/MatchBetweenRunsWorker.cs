/*
 * Runs matching between runs as one task, passing the parameter file, combined folder, info folder
 * and thread count to BetweenRunsMatching.Match.
 */
using MaxQuantPLibS.Matching;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    class MatchBetweenRunsWorker: MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MatchBetweenRunsWorker(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal MatchBetweenRunsWorker()
        {
        }

        public override void Calculation(string[] args)
        {
            BetweenRunsMatching.Match(args[0], args[1], args[2], int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The info folder goes both to the base and into this argument list. The order must
            // match args[0] to args[3] in Calculation.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.InfoFolder, epar.Nthreads };
        }

        protected override int Id
        {
            get { return 10; }
        }

        protected override string MessagePrefix
        {
            get { return "Matching between runs"; }
        }
    }
}
