/*
 * Fixed English texts of the main window: tab titles, parameter load/save and window split
 * commands, and the longer descriptions of starting a full or partial run.
 */
namespace MaxQuantLib.Forms {
    /// <summary>
    /// Texts of the main window: tab titles, menu items and button descriptions.
    /// </summary>
    public static class LocMq {
        public const string RawData = "Raw data";
        public const string GroupSpecificParameters = "Group-specific parameters";
        public const string GlobalParameters = "Global parameters";
        public const string Performance = "Performance";
        public const string Visualization = "Visualization";
        public const string Configuration = "Configuration";
        public const string LoadParameters = "Load parameters";
        public const string SaveParameters = "Save parameters";
        public const string SplitJoinWindow = "Split/join window";
        public const string StartDescription =
            "Starts the analysis of the raw files with the parameters as specified. The results are written to the " +
            "'combined' folder next to the raw files.";
        /// <summary>
        /// The dialog built by PartialProcessing in MainFormData asks for exactly these two
        /// choices, a first and a last job, from a numbered list.
        /// </summary>
        public const string PartialProcessingDescription =
            "Runs only a range of the processing steps: choose the first and the last step to perform. Steps before " +
            "the first one must have been run before with the same parameters.";
    }
}
