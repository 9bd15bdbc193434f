/*
 * Produces the parameters table, a two-column list of name and value pairs describing how the data
 * was processed. Writing goes through the static Fill, which adds the assembly version and then
 * calls FillParams. FillParams adds user, machine and time of writing, passes the bulk of the
 * settings to FillMqpar, and ends with the list of site table file names. Every pair goes through
 * Add, which sets both columns and appends the row. Reading goes through the instance side, which
 * asks the server session for the row count once at construction and for each row on demand.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MsLib.Data.Protein;
using MsLib.Fragment;

namespace MaxQuantPLibS.Table
{
    public class ParameterTable : VirtualDataTable
    {
        /// <summary>
        /// Supplies both the row count and the row contents when the table is read back, and the
        /// class keeps no rows of its own.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        //------------------------------------------------------

        public ParameterTable(string name, IServerSessionProxy serverSession)
            : base(name, "", serverSession.GetShotgunParametersTableCount())
        {
            this.serverSession = serverSession;
        }

        //------------------------------------------------------
        // VirtualDataTable
        //------------------------------------------------------

        public override object[] GetRowData(long row)
        {
            // The index is forwarded unchanged, so it should stay below the count fetched in the
            // constructor.
            return serverSession.GetShotgunParametersTableRow(row);
        }

        //------------------------------------------------------
        // columns
        //------------------------------------------------------

        public static void CreateColumns(ITable table)
        {
            // The column names set here are the keys that Add writes to, so renaming a column
            // means changing Add as well.
            table.Description =
                "This table contains the values of all parameters that were used for processing the data.";
            table.AddColumn("Parameter", 200, ColumnType.Text, // 0
                            "The name of the paramater.");
            table.AddColumn("Value", 120, ColumnType.Text, // 1
                            "The value of the parameter.");
        }

        //------------------------------------------------------
        // fill
        //------------------------------------------------------

        public static void Fill(
            IDataTable table,
            string[] internalMods,        
            MaxQuantParams mqpar)
        {
            // A row taken from the table is the buffer for the version entry, and FillParams takes
            // a row of its own for everything else.
            DataRow2 row0 = table.NewRow();
            // GetExecutingAssembly returns the assembly that holds this code, so the version
            // reported is that of this library, with as many components as the version defines.
            Add(row0, table, "Version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            FillParams(table, internalMods, mqpar);
        }

        private static void FillParams(
            IDataTable table,
            IList<string> internalMods,
            MaxQuantParams mqpar)
        {
            DataRow2 row0 = table.NewRow();
            // These values are read when Fill runs, so they describe the process that writes the
            // table.
            Add(row0, table, "User name", Environment.UserName);
            Add(row0, table, "Machine name", Environment.MachineName);
            // DateTime.Now is local time, and Parser.ToString decides how it is rendered as text.
            Add(row0, table, "Date of writing", Parser.ToString(DateTime.Now));
            // FillMqpar writes into the same row object, and the site table entry is added only
            // after all the parameter and MS/MS settings rows.
            FillMqpar(row0, table, mqpar);
            // The suffix is appended directly to each name, so Phospho (STY) becomes Phospho
            // (STY)Sites.txt. The names are then combined through StringUtils.Concat with a ';'
            // separator.
            var internalSites = new string[internalMods.Count];
            for (int i = 0; i < internalMods.Count; i++)
            {
                internalSites[i] = internalMods[i] + "Sites.txt";
            }
            Add(row0, table, "Site tables", StringUtils.Concat(";", internalSites));
        }

        /// <summary>
        /// Writes one row per setting in a fixed order. Booleans and enums become text through +
        /// "", which gives True or False or the enum member name, while numbers go through
        /// Parser.ToString. Some rows appear only when their switch is on, so the number of rows
        /// varies with the parameters. Array settings such as fastaFiles must not be null, because
        /// their Length is read directly.
        /// </summary>
        private static void FillMqpar(DataRow2 row, IDataTable table, MaxQuantParams mqpar)
        {
            Add(row, table, "Include contaminants", mqpar.includeContamiants + "");
            Add(row, table, "PSM FDR", Parser.ToString(mqpar.peptideFdr));
            Add(row, table, "XPSM FDR-Intra protein", Parser.ToString(mqpar.xPsmFdrIntraProtein));
            Add(row, table, "XPSM FDR-Inter protein", Parser.ToString(mqpar.xPsmFdrInterProtein));
            Add(row, table, "PSM FDR-Monolink", Parser.ToString(mqpar.psmFdrMonolink));
            Add(row, table, "PSM FDR-Looplink", Parser.ToString(mqpar.psmFdrLooplink));
            Add(row, table, "Protein FDR", Parser.ToString(mqpar.proteinFdr));
            Add(row, table, "Site FDR", Parser.ToString(mqpar.siteFdr));
            Add(row, table, "Use Normalized Ratios For Occupancy", mqpar.useNormRatiosForOccupancy + "");
            Add(row, table, "Min. peptide Length", Parser.ToString(mqpar.minPepLen));
            Add(row, table, "Min. score for unmodified peptides",
                Parser.ToString(mqpar.minScoreUnmodifiedPeptides));
            Add(row, table, "Min. score for modified peptides", Parser.ToString(mqpar.minScoreModifiedPeptides));
            Add(row, table, "Min. delta score for unmodified peptides",
                Parser.ToString(mqpar.minDeltaScoreUnmodifiedPeptides));
            Add(row, table, "Min. delta score for modified peptides",
                Parser.ToString(mqpar.minDeltaScoreModifiedPeptides));
            Add(row, table, "Min. unique peptides", Parser.ToString(mqpar.minUniquePeptides));
            Add(row, table, "Min. razor peptides", Parser.ToString(mqpar.minRazorPeptides));
            Add(row, table, "Min. peptides", Parser.ToString(mqpar.minPeptides));
            // The label is kept as it stands. Its value is the restrictProteinQuantification flag,
            // and when that flag is true, the next row lists the included modifications.
            Add(row, table, "Use only unmodified peptides and",
                Parser.ToString(mqpar.restrictProteinQuantification));
            if (mqpar.restrictProteinQuantification)
            {
                Add(row, table, "Modifications included in protein quantification",
                    StringUtils.Concat(";", mqpar.restrictMods));
            }
            // The value comes from GetQuantModeString, so QuantMode.razor is written as Razor.
            Add(row, table, "Peptides used for protein quantification", GetQuantModeString(mqpar));
            // The flag is negated because the label asks whether counterparts are discarded:
            // useCounterparts true is written as False.
            Add(row, table, "Discard unmodified counterpart peptides", !mqpar.useCounterparts + "");
            Add(row, table, "Label min. ratio count", Parser.ToString(mqpar.minRatioCount));
            Add(row, table, "Use delta score", mqpar.useDeltaScore + "");
            Add(row, table, "iBAQ", mqpar.ibaq + "");
            Add(row, table, "iBAQ log fit", mqpar.ibaqLogFit + "");
            Add(row, table, "Match between runs", mqpar.matchBetweenRuns + "");
            // Both time windows are written only when matching between runs is on. When it is off,
            // the two rows are absent rather than empty.
            if (mqpar.matchBetweenRuns)
            {
                Add(row, table, "Matching time window [min]", Parser.ToString(mqpar.matchingTimeWindow));
                Add(row, table, "Alignment time window [min]", Parser.ToString(mqpar.alignmentTimeWindow));
            }
            Add(row, table, "Find dependent peptides", mqpar.dependentPeptides + "");
            // Same pattern: the FDR and mass bin rows exist only when dependent peptides are
            // searched.
            if (mqpar.dependentPeptides)
            {
                Add(row, table, "Dependent peptide FDR", Parser.ToString(mqpar.dependentPeptideFdr));
                Add(row, table, "Mass bin size", Parser.ToString(mqpar.dependentPeptideMassBin));
            }
            // An empty fasta list produces no row at all, and several files are combined with ';'.
            if (mqpar.fastaFiles.Length > 0)
            {
                Add(row, table, "Fasta file", StringUtils.Concat(";", mqpar.fastaFiles));
            }
            if (mqpar.fastaFilesFirstSearch.Length > 0)
            {
                Add(row, table, "First search fasta file", StringUtils.Concat(";", mqpar.fastaFilesFirstSearch));
            }
            Add(row, table, "Decoy mode", mqpar.decoyMode + "");
            Add(row, table, "Include contaminants", mqpar.includeContamiants + "");
            Add(row, table, "Advanced ratios", mqpar.advancedRatios + "");
            Add(row, table, "Fixed andromeda index folder", mqpar.fixedSearchFolder + "");
            Add(row, table, "Temporary folder", mqpar.tempFolder + "");
            Add(row, table, "Combined folder location", mqpar.fixedCombinedFolder + "");
            Add(row, table, "Second peptides", mqpar.secondPeptide + "");
            Add(row, table, "Stabilize large LFQ ratios", mqpar.lfqStabilizeLargeRatios + "");
            Add(row, table, "Separate LFQ in parameter groups", mqpar.separateLfq + "");
            Add(row, table, "Require MS/MS for LFQ comparisons", mqpar.lfqRequireMsms + "");
            Add(row, table, "Calculate peak properties", mqpar.calcPeakProperties + "");
            Add(row, table, "Main search max. combinations", Parser.ToString(mqpar.mainSearchMaxCombinations));
            Add(row, table, "Advanced site intensities", mqpar.advancedSiteIntensities + "");
            Add(row, table, "Write msScans table", mqpar.writeMsScansTable + "");
            Add(row, table, "Write msmsScans table", mqpar.writeMsmsScansTable + "");
            Add(row, table, "Write ms3Scans table", mqpar.writeMs3ScansTable + "");
            Add(row, table, "Write allPeptides table", mqpar.writeAllPeptidesTable + "");
            Add(row, table, "Write mzRange table", mqpar.writeMzRangeTable + "");
            Add(row, table, "Write pasefMsmsScans table", mqpar.writePasefMsmsScansTable + "");
            Add(row, table, "Write accumulatedPasefMsmsScans table",
                mqpar.writeAccumulatedPasefMsmsScansTable + "");
            Add(row, table, "Max. peptide mass [Da]", Parser.ToString(mqpar.maxPeptideMass));
            Add(row, table, "Min. peptide length for unspecific search",
                Parser.ToString(mqpar.minPeptideLengthForUnspecificSearch));
            Add(row, table, "Max. peptide length for unspecific search",
                Parser.ToString(mqpar.maxPeptideLengthForUnspecificSearch));
            Add(row, table, "Razor protein FDR", mqpar.razorProteinFdr + "");
            Add(row, table, "Disable MD5", mqpar.disableMd5 + "");
            Add(row, table, "Max mods in site table", Parser.ToString(mqpar.nModColumns));
            Add(row, table, "Match unidentified features", mqpar.matchUnidentifiedFeatures + "");

            // A nonzero Utils.BuildType.versionType adds the following block of settings. When it
            // is zero, the whole block is left out, and the table has that many fewer rows.
            if (Utils.BuildType.versionType != 0)
            {
                Add(row, table, "Taxonomy level", mqpar.taxonomyLevel + "");
                Add(row, table, "Top 3", mqpar.top3 + "");
                Add(row, table, "Match between runs FDR", Parser.ToString(mqpar.matchBetweenRunsFdr));
                // The proteogenomics fasta row follows the same rule as the other fasta rows, so
                // an empty list gives no row.
                if (mqpar.fastaFilesProteogenomics.Length > 0)
                {
                    Add(row, table, "Proteogenomics fasta file",
                        StringUtils.Concat(";", mqpar.fastaFilesProteogenomics));
                }
                Add(row, table, "RT shift", Parser.ToString(mqpar.rtShift));
                Add(row, table, "Epsilon score for mutations", mqpar.epsilonMutationScore + "");
                Add(row, table, "Evaluate variant peptides separately", mqpar.mutatedPeptidesSeparately + "");
                Add(row, table, "Evaluate proteogenomic peptides separately",
                    mqpar.proteogenomicPeptidesSeparately + "");
                Add(row, table, "AVALON", mqpar.avalon + "");
                Add(row, table, "De-novo sequencing", mqpar.deNovoSequencing + "");
                Add(row, table, "De-novo include variable modifications", mqpar.deNovoVarMods + "");
                Add(row, table, "Mass difference search", mqpar.massDifferenceSearch + "");
                Add(row, table, "Mass difference search modifications", mqpar.massDifferenceMods + "");
                Add(row, table, "Variation mode", mqpar.variationMode + "");
                Add(row, table, "Variation parse rule", mqpar.variationParseRule + "");
                Add(row, table, "Custom protein quantification", mqpar.customProteinQuantification + "");
                Add(row, table, "Custom protein quantification file", mqpar.customProteinQuantificationFile + "");
                Add(row, table, "Split protein groups by taxonomy ID", mqpar.splitProteinGroupsByTaxonomy + "");
                Add(row, table, "Show centroid mass differences", mqpar.showCentroidMassDifferences + "");
                Add(row, table, "Show isotope mass differences", mqpar.showIsotopeMassDifferences + "");
                Add(row, table, "Connect MS/MS", mqpar.msmsConnection + "");
                Add(row, table, "Composition prediction", mqpar.compositionPrediction + "");
                Add(row, table, "Verbose table column headers", mqpar.verboseColumnHeaders + "");
            }
            // Each key of msmsParams gets its own group of rows, with the key in parentheses
            // appended to every label so that groups stay distinct. Groups follow the order in
            // which Keys enumerates.
            foreach (string modificationName in mqpar.msmsParams.Keys)
            {
                FragmentSpectrumSettings fragmentSettings = mqpar.msmsParams[modificationName];
                // The tolerance is written as number, space, unit. For example, MatchTolerance 20
                // with MatchToleranceInPpm true under key FTMS gives the label MS/MS tol. (FTMS)
                // and the value 20 ppm. Here the number uses its default ToString, not
                // Parser.ToString.
                Add(
                    row, table, "MS/MS tol. (" + modificationName + ")",
                    fragmentSettings.MatchTolerance + " " + (fragmentSettings.MatchToleranceInPpm ? "ppm" : "Da"));
                Add(row, table, "Top MS/MS peaks per Da interval. (" + modificationName + ")",
                    Parser.ToString(fragmentSettings.Topx));
                Add(row, table, "Da interval. (" + modificationName + ")",
                    Parser.ToString(fragmentSettings.TopxInterval));
                Add(row, table, "MS/MS deisotoping (" + modificationName + ")",
                    fragmentSettings.Deisotope + "");
                Add(
                    row, table, "MS/MS deisotoping tolerance (" + modificationName + ")",
                    Parser.ToString(fragmentSettings.DeisotopeTolerance));
                // Here the unit gets a separate row, unlike the match tolerance above, which
                // carries number and unit in one value.
                Add(
                    row, table, "MS/MS deisotoping tolerance unit (" + modificationName + ")",
                    fragmentSettings.DeisotopeToleranceInPpm ? "ppm" : "Da");
                Add(row, table, "MS/MS higher charges (" + modificationName + ")", fragmentSettings.HigherCharges + "");
                Add(row, table, "MS/MS water loss (" + modificationName + ")", fragmentSettings.IncludeWater + "");
                Add(row, table, "MS/MS ammonia loss (" + modificationName + ")", fragmentSettings.IncludeAmmonia + "");
                Add(row, table, "MS/MS dependent losses (" + modificationName + ")",
                    fragmentSettings.DependentLosses + "");
                Add(row, table, "MS/MS recalibration (" + modificationName + ")",
                    fragmentSettings.Recalibration + "");
                // The de novo tolerance rows depend on the same build switch as the block above,
                // so each group has them only when versionType is nonzero.
                if (Utils.BuildType.versionType != 0)
                {
                    Add(
                        row, table, "MS/MS de novo tolerance (" + modificationName + ")",
                        Parser.ToString(fragmentSettings.DeNovoTolerance));
                    Add(
                        row, table, "MS/MS de novo tolerance unit (" + modificationName + ")",
                        fragmentSettings.DeNovoToleranceInPpm ? "ppm" : "Da");
                }
            }
        }

        /// <summary>
        /// Maps the three listed QuantMode values to display names. Any other value falls through
        /// the switch and returns the initial empty string.
        /// </summary>
        private static string GetQuantModeString(MaxQuantParams mqpar)
        {
            var val = "";
            switch (mqpar.quantMode)
            {
                case QuantMode.all:
                    val = "All";
                    break;
                case QuantMode.razor:
                    val = "Razor";
                    break;
                case QuantMode.unique:
                    val = "Unique";
                    break;
            }
            return val;
        }

        //------------------------------------------------------

        private static void Add(DataRow2 row, IDataTable table, string key, string value)
        {
            // Both columns are set on the row object the caller passes before AddRow. Callers
            // reuse one row object for many entries, so each call overwrites the previous key and
            // value on that object before adding it.
            row["Parameter"] = key;
            row["Value"] = value;
            table.AddRow(row);
        }
    }
}
