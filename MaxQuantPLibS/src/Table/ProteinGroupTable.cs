/*
 * Builds and fills the protein-group output table: a virtual table that pulls each row on demand
 * from a server session, plus static code that declares the columns and writes one row per protein
 * group. CreateColumns decides which columns exist from the run settings (experiments, fractions,
 * label multiplicity, reporter ions, NeuCode, iBAQ, Top3, AVALON, label-free results, variation
 * mode, taxonomy split and modification sites). Fill later writes values into columns addressed by
 * the same name strings, so the two methods must be called with matching settings. Most quantity
 * blocks are chosen by TableUtilsP.GetMultiplicity: 1, 2 or 3 labels select singlet, doublet (L/H)
 * or triplet (L/M/H) helpers. Each block has a whole-run form (exp null) and a per-experiment form
 * whose column names end with the experiment name. For each group, Fill derives a peptide map and
 * iBAQ peptide counts once, then writes identifiers, counts, coverage, fractions, scores and every
 * quantity block before adding the row.
 */
using System;
using System.Collections.Generic;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Data.Protein;
using BaseLibS.Data;
using BaseLibS.Util;
using BaseLibS.Table;
using MsLib.Search;
using MaxQuantPLibS.Lfq;
using MaxQuantPLibS.Table;
using MsLib.Util;

namespace MaxQuantPLibS.Table
{

    /// <summary>
    /// Rows are not held locally. The row count is fixed when the table is constructed, and each
    /// row is fetched from the server session only when it is asked for. The static members below
    /// are separate from any instance: they declare protein-group columns on any ITable and fill an
    /// IDataTable row by row, and they never touch the session field.
    /// </summary>
    public class ProteinGroupTable : VirtualDataTable
    {

        /// <summary>
        /// Source of both the row count, read once in the constructor, and of every row returned by
        /// GetRowData. It is assigned only in the constructor.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is read from the session once and handed to the base constructor together
        /// with the table title and an empty description. Groups that appear in the session
        /// afterwards are not reflected in the count unless a new table is built. A null session
        /// fails on the count call, before the field is assigned.
        /// </summary>
        public ProteinGroupTable(IServerSessionProxy serverSession)
            : base("Protein Groups", "", serverSession.GetShotgunProteinGroupTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Passes the row index straight to the session and returns its object array as given. No
        /// range check or caching is done here, so the valid index range and the order of values
        /// inside the array are whatever the session supplies for the count passed to the base
        /// class.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunProteinGroupTableRow(row);
        }
                

        /// <summary>
        /// Declares the protein-group columns for one run on the given table, in the order the
        /// AddColumn calls are made. Which blocks appear depends on mqpar, on the name flags, on
        /// whether quantification is custom, on the label-free results and on intMod. Fill writes
        /// cells by these exact name strings, so it must be given matching flags, the same intMod
        /// array and data with the same custom-quantification state.
        /// </summary>
        public static void CreateColumns(ITable table, 
            ICombinedDataProvider combinedData,
            MaxQuantParams mqpar, 
            bool hasProteinNames, bool hasGeneNames,            
            string[] intMod)
        {
            table.Description = "The Protein Groups table contains information on the identified proteins in the processed raw-files. "
                + "Each single row contains the group of proteins that could be reconstructed from a set of peptides.";

            // The ID columns and the three per-protein peptide count columns are declared as Text
            // because Fill stores them as ';'-joined lists. For the count columns, the lists have
            // one entry per protein, in the order of 'Protein IDs'.
            table.AddColumn("Protein IDs", 180, ColumnType.Text, "Identifier(s) of protein(s) contained in the protein group. They are sorted by number of identified peptides in descending order.");
            table.AddColumn("Majority protein IDs", 180, ColumnType.Text, "These are the IDs of those proteins that have at least half of the peptides that the leading protein has.");
            table.AddColumn("Peptide counts (all)", 45, ColumnType.Text, "Number of peptides associated with each protein in protein group, occurring in the order as the protein IDs occur in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide.");
            table.AddColumn("Peptide counts (razor+unique)", 45, ColumnType.Text, "Number of peptides associated with each protein in protein group, occurring in the order as the protein IDs occur in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide.");
            table.AddColumn("Peptide counts (unique)", 45, ColumnType.Text, "Number of peptides associated with each protein in protein group, occurring in the order as the protein IDs occur in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide.");

            // Protein and gene name columns exist only when the caller reports names as available.
            // Fill checks the same two flags before writing, so passing different flags to the two
            // methods would leave a declared column empty or write to a name that was never
            // declared here.
            if (hasProteinNames)
            {
                table.AddColumn("Protein names", 80, ColumnType.Text, "Name(s) of protein(s) contained within the group.");
            }
            if (hasGeneNames)
            {
                table.AddColumn("Gene names", 80, ColumnType.Text, "Name(s) of the gene(s) associated to the protein(s) contained within the group.");
            }
            // Mutation columns are added for any variation mode other than None: a whole-run count
            // and names pair, then one pair per experiment. For experiments A and B the order is
            // count A, names A, count B, names B. This differs from the peptide count block
            // further down, which groups by kind instead.
            if (mqpar.variationMode != VariationMode.None)
            {
                table.AddColumn("Mutated peptide count", 45, ColumnType.Integer);
                table.AddColumn("Mutation names", 45, ColumnType.Text);

                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        table.AddColumn("Mutated peptide count " + exp, 45, ColumnType.Integer);
                        table.AddColumn("Mutation names " + exp, 45, ColumnType.Text);
                    }
                }
            }

            table.AddColumn("Fasta headers", 150, ColumnType.Text, "Fasta headers(s) of protein(s) contained within the group.");
            table.AddColumn("Number of proteins", 45, ColumnType.Integer, "Number of proteins contained within the group. This corresponds to the number of entries in the column 'Protein IDs'.");

            table.AddColumn("Peptides", 45, ColumnType.Integer, "The total number of peptide sequences associated with the protein group (i.e. for all the proteins in the group).");
            table.AddColumn("Razor + unique peptides", 45, ColumnType.Integer, "The total number of razor + unique peptides associated with the protein group (i.e. these peptides are shared with another protein group).");
            table.AddColumn("Unique peptides", 45, ColumnType.Integer, "The total number of unique peptides associated with the protein group (i.e. these peptides are not shared with another protein group).");
            // Three separate loops group the per-experiment peptide counts by kind rather than by
            // experiment. With experiments A and B the columns run: Peptides A, Peptides B, Razor
            // + unique peptides A, Razor + unique peptides B, Unique peptides A, Unique peptides
            // B.
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;

                foreach (string exp in exps)
                {
                    table.AddColumn("Peptides " + exp, 45, ColumnType.Integer, "Number of peptides (distinct peptide sequences) in experiment " + exp);
                }
                foreach (string exp in exps)
                {
                    table.AddColumn("Razor + unique peptides " + exp, 45, ColumnType.Integer, "Number of  razor + unique peptides (distinct peptide sequences) in experiment " + exp);
                }
                foreach (string exp in exps)
                {
                    table.AddColumn("Unique peptides " + exp, 45, ColumnType.Integer, "Number of unique peptides (distinct peptide sequences) in experiment " + exp);
                }
            }

            // The three coverage columns, molecular weight and both length columns are declared
            // unconditionally. Fill only writes them when a ProteinSet is supplied, so without one
            // these cells stay unset.
            table.AddColumn("Sequence coverage [%]", 45, ColumnType.Number, "Percentage of the sequence that is covered by the identified peptides of the best protein sequence contained in the group.");
            table.AddColumn("Unique + razor sequence coverage [%]", 45, ColumnType.Number, "Percentage of the sequence that is covered by the identified unique and razor peptides of the best protein sequence contained in the group.");
            table.AddColumn("Unique sequence coverage [%]", 45, ColumnType.Number, "Percentage of the sequence that is covered by the identified unique peptides of the best protein sequence contained in the group.");

            table.AddColumn("Mol. weight [kDa]", 60, ColumnType.Number, "Molecular weight of the leading protein sequence contained in the protein group.");
            table.AddColumn("Sequence length", 60, ColumnType.Integer, "The length of the leading protein sequence contained in the group.");
            table.AddColumn("Sequence lengths", 60, ColumnType.MultiInteger, "The length of all sequences of the proteins contained in the group.");

            // With fractions, a 'Fraction average' column is followed by one integer column per
            // configured fraction value, named from the short value; fractions 1, 2 and 3 give
            // 'Fraction 1' to 'Fraction 3'. Fill writes a 'Fraction n' cell only for fractions
            // that hold razor evidence for the group.
            if (mqpar.HasFractions)
            {
                short[] fractions = mqpar.AllFractionValues;
                table.AddColumn("Fraction average", 60, ColumnType.Number);
                foreach (short fraction in fractions)
                {
                    table.AddColumn("Fraction " + fraction, 35, ColumnType.Integer);
                }
            }
            table.AddColumn("Q-value", 70, ColumnType.Number, "This is the ratio of reverse to forward protein groups.");
            table.AddColumn("Score", 70, ColumnType.Number, "Protein score which is derived from peptide posterior error probabilities.");
            // Identification type needs both match-between-runs and experiments, the same pair of
            // conditions Fill checks before it calls GetIdentificationType. Each cell ends up as
            // 'By MS/MS', 'By matching' or an empty string.
            if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;

                foreach (string exp in exps)
                {
                    table.AddColumn("Identification type " + exp, 55, ColumnType.Text, "Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
                }
            }
            // Whole-run ratio columns come first. GetMultiplicity with a null experiment selects
            // either the doublet set (H/L only) or the triplet set (M/L, H/L, H/M). A multiplicity
            // of 1 adds no ratio columns at all, and FillRatios mirrors that.
            AddRatioColumns(mqpar, table);

            // The eighteen passes run in order so that per-experiment ratio columns are grouped by
            // quantity, not by experiment. Pass 1 adds the first ratio column for every
            // experiment, pass 2 every normalized column, and so on. Passes 1 to 6 serve doublet
            // and triplet experiments, while 7 to 18 add the H/L and H/M blocks of triplet
            // experiments only. With A a doublet and B a triplet, pass 1 gives 'Ratio H/L A' then
            // 'Ratio M/L B', and pass 7 gives 'Ratio H/L B'.
            if (mqpar.HasExperiments)
            {
                AddRatioColumnsExp1(mqpar, table);
                AddRatioColumnsExp2(mqpar, table);
                AddRatioColumnsExp3(mqpar, table);
                AddRatioColumnsExp4(mqpar, table);
                AddRatioColumnsExp5(mqpar, table);
                AddRatioColumnsExp6(mqpar, table);
                AddRatioColumnsExp7(mqpar, table);
                AddRatioColumnsExp8(mqpar, table);
                AddRatioColumnsExp9(mqpar, table);
                AddRatioColumnsExp10(mqpar, table);
                AddRatioColumnsExp11(mqpar, table);
                AddRatioColumnsExp12(mqpar, table);
                AddRatioColumnsExp13(mqpar, table);
                AddRatioColumnsExp14(mqpar, table);
                AddRatioColumnsExp15(mqpar, table);
                AddRatioColumnsExp16(mqpar, table);
                AddRatioColumnsExp17(mqpar, table);
                AddRatioColumnsExp18(mqpar, table);
            }
            // Reporter columns are added as one whole-run block and then in three per-experiment
            // passes, grouped by kind: all corrected intensities across experiments, then all raw
            // intensities, then all counts. Each call returns early when the reporter multiplicity
            // for its experiment is negative.
            AddReporterColumns(mqpar, table);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;

                foreach (string exp in exps)
                {
                    AddReporterColumns1(mqpar, table, exp);
                }
                foreach (string exp in exps)
                {
                    AddReporterColumns2(mqpar, table, exp);
                }
                foreach (string exp in exps)
                {
                    AddReporterColumns3(mqpar, table, exp);
                }
            }
            // Per-experiment sequence coverage is declared for every experiment. Fill computes
            // each value from that experiment's file indices and writes it with precision argument
            // 3.
            if (mqpar.HasExperiments)
            {

                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    table.AddColumn("Sequence coverage " + exp + " [%]", 45, ColumnType.Number, "Percentage of the sequence that is covered by the identified peptides in this sample of the longest protein sequence contained within the group.");
                }
            }

            // The null experiment gives the whole-run intensity names without a suffix. Each
            // experiment then adds its own suffixed set, with its own multiplicity deciding
            // between singlet, doublet and triplet.
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }
            // NeuCode columns follow the same whole-run-then-per-experiment pattern, with one
            // column per label returned by the NeuCode group.
            if (mqpar.HasNeuCode)
            {
                AddNeucodeColumns(mqpar, table, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        AddNeucodeColumns(mqpar, table, exp);
                    }
                }
            }

            // iBAQ, Top3 and AVALON are skipped under custom quantification even when requested.
            // Fill applies the same gate through IProteinQuantData.IsCustomQuantification, so that
            // flag must agree between the two data objects handed to the two methods.
            if (mqpar.ibaq && !combinedData.IsCustomQuantification)
            {
                AddIbaqColumns(mqpar, table, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        AddIbaqColumns(mqpar, table, exp);
                    }
                }
            }
            if (mqpar.top3 && !combinedData.IsCustomQuantification)
            {
                AddTop3Columns(mqpar, table, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        AddTop3Columns(mqpar, table, exp);
                    }
                }

            }
            if (mqpar.avalon && !combinedData.IsCustomQuantification)
            {
                AddAvalonColumns(table);
            }
            // LFQ columns come from the label-free results, not from mqpar's experiment list. Each
            // result contributes LFQ columns for the experiments it reports, followed by MS/MS
            // count columns for those same experiments. Per-experiment MS/MS count columns
            // therefore exist only when a label-free result is present, and a null array skips the
            // whole block.
            LabelFreeQuantResult[] lfr = combinedData.LabelFreeResult;
            if (lfr != null)
            {
                foreach (LabelFreeQuantResult lf in lfr)
                {
                    string[] exps = lf.GetExperiments();                    
                    for (int j = 0; j < exps.Length; j++)
                    {
                        AddLfqColumns(mqpar, table, exps[j]);
                    }
                    foreach (string exp in exps)
                    {
                        AddMsmsCountColumns(mqpar, table, exp);
                    }
                }
            }
            // The whole-run MS/MS count is added after any per-experiment ones and, inside the
            // helper, only for multiplicity 1.
            AddMsmsCountColumns(mqpar, table, null);
            // The column name is the taxonomy level string itself. Fill writes to
            // row[mqpar.taxonomyLevel] and parses the same string with TaxonomyRanks.FromString,
            // so the setting is used both as a header and as a rank name.
            if (mqpar.splitProteinGroupsByTaxonomy) {
                table.AddColumn(mqpar.taxonomyLevel, 60, ColumnType.OneToNList, "Indicates the taxonomy division this protein group belongs to.");
            }

            // Fill writes 'Only identified by site' for every group, as '+' or an empty string.
            // 'Reverse' and 'Potential contaminant' are written only when the group's flag is set
            // and are otherwise left untouched.
            table.AddColumn("Only identified by site", 50, ColumnType.OneToNList, "When marked with '+', this particular protein group was identified only by a modification site.");

            table.AddColumn("Reverse", 50, ColumnType.OneToNList, "When marked with '+', this particular protein group contains no protein, made up of at least 50% of the peptides of the leading protein, with a peptide derived from the reversed part of the decoy database. "
                + "These should be removed for further data analysis. "
                + "The 50% rule is in place to prevent spurious protein hits to erroneously flag the protein group as reverse.");

            table.AddColumn("Potential contaminant", 50, ColumnType.OneToNList, "When marked with '+', this particular protein group was found to be a commonly occurring contaminant. "
                + "These should be removed for further data analysis.");

            // Fill sets 'id' to the loop index of the protein group, so ids run 0, 1, 2… in the
            // order cdata returns the groups.
            table.AddColumn("id", 45, ColumnType.Integer, "A unique (consecutive) identifier for each row in the proteinGroups table, which is used to cross-link the information in this file with the information stored in the other files.");

            table.AddColumn("Peptide IDs", 45, ColumnType.Text, "Identifier(s) of the associated peptide sequence(s) summary, which can be found in the file 'peptides.txt'.");
            table.AddColumn("Peptide is razor", 45, ColumnType.Text, "Indicates for each peptide ID if it is a razor or group unique peptide (true) or a non unique non razor peptide (false).");
            table.AddColumn("Mod. peptide IDs", 45, ColumnType.Text);
            table.AddColumn("Evidence IDs", 45, ColumnType.Text);
            table.AddColumn("MS/MS IDs", 45, ColumnType.Text);
            table.AddColumn("Best MS/MS", 45, ColumnType.Integer, "The identifier of the best (in terms of quality) MS/MS scans identifying the peptides of this protein, referenced against the msms table.");
            // Two passes over intMod add all site ID columns first, then all site position
            // columns. Fill addresses both kinds by the same names and walks intMod by position,
            // so the same array in the same order must be passed to both methods.
            foreach (string s in intMod)
            {
                table.AddColumn(s + " site IDs", 45, ColumnType.Text, "Identifier(s) for site(s) associated with the protein group, which show(s) evidence of the modification, referenced against the appropriate modification site file.");
            }
            foreach (string s in intMod)
            {
                table.AddColumn(s + " site positions", 45, ColumnType.Text, "Positions of the sites in the leading protein of this group.");
            }
        }

        /// <summary>
        /// LFQ sets have no summed total column, unlike the intensity, iBAQ and Top3 sets; only
        /// per-label L/M/H columns are added for each experiment.
        /// </summary>
        private static void AddTripletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Number);
            table.AddColumn("LFQ intensity M " + exp, 70, ColumnType.Number);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Number);
        }

        private static void AddDoubletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Number);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Number);
        }

        /// <summary>
        /// Any exception from AddColumn is caught and dropped here, so building the remaining
        /// columns continues. The doublet and triplet LFQ helpers have no such guard.
        /// </summary>
        private static void AddSingletLfqColumns(ITable table, string exp)
        {
            try
            {
                table.AddColumn("LFQ intensity " + exp, 70, ColumnType.Number);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Per-experiment triplet iBAQ adds a combined column followed by L, M and H.
        /// FillTripletIbaq writes the combined column as the sum of the three label values.
        /// </summary>
        private static void AddTripletIbaqColumns(ITable table, string exp)
        {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Number);
            table.AddColumn("iBAQ L " + exp, 70, ColumnType.Number);
            table.AddColumn("iBAQ M " + exp, 70, ColumnType.Number);
            table.AddColumn("iBAQ H " + exp, 70, ColumnType.Number);
        }

        /// <summary>
        /// Whole-run counterpart of the overload above, using the same four names without the
        /// experiment suffix.
        /// </summary>
        private static void AddTripletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Number);
            table.AddColumn("iBAQ L", 70, ColumnType.Number);
            table.AddColumn("iBAQ M", 70, ColumnType.Number);
            table.AddColumn("iBAQ H", 70, ColumnType.Number);
        }

        /// <summary>
        /// Doublet iBAQ has combined, L and H columns. FillDoubletIbaq writes the value for label
        /// index 1 into the H column.
        /// </summary>
        private static void AddDoubletIbaqColumns(ITable table, string exp)
        {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Number);
            table.AddColumn("iBAQ L " + exp, 70, ColumnType.Number);
            table.AddColumn("iBAQ H " + exp, 70, ColumnType.Number);
        }

        private static void AddDoubletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Number);
            table.AddColumn("iBAQ L", 70, ColumnType.Number);
            table.AddColumn("iBAQ H", 70, ColumnType.Number);
        }

        /// <summary>
        /// Singlet sets have only the combined column, so a label-free experiment gets 'iBAQ
        /// &lt;exp&gt;' with no split by label.
        /// </summary>
        private static void AddSingletIbaqColumns(ITable table, string exp)
        {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Number);
        }

        private static void AddSingletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Number);
        }
        
        /// <summary>
        /// Top3 columns mirror the iBAQ layout: combined, then L, M and H for triplets. The fill
        /// writes the combined value as the sum of the label values.
        /// </summary>
        private static void AddTripletTop3Columns(ITable table, string exp)
        {
            table.AddColumn("Top3 " + exp, 70, ColumnType.Number);
            table.AddColumn("Top3 L " + exp, 70, ColumnType.Number);
            table.AddColumn("Top3 M " + exp, 70, ColumnType.Number);
            table.AddColumn("Top3 H " + exp, 70, ColumnType.Number);
        }

        private static void AddTripletTop3Columns(ITable table)
        {
            table.AddColumn("Top3", 70, ColumnType.Number);
            table.AddColumn("Top3 L", 70, ColumnType.Number);
            table.AddColumn("Top3 M", 70, ColumnType.Number);
            table.AddColumn("Top3 H", 70, ColumnType.Number);
        }

        private static void AddDoubletTop3Columns(ITable table, string exp)
        {
            table.AddColumn("Top3 " + exp, 70, ColumnType.Number);
            table.AddColumn("Top3 L " + exp, 70, ColumnType.Number);
            table.AddColumn("Top3 H " + exp, 70, ColumnType.Number);
        }

        private static void AddDoubletTop3Columns(ITable table)
        {
            table.AddColumn("Top3", 70, ColumnType.Number);
            table.AddColumn("Top3 L", 70, ColumnType.Number);
            table.AddColumn("Top3 H", 70, ColumnType.Number);
        }

        private static void AddSingletTop3Columns(ITable table, string exp)
        {
            table.AddColumn("Top3 " + exp, 70, ColumnType.Number);
        }

        private static void AddSingletTop3Columns(ITable table)
        {
            table.AddColumn("Top3", 70, ColumnType.Number);
        }

        /// <summary>
        /// A single whole-run AVALON column; there is no per-experiment or per-label form.
        /// </summary>
        private static void AddAvalonColumns(ITable table)
        {
            table.AddColumn("AVALON", 70, ColumnType.Number);
        }

        /// <summary>
        /// Maps multiplicity 1, 2 or 3 to singlet, doublet or triplet intensity columns, using the
        /// suffix-free overload when exp is null. Any other multiplicity adds no intensity columns.
        /// FillIntensities switches the same way, so no cell is written in that case either.
        /// </summary>
        private static void AddIntensityColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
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
            }
        }

        /// <summary>
        /// Adds one column per NeuCode label, in the order GetNeucodeLabelsConsecutive returns
        /// them. FillNeucodeIntensities relies on that same order to pair each label with its
        /// intensity by index.
        /// </summary>
        private static void AddNeucodeColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            GroupParams group = mqpar.GetNeucodeGroup();
            string[] labels = group.GetNeucodeLabelsConsecutive();
            if (exp == null)
            {
                foreach (string label in labels)
                {
                    table.AddColumn("Neucode " + label, 70, ColumnType.Number);
                }
            }
            else
            {
                foreach (string label in labels)
                {
                    table.AddColumn("Neucode " + label + " " + exp, 70, ColumnType.Number);
                }
            }
        }

        /// <summary>
        /// Chooses the LFQ column set by the multiplicity of exp. Every LFQ helper appends exp to
        /// the column name, and there is no separate whole-run LFQ form.
        /// </summary>
        private static void AddLfqColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    AddSingletLfqColumns(table, exp);
                    break;
                case 2:
                    AddDoubletLfqColumns(table, exp);
                    break;
                case 3:
                    AddTripletLfqColumns(table, exp);
                    break;
            }
        }

        /// <summary>
        /// MS/MS count columns exist only for multiplicity 1; labelled runs get none. A null exp
        /// gives the suffix-free name used for the whole-run count.
        /// </summary>
        private static void AddMsmsCountColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
            if (exp == null)
            {
                switch (multiplicity)
                {
                    case 1:
                        table.AddColumn("MS/MS count", 70, ColumnType.Number);
                        break;
                }
            }
            else
            {
                switch (multiplicity)
                {
                    case 1:
                        // The per-experiment add is wrapped so that an exception from AddColumn is
                        // ignored. The whole-run add above has no such wrapper.
                        try { table.AddColumn("MS/MS count " + exp, 70, ColumnType.Number); }
                        catch (Exception) { }
                        break;
                }
            }
        }

        /// <summary>
        /// Dispatches iBAQ columns by multiplicity in the same way as AddIntensityColumns. Values
        /// other than 1 to 3 add nothing, and FillIbaq then writes nothing.
        /// </summary>
        private static void AddIbaqColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        AddSingletIbaqColumns(table);
                    }
                    else
                    {
                        AddSingletIbaqColumns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletIbaqColumns(table);
                    }
                    else
                    {
                        AddDoubletIbaqColumns(table, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletIbaqColumns(table);
                    }
                    else
                    {
                        AddTripletIbaqColumns(table, exp);
                    }
                    break;
            }
        }
       
        /// <summary>
        /// Top3 column dispatch follows the iBAQ dispatcher exactly, so FillTop3's switch finds the
        /// same set of names.
        /// </summary>
        private static void AddTop3Columns(MaxQuantParams mqpar, ITable table, string exp)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        AddSingletTop3Columns(table);
                    }
                    else
                    {
                        AddSingletTop3Columns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletTop3Columns(table);
                    }
                    else
                    {
                        AddDoubletTop3Columns(table, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletTop3Columns(table);
                    }
                    else
                    {
                        AddTripletTop3Columns(table, exp);
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Triplet intensity adds a combined column, then L, M and H. Fill writes the combined
        /// column as L+M+H; for example 4e6 + 1e6 + 5e5 = 5.5e6.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        private static void AddTripletIntensityColumns(ITable table) {
            table.AddColumn("Intensity", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");            
        }
               
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }
        
        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// The eighteen numbered triplet helpers each add one per-experiment column. Helpers 1 to 6
        /// belong to M/L, 7 to 12 to H/L and 13 to 18 to H/M. Within each block the order is ratio,
        /// normalized, variability, count, iso-count and, when advanced ratios are on, type.
        /// AddRatioColumnsExpN calls helper N for every triplet experiment.
        /// </summary>
        private static void AddTripletRatioColumns1(ITable table, string exp)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Number, "The ratio between two medium and light label partners.");
        }

        private static void AddTripletRatioColumns2(ITable table, string exp)
        {
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Number, "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
        }

        private static void AddTripletRatioColumns3(ITable table, string exp)
        {
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Number, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
        }

        private static void AddTripletRatioColumns4(ITable table, string exp)
        {
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
        }

        private static void AddTripletRatioColumns5(ITable table, string exp)
        {
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// The type column depends on advancedRatios. FillTripletRatios writes it under the same
        /// flag, so both calls must see the same setting.
        /// </summary>
        private static void AddTripletRatioColumns6(ITable table, string exp, MaxQuantParams mqpar)
        {
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.Text);
            }
        }

        private static void AddTripletRatioColumns7(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Number, "The ratio between two heavy and light label partners.");
        }

        private static void AddTripletRatioColumns8(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Number, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
        }

        private static void AddTripletRatioColumns9(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Number, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
        }

        private static void AddTripletRatioColumns10(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
        }

        private static void AddTripletRatioColumns11(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        private static void AddTripletRatioColumns12(ITable table, string exp, MaxQuantParams mqpar)
        {
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.Text);
            }
        }

        private static void AddTripletRatioColumns13(ITable table, string exp)
        {
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Number, "The ratio between two heavy and medium label partners.");
        }

        private static void AddTripletRatioColumns14(ITable table, string exp)
        {
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Number, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
        }

        private static void AddTripletRatioColumns15(ITable table, string exp)
        {
            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Number, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
        }

        private static void AddTripletRatioColumns16(ITable table, string exp)
        {
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
        }

        private static void AddTripletRatioColumns17(ITable table, string exp)
        {
            table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        private static void AddTripletRatioColumns18(ITable table, string exp, MaxQuantParams mqpar)
        {
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.Text);
            }
        }
        
        /// <summary>
        /// Whole-run triplet ratios form M/L, H/L and H/M blocks of five numeric columns each, plus
        /// a text type column per block when advancedRatios is set. That gives 15 or 18 columns.
        /// FillTripletRatios fills them from GetRatio with the label pairs (1,0), (2,0) and (2,1).
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio M/L", 70, ColumnType.Number, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70, ColumnType.Number, "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");           
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Number, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");           
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");

            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type", 70, ColumnType.Text);
            }

            table.AddColumn("Ratio H/L", 70, ColumnType.Number, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Number, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Number, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");

            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.Text);
            }

            table.AddColumn("Ratio H/M", 70, ColumnType.Number, "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70, ColumnType.Number, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Number, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type", 70, ColumnType.Text);
            }
        }

        /// <summary>
        /// Doublet helpers 1 to 6 match triplet helpers 7 to 12 by name, since all are H/L.
        /// However, AddRatioColumnsExpN pairs doublet N with triplet N, so a doublet experiment's
        /// H/L columns sit among the triplet experiments' M/L columns.
        /// </summary>
        private static void AddDoubletRatioColumns1(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Number, "The ratio between two heavy and light label partners.");
        }

        private static void AddDoubletRatioColumns2(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Number, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
        }

        private static void AddDoubletRatioColumns3(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Number, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
        }

        private static void AddDoubletRatioColumns4(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
        }

        private static void AddDoubletRatioColumns5(ITable table, string exp)
        {
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        private static void AddDoubletRatioColumns6(ITable table, string exp, MaxQuantParams mqpar)
        {
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.Text);
            }
        }
     
        /// <summary>
        /// Whole-run doublet ratios form a single H/L block: five columns, plus a type column when
        /// advanced ratios are on.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio H/L", 70, ColumnType.Number, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Number, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Number, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.Text);
            }
        }

        /// <summary>
        /// Only multiplicities 2 and 3 have ratios. A singlet run falls through and adds nothing,
        /// which FillRatios mirrors.
        /// </summary>
        private static void AddRatioColumns(MaxQuantParams mqpar, ITable table)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, null))
            {
                case 2:
                    AddDoubletRatioColumns(table, mqpar);
                    break;
                case 3:
                    AddTripletRatioColumns(table, mqpar);
                    break;
            }
        }

        /// <summary>
        /// Pass 1 of 18 walks all experiments and adds each one's first ratio column, resolving the
        /// multiplicity per experiment. Experiments with different label counts can therefore
        /// coexist, and singlet experiments are skipped.
        /// </summary>
        private static void AddRatioColumnsExp1(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                switch (TableUtilsP.GetMultiplicity(mqpar, exp))
                {
                    case 2:
                        AddDoubletRatioColumns1(table, exp);
                        break;
                    case 3:
                        AddTripletRatioColumns1(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp2(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                switch (TableUtilsP.GetMultiplicity(mqpar, exp))
                {
                    case 2:
                        AddDoubletRatioColumns2(table, exp);
                        break;
                    case 3:
                        AddTripletRatioColumns2(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp3(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                switch (TableUtilsP.GetMultiplicity(mqpar, exp))
                {
                    case 2:
                        AddDoubletRatioColumns3(table, exp);
                        break;
                    case 3:
                        AddTripletRatioColumns3(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp4(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                switch (TableUtilsP.GetMultiplicity(mqpar, exp))
                {
                    case 2:
                        AddDoubletRatioColumns4(table, exp);
                        break;
                    case 3:
                        AddTripletRatioColumns4(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp5(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                switch (TableUtilsP.GetMultiplicity(mqpar, exp))
                {
                    case 2:
                        AddDoubletRatioColumns5(table, exp);
                        break;
                    case 3:
                        AddTripletRatioColumns5(table, exp);
                        break;
                }
            }
        }

        /// <summary>
        /// Pass 6 adds the type columns. The helpers check advancedRatios themselves, so this pass
        /// may add nothing.
        /// </summary>
        private static void AddRatioColumnsExp6(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                switch (TableUtilsP.GetMultiplicity(mqpar, exp))
                {
                    case 2:
                        AddDoubletRatioColumns6(table, exp, mqpar);
                        break;
                    case 3:
                        AddTripletRatioColumns6(table, exp, mqpar);
                        break;
                }
            }
        }

        /// <summary>
        /// Passes 7 to 18 handle only triplets, because a doublet has just the one H/L pair,
        /// already covered by passes 1 to 6. Each pass switches on the multiplicity with no case
        /// other than 3.
        /// </summary>
        private static void AddRatioColumnsExp7(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns7(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp8(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns8(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp9(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns9(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp10(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns10(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp11(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns11(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp12(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns12(table, exp, mqpar);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp13(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns13(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp14(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns14(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp15(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns15(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp16(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns16(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp17(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns17(table, exp);
                        break;
                }
            }
        }

        private static void AddRatioColumnsExp18(MaxQuantParams mqpar, ITable table)
        {
            string[] exps = mqpar.AllExperimentValues;
            foreach (string exp in exps)
            {
                int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
                switch (multiplicity)
                {
                    case 3:
                        AddTripletRatioColumns18(table, exp, mqpar);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Adds the whole-run reporter columns. A negative multiplicity skips the block. Zero
        /// passes the check but adds no columns, because the loops never run.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table)
        {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, null);
            if (mult < 0)
            {
                //Mass spec type has no reporter ions
                return;
            }
            AddReporterColumns(mult, table);
        }

        /// <summary>
        /// Each per-experiment pass recomputes the maximum reporter multiplicity for its own
        /// experiment, so experiments can differ in channel count.
        /// </summary>
        private static void AddReporterColumns1(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
            {
                //Mass spec type has no reporter ions
                return;
            }
            AddReporterColumns1(mult, table, exp);
        }

        private static void AddReporterColumns2(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
            {
                //Mass spec type has no reporter ions
                return;
            }
            AddReporterColumns2(mult, table, exp);
        }

        private static void AddReporterColumns3(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
            {
                //Mass spec type has no reporter ions
                return;
            }
            AddReporterColumns3(mult, table, exp);
        }

        /// <summary>
        /// Three loops group the whole-run reporter columns by kind, with channels numbered from 0.
        /// For mult 6 this gives corrected 0 to 5, then raw 0 to 5, then count 0 to 5: 18 columns.
        /// FillReporterIntensities indexes its output arrays with the same channel number i.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + i, 70, ColumnType.Number);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i, 70, ColumnType.Number);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Integer);
            }
        }

        /// <summary>
        /// Per-experiment corrected intensities are named with the channel before the experiment,
        /// for example 'Reporter intensity corrected 2 A'. The raw and count helpers below follow
        /// the same naming.
        /// </summary>
        private static void AddReporterColumns1(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + i + " " + exp, 70, ColumnType.Number);
            }
        }

        private static void AddReporterColumns2(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i + " " + exp, 70, ColumnType.Number);
            }
        }

        private static void AddReporterColumns3(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity count " + i + " " + exp, 70, ColumnType.Integer);
            }
        }


        //Fill the Data

        public static void Fill(IDataTable table, IProteinQuantData cdata,
            ProteinSet proteinSet,
            MaxQuantParams mqpar, 
            bool hasProteinNames, bool hasGeneNames,            
            BaseLibS.Data.EquatableArray<string>[] allEnzymes,            
            string[] intMod)
        {

            // Writes one row per protein group of cdata into a table prepared by CreateColumns
            // with the same settings, addressing every cell by column name. For group i it first
            // builds a peptide map and iBAQ peptide counts. It then writes identifiers, counts,
            // coverage, fractions, scores, ratios, reporters, intensities, NeuCode, per-experiment
            // coverage, iBAQ, Top3, AVALON, LFQ, MS/MS counts, mutations, taxonomy and flags, and
            // only then adds the row. The label-free results are read once, before the loop.
            LabelFreeQuantResult[] lfr = cdata.LabelFreeResult;

            // Rows are added in the order cdata enumerates the groups. The loop index also serves
            // as the 'id' value, as the LFQ row index and as the AVALON index, so all three must
            // follow the same group order.
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                ProteinGroup proteinGroup = cdata.GetProteinGroupAt(i);
                // The peptide map built here from all peptides of cdata is passed to nearly every
                // later call for this group. It is therefore computed once per group rather than
                // once per column.
                Dictionary<int, IdentifiedPeptide> peptideMap = proteinGroup.GetPeptideMap(cdata.GetPeptides());

                DataRow2 row = table.NewRow();

                string fes = proteinGroup.GetFirstForwardProteinSequence(proteinSet);
                // iBAQ peptide counts per enzyme set are derived from the group's first forward
                // protein sequence. The resulting dictionary, keyed by enzyme arrays, is looked up
                // below both for the whole run and for each experiment, even when iBAQ and Top3
                // are off.
                Dictionary<BaseLibS.Data.EquatableArray<string>, int> enzymeDict = AbsQuant.GetIbaqPeptideCount(fes, cdata, mqpar, allEnzymes);
                // The value stays -1 when no enzyme is selected for the whole run, and is then
                // passed on unchanged to the whole-run iBAQ and Top3 fills.
                int totalIbaqPeptideCount = -1;
                var selectedEnzyme = AbsQuant.GetEnzyme(mqpar);
                if (selectedEnzyme!=null) {
                    // A selected enzyme that is missing from the dictionary aborts the whole fill
                    // with an exception, before any cell of this row is written.
                    if (enzymeDict.ContainsKey(selectedEnzyme))
                    {
                        totalIbaqPeptideCount = enzymeDict[selectedEnzyme];
                    }
                    else
                    {
                        throw new Exception("Make sure that the selected enzyme is the same as your earlier MQ search.");
                    }
                }
                var experimentIbaqDict = new Dictionary<string, int>();
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    // Each experiment resolves its own enzyme from its file indices, so
                    // experiments digested differently get their own peptide counts. An experiment
                    // with no enzyme records -1. Add would throw if an experiment name appeared
                    // twice in AllExperimentValues.
                    selectedEnzyme = AbsQuant.GetEnzyme(mqpar, mqpar.GetFileIndices(exp));
                    if (selectedEnzyme!=null) {
                        experimentIbaqDict.Add(exp, enzymeDict[selectedEnzyme]);
                    }
                    else {
                        experimentIbaqDict.Add(exp, -1);
                    }
                }
                row["id"] = i;

                // Multi-valued cells are joined with ';' by StringUtils.Concat. The ID and count
                // lists come straight from the group, while modified peptide, evidence and MS/MS
                // IDs are resolved through the peptide map.
                row["Peptide IDs"] = StringUtils.Concat(";", proteinGroup.PeptideIds);
                row["Peptide is razor"] = StringUtils.Concat(";", proteinGroup.RazorPeptide);
                row["Peptide counts (all)"] = StringUtils.Concat(";", proteinGroup.PeptideCountsAll);
                row["Peptide counts (razor+unique)"] = StringUtils.Concat(";", proteinGroup.PeptideCountsRazor);
                row["Peptide counts (unique)"] = StringUtils.Concat(";", proteinGroup.PeptideCountsUnique);
                row["Mod. peptide IDs"] = StringUtils.Concat(";", proteinGroup.GetModifiedPeptideIds(peptideMap));
                row["Evidence IDs"] = StringUtils.Concat(";", proteinGroup.GetEvidenceIds(peptideMap));
                row["MS/MS IDs"] = StringUtils.Concat(";", proteinGroup.GetMsmsIds(peptideMap));
                row["Best MS/MS"] = StringUtils.Concat(";", proteinGroup.GetBestMsmsIds(peptideMap));

                // GetSiteIds receives the modification's position j in intMod, not its name, so
                // intMod order decides which site list lands under which column name.
                for (int j = 0; j < intMod.Length; j++)
                {
                    row[intMod[j] + " site IDs"] = StringUtils.Concat(";", proteinGroup.GetSiteIds(j));
                }

                for (int j = 0; j < intMod.Length; j++)
                {
                    // The returned array is shifted by one in place and then sorted, so the order
                    // follows position rather than the order the sites were returned. For example,
                    // returned positions 4, 0 and 9 become 5, 1 and 10 and are written as
                    // '1;5;10'.
                    int[] sitepos = proteinGroup.GetSitePositions(j, cdata, i);

                    //MaxQuant expects sites to be 1-based
                    for (int k = 0; k < sitepos.Length; k++)
                    {
                        sitepos[k]++;
                    }
                    Array.Sort(sitepos);

                    row[intMod[j] + " site positions"] = StringUtils.Concat(";", sitepos);
                }

                row["Protein IDs"] = StringUtils.Concat(";", proteinGroup.ProteinIds);
                row["Majority protein IDs"] = StringUtils.Concat(";", proteinGroup.MajorityProteinIds);

                if (hasProteinNames)
                {
                    // Protein and gene names are joined with ';' and then passed through
                    // StringUtils.Replace with the invalidR set before storage. The fasta header
                    // cell below goes through the same replacement, but only after truncation.
                    row["Protein names"] = StringUtils.Replace(StringUtils.Concat(";", proteinGroup.ProteinNames), StringUtils.invalidR);
                }

                if (hasGeneNames)
                {
                    row["Gene names"] = StringUtils.Replace(StringUtils.Concat(";", proteinGroup.GeneNames), StringUtils.invalidR);
                }

                string fh = StringUtils.Concat(";", proteinGroup.FastaHeaders);
                // Joined fasta headers are cut to their first 256 characters, which can end
                // mid-header or drop later proteins' headers entirely; a 300-character join keeps
                // characters 0 to 255. Replacement runs after the cut.
                if (fh.Length > 256)
                {
                    fh = fh.Substring(0, 256);
                }
                row["Fasta headers"] = StringUtils.Replace(fh, StringUtils.invalidR);

                row["Only identified by site"] = proteinGroup.SavedBySite ? "+" : "";
                row["Number of proteins"] = proteinGroup.ProteinCount;

                int pepCount = proteinGroup.GetPeptideCount();
                row["Peptides"] = pepCount;

                row["Razor + unique peptides"] = proteinGroup.GetQuantPeptideCount();
                // 'Unique peptides' needs cdata and the peptide map. The whole-run 'Razor + unique
                // peptides' comes from GetQuantPeptideCount on the group alone.
                row["Unique peptides"] = proteinGroup.GetUniquePeptideCount(cdata, peptideMap);

                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        // Per-experiment peptide counts are restricted to that experiment's
                        // raw-file indices from GetFileIndices. The three kinds are written
                        // together in one loop, although CreateColumns declared them in three
                        // loops; this works because cells are addressed by name.
                        HashSet<int> expIndices = mqpar.GetFileIndices(exp);
                        row["Unique peptides " + exp] = proteinGroup.GetUniquePeptideCount(cdata, expIndices, peptideMap);
                        row["Razor + unique peptides " + exp] = proteinGroup.GetRazorPeptideCount(cdata, expIndices, peptideMap);
                        row["Peptides " + exp] = proteinGroup.GetPeptideCount(expIndices, peptideMap);
                    }
                }

                // Coverage, weight and lengths are written only when a ProteinSet is given; these
                // defaults are never stored. slength is assigned only inside the block where it is
                // used.
                double sc = 0;
                double qsc = 0;
                double usc = 0;
                double molecularWeight = 0;
                int[] slength;

                if (proteinSet != null)
                {
                    sc = proteinGroup.CalcSequenceCoverage(proteinSet, cdata, peptideMap);
                    qsc = proteinGroup.CalcRazorSequenceCoverage(proteinSet, cdata, peptideMap);
                    usc = proteinGroup.CalcUniqueSequenceCoverage(proteinSet, cdata, peptideMap);
                    molecularWeight = proteinGroup.CalcMolecularWeight(proteinSet);
                    slength = proteinGroup.GetSequenceLengths(proteinSet);
                    // Coverages go through MaxQuantUtils.SetDouble with precision argument 3, and
                    // molecular weight with 5.
                    MaxQuantUtils.SetDouble(row, "Sequence coverage [%]", sc, 3);
                    MaxQuantUtils.SetDouble(row, "Unique + razor sequence coverage [%]", qsc, 3);
                    MaxQuantUtils.SetDouble(row, "Unique sequence coverage [%]", usc, 3);
                    MaxQuantUtils.SetDouble(row, "Mol. weight [kDa]", molecularWeight, 5);
                    // 'Sequence length' takes the first entry of the lengths array, which the
                    // column help text describes as the leading protein. The full array is joined
                    // with ';' for 'Sequence lengths'.
                    row["Sequence length"] = slength[0];
                    row["Sequence lengths"] = StringUtils.Concat(";", slength);
                }

                // Evidence for the group is gathered once here; only the fraction block below uses
                // it.
                AbstractEvidence[] evidences = proteinGroup.GetEvidence(peptideMap);
                if (mqpar.HasFractions)
                {
                    Dictionary<int, double> fractionsCount = new Dictionary<int, double>();
                    Dictionary<int, double> razorFractionsCount = new Dictionary<int, double>();
                    double fractionSum = 0;
                    int uniqueCount = 0;
                    foreach (AbstractEvidence evidence in evidences)
                    {
                        // Each evidence is traced from its modified peptide to that peptide's map
                        // entry, so IsRazor can be asked about the peptide id. The fraction number
                        // comes from the evidence's raw-file index.
                        int peptideId = peptideMap[cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId, peptideMap).PeptideId].Id;
                        bool razor = proteinGroup.IsRazor(peptideId);
                        short fraction = mqpar.Fractions[evidence.RawFileIndex];
                        //don't count the fraction if it was not selected for quantification
                        if (fraction == short.MaxValue)
                        {
                            continue;
                        }

                        // Only razor evidence adds to the average and to the per-fraction cells.
                        // fractionsCount counts every evidence that passed the skip above, razor
                        // or not.
                        if (razor)
                        {
                            if (!razorFractionsCount.ContainsKey(fraction))
                            {
                                razorFractionsCount.Add(fraction, 0);
                            }
                            razorFractionsCount[fraction]++;
                            fractionSum += fraction;
                            uniqueCount++;
                        }
                        if (!fractionsCount.ContainsKey(fraction))
                        {
                            fractionsCount.Add(fraction, 0);
                        }
                        fractionsCount[fraction]++;
                    }
                    // Fraction average is the mean fraction number over razor evidence: razor
                    // evidence in fractions 2, 2 and 5 gives (2+2+5)/3 = 3. With no razor evidence
                    // the average is NaN rather than 0, which keeps it apart from a real average.
                    if (uniqueCount > 0)
                    {
                        fractionSum /= uniqueCount;
                    }
                    else
                    {
                        fractionSum = double.NaN;
                    }
                    MaxQuantUtils.SetDouble(row, "Fraction average", fractionSum, 3);
                    // Only fractions that had razor evidence get a cell; configured fractions
                    // without any are left unset rather than written as 0. The counts are whole
                    // numbers held as doubles, so the rounding cast only changes the type. In the
                    // example above, 'Fraction 2' = 2 and 'Fraction 5' = 1.
                    foreach (int fraction in razorFractionsCount.Keys)
                    {
                        row["Fraction " + fraction] = (int)Math.Round(razorFractionsCount[fraction]);
                    }
                }
                // Q-value and Score are rounded by NumUtils.RoundSignificantDigits with 5 before
                // storage.
                row["Q-value"] = NumUtils.RoundSignificantDigits(proteinGroup.QValue, 5);
                row["Score"] = NumUtils.RoundSignificantDigits(proteinGroup.Score, 5);

                if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;

                    foreach (string exp in exps)
                    {
                        // Identification type is computed per experiment from that experiment's
                        // file indices, under the same condition CreateColumns used to declare the
                        // column.
                        row["Identification type " + exp] = GetIdentificationType(proteinGroup, exp, mqpar, cdata, peptideMap);
                    }
                }

                // Ratios, reporters and intensities follow the same pattern: the whole run first
                // with exp null, then every experiment. The dispatchers pick the column set from
                // the multiplicity for that exp, matching CreateColumns.
                FillRatios(proteinGroup, cdata, mqpar, row, null, peptideMap);

                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillRatios(proteinGroup, cdata, mqpar, row, exp, peptideMap);
                    }
                }

                FillReporters(proteinGroup, cdata, mqpar, row, null, peptideMap);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillReporters(proteinGroup, cdata, mqpar, row, exp, peptideMap);
                    }
                }

                FillIntensities(proteinGroup, cdata, mqpar, row, null, peptideMap);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillIntensities(proteinGroup, cdata, mqpar, row, exp, peptideMap);
                    }
                }

                // NeuCode intensities are filled only when NeuCode is configured, for the whole
                // run and then for each experiment.
                if (mqpar.HasNeuCode)
                {
                    FillNeucodeIntensities(proteinGroup, cdata, mqpar, row, null, peptideMap);
                    if (mqpar.HasExperiments)
                    {
                        string[] exps = mqpar.AllExperimentValues;
                        foreach (string exp in exps)
                        {
                            FillNeucodeIntensities(proteinGroup, cdata, mqpar, row, exp, peptideMap);
                        }
                    }
                }

                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        // Per-experiment coverage uses the experiment's file indices from
                        // GetFileIndices and is written with precision argument 3.
                        double expsc = proteinGroup.CalcSequenceCoverage(proteinSet, cdata, mqpar.GetFileIndices(exp), peptideMap);
                        MaxQuantUtils.SetDouble(row, "Sequence coverage " + exp + " [%]", expsc, 3);
                    }
                }

                // iBAQ and Top3 read the same IbaqResult. The whole-run calls pass the total
                // peptide count and a null dictionary. The per-experiment calls pass the
                // dictionary, and each fill looks up its own experiment's count.
                if (mqpar.ibaq && !cdata.IsCustomQuantification)
                {

                    IbaqResult ir = cdata.IbaqResult;

                    FillIbaq(proteinGroup, cdata, mqpar, row, ir, totalIbaqPeptideCount, null, null, peptideMap);
                    if (mqpar.HasExperiments)
                    {
                        string[] exps = mqpar.AllExperimentValues;
                        foreach (string exp in exps)
                        {
                            FillIbaq(proteinGroup, cdata, mqpar, row, ir, totalIbaqPeptideCount, exp, experimentIbaqDict, peptideMap);
                        }
                    }
                }
                if (mqpar.top3 && !cdata.IsCustomQuantification)
                {

                    IbaqResult ir = cdata.IbaqResult;

                    FillTop3(proteinGroup, cdata, mqpar, row, ir, totalIbaqPeptideCount, null, null, peptideMap);
                    if (mqpar.HasExperiments)
                    {
                        string[] exps = mqpar.AllExperimentValues;
                        foreach (string exp in exps)
                        {
                            FillTop3(proteinGroup, cdata, mqpar, row, ir, totalIbaqPeptideCount, exp, experimentIbaqDict, peptideMap);
                        }
                    }
                }

                // AVALON is looked up by the group index i, not by the ProteinGroup object.
                if (mqpar.avalon && !cdata.IsCustomQuantification)
                {

                    AvalonResult ir = cdata.AvalonResult;
                    FillAvalon(i, ir, row);
                }

                // LFQ values come from each label-free result by group index i and by the
                // experiment's position j in that result's own experiment list, not its position
                // in mqpar's list.
                if (lfr != null)
                {
                    foreach (LabelFreeQuantResult lf in lfr)
                    {
                        string[] exps = lf.GetExperiments();
                        for (int j = 0; j < exps.Length; j++)
                        {
                            FillLfq(row, exps, lf, i, j, mqpar, exps[j]);
                        }

                        //repeat for each experiment
                        foreach (string exp in exps)
                        {
                            // Per-experiment MS/MS counts are filled inside the LFQ loop, matching
                            // CreateColumns, which declares them only there.
                            FillMsmsCount(proteinGroup, cdata, mqpar, row, exp, peptideMap);
                        }
                    }
                }

                FillMsmsCount(proteinGroup, cdata, mqpar, row, null, peptideMap);
                // Mutation counts and names pass a null file-index set for the whole run and the
                // experiment's file indices otherwise. The group index i is also passed to the
                // names call.
                if (mqpar.variationMode != VariationMode.None)
                {
                    row["Mutated peptide count"] = proteinGroup.GetMutatedPeptideCount((HashSet<int>)null, peptideMap);
                    row["Mutation names"] = proteinGroup.GetMutatedPeptideNames((HashSet<int>)null, peptideMap, i);
                    if (mqpar.HasExperiments)
                    {
                        string[] exps = mqpar.AllExperimentValues;
                        foreach (string exp in exps)
                        {
                            row["Mutated peptide count " + exp] = proteinGroup.GetMutatedPeptideCount(mqpar.GetFileIndices(exp), peptideMap);
                            row["Mutation names " + exp] = proteinGroup.GetMutatedPeptideNames(mqpar.GetFileIndices(exp), peptideMap, i);
                        }
                    }
                }

                if (mqpar.splitProteinGroupsByTaxonomy) {
                    row[mqpar.taxonomyLevel] = proteinGroup.GetTaxonomyString(TaxonomyRanks.FromString(mqpar.taxonomyLevel));
                }

                if (proteinGroup.IsReverse)
                {
                    row["Reverse"] = "+";
                }
                if (proteinGroup.IsContaminant)
                {
                    row["Potential contaminant"] = "+";
                }

                // The row is added only after all its cells are set. Cells for columns that no
                // branch wrote stay unset on this row.
                table.AddRow(row);
                // A full garbage collection is forced on groups 0, 50, 100 and so on. It affects
                // only timing and memory, not the table contents.
                if (i % 50 == 0)
                {
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Resolves the experiment's file indices, asks the group how it was identified there under
        /// the run's quantification settings, and maps the resulting enum value to the cell text.
        /// </summary>
        private static string GetIdentificationType(ProteinGroup pg, string exp, MaxQuantParams mqpar, IProteinQuantData cdata, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<int> expIndices = mqpar.GetFileIndices(exp);
            IdentificationType type = pg.GetIdentificationType(expIndices, cdata, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            return GetIdentificationTypeString(type);
        }

        /// <summary>
        /// MsMs and Matching map to fixed texts and None maps to an empty string. Any other enum
        /// value throws, so a new IdentificationType member needs its own case here.
        /// </summary>
        public static string GetIdentificationTypeString(IdentificationType type) {
            switch (type)
            {
                case IdentificationType.MsMs:
                    return "By MS/MS";
                case IdentificationType.Matching:
                    return "By matching";
                case IdentificationType.None:
                    return "";
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// lf.GetRow(i, label) returns one protein group's LFQ values for one label across the
        /// result's experiments, and k picks the experiment. Labels 0, 1 and 2 go to the L, M and H
        /// columns.
        /// </summary>
        private static void FillTripletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            MaxQuantUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetRow(i, 0)[k], 5);
            MaxQuantUtils.SetDouble(row, "LFQ intensity M " + exps[k], lf.GetRow(i, 1)[k], 5);
            MaxQuantUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetRow(i, 2)[k], 5);
        }

        /// <summary>
        /// In a doublet, label 1 is written to H, because doublets have only L and H columns.
        /// </summary>
        private static void FillDoubletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            MaxQuantUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetRow(i, 0)[k], 5);
            MaxQuantUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetRow(i, 1)[k], 5);
        }

        private static void FillSingletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            MaxQuantUtils.SetDouble(row, "LFQ intensity " + exps[k], lf.GetRow(i, 0)[k], 5);
        }

        /// <summary>
        /// Per-experiment triplet iBAQ calls GetIbaq once for each label 0 to 2, using the NoPtm
        /// file indices of exp, the experiment's peptide count from ePepCounts and the coefficients
        /// IbaqResult holds for that experiment. The combined column is the sum of the three; for
        /// example 2e6 + 1e6 + 0 = 3e6.
        /// </summary>
        private static void FillTripletIbaq(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, IbaqResult ir, string exp,
            IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ii = group.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
            double mi = group.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(exp), 1, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
            double hi = group.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(exp), 2, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);

            MaxQuantUtils.SetDouble(row, "iBAQ " + exp, ii + mi + hi, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ L " + exp, ii, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ M " + exp, mi, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ H " + exp, hi, 5);
        }

        /// <summary>
        /// The second GetIbaq call uses label 1 and its result is stored in the H column, although
        /// its local is named mi.
        /// </summary>
        private static void FillDoubletIbaq(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, IbaqResult ir, string exp,
            IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ii = group.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
            double mi = group.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(exp), 1, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);

            MaxQuantUtils.SetDouble(row, "iBAQ " + exp, ii + mi, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ L " + exp, ii, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ H " + exp, mi, 5);

        }

        private static void FillSingletIbaq(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, IbaqResult ir, string exp,
            IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ii = group.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(exp), 0,  ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);

            MaxQuantUtils.SetDouble(row, "iBAQ " + exp, ii, 5);
        }

        /// <summary>
        /// Per-experiment Top3 mirrors the iBAQ layout, but GetTop3 is called without a peptide
        /// count. The combined column is the sum of the label values.
        /// </summary>
        private static void FillTripletTop3(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, IbaqResult ir, string exp,
            IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ii = group.GetTop3(cdata, mqpar.GetFileIndicesNoPtm(exp), 0, ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            double mi = group.GetTop3(cdata, mqpar.GetFileIndicesNoPtm(exp), 1, ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            double hi = group.GetTop3(cdata, mqpar.GetFileIndicesNoPtm(exp), 2, ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            MaxQuantUtils.SetDouble(row, "Top3 " + exp, ii + mi + hi, 5);
            MaxQuantUtils.SetDouble(row, "Top3 L " + exp, ii, 5);
            MaxQuantUtils.SetDouble(row, "Top3 M " + exp, mi, 5);
            MaxQuantUtils.SetDouble(row, "Top3 H " + exp, hi, 5);
        }

        private static void FillDoubletTop3(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, IbaqResult ir, string exp,
            IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ii = group.GetTop3(cdata, mqpar.GetFileIndicesNoPtm(exp), 0, ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            double mi = group.GetTop3(cdata, mqpar.GetFileIndicesNoPtm(exp), 1, ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            MaxQuantUtils.SetDouble(row, "Top3 " + exp, ii + mi, 5);
            MaxQuantUtils.SetDouble(row, "Top3 L " + exp, ii, 5);
            MaxQuantUtils.SetDouble(row, "Top3 H " + exp, mi, 5);
        }

        private static void FillSingletTop3(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, IbaqResult ir, string exp,
            IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ii = group.GetTop3(cdata, mqpar.GetFileIndicesNoPtm(exp), 0, ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            MaxQuantUtils.SetDouble(row, "Top3 " + exp, ii, 5);
        }

        /// <summary>
        /// Whole-run triplet iBAQ uses the GetIbaq overload without file indices, together with the
        /// total peptide count from Fill (-1 when no enzyme was selected) and the run-wide IbaqA
        /// and IbaqB coefficients.
        /// </summary>
        private static void FillTripletIbaq(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) {
            double ii = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            double mi = group.GetIbaq(cdata, 1, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            double hi = group.GetIbaq(cdata, 2, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);

            MaxQuantUtils.SetDouble(row, "iBAQ", ii + mi + hi, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ L", ii, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ M", mi, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ H", hi, 5);

        }

        private static void FillDoubletIbaq(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) {
            double ii = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            double mi = group.GetIbaq(cdata, 1, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);

            MaxQuantUtils.SetDouble(row, "iBAQ", ii + mi, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ L", ii, 5);
            MaxQuantUtils.SetDouble(row, "iBAQ H", mi, 5);
        }

        private static void FillSingletIbaq(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) {
            double ii = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            MaxQuantUtils.SetDouble(row, "iBAQ", ii, 5);
        }

        /// <summary>
        /// Whole-run Top3 passes null as the file-index set, together with the run-wide
        /// coefficients. The per-experiment versions pass the experiment's NoPtm indices instead.
        /// </summary>
        private static void FillTripletTop3(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) {
            double ii = group.GetTop3(cdata, null, 0, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            double mi = group.GetTop3(cdata, null, 1, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            double hi = group.GetTop3(cdata, null, 2, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            MaxQuantUtils.SetDouble(row, "Top3", ii + mi + hi, 5);
            MaxQuantUtils.SetDouble(row, "Top3 L", ii, 5);
            MaxQuantUtils.SetDouble(row, "Top3 M", mi, 5);
            MaxQuantUtils.SetDouble(row, "Top3 H", hi, 5);
        }

        private static void FillDoubletTop3(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) {
            double ii = group.GetTop3(cdata, null, 0, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            double mi = group.GetTop3(cdata, null, 1, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            MaxQuantUtils.SetDouble(row, "Top3", ii + mi, 5);
            MaxQuantUtils.SetDouble(row, "Top3 L", ii, 5);
            MaxQuantUtils.SetDouble(row, "Top3 H", mi, 5);
        }

        private static void FillSingletTop3(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) {
            double ii = group.GetTop3(cdata, null, 0, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
            MaxQuantUtils.SetDouble(row, "Top3", ii, 5);
        }

        /// <summary>
        /// The AVALON intensity is fetched by protein group index and stored with precision
        /// argument 5.
        /// </summary>
        private static void FillAvalon(int pgindex, AvalonResult ir, DataRow2 row)
        {
             MaxQuantUtils.SetDouble(row, "AVALON", ir.GetIntensity(pgindex), 5);            
        }

        /// <summary>
        /// Singlet per-experiment intensity takes label 0 only, using the NoPtm file indices of the
        /// experiment.
        /// </summary>
        private static void FillSingletIntensities(ProteinGroup group, IProteinQuantData cdata, 
            MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double l = group.GetIntensity(cdata, mqpar.GetFileIndicesNoPtm(exp), 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            MaxQuantUtils.SetDouble(row, "Intensity " + exp, l, 5);
        }

        /// <summary>
        /// Triplet per-experiment intensity queries labels 0, 1 and 2 over the same NoPtm
        /// file-index set, then writes the three values and their sum.
        /// </summary>
        private static void FillTripletIntensities(ProteinGroup group, IProteinQuantData cdata,
            MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double li = group.GetIntensity(cdata, mqpar.GetFileIndicesNoPtm(exp), 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            double mi = group.GetIntensity(cdata, mqpar.GetFileIndicesNoPtm(exp), 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            double hi = group.GetIntensity(cdata, mqpar.GetFileIndicesNoPtm(exp), 2, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            MaxQuantUtils.SetDouble(row, "Intensity " + exp, li + mi + hi, 5);
            MaxQuantUtils.SetDouble(row, "Intensity L " + exp, li, 5);
            MaxQuantUtils.SetDouble(row, "Intensity M " + exp, mi, 5);
            MaxQuantUtils.SetDouble(row, "Intensity H " + exp, hi, 5);
        }

        private static void FillDoubletIntensities(ProteinGroup group, IProteinQuantData cdata, 
            MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double li = group.GetIntensity(cdata, mqpar.GetFileIndicesNoPtm(exp), 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            double mi = group.GetIntensity(cdata, mqpar.GetFileIndicesNoPtm(exp), 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
            MaxQuantUtils.SetDouble(row, "Intensity " + exp, li + mi, 5);
            MaxQuantUtils.SetDouble(row, "Intensity L " + exp, li, 5);
            MaxQuantUtils.SetDouble(row, "Intensity H " + exp, mi, 5);
        }

        /// <summary>
        /// Whole-run overloads call the GetIntensity form without file indices, so every file
        /// contributes.
        /// </summary>
        private static void FillTripletIntensities(ProteinGroup group, IProteinQuantData cdata,
            MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double li = group.GetIntensity(cdata, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double mi = group.GetIntensity(cdata, 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double hi = group.GetIntensity(cdata, 2, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            MaxQuantUtils.SetDouble(row, "Intensity", li + mi + hi, 5);
            MaxQuantUtils.SetDouble(row, "Intensity L", li, 5);
            MaxQuantUtils.SetDouble(row, "Intensity M", mi, 5);
            MaxQuantUtils.SetDouble(row, "Intensity H", hi, 5);
        }

        private static void FillDoubletIntensities(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double li = group.GetIntensity(cdata, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            double mi = group.GetIntensity(cdata, 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            MaxQuantUtils.SetDouble(row, "Intensity", li + mi, 5);
            MaxQuantUtils.SetDouble(row, "Intensity L", li, 5);
            MaxQuantUtils.SetDouble(row, "Intensity H", mi, 5);
        }

        private static void FillSingletIntensities(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double li = group.GetIntensity(cdata, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
            MaxQuantUtils.SetDouble(row, "Intensity", li, 5);
        }

        /// <summary>
        /// Both branches request labels.Length intensities and write neu[j] under the j-th label. A
        /// returned array shorter than the label list would throw IndexOutOfRangeException. Only
        /// the per-experiment call takes file indices and the trailing flag.
        /// </summary>
        private static void FillNeucodeIntensities(ProteinGroup pg, IProteinQuantData cdata,
            MaxQuantParams mqpar, DataRow2 row, string exp, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            GroupParams group = mqpar.GetNeucodeGroup();
            string[] labels = group.GetNeucodeLabelsConsecutive();
            if (exp == null)
            {
                double[] neu = pg.GetNeucodeIntensities(cdata, labels.Length, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, mqpar.neucodeRatioBasedQuantification, mqpar.neucodeStabilizeLargeRatios, mqpar.minRatioCount);
                for (int j = 0; j < labels.Length; j++)
                {
                    MaxQuantUtils.SetDouble(row, "Neucode " + labels[j], neu[j], 5);
                }
            }
            else
            {
                double[] neu = pg.GetNeucodeIntensities(cdata, mqpar.GetFileIndicesNoPtm(exp), labels.Length, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, mqpar.neucodeRatioBasedQuantification, mqpar.neucodeStabilizeLargeRatios, mqpar.minRatioCount, true);
                for (int j = 0; j < labels.Length; j++)
                {
                    MaxQuantUtils.SetDouble(row, "Neucode " + labels[j] + " " + exp, neu[j], 5);
                }
            }
        }

        /// <summary>
        /// Same switch as AddIntensityColumns, so exactly the declared intensity names are written;
        /// a multiplicity outside 1 to 3 writes nothing.
        /// </summary>
        private static void FillIntensities(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillSingletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillDoubletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillTripletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
            }
        }

        /// <summary>
        /// The multiplicity comes from mqpar for exp, while the values come from lf at position k.
        /// Both refer to the same experiment because Fill passes exps[j] and j together.
        /// </summary>
        private static void FillLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k, MaxQuantParams mqpar, string exp)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    FillSingletLfq(row, exps, lf, i, k);
                    break;
                case 2:
                    FillDoubletLfq(row, exps, lf, i, k);
                    break;
                case 3:
                    FillTripletLfq(row, exps, lf, i, k);
                    break;
            }
        }

        /// <summary>
        /// File indices are built only for a named experiment; null means the whole run is counted.
        /// Only multiplicity 1 writes a value, matching AddMsmsCountColumns, and the count is
        /// stored through SetDouble with precision argument 5.
        /// </summary>
        private static void FillMsmsCount(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
            HashSet<int> fileIndices = exp != null ? mqpar.GetFileIndices(exp) : null;
            switch (multiplicity)
            {
                case 1:
                    double mc = group.GetMsmsCount(cdata, fileIndices, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap);
                    MaxQuantUtils.SetDouble(row, exp != null ? "MS/MS count " + exp : "MS/MS count", mc, 5);
                    break;
            }
        }

        /// <summary>
        /// Whole-run fills take tPepCount, and per-experiment fills take the dictionary. The switch
        /// matches AddIbaqColumns, so a multiplicity outside 1 to 3 writes nothing.
        /// </summary>
        private static void FillIbaq(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, IbaqResult ir, int tPepCount, string exp,
            IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillSingletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillDoubletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillTripletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
            }
        }

        /// <summary>
        /// Top3 dispatch uses the same multiplicity and null-exp split as FillIbaq, so the names
        /// written match those from AddTop3Columns.
        /// </summary>
        private static void FillTop3(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, IbaqResult ir, int tPepCount, string exp,
            IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletTop3(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillSingletTop3(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletTop3(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillDoubletTop3(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletTop3(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillTripletTop3(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only multiplicities 2 and 3 write ratios, matching AddRatioColumns; singlet runs leave
        /// the row without ratio cells.
        /// </summary>
        private static void FillRatios(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillDoubletRatios(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillTripletRatios(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
            }
        }

        /// <summary>
        /// GetGroupParams for exp provides the PIF filter and threshold, the reporter fraction, the
        /// base-peak ratio and the complementary-reporter setting. A negative multiplicity means no
        /// reporter cells, matching AddReporterColumns.
        /// </summary>
        private static void FillReporters(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
            {
                //Mass spec type has no reporter ions
                return;
            }
            GroupParams gp = TableUtilsP.GetGroupParams(mqpar, exp);
            if (exp == null)
            {
                FillReporterIntensities(mult, group, cdata, mqpar, gp, row, peptideMap);
            }
            else
            {
                FillReporterIntensities(mult, group, cdata, mqpar, gp, row, exp, peptideMap);
            }
        }

        private static void FillReporterIntensities(int mult, ProteinGroup proteinGroup, IProteinQuantData cdata,
            MaxQuantParams mqpar, GroupParams gp, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] reporterIntensitiesNormalized, reporterIntensities;
            int[] reporterIntensitiesCount;

            // GetReporterIntensities fills three arrays, corrected, raw and count, which are read
            // at indices 0 to mult-1. The last argument is true whenever any complementary
            // reporter type is configured.
            proteinGroup.GetReporterIntensities(mult, cdata, out reporterIntensitiesNormalized, out reporterIntensities, out reporterIntensitiesCount, 
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, 
                peptideMap, gp.complementaryReporterType != ComplementaryReporterType.None);

            for (int i = 0; i < mult; i++)
            {
                MaxQuantUtils.SetDouble(row, "Reporter intensity corrected " + i, reporterIntensitiesNormalized[i], 5);
                MaxQuantUtils.SetDouble(row, "Reporter intensity " + i, reporterIntensities[i], 5);
                row["Reporter intensity count " + i] = reporterIntensitiesCount[i];
            }

        }

        private static void FillReporterIntensities(int mult, ProteinGroup proteinGroup, IProteinQuantData cdata,
            MaxQuantParams mqpar, GroupParams gp, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] reporterIntensitiesNormalized, reporterIntensities;
            int[] reporterIntensitiesCount;

            // The per-experiment version restricts the reporter sums to the experiment's file
            // indices from GetFileIndices and writes the same three kinds per channel with the
            // experiment suffix.
            HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
            proteinGroup.GetReporterIntensities(mult, fileIndices, cdata, out reporterIntensitiesNormalized, out reporterIntensities, out reporterIntensitiesCount,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, 
                peptideMap, gp.complementaryReporterType != ComplementaryReporterType.None);

            for (int i = 0; i < mult; i++)
            {
                MaxQuantUtils.SetDouble(row, "Reporter intensity corrected " + i + " " + exp, reporterIntensitiesNormalized[i], 5);
                MaxQuantUtils.SetDouble(row, "Reporter intensity " + i + " " + exp, reporterIntensities[i], 5);
                row["Reporter intensity count " + i + " " + exp] = reporterIntensitiesCount[i];
            }
        }

        /// <summary>
        /// Label pair (1,0) is heavy over light in a doublet. GetRatio returns the ratio, its
        /// normalized form, the variability written to the [%] column, the count, the iso-count and
        /// how the ratio was estimated. The type text is written only when advanced ratios are on.
        /// </summary>
        private static void FillDoubletRatios(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratio, ratioNorm;
            int uniqCount, allCount;
            double stdev;
            RatioEstimation ratioEstimation;
            group.GetRatio(1, 0, cdata, out ratio, out ratioNorm, out uniqCount, out allCount, out stdev,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                peptideMap, out ratioEstimation);

            MaxQuantUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", ratioNorm, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%]", stdev, 5);
            row["Ratio H/L count"] = uniqCount;
            row["Ratio H/L iso-count"] = allCount;

            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = RatioEstimationToString(ratioEstimation);
            }
        }

        /// <summary>
        /// Linear, Plateau and LeaveIsoOut have their own texts; every other RatioEstimation value
        /// is reported as 'Median'.
        /// </summary>
        public static string RatioEstimationToString(RatioEstimation ratioEstimation)
        {
            switch (ratioEstimation)
            {
                case RatioEstimation.Linear:
                    return "Linear";
                case RatioEstimation.Plateau:
                    return "Plateau";
                case RatioEstimation.LeaveIsoOut:
                    return "Leave out requantified";
                default:
                    return "Median";
            }
        }


        private static void FillDoubletRatios(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // Per-experiment doublet ratios use the NoPtm file indices of exp and pass a trailing
            // true to GetRatio, which the whole-run overload does not take.
            HashSet<int> ratioIndices = mqpar.GetFileIndicesNoPtm(exp);
            double ratio, ratioNorm;
            int uniqCount, allCount;
            double stdev;
            RatioEstimation ratioEstimation;
            group.GetRatio(1, 0, ratioIndices, cdata, out ratio, out ratioNorm, out uniqCount, out allCount, out stdev,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                peptideMap, out ratioEstimation, true);

            MaxQuantUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioNorm, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, stdev, 5);
            row["Ratio H/L count " + exp] = uniqCount;
            row["Ratio H/L iso-count " + exp] = allCount;

            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = RatioEstimationToString(ratioEstimation);
            }
        }

        private static void FillTripletRatios(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, 
            DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<int> ratioIndices = mqpar.GetFileIndicesNoPtm(exp);
            double ratio, ratioNorm;
            int uniqCount, allCount;
            double stdev;
            RatioEstimation ratioEstimation;
            // In a triplet, label pair (1,0) is M/L, (2,0) is H/L and (2,1) is H/M. The same out
            // locals are reused for all three calls.
            group.GetRatio(1, 0, ratioIndices, cdata, out ratio, out ratioNorm, out uniqCount, out allCount, out stdev,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                peptideMap, out ratioEstimation, true);

            MaxQuantUtils.SetDouble(row, "Ratio M/L " + exp, ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio M/L normalized " + exp, ratioNorm, 5);
            MaxQuantUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, stdev, 5);
            row["Ratio M/L count " + exp] = uniqCount;
            row["Ratio M/L iso-count " + exp] = allCount;

            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type " + exp] = RatioEstimationToString(ratioEstimation);
            }

            // Reusing the out variables works because each GetRatio call must assign all of them
            // before returning, so no value from the M/L call can leak into the H/L cells.
            group.GetRatio(2, 0, ratioIndices, cdata, out ratio, out ratioNorm, out uniqCount, out allCount, out stdev,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                peptideMap, out ratioEstimation, true);

            MaxQuantUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioNorm, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, stdev, 5);
            row["Ratio H/L count " + exp] = uniqCount;
            row["Ratio H/L iso-count " + exp] = allCount;

            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = RatioEstimationToString(ratioEstimation);
            }

            group.GetRatio(2, 1, ratioIndices, cdata, out ratio, out ratioNorm, out uniqCount, out allCount, out stdev,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                peptideMap, out ratioEstimation, true);

            MaxQuantUtils.SetDouble(row, "Ratio H/M " + exp, ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratioNorm, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, stdev, 5);
            row["Ratio H/M count " + exp] = uniqCount;
            row["Ratio H/M iso-count " + exp] = allCount;

            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type " + exp] = RatioEstimationToString(ratioEstimation);
            }
        }

        private static void FillTripletRatios(ProteinGroup group, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratio, ratioNorm;
            int uniqCount, allCount;
            double stdev;
            RatioEstimation ratioEstimation;
            // Whole-run triplet ratios make the same three GetRatio calls as the per-experiment
            // version, using the overload without file indices or the trailing flag.
            group.GetRatio(1, 0, cdata, out ratio, out ratioNorm, out uniqCount, out allCount, out stdev,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                peptideMap, out ratioEstimation);

            MaxQuantUtils.SetDouble(row, "Ratio M/L", ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio M/L normalized", ratioNorm, 5);
            MaxQuantUtils.SetDouble(row, "Ratio M/L variability [%]", stdev, 5);
            row["Ratio M/L count"] = uniqCount;
            row["Ratio M/L iso-count"] = allCount;

            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type"] = RatioEstimationToString(ratioEstimation);
            }

            group.GetRatio(2, 0, cdata, out ratio, out ratioNorm, out uniqCount, out allCount, out stdev,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                peptideMap, out ratioEstimation);

            MaxQuantUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", ratioNorm, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%]", stdev, 5);
            row["Ratio H/L count"] = uniqCount;
            row["Ratio H/L iso-count"] = allCount;

            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = RatioEstimationToString(ratioEstimation);
            }

            group.GetRatio(2, 1, cdata, out ratio, out ratioNorm, out uniqCount, out allCount, out stdev,
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                peptideMap, out ratioEstimation);

            MaxQuantUtils.SetDouble(row, "Ratio H/M", ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/M normalized", ratioNorm, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/M variability [%]", stdev, 5);
            row["Ratio H/M count"] = uniqCount;
            row["Ratio H/M iso-count"] = allCount;

            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type"] = RatioEstimationToString(ratioEstimation);
            }
        }

        /// <summary>
        /// Multiplies the posterior error probabilities of all the group's peptides: PEPs 0.1 and
        /// 0.02 give 0.002. A group with no peptide IDs returns 1, and any PEP of 0 makes the
        /// product 0. It takes the concrete CombinedData rather than the interfaces used elsewhere
        /// here.
        /// </summary>
        public static double GetPep(ProteinGroup pg, CombinedData cData)
        {
            double p = 1;
            foreach (int peptideId in pg.PeptideIds)
            {
                IdentifiedPeptide pep = cData.GetPeptideAt(peptideId);
                p *= pep.GetPep();
            }
            return p;
        }
    }
}
