/*
 * Processes DIA data with one task per file on the configured threads. Each task sends the
 * parameter file, its file index, the calculation type and the .NET Core flag. Calculation
 * restores these with int.Parse, Enum.Parse and bool.Parse before calling DiaUtils.ProcessDia, and
 * GetComment tags each task with its file name.
 */
using System;
using MaxQuantPLibS.Dia;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DiaPreparation : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DiaPreparation(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DiaPreparation()
        {
        }

        public override void Calculation(string[] args)
        {
            DiaUtils.ProcessDia(args[0], int.Parse(args[1]), (BaseLibS.Util.CalculationType) Enum.Parse(typeof(BaseLibS.Util.CalculationType), args[2]), bool.Parse(args[3]));
       }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, taskIndex, epar.CalculationType, epar.UseDotNetCore};
        }

        protected override int Id => 92;

        protected override string MessagePrefix => "DIA";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
