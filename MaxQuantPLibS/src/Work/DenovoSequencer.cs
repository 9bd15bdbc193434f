/*
 * Runs de novo sequencing with one task per file on the configured threads. Each task sends its
 * index, a constant 1, the parameter file, the info folder, the calculation type and the .NET Core
 * flag.
 */
using System;
using MaxQuantPLibS.Denovo;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DenovoSequencer : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DenovoSequencer(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DenovoSequencer()
        {
        }

        public override void Calculation(string[] args)
        {
            // Calculation restores these values in order with int.Parse, Enum.Parse and
            // bool.Parse.
            DenovoSequencing.Go(int.Parse(args[0]), int.Parse(args[1]), args[2], args[3], (BaseLibS.Util.CalculationType) Enum.Parse(typeof(BaseLibS.Util.CalculationType), args[4]), bool.Parse(args[5]));
       }

        protected override object[] GetArguments(int taskIndex)
        {
            // The second value is always the literal 1; only the first value varies between tasks.
            return new object[] {taskIndex, 1, epar.ParameterFile, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore};
        }

        protected override int Id => 13;

        protected override string MessagePrefix => "De-novo sequencing ";
    }
}
