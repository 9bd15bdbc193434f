using BaseLibS.Param;
using MsLib.Util;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// The analysis workflow behind the main window: its parameters, the kind of data, and which
    /// parts of the window it offers.
    /// </summary>
    public interface IWorkflowModel {
        string Version { get; }
        BasicParams BasicParams { get; }
        MsDataType DataType { get; }
        bool HasConfig { get; }
        bool HasFractions { get; }
        bool HasPtm { get; }
        bool HasQc { get; }
        bool HasServer { get; }
        bool HasViewer { get; }
        Parameters GetGlobalParameters();
        Parameters GetGroupParameters();
        /// <summary>Returns null or an empty string when the files can be added, else the reason why not.</summary>
        string AreSuitableFiles(string[] files);
    }
}
