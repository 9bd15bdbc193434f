/*
 * Combines second peptide files in a single task on one thread, passing the configured thread
 * count on to SecondPeptide.SecpepWriteCombinedFiles. Arguments go as combined folder, parameter
 * file and thread count. Calculation reads them back in that order, parsing the count.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class SecpepCombineFiles : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public SecpepCombineFiles(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal SecpepCombineFiles()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(string[] args)
        {
            SecondPeptide.SecpepWriteCombinedFiles(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override string MessagePrefix => "Combining second peptide files";

        protected override int Id => 45;
    }
}
