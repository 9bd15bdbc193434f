/*
 * Runs library matching in one task, giving LibraryMatch.MatchFile the parameter file and the
 * thread count.
 */
using MaxQuantPLibS.Matching;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    public class LibraryFileMatch : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public LibraryFileMatch(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal LibraryFileMatch()
        {
        }

        public override void Calculation(string[] args)
        {
            LibraryMatch.MatchFile(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The base count is 1, and the thread count reaches MatchFile only as this argument.
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id
        {
            get { return 77; }
        }

        protected override string MessagePrefix
        {
            get { return "Match2"; }
        }
    }
}
