/*
 * Prepares MS/MS data from TIMS files with one task per input file, for either the first or the
 * main search. A flag fixed at construction picks the search, is passed to
 * FeatureDetectionTimsUtil.PrepareMsms as the fourth argument, and also appears in the progress
 * message.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Work
{
    internal class MsmsPreparationTims : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        /// <summary>
        /// Set only by the two-argument constructor; the parameterless one leaves it false.
        /// </summary>
        private readonly bool firstSearch;

        internal MsmsPreparationTims(ExecutionParams epar, bool firstSearch)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore)
        {
            this.epar = epar;
            this.firstSearch = firstSearch;
        }

        internal MsmsPreparationTims() { }


        public override void Calculation(string[] args)
        {
            FeatureDetectionTimsUtil.PrepareMsms(args[0], int.Parse(args[1]), args[2], bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order is parameter file, index, info folder and flag. Calculation parses args[1]
            // as an int and args[3] with bool.Parse.
            return new object[] { epar.ParameterFile, taskIndex, epar.InfoFolder, firstSearch };
        }

        protected override int Id => msmsPreparationTims;

        /// <summary>
        /// For example, firstSearch true gives "MS/MS preparation TIMS first search", and false
        /// gives "MS/MS preparation TIMS main search".
        /// </summary>
        protected override string MessagePrefix => "MS/MS preparation TIMS " + (firstSearch ? "first" : "main") + " search";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
