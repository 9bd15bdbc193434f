/*
 * Base class for the pipeline's work dispatchers. It holds the table of integer step ids,
 * constructors that pass a thread count, a task count, an info folder, a calculation type and a
 * .NET Core flag to WorkDispatcher, and the names of two task executables. Each dispatcher in this
 * document returns one of these constants from Id, and no two of them share a value. Most ids are
 * chained as the previous one plus one, so each value depends on where it is declared. Inserting
 * or removing a line shifts every later chained id, up to the next constant that is fixed by a
 * literal.
 */
using BaseLibS.Util;

namespace MaxQuantPLibS.Work
{
    public abstract class MaxQuantWorkDispatcher : WorkDispatcher
    {
        /// <summary>
        /// The chain starts at 0. Counting +1 per line gives taskReporterIon 15 and
        /// taskDistributeResults 16, which ResultReaderForRecalibration uses as its Id.
        /// </summary>
        public const int taskFeatureDetection = 0;
        public const int taskFeatureDetectionTims = taskFeatureDetection + 1;
        public const int taskFeatureDetectionTims2 = taskFeatureDetectionTims + 1;
        public const int taskFeatureDetectionTimsMatchSlices = taskFeatureDetectionTims2 + 1;
        public const int taskFeatureClusteringTims = taskFeatureDetectionTimsMatchSlices + 1;
        public const int taskDeisotopingTims = taskFeatureClusteringTims + 1;
        public const int msmsPreparationTims = taskDeisotopingTims + 1;
        public const int taskTmpFileCleanup = msmsPreparationTims + 1;
        public const int taskCompositionPredictionTrain = taskTmpFileCleanup + 1;
        public const int taskCompositionPredictionPredict = taskCompositionPredictionTrain + 1;
        public const int taskBetweenRunsMatch2 = taskCompositionPredictionPredict + 1;
        public const int taskBetweenRunsMatching = taskBetweenRunsMatch2 + 1;
        public const int taskComplexityCalculation = taskBetweenRunsMatching + 1;
        public const int taskDeNovoSequencing = taskComplexityCalculation + 1;
        public const int taskDeNovoSequencing2 = taskDeNovoSequencing + 1;
        public const int taskReporterIon = taskDeNovoSequencing2 + 1;
        public const int taskDistributeResults = taskReporterIon + 1;
        /// <summary>
        /// This id is fixed at 18 instead of chained, so 17 is skipped after taskDistributeResults
        /// (16). A constant inserted above this line would renumber ids up to 16 but leave 18 and
        /// the ids chained after it unchanged, unless the chain reached 18 and collided.
        /// </summary>
        public const int taskMsmsPreparation = 18;
        public const int taskMassCalculation = taskMsmsPreparation + 1;
        public const int taskMassRecalibration = taskMassCalculation + 1;
        public const int taskRequantification = taskMassRecalibration + 1;
        public const int taskWriteTablePrepare = taskRequantification + 1;
        public const int taskWriteTable = taskWriteTablePrepare + 1;
        public const int taskWriteTableFinish = taskWriteTable + 1;
        public const int taskWriteTablePrepareTims = taskWriteTableFinish + 1;
        public const int taskWriteTableTims = taskWriteTablePrepareTims + 1;
        public const int taskWriteTableFinishTims = taskWriteTableTims + 1;
        public const int taskAssembleSecpepMsms = taskWriteTableFinishTims + 1;
        public const int taskRtAlign = taskAssembleSecpepMsms + 1;
        public const int taskDependentPep = taskRtAlign + 1;
        public const int taskDependentExtendedPep = taskDependentPep + 1;
        public const int taskDependentRequant = taskDependentExtendedPep + 1;
        public const int taskDependentPepHistogram = taskDependentRequant + 1;
        public const int taskDependentPeptidePep = taskDependentPepHistogram + 1;
        public const int taskDependentPeptideFdr = taskDependentPeptidePep + 1;
        /// <summary>
        /// Tracing the chain from 18 gives 36 here, which agrees with the trailing note; later
        /// notes (50, 63, 66 and up to 94) also match the chained values.
        /// </summary>
        public const int taskResultReader = taskDependentPeptideFdr + 1; //36
        public const int taskResultReaderDia = taskResultReader + 1;
        public const int taskResultReaderSp = taskResultReaderDia + 1;
        public const int taskBetweenRunsMatchFdr = taskResultReaderSp + 1;
        public const int taskIdentificationFilter = taskBetweenRunsMatchFdr + 1;
        public const int taskCombineFiles = taskIdentificationFilter + 1;
        /// <summary>
        /// Adds 2 instead of 1, so 42 is skipped: taskCombineFiles is 41 and this id is 43.
        /// </summary>
        public const int taskFinishDependentPep = taskCombineFiles + 2;
        public const int taskIdentificationFilterSp = taskFinishDependentPep + 1;
        public const int taskSecpepCombineFiles = taskIdentificationFilterSp + 1;
        public const int taskProteinAssembly = taskSecpepCombineFiles + 1;
        public const int taskPrepareProteinAssembly = taskProteinAssembly + 1;
        public const int taskFinishProteinAssembly = taskPrepareProteinAssembly + 1;
        public const int taskPeakProperties = taskFinishProteinAssembly + 1;
        public const int taskIbaq = taskPeakProperties + 1; //50
        public const int taskTop3 = taskIbaq + 1;
        public const int taskAvalon = taskTop3 + 1;
        public const int taskConfigure = taskAvalon + 1;
        public const int taskFinishReadingResults = taskConfigure + 1;
        public const int taskLabelFreeCollect = taskFinishReadingResults + 1;
        /// <summary>
        /// Adds 2 as well: taskLabelFreeCollect is 55, 56 is skipped and this id is 57.
        /// </summary>
        public const int taskLabelFreeNorm = taskLabelFreeCollect + 2;
        public const int taskFinishReadingResultsSp = taskLabelFreeNorm + 1;
        public const int taskLabelFreeQuant = taskFinishReadingResultsSp + 1;
        public const int taskErrorCorrection = taskLabelFreeQuant + 1;
        public const int taskFileTester = taskErrorCorrection + 1;
        public const int taskConfigureCombinedFolder = taskFileTester + 1;
        public const int taskFdrFilter = taskConfigureCombinedFolder + 1; //63
        public const int taskFdrFilterSp = taskFdrFilter + 1;
        public const int taskCreateProteinFiles = taskFdrFilterSp + 1;
        //task at pos 66
        public const int taskQuantOnly = taskCreateProteinFiles + 1; //66
        public const int taskIdentifyMatches = taskQuantOnly + 1; //67
        public const int taskMassDifferenceSearch = taskIdentifyMatches + 1; //68
        public const int taskConnectMsms = taskMassDifferenceSearch + 1; //69
        public const int taskPrepareSearches = taskConnectMsms + 1; //70
        public const int taskUpdateIdentifications = taskPrepareSearches + 1;
        public const int taskUPeptideAssembly = taskUpdateIdentifications + 1;
        public const int taskCombinedSearcher = taskUPeptideAssembly + 1;
        public const int taskSecpepSearch = taskCombinedSearcher + 1; //74
        public const int taskGridValues = taskSecpepSearch + 1;
        public const int taskMassTraces = taskGridValues + 1;
        public const int taskLibraryFileMatch = taskMassTraces + 1; //77
        public const int taskCrosslinkSearchPrepare = taskLibraryFileMatch + 1; //78
        public const int taskCombineFilesCrosslink = taskCrosslinkSearchPrepare + 1; //79
        public const int taskCombinedSearcherCrosslink = taskCombineFilesCrosslink + 1; //80
        public const int taskResultReaderCross = taskCombinedSearcherCrosslink + 1; //81
        public const int taskFinishReadingResultsCross = taskResultReaderCross + 1; //82
        public const int taskNeucodeQuantification = taskFinishReadingResultsCross + 1; //83
        public const int taskNeucodeRecalibration = taskNeucodeQuantification + 1; //84
        public const int taskCombineFilesTims = taskNeucodeRecalibration + 1; //85
        //NGS tasks
        public const int taskVariantExtraction = taskCombineFilesTims + 1; //86
        public const int taskVariantMerge = taskVariantExtraction + 1; //87
        public const int taskVariantAnnotation = taskVariantMerge + 1; //88
        public const int taskIdentificationFilterXl = taskVariantAnnotation + 1; //89
        public const int taskFdrFilterXl = taskIdentificationFilterXl + 1; //90
        public const int taskIsotopeCalculations = taskFdrFilterXl + 1; //91
        public const int taskDiaPreparation = taskIsotopeCalculations + 1; //92
        public const int taskFdrFilterDia = taskDiaPreparation + 1; //93
        /// <summary>
        /// This is the highest number in use (94). A new step chained after it would get 95 and
        /// needs its own case in GetWorker.
        /// </summary>
        public const int taskFinishReadingResultsDia = taskFdrFilterDia + 1; //94
        //last position: 94

        protected MaxQuantWorkDispatcher() : this(0, 0, "", CalculationType.ExternalProcess, false)
        {
        }

        /// <summary>
        /// Variant that also passes numInternalThreads to the base; the dispatchers in this
        /// document use the five-argument form below instead.
        /// </summary>
        protected MaxQuantWorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType,
            bool dotNetCore,
            int numInternalThreads) : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, numInternalThreads)
        {
        }

        /// <summary>
        /// Used by every ExecutionParams-based dispatcher here and by ProteinFileCreator; nThreads
        /// and nTasks are passed through unchanged, so any capping, such as ProteinAssembler's
        /// limit of 60, is done by the caller.
        /// </summary>
        protected MaxQuantWorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType,
            bool dotNetCore) : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore)
        {
        }

        /// <summary>
        /// Steps of the all-ion fragmentation workflow: run as separate task processes.
        /// </summary>
        protected MaxQuantWorkDispatcher(int nThreads, int nTasks, string infoFolder) : this(nThreads, nTasks,
            infoFolder, CalculationType.ExternalProcess, false)
        {
        }

        /// <summary>
        /// Executable name for the non-Core case; ExecutableCore below gives the alternative, and
        /// the dotNetCore flag from the constructors is passed to the base alongside them.
        /// </summary>
        protected override string Executable { get { return "MaxQuantTask.exe"; } }

        /// <summary>
        /// Core counterpart of Executable; both are fixed names with no path.
        /// </summary>
        protected override string ExecutableCore { get { return "MaxQuantTaskCore.exe"; } }
    }
}
