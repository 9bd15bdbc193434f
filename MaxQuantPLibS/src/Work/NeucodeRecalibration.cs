/*
 * Runs NeuCode recalibration as one task per input file. Each task passes the parameter file and
 * its index to NeucodeRecalibrate.Recalibrate and is labelled with that file's name.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Neucode;

namespace MaxQuantPLibS.Work
{
    internal class NeucodeRecalibration : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal NeucodeRecalibration(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal NeucodeRecalibration() { }

        /// <summary>
        /// Depends only on args, so it works even when epar is null after the parameterless
        /// constructor; args[1] is the task index.
        /// </summary>
        public override void Calculation(string[] args)
        {
            NeucodeRecalibrate.Recalibrate(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskNeucodeRecalibration;

        protected override string MessagePrefix => "NeuCode recalibration";

        /// <summary>
        /// taskIndex must be below the length of epar.Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
