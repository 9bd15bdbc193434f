/*
 * Splits matching between runs into one task per charge, each calling BetweenRunsMatching.Match
 * with the combined folder, the mqpar file and one charge value. The task count maxCharge - 1 + 1
 * equals maxCharge.
 */
using MaxQuantPLibS.Matching;
using BaseLibS.Util;

namespace MaxQuantPLibS.Work
{
    public class BetweenRunsMatch : MaxQuantWorkDispatcher
    {
        readonly string combinedFolder;

        readonly string mqparFile;

        public BetweenRunsMatch(int nThreads, string infoFolder, string combinedFolder, 
            int maxCharge, string mqparFile, CalculationType calculationType, bool dotNetCore) : base(nThreads, maxCharge - 1 + 1, infoFolder, calculationType, dotNetCore)
        {
            this.combinedFolder = combinedFolder;
            this.mqparFile = mqparFile;
        }

        public BetweenRunsMatch()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Task indices start at zero, so adding one gives charges from 1 to maxCharge. For
            // example, maxCharge 4 gives tasks 0 to 3 and charges 1, 2, 3 and 4.
            return new object[]{combinedFolder, mqparFile, 1 + taskIndex};
        }

        public override void Calculation(string[] args)
        {
            BetweenRunsMatching.Match(args[0], args[1], int.Parse(args[2]));
        }
        protected override string MessagePrefix => "Matching between runs by charge";

        protected override int Id => 11;
    }
}
