/*
 * Assembles second peptide MS/MS data as one task per file over the configured threads.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class SecPepMsmsGenerator : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal SecPepMsmsGenerator(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal SecPepMsmsGenerator()
        {
        }

        public override void Calculation(string[] args)
        {
            // Unlike most sibling steps, the task index comes first and the parameter file second.
            // GetArguments builds them in that same order.
            SecondPeptide.AssembleSecondPeptideMsms(Int32.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id => 28;

        protected override string MessagePrefix => "Assembling second peptide MS/MS";

        protected override string GetComment(int taskIndex)
        {
            // Labels each task with the file name at the same index.
            return epar.Filenames[taskIndex];
        }
    }
}
