/*
 * Builds and fills the matched features table, whose rows are peptide features without
 * identification that were combined across raw files. CreateColumns first adds a fixed block of
 * feature columns. It then adds ratios, reporter intensities and intensities in turn, each as one
 * pooled column set followed by one set per experiment. FillTable walks the same sequence for
 * every unidentified peptide in CombinedData and writes each cell by column name, so both must be
 * driven by the same MaxQuantParams. The instance side only serves rows on demand from a server
 * session.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Data;
using MsLib.Data.Protein;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using MaxQuantPLibS.Basic;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// Row source for the table when it is viewed through a server session. It holds no rows
    /// itself: the row count comes from the session at construction, and each row is fetched when
    /// requested.
    /// </summary>
    public class MatchedFeatureTable : VirtualDataTable
    {
        /// <summary>
        /// Session that supplies both the row count and each row's values. It is set once in the
        /// constructor and never replaced.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The base table is named "MatchedFeatures" with an empty description. Its row count is
        /// read through the parameter, because the base initializer runs before the field below is
        /// assigned.
        /// </summary>
        public MatchedFeatureTable(IServerSessionProxy serverSession) :
            base("MatchedFeatures", "", serverSession.GetShotgunMatchedFeaturesTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Forwards the row index unchanged to the session and returns its cell array as is. No
        /// range check or caching happens here, so how an out-of-range row behaves is up to the
        /// session.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunMatchedFeaturesTableRow(row);
        }

        /// <summary>
        /// Defines the column layout that FillTable later writes into. First come six feature
        /// columns, then ratio, reporter and intensity columns. Each of these three comes as a
        /// pooled set (experiment null) followed by one set per experiment value. Which sets
        /// appear, and how wide each is, depends only on the multiplicities mqpar reports.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar)
        { 
            table.Description = "The matched features table contains information on peptide features that have been combined " +
                "by 'matching between runs' among the processed raw-files.";            
            // These six per-feature columns are in every layout, and FillTable fills all of them
            // for every row.
            table.AddColumn("m/z", 70, ColumnType.Double);
            table.AddColumn("Mass", 70, ColumnType.Double);
            table.AddColumn("Charge", 70, ColumnType.Int);
            table.AddColumn("Calibrated retention time", 70, ColumnType.Double);
            // Raw files and Multiplet ids are string columns because FillTable stores
            // semicolon-joined index lists in them.
            table.AddColumn("Raw files", 70, ColumnType.String);
            table.AddColumn("Multiplet ids", 70, ColumnType.String);
            // Passing null builds the pooled set with bare names such as "Ratio H/L". Each
            // experiment pass appends a space and the experiment name, so experiment "A" gives
            // "Ratio H/L A".
            AddRatioColumns(mqpar, table, null);
            // Without experiments only the pooled set exists. The same HasExperiments check guards
            // the reporter and intensity blocks below and the matching fill passes in
            // FillRowWithQuantitation.
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    AddRatioColumns(mqpar, table, exp);
                }
            }
            // Reporter columns come after all ratio columns and before all intensity columns,
            // pooled set first, then one set per experiment.
            AddReporterColumns(mqpar, table, (string)null);
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    AddReporterColumns(mqpar, table, exp);
                }
            }
            // Intensity columns close the layout. Like the other two blocks, the pooled set is
            // added before the per-experiment sets.
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }
        }

        /// <summary>
        /// Adds ratio columns only for multiplicity 2 or 3. Multiplicity 2 gives one H/L group of
        /// four columns, and 3 gives M/L, H/L and H/M groups, twelve columns in all. Any other
        /// value, including 1, adds nothing.
        /// </summary>
        private static void AddRatioColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            // The multiplicity is looked up with exp, so the pooled set and each experiment set
            // are sized independently of one another.
            int mult = TableUtilsP.GetMultiplicity(mqpar, exp);
            switch (mult)
            { 
                case 2:
                    // null selects the overload that writes bare names; otherwise the experiment
                    // name is appended to each name.
                    if (exp == null)
                    {
                        AddDoubletRatioColumns(table);    
                    }
                    else 
                    { 
                        AddDoubletRatioColumns(table, exp);    
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletRatioColumns(table);    
                    }
                    else 
                    { 
                        AddTripletRatioColumns(table, exp);    
                    }
                    break;
                default:
                    // nothing
                    break;
            }
        }

        /// <summary>
        /// A negative reporter multiplicity means no reporter columns for this set. Zero passes the
        /// check, but the loops then add no columns.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
            {
                return;
            }
            // The null case gives bare names, matching the pooled FillReporterRatios overload.
            if (exp == null) {
                AddReporterColumns(mult, table);
            }
            else
            {
                AddReporterColumns(mult, table, exp);
            }
        }

        /// <summary>
        /// Adds three columns per reporter channel, numbered from 0. For mult 3 that is channels 0
        /// to 2 and nine columns in all, e.g. "Reporter intensity corrected 0", "Reporter intensity
        /// 0" and "Reporter intensity count 0".
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        { 
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + i, 70, ColumnType.Double);
                table.AddColumn("Reporter intensity " + i, 70, ColumnType.Double);
                table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Int);
            }
        }

        /// <summary>
        /// Adds the same three columns per channel, with a space and the experiment name after the
        /// channel number, e.g. "Reporter intensity 2 A". The per-experiment FillReporterRatios
        /// builds identical strings to write these cells.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + i + " " + exp, 70, ColumnType.Double);
                table.AddColumn("Reporter intensity " + i + " " + exp, 70, ColumnType.Double);
                table.AddColumn("Reporter intensity count " + i + " " + exp, 70, ColumnType.Int);
            }
        }

        /// <summary>
        /// Intensity columns exist for multiplicities 1, 2 and 3: one total column, plus one per
        /// label partner for 2 (L, H) and for 3 (L, M, H). Any other multiplicity adds none, and
        /// FillIntensities skips the same cases.
        /// </summary>
        private static void AddIntensityColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            // Looked up per set, just as for the ratio columns, so each experiment can get its own
            // intensity layout.
            int mult = TableUtilsP.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        AddSingletIntensityColumns(table);
                    }
                    else
                    {
                        AddSingletIntensityColumns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletIntensityColumns(table);
                    }
                    else
                    {
                        AddDoubletIntensityColumns(table, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletIntensityColumns(table);
                    }
                    else
                    {
                        AddTripletIntensityColumns(table, exp);
                    }
                    break;
                default:
                    // nothing
                    break;
            }
        }

        /// <summary>
        /// Triplet set for one experiment: the total plus L, M and H, each name followed by a space
        /// and the experiment name.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA " +
            "sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Pooled triplet set with bare names. FillTripletIntensities writes these four names in a
        /// different order, which does not matter because cells are addressed by name.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA " +
                "sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Doublet set for one experiment: the total, L and H. There is no M column, so label index
        /// 1 is written to H when filling.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA " +
                "sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Pooled doublet set with the same three bare names that FillDoubletIntensities writes.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA " +
                "sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// A singlet set has only the total column, which FillSingletIntensities fills from label
        /// index 0.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA " +
                "sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Pooled singlet set: just the bare "Intensity" column.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, 
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA " +
                "sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Twelve ratio columns for one experiment in three groups (M/L, H/L, H/M). Each group has
        /// a ratio, a normalized ratio, a count and an iso-count. Ratio values get width 70 and
        /// counts width 50.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double, 
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double, 
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, 
                "The ratio between two heavy and light label partners.");;
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double, 
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double, 
                "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Double, 
                "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// Doublet ratio group for one experiment. With two labels the only ratio is H/L, which is
        /// filled from label indices 1 over 0.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, 
                "The ratio between two heavy and light label partners.");;
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double, 
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// Pooled triplet ratio columns, with the same twelve names as the experiment overload but
        /// without the suffix.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table)
        {
            table.AddColumn("Ratio M/L", 70, ColumnType.Double, 
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double, 
                "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/L", 70, ColumnType.Double, 
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, 
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            table.AddColumn("Ratio H/M", 70, ColumnType.Double, 
                "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double, 
                "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// Pooled doublet ratio columns, with the four H/L names that FillDoubletRatios writes.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table)
        {
            table.AddColumn("Ratio H/L", 70, ColumnType.Double, 
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, 
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Int, 
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// Appends one row per unidentified peptide in combinedData, in index order; with zero
        /// peptides the table is unchanged. The table must already hold the columns that
        /// CreateColumns made for the same mqpar, because every cell is set by name.
        /// </summary>
        public static void FillTable(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, 
            MaxQuantParams mqpar)
        {
            for (int i = 0; i < combinedData.UnidentifiedPeptideCount; i++)
            {
                // Each row is filled in full and only then appended with AddRow.
                DataRow2 row = table.NewRow();
                UnidentifiedPeptide upep = combinedData.GetUnidentifiedPeptideAt(i);
                // File and multiplet indices are joined with semicolons, so file indices 0, 3 and
                // 5 become "0;3;5". An empty list gives an empty string.
                row["Raw files"] = string.Join(";", upep.FileIndices);
                row["Multiplet ids"] = string.Join(";", upep.MultipletIndices);
                double mass = upep.Mass;
                // m/z is derived from the neutral mass as mass / charge plus one proton mass. For
                // example, mass 1000.0 at charge 2 gives 500.0 + about 1.00728, so roughly
                // 501.00728.
                double mz = upep.Mass / upep.Charge + Molecule.massProton;
                // Mass and m/z are stored rounded to nine significant digits, so 1234.56789012
                // would be kept as 1234.56789.
                row["m/z"] = mz.RoundSignificantDigits(9);
                row["Mass"] = mass.RoundSignificantDigits(9);
                // Retention time is written through SetDouble with the argument 5, the same one
                // every other double cell in this file uses.
                row.SetDouble("Calibrated retention time", upep.CalibratedRetentionTime, 5);
                row["Charge"] = upep.Charge;
                // Quantitation cells follow the same ratio, reporter, intensity order and the same
                // pooled-then-experiment passes as CreateColumns.
                FillRowWithQuantitation(upep, combinedData, row, mqpar);
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Mirrors the column passes of CreateColumns: for ratios, reporters and intensities in
        /// turn, the pooled pass with exp null runs first, then one pass per experiment when
        /// experiments exist. A pass whose multiplicity got no columns also writes nothing, so no
        /// cell is set on a column that was never added.
        /// </summary>
        private static void FillRowWithQuantitation(UnidentifiedPeptide upep, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar)
        {
            FillRatios(upep, combinedData, row, mqpar, null);
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    FillRatios(upep, combinedData, row, mqpar, exp);
                }
            }
            FillReporters(upep, combinedData, mqpar, row, null);
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    FillReporters(upep, combinedData, mqpar, row, exp);
                }
            }
            FillIntensities(upep, combinedData, row, mqpar, null);
            if (mqpar.HasExperiments)
            {
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    FillIntensities(upep, combinedData, row, mqpar, exp);
                }
            }
        }

        /// <summary>
        /// Returns early on a negative multiplicity, matching AddReporterColumns. The group
        /// parameters are looked up for the same set (null for pooled) and passed on to the
        /// intensity sums.
        /// </summary>
        private static void FillReporters(UnidentifiedPeptide upep, CombinedData cdata, MaxQuantParams mqpar,
            DataRow2 row, string exp)
        {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
            {
                return;
            }
            GroupParams gp = TableUtilsP.GetGroupParams(mqpar, exp);
            if (exp == null)
            {
                FillReporterRatios(mult, upep, cdata, mqpar, gp, row);
            }
            else
            {
                FillReporterRatios(mult, upep, cdata, mqpar, gp, row, exp);
            }
        }

        /// <summary>
        /// Pooled reporter values: GetReporterIntensities fills three arrays over all files, and
        /// entry i of each array goes to channel i's three columns. The arrays need at least mult
        /// entries, or the loop reads past their end.
        /// </summary>
        private static void FillReporterRatios(int mult, UnidentifiedPeptide upep, CombinedData cdata,
            MaxQuantParams mqpar, GroupParams gp, DataRow2 row)
        {
            upep.GetReporterIntensities(mult, cdata, out var correctedValsSum, out var valsSum, out var countSum, mqpar, gp);
            for (int i = 0; i < mult; i++)
            {
                row.SetDouble("Reporter intensity corrected " + i, correctedValsSum[i], 5);
                row.SetDouble("Reporter intensity " + i, valsSum[i], 5);
                row["Reporter intensity count " + i] = countSum[i];
            }
        }

        /// <summary>
        /// Per-experiment reporter values: only the files of exp, passed as a set of file indices,
        /// enter the sums. The cell names repeat the pattern of the matching AddReporterColumns
        /// overload.
        /// </summary>
        private static void FillReporterRatios(int mult, UnidentifiedPeptide upep, CombinedData cdata,
            MaxQuantParams mqpar, GroupParams gp, DataRow2 row, string exp)
        {
            System.Collections.Generic.HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
            upep.GetReporterIntensities(mult, fileIndices, cdata, out var correctedValsSum, out var valsSum, out var countSum, mqpar, gp);
            for (int i = 0; i < mult; i++)
            {
                row.SetDouble("Reporter intensity corrected " + i + " " + exp, correctedValsSum[i], 5);
                row.SetDouble("Reporter intensity " + i + " " + exp, valsSum[i], 5);
                row["Reporter intensity count " + i + " " + exp] = countSum[i];
            }
        }

        /// <summary>
        /// Dispatches on the same multiplicity as AddIntensityColumns, so cells are written only to
        /// columns that exist. Values 1, 2 and 3 are handled; any other value writes nothing.
        /// </summary>
        private static void FillIntensities(UnidentifiedPeptide upep, CombinedData cdata, DataRow2 row, 
            MaxQuantParams mqpar, string exp)
        {
            int mult = TableUtilsP.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(upep, cdata, row, mqpar);
                    }
                    else
                    {
                        FillSingletIntensities(upep, cdata, row, mqpar, exp);
                    }

                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(upep, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletIntensities(upep, cdata, row, mqpar, exp);
                    }

                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(upep, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletIntensities(upep, cdata, row, mqpar, exp);
                    }
                    break;
                default:
                    // nothing
                    break;
            }
        }

        /// <summary>
        /// Ratios are written only for multiplicity 2 or 3, matching the cases in AddRatioColumns.
        /// </summary>
        private static void FillRatios(UnidentifiedPeptide upep, CombinedData cdata, DataRow2 row, 
            MaxQuantParams mqpar, string exp)
        {
            int mult = TableUtilsP.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(upep, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletRatios(upep, cdata, row, mqpar, exp);
                    }

                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(upep, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletRatios(upep, cdata, row, mqpar, exp);
                    }

                    break;
                default:
                    // nothing
                    break;
            }
        }

        /// <summary>
        /// For one experiment, the call without a label index gives the total over the experiment's
        /// files, and indices 0, 1 and 2 give L, M and H. The file index set is fetched again for
        /// each call.
        /// </summary>
        private static void FillTripletIntensities(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar, string exp)
        {
            row.SetDouble("Intensity " + exp, 
                upep.GetIntensity(combinedData, mqpar.GetFileIndices(exp), mqpar), 5);
            row.SetDouble("Intensity L " + exp, 
                upep.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0, mqpar), 5);
            row.SetDouble("Intensity M " + exp, 
                upep.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 1, mqpar), 5);
            row.SetDouble("Intensity H " + exp, 
                upep.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 2, mqpar), 5);
        }

        /// <summary>
        /// Doublet labels are indexed 0 for L and 1 for H, with the total from the call that takes
        /// no label index.
        /// </summary>
        private static void FillDoubletIntensities(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar, string exp)
        {
            row.SetDouble("Intensity " + exp, upep.GetIntensity(combinedData, mqpar.GetFileIndices(exp), mqpar), 5);
            row.SetDouble("Intensity L " + exp, 
                upep.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0, mqpar), 5);
            row.SetDouble("Intensity H " + exp, 
                upep.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 1, mqpar), 5);
        }

        /// <summary>
        /// The singlet total comes from label index 0, not from the call without a label index that
        /// doublets and triplets use for their totals.
        /// </summary>
        private static void FillSingletIntensities(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar, string exp)
        {
            row.SetDouble("Intensity " + exp, 
                upep.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0, mqpar), 5);
        }

        /// <summary>
        /// Pooled triplet over all files. Because cells are set by name, writing L, M and H before
        /// the total has no effect on the layout.
        /// </summary>
        private static void FillTripletIntensities(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar)
        {
            row.SetDouble("Intensity L", upep.GetIntensity(combinedData, 0, mqpar), 5);
            row.SetDouble("Intensity M", upep.GetIntensity(combinedData, 1, mqpar), 5);
            row.SetDouble("Intensity H", upep.GetIntensity(combinedData, 2, mqpar), 5);
            row.SetDouble("Intensity", upep.GetIntensity(combinedData, mqpar), 5);
        }

        /// <summary>
        /// Pooled doublet: the total, then L from index 0 and H from index 1, with no file
        /// restriction.
        /// </summary>
        private static void FillDoubletIntensities(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar)
        {
            row.SetDouble("Intensity", upep.GetIntensity(combinedData, mqpar), 5);
            row.SetDouble("Intensity L", upep.GetIntensity(combinedData, 0, mqpar), 5);
            row.SetDouble("Intensity H", upep.GetIntensity(combinedData, 1, mqpar), 5);
        }

        /// <summary>
        /// The pooled singlet also takes its total from label index 0.
        /// </summary>
        private static void FillSingletIntensities(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar)
        {
            row.SetDouble("Intensity", upep.GetIntensity(combinedData, 0, mqpar), 5);
        }

        /// <summary>
        /// Makes three GetRatio calls per experiment, each restricted to the experiment's files,
        /// with the numerator label index before the denominator: (1, 0) gives M/L, (2, 0) gives
        /// H/L and (2, 1) gives H/M. Only the ratio, normalized ratio, count and iso-count reach
        /// the row; offset and the RatioEstimation outputs stay local.
        /// </summary>
        private static void FillTripletRatios(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar, string exp)
        {
            upep.GetRatio(combinedData, out double dispersion, out double dispAdjusted, out int count, out int countIso, out double offset, 
                mqpar.GetFileIndices(exp), 1, 0, mqpar, out RatioEstimation mltRatioEst);
            row.SetDouble("Ratio M/L " + exp, dispersion, 5);
            row.SetDouble("Ratio M/L normalized " + exp, dispAdjusted, 5);
            row["Ratio M/L count " + exp] = count;
            row["Ratio M/L iso-count " + exp] = countIso;
            // dispAdjusted, count, countIso and offset are reused from the first call. Each call
            // overwrites them before they are written again, so every group gets its own values.
            upep.GetRatio(combinedData, out double dispersion2, out dispAdjusted, out count, out countIso, out offset, 
                mqpar.GetFileIndices(exp), 2, 0, mqpar, out RatioEstimation hRatioEst);
            row.SetDouble("Ratio H/L " + exp, dispersion2, 5);
            row.SetDouble("Ratio H/L normalized " + exp, dispAdjusted, 5);
            row["Ratio H/L count " + exp] = count;
            row["Ratio H/L iso-count " + exp] = countIso;
            upep.GetRatio(combinedData, out double dispersion3, out dispAdjusted, out count, out countIso, out offset,
                mqpar.GetFileIndices(exp), 2, 1, mqpar, out RatioEstimation hRatioEst2);
            row.SetDouble("Ratio H/M " + exp, dispersion3, 5);
            row.SetDouble("Ratio H/M normalized " + exp, dispAdjusted, 5);
            row["Ratio H/M count " + exp] = count;
            row["Ratio H/M iso-count " + exp] = countIso;
        }

        /// <summary>
        /// With two labels, index 1 is H, so the pair (1, 0) is written to the H/L columns of the
        /// experiment.
        /// </summary>
        private static void FillDoubletRatios(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar, string exp)
        {
            upep.GetRatio(combinedData, out double dispersion, out double dispAdjusted, out int count, out int countIso, out double offset, 
                mqpar.GetFileIndices(exp), 1, 0, mqpar, out RatioEstimation mlRatioEst);
            row.SetDouble("Ratio H/L " + exp, dispersion, 5);
            row.SetDouble("Ratio H/L normalized " + exp, dispAdjusted, 5);
            row["Ratio H/L count " + exp] = count;
            row["Ratio H/L iso-count " + exp] = countIso;
        }

        /// <summary>
        /// Uses the same three label pairs as the experiment overload but passes no file set, so
        /// the ratios cover all files.
        /// </summary>
        private static void FillTripletRatios(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar)
        {
            upep.GetRatio(combinedData, out double dispersion, out double dispAdjusted, out int count, out int countIso, out double offset,
                1, 0, mqpar, out RatioEstimation mltRatioEst);
            row.SetDouble("Ratio M/L", dispersion, 5);
            row.SetDouble("Ratio M/L normalized", dispAdjusted, 5);
            row["Ratio M/L count"] = count;
            row["Ratio M/L iso-count"] = countIso;
            upep.GetRatio(combinedData, out double dispersion2, out dispAdjusted, out count, out countIso, out offset, 
                2, 0, mqpar, out RatioEstimation hRatioEst);
            row.SetDouble("Ratio H/L", dispersion2, 5);
            row.SetDouble("Ratio H/L normalized", dispAdjusted, 5);
            row["Ratio H/L count"] = count;
            row["Ratio H/L iso-count"] = countIso;
            upep.GetRatio(combinedData, out double dispersion3, out dispAdjusted, out count, out countIso, out offset, 
                2, 1, mqpar, out RatioEstimation hRatioEst2);
            row.SetDouble("Ratio H/M", dispersion3, 5);
            row.SetDouble("Ratio H/M normalized", dispAdjusted, 5);
            row["Ratio H/M count"] = count;
            row["Ratio H/M iso-count"] = countIso;
        }

        /// <summary>
        /// Pooled doublet: the pair (1, 0) over all files fills the four bare H/L columns.
        /// </summary>
        private static void FillDoubletRatios(UnidentifiedPeptide upep, CombinedData combinedData, DataRow2 row, 
            MaxQuantParams mqpar)
        {
            upep.GetRatio(combinedData, out double dispersion, out double dispAdjusted, out int count, out int countIso, out double offset,
                1, 0, mqpar, out RatioEstimation mlRatioEst);
            row.SetDouble("Ratio H/L", dispersion, 5);
            row.SetDouble("Ratio H/L normalized", dispAdjusted, 5);
            row["Ratio H/L count"] = count;
            row["Ratio H/L iso-count"] = countIso;
        }
    }
}
