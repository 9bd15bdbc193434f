/*
 * Splits de novo sequencing of one file into nthreads tasks on nthreads threads. Each task calls
 * DenovoSequencing.GoMultiBatch with the file index, the batch count and its own task index. For
 * example, with nthreads 4, tasks 0 to 3 share the file index and the count 4, and differ only in
 * the third value.
 */
using MaxQuantPLibS.Denovo;
using MaxQuantLibS.Base;

namespace MaxQuantPLibS.Work
{
    public class DenovoSequencer2 : MaxQuantWorkDispatcher
    {
        private readonly int fileIndex;
        private readonly int nthreads;
        private readonly string parameterFile;

        /// <summary>
        /// nthreads sets both the thread count and the task count, and is also stored so every task
        /// can receive it.
        /// </summary>
        public DenovoSequencer2(int nthreads, int fileIndex, string parameterFile, string infoFolder,
            BaseLibS.Util.CalculationType calculationType, bool dotNetCore) : base(nthreads, nthreads, infoFolder,
            calculationType, dotNetCore)
        {
            this.nthreads = nthreads;
            this.fileIndex = fileIndex;
            this.parameterFile = parameterFile;
        }

        public DenovoSequencer2()
        {
        }

        public override void Calculation(string[] args)
        {
            DenovoSequencing.GoMultiBatch(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]), args[3]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {fileIndex, nthreads, taskIndex, parameterFile};
        }

        protected override int Id => 14;

        protected override string MessagePrefix => "De-novo sequencing2 ";
    }
}
