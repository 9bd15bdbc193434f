/*
 * Builds and fills the peptides output table, with one row per identified peptide holding its
 * sequence context, protein mapping, scores, evidence counts and quantification values.
 * CreateColumns picks the column set from the parameters and the combined data. Fill then writes
 * each peptide's row using the same column names under the same conditions, so the two must change
 * together. Quantities come from evidence gathered per modification-specific peptide, optionally
 * limited to quantifiable modifications and to one experiment's raw files, and are passed to
 * ProteinRatiosAndSignificance. Most quantity groups appear once pooled (experiment null) and once
 * per experiment, with the label multiplicity choosing singlet, doublet or triplet variants.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Lfq;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Data.Sites;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// A virtual table whose rows are not held locally. The row count is taken from the server
    /// session when the table is built, and each row is fetched from the session on request. The
    /// static members build the column layout and fill a local data table from combined results.
    /// </summary>
    public class PeptideTable : VirtualDataTable
    {
        /// <summary>
        /// Half-width of the cleavage windows. The windows are 2 * 15 = 30 residues long: 15
        /// residues before the cleavage site and 15 after it.
        /// </summary>
        private const int cleaveWindowHalf = 15;

        /// <summary>
        /// Source of both the row count and the row contents. It is set once in the constructor and
        /// used by every GetRowData call.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is read once here and passed to the base class, so rows added later on the
        /// server side are not reflected in this instance's count.
        /// </summary>
        public PeptideTable(IServerSessionProxy serverSession)
            : base("Peptides", "", serverSession.GetShotgunPeptideTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Forwards the row index to the server session unchanged; the returned object array is
        /// expected to follow the column order that CreateColumns defines.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return this.serverSession.GetShotgunPeptideTableRow(row);
        }

        /// <summary>
        /// Defines every column of the peptides table in display order. Optional groups are added
        /// only when the matching parameter or data flag is set, and Fill writes exactly these
        /// names under the same flags. Quantity groups are added pooled first and then once per
        /// experiment. A name that Fill writes without a matching column here, or the reverse,
        /// breaks the link between the two.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider combinedData, MaxQuantParams mqpar)
        {
            // Modification names drive one "site IDs" column each. Fill walks the same array by
            // index j, so the order here must match the modification index that GetSiteIds
            // expects.
            var modnames = combinedData.GetInternalModifications();

            // Name columns are added only when the combined data carries names; Fill checks the
            // same two flags before writing them.
            var hasProteinNames = combinedData.HasProteinNames;
            var hasGeneNames = combinedData.HasGeneNames;

            // Columns
            table.Description = "The peptides table contains information on the identified peptides in the processed raw-files.";

            table.AddColumn("Sequence", 200, ColumnType.String, "The amino acid sequence of the identified peptide.");
            // Both windows are 2 * cleaveWindowHalf characters long and are produced by GetWindow,
            // which pads with '_' where the protein sequence ends or the start falls before it.
            table.AddColumn("N-term cleavage window", 45, ColumnType.String, "Sequence window from -" + cleaveWindowHalf + " to " + cleaveWindowHalf + " around the N-terminal cleavage site of this peptide.");
            table.AddColumn("C-term cleavage window", 45, ColumnType.String, "Sequence window from -" + cleaveWindowHalf + " to " + cleaveWindowHalf + " around the C-terminal cleavage site of this peptide.");
            table.AddColumn("Amino acid before", 45, ColumnType.String, "The amino acid in the protein sequence before the peptide.");
            table.AddColumn("First amino acid", 45, ColumnType.String, "The amino acid in the first position of the peptide sequence.");
            table.AddColumn("Second amino acid", 45, ColumnType.String, "The amino acid in the first position of the peptide sequence.");
            table.AddColumn("Second last amino acid", 45, ColumnType.String, "The amino acid in the last position of the peptide sequence.");
            table.AddColumn("Last amino acid", 45, ColumnType.String, "The amino acid in the last position of the peptide sequence.");
            table.AddColumn("Amino acid after", 45, ColumnType.String, "The amino acid in the protein sequence after the peptide.");
            // One integer column per single-letter amino acid, for example "K Count". Fill
            // iterates the same AminoAcids.SingleLetterAas collection, so the two loops produce
            // matching names.
            foreach (var aa in AminoAcids.SingleLetterAas)
                table.AddColumn(aa + " Count", 45, ColumnType.Integer, "The number of instances of the '" + aa + "' amino acid contained within the sequence.");
            table.AddColumn("Length", 45, ColumnType.Integer, "The length of the sequence stored in the column \"Sequence\".");

            // Mutation columns exist only when a variation mode is active; Fill writes them under
            // the same condition.
            if (mqpar.variationMode != VariationMode.None)
            {
                table.AddColumn("Mutated", 45, ColumnType.String);
                table.AddColumn("Mutation names", 45, ColumnType.String);
            }
            // With several enzymes, each gets its own missed-cleavage column, named after its
            // ';'-joined Array, for example "Missed cleavages (A;B)". With one or none, a single
            // unsuffixed column is added. Fill rebuilds the same suffix string to address the
            // cell.
            if (combinedData.AllEnzymes.Length > 1)
            {
                foreach (var enz in combinedData.AllEnzymes)
                {
                    var str = StringUtils.Concat(";", enz.Array);
                    table.AddColumn("Missed cleavages (" + str + ")", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");
                }
            }
            else
                table.AddColumn("Missed cleavages", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");

            table.AddColumn("Mass", 70, ColumnType.Double, "Monoisotopic mass of the peptide.");
            table.AddColumn("Proteins", 100, ColumnType.String, "Identifiers of proteins this peptide is associated with.");
            table.AddColumn("Leading razor protein", 100, ColumnType.String, "Identifiers of the best scoring protein this peptide is associated with.");

            table.AddColumn("Start position", 100, ColumnType.Integer, "Position of the first amino acid of this peptide in the protein sequence. (one-based)");
            table.AddColumn("End position", 100, ColumnType.Integer, "Position of the last amino acid of this peptide in the protein sequence. (one-based)");

            if (hasGeneNames) table.AddColumn("Gene names", 80, ColumnType.String, "Names of genes this peptide is associated with.");
            if (hasProteinNames) table.AddColumn("Protein names", 80, ColumnType.String, "Names of proteins this peptide is associated with.");
            table.AddColumn("Unique (Groups)", 45, ColumnType.Boolean, "When marked with '+', this particular peptide is unique to a single protein group in the proteinGroups file.");
            table.AddColumn("Unique (Proteins)", 45, ColumnType.Boolean, "When marked with '+', this particular peptide is unique to a single protein sequence in the fasta file(s).");
            table.AddColumn("Charges", 70, ColumnType.String, "All charge states that have been observed.");
            table.AddColumn("PEP", 70, ColumnType.Double, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
            table.AddColumn("Score", 70, ColumnType.Double, "Highest Andromeda score for the associated MS/MS spectra.");

            // Identification-type columns need both match-between-runs and experiments, one per
            // experiment value. Fill fills them under the same two conditions.
            if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
            {
                var exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    table.AddColumn("Identification type " + exp, 55, ColumnType.String, "Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
                }
            }

            // The fraction columns hold an average, a standard deviation and one count column for
            // each fraction value in the parameters. Fill writes counts only for the fractions
            // that actually occur among a peptide's evidence, so other fraction cells stay empty.
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction Average", 60, ColumnType.Double);
                table.AddColumn("Fraction Std. Dev.", 60, ColumnType.Double);
                var fractions = mqpar.AllFractionValues;
                foreach (var fraction in fractions)
                    table.AddColumn("Fraction " + fraction, 35, ColumnType.Integer);
            }

            // The single-element array produces one "Experiment <name>" count column per
            // experiment, holding the number of evidence entries from that experiment's raw files.
            if (mqpar.HasExperiments)
            {
                var icounts = new[] { "Experiment" };
                foreach (var name in icounts)
                {
                    var exps = mqpar.AllExperimentValues;
                    foreach (var exp in exps)
                    {
                        table.AddColumn(name + " " + exp, 35, ColumnType.Integer, "Number of evidence entries for this 'Experiment'.");
                    }
                }
            }

            // Null means the pooled columns over all raw files. The per-experiment copies follow,
            // and each is sized by that experiment's own multiplicity.
            AddRatioColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                var exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                    AddRatioColumns(mqpar, table, exp);
            }

            // Reporter columns are skipped entirely when GetMaxReporterMultiplicity returns a
            // negative value for the pooled or experiment case.
            AddReporterColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                var exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                    AddReporterColumns(mqpar, table, exp);
            }

            // Intensity columns depend on the label multiplicity. A value other than 1, 2 or 3
            // adds no intensity columns.
            AddIntensityColumns(mqpar, table, null);

            if (mqpar.HasExperiments)
            {
                var exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                    AddIntensityColumns(mqpar, table, exp);
            }

            // NeuCode columns use the label list of the NeuCode group, pooled and then per
            // experiment.
            if (mqpar.HasNeuCode)
            {
                AddNeucodeColumns(mqpar, table, null);
                if (mqpar.HasExperiments)
                {
                    var exps = mqpar.AllExperimentValues;
                    foreach (var exp in exps)
                        AddNeucodeColumns(mqpar, table, exp);
                }
            }

            table.AddColumn("Reverse", 50, ColumnType.Boolean, "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
            table.AddColumn("Potential contaminant", 50, ColumnType.Boolean, "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");

            // Fill sets this to the peptide's index in the combined data, which is also the row
            // index used for the LFQ lookup.
            table.AddColumn("id", 45, ColumnType.Integer, "A unique (consecutive) identifier for each row in the peptides table, which is used to cross-link the information in this table with the information stored in the other tables.");
            table.AddColumn("Protein group IDs", 45, ColumnType.String, "The identifiers of the protein groups this peptide was linked to, referenced against the proteinGroups table.");
            table.AddColumn("Mod. peptide IDs", 45, ColumnType.String, "Identifier(s) for peptide sequence(s), associated with the peptide, referenced against the corresponding modified peptides table.");
            table.AddColumn("Evidence IDs", 45, ColumnType.String, "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidence table.");
            table.AddColumn("MS/MS IDs", 45, ColumnType.String, "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table.");
            table.AddColumn("Best MS/MS", 45, ColumnType.Integer, "The identifier of the best (in terms of quality) MS/MS scan identifying this peptide, referenced against the msms table.");
            // One site-ID column per modification, in the same order as modnames.
            foreach (var mod in modnames)
                table.AddColumn(mod + " site IDs", 45, ColumnType.String, "Identifier(s) for site(s) associated with the protein group, which show(s) evidence of the modification, referenced against the appropriate modification site file.");

            // Declared as Double, but FillMsmsCount writes an integer count through SetDouble.
            table.AddColumn("MS/MS Count", 70, ColumnType.Double);

            // Deuterium columns exist only when isotope calculation is enabled; Fill reads both
            // values from the peptide in one call.
            if (mqpar.isotopeCalc)
            {
                table.AddColumn("Deuterium frac (mass)", 70, ColumnType.Double);
                table.AddColumn("Deuterium frac (ratio)", 70, ColumnType.Double);
            }
            // The LFQ columns come last. They are added for every experiment of every label-free
            // result, each sized by that experiment's multiplicity through AddLfqColumns.
            var lfqResult = combinedData.LabelFreeResult;
            if (lfqResult != null)
            {
                foreach (var lf in lfqResult)
                {
                    var exps = lf.GetExperiments();
                    foreach (var exp in exps)
                        AddLfqColumns(mqpar, table, exp);
                }
            }
        }

        /// <summary>
        /// Chooses the LFQ column layout from the experiment's label multiplicity: one column for
        /// 1, L and H for 2, and L, M and H for 3. Any other value adds nothing. FillLfq dispatches
        /// on the same multiplicity.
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
        /// The label order L, M, H matches label indices 0, 1, 2 used by FillTripletLfq.
        /// </summary>
        private static void AddTripletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity M " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Double);
        }

        private static void AddDoubletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Double);
        }

        /// <summary>
        /// Any exception from AddColumn is caught and ignored, so column creation carries on with
        /// the remaining experiments and groups.
        /// </summary>
        private static void AddSingletLfqColumns(ITable table, string exp)
        {
            try
            {
                table.AddColumn("LFQ intensity " + exp, 70, ColumnType.Double);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counts MS/MS evidence over all raw files (null file set), honouring the
        /// quantifiable-modification restriction, and stores it with 5 significant digits.
        /// </summary>
        private static void FillMsmsCount(IdentifiedPeptide pep, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row)
        {
            MaxQuantUtils.SetDouble(row, "MS/MS Count", GetMsmsCount(pep, cdata, null, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// A negative multiplicity means no reporter channels for this scope, so nothing is added.
        /// Otherwise the pooled (exp null) or per-experiment naming overload is chosen.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            var mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
                return;
            if (exp == null)
            {
                AddReporterColumns(mult, table);
            }
            else
            {
                AddReporterColumns(mult, table, exp);
            }
        }

        /// <summary>
        /// Channels are numbered from 0. All corrected columns come first, then uncorrected, then
        /// counts, for example mult 2 gives corrected 0, corrected 1, intensity 0, intensity 1,
        /// count 0, count 1.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (int iRep = 0; iRep < mult; iRep++)
                table.AddColumn("Reporter intensity corrected " + iRep, 70, ColumnType.Double);
            for (int iRep = 0; iRep < mult; iRep++)
                table.AddColumn("Reporter intensity " + iRep, 70, ColumnType.Double);
            for (int iRep = 0; iRep < mult; iRep++)
                table.AddColumn("Reporter intensity count " + iRep, 70, ColumnType.Integer);
        }

        /// <summary>
        /// Same grouping as the pooled overload, with " &lt;exp&gt;" appended after the channel
        /// number, for example "Reporter intensity 3 Exp1".
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (int iRep = 0; iRep < mult; iRep++)
                table.AddColumn("Reporter intensity corrected " + iRep + " " + exp, 70, ColumnType.Double);
            for (int iRep = 0; iRep < mult; iRep++)
                table.AddColumn("Reporter intensity " + iRep + " " + exp, 70, ColumnType.Double);
            for (int iRep = 0; iRep < mult; iRep++)
                table.AddColumn("Reporter intensity count " + iRep + " " + exp, 70, ColumnType.Integer);
        }

        /// <summary>
        /// Labels come from GetNeucodeLabelsConsecutive. FillNeucodeIntensities uses the same list
        /// and the same index order, so intensity i lands in the column for label i.
        /// </summary>
        private static void AddNeucodeColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            var gp = mqpar.GetNeucodeGroup();
            var labs = gp.GetNeucodeLabelsConsecutive();

            if (exp == null)
            {
                foreach (var lab in labs)
                {
                    table.AddColumn("Neucode " + lab, 70, ColumnType.Double);
                }
            }
            else
            {
                foreach (var lab in labs)
                {
                    table.AddColumn("Neucode " + lab + " " + exp, 70, ColumnType.Double);
                }
            }
        }

        /// <summary>
        /// Dispatches on the label multiplicity and on whether the call is pooled (exp null) or per
        /// experiment. Multiplicities other than 1 to 3 add no columns, and FillIntensities mirrors
        /// this switch exactly.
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
        /// Adds the total intensity plus one column per label, suffixed with the experiment name.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// The pooled variant has no suffix; FillTripletIntensities without exp writes these four
        /// names.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Adds the total intensity plus the L and H partners for two-label experiments, suffixed
        /// with the experiment name.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// A single-label experiment gets only the total intensity column, which the per-experiment
        /// fill computes from label index 0.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// For three labels, three ratio pairs are added in the order M/L, H/L, H/M. Each pair has
        /// ratio, normalized, variability, count and iso-count columns, plus a type column when
        /// advanced ratios are enabled. FillTripletRatios writes the pairs with label indices
        /// (1,0), (2,0) and (2,1).
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.String);
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.String);
        }

        /// <summary>
        /// For two labels there is only H/L, which FillDoubletRatios computes from label indices 1
        /// and 0.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
        }

        /// <summary>
        /// Pooled counterpart of the per-experiment triplet ratio columns, with the same pair order
        /// and the same optional type columns.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio M/L", 70, ColumnType.Double, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio M/L type", 70, ColumnType.String);
            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
            table.AddColumn("Ratio H/M", 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/M type", 70, ColumnType.String);
        }

        /// <summary>
        /// Pooled H/L ratio columns for two-label data; the type column again depends on
        /// advancedRatios.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
        }

        /// <summary>
        /// Rebuilds the table from scratch with one row per peptide, in peptide index order. Each
        /// row is filled from the peptide, its protein groups, the first forward protein sequence
        /// of its razor group and evidence-based quantities. Column names must match what
        /// CreateColumns added for the same combinedData and mqpar, and the table must already have
        /// those columns.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // Clearing first keeps the table from holding rows of an earlier fill together with
            // the new ones.
            table.Clear();

            var hasProteinNames = combinedData.HasProteinNames;
            var hasGeneNames = combinedData.HasGeneNames;
            var modnames = combinedData.GetInternalModifications();
            var lfqResult = combinedData.LabelFreeResult;

            // The loop index i is the peptide's index in the combined data. It becomes the "id"
            // value and selects the peptide's row in each label-free result.
            for (var i = 0; i < combinedData.PeptideCount; i++)
            {
                var row = table.NewRow();
                var pep = combinedData.GetPeptideAt(i);
                // The best hit can be null, in which case "Best MS/MS" is left empty.
                var hit = pep.GetBestPeptideHit();

                // The group IDs come back ordered by GetProteinGroupIds (larger groups first). The
                // first entry is the fallback when no group claims the peptide as razor, so each
                // peptide is expected to have at least one protein group.
                var pgroupsIds = GetProteinGroupIds(pep, combinedData);
                var razorPgroupId = GetRazorProteinGroupId(pep, combinedData);
                if (razorPgroupId < 0)
                    razorPgroupId = pgroupsIds[0];
                // The group chosen here, razor or fallback, supplies the protein sequence for the
                // windows and positions and the "Leading razor protein" identifier.
                var pgroup = combinedData.GetProteinGroupAt(razorPgroupId);

                row["id"] = i;
                row["Protein group IDs"] = StringUtils.Concat(";", pgroupsIds);
                row["Mod. peptide IDs"] = StringUtils.Concat(";", pep.ModifiedPeptideIds);
                row["Evidence IDs"] = StringUtils.Concat(";", pep.EvidenceIDs);
                row["MS/MS IDs"] = StringUtils.Concat(";", pep.MsmsIDs);
                if (hit != null)
                {
                    row["Best MS/MS"] = hit.Id;
                }

                // Modification index j addresses both the column name and the site lookup, so
                // modnames order must match the indices used by GetSiteIds.
                for (var j = 0; j < modnames.Length; j++)
                    row[modnames[j] + " site IDs"] = StringUtils.Concat(";", GetSiteIds(pep, j, combinedData));
                var seq = pep.Sequence;
                // Sequence context is filled only when the group has a forward protein sequence.
                // Otherwise the window, neighbour and position cells stay empty.
                var prot = pgroup.GetFirstForwardProteinSequence(proteinSet);
                if (prot != null)
                {
                    // Only the first occurrence of the peptide in the protein is used. A result of
                    // -1 means the peptide was not found literally in that sequence.
                    var idx = prot.IndexOf(seq, StringComparison.InvariantCulture);
                    // "-" marks both "not found" (-1) and a peptide that starts the protein (0).
                    // For example, with idx 5 the residue at index 4 is reported.
                    row["Amino acid before"] = idx <= 0 ? "-" : prot[idx - 1].ToString();
                    // The peptide must end before the protein's last residue for a next residue to
                    // exist. For a protein of length 100 and a 10-residue peptide at index 90, 90
                    // + 10 >= 100, so "-" is written.
                    row["Amino acid after"] = idx < 0 ? "-" : idx + seq.Length >= prot.Length ? "-" : prot[idx + seq.Length].ToString();

                    // The N-term window starts 15 residues before the peptide. The C-term window
                    // starts 15 residues before the position just after the peptide, so each
                    // window puts the cleavage site between its 15th and 16th characters.
                    row["N-term cleavage window"] = GetWindow(idx - cleaveWindowHalf, 2 * cleaveWindowHalf, prot);
                    row["C-term cleavage window"] = GetWindow(idx - cleaveWindowHalf + seq.Length, 2 * cleaveWindowHalf, prot);

                    // The positions are one-based and inclusive. A 10-residue peptide at index 4
                    // gives Start 5 and End 14.
                    if (idx >= 0)
                    {
                        row["Start position"] = idx + 1;
                        row["End position"] = idx + seq.Length;
                    }
                }
                row["Sequence"] = seq;
                // These four cells index the sequence directly, so they rely on peptides being at
                // least two residues long.
                row["First amino acid"] = seq[0];
                row["Second amino acid"] = seq[1];
                row["Second last amino acid"] = seq[seq.Length - 2];
                row["Last amino acid"] = seq[seq.Length - 1];
                // Per-residue counts come from MolUtil.CountAas, one cell per letter, matching the
                // count columns added in CreateColumns.
                foreach (var aa in AminoAcids.SingleLetterAas)
                    row[aa + " Count"] = MolUtil.CountAas(seq, aa);
                row["Length"] = seq.Length;
                // The enzyme branches mirror CreateColumns. A negative missed-cleavage count from
                // the peptide leaves the cell empty, and with no enzymes neither column is
                // written.
                if (combinedData.AllEnzymes.Length > 1)
                {
                    foreach (var enz in combinedData.AllEnzymes)
                    {
                        var cl = pep.GetMissedCleavages(enz);
                        if (cl >= 0)
                            row["Missed cleavages (" + StringUtils.Concat(";", enz.Array) + ")"] = cl;
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0)
                {
                    var cl = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (cl >= 0)
                        row["Missed cleavages"] = cl;
                }
                // The mass is computed from the plain sequence plus the canonical fixed
                // modifications and rounded to 8 significant digits.
                row["Mass"] = NumUtils.RoundSignificantDigits(AminoAcids.CalcMonoisotopicMass(pep.Sequence, mqpar.GetCanonicalFixedMods()), 8);
                row["Proteins"] = StringUtils.Concat(";", GetProteinIds(pep, combinedData));
                // Takes the first protein identifier of the razor group, or of the fallback group
                // chosen above.
                row["Leading razor protein"] = combinedData.GetProteinGroupAt(razorPgroupId).ProteinIds[0];
                // Names are collected across all of the peptide's groups, joined with ';', and
                // passed through StringUtils.Replace with StringUtils.invalidR before storing.
                if (hasProteinNames)
                    row["Protein names"] = StringUtils.Replace(StringUtils.Concat(";", GetProteinNames(pep, combinedData)), StringUtils.invalidR);
                if (hasGeneNames)
                    row["Gene names"] = StringUtils.Replace(StringUtils.Concat(";", GetGeneNames(pep, combinedData)), StringUtils.invalidR);

                // The unique flags are written as "yes" or "no", while Reverse and Potential
                // contaminant below use "+" and stay empty otherwise.
                row["Unique (Groups)"] = pep.UniqueGroup ? "yes" : "no";
                row["Unique (Proteins)"] = pep.UniqueProtein ? "yes" : "no";
                // The posterior error probability is rounded to 5 significant digits.
                row["PEP"] = NumUtils.RoundSignificantDigits(pep.GetPep(), 5);
                // Identification type is written per experiment under the same two conditions
                // CreateColumns used to add the columns.
                if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
                {
                    var exps = mqpar.AllExperimentValues;
                    foreach (var exp in exps)
                    {
                        row["Identification type " + exp] = GetIdentificationType(pep, exp, mqpar);
                    }
                }

                row["Charges"] = StringUtils.Concat(";", pep.Charges);
                if (combinedData.AllEnzymes.Length > 1)
                {
                    foreach (var enz in combinedData.AllEnzymes)
                    {
                        var cl = pep.GetMissedCleavages(enz);
                        if (cl >= 0)
                            row["Missed cleavages (" + StringUtils.Concat(";", enz.Array) + ")"] = cl;
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0)
                {
                    var cl = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (cl >= 0)
                        row["Missed cleavages"] = cl;
                }
                // SetDouble stores the score with 5 significant digits.
                MaxQuantUtils.SetDouble(row, "Score", pep.GetScore(), 5);
                var evs = pep.Evidence;
                // Fraction statistics are counted per evidence, not per raw file. The standard
                // deviation is the population form sqrt(mean of squares minus squared mean). For
                // fractions 1, 1 and 3: avg = 5/3 ≈ 1.667, mean of squares = 11/3 ≈ 3.667,
                // variance ≈ 0.889 and sd ≈ 0.943.
                if (mqpar.HasFractions)
                {
                    var fractions = new Dictionary<int, double>();
                    var avg = 0.0;
                    var sd = 0.0;
                    var n = 0;
                    foreach (var ev in evs)
                    {
                        // Evidence from raw files whose fraction is short.MaxValue is left out of
                        // the counts and the statistics.
                        short frac = mqpar.Fractions[ev.RawFileIndex];
                        if (frac == short.MaxValue)
                            continue;
                        if (!fractions.ContainsKey(frac))
                            fractions.Add(frac, 0);
                        fractions[frac]++;
                        avg += frac;
                        sd += frac * frac;
                        n++;
                    }
                    // With no counted evidence the average and deviation become NaN rather than a
                    // division by zero.
                    if (n > 0)
                    {
                        avg /= n;
                        sd /= n;
                        sd -= avg * avg;
                        sd = Math.Sqrt(sd);
                    }
                    else
                    {
                        avg = double.NaN;
                        sd = double.NaN;
                    }
                    MaxQuantUtils.SetDouble(row, "Fraction Average", avg, 3);
                    MaxQuantUtils.SetDouble(row, "Fraction Std. Dev.", sd, 3);
                    // Keys are copied to an array before the loop. Only fractions seen for this
                    // peptide get a cell, and the counts are whole numbers held as doubles and
                    // rounded back to int.
                    var frs = fractions.Keys.ToArray();
                    foreach (var fr in frs)
                        row["Fraction " + fr] = (int)Math.Round(fractions[fr]);
                }

                // Evidence whose raw file maps to a null experiment is skipped. Each remaining
                // evidence adds one to its experiment's "Experiment <name>" cell.
                if (mqpar.HasExperiments)
                {
                    var icounts = new[] { "Experiment" };
                    foreach (var name in icounts)
                    {
                        var experiments = new Dictionary<string, double>();

                        foreach (var ev in evs)
                        {
                            var exp = mqpar.Experiments[ev.RawFileIndex];
                            if (exp == null)
                                continue;
                            if (!experiments.ContainsKey(exp))
                                experiments.Add(exp, 0);
                            experiments[exp]++;
                        }

                        var frs = experiments.Keys.ToArray();
                        foreach (var fr in frs)
                            row[name + " " + fr] = (int)Math.Round(experiments[fr]);
                    }
                }

                // Ratios, reporter intensities, intensities and NeuCode values are each filled
                // pooled (null) and then per experiment, in the same order CreateColumns used.
                FillRatios(pep, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    var exps = mqpar.AllExperimentValues;
                    foreach (var exp in exps)
                        FillRatios(pep, combinedData, row, mqpar, exp);
                }
                FillReporterIntensities(pep, combinedData, mqpar, row, null);
                if (mqpar.HasExperiments)
                {
                    var exps = mqpar.AllExperimentValues;
                    foreach (var exp in exps)
                        FillReporterIntensities(pep, combinedData, mqpar, row, exp);
                }
                FillIntensities(pep, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    var exps = mqpar.AllExperimentValues;
                    foreach (var exp in exps)
                        FillIntensities(pep, combinedData, row, mqpar, exp);
                }

                if (mqpar.HasNeuCode)
                {
                    FillNeucodeIntensities(pep, combinedData, row, mqpar, null);

                    if (mqpar.HasExperiments)
                    {
                        var exps = mqpar.AllExperimentValues;
                        foreach (var exp in exps)
                            FillNeucodeIntensities(pep, combinedData, row, mqpar, exp);
                    }
                }

                // For each label-free result, k indexes its experiments and i the peptide. FillLfq
                // reads lf.GetPeptideRow(i, label)[k].
                if (lfqResult != null)
                {
                    foreach (var lf in lfqResult)
                    {
                        var exps = lf.GetExperiments();
                        for (int k = 0; k < exps.Length; k++)
                            FillLfq(row, exps, lf, i, k, mqpar, exps[k]);
                    }
                }

                // The MS/MS count covers all raw files; only the modification restriction can
                // reduce it.
                FillMsmsCount(pep, combinedData, mqpar, row);

                if (pep.Reverse)
                    row["Reverse"] = "+";
                if (pep.Contaminant)
                    row["Potential contaminant"] = "+";

                // Mutation names are de-duplicated and blanks dropped by Extract before being
                // joined with ';'.
                if (mqpar.variationMode != VariationMode.None)
                {
                    row["Mutated"] = pep.MutationString;
                    row["Mutation names"] = StringUtils.Concat(";", Extract(pep.MutationNames));
                }

                // Both deuterium fractions come from one call on the peptide and are stored
                // without rounding.
                if (mqpar.isotopeCalc)
                {
                    double deuteriumFractionMass;
                    double deuteriumFractionRatio;
                    pep.GetDeuteriumFraction(out deuteriumFractionMass, out deuteriumFractionRatio);
                    row["Deuterium frac (mass)"] = deuteriumFractionMass;
                    row["Deuterium frac (ratio)"] = deuteriumFractionRatio;
                }

                // The row is added only after every cell is set, so no partly filled row reaches
                // the table.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Dispatches on the experiment's label multiplicity, matching AddLfqColumns. Values other
        /// than 1 to 3 write nothing.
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
        /// Label indices 0, 1 and 2 map to L, M and H. The value for experiment k is taken from the
        /// peptide row i of each label, with 5 significant digits.
        /// </summary>
        private static void FillTripletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            MaxQuantUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetPeptideRow(i, 0)[k], 5);
            MaxQuantUtils.SetDouble(row, "LFQ intensity M " + exps[k], lf.GetPeptideRow(i, 1)[k], 5);
            MaxQuantUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetPeptideRow(i, 2)[k], 5);
        }

        /// <summary>
        /// Two-label layout: index 0 is L and index 1 is H, matching AddDoubletLfqColumns.
        /// </summary>
        private static void FillDoubletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            MaxQuantUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetPeptideRow(i, 0)[k], 5);
            MaxQuantUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetPeptideRow(i, 1)[k], 5);
        }

        /// <summary>
        /// A single-label experiment has one unsuffixed-label column fed from label index 0.
        /// </summary>
        private static void FillSingletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            MaxQuantUtils.SetDouble(row, "LFQ intensity " + exps[k], lf.GetPeptideRow(i, 0)[k], 5);
        }

        /// <summary>
        /// Keeps each non-empty string once. Because a HashSet is used, the output order is not
        /// tied to the input order.
        /// </summary>
        private static string[] Extract(IEnumerable<string> x)
        {
            var hash = new HashSet<string>();
            foreach (var s in x)
            {
                if (!string.IsNullOrEmpty(s))
                    hash.Add(s);
            }
            return hash.ToArray();
        }

        /// <summary>
        /// Identification is judged over the raw files of the given experiment, and the resulting
        /// type is turned into the shared protein-group string form.
        /// </summary>
        private static string GetIdentificationType(IdentifiedPeptide peptide, string exp, BasicParams mqpar)
        {
            var type = peptide.GetIdentificationType(mqpar.GetFileIndices(exp));
            return ProteinGroupTable.GetIdentificationTypeString(type);
        }

        /// <summary>
        /// Returns len characters of seq starting at start, padding with '_' past the end. Example
        /// with a 100-residue sequence and len 30: start 90 gives seq[90..99] followed by 20
        /// underscores, and start 100 gives 30 underscores.
        /// </summary>
        private static string GetWindow(int start, int len, string seq)
        {
            // Any negative start yields len underscores and no residues at all; no partial front
            // padding is produced.
            if (start < 0)
                return StringUtils.Repeat('_', len);
            int backOverhang = 0;
            // Past-the-end overhang is turned into trailing padding, and len is shrunk so
            // Substring stays inside the sequence.
            if (start + len > seq.Length)
            {
                backOverhang = start + len - seq.Length;
                len = seq.Length - start;
            }
            // When start is at or beyond the end, len has become zero or negative, so the empty
            // string is used instead of calling Substring.
            var seq2 = start >= seq.Length ? "" : seq.Substring(start, len);
            return seq2 + StringUtils.Repeat('_', backOverhang);
        }

        /// <summary>
        /// Gets the channel count and group parameters for the pooled or per-experiment scope and
        /// fills the three reporter column families. A negative multiplicity means no reporter
        /// data, which matches AddReporterColumns skipping those columns.
        /// </summary>
        private static void FillReporterIntensities(IdentifiedPeptide ipep, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp)
        {
            var mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
                return;

            var gp = TableUtilsP.GetGroupParams(mqpar, exp);
            if (exp == null)
            {
                FillReporterIntensities(mult, ipep, cdata, mqpar, gp, row);
            }
            else
            {
                FillReporterIntensities(mult, ipep, cdata, mqpar, gp, row, exp);
            }
        }

        /// <summary>
        /// Pooled reporter values use MS/MS evidence from all raw files. The group's PIF filter,
        /// thresholds and complementary-reporter setting are passed on, and the last argument is
        /// true whenever a complementary reporter type is set.
        /// </summary>
        private static void FillReporterIntensities(int mult, IdentifiedPeptide peptide, CombinedData cdata, MaxQuantParams mqpar, GroupParams gp, DataRow2 row)
        {
            double[] intens;
            double[] intensNotCorrected;
            int[] counts;
            GetReporterIntensities(peptide, mult, cdata, out intens, out intensNotCorrected, out counts, mqpar.restrictProteinQuantification, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, gp.complementaryReporterType != ComplementaryReporterType.None);
            for (int iRep = 0; iRep < mult; iRep++)
            {
                MaxQuantUtils.SetDouble(row, "Reporter intensity corrected " + iRep, intens[iRep], 5);
                MaxQuantUtils.SetDouble(row, "Reporter intensity " + iRep, intensNotCorrected[iRep], 5);
                row["Reporter intensity count " + iRep] = counts[iRep];
            }
        }

        /// <summary>
        /// Per-experiment variant: the evidence is limited to the experiment's raw-file indices
        /// before the reporter values are computed.
        /// </summary>
        private static void FillReporterIntensities(int mult, IdentifiedPeptide peptide, CombinedData cdata, MaxQuantParams mqpar, GroupParams gp, DataRow2 row, string exp)
        {
            var indices = mqpar.GetFileIndices(exp);
            double[] intens;
            double[] intensNotCorrected;
            int[] counts;
            GetReporterIntensities(peptide, mult, indices, cdata, out intens, out intensNotCorrected, out counts, mqpar.restrictProteinQuantification, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, gp.complementaryReporterType != ComplementaryReporterType.None);
            for (int iRep = 0; iRep < mult; iRep++)
            {
                MaxQuantUtils.SetDouble(row, "Reporter intensity corrected " + iRep + " " + exp, intens[iRep], 5);
                MaxQuantUtils.SetDouble(row, "Reporter intensity " + iRep + " " + exp, intensNotCorrected[iRep], 5);
                row["Reporter intensity count " + iRep + " " + exp] = counts[iRep];
            }
        }

        /// <summary>
        /// Uses a minimum ratio count of 1. Intensities are returned per label index and written to
        /// the column for the label at the same position in the consecutive label list.
        /// </summary>
        private static void FillNeucodeIntensities(IdentifiedPeptide peptide, CombinedData cdata, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            var gp = mqpar.GetNeucodeGroup();
            var labs = gp.GetNeucodeLabelsConsecutive();

            if (exp == null)
            {
                var ints = GetNeucodeIntensities(peptide, cdata, labs.Length, mqpar.restrictProteinQuantification, mqpar.neucodeRatioBasedQuantification, mqpar.neucodeStabilizeLargeRatios, 1);
                for (int i = 0; i < labs.Length; i++)
                    MaxQuantUtils.SetDouble(row, "Neucode " + labs[i], ints[i], 5);
            }
            else
            {
                var ints = GetNeucodeIntensities(peptide, cdata, mqpar.GetFileIndices(exp),
                    labs.Length, mqpar.restrictProteinQuantification, mqpar.neucodeRatioBasedQuantification, mqpar.neucodeStabilizeLargeRatios, 1);
                for (int i = 0; i < labs.Length; i++)
                    MaxQuantUtils.SetDouble(row, "Neucode " + labs[i] + " " + exp, ints[i], 5);
            }
        }

        /// <summary>
        /// Mirrors AddIntensityColumns, so the cells written here exist only for the multiplicities
        /// 1 to 3 that added them.
        /// </summary>
        private static void FillIntensities(IdentifiedPeptide peptide, CombinedData cdata, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillSingletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Ratios exist only for two or three labels. A singlet experiment writes nothing here,
        /// matching AddRatioColumns.
        /// </summary>
        private static void FillRatios(IdentifiedPeptide peptide, CombinedData cdata, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletRatios(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletRatios(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Same multiplicity switch as FillRatios, so column creation and filling stay in step.
        /// </summary>
        private static void AddRatioColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            switch (TableUtilsP.GetMultiplicity(mqpar, exp))
            {
                case 2:
                    if (exp == null)
                    {
                        AddDoubletRatioColumns(table, mqpar);
                    }
                    else
                    {
                        AddDoubletRatioColumns(table, exp, mqpar);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletRatioColumns(table, mqpar);
                    }
                    else
                    {
                        AddTripletRatioColumns(table, exp, mqpar);
                    }
                    break;
            }
        }

        /// <summary>
        /// The total intensity is computed without a label index, and each label partner with
        /// indices 0, 1 and 2. Every value is limited to the experiment's raw files.
        /// </summary>
        private static void FillTripletIntensities(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            MaxQuantUtils.SetDouble(row, "Intensity " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity L " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 0, mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity M " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 1, mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity H " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 2, mqpar.restrictProteinQuantification), 5);
        }

        private static void FillDoubletIntensities(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            MaxQuantUtils.SetDouble(row, "Intensity " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity L " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 0, mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity H " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 1, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// For a single-label experiment the only intensity cell takes label index 0 rather than
        /// the label-less total.
        /// </summary>
        private static void FillSingletIntensities(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            MaxQuantUtils.SetDouble(row, "Intensity " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 0, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// Pooled variant: label partners come from LfqCalc.GetIntensity, and the total from this
        /// class's pooled GetIntensity.
        /// </summary>
        private static void FillTripletIntensities(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar)
        {
            MaxQuantUtils.SetDouble(row, "Intensity L", LfqCalc.GetIntensity(peptide, combinedData, 0, mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity M", LfqCalc.GetIntensity(peptide, combinedData, 1, mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity H", LfqCalc.GetIntensity(peptide, combinedData, 2, mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity", GetIntensity(peptide, combinedData, mqpar.restrictProteinQuantification), 5);
        }

        private static void FillDoubletIntensities(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar)
        {
            MaxQuantUtils.SetDouble(row, "Intensity", GetIntensity(peptide, combinedData, mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity L", LfqCalc.GetIntensity(peptide, combinedData, 0, mqpar.restrictProteinQuantification), 5);
            MaxQuantUtils.SetDouble(row, "Intensity H", LfqCalc.GetIntensity(peptide, combinedData, 1, mqpar.restrictProteinQuantification), 5);
        }

        private static void FillSingletIntensities(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar)
        {
            MaxQuantUtils.SetDouble(row, "Intensity", LfqCalc.GetIntensity(peptide, combinedData, 0, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// Each ratio pair calls GetRatio with (numerator, denominator) label indices: M/L = (1,0),
        /// H/L = (2,0), H/M = (2,1). The out variables are reused between calls, so each value must
        /// be written to the row before the next GetRatio call overwrites it.
        /// </summary>
        private static void FillTripletRatios(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            double ratio, normalizedRatio, dev;
            int count, isoCount;
            RatioEstimation ratioEstimation;
            GetRatio(peptide, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev,
            mqpar.GetFileIndices(exp), 1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios,
                mqpar.pvalThres, out ratioEstimation);
            MaxQuantUtils.SetDouble(row, "Ratio M/L " + exp, ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio M/L normalized " + exp, normalizedRatio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, dev, 5);
            row["Ratio M/L count " + exp] = count;
            row["Ratio M/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
                row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);

            double ratioHL;
            GetRatio(peptide, combinedData, out ratioHL, out normalizedRatio, out count, out isoCount, out dev,
            mqpar.GetFileIndices(exp), 2, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            MaxQuantUtils.SetDouble(row, "Ratio H/L " + exp, ratioHL, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized " + exp, normalizedRatio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, dev, 5);
            row["Ratio H/L count " + exp] = count;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);

            double ratioHM;
            GetRatio(peptide, combinedData, out ratioHM, out normalizedRatio, out count, out isoCount, out dev,
            mqpar.GetFileIndices(exp), 2, 1, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            MaxQuantUtils.SetDouble(row, "Ratio H/M " + exp, ratioHM, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/M normalized " + exp, normalizedRatio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, dev, 5);
            row["Ratio H/M count " + exp] = count;
            row["Ratio H/M iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
                row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
        }

        /// <summary>
        /// For two labels, index 1 is heavy and 0 is light, so H/L uses (1,0).
        /// </summary>
        private static void FillDoubletRatios(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            double ratio, normalizedRatio, dev;
            int count, isoCount;
            RatioEstimation ratioEstimation;

            GetRatio(peptide, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev,
            mqpar.GetFileIndices(exp), 1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            MaxQuantUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized " + exp, normalizedRatio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, dev, 5);
            row["Ratio H/L count " + exp] = count;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
        }

        /// <summary>
        /// Pooled triplet ratios use the overload without raw-file indices, with the same pair
        /// order and indices as the per-experiment version.
        /// </summary>
        private static void FillTripletRatios(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar)
        {
            double ratio, normalizedRatio, dev;
            int count, isoCount;
            RatioEstimation ratioEstimation;

            GetRatio(peptide, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev,
                                   1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            MaxQuantUtils.SetDouble(row, "Ratio M/L", ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio M/L normalized", normalizedRatio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio M/L variability [%]", dev, 5);
            row["Ratio M/L count"] = count;
            row["Ratio M/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
                row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);

            double ratioHL;
            GetRatio(peptide, combinedData, out ratioHL, out normalizedRatio, out count, out isoCount, out dev,
                                   2, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            MaxQuantUtils.SetDouble(row, "Ratio H/L", ratioHL, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", normalizedRatio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%]", dev, 5);
            row["Ratio H/L count"] = count;
            row["Ratio H/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);

            double ratioHM;
            GetRatio(peptide, combinedData, out ratioHM, out normalizedRatio, out count, out isoCount, out dev,
                                   2, 1, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            MaxQuantUtils.SetDouble(row, "Ratio H/M", ratioHM, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/M normalized", normalizedRatio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/M variability [%]", dev, 5);
            row["Ratio H/M count"] = count;
            row["Ratio H/M iso-count"] = isoCount;
            if (mqpar.advancedRatios)
                row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
        }

        /// <summary>
        /// Pooled H/L for two labels, again using label indices (1,0).
        /// </summary>
        private static void FillDoubletRatios(IdentifiedPeptide peptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar)
        {
            double ratio, normalizedRatio, dev;
            int count, isoCount;
            RatioEstimation ratioEstimation;

            GetRatio(peptide, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev,
                                   1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            MaxQuantUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", normalizedRatio, 5);
            MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%]", dev, 5);
            row["Ratio H/L count"] = count;
            row["Ratio H/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
        }

        /// <summary>
        /// Total intensity over all raw files: multiplet and isotope MS/MS evidence, each limited
        /// by the modification restriction, are combined by ProteinRatiosAndSignificance without a
        /// label index.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, CombinedData combinedData, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(LfqCalc.GetMultipletEvidenceRestricted(peptide, combinedData, restrictProteinQuantification),
                LfqCalc.GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, null, restrictProteinQuantification));
        }

        /// <summary>
        /// Collects isotope MS/MS evidence from every modification-specific form of the peptide.
        /// When the restriction is on, forms with non-quantifiable modification types are skipped.
        /// There is no raw-file filter here.
        /// </summary>
        internal static IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(IdentifiedPeptide peptide, CombinedData combinedData, bool restrictProteinQuantification)
        {
            var list = new List<IsotopeMsmsEvidence>();
            foreach (var mpep in peptide.ModificationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mpep.Counts.ModificationTypes))
                    continue;
                foreach (var ev in mpep.IsotopeMsmsEvidence)
                    list.Add(ev);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Keeps only evidence flagged IsRequantified. The indices of those entries are collected
        /// and SubArray picks them, so the original order is kept.
        /// </summary>
        internal static IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(IdentifiedPeptide peptide, CombinedData combinedData, bool restrictProteinQuantification)
        {
            var list = new List<int>();
            var evs = GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, restrictProteinQuantification);
            for (int i = 0; i < evs.Length; i++)
            {
                var ev = evs[i];
                if (ev.IsRequantified)
                    list.Add(i);
            }
            var inds = list.ToArray();
            return ArrayUtils.SubArray(evs, inds);
        }

        /// <summary>
        /// File-limited variant. It draws the evidence from LfqCalc's file-filtered method and then
        /// keeps only requantified entries, in their original order.
        /// </summary>
        internal static IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(IdentifiedPeptide peptide, CombinedData combinedData, HashSet<int> fileIndices, bool restrictProteinQuantification)
        {
            var list = new List<int>();
            var evs = LfqCalc.GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, fileIndices, restrictProteinQuantification);
            for (int i = 0; i < evs.Length; i++)
            {
                var ev = evs[i];
                if (ev.IsRequantified)
                    list.Add(i);
            }
            var inds = list.ToArray();
            return ArrayUtils.SubArray(evs, inds);
        }

        /// <summary>
        /// Collects multiplet evidence from the allowed modification-specific forms, keeping
        /// entries whose raw file is in fileIndices. The set is queried for every entry, so a file
        /// set must be passed.
        /// </summary>
        internal static MultipletEvidence[] GetMultipletEvidenceRestricted(IdentifiedPeptide peptide, CombinedData combinedData, ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            var list = new List<MultipletEvidence>();
            foreach (var mpep in peptide.ModificationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mpep.Counts.ModificationTypes))
                    continue;
                foreach (var ev in mpep.MultipletEvidence)
                {
                    if (fileIndices.Contains(ev.RawFileIndex))
                        list.Add(ev);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Unlike the multiplet collector, a null fileIndices accepts evidence from every raw file;
        /// the modification restriction still applies.
        /// </summary>
        internal static IMsmsEvidence[] GetMsmsEvidenceRestricted(IdentifiedPeptide peptide, CombinedData combinedData, ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            var list = new List<IMsmsEvidence>();
            foreach (var mpep in peptide.ModificationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mpep.Counts.ModificationTypes))
                    continue;
                foreach (var ev in mpep.MsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                        list.Add(ev);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the first of the peptide's protein groups, in its stored order, whose group
        /// reports the peptide as razor. Returns -1 when none does, and Fill then falls back to the
        /// largest group.
        /// </summary>
        public static int GetRazorProteinGroupId(IdentifiedPeptide peptide, CombinedData combinedData)
        {
            foreach (var id in peptide.ProteinGroupIds.Select(t => new { t, pg = combinedData.GetProteinGroupAt(t) }).Where(a => a.pg.IsRazor(peptide.Id)).Select(a => a.t))
                return id;
            return -1;
        }

        /// <summary>
        /// Returns null when there is no razor group. Otherwise it returns the first protein
        /// identifier of that group.
        /// </summary>
        public static string GetLeadingRazorProteinId(IdentifiedPeptide peptide, CombinedData combinedData)
        {
            var id = GetRazorProteinGroupId(peptide, combinedData);
            if (id < 0)
                return null;
            var pgroup = combinedData.GetProteinGroupAt(id);
            return pgroup.ProteinIds[0];
        }

        /// <summary>
        /// Reporter values for the given raw files. MS/MS evidence is restricted by file and
        /// modification, then the PIF filter, fraction and base-peak thresholds, multiplicity and
        /// monoisotope flag are passed on.
        /// </summary>
        public static void GetReporterIntensities(IdentifiedPeptide peptide, int mult, HashSet<int> rawFileIndices, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts,
            bool restrictProteinQuantification, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool onMonoisotopeOnly)
        {
            var evs = GetMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetReporterIntensities(
                filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evs, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly);
        }

        /// <summary>
        /// All-files variant: passing null to GetMsmsEvidenceRestricted keeps MS/MS evidence from
        /// every raw file.
        /// </summary>
        public static void GetReporterIntensities(IdentifiedPeptide peptide, int mult, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts,
            bool restrictProteinQuantification, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool onMonoisotopeOnly)
        {
            var evs = GetMsmsEvidenceRestricted(peptide, combinedData, null, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetReporterIntensities(
                filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evs, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly);
        }

        /// <summary>
        /// Pooled NeuCode intensities from LfqCalc's restricted multiplet evidence. len sets how
        /// many label values are returned.
        /// </summary>
        public static double[] GetNeucodeIntensities(IdentifiedPeptide peptide, CombinedData combinedData, int len, bool restrictProteinQuantification, bool ratioBasedQuantification, bool stabilizeLargeRatios, int minRatioCount)
        {
            return ProteinRatiosAndSignificance.GetNeucodeIntensities(LfqCalc.GetMultipletEvidenceRestricted(peptide, combinedData, restrictProteinQuantification),
                                                   len, ratioBasedQuantification, stabilizeLargeRatios, minRatioCount);
        }

        /// <summary>
        /// Per-experiment NeuCode intensities from multiplet evidence limited to the given raw
        /// files.
        /// </summary>
        public static double[] GetNeucodeIntensities(IdentifiedPeptide peptide, CombinedData combinedData, HashSet<int> rawFileIndices,
            int len, bool restrictProteinQuantification, bool ratioBasedQuantification, bool stabilizeLargeRatios, int minRatioCount)
        {
            return ProteinRatiosAndSignificance.GetNeucodeIntensities(GetMultipletEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification),
                                                   len, ratioBasedQuantification, stabilizeLargeRatios, minRatioCount);
        }

        /// <summary>
        /// Intensity of one label partner (which is the label index) over the given raw files. The
        /// multiplet evidence comes from this class and the isotope evidence from LfqCalc, both
        /// with the same file set.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, CombinedData combinedData, HashSet<int> rawFileIndices, int which, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification),
                                                   LfqCalc.GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification), which);
        }

        /// <summary>
        /// Total intensity over the given raw files, combined without a label index.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, CombinedData combinedData, HashSet<int> rawFileIndices, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification),
                                                   LfqCalc.GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification));
        }

        /// <summary>
        /// Pooled ratio between label ind1 and label ind2. It uses all multiplet evidence and only
        /// requantified isotope evidence. The fixed argument 1 and the thresholds are passed
        /// straight to ProteinRatiosAndSignificance.GetRatio.
        /// </summary>
        public static void GetRatio(IdentifiedPeptide peptide, CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            int ind1, int ind2, bool restrictProteinQuantification, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            var multEvs = LfqCalc.GetMultipletEvidenceRestricted(peptide, combinedData, restrictProteinQuantification);
            var isoEvs = GetQuantifiableIsotopeMsmsEvidenceRestricted(peptide, combinedData, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multEvs, isoEvs, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Same as the pooled overload, but both evidence sets are first limited to rawFileIndices.
        /// </summary>
        public static void GetRatio(IdentifiedPeptide peptide, CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            HashSet<int> rawFileIndices, int ind1, int ind2, bool restrictProteinQuantification, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            var multEvs = GetMultipletEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification);
            var isoEvs = GetQuantifiableIsotopeMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multEvs, isoEvs, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Counts MS/MS evidence for the given raw files, where null means all files, after the
        /// modification restriction.
        /// </summary>
        public static int GetMsmsCount(IdentifiedPeptide peptide, CombinedData combinedData, HashSet<int> rawFileIndices, bool restrictProteinQuantification)
        {
            var evs = GetMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification);
            return ProteinGroup.GetMsmsCount(evs);
        }

        /// <summary>
        /// Orders the peptide's protein groups by the negated peptide count of each group, so an
        /// ascending ordering puts groups with more peptides first. For example, groups with 3, 10
        /// and 5 peptides get weights -3, -10 and -5, and come out as 10, 5, 3.
        /// </summary>
        public static int[] GetProteinGroupIds(IdentifiedPeptide peptide, CombinedData combinedData)
        {
            var pgs = peptide.ProteinGroupIds;
            var weights = new int[pgs.Length];
            for (int i = 0; i < pgs.Length; i++)
            {
                var pg = combinedData.GetProteinGroupAt(pgs[i]);
                weights[i] = -pg.PeptideIds.Length;
            }
            var inds = ArrayUtils.Order(weights);
            return ArrayUtils.SubArray(pgs, inds);
        }

        /// <summary>
        /// Returns the first protein identifier of each of the peptide's groups, in the peptide's
        /// stored group order and without de-duplication.
        /// </summary>
        public static string[] GetLeadingProteinIds(IdentifiedPeptide peptide, CombinedData combinedData)
        {
            var prots = peptide.ProteinGroupIds;
            var ids = new string[prots.Length];
            for (int i = 0; i < prots.Length; i++)
            {
                var pg = combinedData.GetProteinGroupAt(prots[i]);
                ids[i] = pg.ProteinIds[0];
            }
            return ids;
        }

        /// <summary>
        /// Gathers site IDs of modification imod from every protein group of the peptide, keeping
        /// only sites that contain this peptide. UniqueValues removes sites reached through more
        /// than one group.
        /// </summary>
        public static int[] GetSiteIds(IdentifiedPeptide peptide, int imod, CombinedData combinedData)
        {
            var ids = new List<int>();
            foreach (var id in peptide.ProteinGroupIds)
            {
                var idsP = combinedData.GetProteinGroupAt(id).GetSiteIds(imod);
                foreach (var el in idsP)
                {
                    Site site = combinedData.GetSiteAt(el, imod);
                    if (site.ContainsPeptide(peptide.Id))
                        ids.Add(el);
                }
            }
            return ArrayUtils.UniqueValues(ids.ToArray());
        }

        /// <summary>
        /// Collects identifiers of non-reverse proteins that contain the peptide, across all of its
        /// groups; the HashSet drops repeats.
        /// </summary>
        public static string[] GetProteinIds(IdentifiedPeptide peptide, CombinedData combinedData)
        {
            var pgs = peptide.ProteinGroupIds;
            var ids = new HashSet<string>();
            foreach (var pgi in pgs)
            {
                var pg = combinedData.GetProteinGroupAt(pgi);
                var prots = pg.ProteinIds;
                for (var i = 0; i < prots.Length; i++)
                {
                    var prot = prots[i];
                    if (pg.Reverse[i])
                        continue;
                    // Array.BinarySearch needs each per-protein peptide ID array to be sorted
                    // ascending. A non-negative result means the peptide belongs to that protein.
                    if (Array.BinarySearch(pg.PeptideIdsPerProtein[i], peptide.Id) >= 0)
                        ids.Add(prot);
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Same protein selection as GetProteinIds. Empty or null protein names are dropped, and
        /// each name is kept once.
        /// </summary>
        public static string[] GetProteinNames(IdentifiedPeptide peptide, CombinedData combinedData)
        {
            var pgs = peptide.ProteinGroupIds;
            var ids = new HashSet<string>();
            foreach (var pgi in pgs)
            {
                var pg = combinedData.GetProteinGroupAt(pgi);
                var prots = pg.ProteinIds;
                for (var i = 0; i < prots.Length; i++)
                {
                    if (pg.Reverse[i])
                        continue;
                    if (Array.BinarySearch(pg.PeptideIdsPerProtein[i], peptide.Id) >= 0)
                    {
                        var name = pg.GetProteinAnnotation(i).ProteinName;
                        if (!string.IsNullOrEmpty(name))
                            ids.Add(name);
                    }

                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Same protein selection as GetProteinIds, but it collects annotation gene names and skips
        /// empty ones and repeats.
        /// </summary>
        public static string[] GetGeneNames(IdentifiedPeptide peptide, CombinedData combinedData)
        {
            var pgs = peptide.ProteinGroupIds;
            var ids = new HashSet<string>();
            foreach (var pgi in pgs)
            {
                var pg = combinedData.GetProteinGroupAt(pgi);
                var prots = pg.ProteinIds;
                for (var i = 0; i < prots.Length; i++)
                {
                    if (pg.Reverse[i])
                        continue;
                    if (Array.BinarySearch(pg.PeptideIdsPerProtein[i], peptide.Id) >= 0)
                    {
                        var name = pg.GetProteinAnnotation(i).GeneName;
                        if (!string.IsNullOrEmpty(name))
                            ids.Add(name);
                    }
                }
            }
            return ids.ToArray();
        }
    }
}
