/*
 * Declares three abstract work dispatchers for position extraction, merging and annotation, all
 * built on MaxQuantWorkDispatcher. Each supplies a message prefix and a get-only Id override that
 * none of these classes assigns, so Id reads as 0.
 */
using BaseLibS.Util;
using MaxQuantPLibS.Work;
using MaxQuantPLibS.WorkNgs;

namespace MaxQuantPLib.Forms.MutationExtractor.tmp
{
    abstract class PositionExtraction : MaxQuantWorkDispatcher
    {
        /// <summary>
        /// Passes every argument straight to the base dispatcher and sets nothing else.
        /// </summary>
        internal PositionExtraction(int nThreads, int nTasks, string infoFolder, CalculationType calculationType, bool dotNetCore) : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore) { }

        /// <summary>
        /// Ignores args, so no calculation runs at this level.
        /// </summary>
        public override void Calculation(string[] args)
        {
        }

        protected override int Id { get; }

        protected override string MessagePrefix
        {
            get { return "Position extraction"; }
        }
    }

    abstract class PositionMerging : MaxQuantWorkDispatcher
    {
        protected override int Id { get; }

        protected override string MessagePrefix
        {
            get { return "Position merging"; }
        }
    }

    abstract class PositionAnnotation : MaxQuantWorkDispatcher
    {
        protected override int Id { get; }

        protected override string MessagePrefix
        {
            get { return "Position annotation"; }
        }
    }
}
