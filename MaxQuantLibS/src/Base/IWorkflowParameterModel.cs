using BaseLibS.Param;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// What the main window needs of the workflow model besides IWorkflowModel to read and write parameter
    /// files and to move parameters between the window's parameter panels and the BasicParams.
    /// </summary>
    public interface IWorkflowParameterModel {
        /// <summary>Reads a parameter file and makes it the current BasicParams; null when it cannot be read.</summary>
        BasicParams LoadParameters(string filename);
        /// <summary>Writes the current BasicParams as parameter file.</summary>
        void SaveParameters(string filename);
        /// <summary>Sets the global parameters of the window from the current BasicParams.</summary>
        void SetParametersInGui(Parameters globalParameters);
        /// <summary>Sets the parameters of group groupIndex of the window from the current BasicParams.</summary>
        void SetGroupParametersInGui(int groupIndex, Parameters groupParameters);
        /// <summary>Number of parameter groups in the current BasicParams.</summary>
        int ParameterGroupCount { get; }
        /// <summary>The group parameters object for the values of one group of the window.</summary>
        BasicGroupParams GetGroupParams(Parameters groupParameters);
        /// <summary>Sets the current BasicParams from the window: global values and the groups (index = group index).</summary>
        void UpdateParameters(Parameters globalParameters, BasicGroupParams[] groupParams);
    }
}
