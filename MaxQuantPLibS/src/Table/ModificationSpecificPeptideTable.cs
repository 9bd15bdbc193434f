/*
 * Builds the modification-specific peptide table, with one row for each modified form of an
 * identified peptide. CreateColumns sets the headers from the combined data and the run
 * parameters, and Fill walks every modification-specific peptide in CombinedData and writes each
 * cell by header text, so every name built in one path must match the other character for
 * character. The ratio, intensity, reporter and Neucode helpers choose their layout from the label
 * or reporter multiplicity. A null experiment means a column over all files; a name adds a "
 * <exp>" suffix and limits the values to that experiment's raw files. The instance form is a
 * virtual table that pulls its row count and rows from a server session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantPLibS.Table {
  /// <summary>
  /// Virtual view of the table. The row count is read once from the session when the object is
  /// built, and each row is fetched only when asked for, so the column schema set up by
  /// CreateColumns must fit the object arrays the session returns.
  /// </summary>
  public class ModificationSpecificPeptideTable : VirtualDataTable {
    /// <summary>
    /// Source of both the row count and the row contents; it is set once in the constructor and
    /// never replaced.
    /// </summary>
    private readonly IServerSessionProxy serverSession;

    /// <summary>
    /// The base constructor gets the table name, an empty description and the session's row count.
    /// Rows that the session adds later are not reflected in this count.
    /// </summary>
    public ModificationSpecificPeptideTable(IServerSessionProxy serverSession)
      : base("Modification-specific peptides", "", serverSession.GetShotgunModifiedPeptideTableCount()) {
      this.serverSession = serverSession;
    }

    /// <summary>
    /// Passes the row index unchanged to the session and returns its object array as the row's
    /// cells, with no caching or reshaping here.
    /// </summary>
    public override object[] GetRowData(long row)
    {
      return serverSession.GetShotgunModifiedPeptideTableRow(row);
    }

    /// <summary>
    /// Column order is the order of the AddColumn calls below. Every conditional column must be
    /// guarded by the same flag in Fill, because Fill writes cells by header name, and headers that
    /// Fill never writes stay empty.
    /// </summary>
    public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, MaxQuantParams mqpar)
    {
      // These flags and lists come from the provider here, while Fill reads the same properties
      // from CombinedData. Both must agree, or a conditional column will be missing or will never
      // be filled.
      bool hasProteinNames = serverSession.HasProteinNames;
      bool hasGeneNames = serverSession.HasGeneNames;
      string[] modifications = serverSession.GetInternalModifications();
      char[] aas = serverSession.AllAas;
      // Turns the variable-modification names into indices into Tables.ModificationList. Those
      // entries' Name strings become headers below and keys in Fill.
      ushort[] varMods = Tables.FromStringsToInds(serverSession.AllVarMods);

      table.AddColumn("Sequence", 200, ColumnType.String,
        "The identified AA sequence of the peptide.");

      // One Integer count column for each amino acid in AllAas, for example 'K' gives "K Count".
      // Fill loops over the same array to fill them.
      foreach (var aa in aas) {
        table.AddColumn(aa + " Count", 45, ColumnType.Integer,
          "The number of instances of the '" + aa +
          "' AA contained within the sequence. The value for this can reliably be determined in the case of SILAC partners based on the distance between the partners. These counts are used to solidify the peptide identification process.");
      }

      table.AddColumn("Modifications", 120, ColumnType.String,
        "Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'.");

      table.AddColumn("Mass", 70, ColumnType.Double,
        "Charge corrected mass of the precursor ion.");

      table.AddColumn("Mass Fractional Part", 70, ColumnType.Double,
        "The values after the decimal point (ie value - floor(value)).");

      table.AddColumn("Protein Groups", 100, ColumnType.String,
        "IDs of the protein groups to which this peptide belongs.");
      table.AddColumn("Proteins", 100, ColumnType.String,
        "The identifiers of the proteins this particular peptide is associated with.");
      // Gene and protein name columns exist only when the data carries those names. Fill checks
      // the same two flags before writing them.
      if (hasGeneNames) {
        table.AddColumn("Gene Names", 80, ColumnType.String,
          "Names of genes this peptide is associated with.");
      }
      if (hasProteinNames) {
        table.AddColumn("Protein Names", 80, ColumnType.String,
          "Names of proteins this peptide is associated with.");
      }
      // Both uniqueness columns are Text; Fill writes "yes" or "no" into them.
      table.AddColumn("Unique (Groups)", 45, ColumnType.Text,
        "When marked with '+', this particular peptide is unique to a single protein group in the proteinGroups file.");
      table.AddColumn("Unique (Proteins)", 45, ColumnType.Text,
        "When marked with '+', this particular peptide is unique to a single protein sequence in the fasta file(s).");

      // Adds one Integer column per variable modification, headed by the modification's name from
      // Tables.ModificationList. Fill keys the counts by that same name.
      foreach (string modString in varMods.Select(t => Tables.ModificationList[t].Name)) {
        table.AddColumn(modString, 45, ColumnType.Integer,
          "Number of " + modString + " on this peptide.");
      }
      // With more than one enzyme, each enzyme gets its own column, headed by its Array elements
      // joined with ";". With one enzyme or none there is a single plain column, which Fill leaves
      // empty when there are no enzymes.
      if (serverSession.AllEnzymes.Length > 1) {
        foreach (var enzyme in serverSession.AllEnzymes) {
          string enz = StringUtils.Concat(";", enzyme.Array);
          table.AddColumn("Missed cleavages (" + enz + ")", 45, ColumnType.Integer,
            "Number of missed enzymatic cleavages.");
        }
      } else {
        table.AddColumn("Missed cleavages", 45, ColumnType.Integer,
          "Number of missed enzymatic cleavages.");
      }
      // Identification type columns need both match-between-runs and defined experiments, the same
      // condition Fill checks.
      if (mqpar.matchBetweenRuns && mqpar.HasExperiments) {
        string[] experiments = mqpar.AllExperimentValues;
        foreach (string exp in experiments) {
          table.AddColumn("Identification type " + exp, 55, ColumnType.String,
            "Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
        }
      }
      // Average and standard deviation come first, then one count column per value in
      // AllFractionValues. Fill writes only the fractions that actually occur in a peptide's
      // evidence, so the other fraction columns stay empty for that row.
      if (mqpar.HasFractions) {
        table.AddColumn("Fraction Average", 60, ColumnType.Double);
        table.AddColumn("Fraction Std. Dev.", 60, ColumnType.Double);
        short[] fractions = mqpar.AllFractionValues;
        foreach (short fraction in fractions) {
          table.AddColumn("Fraction " + fraction, 35, ColumnType.Integer);
        }
      }
      if (mqpar.HasExperiments) {
        // The mode list holds one entry, so this produces one "Experiment <name>" count column per
        // experiment.
        string[] modes = { "Experiment" };
        foreach (string mode in modes) {
          string[] experiments = mqpar.AllExperimentValues;
          foreach (string exp in experiments) {
            table.AddColumn(mode + " " + exp, 35, ColumnType.Integer,
              "Number of evidence entries for this 'Experiment'.");
          }
        }
      }

      table.AddColumn("Retention time", 70, ColumnType.Double,
        "Retention time in minutes averaged over the evidence entries belonging to this modification-specific peptide.");
      table.AddColumn("Calibrated retention time", 70, ColumnType.Double,
        "Calibrated retention time averaged over the evidence entries belonging to this modification-specific peptide. " +
        "Obviously this only makes sense if retention time recalibration has been performed which is the case when matching between run is selected.");

      table.AddColumn("Charges", 70, ColumnType.String,
        "All charge states that have been observed.");

      table.AddColumn("PEP", 70, ColumnType.Double,
        "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");

      table.AddColumn("MS/MS scan number", 50, ColumnType.Integer,
        "The RAW-file derived scan number of the MS/MS with the highest peptide identification score (the highest score is stored in the column 'Score').");

      table.AddColumn("Raw file", 120, ColumnType.Text,
        "The name of the RAW-file the mass spectral data was derived from.");

      table.AddColumn("Score", 70, ColumnType.Double,
        "Andromeda score for the best identified among the associated MS/MS spectra.");

      table.AddColumn("Delta score", 70, ColumnType.Double,
        "Score difference to the second best identified peptide.");

      // Each quantification block adds its all-files columns first (null experiment) and then one
      // suffixed set per experiment. The same pattern repeats for reporters, intensities and
      // Neucode.
      AddRatioColumns(mqpar, table, null);
      if (mqpar.HasExperiments) {
        string[] experiments = mqpar.AllExperimentValues;
        foreach (string exp in experiments) {
          AddRatioColumns(mqpar, table, exp);
        }
      }
      AddReporterColumns(mqpar, table, null);
      if (mqpar.HasExperiments) {
        string[] experiments = mqpar.AllExperimentValues;
        foreach (string exp in experiments) {
          AddReporterColumns(mqpar, table, exp);
        }
      }
      AddIntensityColumns(mqpar, table, null);
      if (mqpar.HasExperiments) {
        string[] experiments = mqpar.AllExperimentValues;
        foreach (string exp in experiments) {
          AddIntensityColumns(mqpar, table, exp);
        }
      }
      // Neucode columns need the Neucode setting; Fill checks the same flag before calling
      // FillNeucodeIntensities.
      if (mqpar.HasNeuCode) {
        AddNeucodeColumns(mqpar, table, null);
        if (mqpar.HasExperiments) {
          string[] experiments = mqpar.AllExperimentValues;
          foreach (string exp in experiments) {
            AddNeucodeColumns(mqpar, table, exp);
          }
        }
      }
      table.AddColumn("Reverse", 50, ColumnType.Text,
        "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");

      table.AddColumn("Potential contaminant", 50, ColumnType.Text,
        "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");

      // Fill puts the row's loop index into this column, so ids run 0, 1, 2… in the order of
      // CombinedData's modification-specific peptides.
      table.AddColumn("id", 45, ColumnType.Integer,
        "A unique (consecutive) identifier for each row in the peptides table, which is used to cross-link the information in this table with the information stored in the other tables.");
      // Fill writes the protein group ids here in the peptide's stored order, while "Protein
      // Groups" gets the reordered list.
      table.AddColumn("Protein group IDs", 45, ColumnType.String,
        "The identifiers of the protein groups this peptide was linked to, referenced against the proteinGroups table.");
      table.AddColumn("Peptide ID", 45, ColumnType.Integer,
        "Identifier of the associated peptide sequence summary, which can be found in the file 'peptides.txt'.");
      table.AddColumn("Evidence IDs", 45, ColumnType.String,
        "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidence table.");
      table.AddColumn("MS/MS IDs", 45, ColumnType.String,
        "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table.");
      table.AddColumn("Best MS/MS", 45, ColumnType.Integer,
       "The identifier of the best (in terms of quality) MS/MS scan identifying this peptide, referenced against the msms table.");
      // One site-id column for each internal modification. Fill walks the same array by index, so
      // the order here pairs each header with the matching modification id.
      foreach (string mod in modifications) {
        table.AddColumn(mod + " site IDs", 45, ColumnType.String,
          "Identifier(s) for site(s) associated with this peptide, which show(s) evidence of the modification, referenced against the appropriate modification site file.");
      }
      // Filled by FillMsmsCount through SetDouble with precision argument 5.
      table.AddColumn("MS/MS Count", 70, ColumnType.Double);
    }

    /// <summary>
    /// Labels come from the Neucode group in consecutive order. FillNeucodeIntensities reads the
    /// same labels, so the headers and the value array line up by position.
    /// </summary>
    private static void AddNeucodeColumns(MaxQuantParams mqpar, ITable table, string exp)
    {
      GroupParams mc = mqpar.GetNeucodeGroup();
      string[] labels = mc.GetNeucodeLabelsConsecutive();
      if (exp == null) {
        foreach (string label in labels) {
          table.AddColumn("Neucode " + label, 70, ColumnType.Double);
        }
      } else {
        foreach (string label in labels) {
          table.AddColumn("Neucode " + label + " " + exp, 70, ColumnType.Double);
        }
      }
    }

    /// <summary>
    /// Writes the MS/MS count from the peptide's GetMsmsCount; the second argument is passed as
    /// null.
    /// </summary>
    private static void FillMsmsCount(ModificationSpecificPeptide pep, BasicCombinedData cdata, DataRow2 row)
    {
      MaxQuantUtils.SetDouble(row, "MS/MS Count", pep.GetMsmsCount(cdata, null), 5);
    }

    /// <summary>
    /// A negative maximum reporter multiplicity means no reporter columns at all. FillReporters
    /// checks the same value, so neither side runs.
    /// </summary>
    private static void AddReporterColumns(MaxQuantParams mqpar, ITable table, string exp)
    {
      int maxReporterMultiplicity = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
      if (maxReporterMultiplicity < 0) {
        return;
      }
      if (exp == null) {
        AddReporterColumns(maxReporterMultiplicity, table);
      } else {
        AddReporterColumns(maxReporterMultiplicity, table, exp);
      }
    }

    /// <summary>
    /// Columns are grouped by kind, not by channel: for mult 2 the order is corrected 0, corrected
    /// 1, raw 0, raw 1, count 0, count 1. Zero adds nothing.
    /// </summary>
    private static void AddReporterColumns(int mult, ITable table)
    {
      for (int i = 0; i < mult; i++) {
        table.AddColumn("Reporter intensity corrected " + i, 70, ColumnType.Double);
      }
      for (int i = 0; i < mult; i++) {
        table.AddColumn("Reporter intensity " + i, 70, ColumnType.Double);
      }
      for (int i = 0; i < mult; i++) {
        table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Integer);
      }
    }

    /// <summary>
    /// Same layout as the overload above, with " &lt;exp&gt;" appended to every header to match the
    /// per-experiment fill.
    /// </summary>
    private static void AddReporterColumns(int mult, ITable table, string exp)
    {
      for (int i = 0; i < mult; i++) {
        table.AddColumn("Reporter intensity corrected " + i + " " + exp, 70, ColumnType.Double);
      }
      for (int i = 0; i < mult; i++) {
        table.AddColumn("Reporter intensity " + i + " " + exp, 70, ColumnType.Double);
      }
      for (int i = 0; i < mult; i++) {
        table.AddColumn("Reporter intensity count " + i + " " + exp, 70, ColumnType.Integer);
      }
    }

    /// <summary>
    /// The label count sets how many intensities GetNeucodeIntensities is asked for. The result is
    /// read at indices 0 to labels.Length-1 and written by label name, so its order must follow
    /// GetNeucodeLabelsConsecutive. The per-experiment branch also passes that experiment's raw
    /// file indices.
    /// </summary>
    private static void FillNeucodeIntensities(ModificationSpecificPeptide peptide, BasicCombinedData cdata,
        DataRow2 row, MaxQuantParams mqpar, string exp)
    {
      GroupParams gp = mqpar.GetNeucodeGroup();
      string[] labels = gp.GetNeucodeLabelsConsecutive();

      if (exp == null) {
        double[] intens = peptide.GetNeucodeIntensities(cdata, labels.Length, mqpar.neucodeRatioBasedQuantification,
          mqpar.neucodeStabilizeLargeRatios, 1);
        for (int i = 0; i < labels.Length; i++) {
          MaxQuantUtils.SetDouble(row, "Neucode " + labels[i], intens[i], 5);
        }
      } else {
        double[] intens = peptide.GetNeucodeIntensities(cdata, mqpar.GetFileIndices(exp), labels.Length,
          mqpar.neucodeRatioBasedQuantification, mqpar.neucodeStabilizeLargeRatios, 1);
        for (int i = 0; i < labels.Length; i++) {
          MaxQuantUtils.SetDouble(row, "Neucode " + labels[i] + " " + exp, intens[i], 5);
        }
      }
    }

    /// <summary>
    /// Multiplicity 1, 2 and 3 pick the singlet, doublet or triplet writer, and any other value
    /// writes nothing. AddIntensityColumns switches on the same value, so in that case the columns
    /// do not exist either.
    /// </summary>
    private static void FillIntensities(ModificationSpecificPeptide peptide, BasicCombinedData cdata,
        DataRow2 row, MaxQuantParams mqpar, string exp)
    {
      int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
      switch (multiplicity) {
        case 1:
          if (exp == null) {
            FillSingletIntensities(peptide, cdata, row);
          } else {
            FillSingletIntensities(peptide, cdata, row, mqpar, exp);
          }
          break;
        case 2:
          if (exp == null) {
            FillDoubletIntensities(peptide, cdata, row);
          } else {
            FillDoubletIntensities(peptide, cdata, row, mqpar, exp);
          }
          break;
        case 3:
          if (exp == null) {
            FillTripletIntensities(peptide, cdata, row);
          } else {
            FillTripletIntensities(peptide, cdata, row, mqpar, exp);
          }
          break;
      }
    }

    /// <summary>
    /// Only doublets and triplets have ratio columns. A singlet or any other multiplicity leaves
    /// the row untouched here, matching AddRatioColumns.
    /// </summary>
    private static void FillRatios(ModificationSpecificPeptide peptide, BasicCombinedData cdata,
        DataRow2 row, MaxQuantParams mqpar, string exp)
    {
      int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
      switch (multiplicity) {
        case 2:
          if (exp == null) {
            FillDoubletRatios(peptide, cdata, row, mqpar);
          } else {
            FillDoubletRatios(peptide, cdata, row, exp, mqpar);
          }
          break;
        case 3:
          if (exp == null) {
            FillTripletRatios(peptide, cdata, row, mqpar);
          } else {
            FillTripletRatios(peptide, cdata, row, exp, mqpar);
          }
          break;
      }
    }

    /// <summary>
    /// Uses the same multiplicity lookup as FillRatios, so the set of ratio headers always matches
    /// what the fill path writes.
    /// </summary>
    private static void AddRatioColumns(MaxQuantParams mqpar, ITable table, string exp)
    {
      int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
      switch (multiplicity) {
        case 2:
          if (exp == null) {
            AddDoubletRatioColumns(table, mqpar);
          } else {
            AddDoubletRatioColumns(table, exp, mqpar);
          }
          break;
        case 3:
          if (exp == null) {
            AddTripletRatioColumns(table, mqpar);
          } else {
            AddTripletRatioColumns(table, exp, mqpar);
          }
          break;
      }
    }

    /// <summary>
    /// Uses the same multiplicity switch as FillIntensities. Multiplicity 1 gets the total column
    /// only, 2 adds L and H, and 3 adds L, M and H.
    /// </summary>
    private static void AddIntensityColumns(MaxQuantParams mqpar, ITable table, string exp)
    {
      int multiplicity = TableUtilsP.GetMultiplicity(mqpar, exp);
      switch (multiplicity) {
        case 1:
          if (exp == null) {
            AddSingletIntensityColumns(table);
          } else {
            AddSingletIntensityColumns(table, exp);
          }
          break;
        case 2:
          if (exp == null) {
            AddDoubletIntensityColumns(table);
          } else {
            AddDoubletIntensityColumns(table, exp);
          }
          break;
        case 3:
          if (exp == null) {
            AddTripletIntensityColumns(table);
          } else {
            AddTripletIntensityColumns(table, exp);
          }
          break;
      }
    }

    /// <summary>
    /// The total column comes first, followed by the light, medium and heavy columns.
    /// FillTripletIntensities writes the total as the sum of the three label intensities.
    /// </summary>
    private static void AddTripletIntensityColumns(ITable table, string exp)
    {
      table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
        "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
      table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
      table.AddColumn("Intensity M " + exp, 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
      table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
    }

    /// <summary>
    /// Doublet layout: the total plus the light and heavy partners, all suffixed with the
    /// experiment name.
    /// </summary>
    private static void AddDoubletIntensityColumns(ITable table, string exp)
    {
      table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
        "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
      table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
      table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
    }

    /// <summary>
    /// Singlet layout: only the summed intensity for this experiment.
    /// </summary>
    private static void AddSingletIntensityColumns(ITable table, string exp)
    {
      table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
        "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
    }

    /// <summary>
    /// All-files triplet layout, the same as the per-experiment version but without a suffix.
    /// </summary>
    private static void AddTripletIntensityColumns(ITable table)
    {
      table.AddColumn("Intensity", 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
        "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
      table.AddColumn("Intensity L", 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
      table.AddColumn("Intensity M", 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
      table.AddColumn("Intensity H", 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
    }

    /// <summary>
    /// All-files doublet layout: total, light and heavy.
    /// </summary>
    private static void AddDoubletIntensityColumns(ITable table)
    {
      table.AddColumn("Intensity", 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
        "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
      table.AddColumn("Intensity L", 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
      table.AddColumn("Intensity H", 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
    }

    /// <summary>
    /// All-files singlet layout: a single "Intensity" column.
    /// </summary>
    private static void AddSingletIntensityColumns(ITable table)
    {
      table.AddColumn("Intensity", 70, ColumnType.Double,
        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
        "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
    }

    /// <summary>
    /// Three label pairs, M/L, H/L and H/M, each get value, normalized value, variability, count
    /// and iso-count columns, plus a type column when advanced ratios are on. FillTripletRatios
    /// fills them using label index pairs (1,0), (2,0) and (2,1).
    /// </summary>
    private static void AddTripletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
    {
      table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double,
        "The ratio between two medium and light label partners.");
      table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double,
        "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
      table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double,
        "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
      table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation.");
      table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
      // The type column exists only with advanced ratios. The fill side checks the same flag
      // before writing the estimation string.
      if (mqpar.advancedRatios) {
        table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.String);
      }
      table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
        "The ratio between two heavy and light label partners.");
      table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
        "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
      table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
        "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
      table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation.");
      table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
      if (mqpar.advancedRatios) {
        table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
      }
      table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double,
        "The ratio between two heavy and medium label partners.");
      table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Double,
        "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
      table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double,
        "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
      table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation.");
      table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
      if (mqpar.advancedRatios) {
        table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.String);
      }
    }

    /// <summary>
    /// A doublet has a single pair, headed H/L. In the fill path that ratio is label index 1 over
    /// label index 0.
    /// </summary>
    private static void AddDoubletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
    {
      table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
        "The ratio between two heavy and light label partners.");
      table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
        "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
      table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
        "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
      table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation.");
      table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
      if (mqpar.advancedRatios) {
        table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
      }
    }

    /// <summary>
    /// All-files triplet ratio layout; the same three pairs and flag-dependent type columns,
    /// without a suffix.
    /// </summary>
    private static void AddTripletRatioColumns(ITable table, MaxQuantParams mqpar)
    {
      table.AddColumn("Ratio M/L", 70, ColumnType.Double,
        "The ratio between two medium and light label partners.");
      table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double,
        "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
      table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double,
        "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
      table.AddColumn("Ratio M/L count", 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation.");
      table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
      if (mqpar.advancedRatios) {
        table.AddColumn("Ratio M/L type", 70, ColumnType.String);
      }
      table.AddColumn("Ratio H/L", 70, ColumnType.Double,
        "The ratio between two heavy and light label partners.");
      table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
        "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
      table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
        "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
      table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation.");
      table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
      if (mqpar.advancedRatios) {
        table.AddColumn("Ratio H/L type", 70, ColumnType.String);
      }
      table.AddColumn("Ratio H/M", 70, ColumnType.Double,
        "The ratio between two heavy and medium label partners.");
      table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double,
        "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
      table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double,
        "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
      table.AddColumn("Ratio H/M count", 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation.");
      table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
      if (mqpar.advancedRatios) {
        table.AddColumn("Ratio H/M type", 70, ColumnType.String);
      }
    }

    /// <summary>
    /// All-files doublet ratio layout: the five H/L columns plus an optional type column.
    /// </summary>
    private static void AddDoubletRatioColumns(ITable table, MaxQuantParams mqpar)
    {
      table.AddColumn("Ratio H/L", 70, ColumnType.Double,
        "The ratio between two heavy and light label partners.");
      table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
        "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
      table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
        "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
      table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation.");
      table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
        "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
      if (mqpar.advancedRatios) {
        table.AddColumn("Ratio H/L type", 70, ColumnType.String);
      }
    }

    /// <summary>
    /// Empties the table first, then builds one row per modification-specific peptide in index
    /// order and adds it at the end of the loop. Any cell whose condition fails is simply left
    /// unset.
    /// </summary>
    public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar)
    {
      table.Clear();
      bool hasProteinNames = combinedData.HasProteinNames;
      bool hasGeneNames = combinedData.HasGeneNames;
      ushort[] varmods = Tables.FromStringsToInds(combinedData.AllVarMods);
      char[] aas = combinedData.AllAas;
      string[] modifications = combinedData.GetInternalModifications();
      ushort[] modificationIds = Tables.ToModificationIds(modifications);
      for (int i = 0; i < combinedData.ModSpecificPeptideCount; i++) {
        DataRow2 row = table.NewRow();
        IdentifiedPeptide peptide;
        // Besides the modified form, this also returns its parent identified peptide through the
        // out parameter. The sequence, protein links, uniqueness and decoy flags are read from
        // that parent.
        ModificationSpecificPeptide modPeptide = combinedData.GetModifiedPeptideAt(i, out peptide);
        int[] pgids = peptide.ProteinGroupIds;
        // Scores are negated peptide counts, so an ascending ordering puts groups with more
        // peptides first. For example, counts 3, 7 and 5 give scores -3, -7 and -5, and the
        // ascending index order 1, 2, 0.
        int[] scores = new int[pgids.Length];
        for (int j = 0; j < pgids.Length; j++) {
          ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(pgids[j]);
          scores[j] = -proteinGroup.PeptideIds.Length;
        }
        int[] order = ArrayUtils.Order(scores);
        pgids = ArrayUtils.SubArray(pgids, order);

        row["id"] = i;
        row["Protein group IDs"] = StringUtils.Concat(";", peptide.ProteinGroupIds);
        row["Peptide ID"] = modPeptide.PeptideId;
        row["Evidence IDs"] = StringUtils.Concat(";", modPeptide.EvidenceIds);
        row["MS/MS IDs"] = StringUtils.Concat(";", modPeptide.MsmsIds);
        // There may be no best hit; in that case "Best MS/MS" stays empty. The same lookup is
        // repeated further down for the scan number and raw file.
        MsmsHit best = modPeptide.GetBestPeptideHit();

        if (best != null) {
          row["Best MS/MS"] = best.Id;
        }
        // The index im pairs each modification name with its id from ToModificationIds. GetSiteIds
        // returns an empty array when this form lacks that modification, which produces an empty
        // string.
        for (int im = 0; im < modifications.Length; im++) {
          row[modifications[im] + " site IDs"] = StringUtils.Concat(";", GetSiteIds(modPeptide, im, modificationIds[im],
            combinedData));
        }

        string sequence = peptide.Sequence;
        row["Sequence"] = sequence;
        // One count per amino acid in AllAas, taken from the parent peptide's sequence.
        foreach (var aa in aas) {
          row[aa + " Count"] = MolUtil.CountAas(sequence, aa);
        }
        // With several enzymes, each enzyme's column is filled separately. A negative
        // missed-cleavage result leaves that cell empty, and with no enzymes at all the plain
        // column stays empty too.
        if (combinedData.AllEnzymes.Length > 1) {
          foreach (var enzyme in combinedData.AllEnzymes) {
            int missed = peptide.GetMissedCleavages(enzyme);
            if (missed >= 0) {
              row["Missed cleavages (" + StringUtils.Concat(";", enzyme.Array) + ")"] = missed;
            }
          }
        } else if (combinedData.AllEnzymes.Length > 0) {
          int missed = peptide.GetMissedCleavages(combinedData.AllEnzymes[0]);
          if (missed >= 0) {
            row["Missed cleavages"] = missed;
          }
        }
        // The modification text comes from the modification counts object of this specific form.
        row["Modifications"] = modPeptide.Counts.ToStringSemicolon();
        string[] fixedMods = mqpar.GetCanonicalFixedMods();
        // Mass is the monoisotopic mass of the sequence with the canonical fixed mods, plus this
        // form's DeltaMass, rounded to 8 significant digits.
        row["Mass"] =
          NumUtils.RoundSignificantDigits(AminoAcids.CalcMonoisotopicMass(peptide.Sequence, fixedMods) +
                                          modPeptide.DeltaMass, 8);
        // The fractional part is taken from the unrounded mass and rounded afterwards. For
        // example, a mass of 1234.56789 gives 1234.56789 - 1234 = 0.56789.
        row["Mass Fractional Part"] = NumUtils.RoundSignificantDigits(
          AminoAcids.CalcMonoisotopicMass(peptide.Sequence, fixedMods) + modPeptide.DeltaMass -
          Math.Floor(AminoAcids.CalcMonoisotopicMass(peptide.Sequence, fixedMods) + modPeptide.DeltaMass), 8);

        row["Protein Groups"] = StringUtils.Concat(";", pgids);
        row["Proteins"] = StringUtils.Concat(";", PeptideTable.GetProteinIds(peptide, combinedData));
        if (hasProteinNames) {
          row["Protein Names"] = StringUtils.Concat(";", PeptideTable.GetProteinNames(peptide, combinedData));
        }
        if (hasGeneNames) {
          row["Gene Names"] = StringUtils.Concat(";", PeptideTable.GetGeneNames(peptide, combinedData));
        }
        // Uniqueness is written as "yes" or "no" from the parent peptide's flags.
        row["Unique (Groups)"] = (peptide.UniqueGroup ? "yes" : "no");
        row["Unique (Proteins)"] = (peptide.UniqueProtein ? "yes" : "no");

        // Each variable modification column gets this form's count for that modification index,
        // keyed by the same ModificationList name used in CreateColumns.
        foreach (ushort mt in varmods) {
          row[Tables.ModificationList[mt].Name] = modPeptide.Counts.GetModificationCount(mt);
        }

        if (mqpar.matchBetweenRuns && mqpar.HasExperiments) {
          string[] experiments = mqpar.AllExperimentValues;
          foreach (string exp in experiments) {
            row["Identification type " + exp] = GetIdentificationType(modPeptide, exp, mqpar);
          }
        }

        // This evidence list feeds both the fraction statistics and the per-experiment counts
        // below.
        IList<AbstractEvidence> evidence = modPeptide.Evidence;
        if (mqpar.HasFractions) {
          // The map counts evidence entries per fraction. sum and sum2 build up the mean and the
          // mean square, and evidence whose raw file's fraction is short.MaxValue is skipped.
          Dictionary<int, double> map = new Dictionary<int, double>();
          double sum = 0;
          double sum2 = 0;
          int count = 0;
          foreach (AbstractEvidence ev in evidence) {
            short fraction = mqpar.Fractions[ev.RawFileIndex];
            if (fraction == short.MaxValue) {
              continue;
            }
            if (!map.ContainsKey(fraction)) {
              map.Add(fraction, 0);
            }
            map[fraction]++;
            sum += fraction;
            // The square is computed in int; any short value squared fits within int's range.
            sum2 += fraction * fraction;
            count++;
          }
          // The result is a population standard deviation, the square root of E[x²] - mean². For
          // example, fractions 1, 1 and 3 give mean 1.667, E[x²] 3.667, variance 0.889 and std dev
          // 0.943. With no usable evidence both cells get NaN.
          if (count > 0) {
            sum /= count;
            sum2 /= count;
            sum2 -= sum * sum;
            sum2 = Math.Sqrt(sum2);
          } else {
            sum = double.NaN;
            sum2 = double.NaN;
          }
          MaxQuantUtils.SetDouble(row, "Fraction Average", sum, 3);
          MaxQuantUtils.SetDouble(row, "Fraction Std. Dev.", sum2, 3);
          // Writes only the fractions that occur; for fractions 1, 1 and 3 this gives "Fraction 1"
          // = 2 and "Fraction 3" = 1. The double counts are rounded back to int.
          foreach (int fraction in map.Keys) {
            row["Fraction " + fraction] = (int) Math.Round(map[fraction]);
          }
        }
        if (mqpar.HasExperiments) {
          string[] modes = { "Experiment" };
          foreach (string mode in modes) {
            // Counts evidence entries per experiment name and skips raw files that have no
            // experiment name. Experiments with no evidence leave their cell empty.
            Dictionary<string, double> map = new Dictionary<string, double>();
            foreach (AbstractEvidence ev in evidence) {
              string name = mqpar.Experiments[ev.RawFileIndex];
              if (name == null) {
                continue;
              }
              if (!map.ContainsKey(name)) {
                map.Add(name, 0);
              }
              map[name]++;
            }
            string[] keys = map.Keys.ToArray();
            foreach (string exp in keys) {
              row[mode + " " + exp] = (int) Math.Round(map[exp]);
            }
          }
        }
        // Retention times are rounded to 5 significant digits.
        row["Retention time"] = NumUtils.RoundSignificantDigits(modPeptide.RetentionTime, 5);
        row["Calibrated retention time"] = NumUtils.RoundSignificantDigits(modPeptide.CalibratedRetentionTime, 5);
        row["Charges"] = StringUtils.Concat(";", modPeptide.Charges);
        row["PEP"] = NumUtils.RoundSignificantDigits(modPeptide.GetPep(), 5);
        // The scan number and the raw file name without extension are filled only when a best hit
        // exists.
        MsmsHit bestHit = modPeptide.GetBestPeptideHit();
        if (bestHit != null) {
          row["MS/MS scan number"] = bestHit.ScanNumber;
          row["Raw file"] = mqpar.GetFileNameWithoutExtension(bestHit.RawFileIndex);
        }
        // The score and delta score come from the peptide's Andromeda getters and are written
        // through SetDouble with precision argument 5.
        MaxQuantUtils.SetDouble(row, "Score", modPeptide.GetAndromedaScore(), 5);
        MaxQuantUtils.SetDouble(row, "Delta score", modPeptide.GetAndromedaDelta(), 5);
        // Each quantification block is filled for all files first and then once per experiment.
        // The fill order does not matter, because every write is by header name.
        FillRatios(modPeptide, combinedData, row, mqpar, null);
        if (mqpar.HasExperiments) {
          string[] experiments = mqpar.AllExperimentValues;
          foreach (string exp in experiments) {
            FillRatios(modPeptide, combinedData, row, mqpar, exp);
          }
        }
        // FillReporters returns early when no reporter columns apply, so these calls are harmless
        // without reporter data.
        FillReporters(modPeptide, combinedData, mqpar, row, null);
        if (mqpar.HasExperiments) {
          string[] experiments = mqpar.AllExperimentValues;
          foreach (string exp in experiments) {
            FillReporters(modPeptide, combinedData, mqpar, row, exp);
          }
        }
        FillIntensities(modPeptide, combinedData, row, mqpar, null);
        if (mqpar.HasExperiments) {
          string[] experiments = mqpar.AllExperimentValues;
          foreach (string exp in experiments) {
            FillIntensities(modPeptide, combinedData, row, mqpar, exp);
          }
        }
        // The Neucode guard matches CreateColumns, so these writes only target columns that exist.
        if (mqpar.HasNeuCode) {
          FillNeucodeIntensities(modPeptide, combinedData, row, mqpar, null);
          if (mqpar.HasExperiments) {
            string[] experiments = mqpar.AllExperimentValues;
            foreach (string exp in experiments) {
              FillNeucodeIntensities(modPeptide, combinedData, row, mqpar, exp);
            }
          }
        }
        FillMsmsCount(modPeptide, combinedData, row);
        // The decoy and contaminant columns get "+" when flagged and are otherwise left empty.
        if (peptide.Reverse) {
          row["Reverse"] = "+";
        }
        if (peptide.Contaminant) {
          row["Potential contaminant"] = "+";
        }
        table.AddRow(row);
      }
    }

    /// <summary>
    /// Turns the experiment name into its raw file index set, asks the peptide how it was
    /// identified there, and formats the answer with ProteinGroupTable's converter, so the wording
    /// is the same in both tables.
    /// </summary>
    private static string GetIdentificationType(ModificationSpecificPeptide peptide, string exp, MaxQuantParams mqpar)
    {
      HashSet<int> rawFiles = mqpar.GetFileIndices(exp);
      IdentificationType idType = peptide.GetIdentificationType(rawFiles);
      return ProteinGroupTable.GetIdentificationTypeString(idType);
    }

    /// <summary>
    /// Picks the reporter multiplicity and group parameters for the experiment, or for all files
    /// when exp is null. A negative multiplicity means no reporter columns were added, so nothing
    /// is written.
    /// </summary>
    private static void FillReporters(ModificationSpecificPeptide group, BasicCombinedData cdata, MaxQuantParams mqpar,
        DataRow2 row, string exp)
    {
      int multiplicity = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
      if (multiplicity < 0) {
        return;
      }
      GroupParams gp = TableUtilsP.GetGroupParams(mqpar, exp);

      if (exp == null) {
        FillReporterRatios(multiplicity, group, cdata, gp, row);
      } else {
        FillReporterRatios(multiplicity, group, cdata, mqpar, gp, row, exp);
      }
    }

    /// <summary>
    /// The out arrays hold the corrected intensities, the raw intensities and the counts, each read
    /// at indices 0 to mult-1. The group's PIF, fraction and base-peak settings are passed through,
    /// and the last argument is true whenever a complementary reporter type is set.
    /// </summary>
    private static void FillReporterRatios(int mult, ModificationSpecificPeptide peptide, BasicCombinedData cdata, GroupParams gp, DataRow2 row)
    {
      double[] ratios;
      double[] rawRatios;
      int[] counts;
      peptide.GetReporterIntensities(mult, cdata, out ratios, out rawRatios, out counts,
        gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio,
        gp.complementaryReporterType != ComplementaryReporterType.None);
      for (int i = 0; i < mult; i++) {
        MaxQuantUtils.SetDouble(row, "Reporter intensity corrected " + i, ratios[i], 5);
        MaxQuantUtils.SetDouble(row, "Reporter intensity " + i, rawRatios[i], 5);
        row["Reporter intensity count " + i] = counts[i];
      }
    }

    /// <summary>
    /// Same as the all-files overload, but limits GetReporterIntensities to the experiment's raw
    /// files and writes to the suffixed headers.
    /// </summary>
    private static void FillReporterRatios(int mult, ModificationSpecificPeptide peptide, BasicCombinedData cdata,
        MaxQuantParams mqpar, GroupParams gp, DataRow2 row, string exp)
    {
      HashSet<int> rawFiles = mqpar.GetFileIndices(exp);
      double[] ratios;
      double[] rawRatios;
      int[] counts;
      peptide.GetReporterIntensities(mult, rawFiles, cdata, out ratios, out rawRatios, out counts,
        gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio,
        gp.complementaryReporterType != ComplementaryReporterType.None);
      for (int i = 0; i < mult; i++) {
        MaxQuantUtils.SetDouble(row, "Reporter intensity corrected " + i + " " + exp, ratios[i], 5);
        MaxQuantUtils.SetDouble(row, "Reporter intensity " + i + " " + exp, rawRatios[i], 5);
        row["Reporter intensity count " + i + " " + exp] = counts[i];
      }
    }

    /// <summary>
    /// Each intensity is taken only over the experiment's raw files. The total is the sum of label
    /// 0, 1 and 2 intensities before rounding, and GetFileIndices is called anew for every term.
    /// </summary>
    private static void FillTripletIntensities(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
        DataRow2 row, MaxQuantParams mqpar, string exp)
    {
      MaxQuantUtils.SetDouble(row, "Intensity " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)) +
        modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)) + modPeptide.GetIntensity2(combinedData, mqpar.GetFileIndices(exp)), 5);
      MaxQuantUtils.SetDouble(row, "Intensity L " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)), 5);
      MaxQuantUtils.SetDouble(row, "Intensity M " + exp, modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)), 5);
      MaxQuantUtils.SetDouble(row, "Intensity H " + exp, modPeptide.GetIntensity2(combinedData, mqpar.GetFileIndices(exp)), 5);
    }

    /// <summary>
    /// Doublet version: the total is label 0 plus label 1, written alongside the separate L and H
    /// cells.
    /// </summary>
    private static void FillDoubletIntensities(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
        DataRow2 row, MaxQuantParams mqpar, string exp)
    {
      MaxQuantUtils.SetDouble(row, "Intensity " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)) +
        modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)), 5);
      MaxQuantUtils.SetDouble(row, "Intensity L " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)), 5);
      MaxQuantUtils.SetDouble(row, "Intensity H " + exp, modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)), 5);
    }

    /// <summary>
    /// Singlet version: only the label 0 intensity, over the experiment's files.
    /// </summary>
    private static void FillSingletIntensities(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
        DataRow2 row, MaxQuantParams mqpar, string exp)
    {
      MaxQuantUtils.SetDouble(row, "Intensity " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)), 5);
    }

    /// <summary>
    /// L, M and H are label indices 0, 1 and 2 over all files, and the total is their sum. For
    /// example, 100, 50 and 25 give an Intensity of 175 before rounding.
    /// </summary>
    private static void FillTripletIntensities(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
        DataRow2 row)
    {
      MaxQuantUtils.SetDouble(row, "Intensity L", modPeptide.GetIntensity0(combinedData), 5);
      MaxQuantUtils.SetDouble(row, "Intensity M", modPeptide.GetIntensity1(combinedData), 5);
      MaxQuantUtils.SetDouble(row, "Intensity H", modPeptide.GetIntensity2(combinedData), 5);
      MaxQuantUtils.SetDouble(row, "Intensity", modPeptide.GetIntensity0(combinedData) + modPeptide.GetIntensity1(combinedData) +
          modPeptide.GetIntensity2(combinedData), 5);
    }

    /// <summary>
    /// All-files doublet version: L is label 0, H is label 1, and the total is their sum.
    /// </summary>
    private static void FillDoubletIntensities(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
        DataRow2 row)
    {
      MaxQuantUtils.SetDouble(row, "Intensity L", modPeptide.GetIntensity0(combinedData), 5);
      MaxQuantUtils.SetDouble(row, "Intensity H", modPeptide.GetIntensity1(combinedData), 5);
      MaxQuantUtils.SetDouble(row, "Intensity", modPeptide.GetIntensity0(combinedData) + modPeptide.GetIntensity1(combinedData), 5);
    }

    /// <summary>
    /// All-files singlet version: the total is label 0's intensity.
    /// </summary>
    private static void FillSingletIntensities(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData,
        DataRow2 row)
    {
      MaxQuantUtils.SetDouble(row, "Intensity", modPeptide.GetIntensity0(combinedData), 5);
    }

    /// <summary>
    /// Three GetRatio calls use label index pairs (1,0), (2,0) and (2,1) for M/L, H/L and H/M,
    /// limited to the experiment's raw files. The shared out variables are overwritten by each call
    /// before its results are written.
    /// </summary>
    private static void FillTripletRatios(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData, DataRow2 row,
        string exp, MaxQuantParams mqpar)
    {
      double ratio;
      double ratioNormalized;
      int ratioCount;
      int isotopeCount;
      double variability;
      RatioEstimation ratioEstimation;
      modPeptide.GetRatio(combinedData, out ratio, out ratioNormalized, out ratioCount, out isotopeCount, out variability,
        mqpar.GetFileIndices(exp), 1, 0, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
      MaxQuantUtils.SetDouble(row, "Ratio M/L " + exp, ratio, 5);
      MaxQuantUtils.SetDouble(row, "Ratio M/L normalized " + exp, ratioNormalized, 5);
      MaxQuantUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, variability, 5);
      row["Ratio M/L count " + exp] = ratioCount;
      row["Ratio M/L iso-count " + exp] = isotopeCount;
      if (mqpar.advancedRatios) {
        row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
      }
      double ratioHl;
      modPeptide.GetRatio(combinedData, out ratioHl, out ratioNormalized, out ratioCount, out isotopeCount, out variability,
        mqpar.GetFileIndices(exp), 2, 0, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
      MaxQuantUtils.SetDouble(row, "Ratio H/L " + exp, ratioHl, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioNormalized, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, variability, 5);
      row["Ratio H/L count " + exp] = ratioCount;
      row["Ratio H/L iso-count " + exp] = isotopeCount;
      if (mqpar.advancedRatios) {
        row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
      }
      double ratioHM;
      modPeptide.GetRatio(combinedData, out ratioHM, out ratioNormalized, out ratioCount, out isotopeCount, out variability,
        mqpar.GetFileIndices(exp), 2, 1, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
      MaxQuantUtils.SetDouble(row, "Ratio H/M " + exp, ratioHM, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratioNormalized, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, variability, 5);
      row["Ratio H/M count " + exp] = ratioCount;
      row["Ratio H/M iso-count " + exp] = isotopeCount;
      if (mqpar.advancedRatios) {
        row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
      }
    }

    /// <summary>
    /// In a doublet, label index 1 over label index 0 is written as H/L, because index 1 is the
    /// heavy partner when there are only two labels.
    /// </summary>
    private static void FillDoubletRatios(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData, DataRow2 row,
        string exp, MaxQuantParams mqpar)
    {
      double ratio;
      double ratioNormalized;
      int ratioCount;
      int isotopeCount;
      double variability;
      RatioEstimation ratioEstimation;
      modPeptide.GetRatio(combinedData, out ratio, out ratioNormalized, out ratioCount, out isotopeCount, out variability,
        mqpar.GetFileIndices(exp), 1, 0, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
      MaxQuantUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioNormalized, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, variability, 5);
      row["Ratio H/L count " + exp] = ratioCount;
      row["Ratio H/L iso-count " + exp] = isotopeCount;
      if (mqpar.advancedRatios) {
        row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
      }
    }

    /// <summary>
    /// The all-files triplet uses the same three label pairs as the per-experiment version, through
    /// the GetRatio overload that takes no file set.
    /// </summary>
    private static void FillTripletRatios(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData, DataRow2 row,
        MaxQuantParams mqpar)
    {
      double ratio;
      double ratioNormalized;
      int ratioCount;
      int isotopeCount;
      double variability;
      RatioEstimation ratioEstimation;
      modPeptide.GetRatio(combinedData, out ratio, out ratioNormalized, out ratioCount, out isotopeCount, out variability, 1, 0,
        mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
      MaxQuantUtils.SetDouble(row, "Ratio M/L", ratio, 5);
      MaxQuantUtils.SetDouble(row, "Ratio M/L normalized", ratioNormalized, 5);
      MaxQuantUtils.SetDouble(row, "Ratio M/L variability [%]", variability, 5);
      row["Ratio M/L count"] = ratioCount;
      row["Ratio M/L iso-count"] = isotopeCount;
      if (mqpar.advancedRatios) {
        row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
      }
      double ratioHL;
      modPeptide.GetRatio(combinedData, out ratioHL, out ratioNormalized, out ratioCount, out isotopeCount, out variability, 2, 0,
        mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
      MaxQuantUtils.SetDouble(row, "Ratio H/L", ratioHL, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", ratioNormalized, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%]", variability, 5);
      row["Ratio H/L count"] = ratioCount;
      row["Ratio H/L iso-count"] = isotopeCount;
      if (mqpar.advancedRatios) {
        row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
      }
      double ratioHM;
      modPeptide.GetRatio(combinedData, out ratioHM, out ratioNormalized, out ratioCount, out isotopeCount, out variability, 2, 1,
        mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
      MaxQuantUtils.SetDouble(row, "Ratio H/M", ratioHM, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/M normalized", ratioNormalized, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/M variability [%]", variability, 5);
      row["Ratio H/M count"] = ratioCount;
      row["Ratio H/M iso-count"] = isotopeCount;
      if (mqpar.advancedRatios) {
        row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
      }
    }

    /// <summary>
    /// All-files doublet version: one GetRatio call for label 1 over label 0, written as H/L.
    /// </summary>
    private static void FillDoubletRatios(ModificationSpecificPeptide modPeptide, BasicCombinedData combinedData, DataRow2 row,
        MaxQuantParams mqpar)
    {
      double ratio;
      double ratioNormalized;
      int ratioCount;
      int isotopeCount;
      double variability;
      RatioEstimation ratioEstimation;
      modPeptide.GetRatio(combinedData, out ratio, out ratioNormalized, out ratioCount, out isotopeCount, out variability, 1, 0,
        mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
      MaxQuantUtils.SetDouble(row, "Ratio H/L", ratio, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", ratioNormalized, 5);
      MaxQuantUtils.SetDouble(row, "Ratio H/L variability [%]", variability, 5);
      row["Ratio H/L count"] = ratioCount;
      row["Ratio H/L iso-count"] = isotopeCount;
      if (mqpar.advancedRatios) {
        row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
      }
    }

    /// <summary>
    /// Returns an empty array when this modified form does not carry the modification type.
    /// Otherwise it takes the site ids from the parent peptide through PeptideTable.GetSiteIds,
    /// using the modification's position imod in the internal modification list.
    /// </summary>
    public static int[] GetSiteIds(ModificationSpecificPeptide p, int imod, ushort type, CombinedData data)
    {
      if (!p.HasModification(type)) {
        return new int[0];
      }
      return PeptideTable.GetSiteIds(data.GetPeptideAt(p.PeptideId), imod, data);
    }
  }
}
