/*
 * Re-quantifies features with one task per input file. Each task passes the parameter file and its
 * index to ReQuantification.ReQuantify and is labelled with that file's name.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Work
{
    internal class ReQuantifier : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal ReQuantifier(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ReQuantifier() { }


        /// <summary>
        /// Reads only args, so a null epar from the parameterless constructor does not matter here;
        /// args[1] is the index.
        /// </summary>
        public override void Calculation(string[] args)
        {
            ReQuantification.ReQuantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskRequantification;

        protected override string MessagePrefix => "Re-quantification";

        /// <summary>
        /// Indexes epar.Filenames directly, so Filenames needs at least Nfiles entries.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
