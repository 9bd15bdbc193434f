using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantLibS.Graph;
using MaxQuantPLibS.Data.Files;
using MaxQuantPLibS.Work;
using MsLib.Util;

namespace MaxQuantPLibS.Basic {
    /// <summary>
    /// The analysis of peptide data behind the main window: the current parameters (a
    /// MaxQuantParams, read from and written to parameter files), the parameter panels built by
    /// WorkflowModelGlobalParams and WorkflowModelGroupParams and copied both ways to the
    /// parameters, the steps of the workflow (MaxQuantWorkflow) and the viewer's data.
    /// </summary>
    public class WorkflowModel : IWorkflowModel, IWorkflowParameterModel, IWorkflowSession {
        /// <summary>Name of the parameter file the steps read, in the combined folder.</summary>
        public const string parameterFileName = "mqpar.xml";

        public WorkflowModel() {
            Params = new MaxQuantParams {groups = new[] {new GroupParams()}};
            Params.MaxQuantVersion = Version;
        }

        public MaxQuantParams Params { get; private set; }

        /// <summary>The version of this library, written into the parameter files.</summary>
        public static Version ProgramVersion => typeof(WorkflowModel).Assembly.GetName().Version;

        public string Version => ProgramVersion.ToString();
        public BasicParams BasicParams => Params;
        public MsDataType DataType => MsDataType.Peptides;
        public bool HasConfig => true;
        public bool HasFractions => true;
        public bool HasPtm => true;
        public bool HasQc => true;
        public bool HasServer => true;
        public bool HasViewer => true;

        public Parameters GetGlobalParameters() {
            return WorkflowModelGlobalParams.GetGlobalParameters();
        }

        public Parameters GetGroupParameters() {
            return WorkflowModelGroupParams.GetGroupParameters();
        }

        /// <summary>Files are suitable when a raw file reader takes each of them.</summary>
        public string AreSuitableFiles(string[] files) {
            List<string> unreadable = new List<string>();
            foreach (string file in files ?? new string[0]) {
                try {
                    RawFileUtil.CreateRawFile(file).Dispose();
                } catch (Exception) {
                    unreadable.Add(file);
                }
            }
            return unreadable.Count == 0
                ? null
                : "No raw file reader takes these files:\n" + string.Join("\n", unreadable.Take(20));
        }

        // ---- parameter files and panels

        public BasicParams LoadParameters(string filename) {
            if (!File.Exists(filename)) {
                return null;
            }
            MaxQuantParams read = MaxQuantParams.Read(filename);
            if (read.groups == null || read.groups.Length == 0) {
                read.groups = new[] {new GroupParams()};
            }
            Params = read;
            return read;
        }

        public void SaveParameters(string filename) {
            Params.Write(filename, ProgramVersion);
        }

        public void SetParametersInGui(Parameters globalParameters) {
            WorkflowModelGlobalParams.SetParametersInGui(globalParameters, Params);
        }

        public void SetGroupParametersInGui(int groupIndex, Parameters groupParameters) {
            WorkflowModelGroupParams.SetGroupParamsInGui(groupIndex, groupParameters, Params);
        }

        public int ParameterGroupCount => Params.groups?.Length ?? 0;

        public BasicGroupParams GetGroupParams(Parameters groupParameters) {
            return WorkflowModelGroupParams.GetGroupParams(groupParameters);
        }

        /// <summary>
        /// Takes the global values and the groups of the window. A group index no panel holds gets
        /// default group parameters, so that the files' group indices stay valid.
        /// </summary>
        public void UpdateParameters(Parameters globalParameters, BasicGroupParams[] groupParams) {
            WorkflowModelGlobalParams.UpdateParameters(globalParameters, Params);
            if (groupParams != null && groupParams.Length > 0) {
                GroupParams[] before = Params.groups ?? new GroupParams[0];
                Params.groups = groupParams.Select(g => g as GroupParams ?? new GroupParams()).ToArray();
                // The crosslink settings have panels only in Special builds; elsewhere each group keeps
                // those it had (e.g. from the parameter file).
                for (int i = 0; Utils.BuildType.versionType != Utils.VersionType.Special && i < Math.Min(before.Length, Params.groups.Length); i++) {
                    KeepCrosslinkSettings(before[i], Params.groups[i]);
                }
            }
        }

        private static void KeepCrosslinkSettings(GroupParams from, GroupParams to) {
            to.crosslinkSearch = from.crosslinkSearch;
            to.crossLinker = from.crossLinker;
            to.crosslinkMode = from.crosslinkMode;
            to.minPepLenXl = from.minPepLenXl;
            to.minPairedPepLenXl = from.minPairedPepLenXl;
            to.minMatchXl = from.minMatchXl;
            to.crosslinkOnlyIntraProtein = from.crosslinkOnlyIntraProtein;
            to.crosslinkMaxMonoUnsaturated = from.crosslinkMaxMonoUnsaturated;
            to.crosslinkMaxMonoSaturated = from.crosslinkMaxMonoSaturated;
            to.crosslinkMaxDiUnsaturated = from.crosslinkMaxDiUnsaturated;
            to.crosslinkMaxDiSaturated = from.crosslinkMaxDiSaturated;
            to.crosslinkUseSeparateFasta = from.crosslinkUseSeparateFasta;
            to.crosslinkFastaFiles = from.crosslinkFastaFiles;
            to.crosslinkCleaveModifications = from.crosslinkCleaveModifications;
        }

        // ---- the session's side

        /// <summary>
        /// Writes the parameters beside the combined folder (made if needed), where the viewer's
        /// combined data reads them, and returns the steps that
        /// analyse them, with the proc folder for the steps' progress messages.
        /// </summary>
        public List<WorkDispatcher> CreateJobs() {
            MaxQuantParams mqpar = Params;
            if (mqpar.FileCount == 0) {
                return new List<WorkDispatcher>();
            }
            Directory.CreateDirectory(mqpar.CombinedFolder);
            Directory.CreateDirectory(mqpar.ProcessFolder);
            string parameterFile = Path.Combine(Path.GetDirectoryName(mqpar.CombinedFolder), parameterFileName);
            mqpar.Write(parameterFile, ProgramVersion);
            ExecutionParams epar = new ExecutionParams(Math.Max(1, mqpar.NumThreads), mqpar.FilePaths,
                mqpar.ProcessFolder, mqpar.CombinedFolder, parameterFile, mqpar.CalculationType, mqpar.UseDotNetCore);
            return MaxQuantWorkflow.GetJobs(mqpar, epar);
        }

        public HeatMapData CreateHeatMapData() {
            return new ShotgunHeatMapData();
        }
    }
}
