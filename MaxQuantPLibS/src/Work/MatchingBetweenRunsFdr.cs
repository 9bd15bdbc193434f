/*
 * Runs the false-discovery-rate step of matching between runs as one task per input file, with
 * epar.Nfiles tasks spread over epar.Nthreads threads. Each task calls
 * BetweenRunsMatchingFdr.Calculate with the combined folder, the parameter file and its own index.
 * GetComment labels the task with that file's name.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Matching;

namespace MaxQuantPLibS.Work
{
    internal class MatchingBetweenRunsFdr : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public MatchingBetweenRunsFdr(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder,
            epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal MatchingBetweenRunsFdr() { }

        /// <summary>
        /// The positions line up with Calculation: 0 is the combined folder, 1 is the parameter
        /// file and 2 is the task index, which Calculation parses back to an int.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        /// <summary>
        /// Reads only args and never epar, so it also runs on an instance made by the parameterless
        /// constructor, where epar stays null.
        /// </summary>
        public override void Calculation(string[] args)
        {
            BetweenRunsMatchingFdr.Calculate(args[0], args[1], int.Parse(args[2]));
        }

        protected override string MessagePrefix => "FDR for matching between runs";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }

        protected override int Id => taskBetweenRunsMatchFdr;

    }
}
