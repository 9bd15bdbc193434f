/*
 * Assembles proteins with one task per input file. Each task calls
 * ProteinAssembly.ProcessPeptidesX with the combined folder, the parameter file and its index.
 */
using System;
using MaxQuantLibS.Base;
using MaxQuantPLibS.ProteinTasks;

namespace MaxQuantPLibS.Work
{
    internal class ProteinAssembler : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Math.Min caps the dispatcher's threads at 60: Nthreads 96 gives 60 and Nthreads 8 stays
        /// 8. The task count is still Nfiles.
        /// </summary>
        public ProteinAssembler(ExecutionParams epar)
            : base(Math.Min(epar.Nthreads, 60), epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ProteinAssembler() { }

        public override bool IsFallbackPosition => false;

        public override void Calculation(string[] args)
        {
            ProteinAssembly.ProcessPeptidesX(args[0], args[1], int.Parse(args[2]));
        }

        /// <summary>
        /// args[2] carries taskIndex, which Calculation parses back to an int.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskProteinAssembly;

        protected override string MessagePrefix => "Assembling proteins";
    }
}
