/*
 * Assembles unidentified peptides as one task per file over the configured threads, and overrides
 * IsFallbackPosition to false. Arguments are the combined folder, parameter file and task index,
 * the reverse of the parameter-file-first order in the results readers. Calculation reads them in
 * that order.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.ProteinTasks;

namespace MaxQuantPLibS.Work
{
    internal class UPeptideAssembler : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public UPeptideAssembler(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal UPeptideAssembler()
        {
        }

        public override bool IsFallbackPosition => false;

        public override void Calculation(string[] args)
        {
            ProteinAssembly.ProcessUPeptidesX(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.CombinedFolder, epar.ParameterFile, taskIndex};
        }

        protected override int Id => 72;

        protected override string MessagePrefix => "Assembling unidentified peptides";
    }
}
