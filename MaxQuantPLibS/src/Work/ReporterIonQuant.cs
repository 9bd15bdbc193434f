/*
 * Quantifies reporter ions with one task per input file. Each task passes the parameter file and
 * its index to ReporterQuantification.Quantify; no GetComment override is given.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Reporter;

namespace MaxQuantPLibS.Work
{
    internal class ReporterIonQuant : MaxQuantWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal ReporterIonQuant(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal ReporterIonQuant() { }

        /// <summary>
        /// Reads only args, so a null epar from the parameterless constructor does not matter here;
        /// args[1] is the index.
        /// </summary>
        public override void Calculation(string[] args)
        {
            ReporterQuantification.Quantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskReporterIon;

        protected override string MessagePrefix => "Reporter quantification";
    }
}
