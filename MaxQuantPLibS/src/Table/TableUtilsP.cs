/*
 * Writes the analysis output tables as paired text (.txt) and serialized (.ser) files and records
 * where each table sits in its files through CombinedData. The expected order is: PrepareTables
 * (or PrepareTablesTims) once to create the output folders and clear old table indices, then
 * WriteTables (or WriteTablesTims) once per task index, then FinishTables (or FinishTablesTims)
 * once to collapse per-file parts and assemble mzTab. A task index selects either one combined
 * table (protein groups, sites, peptides, evidence, the PDF column documentation and so on) or,
 * past the fixed range, one table kind for one raw file. Each writer re-reads the parameter file
 * and opens its own CombinedData from the combined folder rather than sharing objects with other
 * tasks. Small helpers at the end build annotated sequences and read multiplicities across raw
 * files.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.RunTypes;
using BaseLibS.Table;
using BaseLibS.Mol;
using BaseLibS.Util;
using iTextSharp.text;
using iTextSharp.text.pdf;
using MsLib.Data.Psm;
using MsLib.Data.Protein;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Utils.Util;
using BaseLibS.Num;
using Utils.Num;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// Every member is static and every field is a const, so the class keeps no mutable state
    /// between calls; all results end up on disk or in CombinedData's persisted positions.
    /// </summary>
    public static class TableUtilsP
    {
        /// <summary>
        /// Size limits shared with table builders: 255 characters per cell entry and a width of 45
        /// for ID columns.
        /// </summary>
        public const int maxCellEntryLen = 255;
        public const int idColumnWidth = 45;

        /// <summary>
        /// Column header texts. The ratio headers come in triples for the H/L, M/L and H/M label
        /// pairs, one triple per derived quantity: plain, normalized, shift, variability,
        /// unmodified peptide, count, iso-count, type, localized, nmods and outliers.
        /// </summary>
        public const string proteinGroupIds = "Protein group IDs";
        public const string modPeptideIds = "Mod. peptide IDs";
        public const string modPeptideId = "Mod. peptide ID";
        public const string siteIds = " site IDs";
        public const string ratioHl = "Ratio H/L";
        public const string ratioMl = "Ratio M/L";
        public const string ratioHm = "Ratio H/M";
        public const string ratioHlNormalized = "Ratio H/L normalized";
        public const string ratioMlNormalized = "Ratio M/L normalized";
        public const string ratioHmNormalized = "Ratio H/M normalized";
        public const string ratioHlShift = "Ratio H/L shift";
        public const string ratioMlShift = "Ratio M/L shift";
        public const string ratioHmShift = "Ratio H/M shift";
        public const string ratioHlVariability = "Ratio H/L variability [%]";
        public const string ratioMlVariability = "Ratio M/L variability [%]";
        public const string ratioHmVariability = "Ratio H/M variability [%]";
        public const string ratioHlUnmodPep = "Ratio H/L unmod. pep.";
        public const string ratioMlUnmodPep = "Ratio M/L unmod. pep.";
        public const string ratioHmUnmodPep = "Ratio H/M unmod. pep.";
        public const string ratioHlCount = "Ratio H/L count";
        public const string ratioMlCount = "Ratio M/L count";
        public const string ratioHmCount = "Ratio H/M count";
        public const string ratioHlIsoCount = "Ratio H/L iso-count";
        public const string ratioMlIsoCount = "Ratio M/L iso-count";
        public const string ratioHmIsoCount = "Ratio H/M iso-count";
        public const string ratioHlType = "Ratio H/L type";
        public const string ratioMlType = "Ratio M/L type";
        public const string ratioHmType = "Ratio H/M type";
        public const string ratioHlLocalized = "Ratio H/L localized";
        public const string ratioMlLocalized = "Ratio M/L localized";
        public const string ratioHmLocalized = "Ratio H/M localized";
        public const string ratioHlNmods = "Ratio H/L nmods";
        public const string ratioMlNmods = "Ratio M/L nmods";
        public const string ratioHmNmods = "Ratio H/M nmods";
        public const string ratioHlOutliers = "Ratio H/L outliers";
        public const string ratioMlOutliers = "Ratio M/L outliers";
        public const string ratioHmOutliers = "Ratio H/M outliers";
        /// <summary>
        /// Occupancy headers, one per label state L, M and H.
        /// </summary>
        public const string occupancyL = "Occupancy L";
        public const string occupancyM = "Occupancy M";
        public const string occupancyH = "Occupancy H";
        /// <summary>
        /// Headers for the flag columns that mark contaminant and reverse-database entries.
        /// </summary>
        public const string contaminant = "Potential contaminant";
        public const string reverse = "Reverse";
        /// <summary>
        /// Description texts that go with the headers above; the intensity texts cover L, M and H
        /// separately, and the ratio texts cover each label pair in plain and normalized form.
        /// </summary>
        public const string descIntensities = "The separate intensities of the peaks making up the isotope cluster of the label partner.";
        public const string descIntensityL = "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.";
        public const string descIntensityM = "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.";
        public const string descIntensityH = "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.";
        public const string descRatioHl = "The ratio between two heavy and light label partners.";
        public const string descRatioHlNormalized = "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.";
        public const string descRatioMl = "The ratio between two medium and light label partners.";
        public const string descRatioMlNormalized = "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.";
        public const string descRatioHm = "The ratio between two heavy and medium label partners.";
        public const string descRatioHmNormalized = "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.";
        public const string descRatioCount = "Number of redundant peptides (MS1 features) used for quantitation.";
        public const string descRatioIsoCount = "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.";
        public const string descRatioVariability = "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.";
        public const string descPep = "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.";

        /// <summary>
        /// Must run before any WriteTables call. It reads the parameter file, makes sure the final
        /// txt and ser folders exist and removes the stored indices of the five per-file tables
        /// that FinishTables later rebuilds.
        /// </summary>
        public static void PrepareTables(string parameterFile)
        {
            var mqpar = MaxQuantParams.Read(parameterFile);
            // The final folders have to exist because WriteTables moves finished files into them,
            // and File.Move throws when the target directory is missing.
            if (!Directory.Exists(mqpar.TxtFolder))
            {
                Directory.CreateDirectory(mqpar.TxtFolder);
            }
            if (!Directory.Exists(mqpar.SerFolder))
            {
                Directory.CreateDirectory(mqpar.SerFolder);
            }
            // The indices cleared here are exactly those FinishTables sets again: MS3 scans, all
            // peptides, MS/MS scans, MS scans and m/z range.
            var combinedData = new CombinedData(mqpar.CombinedFolder);
            combinedData.DeleteMs3ScansTableIndices();
            combinedData.DeleteAllPeptidesTableIndices();
            combinedData.DeleteMsmsScansTableIndices();
            combinedData.DeleteMsScansTableIndices();
            combinedData.DeleteMzRangeTableIndices();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// TIMS counterpart of PrepareTables: the same folder setup, but it clears only the indices
        /// of the three per-file tables FinishTablesTims rebuilds, namely all peptides, PASEF MS/MS
        /// scans and accumulated PASEF MS/MS scans.
        /// </summary>
        public static void PrepareTablesTims(string parameterFile)
        {
            var mqpar = MaxQuantParams.Read(parameterFile);
            if (!Directory.Exists(mqpar.TxtFolder))
            {
                Directory.CreateDirectory(mqpar.TxtFolder);
            }
            if (!Directory.Exists(mqpar.SerFolder))
            {
                Directory.CreateDirectory(mqpar.SerFolder);
            }
            // A CombinedData opened on the combined folder named in the parameters, not on a
            // folder passed by the caller.
            var combinedData = new CombinedData(mqpar.CombinedFolder);
            combinedData.DeleteAllPeptidesTableIndices();
            combinedData.DeletePasefMsmsScansTableIndices();
            combinedData.DeleteAccumulatedPasefMsmsScansTableIndices();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Runs one TIMS table task. When a main temp folder is configured, the task writes into
        /// temp folders chosen by taskIndex and then moves each produced file into the final txt
        /// and ser folders; otherwise it writes straight into the final folders. The task numbering
        /// is that of WriteTablesTimsImpl.
        /// </summary>
        public static void WriteTablesTims(string combinedFolder, string mqparFile, int taskIndex)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            // The final folders are kept aside because, in the temp branch, the local names
            // txtFolder and serFolder refer to the temp folders.
            var txtFolder0 = mqpar.TxtFolder; 
            var serFolder0 = mqpar.SerFolder;
            var tempFolder = mqpar.GetMainTempFolder();
            // A null main temp folder selects the direct-write branch at the end.
            if (tempFolder != null)
            {
                var serFolder = mqpar.TempSerFolder(taskIndex);
                var txtFolder = mqpar.TempTxtFolder(taskIndex);
                // Creation is polled every 50 ms until the directory is visible, so the table
                // writer that follows never opens files in a folder that is not there yet.
                Directory.CreateDirectory(serFolder);
                while (!Directory.Exists(serFolder))
                    Thread.Sleep(50);
                Directory.CreateDirectory(txtFolder);
                while (!Directory.Exists(txtFolder))
                    Thread.Sleep(50);
                WriteTablesTimsImpl(combinedFolder, txtFolder, serFolder, mqparFile, taskIndex);
                string resultFile;
                // Each temp text file replaces a same-named file in the final txt folder. The old
                // file is deleted and the loop waits until the deletion is visible, because
                // File.Move throws when the destination already exists.
                foreach (var txtFile in Directory.GetFiles(txtFolder))
                {
                    resultFile = txtFolder0 + Path.DirectorySeparatorChar + Path.GetFileName(txtFile);
                    if (File.Exists(resultFile))
                        File.Delete(resultFile);
                    while (File.Exists(resultFile))
                        Thread.Sleep(50);
                    File.Move(txtFile, resultFile);
                }
                // Serialized files go through the same delete, wait and move sequence into the
                // final ser folder.
                foreach (var serFile in Directory.GetFiles(serFolder))
                {
                    resultFile = serFolder0 + Path.DirectorySeparatorChar + Path.GetFileName(serFile);
                    if (File.Exists(resultFile))
                        File.Delete(resultFile);
                    while (File.Exists(resultFile))
                        Thread.Sleep(50);
                    File.Move(serFile, resultFile);
                }
                // Directory.Delete without the recursive flag throws on a non-empty folder, so
                // both temp folders are polled until the moves above have emptied them.
                while (Directory.GetFiles(serFolder).Length != 0)
                    Thread.Sleep(50);
                while (Directory.GetFiles(txtFolder).Length != 0)
                    Thread.Sleep(50);
                Directory.Delete(serFolder);
                Directory.Delete(txtFolder);
            }
            else
                WriteTablesTimsImpl(combinedFolder, txtFolder0, serFolder0, mqparFile, taskIndex);
        }

        /// <summary>
        /// Runs one standard table task with the same staging as WriteTablesTims: with a main temp
        /// folder the files are written per task and then moved over any existing final files;
        /// without one they are written directly. Example: taskIndex 7 writes evidence.txt and
        /// evidence.ser into the temp folders for task 7, which are then moved into the final txt
        /// and ser folders.
        /// </summary>
        public static void WriteTables(string combinedFolder, string mqparFile, int taskIndex)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var txtFolder0 = mqpar.TxtFolder;
            var serFolder0 = mqpar.SerFolder;
            // When GetMainTempFolder returns null no moving or cleanup happens and WriteTablesImpl
            // writes straight into the final folders.
            var tempFolder = mqpar.GetMainTempFolder();
            if (tempFolder != null)
            {
                // Both temp folder paths come from the task index, so each task index stages its
                // files in its own pair of folders.
                var serFolder = mqpar.TempSerFolder(taskIndex);
                var txtFolder = mqpar.TempTxtFolder(taskIndex);
                Directory.CreateDirectory(serFolder);
                while (!Directory.Exists(serFolder))
                    Thread.Sleep(50);
                Directory.CreateDirectory(txtFolder);
                while (!Directory.Exists(txtFolder))
                    Thread.Sleep(50);
                WriteTablesImpl(combinedFolder, txtFolder, serFolder, mqparFile, taskIndex);
                string resultFile;
                // Existing final files of the same name are removed first because File.Move
                // refuses to overwrite.
                foreach (var txtFile in Directory.GetFiles(txtFolder))
                {
                    resultFile = txtFolder0 + Path.DirectorySeparatorChar + Path.GetFileName(txtFile);
                    if (File.Exists(resultFile))
                        File.Delete(resultFile);
                    while (File.Exists(resultFile))
                        Thread.Sleep(50);
                    File.Move(txtFile, resultFile);
                }
                foreach (var serFile in Directory.GetFiles(serFolder))
                {
                    resultFile = serFolder0 + Path.DirectorySeparatorChar + Path.GetFileName(serFile);
                    if (File.Exists(resultFile))
                        File.Delete(resultFile);
                    while (File.Exists(resultFile))
                        Thread.Sleep(50);
                    File.Move(serFile, resultFile);
                }
                // Both temp folders are deleted only once they are empty, since the non-recursive
                // Directory.Delete would otherwise throw.
                while (Directory.GetFiles(serFolder).Length != 0)
                    Thread.Sleep(50);
                while (Directory.GetFiles(txtFolder).Length != 0)
                    Thread.Sleep(50);
                Directory.Delete(serFolder);
                Directory.Delete(txtFolder);
            }
            else
                WriteTablesImpl(combinedFolder, txtFolder0, serFolder0, mqparFile, taskIndex);
        }

        /// <summary>
        /// Run after all TIMS table tasks. For each per-file table whose write flag is on, the
        /// per-file parts are handed to MaxQuantUtils.CollapseFiles by base file name and file
        /// count, and the position list it returns through its first argument is stored on
        /// CombinedData. Tables whose flag is off are skipped and their positions are not set.
        /// </summary>
        public static void FinishTablesTims(string combinedFolder, string mqparFile)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var txtFolder = mqpar.TxtFolder;
            var serFolder = mqpar.SerFolder;
            var combinedData = new CombinedData(combinedFolder);
            // nExp is the number of raw files, the same FilePaths.Length that
            // WriteRemainingTablesTims uses to split task indices into table kind and file index.
            var nExp = mqpar.FilePaths.Length;
            if (mqpar.writeAllPeptidesTable)
            {
                // The list starts empty, is filled by CollapseFiles and is then stored as the
                // all-peptides table positions.
                var allpeptidesTableFilePos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(allpeptidesTableFilePos, txtFolder, serFolder, nExp, "allPeptides.txt",
                    "allPeptides.ser");
                combinedData.SetAllPeptidesTableFilePos(allpeptidesTableFilePos);
            }
            if (mqpar.writePasefMsmsScansTable)
            {
                // Positions of the collapsed PASEF MS/MS scans table; the accumulated table below
                // follows the same pattern with its own file names and setter.
                var msmsScansTableFilePos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(msmsScansTableFilePos, txtFolder, serFolder, nExp, "pasefMsmsScans.txt",
                    "pasefMsmsScans.ser");
                combinedData.SetPasefMsmsScansTableFilePos(msmsScansTableFilePos);
            }
            if (mqpar.writeAccumulatedPasefMsmsScansTable)
            {
                var msmsScansTableFilePos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(msmsScansTableFilePos, txtFolder, serFolder, nExp, "accumulatedPasefMsmsScans.txt",
                    "accumulatedPasefMsmsScans.ser");
                combinedData.SetAccumulatedPasefMsmsScansTableFilePos(msmsScansTableFilePos);
            }
        }

        /// <summary>
        /// Standard counterpart of FinishTablesTims: collapses the per-file MS/MS scans, MS3 scans,
        /// MS scans, all peptides and m/z range parts, each only when its write flag is on, stores
        /// each position list on CombinedData and finally assembles mzTab.txt when mzTab output is
        /// enabled.
        /// </summary>
        public static void FinishTables(string combinedFolder, string mqparFile)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var txtFolder = mqpar.TxtFolder;
            var serFolder = mqpar.SerFolder;
            var combinedData = new CombinedData(combinedFolder);
            // The file count must match the one WriteRemainingTables used, because each part file
            // name carries its file index.
            var nExp = mqpar.FilePaths.Length;
            if (mqpar.writeMsmsScansTable)
            {
                var msmsScansTableFilePos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(msmsScansTableFilePos, txtFolder, serFolder, nExp, "msmsScans.txt",
                    "msmsScans.ser");
                combinedData.SetMsmsScansTableFilePos(msmsScansTableFilePos);
            }
            if (mqpar.writeMs3ScansTable)
            {
                var ms3ScansTableFilePos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(ms3ScansTableFilePos, txtFolder, serFolder, nExp, "ms3Scans.txt",
                    "ms3Scans.ser");
                combinedData.SetMs3ScansTableFilePos(ms3ScansTableFilePos);
            }
            if (mqpar.writeMsScansTable)
            {
                var msScansTableFilePos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(msScansTableFilePos, txtFolder, serFolder, nExp, "msScans.txt",
                    "msScans.ser");
                combinedData.SetMsScansTableFilePos(msScansTableFilePos);
            }
            if (mqpar.writeAllPeptidesTable)
            {
                var allpeptidesTableFilePos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(allpeptidesTableFilePos, txtFolder, serFolder, nExp, "allPeptides.txt",
                    "allPeptides.ser");
                combinedData.SetAllPeptidesTableFilePos(allpeptidesTableFilePos);
            }
            // The m/z range positions are collected in a local named like the MS/MS one but stored
            // with SetMzRangeTableFilePos.
            if (mqpar.writeMzRangeTable)
            {
                var msmsScansTableFilePos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(msmsScansTableFilePos, txtFolder, serFolder, nExp, "mzRange.txt",
                    "mzRange.ser");
                combinedData.SetMzRangeTableFilePos(msmsScansTableFilePos);
            }
            // The mzTab section files are written by tasks 13 to 16 into the txt folder, so this
            // call only works once all those tasks have finished and their files are in the final
            // txt folder.
            if (mqpar.writeMzTab)
            {
                CollapseMzTabFiles(txtFolder);
            }
        }

        /// <summary>
        /// Builds mzTab.txt in baseFolder from the section files. Any previous mzTab.txt is deleted
        /// first because File.Move throws if the destination exists; then the metadata section file
        /// is renamed to become the start of the result, and the protein and PSM section files are
        /// appended in that order and deleted afterwards. File.Move throws if metadataSection.txt
        /// is absent.
        /// </summary>
        private static void CollapseMzTabFiles(string baseFolder)
        {
            var resultFile = Path.Combine(baseFolder, "mzTab.txt");
            if (File.Exists(resultFile))
                File.Delete(resultFile);
            File.Move(Path.Combine(baseFolder, "metadataSection.txt"), resultFile);
            var sectionFile = Path.Combine(baseFolder, "proteinSection.txt");
            // Appending happens after the move, so the metadata section stays at the top and the
            // protein section follows it.
            MaxQuantUtils.Append(resultFile, sectionFile);
            File.Delete(sectionFile);
            sectionFile = Path.Combine(baseFolder, "peptideSection.txt");
            File.Delete(sectionFile);
            sectionFile = Path.Combine(baseFolder, "psmSection.txt");
            MaxQuantUtils.Append(resultFile, sectionFile);
            File.Delete(sectionFile);
        }

        /// <summary>
        /// Maps a standard task index to one table writer. Indices 0 to 17 each select one combined
        /// table, and several of them return without writing when their feature is switched off.
        /// Indices from 18 on are passed, minus 18, to WriteRemainingTables, which covers five
        /// per-file table kinds times the number of raw files, so with 4 raw files the valid range
        /// is 0 to 37 and larger indices throw.
        /// </summary>
        private static void WriteTablesImpl(string combinedFolder, string txtFolder, string serFolder, string mqparFile,
            int taskIndex)
        {
            switch (taskIndex)
            {
                case 0:
                    WriteTablesProteinGroups(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 1:
                    WriteTablesSites(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 2:
                    WriteTablesCustomQuant(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 3:
                    // false here and true in the TIMS dispatcher; the flag only reaches
                    // SummaryTable.Fill.
                    WriteTablesSummary(mqparFile, combinedFolder, txtFolder, serFolder, false);
                    break;
                case 4:
                    WriteTablesParameters(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 5:
                    WriteTablesPeptides(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 6:
                    WriteTablesModSpecPeptides(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 7:
                    WriteTablesEvidence(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 8:
                    WriteTablesMsms(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 9:
                    WriteTablesMatchedFeatures(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 10:
                    // Task 10 produces the PDF column documentation in the txt folder and writes
                    // nothing to the ser folder.
                    WriteDocumentation(mqparFile, combinedFolder, txtFolder);
                    break;
                case 11:
                    WriteTablesLibraryMatch(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 12:
                    WriteTablesCrosslinkMsms(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 13:
                    WriteTablesMzTabProteinSection(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 14:
                    WriteTablesMzTabPeptideSection(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 15:
                    WriteTablesMzTabPsmSection(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 16:
                    WriteTablesMzTabMetadataSection(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 17:
                    WriteTablesDependentPeptidesTable(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                default:
                    // Example: taskIndex 25 with 3 raw files gives job index 7, which
                    // WriteRemainingTables splits into table kind 7 / 3 = 2 (MS scans) and file 7
                    // % 3 = 1.
                    WriteRemainingTables(taskIndex - 18, mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
            }
        }

        /// <summary>
        /// TIMS dispatcher. Indices 0 to 8 call the same writers as the first nine standard tasks,
        /// except that the summary table gets isTims = true. From 9 on, taskIndex - 9 goes to
        /// WriteRemainingTablesTims, which has three per-file table kinds, so with 2 raw files the
        /// valid range is 0 to 14.
        /// </summary>
        private static void WriteTablesTimsImpl(string combinedFolder, string txtFolder, string serFolder, string mqparFile,
            int taskIndex)
        {
            switch (taskIndex)
            {
                case 0:
                    WriteTablesProteinGroups(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 1:
                    WriteTablesSites(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 2:
                    WriteTablesCustomQuant(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 3:
                    WriteTablesSummary(mqparFile, combinedFolder, txtFolder, serFolder, true);
                    break;
                case 4:
                    WriteTablesParameters(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 5:
                    WriteTablesPeptides(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 6:
                    WriteTablesModSpecPeptides(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 7:
                    WriteTablesEvidence(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 8:
                    WriteTablesMsms(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                default:
                    // Example: taskIndex 12 with 2 raw files gives index 3, that is kind 3 / 2 = 1
                    // (PASEF MS/MS scans) for file 3 % 2 = 1.
                    WriteRemainingTablesTims(taskIndex - 9, mqparFile, txtFolder, serFolder);
                    break;
            }
        }

        /// <summary>
        /// Writes proteinGroups.txt and proteinGroups.ser. Columns are created before Fill adds the
        /// rows, and the writer is closed before its positions are read, stored as
        /// ProteinTableFilePos and persisted with WriteProteinTableFilePos. The same create, fill,
        /// close, store sequence is used by most combined tables below.
        /// </summary>
        private static void WriteTablesProteinGroups(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "proteinGroups.txt", 
                serFolder + Path.DirectorySeparatorChar + "proteinGroups.ser", mqpar.verboseColumnHeaders);
            // Column creation and filling receive the same protein name, gene name and
            // modification inputs, so the rows line up with the columns that were created.
            ProteinGroupTable.CreateColumns(tableWriter, combinedData, mqpar,
                combinedData.HasProteinNames, combinedData.HasGeneNames,
                combinedData.GetInternalModifications());
            ProteinGroupTable.Fill(tableWriter, combinedData, processedProteinsAndPeptides, mqpar,
                combinedData.HasProteinNames, combinedData.HasGeneNames, combinedData.AllEnzymes,
                combinedData.GetInternalModifications());
            tableWriter.Close();
            combinedData.ProteinTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteProteinTableFilePos();
        }

        /// <summary>
        /// Writes the mzTab protein section as proteinSection.txt and .ser, only when mzTab output
        /// is on. It follows the protein groups pattern but stores no positions; CollapseMzTabFiles
        /// later appends the text file to mzTab.txt.
        /// </summary>
        private static void WriteTablesMzTabProteinSection(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            if (!mqpar.writeMzTab)
                return;
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "proteinSection.txt",
                serFolder + Path.DirectorySeparatorChar + "proteinSection.ser",
                mqpar.verboseColumnHeaders);
            MzTabProteinSection.CreateColumns(tableWriter, combinedData, mqpar,
                combinedData.HasProteinNames, combinedData.HasGeneNames,
                combinedData.GetInternalModifications());
            MzTabProteinSection.Fill(tableWriter, combinedData, processedProteinsAndPeptides, mqpar,
                combinedData.HasProteinNames, combinedData.HasGeneNames, combinedData.AllEnzymes,
                combinedData.GetInternalModifications());
            tableWriter.Close();
        }

        /// <summary>
        /// Writes crosslinkMsms.txt and .ser only when the parameters contain a crosslink. Column
        /// creation needs only the writer; FillAll writes all rows, and the positions are stored as
        /// CrosslinkMsmsTableFilePos.
        /// </summary>
        private static void WriteTablesCrosslinkMsms(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            if (!mqpar.HasCrosslink)
                return;
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "crosslinkMsms.txt",
                serFolder + Path.DirectorySeparatorChar + "crosslinkMsms.ser",
                mqpar.verboseColumnHeaders);
            CrosslinkMsmsTable.CreateColumns(tableWriter);
            CrosslinkMsmsTable.FillAll(tableWriter, combinedData, processedProteinsAndPeptides, mqpar,
                combinedData.HasProteinNames, combinedData.HasGeneNames, combinedData.AllEnzymes,
                combinedData.GetInternalModifications());
            tableWriter.Close();
            combinedData.CrosslinkMsmsTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteCrosslinkMsmsTableFilePos();
        }

        /// <summary>
        /// Writes proteinGroupsCustom.txt and .ser only when custom protein quantification is on.
        /// Columns and rows come from a CustomProteinQuantData built over the combined data, while
        /// the protein and gene name flags, enzymes and modifications are still read from
        /// CombinedData; the positions are stored as CustomProteinTableFilePos.
        /// </summary>
        private static void WriteTablesCustomQuant(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            if (!mqpar.customProteinQuantification)
                return;
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "proteinGroupsCustom.txt",
                serFolder + Path.DirectorySeparatorChar + "proteinGroupsCustom.ser",
                mqpar.verboseColumnHeaders);
            var customData = new Lfq.CustomProteinQuantData(combinedData);
            ProteinGroupTable.CreateColumns(tableWriter, customData, mqpar,
                combinedData.HasProteinNames, combinedData.HasGeneNames,
                combinedData.GetInternalModifications());
            ProteinGroupTable.Fill(tableWriter, customData, processedProteinsAndPeptides, mqpar,
                combinedData.HasProteinNames, combinedData.HasGeneNames, combinedData.AllEnzymes,
                combinedData.GetInternalModifications());
            tableWriter.Close();
            combinedData.CustomProteinTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteCustomProteinTableFilePos();
        }

        /// <summary>
        /// Writes one site table per internal modification. Each file name is the modification name
        /// with filename-unsafe characters replaced, followed by Sites.txt or Sites.ser. Each
        /// table's positions are stored under its modification index together with the total count,
        /// and all of them are persisted once after the loop; with no modifications no file is
        /// written but WriteSiteTableFilePos still runs.
        /// </summary>
        private static void WriteTablesSites(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            var modifications = combinedData.GetInternalModifications();
            for(int index = 0; index < modifications.Length; ++index)
            {
                var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + StringUtils.ReplaceCharactersForFilename(modifications[index])+ "Sites.txt",
                    serFolder + Path.DirectorySeparatorChar + StringUtils.ReplaceCharactersForFilename(modifications[index]) + "Sites.ser",
                    mqpar.verboseColumnHeaders);
                // The LFQ occupancy flag is computed the same way for columns and rows of the same
                // modification, keeping both in step.
                SiteTable.CreateColumns(tableWriter, combinedData, modifications[index], mqpar,
                    mqpar.IsLfqOccModification(modifications[index]));
                // Fill also gets the loop index, which matches the index under which the table
                // positions are stored below.
                SiteTable.Fill(tableWriter, combinedData, modifications[index], index, processedProteinsAndPeptides, mqpar,
                    mqpar.IsLfqOccModification(modifications[index]));
                tableWriter.Close();
                combinedData.SetSiteTableFilePos(tableWriter.GetFilePos(), index, modifications.Length);
            }

            combinedData.WriteSiteTableFilePos();
        }

        /// <summary>
        /// Writes summary.txt and .ser. isTims comes from the dispatcher and is passed only to
        /// Fill; column creation does not receive it. Positions are stored as SummaryTableFilePos.
        /// </summary>
        private static void WriteTablesSummary(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool isTims)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "summary.txt",
                serFolder + Path.DirectorySeparatorChar + "summary.ser",
                mqpar.verboseColumnHeaders);
            SummaryTable.CreateColumns(tableWriter, combinedData, mqpar);
            SummaryTable.Fill(tableWriter, combinedData, mqpar, combinedFolder, isTims);
            tableWriter.Close();
            combinedData.SummaryTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteSummaryTableFilePos();
        }

        /// <summary>
        /// Writes the mzTab metadata section only when mzTab output is on. It is the only combined
        /// table here that uses the six-argument writer constructor, and it stores no positions;
        /// the resulting metadataSection.txt becomes the head of mzTab.txt in CollapseMzTabFiles.
        /// </summary>
        private static void WriteTablesMzTabMetadataSection(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            if (!mqpar.writeMzTab)
                return;
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter =
                new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "metadataSection.txt",
                    serFolder + Path.DirectorySeparatorChar + "metadataSection.ser", false, false,
                    mqpar.verboseColumnHeaders, true);
            MzTabMetadataSection.CreateColumns(tableWriter, combinedData, mqpar);
            MzTabMetadataSection.Fill(tableWriter, combinedData, mqpar, combinedFolder);
            tableWriter.Close();
        }

        /// <summary>
        /// Writes parameters.txt and .ser. The column set is fixed because CreateColumns takes only
        /// the writer; the rows come from the internal modifications and the parameters, and
        /// positions are stored as ParametersTableFilePos.
        /// </summary>
        private static void WriteTablesParameters(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "parameters.txt",
                serFolder + Path.DirectorySeparatorChar + "parameters.ser",
                mqpar.verboseColumnHeaders);
            ParameterTable.CreateColumns(tableWriter);
            ParameterTable.Fill(tableWriter, combinedData.GetInternalModifications(), mqpar);
            tableWriter.Close();
            combinedData.ParametersTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteParametersTableFilePos();
        }

        /// <summary>
        /// Writes peptides.txt and .ser from the combined data and the processed protein set,
        /// storing positions as PeptideTableFilePos.
        /// </summary>
        private static void WriteTablesPeptides(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "peptides.txt",
                serFolder + Path.DirectorySeparatorChar + "peptides.ser",
                mqpar.verboseColumnHeaders);
            PeptideTable.CreateColumns(tableWriter, combinedData,
                mqpar);
            PeptideTable.Fill(tableWriter, combinedData, processedProteinsAndPeptides, mqpar);
            tableWriter.Close();
            combinedData.PeptideTableFilePos = tableWriter.GetFilePos();
            combinedData.WritePeptideTableFilePos();
        }

        /// <summary>
        /// Writes the mzTab peptide section only when mzTab output is on, without storing
        /// positions.
        /// </summary>
        private static void WriteTablesMzTabPeptideSection(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            if (!mqpar.writeMzTab)
                return;
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "peptideSection.txt",
                serFolder + Path.DirectorySeparatorChar + "peptideSection.ser",
                mqpar.verboseColumnHeaders);
            MzTabPeptideSection.CreateColumns(tableWriter, combinedData, mqpar);
            MzTabPeptideSection.Fill(tableWriter, combinedData, processedProteinsAndPeptides, mqpar);
            tableWriter.Close();
        }

        /// <summary>
        /// Writes modificationSpecificPeptides.txt and .ser; positions are stored as
        /// ModifiedPeptideTableFilePos. Unlike the peptides table, no protein set is loaded.
        /// </summary>
        private static void WriteTablesModSpecPeptides(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "modificationSpecificPeptides.txt",
                serFolder + Path.DirectorySeparatorChar + "modificationSpecificPeptides.ser",
                mqpar.verboseColumnHeaders);
            ModificationSpecificPeptideTable.CreateColumns(tableWriter, combinedData, mqpar);
            ModificationSpecificPeptideTable.Fill(tableWriter, combinedData, mqpar);
            tableWriter.Close();
            combinedData.ModifiedPeptideTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteModifiedPeptideTableFilePos();
        }

        /// <summary>
        /// Writes evidence.txt and .ser from combined data and parameters; positions are stored as
        /// EvidenceTableFilePos.
        /// </summary>
        private static void WriteTablesEvidence(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "evidence.txt",
                serFolder + Path.DirectorySeparatorChar + "evidence.ser",
                mqpar.verboseColumnHeaders);
            EvidenceTable.CreateColumns(tableWriter, combinedData, mqpar);
            EvidenceTable.Fill(tableWriter, combinedData, mqpar);
            tableWriter.Close();
            combinedData.EvidenceTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteEvidenceTableFilePos();
        }

        /// <summary>
        /// Writes msms.txt and .ser; positions are stored as MsmsTableFilePos.
        /// </summary>
        private static void WriteTablesMsms(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "msms.txt",
                serFolder + Path.DirectorySeparatorChar + "msms.ser",
                mqpar.verboseColumnHeaders);
            MsmsTable.CreateColumns(tableWriter, combinedData, mqpar);
            MsmsTable.Fill(tableWriter, combinedData, mqpar);
            tableWriter.Close();
            combinedData.MsmsTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteMsmsTableFilePos();
        }

        /// <summary>
        /// Writes the mzTab PSM section only when mzTab output is on; CollapseMzTabFiles appends it
        /// after the protein section.
        /// </summary>
        private static void WriteTablesMzTabPsmSection(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            if (!mqpar.writeMzTab)
                return;
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "psmSection.txt",
                serFolder + Path.DirectorySeparatorChar + "psmSection.ser",
                mqpar.verboseColumnHeaders);
            MzTabPsmSection.CreateColumns(tableWriter, combinedData, mqpar);
            MzTabPsmSection.Fill(tableWriter, combinedData, mqpar);
            tableWriter.Close();
        }

        /// <summary>
        /// Writes matchedFeatures.txt and .ser. This builder's fill step is named FillTable and
        /// needs the processed protein set; positions are stored as MatchedFeaturesTableFilePos.
        /// </summary>
        private static void WriteTablesMatchedFeatures(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "matchedFeatures.txt",
                serFolder + Path.DirectorySeparatorChar + "matchedFeatures.ser",
                mqpar.verboseColumnHeaders);
            MatchedFeatureTable.CreateColumns(tableWriter, combinedData, mqpar);
            MatchedFeatureTable.FillTable(tableWriter, combinedData, processedProteinsAndPeptides, mqpar);
            tableWriter.Close();
            combinedData.MatchedFeaturesTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteMatchedFeaturesTableFilePos();
        }

        /// <summary>
        /// Writes libraryMatch.txt and .ser; positions are stored as LibraryMatchTableFilePos.
        /// </summary>
        private static void WriteTablesLibraryMatch(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "libraryMatch.txt",
                serFolder + Path.DirectorySeparatorChar + "libraryMatch.ser",
                mqpar.verboseColumnHeaders);
            LibraryMatchTable.CreateColumns(tableWriter, combinedData);
            LibraryMatchTable.Fill(tableWriter, combinedData, mqpar);
            tableWriter.Close();
            combinedData.LibraryMatchTableFilePos = tableWriter.GetFilePos();
            combinedData.WriteLibraryMatchTableFilePos();
        }

        /// <summary>
        /// Adds one section to the PDF: the table name as a size 20 title, the table description as
        /// justified size 10 text, both indented 36 points, each followed by a blank paragraph for
        /// spacing, then a grid listing every column of the model.
        /// </summary>
        private static void WriteDocumentationTable(ITableModel table, IElementListener document)
        {
            var paragraph = new Paragraph(table.Name)
            {
                IndentationLeft = 36,
                Alignment = Element.ALIGN_LEFT,
                Font = {Size = 20}
            };
            document.Add(paragraph);
            document.Add(new Paragraph(" "));
            paragraph = new Paragraph(table.Description)
            {
                Alignment = Element.ALIGN_JUSTIFIED,
                IndentationLeft = 36,
                Font = {Size = 10}
            };
            document.Add(paragraph);
            document.Add(new Paragraph(" "));
            // Body cells use 8-point Helvetica and the header row the same size in bold.
            var font = new Font(Font.HELVETICA, 8);
            var headerFont = new Font(Font.HELVETICA, 8, Font.BOLD);
            // Three columns with relative widths 1.75 : 0.75 : 3.0, so the name, separator and
            // description columns get about 32, 14 and 55 percent of the table width.
            var pdfTable = new PdfPTable(3) {TotalWidth = 250};
            pdfTable.SetWidths(new float[] {1.75f, 0.75f, 3.0f});
            pdfTable.AddCell(new PdfPCell(new Phrase("Name", headerFont)));
            pdfTable.AddCell(new PdfPCell(new Phrase("Separator", headerFont)));
            pdfTable.AddCell(new PdfPCell(new Phrase("Description", headerFont)));
            // One row per column of the model: its name, an empty separator cell and its
            // description, read by column index from 0 to ColumnCount - 1.
            for (int i = 0; i < table.ColumnCount; ++i)
            {
                pdfTable.AddCell(new PdfPCell(new Phrase(table.GetColumnName(i), font)));
                pdfTable.AddCell(new PdfPCell(new Phrase("", font)));
                var description = table.GetColumnDescription(i);
                pdfTable.AddCell(new PdfPCell(new Phrase(description, font)));
            }
            document.Add(pdfTable);
        }

        /// <summary>
        /// Writes tables.pdf in the txt folder describing the columns of the main tables. Each
        /// section is an empty DataTable2 whose columns are created with the same CreateColumns
        /// calls used when writing the data, so the PDF lists the columns these parameters and
        /// combined data produce; no rows are filled. Every section ends with a page break.
        /// </summary>
        private static void WriteDocumentation(string mqparFile, string combinedFolder, string txtFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var document = new Document(PageSize.A4);
            document.AddAuthor("Example Research Labs");
            document.AddSubject("MaxQuant table documentation.");
            // PdfWriter binds the document to a new FileStream opened with FileMode.Create, which
            // replaces an existing tables.pdf; Open has to follow this binding and come before the
            // first Add, and Close at the end finishes the PDF.
            PdfWriter.GetInstance(document, new FileStream(txtFolder + Path.DirectorySeparatorChar + "tables.pdf",
                FileMode.Create));
            document.Open();
            var table = new DataTable2("Summary", "");
            SummaryTable.CreateColumns(table, combinedData, mqpar);
            WriteDocumentationTable(table, document);
            document.NewPage();

            table = new DataTable2("Evidence", "");
            EvidenceTable.CreateColumns(table, combinedData, mqpar);
            WriteDocumentationTable(table, document);
            document.NewPage();

            table = new DataTable2("Peptides", "");
            PeptideTable.CreateColumns(table, combinedData, mqpar);
            WriteDocumentationTable(table, document);
            document.NewPage();

            table = new DataTable2("Modification-specific peptides", "");
            ModificationSpecificPeptideTable.CreateColumns(table, combinedData, mqpar);
            WriteDocumentationTable(table, document);
            document.NewPage();

            // One section per internal modification, titled the same way as the site table file
            // names.
            var modifications = combinedData.GetInternalModifications();
            foreach (var modification in modifications)
            {
                table = new DataTable2(StringUtils.ReplaceCharactersForFilename(modification) + "Sites", "");
                SiteTable.CreateColumns(table, combinedData, modification, mqpar, mqpar.IsLfqOccModification(modification));
                WriteDocumentationTable(table, document);
                document.NewPage();
            }

            table = new DataTable2("Protein groups", "");
            ProteinGroupTable.CreateColumns(table, combinedData, mqpar, 
                combinedData.HasProteinNames, combinedData.HasGeneNames, combinedData.GetInternalModifications());
            WriteDocumentationTable(table, document);
            document.NewPage();

            table = new DataTable2("All peptides", "");
            // The all-peptides columns depend on the amino acids present, built from the letters
            // in CombinedData.AllAas, as in FillAllPeptidesTable.
            AllPeptidesTable.CreateColumns(table, combinedData, AminoAcids.FromLetters(combinedData.AllAas), mqpar);
            WriteDocumentationTable(table, document);
            document.NewPage();

            table = new DataTable2("MS scans", "");
            MsScansTable.CreateColumns(table, combinedData, mqpar);
            WriteDocumentationTable(table, document);
            document.NewPage();

            table = new DataTable2("MZ range", "");
            MzRangeTable.CreateColumns(table, combinedData);
            WriteDocumentationTable(table, document);
            document.NewPage();

            table = new DataTable2("MS/MS scans", "");
            MsmsScansTable.CreateColumns(table, combinedData, mqpar);
            WriteDocumentationTable(table, document);
            document.NewPage();

            table = new DataTable2("MS/MS", "");
            MsmsTable.CreateColumns(table, combinedData, mqpar);
            WriteDocumentationTable(table, document);
            document.NewPage();

            document.Close();
        }

        /// <summary>
        /// Decodes a per-file TIMS job: index / nexp picks the table kind (0 all peptides, 1 PASEF
        /// MS/MS scans, 2 accumulated PASEF MS/MS scans) and index % nexp the raw file. Example:
        /// with 4 raw files, index 6 is kind 1 for file 2. Kinds whose write flag is off do
        /// nothing, and kinds above 2 throw.
        /// </summary>
        private static void WriteRemainingTablesTims(int index, string mqparFile, string txtFolder, string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            int nexp = mqpar.FilePaths.Length;
            int expIndex = index % nexp;
            switch (index / nexp)
            {
                case 0:
                    if (mqpar.writeAllPeptidesTable)
                    {
                        // Each part carries its file index as a suffix, for example
                        // allPeptides.txt_2, and an existing part of that name is deleted before
                        // the new one is written.
                        string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "allPeptides.txt_" + expIndex;
                        if (File.Exists(filenameTxt))
                            File.Delete(filenameTxt);
                        string filenameSer = serFolder + Path.DirectorySeparatorChar + "allPeptides.ser_" + expIndex;
                        if (File.Exists(filenameSer))
                            File.Delete(filenameSer);
                        FillAllPeptidesTableTims(filenameTxt, filenameSer, expIndex, mqpar);
                    }
                    break;
                case 1:
                    if (mqpar.writePasefMsmsScansTable)
                    {
                        string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "pasefMsmsScans.txt_" + expIndex;
                        if (File.Exists(filenameTxt))
                            File.Delete(filenameTxt);
                        string filenameSer = serFolder + Path.DirectorySeparatorChar + "pasefMsmsScans.ser_" + expIndex;
                        if (File.Exists(filenameSer))
                            File.Delete(filenameSer);
                        FillPasefMsmsScansTable(filenameTxt, filenameSer, mqpar, expIndex);
                    }
                    break;
                case 2:
                    if (mqpar.writeAccumulatedPasefMsmsScansTable)
                    {
                        string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "accumulatedPasefMsmsScans.txt_" + expIndex;
                        if (File.Exists(filenameTxt))
                            File.Delete(filenameTxt);
                        string filenameSer = serFolder + Path.DirectorySeparatorChar + "accumulatedPasefMsmsScans.ser_" + expIndex;
                        if (File.Exists(filenameSer))
                            File.Delete(filenameSer);
                        FillAccumulatedPasefMsmsScansTable(filenameTxt, filenameSer, mqpar, expIndex);
                    }
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Decodes a per-file standard job the same way: jobIndex / nexp picks the kind (0 MS/MS
        /// scans, 1 all peptides, 2 MS scans, 3 m/z range, 4 MS3 scans) and jobIndex % nexp the raw
        /// file. Example: with 3 raw files, job index 13 is kind 4, MS3 scans, for file 1. Kinds
        /// above 4 throw.
        /// </summary>
        private static void WriteRemainingTables(int jobIndex, string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            int nexp = mqpar.FilePaths.Length;
            int expIndex = jobIndex % nexp;
            switch (jobIndex / nexp)
            {
                case 0:
                    if (mqpar.writeMsmsScansTable)
                    {
                        // Part names use the same base names FinishTables passes to CollapseFiles,
                        // with the file index appended after an underscore.
                        string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "msmsScans.txt_" + expIndex;
                        if (File.Exists(filenameTxt))
                            File.Delete(filenameTxt);
                        string filenameSer = serFolder + Path.DirectorySeparatorChar + "msmsScans.ser_" + expIndex;
                        if (File.Exists(filenameSer))
                            File.Delete(filenameSer);
                        FillMsmsScansTable(filenameTxt, filenameSer, mqpar, expIndex, combinedFolder);
                    }
                    break;
                case 1:
                    if (mqpar.writeAllPeptidesTable)
                    {
                        string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "allPeptides.txt_" + expIndex;
                        if (File.Exists(filenameTxt))
                            File.Delete(filenameTxt);
                        string filenameSer = serFolder + Path.DirectorySeparatorChar + "allPeptides.ser_" + expIndex;
                        if (File.Exists(filenameSer))
                            File.Delete(filenameSer);
                        FillAllPeptidesTable(filenameTxt, filenameSer, expIndex, combinedFolder, mqpar);
                    }
                    break;
                case 2:
                    if (mqpar.writeMsScansTable)
                    {
                        string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "msScans.txt_" + expIndex;
                        if (File.Exists(filenameTxt))
                            File.Delete(filenameTxt);
                        string filenameSer = serFolder + Path.DirectorySeparatorChar + "msScans.ser_" + expIndex;
                        if (File.Exists(filenameSer))
                            File.Delete(filenameSer);
                        FillMsScansTable(filenameTxt, filenameSer, mqpar, expIndex, combinedFolder);
                    }
                    break;
                case 3:
                    if (mqpar.writeMzRangeTable)
                    {
                        string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "mzRange.txt_" + expIndex;
                        if (File.Exists(filenameTxt))
                            File.Delete(filenameTxt);
                        string filenameSer = serFolder + Path.DirectorySeparatorChar + "mzRange.ser_" + expIndex;
                        if (File.Exists(filenameSer))
                            File.Delete(filenameSer);
                        FillMzRangeTable(filenameTxt, filenameSer, mqpar, expIndex, combinedFolder);
                    }
                    break;
                case 4:
                    if (mqpar.writeMs3ScansTable)
                    {
                        string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "ms3Scans.txt_" + expIndex;
                        if (File.Exists(filenameTxt))
                            File.Delete(filenameTxt);
                        string filenameSer = serFolder + Path.DirectorySeparatorChar + "ms3Scans.ser_" + expIndex;
                        if (File.Exists(filenameSer))
                            File.Delete(filenameSer);
                        FillMs3ScansTable(filenameTxt, filenameSer, mqpar, expIndex, combinedFolder);
                    }
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Writes a list of positions in binary to the file name given; the per-file writers use it
        /// for the Pos file next to each text part, named filenameTxt plus "Pos".
        /// </summary>
        private static void WriteFilePos(IList<long> filePos, string name)
        {
            var writer = FileUtils.GetBinaryWriter(name);
            FileUtils.Write(filePos, writer);
            writer.Close();
        }

        /// <summary>
        /// Writes one raw file's part of the TIMS all-peptides table. The third constructor
        /// argument is fileIndex &gt; 0, so only file 0 gets false and every later part gets true.
        /// The positions are saved to filenameTxt plus "Pos" before the writer is closed. This
        /// variant reads no combined data.
        /// </summary>
        private static void FillAllPeptidesTableTims(string filenameTxt, string filenameSer, int fileIndex,
            MaxQuantParams mqpar)
        {
            var tableWriter = new DataTableWriterSerializer(filenameTxt, filenameSer, fileIndex > 0, true,
                mqpar.verboseColumnHeaders, false);
            AllPeptidesTimsTable.CreateColumns(tableWriter, mqpar);
            AllPeptidesTimsTable.FillTable(tableWriter, mqpar.FilePaths[fileIndex], mqpar);
            WriteFilePos(tableWriter.GetFilePos(), filenameTxt + "Pos");
            tableWriter.Close();
        }

        /// <summary>
        /// Writes dependentPeptides.txt and .ser only when dependent peptide search is on. Columns
        /// and rows come from the parameters alone, and no positions are stored.
        /// </summary>
        private static void WriteTablesDependentPeptidesTable(string mqparFile, string combinedFolder,
            string txtFolder, string serFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            if (mqpar.dependentPeptides)
            {
                var filenameTxt = Path.Combine(txtFolder, "dependentPeptides.txt");
                var tableWriter = new DataTableWriterSerializer(filenameTxt,
                    Path.Combine(serFolder, "dependentPeptides.ser"), mqpar.verboseColumnHeaders);
                DependentPeptidesTable.CreateColumns(tableWriter, mqpar);
                DependentPeptidesTable.Fill(tableWriter, mqpar);
                tableWriter.Close();
            }
        }

        /// <summary>
        /// Writes one raw file's part of the all-peptides table. The file's group parameters supply
        /// the reQuantify flag and are also passed whole to FillTable along with the file index.
        /// </summary>
        private static void FillAllPeptidesTable(string filenameTxt, string filenameSer, int fileIndex,
            string combinedFolder, MaxQuantParams mqpar)
        {
            var combinedData = new CombinedData(combinedFolder);
            var proteinSet = mqpar.GetProteinSet();
            GroupParams grp = mqpar.GetGroupParamsForFile(fileIndex);
            // Same writer arguments as every per-file part: the third is true for all files except
            // file 0.
            var tableWriter = new DataTableWriterSerializer(filenameTxt, filenameSer, fileIndex > 0, true,
                mqpar.verboseColumnHeaders, false);
            AllPeptidesTable.CreateColumns(tableWriter, combinedData, AminoAcids.FromLetters(combinedData.AllAas),
                mqpar);
            AllPeptidesTable.FillTable(tableWriter, mqpar.FilePaths[fileIndex], grp.reQuantify, combinedData,
                proteinSet, mqpar, grp, fileIndex);
            // The part's positions go to their own Pos file before the writer is closed.
            WriteFilePos(tableWriter.GetFilePos(), filenameTxt + "Pos");
            tableWriter.Close();
        }

        /// <summary>
        /// Writes one raw file's part of the MS/MS scans table, using the combined data and the
        /// processed protein set.
        /// </summary>
        private static void FillMsmsScansTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index,
            string combinedFolder)
        {
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true,
                mqpar.verboseColumnHeaders, false);
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            MsmsScansTable.CreateColumns(tableWriter, combinedData, mqpar);
            MsmsScansTable.FillTable(tableWriter, mqpar.FilePaths[index], index, combinedData,
                processedProteinsAndPeptides, mqpar);
            WriteFilePos(tableWriter.GetFilePos(), filenameTxt + "Pos");
            tableWriter.Close();
        }

        /// <summary>
        /// Writes one raw file's part of the PASEF MS/MS scans table; it needs the processed
        /// protein set but no combined data.
        /// </summary>
        private static void FillPasefMsmsScansTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index)
        {
            var tableWriter = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true,
                mqpar.verboseColumnHeaders, false);
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            PasefMsmsScansTable.CreateColumns(tableWriter, mqpar);
            PasefMsmsScansTable.FillTable(tableWriter, mqpar.FilePaths[index], index,
                processedProteinsAndPeptides, mqpar);
            WriteFilePos(tableWriter.GetFilePos(), filenameTxt + "Pos");
            tableWriter.Close();
        }

        /// <summary>
        /// Writes one raw file's part of the accumulated PASEF MS/MS scans table, with the same
        /// inputs as the PASEF MS/MS scans part.
        /// </summary>
        private static void FillAccumulatedPasefMsmsScansTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index)
        {
            var tableWriter = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true,
                mqpar.verboseColumnHeaders, false);
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            AccumulatedPasefMsmsScansTable.CreateColumns(tableWriter, mqpar);
            AccumulatedPasefMsmsScansTable.FillTable(tableWriter, mqpar.FilePaths[index], index,
                processedProteinsAndPeptides, mqpar);
            WriteFilePos(tableWriter.GetFilePos(), filenameTxt + "Pos");
            tableWriter.Close();
        }

        /// <summary>
        /// Writes one raw file's part of the MS3 scans table, with the same inputs as the MS/MS
        /// scans part.
        /// </summary>
        private static void FillMs3ScansTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index,
            string combinedFolder)
        {
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true,
                mqpar.verboseColumnHeaders, false);
            var processedProteinsAndPeptides = mqpar.GetProteinSet();
            Ms3ScansTable.CreateColumns(tableWriter, combinedData, mqpar);
            Ms3ScansTable.FillTable(tableWriter, mqpar.FilePaths[index], index, combinedData,
                processedProteinsAndPeptides, mqpar);
            WriteFilePos(tableWriter.GetFilePos(), filenameTxt + "Pos");
            tableWriter.Close();
        }

        /// <summary>
        /// Writes one raw file's part of the MS scans table; FillTable gets the file's group
        /// parameters and the combined data but no protein set.
        /// </summary>
        private static void FillMsScansTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index,
            string combinedFolder)
        {
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true,
                mqpar.verboseColumnHeaders, false);
            MsScansTable.CreateColumns(tableWriter, combinedData, mqpar);
            MsScansTable.FillTable(tableWriter, mqpar.FilePaths[index], index, mqpar.GetGroupParamsForFile(index), mqpar,
                combinedData);
            WriteFilePos(tableWriter.GetFilePos(), filenameTxt + "Pos");
            tableWriter.Close();
        }

        /// <summary>
        /// Writes one raw file's part of the m/z range table from the combined data and the file's
        /// group parameters.
        /// </summary>
        private static void FillMzRangeTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index,
            string combinedFolder)
        {
            var combinedData = new CombinedData(combinedFolder);
            var tableWriter = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true,
                mqpar.verboseColumnHeaders, false);
            MzRangeTable.CreateColumns(tableWriter, combinedData);
            MzRangeTable.FillTable(tableWriter, mqpar.FilePaths[index], index, combinedData,
                mqpar.GetGroupParamsForFile(index));
            WriteFilePos(tableWriter.GetFilePos(), filenameTxt + "Pos");
            tableWriter.Close();
        }

        /// <summary>
        /// Returns the sequence with each residue followed, in parentheses, by its positional
        /// probability for the given modification, rounded to three decimals. Residues whose
        /// rounded probability is not positive get no annotation. Example: "PEPSK" with probability
        /// 0.98765 at S and 0.0004 elsewhere gives PEPS followed by (0.988) and then K, the number
        /// written by Parser.ToString.
        /// </summary>
        internal static string GetProbabilitySequence(string sequence, IMsmsHit msmsHit, UInt16 mod)
        {
            var sb = new StringBuilder();
            var positionalProbs = 0;
            for (var i = 0; i < sequence.Length; ++i)
            {
                sb.Append(sequence[i]);
                var prob = msmsHit.GetPositionalProbability(mod, i);
                // Rounding happens before the positivity test, so a probability below 0.0005
                // rounds to 0 and is left out.
                prob = Math.Round(prob*1000)/1000.0;
                if (prob <= 0)
                    continue;
                sb.Append("(" + Parser.ToString(prob) + ")");
                positionalProbs++;
            }
            // Returns null rather than the plain sequence when no residue kept an annotation.
            return positionalProbs == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Works like GetProbabilitySequence but annotates score differences rounded to two
        /// decimals. Only NaN is skipped, so zero and negative differences are shown. Example:
        /// "STK" with differences NaN, -3.456 and 12.1 gives S, then T with -3.46, then K with
        /// 12.1.
        /// </summary>
        internal static string GetScoreDiffSequence(string sequence, IMsmsHit msmsHit, UInt16 mod)
        {
            var sb = new StringBuilder();
            var scoreDiffs = 0;
            for (var i = 0; i < sequence.Length; ++i)
            {
                sb.Append(sequence[i]);
                var scoreDiff = msmsHit.GetScoreDiff(mod, i);
                if (double.IsNaN(scoreDiff))
                    continue;
                scoreDiff = NumUtil.RoundDecimals(scoreDiff, 2);
                sb.Append("(" + Parser.ToString(scoreDiff) + ")");
                scoreDiffs++;
            }
            // null when every position had NaN, including for an empty sequence.
            return scoreDiffs == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Returns the largest reporter multiplicity over the raw files considered: all files when
        /// exp is null, otherwise only the files of that experiment. As soon as one considered file
        /// is not a reporter-ion run, the result is -1. Example: two reporter-ion files with
        /// multiplicities 6 and 10 give 10.
        /// </summary>
        internal static int GetMaxReporterMultiplicity(MaxQuantParams mqpar, string exp = null)
        {
            HashSet<int> expFileindices = null;
            if (exp != null)
            {
                expFileindices = mqpar.GetFileIndices(exp);
            }
            var max = -1;
            for (var fileIndex = 0; fileIndex < mqpar.FileCount; ++fileIndex)
            {
                if (expFileindices != null && !expFileindices.Contains(fileIndex))
                {
                    continue;
                }
                var grp = mqpar.GetGroupParamsForFile(fileIndex);
                // A file qualifies when its run type is a ReporterIon, or when it is TIMS DDA with
                // isobaric labels switched on; any other considered file makes the whole result
                // -1.
                if (!(grp.lcmsRunType is ReporterIon) &&
                    (!grp.lcmsRunType.Equals(LcmsRunTypes.timsDda) || !grp.timsIsobaricLabels))
                    return -1;
                max = Math.Max(max, grp.ReporterMultiplicity);
            }
            // Also -1 when no file is considered, for example when the experiment has no files.
            return max;
        }

        /// <summary>
        /// Returns the group parameters of raw file 0 when exp is null; otherwise those of the
        /// first file index of that experiment, or null when the experiment has no files.
        /// </summary>
        internal static GroupParams GetGroupParams(MaxQuantParams mqpar, string exp)
        {
            if (exp != null)
            {
                var expFileindices = mqpar.GetFileIndices(exp).ToArray();
                return expFileindices.Length == 0 ? null : mqpar.GetGroupParamsForFile(expFileindices[0]);
            }
            return mqpar.GetGroupParamsForFile(0);
        }

        /// <summary>
        /// Returns the multiplicity of the lowest-indexed file considered (any file when exp is
        /// null, otherwise a file of that experiment) without checking later files; -1 when no file
        /// qualifies.
        /// </summary>
        internal static int GetMultiplicity(MaxQuantParams mqpar, string exp)
        {
            HashSet<int> expFileHashSet = null;
            if (exp != null)
            {
                expFileHashSet = mqpar.GetFileIndices(exp);
            }
            for (var fileIndex = 0; fileIndex < mqpar.FileCount; ++fileIndex)
            {
                if (expFileHashSet != null && !expFileHashSet.Contains(fileIndex))
                {
                    continue;
                }
                var grp = mqpar.GetGroupParamsForFile(fileIndex);
                return grp.Multiplicity;
            }
            return -1;
        }

        internal static bool GetIsHybrid(MaxQuantParams mqpar, string exp)
        {
            bool isHybrid = false;
         return isHybrid;
        }
    }
}
