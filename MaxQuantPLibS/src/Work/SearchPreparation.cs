/*
 * Prepares searches in one task on one thread, handing the parameter file, the configured thread
 * count and the info folder to AndromedaEnhancement.PrepareSearches. The thread count travels as a
 * string and is parsed back in Calculation, so the argument order in both methods must match.
 */
using System;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work
{
    internal class SearchPreparation : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public SearchPreparation(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal SearchPreparation()
        {
        }

        public override void Calculation(string[] args)
        {
            AndromedaEnhancement.PrepareSearches(args[0], Int32.Parse(args[1]), args[2]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.Nthreads, epar.InfoFolder };
        }

        protected override int Id => 70;

        protected override string MessagePrefix => "Preparing searches";
    }
}
