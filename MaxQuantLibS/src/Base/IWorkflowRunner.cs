using System.Collections.Generic;
using BaseLibS.Util;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// What the main window needs of the session to run the workflow: its steps for the current
    /// parameters, starting a range of them in the background, whether a run is going on, and the
    /// messages of the run.
    /// </summary>
    public interface IWorkflowRunner {
        List<WorkDispatcher> GetJobs();
        /// <summary>Runs the jobs firstJob..lastJob (inclusive) of GetJobs() in the background.</summary>
        void StartProcessing(int firstJob, int lastJob);
        bool IsProcessing { get; }
        /// <summary>The next message of the run (errors), null when there is none.</summary>
        string PollMessage();
    }
}
