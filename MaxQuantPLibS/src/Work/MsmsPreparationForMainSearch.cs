/*
 * Prepares MS/MS data for the main search with one task per input file. Each task calls
 * MsmsFileWriting.PrepareMsmsMainSearch with its index and the parameter file, and is labelled
 * with that file's name.
 */
using System;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class MsmsPreparationForMainSearch : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MsmsPreparationForMainSearch(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal MsmsPreparationForMainSearch() { }


        public override void Calculation(string[] args)
        {
            MsmsFileWriting.PrepareMsmsMainSearch(Int32.Parse(args[0]), args[1]);
        }

        /// <summary>
        /// The task index comes first and the parameter file second, the reverse of most
        /// dispatchers here. Calculation parses args[0] as the index, so both methods must change
        /// together.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, this.epar.ParameterFile };
        }

        protected override int Id => taskMsmsPreparation;

        protected override string MessagePrefix => "MS/MS preparation for main search";

        /// <summary>
        /// Indexes epar.Filenames directly, so Filenames needs at least Nfiles entries or the
        /// lookup throws.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
