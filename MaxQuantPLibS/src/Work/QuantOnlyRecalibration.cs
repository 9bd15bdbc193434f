/*
 * Runs quantification-only processing as one task per input file. Each task passes the parameter
 * file and its index to QuantificationOnly.QuantOnly and is labelled with that file's name.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Matching;

namespace MaxQuantPLibS.Work
{
    internal class QuantOnlyRecalibration : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public QuantOnlyRecalibration(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal QuantOnlyRecalibration() { }

        /// <summary>
        /// Indexes epar.Filenames directly, so Filenames needs at least Nfiles entries.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }

        /// <summary>
        /// Works only from args; args[1] is the task index, parsed back to an int.
        /// </summary>
        public override void Calculation(string[] args)
        {
            QuantificationOnly.QuantOnly(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskQuantOnly;

        protected override string MessagePrefix => "Quantification-only";
    }
}
