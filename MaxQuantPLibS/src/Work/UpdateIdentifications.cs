/*
 * Updates identifications as one task per file over the configured threads. GetArguments builds
 * the combined folder, parameter file and task index. Calculation parses the third string back to
 * an int and calls ProteinAssembly.UpdateIdentifications with the same order.
 */
using System;
using MaxQuantLibS.Base;
using MaxQuantPLibS.ProteinTasks;
using BaseLibS.Util;

namespace MaxQuantPLibS.Work
{
    internal class UpdateIdentifications : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public UpdateIdentifications(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar unset; Calculation relies on args alone.
        /// </summary>
        internal UpdateIdentifications()
        {
        }

        public override void Calculation(string[] args)
        {
            ProteinAssembly.UpdateIdentifications(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id => 71;

        protected override string MessagePrefix => "Updating identifications";
    }
}
