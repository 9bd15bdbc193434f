using System;
using BaseLibS.Util;

namespace MaxQuantPLibS.Work
{
    public class MaxQuantWorkDispatcherUtil
    {
        /// <summary>
        /// Entry point in the task process: builds the worker for taskType and runs one task with
        /// its string arguments.
        /// </summary>
        public static void PerformTask(int taskType, string[] args)
        {
            var worker = GetWorker(taskType);
            // The worker comes from a parameterless constructor, so Calculation must depend only
            // on args, never on fields.
            worker.Calculation(args);
        }

        /// <summary>
        /// Returns a worker for a task with a given index.
        /// The indices are task* members of MaxQuantWorkDispatcher
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        private static WorkDispatcher GetWorker(int taskType)
        {
            // Case labels are literal numbers and must equal the task* constant of the returned
            // class's Id. A renumbered constant silently sends tasks to the wrong worker. Numbers
            // 17, 42 and 56 have no case and throw.
            switch (taskType)
            {
                case 0:
                    return new FeatureDetection();
                case 1:
                    return new FeatureDetectionTims();
                case 2:
                    return new FeatureDetectionTims2();
                case 3:
                    return new FeatureDetectionTimsMatchSlices();
                case 4:
                    return new FeatureClusteringTims();
                case 5:
                    return new DeisotopingTims();
                case 6:
                    return new MsmsPreparationTims();
                case 8:
                    return new CompositionPredictionTrain();
                case 9:
                    return new CompositionPredictionPredict();
                case 10:
                    return new MatchBetweenRunsWorker();
                case 11:
                    return new BetweenRunsMatch();
                case 12:
                    return new ComplexityCalculator();
                // Listed out of numeric order. Switch case order has no effect, but each number
                // may appear only once.
                case 45:
                    return new SecpepCombineFiles();
                case 13:
                    return new DenovoSequencer();
                case 14:
                    return new DenovoSequencer2();
                case 15:
                    return new ReporterIonQuant();
                // Number 16 is taskDistributeResults, which is the Id of
                // ResultReaderForRecalibration.
                case 16:
                    return new ResultReaderForRecalibration();
                case 18:
                    return new MsmsPreparationForMainSearch();
                case 20:
                    return new MassRecalibration();
                case 19:
                    return new MassCalculator();
                case 21:
                    return new ReQuantifier();
                case 23:
                    return new WriteTable();
                case 24:
                    return new FinishTable();
                case 22:
                    return new PrepareTable();
                case 28:
                    return new SecPepMsmsGenerator();
                case 29:
                    return new RtAlign();
                case 57:
                    return new LfqNorm();
                case 59:
                    return new LfqQuant();
                case 30:
                    return new DependentPeptide();
                // Number 43 is taskFinishDependentPep.
                case 43:
                    return new DependentCalculator();
                case 31:
                    return new DependentExtendedPeptide();
                case 32:
                    return new DependentRequantification();
                case 33:
                    return new DependentPeptideHistogram();
                case 34:
                    return new DependentPeptidePep();
                case 35:
                    return new DependentPeptideApplyFdr();
                case 36:
                    return new ResultsReader();
                case 37:
                    return new ResultsReaderDia();
                case 38:
                    return new ResultsReaderSp();
                case 55:
                    return new LfqCollect();
                case 40:
                    return new IdentificationFilter();
                case 89:
                    return new IdentificationFilterXl();
                case 44:
                    return new IdentificationFilterSp();
                case 47:
                    return new PrepareProteinAssembly();
                case 48:
                    return new FinishProteinAssembly();
                case 49:
                    return new CalcPeakProperties();
                case 39:
                    return new MatchingBetweenRunsFdr();
                case 50:
                    return new IbaqWorker();
                case 51:
                    return new Top3Worker();
                case 52:
                    return new AvalonWorker();
                case 53:
                    return new InitializeWorkflow();
                // Number 54 is taskFinishReadingResults.
                case 54:
                    return new ResultsReaderFinish();
                case 58:
                    return new ResultsReaderSpFinish();
                case 60:
                    return new ErrorCorrection();
                case 61:
                    return new RawFileTester();
                case 62:
                    return new ConfigureCombinedFolder();
                case 41:
                    return new CombineFiles();
                case 63:
                    return new FdrFilter();
                case 93:
                    return new FdrFilterDia();
                case 94:
                    return new ResultsReaderDiaFinish();
                case 90:
                    return new FdrFilterXl();
                case 64:
                    return new FdrFilterSp();
                case 46:  //46
                    return new ProteinAssembler();
                case 65:
                    return new ProteinFileCreator();
                case 66:
                    return new QuantOnlyRecalibration();
                case 68:
                    return new MassDifferenceFinder();
                case 69:
                    return new MsmsConnector();
                case 70:
                    return new SearchPreparation();
                case 71:
                    return new UpdateIdentifications();
                case 72:
                    return new UPeptideAssembler();
                case 80:
                    return new CombinedSearcherCrosslink();
                case 73:
                    return new CombinedSearcher();
                case 75:
                    return new GridValues();
                case 76:
                    return new MassTraceValues();
                case 74:
                    return new SecpepSearcher();
                case 67:
                    return new IdentifyMatches();
                case 77:
                    return new LibraryFileMatch();
                case 7:
                    return new TmpFileCleanup();
                case 78:
                    return new PrepareCrosslinkSearch();
                case 79:
                    return new CombineFilesCrosslink();
                case 25:
                    return new PrepareTableTims();
                case 26:
                    return new WriteTableTims();
                case 27:
                    return new FinishTableTims();
                case 81:
                    return new ResultsReaderCross();
                case 82:
                    return new ResultsReaderCrossFinish();
                case 83:
                    return new NeucodeQuantification();
                case 84:
                    return new NeucodeRecalibration();
                case 85:
                    return new CombineFilesTims();
                case 86:
                    return new WorkNgs.VariantExtraction();
                case 87:
                    return new WorkNgs.VariantMerge();
                case 88:
                    return new WorkNgs.VariantAnnotation();
                case 91:
                    return new IsotopeCalc();
                // The only case written with the constant. It is 92 and follows any renumbering of
                // the chain.
                case MaxQuantWorkDispatcher.taskDiaPreparation:
                    return new DiaPreparation();
                // Any number without a worker ends the task process with this exception.
                default:
                    throw new ArgumentException("Invalid task type: " + taskType);
            }
        }

    }
}
