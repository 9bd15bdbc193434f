using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BaseLibS.Table;
using BaseLibS.Util;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// The session that holds an analysis for the main window: the raw file table, the run of the
    /// workflow's steps with its process table and messages, and (in the other parts of this class)
    /// the raw data and results the viewer shows. In local mode it lives in the window's process; in
    /// multi-process mode the server program publishes it by remoting, hence MarshalByRefObject.
    /// Everything that depends on the workflow comes from the workflow model (IWorkflowModel and,
    /// where the model offers it, IWorkflowSession).
    /// </summary>
    public partial class ServerSessionProxy : MarshalByRefObject, IServerSessionProxy, IWorkflowRunner {
        public const string FileColumn = "File";
        public const string ExistsColumn = "Exists";
        public const string SizeColumn = "Size";
        public const string DataFormatColumn = "Data format";
        public const string ParameterGroupColumn = "Parameter group";
        public const string ExperimentColumn = "Experiment";
        public const string FractionColumn = "Fraction";
        public const string PtmColumn = "PTM";
        public const short NoFraction = short.MaxValue;

        private IWorkflowModel wmodel;
        private readonly DataTable2 fileTable = CreateFileTable();
        private readonly ProcessTable processTable = new ProcessTable();
        private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        private List<WorkDispatcher> jobs;
        private Thread runThread;
        private volatile WorkDispatcher currentJob;
        private volatile bool processing;
        private volatile bool stopRequested;

        public void Init(IWorkflowModel model, bool expressVersion) {
            wmodel = model;
            IsExpress = expressVersion;
        }

        public bool IsExpress { get; private set; }

        /// <summary>The remote object lives as long as the server process.</summary>
        public override object InitializeLifetimeService() {
            return null;
        }

        /// <summary>Names the computer the session runs on, shown in the window title.</summary>
        public string GetTitle() {
            return Environment.MachineName;
        }

        private IWorkflowSession Session => wmodel as IWorkflowSession;

        // ---- the raw file table

        private static DataTable2 CreateFileTable() {
            DataTable2 table = new DataTable2("Raw files", "The raw files of the analysis with their experimental design");
            table.AddColumn(FileColumn, 300, ColumnType.Text, "Path of the raw file");
            table.AddColumn(ExistsColumn, 50, ColumnType.Boolean, "Whether the raw file exists");
            table.AddColumn(SizeColumn, 90, ColumnType.Integer, "Size of the raw data in bytes");
            table.AddColumn(DataFormatColumn, 90, ColumnType.Text, "Format of the raw data");
            table.AddColumn(ParameterGroupColumn, 100, ColumnType.Integer, "Index of the parameter group of the file");
            table.AddColumn(ExperimentColumn, 120, ColumnType.Text, "Name of the experiment the file belongs to");
            table.AddColumn(FractionColumn, 70, ColumnType.Integer, "Fraction number (empty: no fraction)");
            table.AddColumn(PtmColumn, 50, ColumnType.Boolean, "Whether the file is a PTM-enriched sample");
            return table;
        }

        public ITableModel GetFileTable() {
            return fileTable;
        }

        public string[] GetFilenames() {
            int col = fileTable.GetColumnIndex(FileColumn);
            return fileTable.Rows.Select(r => r[col] as string).Where(s => !string.IsNullOrEmpty(s)).ToArray();
        }

        /// <summary>
        /// Looks at every raw data path of the table (file or folder), notes in the table whether it
        /// exists, and tells whether all do.
        /// </summary>
        public bool CheckIfFilesExist() {
            int fileCol = fileTable.GetColumnIndex(FileColumn);
            int existsCol = fileTable.GetColumnIndex(ExistsColumn);
            bool all = true;
            foreach (DataRow2 row in fileTable.Rows) {
                string path = row[fileCol] as string;
                bool exists = !string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path));
                if (existsCol >= 0) {
                    row[existsCol] = exists;
                }
                all &= exists;
            }
            return all;
        }

        /// <summary>
        /// Without fractions every file is set to "no fraction", in the table and in the parameters.
        /// </summary>
        public void NoFractions(bool hasFractions) {
            if (hasFractions) {
                return;
            }
            int col = fileTable.GetColumnIndex(FractionColumn);
            if (col >= 0) {
                foreach (DataRow2 row in fileTable.Rows) {
                    row[col] = NoFraction;
                }
            }
            BasicParams bp = wmodel?.BasicParams;
            if (bp?.Fractions != null) {
                bp.Fractions = Enumerable.Repeat(NoFraction, bp.Fractions.Length).ToArray();
            }
        }

        // ---- running the workflow

        public ITableModel GetProcessTable() {
            return processTable;
        }

        /// <summary>With all activities the process table lists the waiting steps too, else only those started.</summary>
        public void SetShowAllActivities(bool showAll) {
            processTable.ShowAll = showAll;
        }

        /// <summary>The steps of the workflow for the current parameters; they are the ones StartProcessing runs.</summary>
        public List<WorkDispatcher> GetJobs() {
            jobs = Session?.CreateJobs() ?? new List<WorkDispatcher>();
            return jobs;
        }

        public bool IsProcessing => processing;

        public string PollMessage() {
            return messages.TryDequeue(out string m) ? m : null;
        }

        public void StartProcessing(int firstJob, int lastJob) {
            if (processing) {
                throw new InvalidOperationException("The workflow is running already.");
            }
            List<WorkDispatcher> all = jobs ?? GetJobs();
            firstJob = Math.Max(0, firstJob);
            lastJob = Math.Min(all.Count - 1, lastJob);
            List<WorkDispatcher> range = firstJob <= lastJob ? all.GetRange(firstJob, lastJob - firstJob + 1) : new List<WorkDispatcher>();
            processTable.SetJobs(range);
            stopRequested = false;
            processing = true;
            runThread = new Thread(() => Run(range)) {IsBackground = true, Name = "workflow"};
            runThread.Start();
        }

        /// <summary>Runs the steps one after another; a failing step ends the run with a message.</summary>
        private void Run(List<WorkDispatcher> range) {
            try {
                for (int i = 0; i < range.Count && !stopRequested; i++) {
                    WorkDispatcher job = range[i];
                    currentJob = job;
                    processTable.SetStatus(i, JobStatus.Running);
                    try {
                        job.Start();
                    } catch (Exception e) {
                        processTable.SetStatus(i, JobStatus.Failed);
                        if (!stopRequested) {
                            messages.Enqueue(job.Title + ": " + Describe(e));
                        }
                        return;
                    }
                    processTable.SetStatus(i, stopRequested ? JobStatus.Stopped : JobStatus.Done);
                }
            } finally {
                currentJob = null;
                processing = false;
            }
        }

        private static string Describe(Exception e) {
            List<string> parts = new List<string>();
            for (Exception x = e; x != null; x = x.InnerException) {
                parts.Add(x.Message);
            }
            return string.Join(" ", parts.Distinct());
        }

        /// <summary>Stops the run (the running step ends its tasks) and the viewer's calculations.</summary>
        public void StopIt() {
            stopRequested = true;
            currentJob?.Abort();
            AbortViewerCalculations();
        }

        public enum JobStatus {
            Waiting,
            Running,
            Done,
            Failed,
            Stopped
        }

        /// <summary>
        /// One row per step of the run: its name, tasks, threads, status and times. The rows are
        /// read from a snapshot, so the run thread may change a status while the window draws.
        /// </summary>
        private sealed class ProcessTable : TableModelBase {
            private readonly object locker = new object();
            private WorkDispatcher[] jobs = new WorkDispatcher[0];
            private JobStatus[] status = new JobStatus[0];
            private DateTime?[] start = new DateTime?[0];
            private DateTime?[] end = new DateTime?[0];

            public ProcessTable() : base("Processes", "The steps of the run") {
                AddColumn("Step", 60, ColumnType.Integer, "Position of the step in the run");
                AddColumn("Job", 300, ColumnType.Text, "What the step does");
                AddColumn("Tasks", 60, ColumnType.Integer, "Number of tasks of the step");
                AddColumn("Threads", 60, ColumnType.Integer, "Number of tasks that run at the same time");
                AddColumn("Status", 80, ColumnType.Text, "Waiting, running, done, failed or stopped");
                AddColumn("Start time", 140, ColumnType.Text, "When the step started");
                AddColumn("End time", 140, ColumnType.Text, "When the step ended");
                AddColumn("Running time", 90, ColumnType.Text, "How long the step ran");
            }

            public bool ShowAll { get; set; }

            public void SetJobs(List<WorkDispatcher> range) {
                lock (locker) {
                    jobs = range.ToArray();
                    status = new JobStatus[jobs.Length];
                    start = new DateTime?[jobs.Length];
                    end = new DateTime?[jobs.Length];
                }
            }

            public void SetStatus(int i, JobStatus s) {
                lock (locker) {
                    status[i] = s;
                    if (s == JobStatus.Running) {
                        start[i] = DateTime.Now;
                    } else {
                        end[i] = DateTime.Now;
                    }
                }
            }

            private int[] Visible() {
                return Enumerable.Range(0, jobs.Length).Where(i => ShowAll || status[i] != JobStatus.Waiting).ToArray();
            }

            public override long RowCount {
                get {
                    lock (locker) {
                        return Visible().Length;
                    }
                }
            }

            public override void Clear() {
                SetJobs(new List<WorkDispatcher>());
            }

            public override object GetEntry(long row, int col) {
                lock (locker) {
                    int[] visible = Visible();
                    if (row < 0 || row >= visible.Length) {
                        return null;
                    }
                    int i = visible[row];
                    switch (col) {
                        case 0: return i + 1;
                        case 1: return jobs[i].Title;
                        case 2: return jobs[i].NTasks;
                        case 3: return Math.Max(1, Math.Min(jobs[i].NThreads, jobs[i].NTasks));
                        case 4: return status[i].ToString();
                        case 5: return start[i]?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
                        case 6: return end[i]?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
                        case 7:
                            if (start[i] == null) {
                                return "";
                            }
                            TimeSpan t = (end[i] ?? DateTime.Now) - start[i].Value;
                            return ((int) t.TotalHours).ToString("00") + t.ToString(@"\:mm\:ss");
                        default: return null;
                    }
                }
            }

            public override void SetEntry(long row, int col, object value) {
                throw new NotSupportedException("The process table is read-only.");
            }
        }
    }
}
