/*
 * Annotates variants in one task on one thread, taking its settings from the constructor arguments
 * instead of ExecutionParams. The parameter file is the only argument and is passed straight to
 * Calling.Annotate.
 */
using BaseLibS.Util;
using MaxQuantPLibS.Work;
using Utils.Ngs.Calling;

namespace MaxQuantPLibS.WorkNgs
{
    public class VariantAnnotation : MaxQuantWorkDispatcher
    {
        private readonly string paramFile;

        public VariantAnnotation(string paramFile, string infoFolder, CalculationType calculationType, bool dotNetCore) : base(1, 1, infoFolder, calculationType, dotNetCore)
        {
            this.paramFile = paramFile;
        }

        /// <summary>
        /// Leaves paramFile unset; Calculation reads only args.
        /// </summary>
        internal VariantAnnotation()
        {
        }

        public override void Calculation(string[] args)
        {
            Calling.Annotate(args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{paramFile};
        }

        protected override int Id => 88;

        protected override string MessagePrefix => "Variant annotation";
    }
}
