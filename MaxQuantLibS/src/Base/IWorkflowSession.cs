using System.Collections.Generic;
using BaseLibS.Util;
using MaxQuantLibS.Graph;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// What the session (ServerSessionProxy) asks of the workflow model besides IWorkflowModel: the
    /// steps of the workflow for the current parameters, and the data behind the viewer (raw runs and
    /// the results of a run), which only the model knows how to read.
    /// </summary>
    public interface IWorkflowSession {
        /// <summary>Writes what the steps read (the parameter file in the combined folder) and returns the steps in the order they run.</summary>
        List<WorkDispatcher> CreateJobs();
        /// <summary>A new, empty data source for the viewer; the session adds the runs to it.</summary>
        HeatMapData CreateHeatMapData();
    }
}
