/*
 * Finds isotope clusters in TIMS data with one task per file on the configured threads. Each task
 * calls FeatureDetectionTimsUtil.FindIsotopeClusters with the parameter file and the file index
 * parsed back from text.
 */
using MaxQuantPLibS.Features;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    internal class DeisotopingTims : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DeisotopingTims(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
        }

        internal DeisotopingTims()
        {
        }

        public override void Calculation(string[] args)
        {
            FeatureDetectionTimsUtil.FindIsotopeClusters(args[0], int.Parse(args[1]));
       }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.ParameterFile, taskIndex};
        }

        protected override int Id => 5;

        protected override string MessagePrefix => "Deisotoping TIMS";

        protected override string GetComment(int taskIndex)
        {
            // Each task is labelled with its file name, so Filenames must contain an entry for
            // every index below Nfiles.
            return epar.Filenames[taskIndex];
        }
    }
}
