using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.Work
{
    /// <summary>
    /// The steps of an analysis of data-dependent runs, in the order they run, for the given
    /// parameters. Each step reads the parameter file of epar and what the steps before it wrote.
    /// Runs with ion mobility take the TIMS variants of feature detection, file combination and
    /// table writing.
    /// </summary>
    public static class MaxQuantWorkflow
    {
        /// <summary>Number of table groups WriteTables writes (task indices 0..17).</summary>
        public const int tableCount = 18;

        /// <summary>Number of table groups WriteTablesTims writes (task indices 0..8).</summary>
        public const int tableCountTims = 9;

        /// <summary>
        /// Tables written in parts, one task per table and raw file after the table groups
        /// (msmsScans, ms3Scans, msScans, allPeptides, mzRange; with TIMS allPeptides and the two
        /// PASEF scan tables), which the finishing step joins.
        /// </summary>
        public const int perFileTableCount = 5;

        public const int perFileTableCountTims = 3;

        public static List<WorkDispatcher> GetJobs(MaxQuantParams mqpar, ExecutionParams epar)
        {
            bool tims = MaxQuantTasks.CheckHasIonMobilityFiles(mqpar);
            string searchFolder = mqpar.GetSearchFolder();
            List<WorkDispatcher> jobs = new List<WorkDispatcher>
            {
                new InitializeWorkflow(epar),
                new RawFileTester(epar)
            };
            if (tims)
            {
                jobs.Add(new FeatureDetectionTims(epar));
                jobs.Add(new FeatureClusteringTims(epar));
                jobs.Add(new DeisotopingTims(epar));
                jobs.Add(new MsmsPreparationTims(epar, true));
            }
            else
            {
                jobs.Add(new FeatureDetection(epar));
                jobs.Add(new MassCalculator(epar));
            }
            // Reporter-ion runs need the precursor intensity fractions of their MS/MS scans.
            if (mqpar.calcPeakProperties || mqpar.groups.Any(g => g.lcmsRunType is ReporterIon))
            {
                jobs.Add(new CalcPeakProperties(epar));
            }
            jobs.Add(new ConfigureCombinedFolder(epar));
            jobs.Add(new SearchPreparation(epar));
            // First search, on which the masses are recalibrated, then the main search.
            jobs.Add(tims ? (WorkDispatcher)new CombineFilesTims(epar, true) : new CombineFiles(epar, true));
            jobs.Add(new CombinedSearcher(epar, searchFolder, true));
            jobs.Add(new ResultReaderForRecalibration(epar));
            jobs.Add(new MassRecalibration(epar));
            if (mqpar.groups.Any(g => Equals(g.lcmsRunType, LcmsRunTypes.quantificationOnly)))
            {
                jobs.Add(new QuantOnlyRecalibration(epar));
            }
            jobs.Add(tims ? (WorkDispatcher)new MsmsPreparationTims(epar, false) : new MsmsPreparationForMainSearch(epar));
            jobs.Add(tims ? (WorkDispatcher)new CombineFilesTims(epar, false) : new CombineFiles(epar, false));
            jobs.Add(new CombinedSearcher(epar, searchFolder, false));
            jobs.Add(new ResultsReader(epar));
            jobs.Add(new ResultsReaderFinish(epar));
            // Quantification of labels in the spectra of identified features, which the protein
            // assembly reads.
            if (mqpar.HasNeuCode)
            {
                jobs.Add(new NeucodeRecalibration(epar));
                jobs.Add(new NeucodeQuantification(epar));
            }
            if (mqpar.groups.Any(g => g.IsReporterIon()))
            {
                jobs.Add(new ReporterIonQuant(epar));
            }
            if (mqpar.isotopeCalc)
            {
                jobs.Add(new IsotopeCalc(epar));
            }
            if (mqpar.msmsConnection)
            {
                jobs.Add(new MsmsConnector(epar));
            }
            // The mass error normalization that de novo sequencing reads.
            if (mqpar.deNovoSequencing)
            {
                jobs.Add(new ErrorCorrection(epar));
            }
            // DIA runs: the fragments of each isolation window are grouped and searched against
            // the peptides in its mass range, then read into identifications of their own.
            if (mqpar.HasDia)
            {
                jobs.Add(new DiaPreparation(epar));
                jobs.Add(new ResultsReaderDia(epar));
                jobs.Add(new ResultsReaderDiaFinish(epar));
            }
            if (mqpar.groups != null && mqpar.groups.Any(g => g != null && g.matchLibraryFromFile))
            {
                jobs.Add(new LibraryFileMatch(epar));
            }
            // The second peptide search: the spectra of unidentified multiplets are searched
            // again for co-fragmented peptides.
            bool secpep = mqpar.secondPeptide && !tims;
            if (secpep)
            {
                jobs.Add(new SecPepMsmsGenerator(epar));
                jobs.Add(new SecpepCombineFiles(epar));
                jobs.Add(new SecpepSearcher(epar, searchFolder));
                jobs.Add(new ResultsReaderSp(epar));
                jobs.Add(new ResultsReaderSpFinish(epar));
            }
            jobs.Add(new RtAlign(epar));
            if (mqpar.matchBetweenRuns)
            {
                jobs.Add(new MatchBetweenRunsWorker(epar));
                if (mqpar.matchBetweenRunsFdr)
                {
                    jobs.Add(new MatchingBetweenRunsFdr(epar));
                }
            }
            if (mqpar.groups != null && mqpar.groups.Any(g => g != null && g.reQuantify))
            {
                jobs.Add(new ReQuantifier(epar));
            }
            // Predicted compositions are checked when the identifications are filtered.
            if (mqpar.compositionPrediction == CompositionPredictionMode.Predict && !tims)
            {
                jobs.Add(new CompositionPredictionPredict(epar));
            }
            jobs.Add(new IdentificationFilter(epar, tims));
            if (secpep)
            {
                jobs.Add(new IdentificationFilterSp(epar));
            }
            jobs.Add(new FdrFilter(epar));
            if (mqpar.HasDia)
            {
                jobs.Add(new FdrFilterDia(epar));
            }
            if (secpep)
            {
                jobs.Add(new FdrFilterSp(epar));
            }
            // Searches on the filtered identifications: unidentified spectra and features as
            // identified peptides with a mass shift, de novo sequences of all MS/MS.
            if (mqpar.dependentPeptides && !tims)
            {
                jobs.Add(new DependentPeptide(epar));
                jobs.Add(new DependentExtendedPeptide(epar));
                jobs.Add(new DependentPeptideHistogram(epar));
                jobs.Add(new DependentPeptidePep(epar));
                jobs.Add(new DependentPeptideApplyFdr(epar));
                jobs.Add(new DependentCalculator(epar));
                jobs.Add(new DependentRequantification(epar));
            }
            if (mqpar.massDifferenceSearch && !tims)
            {
                jobs.Add(new MassDifferenceFinder(epar));
            }
            if (mqpar.deNovoSequencing && !tims)
            {
                jobs.Add(new DenovoSequencer(epar));
            }
            if (mqpar.compositionPrediction == CompositionPredictionMode.Train && !tims)
            {
                jobs.Add(new CompositionPredictionTrain(epar));
            }
            jobs.Add(new PrepareProteinAssembly(epar));
            jobs.Add(new ProteinAssembler(epar));
            if (mqpar.matchBetweenRuns && mqpar.matchUnidentifiedFeatures)
            {
                jobs.Add(new UPeptideAssembler(epar));
            }
            jobs.Add(new FinishProteinAssembly(epar));
            // The cross-link search: its database is built from the peptides and protein groups
            // identified above; its hits go to the crosslinkMsms table.
            if (mqpar.HasCrosslink)
            {
                jobs.Add(new PrepareCrosslinkSearch(epar, searchFolder));
                jobs.Add(new CombineFilesCrosslink(epar));
                jobs.Add(new CombinedSearcherCrosslink(epar, searchFolder));
                jobs.Add(new ResultsReaderCross(epar));
                jobs.Add(new ResultsReaderCrossFinish(epar));
                jobs.Add(new IdentificationFilterXl(epar));
                jobs.Add(new FdrFilterXl(epar));
            }
            // The identifications of each run are pruned to the peptides that survived the protein
            // assembly's filtering.
            if (mqpar.dependentPeptides)
            {
                jobs.Add(new UpdateIdentifications(epar));
            }
            if (mqpar.HasLfq)
            {
                for (int i = 0; i < mqpar.LfqGroupCount; i++)
                {
                    // Normalization coefficients, then the protein intensities in parallel parts,
                    // which the collection merges.
                    jobs.Add(new LfqNorm(epar, i));
                    jobs.Add(new LfqQuant(epar, i, false));
                    jobs.Add(new LfqCollect(epar, i, false));
                }
            }
            // AVALON learns from the iBAQ values, with the fit that the iBAQ step writes.
            if (mqpar.ibaq || mqpar.avalon)
            {
                jobs.Add(new IbaqWorker(epar));
            }
            if (mqpar.top3)
            {
                jobs.Add(new Top3Worker(epar));
            }
            if (mqpar.avalon)
            {
                jobs.Add(new AvalonWorker(epar));
            }
            if (tims)
            {
                jobs.Add(new PrepareTableTims(epar));
                jobs.Add(new WriteTableTims(epar, tableCountTims + perFileTableCountTims * mqpar.FileCount));
                jobs.Add(new FinishTableTims(epar));
            }
            else
            {
                // The densities of features, identifications and MS/MS over time and m/z that the
                // msScans and mzRange tables show.
                jobs.Add(new ComplexityCalculator(epar));
                jobs.Add(new PrepareTable(epar));
                jobs.Add(new WriteTable(epar, tableCount + perFileTableCount * mqpar.FileCount));
                jobs.Add(new FinishTable(epar));
            }
            jobs.Add(new TmpFileCleanup(epar));
            return jobs;
        }
    }
}
