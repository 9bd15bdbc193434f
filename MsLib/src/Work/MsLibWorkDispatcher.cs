/*
 * Defines the MsLib work types that a GenericWorkDispatcher runs as indexed tasks: protein
 * digestion, two merges of temporary peptide files, variable-modification expansion, and
 * searching. On the dispatching side, a subclass built with its public constructor stores its
 * inputs, and GetArguments packs them into an object array for each task index. PerformTask
 * instead uses an integer id to build an empty worker through its internal constructor, then calls
 * Calculation, which parses the string arguments back by position. The order in GetArguments must
 * therefore match the parsing order in Calculation.
 */
using System;
using BaseLibS.Util;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using MsLib.Data.ModPep;

namespace MsLib.Work
{
    public class DigestProteins : MsLibWorkDispatcher
    {
        private readonly string folder;

        /// <summary>
        /// nCores serves as both the thread count and the task count, so there is one digest task
        /// per core.
        /// </summary>
        public DigestProteins(string infoFolder, int nCores, string folder, bool externalCalculations) : base(nCores, nCores, infoFolder, externalCalculations)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Empty instance built by GetWorker; its folder stays null, so only Calculation, which
        /// reads only its arguments, is usable on it.
        /// </summary>
        internal DigestProteins()
        {
        }

        public override void Calculation(string[] args)
        {
            ProteinUtil.DigestImpl(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {taskIndex, folder};
        }

        protected override int Id
        {
            get { return taskDigestProteins; }
        }

        protected override string MessagePrefix
        {
            get { return "Digesting proteins"; }
        }

    }

    public class JoinTmpModPeptideFiles : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly string[] names1;
        private readonly string[] names2;
        private readonly string prefix;

        /// <summary>
        /// Creates one task and one thread per entry of names1. names2 is read with the same task
        /// index, so it needs at least as many entries.
        /// </summary>
        public JoinTmpModPeptideFiles(string infoFolder, string folder, string[] names1, string[] names2, bool externalCalculations, string prefix) : base(names1.Length, names1.Length, infoFolder, externalCalculations)
        {
            this.folder = folder;
            this.names1 = names1;
            this.names2 = names2;
            this.prefix = prefix;
        }

        internal JoinTmpModPeptideFiles()
        {
        }

        public override void Calculation(string[] args)
        {
            ModPepUtil.MergeFilesModPep(args[0], args[1], args[2], int.Parse(args[3]), args[4]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Task i merges names1[i] with names2[i]. For example, task 2 sends the third name
            // from each list, the folder, 2 and the prefix; these arrive in Calculation as args[0]
            // to args[4].
            return new object[] { names1[taskIndex], names2[taskIndex], folder, taskIndex, prefix};
        }

        protected override int Id
        {
            get { return taskJoinTmpModPeptides; }
        }

        protected override string MessagePrefix
        {
            get { return "Joining temporary mass lists"; }
        }

    }

    public class JoinTmpPeptideFiles : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly string[] names1;
        private readonly string[] names2;

        public JoinTmpPeptideFiles(string infoFolder, string folder, string[] names1, string[] names2, bool externalCalculations) : base(names1.Length, names1.Length, infoFolder, externalCalculations)
        {
            this.folder = folder;
            this.names1 = names1;
            this.names2 = names2;
        }

        internal JoinTmpPeptideFiles()
        {
        }

        public override void Calculation(string[] args)
        {
            // Uses the same layout as the modified-peptide merge but without the prefix: two
            // names, the folder, then the parsed task index.
            PeptideUtil.MergeFilesPeptide(args[0], args[1], args[2], int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { names1[taskIndex], names2[taskIndex], folder, taskIndex };
        }

        protected override int Id
        {
            get { return taskJoinTmpPeptides; }
        }

        protected override string MessagePrefix
        {
            get { return "Joining temporary peptide files"; }
        }

    }

    public abstract class MsLibWorkDispatcher : GenericWorkDispatcher
    {
        /// <summary>
        /// Each id must be unique, must have a case in GetWorker, and must be returned by the
        /// matching subclass's Id.
        /// </summary>
        internal const int taskDigestProteins = 0;
        internal const int taskJoinTmpModPeptides = 1;
        internal const int taskJoinTmpPeptides = 2;
        internal const int taskModifyPeptides = 3;
        internal const int taskSearcher = 4;

        /// <summary>
        /// The implicit base call from each subclass's internal constructor lands here: zero
        /// threads and zero tasks, an empty info folder, and externalCalculations set to true.
        /// </summary>
        protected MsLibWorkDispatcher() : this(0, 0, "", true)
        {
        }

        protected MsLibWorkDispatcher(int nThreads, int nTasks, string infoFolder) : this(nThreads, nTasks, infoFolder, true)
        {
        }

        protected MsLibWorkDispatcher(int nThreads, int nTasks, string infoFolder, bool externalCalculations) : base(nThreads, nTasks, infoFolder, externalCalculations)
        {
        }

        protected override string Executable64Bit => "MsLibTask.exe";

        public static void PerformTask(int taskType, string[] args)
        {
            GetWorker(taskType).Calculation(args);
        }

        /// <summary>
        /// Returns a new instance without arguments on each call. For example, taskType 3 yields
        /// ModifyPeptides, and 7 throws an ArgumentException that names the value.
        /// </summary>
        private static GenericWorkDispatcher GetWorker(int taskType)
        {
            switch (taskType)
            {
                case taskDigestProteins:
                    return new DigestProteins();
                case taskJoinTmpModPeptides:
                    return new JoinTmpModPeptideFiles();
                case taskJoinTmpPeptides:
                    return new JoinTmpPeptideFiles();
                case taskModifyPeptides:
                    return new ModifyPeptides();
                case taskSearcher:
                    return new Searcher();
                default:
                    throw new ArgumentException("Invalid task type: " + taskType);
            }
        }
    }

    public class ModifyPeptides : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly long[] startInds;
        private readonly long[] endInds;

        /// <summary>
        /// The thread count comes from ncores, but the task count comes from startInds.Length, so
        /// tasks can outnumber threads. endInds is indexed in parallel with startInds.
        /// </summary>
        public ModifyPeptides(string infoFolder, long[] startInds, long[] endInds, string folder, bool externalCalculations,int ncores) : base(ncores, startInds.Length, infoFolder, externalCalculations)
        {
            this.folder = folder;
            this.startInds = startInds;
            this.endInds = endInds;
        }

        internal ModifyPeptides()
        {
        }

        public override void Calculation(string[] args)
        {
            ModPepUtil.ApplyVariableModificationsImpl(args[0], long.Parse(args[1]), long.Parse(args[2]), int.Parse(args[3]), bool.Parse(args[4]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Besides the index range, each task passes its own index and the dispatcher's
            // externalCalculations flag, which Calculation reads back as args[3] and args[4].
            return new object[] {folder, startInds[taskIndex], endInds[taskIndex], taskIndex, externalCalculations};
        }

        protected override int Id
        {
            get { return taskModifyPeptides; }
        }

        protected override string MessagePrefix
        {
            get { return "Creating peptide list"; }
        }

    }

    public class Searcher : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly string[] parFiles;
        private readonly string[] msmFiles;

        public Searcher(int nThreads, string folder, string[] parFiles, string[] msmFiles, string infoFolder, bool externalCalculations) : base(nThreads, parFiles.Length, infoFolder, externalCalculations)
        {
            this.folder = folder;
            this.parFiles = parFiles;
            this.msmFiles = msmFiles;
        }

        internal Searcher()
        {
        }

        protected override string GetComment(int taskIndex)
        {
            return msmFiles[taskIndex];
        }

        public override void Calculation(string[] args)
        {
            // Parses the arguments in GetArguments order: three strings, an integer, then two
            // booleans.
            AndromedaAnalysis.SearchFile(args[0], args[1], args[2], int.Parse(args[3]), bool.Parse(args[4]), bool.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The fourth value is 100 times the task index modulo nThreads. With nThreads 4, tasks
            // 2, 6 and 10 all get 200. The fifth value is always false.
            return new object[] {
                folder, parFiles[taskIndex], msmFiles[taskIndex], 100*(taskIndex%nThreads), false, externalCalculations
            };
        }

        protected override int Id
        {
            get { return taskSearcher; }
        }

        protected override string MessagePrefix
        {
            get { return "Searching"; }
        }
    }
}
