/*
 * Merges variants in one task on one thread, configured directly by constructor arguments rather
 * than ExecutionParams. GetArguments passes only the parameter file, which Calculation hands to
 * Calling.Merge unchanged.
 */
using BaseLibS.Util;
using MaxQuantPLibS.Work;
using Utils.Ngs.Calling;

namespace MaxQuantPLibS.WorkNgs
{
    public class VariantMerge : MaxQuantWorkDispatcher
    {
        private readonly string paramFile;

        public VariantMerge(string paramFile, string infoFolder, CalculationType calculationType, bool dotNetCore) : base(1, 1, infoFolder, calculationType, dotNetCore)
        {
            this.paramFile = paramFile;
        }

        /// <summary>
        /// Leaves paramFile unset; Calculation reads only args.
        /// </summary>
        internal VariantMerge()
        {
        }

        public override void Calculation(string[] args)
        {
            Calling.Merge(args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{paramFile};
        }

        protected override int Id => 87;

        protected override string MessagePrefix => "Variant merge";
    }
}
