/*
 * Runs NeuCode quantification as one task per input file. Each task passes the parameter file and
 * its own index to NeucodeQuant.Quantify, and GetComment labels it with the file name.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Neucode;

namespace MaxQuantPLibS.Work
{
    internal class NeucodeQuantification : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal NeucodeQuantification(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal NeucodeQuantification() { }

        /// <summary>
        /// Depends only on args, so it works even when epar is null after the parameterless
        /// constructor; args[1] is the task index.
        /// </summary>
        public override void Calculation(string[] args)
        {
            NeucodeQuant.Quantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskNeucodeQuantification;

        protected override string MessagePrefix => "NeuCode quantification";

        /// <summary>
        /// taskIndex must be below the length of epar.Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
