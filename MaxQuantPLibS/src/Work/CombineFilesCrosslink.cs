/*
 * Writes the combined apl files for the crosslink search as a single task on one thread. It hands
 * the parameter file, combined folder and configured thread count to
 * MsmsFileWritingCross.WriteCombinedFilesCrosslink.
 */
using MaxQuantPLibS.Search;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class CombineFilesCrosslink : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        public CombineFilesCrosslink(ExecutionParams epar) : base(1, 1, epar.InfoFolder,
            epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal CombineFilesCrosslink()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, epar.CombinedFolder, epar.Nthreads};
        }

        public override void Calculation(string[] args)
        {
            // args[2] is the thread count in text form; int.Parse throws FormatException if it is
            // not an integer.
            MsmsFileWritingCross.WriteCombinedFilesCrosslink(args[0], args[1], int.Parse(args[2]));
        }

        protected override string MessagePrefix => "Combining apl files for crosslink search";

        protected override int Id => 79;
    }
}
