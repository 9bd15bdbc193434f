/*
 * Defines the per-site output table for one modification, plus the code that lays out and fills
 * its columns. A SiteTable instance is a virtual table that asks a server session proxy for its
 * row count and for each row. The static CreateColumns picks the column set from the run
 * parameters: experiments, label multiplicity, reporter channels, the number of modification
 * columns, match between runs and LFQ occupancy. Fill walks the sites of one modification and
 * writes one row for each site that has a best-localization evidence. The Add* and Fill* helpers
 * meet only through column-name strings, so each pair must build identical names.
 */
using System;
using System.Collections.Generic;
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

namespace MaxQuantPLibS.Table
{
	/// <summary>
	/// Virtual table view over site rows held by a server session; the static members build and
	/// fill the same columns on a concrete table.
	/// </summary>
	public class SiteTable : VirtualDataTable
	{
		/// <summary>
		/// Session proxy used for the row count at construction and for every row fetch in
		/// GetRowData.
		/// </summary>
		private readonly IServerSessionProxy serverSession;
		/// <summary>
		/// Index of the modification whose sites this table shows; passed unchanged to the count
		/// and row calls.
		/// </summary>
		private readonly int imod;
		/// <summary>
		/// Modification name, used in the table title and forwarded with each row request.
		/// </summary>
		private readonly string modName;

		/// <summary>
		/// The title is the modification name followed by ' Sites', and the row count is asked from
		/// the session once, here, for the given modification index.
		/// </summary>
		public SiteTable(IServerSessionProxy serverSession, string modName, int imod) : base(modName + " Sites", "", serverSession.GetShotgunSiteTableCount(imod))
		{
			this.serverSession = serverSession;
			this.imod = imod;
			this.modName = modName;
		}

		/// <summary>
		/// Delegates each row to the session, passing the row index together with the modification
		/// name and index stored at construction.
		/// </summary>
		public override object[] GetRowData(long rowModel)
		{
			return serverSession.GetShotgunSiteTableRow(rowModel, modName, imod);
		}


		/// <summary>
		/// Adds every site-table column to table in output order. Optional groups depend on
		/// serverSession (protein and gene names), mqpar (experiments, match between runs, label
		/// multiplicity, reporter channels, number of modification columns) and hasLfqOccupancy.
		/// Fill writes values by column name, so every name added here must be spelled exactly as
		/// Fill builds it.
		/// </summary>
		public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, string mod, MaxQuantParams mqpar, bool hasLfqOccupancy)
		{
			bool hasProteinNames = serverSession.HasProteinNames;
			bool hasGeneNames = serverSession.HasGeneNames;
			table.AddColumn("Proteins", 180, ColumnType.StringSplit,
				"Identifiers of proteins this site is associated with.");
			table.AddColumn("Positions within proteins", 180, ColumnType.StringSplit,
				"For each protein identifier in the 'Proteins' column you find here the position of the site in the respective protein sequence. The index of the first amino acid in the sequence is 1.");
			table.AddColumn("Leading proteins", 180, ColumnType.StringSplit);
			table.AddColumn("Protein", 180, ColumnType.StringSplit,
				"Identifier of the protein this peptide is associated with.");
			// Name columns are added only when the data carries them; Fill tests the same flags on
			// its own data object before writing them.
			if (hasProteinNames)
			{
				table.AddColumn("Protein names", 80, ColumnType.StringSplit,
					"Names of proteins this peptide is associated with.");
			}
			if (hasGeneNames)
			{
				table.AddColumn("Gene names", 80, ColumnType.StringSplit,
					"Names of genes this peptide is associated with.");
			}
			table.AddColumn("Fasta headers", 150, ColumnType.StringSplit,
				"Descriptions of proteins this peptide is associated with.");
			table.AddColumn("Localization prob", 80, ColumnType.Double);
			table.AddColumn("Score diff", 80, ColumnType.Double);
			table.AddColumn("PEP", 70, ColumnType.Double,
				"The posterior error probability (PEP) of the best identified modified peptide containing this site.");
			table.AddColumn("Score", 70, ColumnType.Double,
				"The Andromeda score of the best identified modified peptide containing this site.");
			table.AddColumn("Delta score", 70, ColumnType.Double,
				"The Andromeda delta score of the best identified modified peptide containing this site.");
			table.AddColumn("Score for localization", 70, ColumnType.Double,
				"The Andromeda score of the MS/MS spectrum used for calculating the localization score for this site.");
			// Per-experiment localization block of four columns per experiment, in experiment
			// order, after the global ones. Fill leaves all four empty for an experiment whose
			// score difference is NaN.
			if (mqpar.HasExperiments)
			{
				string[] allExperimentValues = mqpar.AllExperimentValues;
				foreach (string exp in allExperimentValues)
				{
					table.AddColumn("Localization prob " + exp, 80, ColumnType.Double);
					table.AddColumn("Score diff " + exp, 80, ColumnType.Double);
					table.AddColumn("PEP " + exp, 70, ColumnType.Double);
					table.AddColumn("Score " + exp, 70, ColumnType.Double);
				}
			}
			// Holds '+' or stays empty.
			table.AddColumn("Diagnostic peak", 80, ColumnType.String);
			// The header and its description both embed the modification name, so the column key
			// differs per modification; Fill writes to the same composed key.
			table.AddColumn("Number of " + mod, 70, ColumnType.String, "Different numbers of " + mod + " on peptides that this site is involved in.");
			table.AddColumn("Amino acid", 80, ColumnType.String);
			table.AddColumn("Sequence window", 80, ColumnType.StringSplit);
			table.AddColumn("Modification window", 80, ColumnType.StringSplit);
			table.AddColumn("Peptide window coverage", 80, ColumnType.StringSplit);
			// Like the count column, these two headers start with the modification name. Fill sets
			// them only when a best-localization MS/MS hit exists.
			table.AddColumn(mod + " Probabilities", 200, ColumnType.StringSplit);
			table.AddColumn(mod + " Score diffs", 200, ColumnType.StringSplit);
			table.AddColumn("Position in peptide", 200, ColumnType.StringSplit);
			table.AddColumn("Charge", 70, ColumnType.Integer,
				"Charge state of the precursor ion.");
			table.AddColumn("Mass error [ppm]", 70, ColumnType.Double,
				"Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.");
			// Identification-type columns need both match between runs and experiments. Fill tests
			// the same two flags, so the two checks must stay in step.
			if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
			{
				string[] allExperimentValues = mqpar.AllExperimentValues;
				foreach (string exp in allExperimentValues)
				{
					table.AddColumn("Identification type " + exp, 55, ColumnType.StringSplit,
						"Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
				}
			}
			// Ratio columns come first for the whole data set (exp null), then once per
			// experiment. AddRatioColumns adds nothing unless the multiplicity is 2 or 3.
			AddRatioColumns(mqpar, table, null);
			if (mqpar.HasExperiments)
			{
				string[] allExperimentValues = mqpar.AllExperimentValues;
				foreach (string exp in allExperimentValues)
				{
					AddRatioColumns(mqpar, table, exp);
				}
			}
			// Whole-set reporter columns are grouped by kind inside one call. For experiments,
			// three separate loops keep the corrected columns of every experiment together, then
			// all uncorrected ones, then all counts, instead of interleaving them per experiment.
			AddReporterColumns(mqpar, table);
			if (mqpar.HasExperiments)
			{
				string[] allExperimentValues = mqpar.AllExperimentValues;
				foreach (string exp in allExperimentValues)
				{
					AddReporterColumns(mqpar, table, exp);
				}
				foreach (string exp in allExperimentValues)
				{
					AddReporterColumnsNotCorrected(mqpar, table, exp);
				}
				foreach (string exp in allExperimentValues)
				{
					AddReporterColumnsCount(mqpar, table, exp);
				}
			}
			// Doublet and triplet intensity columns for the whole set and for each experiment.
			// Singlet (multiplicity 1) columns are added afterwards by the two singlet helpers.
			AddIntensityColumns1(mqpar, table, null);
			if (mqpar.HasExperiments)
			{
				string[] allExperimentValues = mqpar.AllExperimentValues;
				foreach (string exp in allExperimentValues)
				{
					AddIntensityColumns1(mqpar, table, exp);
				}
			}
			// The whole-set singlet block is added only when the global multiplicity is 1; for
			// experiments the check is repeated inside AddIntensityColumnsSingletExp.
			AddIntensityColumnsSinglet(mqpar, table);
			if (mqpar.HasExperiments)
			{
				string[] allExperimentValues = mqpar.AllExperimentValues;
				AddIntensityColumnsSingletExp(mqpar, table, allExperimentValues);
			}
			// Occupancy columns are named from the experiments of mqpar, while Fill names them
			// from each LFQ result's own experiment list, so both lists must yield the same names.
			if (hasLfqOccupancy && mqpar.HasExperiments)
			{
				string[] allExperimentValues = mqpar.AllExperimentValues;
				foreach (string exp in allExperimentValues)
				{
					AddLfqOccupancyColumns(table, exp);
				}
			}
			// Reverse and contaminant columns hold '+' or stay empty; Fill sets them from the
			// site's peptides.
			table.AddColumn("Reverse", 50, ColumnType.String,
				"When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the protein sequence database. These should be removed for further data analysis.");
			table.AddColumn("Potential contaminant", 50, ColumnType.String,
				"When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");
			// Fill writes the site's index in the source data here, so a site skipped for lacking
			// a best-localization evidence leaves its number unused.
			table.AddColumn("id", 45, ColumnType.Integer,
				"A unique (consecutive) identifier for each row in the site table, which is used to cross-link the information in this file with the information stored in the other files.");
			table.AddColumn("Protein group IDs", 45, ColumnType.StringSplit,
				"The identifier of the protein-group this peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\nAs a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon.\nAs a protein can be identified by multiple peptides, the same id can be found in different rows.");
			// 'Positions' lists every 1-based position of the site in its proteins. 'Position'
			// holds only the position in the razor protein and stays empty when none is found.
			table.AddColumn("Positions", 80, ColumnType.StringSplit,
				"The positions of the modifications in the protein amino acid sequence.");
			table.AddColumn("Position", 80, ColumnType.Integer, "The position of the modification in the protein amino acid sequence.");
			table.AddColumn("Peptide IDs", 45, ColumnType.StringSplit, "Identifier(s) of the associated peptide sequence(s) summary, which can be found in the file 'peptides.txt'.");
			table.AddColumn("Mod. peptide IDs", 45, ColumnType.StringSplit, "Identifier(s) of the associated peptide sequence(s) summary, which can be found in the file 'modificationSpecificPeptides.txt'.");
			table.AddColumn("Evidence IDs", 45, ColumnType.StringSplit, "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidence table.");
			table.AddColumn("MS/MS IDs", 45, ColumnType.StringSplit, "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table.");
			// Three groups of best-evidence references follow, for localization, score and PEP.
			// Each has an evidence ID, MS/MS ID, raw file and scan number. Fill leaves the MS/MS
			// ID and scan number empty when the evidence has no best-score MS/MS hit.
			table.AddColumn("Best localization evidence ID", 45, ColumnType.Integer);
			table.AddColumn("Best localization MS/MS ID", 45, ColumnType.Integer);
			table.AddColumn("Best localization raw file", 120, ColumnType.String);
			table.AddColumn("Best localization scan number", 80, ColumnType.Integer);
			table.AddColumn("Best score evidence ID", 45, ColumnType.Integer);
			table.AddColumn("Best score MS/MS ID", 45, ColumnType.Integer);
			table.AddColumn("Best score raw file", 120, ColumnType.String);
			table.AddColumn("Best score scan number", 80, ColumnType.Integer);
			table.AddColumn("Best PEP evidence ID", 45, ColumnType.Integer);
			table.AddColumn("Best PEP MS/MS ID", 45, ColumnType.Integer);
			table.AddColumn("Best PEP raw file", 120, ColumnType.String);
			table.AddColumn("Best PEP scan number", 80, ColumnType.Integer);
		}

		/// <summary>
		/// Adds doublet or triplet intensity columns, suffixed with exp or unsuffixed when exp is
		/// null. Multiplicity 1 adds nothing here, because singlet columns come from the singlet
		/// helpers; any other value also adds nothing.
		/// </summary>
		private static void AddIntensityColumns1(MaxQuantParams mqpar, ITable table, string exp)
		{
			switch (TableUtilsP.GetMultiplicity(mqpar, exp))
			{
				case 1:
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
		/// Whole-set singlet columns (total intensity, one intensity per modification column, and
		/// the mod/base ratio), added only when the global multiplicity is 1.
		/// </summary>
		private static void AddIntensityColumnsSinglet(MaxQuantParams mqpar, ITable table)
		{
			int mult = TableUtilsP.GetMultiplicity(mqpar, null);
			if (mult == 1)
			{
				AddSingletIntensityColumns(table, mqpar.nModColumns);
			}
		}

		/// <summary>
		/// Adds per-experiment singlet columns in three passes so that columns are grouped by kind.
		/// With experiments A and B, both of multiplicity 1, and two modification columns, the
		/// order is: Intensity A, Intensity B, Ratio mod/base A, Ratio mod/base B, Intensity A___1,
		/// Intensity A___2, Intensity B___1, Intensity B___2. Experiments with another multiplicity
		/// are skipped in every pass.
		/// </summary>
		private static void AddIntensityColumnsSingletExp(MaxQuantParams mqpar, ITable table, IEnumerable<string> exps)
		{
			foreach (string exp in exps)
			{
				if (TableUtilsP.GetMultiplicity(mqpar, exp) == 1)
				{
					AddSingletIntensityColumns1(table, exp);
				}
			}
			foreach (string exp in exps)
			{
				if (TableUtilsP.GetMultiplicity(mqpar, exp) == 1)
				{
					AddSingletIntensityColumns3(table, exp);
				}
			}
			foreach (string exp in exps)
			{
				if (TableUtilsP.GetMultiplicity(mqpar, exp) == 1)
				{
					AddSingletIntensityColumns2(table, exp, mqpar.nModColumns);
				}
			}
		}

		/// <summary>
		/// Whole-set reporter columns. A negative maximum reporter multiplicity means there are no
		/// reporter channels, and nothing is added; otherwise the int overload lays out the three
		/// kinds.
		/// </summary>
		private static void AddReporterColumns(MaxQuantParams mqpar, ITable table)
		{
			int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, null);
			if (mult < 0)
			{
				return;
			}
			AddReporterColumns(mult, table, mqpar.nModColumns);
		}

		/// <summary>
		/// Corrected reporter columns for one experiment, one per channel j counted from 0 and per
		/// modification column counted from 1. With mult 2 and nModColumns 3 this gives six columns
		/// in channel-major order: channel 0 with suffixes ___1 to ___3, then channel 1 with the
		/// same suffixes.
		/// </summary>
		private static void AddReporterColumns(MaxQuantParams mqpar, ITable table, string exp)
		{
			int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
			if (mult < 0)
			{
				return;
			}
			for (int j = 0; j < mult; j++)
			{
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					table.AddColumn("Reporter intensity corrected " + j + " " + exp + "___" + ind, 70, ColumnType.Double);
				}
			}
		}

		/// <summary>
		/// Same layout as the corrected columns, but for uncorrected intensities; the names must
		/// match those FillReporterIntensities writes for an experiment.
		/// </summary>
		private static void AddReporterColumnsNotCorrected(MaxQuantParams mqpar, ITable table, string exp)
		{
			int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
			if (mult < 0)
			{
				return;
			}
			for (int j = 0; j < mult; j++)
			{
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					table.AddColumn("Reporter intensity " + j + " " + exp + "___" + ind, 70, ColumnType.Double);
				}
			}
		}

		/// <summary>
		/// Integer count columns per channel and modification column, in the same channel-major
		/// order as the two intensity kinds.
		/// </summary>
		private static void AddReporterColumnsCount(MaxQuantParams mqpar, ITable table, string exp)
		{
			int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
			if (mult < 0)
			{
				return;
			}
			for (int j = 0; j < mult; j++)
			{
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					table.AddColumn("Reporter intensity count " + j + " " + exp + "___" + ind, 70, ColumnType.Integer);
				}
			}
		}

		/// <summary>
		/// Lays out whole-set reporter columns as three blocks (corrected, uncorrected, count),
		/// each with mult times nModColumns columns and no experiment part in the name. A mult of 0
		/// adds nothing.
		/// </summary>
		private static void AddReporterColumns(int mult, ITable table, int nModColumns)
		{
			for (int j = 0; j < mult; j++)
			{
				for (int ind = 1; ind <= nModColumns; ind++)
				{
					table.AddColumn("Reporter intensity corrected " + j + "___" + ind, 70, ColumnType.Double);
				}
			}
			for (int j = 0; j < mult; j++)
			{
				for (int ind = 1; ind <= nModColumns; ind++)
				{
					table.AddColumn("Reporter intensity " + j + "___" + ind, 70, ColumnType.Double);
				}
			}
			for (int j = 0; j < mult; j++)
			{
				for (int ind = 1; ind <= nModColumns; ind++)
				{
					table.AddColumn("Reporter intensity count " + j + "___" + ind, 70, ColumnType.Integer);
				}
			}
		}

		/// <summary>
		/// Ratio columns exist only for multiplicity 2 (one H/L pair) or 3 (M/L, H/L and H/M).
		/// Singlet and other values add none, and FillRatios uses the same switch.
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
		/// Triplet intensities for one experiment: the total, the L, M and H channel intensities,
		/// and one mod/base ratio per channel. FillTripletIntensities with an experiment writes
		/// exactly these names.
		/// </summary>
		private static void AddTripletIntensityColumns(ITable table, string exp)
		{
			table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
			table.AddColumn("Intensity M " + exp, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
			table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
			table.AddColumn("Ratio mod/base L " + exp, 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base M " + exp, 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base H " + exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// Doublet counterpart of the triplet layout, with only the L and H channels.
		/// </summary>
		private static void AddDoubletIntensityColumns(ITable table, string exp)
		{
			table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
			table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
			table.AddColumn("Ratio mod/base L " + exp, 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base H " + exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// The three singlet helpers below are called from separate passes in
		/// AddIntensityColumnsSingletExp; this one adds the experiment's total intensity.
		/// </summary>
		private static void AddSingletIntensityColumns1(ITable table, string exp)
		{
			table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
		}

		/// <summary>
		/// Adds the experiment's mod/base ratio column.
		/// </summary>
		private static void AddSingletIntensityColumns3(ITable table, string exp)
		{
			table.AddColumn("Ratio mod/base " + exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// One intensity column per modification column, numbered from 1 to match iLightmods[ind -
		/// 1] in the per-experiment singlet fill.
		/// </summary>
		private static void AddSingletIntensityColumns2(ITable table, string exp, int nModColumns)
		{
			for (int ind = 1; ind <= nModColumns; ind++)
			{
				table.AddColumn("Intensity " + exp + "___" + ind, 70, ColumnType.Double,
					"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			}
		}

		/// <summary>
		/// Three LFQ occupancy columns per experiment. The second name has no space before the
		/// experiment, and FillLfqOccupancies builds it the same way, so the two must be changed
		/// together.
		/// </summary>
		private static void AddLfqOccupancyColumns(ITable table, string exp)
		{
			table.AddColumn("Occupancy " + exp, 70, ColumnType.Double);
			table.AddColumn("Occupancy ratio" + exp, 70, ColumnType.Double);
			table.AddColumn("Occupancy error scale " + exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// Whole-set triplet intensity columns, without an experiment suffix.
		/// </summary>
		private static void AddTripletIntensityColumns(ITable table)
		{
			table.AddColumn("Intensity", 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			table.AddColumn("Intensity L", 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
			table.AddColumn("Intensity M", 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
			table.AddColumn("Intensity H", 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
			table.AddColumn("Ratio mod/base L", 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base M", 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base H", 70, ColumnType.Double);
		}

		/// <summary>
		/// Whole-set doublet intensity columns.
		/// </summary>
		private static void AddDoubletIntensityColumns(ITable table)
		{
			table.AddColumn("Intensity", 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			table.AddColumn("Intensity L", 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
			table.AddColumn("Intensity H", 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
			table.AddColumn("Ratio mod/base L", 70, ColumnType.Double);
			table.AddColumn("Ratio mod/base H", 70, ColumnType.Double);
		}

		/// <summary>
		/// Whole-set singlet layout: the total intensity, then Intensity___1 to Intensity___n for n
		/// modification columns, then the mod/base ratio. With n = 0 only the first and last
		/// columns are added.
		/// </summary>
		private static void AddSingletIntensityColumns(ITable table, int nModColumns)
		{
			table.AddColumn("Intensity", 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			for (int ind = 1; ind <= nModColumns; ind++)
			{
				table.AddColumn("Intensity___" + ind, 70, ColumnType.Double,
				"Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
			}
			table.AddColumn("Ratio mod/base", 70, ColumnType.Double);
		}

		/// <summary>
		/// Triplet ratio columns for one experiment, in three pair blocks: M/L, H/L and H/M. Each
		/// block holds the ratio and one per modification column, the normalized ratio and its
		/// per-column versions, the unmodified-peptide ratio, a localized flag, the modification
		/// count, variability and counts, plus a type column when advancedRatios is set. Three
		/// occupancy columns, one per channel, close the group.
		/// </summary>
		private static void AddTripletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
		{
			table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double,
				"The ratio between two medium and light label partners.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio M/L " + exp + "___" + ind, 70, ColumnType.Double,
				"The ratio between two medium and light label partners.");
			}
			table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double,
				"Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio M/L normalized " + exp + "___" + ind, 70, ColumnType.Double,
				"Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio M/L unmod. pep. " + exp, 70, ColumnType.Double);
			table.AddColumn("Ratio M/L localized " + exp, 70, ColumnType.String);
			table.AddColumn("Ratio M/L nmods " + exp, 70, ColumnType.Integer);
			table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double,
				"Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
			table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation.");
			table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
			// The type column exists only with advancedRatios, and the fill code writes it under
			// the same condition.
			if (mqpar.advancedRatios)
			{
				table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.StringSplit);
			}
			table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
				"The ratio between two heavy and light label partners.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/L " + exp + "___" + ind, 70, ColumnType.Double,
				"The ratio between two heavy and light label partners.");
			}
			table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
				"Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/L normalized " + exp + "___" + ind, 70, ColumnType.Double,
				"Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/L unmod. pep. " + exp, 70, ColumnType.Double);
			table.AddColumn("Ratio H/L localized " + exp, 70, ColumnType.String);
			table.AddColumn("Ratio H/L nmods " + exp, 70, ColumnType.Integer);
			table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
				"Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
			table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation.");
			table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
			if (mqpar.advancedRatios)
			{
				table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.StringSplit);
			}
			table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double,
				"The ratio between two heavy and medium label partners.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/M " + exp + "___" + ind, 70, ColumnType.Double,
				"The ratio between two heavy and medium label partners.");
			}
			table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Double,
				"Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/M normalized " + exp + "___" + ind, 70, ColumnType.Double,
				"Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/M unmod. pep. " + exp, 70, ColumnType.Double);
			table.AddColumn("Ratio H/M localized " + exp, 70, ColumnType.String);
			table.AddColumn("Ratio H/M nmods " + exp, 70, ColumnType.Integer);
			table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double,
				"Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
			table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation.");
			table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
			if (mqpar.advancedRatios)
			{
				table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.StringSplit);
			}
			// One occupancy column per channel; FillTripletRatios averages into each the two
			// estimates that involve that channel.
			table.AddColumn("Occupancy L " + exp, 70, ColumnType.Double);
			table.AddColumn("Occupancy M " + exp, 70, ColumnType.Double);
			table.AddColumn("Occupancy H " + exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// Doublet ratio columns for one experiment: a single H/L block followed by the L and H
		/// occupancy columns.
		/// </summary>
		private static void AddDoubletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
		{
			table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
				"The ratio between two heavy and light label partners.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/L " + exp + "___" + ind, 70, ColumnType.Double,
				"The ratio between two heavy and light label partners.");
			}
			table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
				"Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.")
				;
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/L normalized " + exp + "___" + ind, 70, ColumnType.Double,
				"Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.")
				;
			}
			table.AddColumn("Ratio H/L unmod. pep. " + exp, 70, ColumnType.Double);
			table.AddColumn("Ratio H/L localized " + exp, 70, ColumnType.String);
			table.AddColumn("Ratio H/L nmods " + exp, 70, ColumnType.Integer);
			table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double);
			table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation.");
			table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
			if (mqpar.advancedRatios)
			{
				table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.StringSplit);
			}
			table.AddColumn("Occupancy L " + exp, 70, ColumnType.Double);
			table.AddColumn("Occupancy H " + exp, 70, ColumnType.Double);
		}

		/// <summary>
		/// Whole-set triplet ratio layout, with the same blocks as the per-experiment version but
		/// no experiment suffix.
		/// </summary>
		private static void AddTripletRatioColumns(ITable table, MaxQuantParams mqpar)
		{
			table.AddColumn("Ratio M/L", 70, ColumnType.Double,
				"The ratio between two medium and light label partners.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio M/L___" + ind, 70, ColumnType.Double,
				"The ratio between two medium and light label partners.");
			}
			table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double,
				"Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio M/L normalized___" + ind, 70, ColumnType.Double,
				"Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio M/L unmod. pep.", 70, ColumnType.Double);
			table.AddColumn("Ratio M/L localized", 70, ColumnType.String);
			table.AddColumn("Ratio M/L nmods", 70, ColumnType.Integer);
			table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double,
				"Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
			table.AddColumn("Ratio M/L count", 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation.");
			table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
			if (mqpar.advancedRatios)
			{
				table.AddColumn("Ratio M/L type", 70, ColumnType.StringSplit);
			}
			table.AddColumn("Ratio H/L", 70, ColumnType.Double,
				"The ratio between two heavy and light label partners.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/L___" + ind, 70, ColumnType.Double,
				"The ratio between two heavy and light label partners.");
			}
			table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
				"Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/L normalized___" + ind, 70, ColumnType.Double,
				"Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/L unmod. pep.", 70, ColumnType.Double);
			table.AddColumn("Ratio H/L localized", 70, ColumnType.String);
			table.AddColumn("Ratio H/L nmods", 70, ColumnType.Integer);
			table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
				"Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
			if (mqpar.advancedRatios)
			{
				table.AddColumn("Ratio H/L type", 70, ColumnType.StringSplit);
			}
			table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation.");
			table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
			table.AddColumn("Ratio H/M", 70, ColumnType.Double,
				"The ratio between two heavy and medium label partners.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/M___" + ind, 70, ColumnType.Double,
				"The ratio between two heavy and medium label partners.");
			}
			table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double,
				"Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/M normalized___" + ind, 70, ColumnType.Double,
				"Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
			}
			table.AddColumn("Ratio H/M unmod. pep.", 70, ColumnType.Double);
			table.AddColumn("Ratio H/M localized", 70, ColumnType.String);
			table.AddColumn("Ratio H/M nmods", 70, ColumnType.Integer);
			table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double,
				"Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
			table.AddColumn("Ratio H/M count", 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation.");
			table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
			if (mqpar.advancedRatios)
			{
				table.AddColumn("Ratio H/M type", 70, ColumnType.StringSplit);
			}
			table.AddColumn("Occupancy L", 70, ColumnType.Double);
			table.AddColumn("Occupancy M", 70, ColumnType.Double);
			table.AddColumn("Occupancy H", 70, ColumnType.Double);
		}

		/// <summary>
		/// Whole-set doublet ratio layout.
		/// </summary>
		private static void AddDoubletRatioColumns(ITable table, MaxQuantParams mqpar)
		{
			table.AddColumn("Ratio H/L", 70, ColumnType.Double,
				"The ratio between two heavy and light label partners.");
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/L___" + ind, 70, ColumnType.Double,
				"The ratio between two heavy and light label partners.");
			}
			table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
				"Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.")
				;
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				table.AddColumn("Ratio H/L normalized___" + ind, 70, ColumnType.Double,
				"Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.")
				;
			}
			table.AddColumn("Ratio H/L unmod. pep.", 70, ColumnType.Double);
			table.AddColumn("Ratio H/L localized", 70, ColumnType.String);
			table.AddColumn("Ratio H/L nmods", 70, ColumnType.Integer);
			table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
				"Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
			table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation.");
			table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
				"Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
			if (mqpar.advancedRatios)
			{
				table.AddColumn("Ratio H/L type", 70, ColumnType.StringSplit);
			}
			table.AddColumn("Occupancy L", 70, ColumnType.Double);
			table.AddColumn("Occupancy H", 70, ColumnType.Double);
		}

		/// <summary>
		/// Writes one row per site of modification index ind into table, skipping sites without a
		/// best-localization evidence. For each kept site it builds the peptide and protein-group
		/// lookups once and passes them to every helper. It then resolves the best localization,
		/// score, delta-score and PEP evidences and fills each column group under the same
		/// conditions CreateColumns used to add it. The row is added only after all values are set.
		/// </summary>
		public static void Fill(IDataTable table, CombinedData cdata, string mod, int ind, ProteinSet proteinSet, MaxQuantParams mqpar, bool hasLfqOccupancy)
		{
			bool hasProteinNames = cdata.HasProteinNames;
			bool hasGeneNames = cdata.HasGeneNames;
			// Looked up by name, so mod must be a key of Tables.Modifications. Its Index is used
			// for diagnostic peaks and for the per-residue probability strings.
			Modification mod0 = Tables.Modifications[mod];
			// Chooses between normalized and raw ratios in every occupancy calculation made during
			// this call.
			bool useNormRatios = mqpar.useNormRatiosForOccupancy;
			LabelFreeQuantResult[] lfResult = cdata.LabelFreeResult;
			for (int isite = 0; isite < cdata.GetSiteCount(ind); isite++)
			{
				Site site = cdata.GetSiteAt(isite, ind);
				// Sites without a best-localization evidence get no row. Later steps, such as
				// GetPeptideSequencePositionInBestLocalized, rely on this index being valid.
				if (site.BestLocEvidenceIndex < 0)
				{
					continue;
				}
				// Both maps are built per site and handed to every site method below, which reads
				// peptides and protein groups through them.
				Dictionary<int, IdentifiedPeptide> peptideMap = LfqCalc.GetPeptideMap(site, cdata);
				Dictionary<int, ProteinGroup> proteinMap = GetProteinGroupMap(site, cdata);
				AbstractEvidence bestLocEvidence = cdata.GetEvidenceAt(site.BestLocEvidenceIndex, peptideMap);
				AbstractEvidence bestScoreEvidence = cdata.GetEvidenceAt(site.BestScoreEvidenceIndex, peptideMap);
				AbstractEvidence bestDeltaScoreEvidence = cdata.GetEvidenceAt(site.BestDeltaScoreEvidenceIndex, peptideMap);
				AbstractEvidence bestPepEvidence = cdata.GetEvidenceAt(site.BestPepEvidenceIndex, peptideMap);
				// The modified peptide and its peptide come from the best-localization evidence.
				// peptide may be null and is then passed on as a null sequence.
				ModificationSpecificPeptide modPep = bestLocEvidence == null ? null : cdata.GetModifiedPeptideAt(bestLocEvidence.ModifiedPeptideId, peptideMap);
				IdentifiedPeptide peptide = modPep == null ? null : peptideMap[modPep.PeptideId];
				MsmsHit bestLocMsms = bestLocEvidence?.GetBestScoreMsmsHit();
				MsmsHit bestScoreMsms = bestScoreEvidence?.GetBestScoreMsmsHit();
				MsmsHit bestPepMsms = bestPepEvidence?.GetBestScoreMsmsHit();
				DataRow2 row = table.NewRow();
				// The id is the site's position in cdata for this modification, not a count of the
				// rows written.
				row["id"] = isite;
				// Localization values are rounded to six significant digits; most other doubles go
				// through SetDouble with a precision argument of 5.
				row["Localization prob"] = NumUtils.RoundSignificantDigits(site.BestLocProb, 6);
				row["Score diff"] = NumUtils.RoundSignificantDigits(site.BestLocScoreDiff, 6);
				if (mqpar.HasExperiments)
				{
					string[] allExperimentValues = mqpar.AllExperimentValues;
					foreach (string exp in allExperimentValues)
					{
						// A NaN from GetBestScoreDiff skips the experiment, leaving its
						// localization, score-diff, PEP and score columns empty.
						double pep = site.GetBestScoreDiff(exp);
						if (double.IsNaN(pep))
						{
							continue;
						}
						// The experiment's score comes from its best-score evidence, and its PEP
						// from the best-score MS/MS hit of its best-PEP evidence. Either evidence
						// can be null.
						AbstractEvidence pepEv = cdata.GetEvidenceAt(site.GetBestScoreEvidenceIndex(exp), peptideMap);
						AbstractEvidence pepEvBu = cdata.GetEvidenceAt(site.GetBestPepEvidenceIndex(exp), peptideMap);
						MsmsHit msmsHit = pepEvBu?.GetBestScoreMsmsHit();
						double p = site.GetBestP(exp);
						row["Localization prob " + exp] = NumUtils.RoundSignificantDigits(p, 6);
						row["Score diff " + exp] = NumUtils.RoundSignificantDigits(pep, 6);
						if (msmsHit != null)
						{
							row["PEP " + exp] = NumUtils.RoundSignificantDigits(msmsHit.Pep, 6);
						}
						// A missing evidence becomes NaN through the null-conditional call and the
						// ?? fallback.
						row.SetDouble("Score " + exp, pepEv?.GetScore() ?? double.NaN, 5);
					}
				}
				if (bestPepMsms != null)
				{
					row["PEP"] = NumUtils.RoundSignificantDigits(bestPepMsms.Pep, 6);
				}
				row.SetDouble("Score", bestScoreEvidence?.GetScore() ?? double.NaN, 5);
				row.SetDouble("Delta score", bestDeltaScoreEvidence?.GetDeltaScore() ?? double.NaN, 5);
				row.SetDouble("Score for localization", bestLocEvidence.GetScore(), 5);
				// The different modification counts of the peptides carrying the site, joined with
				// ';'.
				row["Number of " + mod] = StringUtils.Concat(";", site.GetModCounts(mod, peptideMap));
				row["Amino acid"] = site.Aa;
				// '+' is set only when a best-localization MS/MS hit exists and reports a
				// diagnostic peak for this modification index on the site's residue.
				if (bestLocMsms != null && bestLocMsms.HasDiagnosticPeak(mod0.Index, site.Aa))
				{
					row["Diagnostic peak"] = "+";
				}
				// Sequence windows are deduplicated before joining. The modification windows come
				// from a single call that also returns the per-position peptide coverage through
				// peptideMods.
				string[] seqWindows = site.GetSequenceWindows(proteinSet, proteinMap);
				ushort[][] modWindows = site.GetModificationWindow(proteinSet, proteinMap, peptideMap, out var peptideMods);
				row["Sequence window"] = StringUtils.Concat(";", ArrayUtils.UniqueValues(seqWindows));
				row["Modification window"] = GetModificationWindowString(modWindows);
				row["Peptide window coverage"] = GetPeptideWindowCoverageString(peptideMods);
				row["Protein group IDs"] = StringUtils.Concat(";", site.ProtGroupIds);
				// Stored positions are 0-based, and Add(..., 1) makes them 1-based; for example,
				// {0, 14} becomes '1;15'.
				row["Positions"] = StringUtils.Concat(";", Add(site.PosWithinProt, 1));
				// A negative result means there is no razor-protein position, and the cell stays
				// empty; otherwise the value is written 1-based.
				int posInRazor = site.PosWithinRazorProt(peptideMap, proteinMap);
				if (posInRazor >= 0)
				{
					row["Position"] = posInRazor + 1;
				}
				row["Peptide IDs"] = StringUtils.Concat(";", site.PepIds);
				row["Mod. peptide IDs"] = StringUtils.Concat(";", site.GetModPepIds(peptideMap));
				row["Evidence IDs"] = StringUtils.Concat(";", site.GetEvidenceIds(peptideMap));
				row["MS/MS IDs"] = StringUtils.Concat(";", site.GetMsmsIds(peptideMap));
				row["Best localization evidence ID"] = site.BestLocEvidenceIndex;
				if (bestLocMsms != null)
				{
					row["Best localization MS/MS ID"] = bestLocMsms.Id;
				}
				row["Best score evidence ID"] = site.BestScoreEvidenceIndex;
				if (bestScoreMsms != null)
				{
					row["Best score MS/MS ID"] = bestScoreMsms.Id;
				}
				row["Best PEP evidence ID"] = site.BestPepEvidenceIndex;
				if (bestPepMsms != null)
				{
					row["Best PEP MS/MS ID"] = bestPepMsms.Id;
				}
				// The annotations are fetched once and reused for protein names, gene names and
				// headers. GetProteinIds also returns 0-based positions through protPos, which are
				// made 1-based for the next column.
				ProteinAnnotation[] annotations = site.GetProteinAnnotations(proteinSet, peptideMap, proteinMap);
				row["Proteins"] = StringUtils.Concat(";", site.GetProteinIds(proteinSet, peptideMap, proteinMap, out var protPos));
				row["Positions within proteins"] = StringUtils.Concat(";", Add(protPos, 1));
				row["Leading proteins"] = StringUtils.Concat(";", site.GetLeadingProteinIds(cdata, proteinMap));
				string protId = site.GetRazorProteinId(peptideMap, proteinMap);
				if (protId != null)
				{
					row["Protein"] = protId;
				}
				if (hasProteinNames)
				{
					row["Protein names"] = StringUtils.Concat(";", site.GetProteinNames(annotations));
				}
				if (hasGeneNames)
				{
					row["Gene names"] = StringUtils.Concat(";", site.GetGeneNames(annotations));
				}
				// The joined headers are cut to 256 characters before quotes are removed and tabs
				// replaced, so the result can be shorter than 256. For example, a 300-character
				// string containing two quotes ends at 254. Replacing tabs with ';' keeps the
				// length.
				string descStr = StringUtils.Concat(";", site.GetProteinDescriptions(annotations));
				if (descStr.Length > 256)
				{
					descStr = descStr.Substring(0, 256);
				}
				descStr = descStr.Replace("\"", "");
				descStr = descStr.Replace("\t", ";");
				row["Fasta headers"] = descStr;
				row["Best localization raw file"] = mqpar.GetFileNameWithoutExtension(bestLocEvidence.RawFileIndex);
				if (bestLocMsms != null)
				{
					row["Best localization scan number"] = bestLocMsms.ScanNumber;
				}
				// Without a best-score evidence an empty string is written; the best-PEP column
				// below writes null in the same case.
				row["Best score raw file"] = bestScoreEvidence != null ? mqpar.GetFileNameWithoutExtension(bestScoreEvidence.RawFileIndex) : "";
				if (bestScoreMsms != null)
				{
					row["Best score scan number"] = bestScoreMsms.ScanNumber;
				}
				row["Best PEP raw file"] = bestPepEvidence != null ? mqpar.GetFileNameWithoutExtension(bestPepEvidence.RawFileIndex) : null;
				if (bestPepMsms != null)
				{
					row["Best PEP scan number"] = bestPepMsms.ScanNumber;
				}
				// The two per-residue strings need the best-localization MS/MS hit and the
				// modification index; the peptide sequence may be null.
				if (bestLocMsms != null)
				{
					row[mod + " Probabilities"] = TableUtilsP.GetProbabilitySequence(peptide?.Sequence, bestLocMsms, mod0.Index);
					row[mod + " Score diffs"] = TableUtilsP.GetScoreDiffSequence(peptide?.Sequence, bestLocMsms, mod0.Index);
				}
				// The helper returns a 0-based position and throws when the best-localization
				// peptide is not among the site's peptides; adding 1 makes the value 1-based.
				row["Position in peptide"] = GetPeptideSequencePositionInBestLocalized(site, cdata, peptideMap) + 1;
				int charge = bestLocEvidence.Charge;
				row["Charge"] = charge;
				row["Mass error [ppm]"] = NumUtils.RoundSignificantDigits(bestLocEvidence.GetMassErrorPpm(), 5);
				// Same two flags as in CreateColumns. Each experiment gets the site's
				// identification type over that experiment's raw files.
				if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
				{
					string[] allExperimentValues = mqpar.AllExperimentValues;
					foreach (string exp in allExperimentValues)
					{
						row["Identification type " + exp] = GetIdentificationType(site, exp, mqpar, peptideMap);
					}
				}
				// Ratios, reporters and intensities are each filled for the whole set (exp null)
				// and then per experiment, mirroring CreateColumns. Each helper writes nothing
				// when the multiplicity or reporter setting does not apply.
				FillRatios(site, cdata, mqpar, row, useNormRatios, null, peptideMap, proteinMap);
				if (mqpar.HasExperiments)
				{
					string[] allExperimentValues = mqpar.AllExperimentValues;
					foreach (string exp in allExperimentValues)
					{
						FillRatios(site, cdata, mqpar, row, useNormRatios, exp, peptideMap, proteinMap);
					}
				}
				FillReporters(site, mqpar, row, null, peptideMap);
				if (mqpar.HasExperiments)
				{
					string[] allExperimentValues = mqpar.AllExperimentValues;
					foreach (string exp in allExperimentValues)
					{
						FillReporters(site, mqpar, row, exp, peptideMap);
					}
				}
				FillIntensities(site, row, mqpar, null, peptideMap, null);
				if (mqpar.HasExperiments)
				{
					string[] allExperimentValues = mqpar.AllExperimentValues;
					// Consensus site properties are computed once per site across all experiments
					// and shared by every per-experiment singlet fill; without
					// advancedSiteIntensities, null is passed instead.
					SiteProperties[] siteProps = mqpar.advancedSiteIntensities ? GetSiteProperties(mqpar, site, peptideMap) : null;
					foreach (string exp in allExperimentValues)
					{
						FillIntensities(site, row, mqpar, exp, peptideMap, siteProps);
					}
				}
				// Occupancies need LFQ occupancy enabled, experiments, and a non-null result
				// array. Each LFQ result is visited with its own experiment list, and isite and
				// ind select the site and modification inside it.
				if (hasLfqOccupancy && mqpar.HasExperiments && lfResult != null)
				{
					foreach (LabelFreeQuantResult lf in lfResult)
					{
						string[] exps = lf.GetExperiments();
						for (int iexp = 0; iexp < exps.Length; iexp++)
						{
							FillLfqOccupancies(row, exps, lf, isite, iexp, ind);
						}
					}
				}
				if (site.IsReverse(peptideMap))
				{
					row["Reverse"] = "+";
				}
				if (site.IsContaminant(peptideMap))
				{
					row["Potential contaminant"] = "+";
				}
				// The row is added last, so an exception above leaves no partial row for this site
				// and also ends the loop over the remaining sites.
				table.AddRow(row);
			}
		}

		/// <summary>
		/// Maps each protein-group id of the site to its group from combinedData. Dictionary.Add
		/// throws on a repeated key, so the site's ids must be distinct.
		/// </summary>
		public static Dictionary<int, ProteinGroup> GetProteinGroupMap(Site site, CombinedData combinedData)
		{
			var result = new Dictionary<int, ProteinGroup>();
			foreach (int i in site.ProtGroupIds)
			{
				ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(i);
				result.Add(i, proteinGroup);
			}
			return result;
		}

		/// <summary>
		/// Finds where the best-localization peptide sits in site.PepIds and returns the matching
		/// entry of site.PosWithinPep, a 0-based position. The two lists are read in parallel, so
		/// they must share one order. The first match wins, and an absent peptide throws.
		/// </summary>
		public static int GetPeptideSequencePositionInBestLocalized(Site site, CombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			// Chains evidence, then its modified peptide, then the peptide id. This needs a valid
			// best-localization evidence index, which Fill ensures by skipping sites without one.
			int pepId = combinedData.GetModifiedPeptideAt(combinedData.GetEvidenceAt(site.BestLocEvidenceIndex, peptideMap).ModifiedPeptideId, peptideMap).PeptideId;
			int i = -1;
			for (int j = 0; j < site.PepIds.Count; j++)
			{
				if (site.PepIds[j] == pepId)
				{
					i = j;
					break;
				}
			}
			if (i == -1)
			{
				throw new Exception("Peptide id not found.");
			}
			return site.PosWithinPep[i];
		}

		/// <summary>
		/// Chooses one SiteProperties per modification column, shared by all experiments: the
		/// candidates seen in the most experiments, reduced to the first of them.
		/// </summary>
		private static SiteProperties[] GetSiteProperties(MaxQuantParams mqpar, Site site, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			SiteProperties[][] sp = GetSitePropertiesArrays(mqpar, site, peptideMap);
			return FilterSiteProperties(sp);
		}

		/// <summary>
		/// Keeps one entry per modification column, so the result has the same length as x.
		/// </summary>
		private static SiteProperties[] FilterSiteProperties(SiteProperties[][] x)
		{
			var result = new SiteProperties[x.Length];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = FilterSiteProperties(x[i]);
			}
			return result;
		}

		/// <summary>
		/// Takes the first candidate. GetBestSiteProperties returns at least one element in every
		/// case, because of its fallback, so x[0] exists for its results.
		/// </summary>
		private static SiteProperties FilterSiteProperties(SiteProperties[] x)
		{
			return x[0];
		}

		/// <summary>
		/// For each modification column i and experiment j, builds the set of site properties seen
		/// in that experiment's raw files, then reduces each column to its best candidates. The
		/// result has nModColumns entries.
		/// </summary>
		private static SiteProperties[][] GetSitePropertiesArrays(MaxQuantParams mqpar, Site site, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			string[] exps = mqpar.AllExperimentValues;
			// Jagged array of sets: the outer index is the modification column, the inner index
			// the experiment.
			var hsets = new HashSet<SiteProperties>[mqpar.nModColumns][];
			for (int i = 0; i < mqpar.nModColumns; i++)
			{
				hsets[i] = new HashSet<SiteProperties>[exps.Length];
			}
			for (int j = 0; j < exps.Length; j++)
			{
				string exp = exps[j];
				HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
				// One call per experiment returns one array of properties per modification column.
				// Turning each array into a set drops duplicates, so Count tallies experiments
				// rather than occurrences.
				SiteProperties[][] sps = site.GetSitePropertiesMultiple(fileIndices, peptideMap, mqpar.nModColumns);
				for (int i = 0; i < mqpar.nModColumns; i++)
				{
					hsets[i][j] = new HashSet<SiteProperties>(sps[i]);
				}
			}
			var result = new SiteProperties[mqpar.nModColumns][];
			for (int i = 0; i < mqpar.nModColumns; i++)
			{
				result[i] = GetBestSiteProperties(hsets[i]);
			}
			return result;
		}

		/// <summary>
		/// Picks the properties present in the most experiments. With experiment sets {a, b}, {a}
		/// and {c}, the counts are a = 2, b = 1 and c = 1, and the indices from ArrayUtils.MaxInds
		/// select the entries kept. When MaxInds returns no index, a fixed default SiteProperties
		/// with empty modification counts is returned instead, so the result is never empty.
		/// </summary>
		private static SiteProperties[] GetBestSiteProperties(HashSet<SiteProperties>[] sp)
		{
			var hset = new HashSet<SiteProperties>();
			foreach (var set in sp)
			{
				hset.UnionWith(set);
			}
			var props = ArrayUtils.ToArray(hset);
			var counts = new int[props.Length];
			for (int i = 0; i < counts.Length; i++)
			{
				counts[i] = Count(props[i], sp);
			}
			var inds = ArrayUtils.MaxInds(counts);
			if (inds.Length == 0)
			{
				return new[] { new SiteProperties("QWCXCEXRX", 100, new PeptideModificationCounts()) };
			}
			return ArrayUtils.SubArray(props, inds);
		}

		/// <summary>
		/// Number of sets that contain x. Each set stands for one experiment, so x counts at most
		/// once per experiment.
		/// </summary>
		private static int Count(SiteProperties x, IEnumerable<HashSet<SiteProperties>> sp)
		{
			int count = 0;
			foreach (var set in sp)
			{
				if (set.Contains(x))
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Returns a new array with n added to each element and leaves x unchanged. It is used with
		/// n = 1 to turn 0-based positions into 1-based ones; an empty list gives an empty array.
		/// </summary>
		public static int[] Add(IList<int> x, int n)
		{
			var y = new int[x.Count];
			for (int i = 0; i < x.Count; i++)
			{
				y[i] = x[i] + n;
			}
			return y;
		}

		/// <summary>
		/// Writes the occupancy, its odds form and the error scale of experiment iexp for site
		/// isite of modification imod. Nothing is written when GetOcc returns null. The occupancy
		/// and error arrays are indexed by the experiment's position in exps.
		/// </summary>
		private static void FillLfqOccupancies(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int isite, int iexp, int imod)
		{
			double[] occ = lf.GetOcc(imod, isite);
			if (occ == null)
			{
				return;
			}
			row.SetDouble("Occupancy " + exps[iexp], occ[iexp], 5);
			// The key has no space before the experiment, matching AddLfqOccupancyColumns.
			row.SetDouble("Occupancy ratio" + exps[iexp], CalcOccRatio(occ[iexp]), 5);
			row.SetDouble("Occupancy error scale " + exps[iexp], lf.GetOccErr(imod, isite)[iexp], 5);
		}

		/// <summary>
		/// Turns an occupancy fraction o into odds, o / (1 - o). For example, 0.75 gives 3, 0.5
		/// gives 1, 0 gives 0, and 1 gives positive infinity; NaN stays NaN.
		/// </summary>
		private static double CalcOccRatio(double o)
		{
			return 1.0 / (1.0 / o - 1.0);
		}
		
		/// <summary>
		/// One character per window position: 'P' where the peptide covers it, 'X' elsewhere. For
		/// example, true, false, true gives 'PXP'.
		/// </summary>
		private static string GetPeptideWindowCoverageString(IList<bool> peptideTrace)
		{
			var sb = new char[peptideTrace.Count];
			for (int i = 0; i < sb.Length; i++)
			{
				sb[i] = peptideTrace[i] ? 'P' : 'X';
			}
			return new string(sb);
		}

		/// <summary>
		/// Formats each window and joins the results with ';'. The inner level also uses ';', so an
		/// empty window followed by one holding two modifications gives 'X' and the two names, all
		/// separated by ';'.
		/// </summary>
		private static string GetModificationWindowString(IList<ushort[]> modWindow)
		{
			var sb = new string[modWindow.Count];
			for (int i = 0; i < sb.Length; i++)
			{
				sb[i] = GetModificationWindowString((IList<ushort>)modWindow[i]);
			}
			return StringUtils.Concat(";", sb);
		}

		/// <summary>
		/// An empty window yields 'X'. Otherwise each ushort is an index into
		/// Tables.ModificationList and is replaced by that modification's name.
		/// </summary>
		private static string GetModificationWindowString(IList<ushort> modWindow)
		{
			if (modWindow.Count == 0)
			{
				return "X";
			}
			var sb = new string[modWindow.Count];
			for (int i = 0; i < sb.Length; i++)
			{
				sb[i] = Tables.ModificationList[modWindow[i]].Name;
			}
			return StringUtils.Concat(";", sb);
		}

		/// <summary>
		/// Gets the raw files of exp, lets the site decide its identification type over those
		/// files, and formats that type with the protein-group table's string mapping.
		/// </summary>
		private static string GetIdentificationType(Site site, string exp, BasicParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
		{
			var fileIndices = mqpar.GetFileIndices(exp);
			var type = site.GetIdentificationType(fileIndices, peptideMap);
			return ProteinGroupTable.GetIdentificationTypeString(type);
		}

		/// <summary>
		/// Dispatches on the multiplicity of exp (the whole set when exp is null) to the singlet,
		/// doublet or triplet writer. siteProp is used only by the per-experiment singlet writer;
		/// any other multiplicity writes nothing.
		/// </summary>
		private static void FillIntensities(Site site, DataRow2 row, MaxQuantParams mqpar, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, SiteProperties[] siteProp)
		{
			switch (TableUtilsP.GetMultiplicity(mqpar, exp))
			{
				case 1:
					if (exp == null)
					{
						FillSingletIntensities(site, row, peptideMap, mqpar.nModColumns);
					}
					else
					{
						FillSingletIntensities(site, row, mqpar, exp, peptideMap, siteProp);
					}
					break;
				case 2:
					if (exp == null)
					{
						FillDoubletIntensities(site, row, peptideMap);
					}
					else
					{
						FillDoubletIntensities(site, row, mqpar, exp, peptideMap);
					}
					break;
				case 3:
					if (exp == null)
					{
						FillTripletIntensities(site, row, peptideMap);
					}
					else
					{
						FillTripletIntensities(site, row, mqpar, exp, peptideMap);
					}
					break;
			}
		}

		/// <summary>
		/// Per-experiment triplet values over the experiment's raw files, with channels 0, 1 and 2
		/// written as L, M and H. Each mod/base ratio divides the modified-site intensity by the
		/// unmodified intensity of the same channel. The total is the sum of the three modified
		/// intensities.
		/// </summary>
		private static void FillTripletIntensities(Site site, DataRow2 row, IFileIndexProvider mqpar, string exp, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			double ilightmod = site.GetIntensity(mqpar.GetFileIndices(exp), 0, peptideMap);
			double immod = site.GetIntensity(mqpar.GetFileIndices(exp), 1, peptideMap);
			double ihmod = site.GetIntensity(mqpar.GetFileIndices(exp), 2, peptideMap);
			double ilightbase = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 0, peptideMap);
			double imbase = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 1, peptideMap);
			double ihbase = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 2, peptideMap);
			// For example, 6 modified over 3 unmodified gives 2, while an unmodified intensity of
			// 0 gives NaN rather than infinity.
			double rlighthmod = ilightbase == 0.0 ? double.NaN : ilightmod / ilightbase;
			double mlighthmod = imbase == 0.0 ? double.NaN : immod / imbase;
			double hlighthmod = ihbase == 0.0 ? double.NaN : ihmod / ihbase;
			row.SetDouble("Intensity " + exp, ilightmod + immod + ihmod, 5);
			row.SetDouble("Intensity L " + exp, ilightmod, 5);
			row.SetDouble("Intensity M " + exp, immod, 5);
			row.SetDouble("Intensity H " + exp, ihmod, 5);
			row.SetDouble("Ratio mod/base L " + exp, rlighthmod, 5);
			row.SetDouble("Ratio mod/base M " + exp, mlighthmod, 5);
			row.SetDouble("Ratio mod/base H " + exp, hlighthmod, 5);
		}

		/// <summary>
		/// Doublet variant, with channel 0 as L and channel 1 as H and the same division rule.
		/// </summary>
		private static void FillDoubletIntensities(Site site, DataRow2 row, IFileIndexProvider mqpar, string exp, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			double iLightmod = site.GetIntensity(mqpar.GetFileIndices(exp), 0, peptideMap);
			double iHmod = site.GetIntensity(mqpar.GetFileIndices(exp), 1, peptideMap);
			double iLightbase = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 0, peptideMap);
			double iHbase = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 1, peptideMap);
			double rLighthmod = iLightbase == 0.0 ? double.NaN : iLightmod / iLightbase;
			double rmhmod = iHbase == 0.0 ? double.NaN : iHmod / iHbase;
			row.SetDouble("Intensity " + exp, iLightmod + iHmod, 5);
			row.SetDouble("Intensity L " + exp, iLightmod, 5);
			row.SetDouble("Intensity H " + exp, iHmod, 5);
			row.SetDouble("Ratio mod/base L " + exp, rLighthmod, 5);
			row.SetDouble("Ratio mod/base H " + exp, rmhmod, 5);
		}

		/// <summary>
		/// Per-experiment singlet values. The modified intensity is split into one value per
		/// modification column, using the shared site properties when given; the total is their
		/// sum, and the ratio divides that sum by the unmodified intensity. With per-column
		/// intensities 3 and 1 and an unmodified intensity of 8, Intensity is 4, ___1 and ___2 are
		/// 3 and 1, and the ratio is 0.5.
		/// </summary>
		private static void FillSingletIntensities(Site site, DataRow2 row, MaxQuantParams mqpar, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, SiteProperties[] siteProp)
		{
			HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
			double[] iLightmods = site.GetIntensityMultiple(fileIndices, 0, peptideMap, siteProp, mqpar.nModColumns);
			double iLightbase = site.GetIntensityUnmod(fileIndices, 0, peptideMap);
			double rLighthmod = iLightbase == 0.0 ? double.NaN : ArrayUtils.Sum(iLightmods) / iLightbase;
			row.SetDouble("Intensity " + exp, ArrayUtils.Sum(iLightmods), 5);
			// iLightmods must hold at least nModColumns values; column ind reads index ind - 1.
			for (int ind = 1; ind <= mqpar.nModColumns; ind++)
			{
				row.SetDouble("Intensity " + exp + "___" + ind, iLightmods[ind - 1], 5);
			}
			row.SetDouble("Ratio mod/base " + exp, rLighthmod, 5);
		}

		/// <summary>
		/// Whole-set triplet values over all raw files, using the same formulas as the
		/// per-experiment version.
		/// </summary>
		private static void FillTripletIntensities(Site site, DataRow2 row, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			double ilightmod = site.GetIntensity(0, peptideMap);
			double immod = site.GetIntensity(1, peptideMap);
			double ihmod = site.GetIntensity(2, peptideMap);
			double ilightbase = site.GetIntensityUnmod(0, peptideMap);
			double imbase = site.GetIntensityUnmod(1, peptideMap);
			double ihbase = site.GetIntensityUnmod(2, peptideMap);
			double rlighthmod = ilightbase == 0.0 ? double.NaN : ilightmod / ilightbase;
			double mlighthmod = imbase == 0.0 ? double.NaN : immod / imbase;
			double hlighthmod = ihbase == 0.0 ? double.NaN : ihmod / ihbase;
			row.SetDouble("Intensity", ilightmod + immod + ihmod, 5);
			row.SetDouble("Intensity L", ilightmod, 5);
			row.SetDouble("Intensity M", immod, 5);
			row.SetDouble("Intensity H", ihmod, 5);
			row.SetDouble("Ratio mod/base L", rlighthmod, 5);
			row.SetDouble("Ratio mod/base M", mlighthmod, 5);
			row.SetDouble("Ratio mod/base H", hlighthmod, 5);
		}

		/// <summary>
		/// Whole-set doublet values over all raw files.
		/// </summary>
		private static void FillDoubletIntensities(Site site, DataRow2 row, Dictionary<int, IdentifiedPeptide> peptideMap)
		{
			double iLightmod = site.GetIntensity(0, peptideMap);
			double iHmod = site.GetIntensity(1, peptideMap);
			double iLightbase = site.GetIntensityUnmod(0, peptideMap);
			double iHbase = site.GetIntensityUnmod(1, peptideMap);
			double rLighthmod = iLightbase == 0.0 ? double.NaN : iLightmod / iLightbase;
			double rmhmod = iHbase == 0.0 ? double.NaN : iHmod / iHbase;
			row.SetDouble("Intensity", iLightmod + iHmod, 5);
			row.SetDouble("Intensity L", iLightmod, 5);
			row.SetDouble("Intensity H", iHmod, 5);
			row.SetDouble("Ratio mod/base L", rLighthmod, 5);
			row.SetDouble("Ratio mod/base H", rmhmod, 5);
		}

		/// <summary>
		/// Whole-set singlet values: the per-column modified intensities, their sum, and that sum
		/// divided by the unmodified intensity (NaN when that intensity is 0).
		/// </summary>
		private static void FillSingletIntensities(Site site, DataRow2 row, Dictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
		{
			double[] iLightmods = site.GetIntensityMultiple(0, peptideMap, nModColumns);
			double iLightbase = site.GetIntensityUnmod(0, peptideMap);
			double rLighthmod = iLightbase == 0.0 ? double.NaN : ArrayUtils.Sum(iLightmods) / iLightbase;
			row.SetDouble("Intensity", ArrayUtils.Sum(iLightmods), 5);
			for (int ind = 1; ind <= nModColumns; ind++)
			{
				row.SetDouble("Intensity___" + ind, iLightmods[ind - 1], 5);
			}
			row.SetDouble("Ratio mod/base", rLighthmod, 5);
		}

		/// <summary>
		/// Fills reporter columns for the whole set (exp null) or for one experiment. A negative
		/// maximum reporter multiplicity means no reporter columns were added, so nothing is
		/// written. Otherwise the group parameters for exp supply filterPif, reporterPif, the
		/// fraction and base-peak thresholds, and the complementary-reporter setting.
		/// </summary>
		private static void FillReporters(Site site, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
		{
			int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
			if (mult < 0)
			{
				return;
			}
			GroupParams par = TableUtilsP.GetGroupParams(mqpar, exp);
			if (exp == null)
			{
				FillReporterIntensities(mult, site, par, row, peptideMap, mqpar.nModColumns);
			}
			else
			{
				FillReporterIntensities(mult, site, mqpar, par, row, exp, peptideMap, mqpar.nModColumns);
			}
		}

		/// <summary>
		/// Whole-set reporter fill. The site returns three jagged arrays indexed [modification
		/// column - 1][channel], and each must have nModColumns rows of at least mult entries.
		/// Channel j and column ind are written to names built exactly as in the int overload of
		/// AddReporterColumns.
		/// </summary>
		private static void FillReporterIntensities(int mult, Site site, GroupParams gp, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
		{
			// A non-zero complementaryReporterType is passed as true.
			site.GetReporterIntensitiesMultiple(mult, out double[][] corrected, out double[][] unCorrected, out int[][] count, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, peptideMap, gp.complementaryReporterType != 0);
			for (int j = 0; j < mult; j++)
			{
				for (int ind = 1; ind <= nModColumns; ind++)
				{
					row.SetDouble("Reporter intensity corrected " + j + "___" + ind, corrected[ind - 1][j], 5);
					row.SetDouble("Reporter intensity " + j + "___" + ind, unCorrected[ind - 1][j], 5);
					row["Reporter intensity count " + j + "___" + ind] = count[ind - 1][j];
				}
			}
		}

		/// <summary>
		/// Per-experiment reporter fill restricted to the experiment's raw files. Names carry a
		/// space and the experiment between the channel and the suffix, as in the per-experiment
		/// Add helpers.
		/// </summary>
		private static void FillReporterIntensities(int mult, Site site, IFileIndexProvider mqpar, GroupParams gp, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
		{
			HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
			site.GetReporterIntensitiesMultiple(mult, fileIndices, out double[][] corrected, out double[][] unCorrected, out int[][] count, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, peptideMap, gp.complementaryReporterType != 0);
			for (int j = 0; j < mult; j++)
			{
				for (int ind = 1; ind <= nModColumns; ind++)
				{
					row.SetDouble("Reporter intensity corrected " + j + " " + exp + "___" + ind, corrected[ind - 1][j], 5);
					row.SetDouble("Reporter intensity " + j + " " + exp + "___" + ind, unCorrected[ind - 1][j], 5);
					row["Reporter intensity count " + j + " " + exp + "___" + ind] = count[ind - 1][j];
				}
			}
		}

		/// <summary>
		/// Dispatches like AddRatioColumns: multiplicity 2 goes to the doublet writer and 3 to the
		/// triplet writer, the global version when exp is null. u selects normalized ratios for
		/// occupancy.
		/// </summary>
		private static void FillRatios(Site site, IProteinQuantData cdata, MaxQuantParams mqpar, DataRow2 row, bool u, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			switch (TableUtilsP.GetMultiplicity(mqpar, exp))
			{
				case 2:
					if (exp == null)
					{
						FillDoubletRatios(site, cdata, mqpar, row, u, peptideMap, proteinMap);
					}
					else
					{
						FillDoubletRatios(site, cdata, mqpar, row, u, exp, peptideMap, proteinMap);
					}
					break;
				case 3:
					if (exp == null)
					{
						FillTripletRatios(site, cdata, mqpar, row, u, peptideMap, proteinMap);
					}
					else
					{
						FillTripletRatios(site, cdata, mqpar, row, u, exp, peptideMap, proteinMap);
					}
					break;
			}
		}

		/// <summary>
		/// Per-experiment triplet ratios for three label pairs, given as numerator and denominator
		/// channel indices: (1, 0) for M/L, (2, 0) for H/L and (2, 1) for H/M. For each pair it
		/// gets the site ratios per modification column, the protein ratio and the
		/// unmodified-peptide ratio. It fills the pair's columns when the selected index is not -1
		/// and derives occupancies. Site and peptide ratios use the experiment's file indices,
		/// while protein ratios use GetFileIndicesNoPtm.
		/// </summary>
		private static void FillTripletRatios(Site site, IProteinQuantData combinedData, MaxQuantParams mqpar, DataRow2 row, bool u, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			// Occupancies start as NaN, so a pair without a usable ratio adds nothing to the final
			// averages.
			double occH1 = double.NaN, occH2 = double.NaN, occH3 = double.NaN, occL1 = double.NaN, occL2 = double.NaN, occL3 = double.NaN;
			// ifirstDef1 selects which entry of the per-column arrays feeds the single-value
			// columns. -1 skips the pair, and 'nmods' stores the index plus one.
			site.GetRatioMultiple(combinedData, out double[] ratios1, out double[] normRatios1, out int[] counts1, out int[] isocounts1, out double[] varRatios1, mqpar.GetFileIndices(exp), out bool[] isLocalized1, out int ifirstDef1, mqpar.nModColumns, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type1);
			site.GetProteinRatios(combinedData, out var protRatios1, out var protNormRatios1, mqpar.GetFileIndicesNoPtm(exp), 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap, true);
			site.GetProteinRatio(combinedData, out var protRatio1, out double protNormRatio1, mqpar.GetFileIndicesNoPtm(exp), 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap, true);
			site.GetUnmodPeptideRatio(combinedData, mqpar.GetFileIndices(exp), out var unmodRatio1, out var unmodNormRatio1, 1, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			
			if (ifirstDef1 != -1)
			{
				// The pair's site ratio, unmodified-peptide ratio and protein ratio (all
				// normalized or all raw, depending on u) give occupancy estimates for the
				// numerator channel (occH1, here M) and the denominator channel (occL1, here L).
				CalcOccupancyDoublets(u ? normRatios1[ifirstDef1] : ratios1[ifirstDef1], u ? unmodNormRatio1 : unmodRatio1, u ? protNormRatio1 : protRatio1, out occH1, out occL1);
				row.SetDouble("Ratio M/L " + exp, ratios1[ifirstDef1], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio M/L " + exp + "___" + ind, ratios1[ind - 1], 5);
				}
				row.SetDouble("Ratio M/L normalized " + exp, normRatios1[ifirstDef1], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio M/L normalized " + exp + "___" + ind, normRatios1[ind - 1], 5);
				}
				row.SetDouble("Ratio M/L variability [%] " + exp, varRatios1[ifirstDef1], 5);
				row["Ratio M/L count " + exp] = counts1[ifirstDef1];
				row["Ratio M/L iso-count " + exp] = isocounts1[ifirstDef1];
				// For example, index 0 is written as 1.
				row["Ratio M/L nmods " + exp] = ifirstDef1 + 1;
				if (isLocalized1[ifirstDef1])
				{
					row["Ratio M/L localized " + exp] = "+";
				}
				// The unmodified-peptide column always gets the normalized value, whatever u is.
				row.SetDouble("Ratio M/L unmod. pep. " + exp, unmodNormRatio1, 5);
				if (mqpar.advancedRatios)
				{
					row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type1);
				}
			}
			// counts1, isocounts1, varRatios1, isLocalized1 and unmodRatio1 are reused as outputs
			// for each pair. Each pair's values must therefore be read inside its own block,
			// before the next call overwrites them.
			site.GetRatioMultiple(combinedData, out var ratios2, out var normRatios2, out counts1, out isocounts1, out varRatios1, mqpar.GetFileIndices(exp), out isLocalized1, out var ifirstDef2, mqpar.nModColumns, 2, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type2);
			site.GetProteinRatios(combinedData, out var protRatios2, out var protNormRatios2, mqpar.GetFileIndicesNoPtm(exp), 2, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap, true);
			site.GetProteinRatio(combinedData, out var protRatio2, out double protNormRatio2, mqpar.GetFileIndicesNoPtm(exp), 2, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap, true);
			site.GetUnmodPeptideRatio(combinedData, mqpar.GetFileIndices(exp), out unmodRatio1, out unmodNormRatio1, 2, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			if (ifirstDef2 != -1)
			{
				CalcOccupancyDoublets(u ? normRatios2[ifirstDef2] : ratios2[ifirstDef2], u ? unmodNormRatio1 : unmodRatio1, u ? protNormRatio2 : protRatio2, out occH2, out occL2);
				row.SetDouble("Ratio H/L " + exp, ratios2[ifirstDef2], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/L " + exp + "___" + ind, ratios2[ind - 1], 5);
				}
				row.SetDouble("Ratio H/L normalized " + exp, normRatios2[ifirstDef2], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/L normalized " + exp + "___" + ind, normRatios2[ind - 1], 5);
				}
				row.SetDouble("Ratio H/L variability [%] " + exp, varRatios1[ifirstDef2], 5);
				row["Ratio H/L count " + exp] = counts1[ifirstDef2];
				row["Ratio H/L iso-count " + exp] = isocounts1[ifirstDef2];
				row["Ratio H/L nmods " + exp] = ifirstDef2 + 1;
				if (isLocalized1[ifirstDef2])
				{
					row["Ratio H/L localized " + exp] = "+";
				}
				row.SetDouble("Ratio H/L unmod. pep. " + exp, unmodNormRatio1, 5);
				if (mqpar.advancedRatios)
				{
					row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type2);
				}
			}
			
			site.GetRatioMultiple(combinedData, out var ratios3, out var normRatios3, out counts1, out isocounts1, out varRatios1, mqpar.GetFileIndices(exp), out isLocalized1, out var ifirstDef3, mqpar.nModColumns, 2, 1, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type3);
			site.GetProteinRatios(combinedData, out var protRatios3, out var protNormRatios3, mqpar.GetFileIndicesNoPtm(exp), 2, 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap, true);
			site.GetProteinRatio(combinedData, out var protRatio3, out var protNormRatio3, mqpar.GetFileIndicesNoPtm(exp), 2, 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap, true);
			site.GetUnmodPeptideRatio(combinedData, mqpar.GetFileIndices(exp), out unmodRatio1, out unmodNormRatio1, 2, 1, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			if (ifirstDef3 != -1)
			{
				CalcOccupancyDoublets(u ? normRatios3[ifirstDef3] : ratios3[ifirstDef3], u ? unmodNormRatio1 : unmodRatio1, u ? protNormRatio3 : protRatio3, out occH3, out occL3);
				row.SetDouble("Ratio H/M " + exp, ratios3[ifirstDef3], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/M " + exp + "___" + ind, ratios3[ind - 1], 5);
				}
				row.SetDouble("Ratio H/M normalized " + exp, normRatios3[ifirstDef3], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/M normalized " + exp + "___" + ind, normRatios3[ind - 1], 5);
				}
				row.SetDouble("Ratio H/M variability [%] " + exp, varRatios1[ifirstDef3], 5);
				row["Ratio H/M count " + exp] = counts1[ifirstDef3];
				row["Ratio H/M iso-count " + exp] = isocounts1[ifirstDef3];
				row["Ratio H/M nmods " + exp] = ifirstDef3 + 1;
				if (isLocalized1[ifirstDef3])
				{
					row["Ratio H/M localized " + exp] = "+";
				}
				row.SetDouble("Ratio H/M unmod. pep. " + exp, unmodNormRatio1, 5);
				if (mqpar.advancedRatios)
				{
					row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(type3);
				}
			}
			// Each channel's occupancy averages the two estimates that involve it. L comes from
			// the M/L and H/L denominators, M from the M/L numerator and the H/M denominator, and
			// H from the H/L and H/M numerators. These columns are written even when no pair was
			// usable, then from NaN inputs.
			row.SetDouble("Occupancy L " + exp, AvOcc(occL1, occL2), 5);
			row.SetDouble("Occupancy M " + exp, AvOcc(occH1, occL3), 5);
			row.SetDouble("Occupancy H " + exp, AvOcc(occH2, occH3), 5);
		}

		/// <summary>
		/// Per-experiment doublet ratios for the single pair H over L, channels (1, 0). Unlike the
		/// triplet case, occupancies are written only inside the usable-ratio block, straight from
		/// CalcOccupancyDoublets without averaging.
		/// </summary>
		private static void FillDoubletRatios(Site site, IProteinQuantData combinedData, MaxQuantParams mqpar, DataRow2 row, bool u, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			site.GetRatioMultiple(combinedData, out double[] ratios, out double[] normRatios, out int[] counts, out int[] isocounts, out double[] varRatios, mqpar.GetFileIndices(exp), out bool[] isLocalized, out int ifd, mqpar.nModColumns, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type);
			site.GetProteinRatios(combinedData, out var protRatios, out var protNormRatios, mqpar.GetFileIndicesNoPtm(exp), 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap, true);
			site.GetProteinRatio(combinedData, out double protRatio, out double protNormRatio, mqpar.GetFileIndicesNoPtm(exp), 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap, true);
			site.GetUnmodPeptideRatio(combinedData, mqpar.GetFileIndices(exp), out double unmodRatio, out double unmodNormRatio, 1, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			if (ifd != -1)
			{
				CalcOccupancyDoublets(u ? normRatios[ifd] : ratios[ifd], u ? unmodNormRatio : unmodRatio, u ? protNormRatio : protRatio, out var occH, out var occL);
				row.SetDouble("Ratio H/L " + exp, ratios[ifd], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/L " + exp + "___" + ind, ratios[ind - 1], 5);
				}
				row.SetDouble("Ratio H/L normalized " + exp, normRatios[ifd], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/L normalized " + exp + "___" + ind, normRatios[ind - 1], 5);
				}
				row.SetDouble("Ratio H/L variability [%] " + exp, varRatios[ifd], 5);
				row["Ratio H/L count " + exp] = counts[ifd];
				row["Ratio H/L iso-count " + exp] = isocounts[ifd];
				row["Ratio H/L nmods " + exp] = ifd + 1;
				if (isLocalized[ifd])
				{
					row["Ratio H/L localized " + exp] = "+";
				}
				row.SetDouble("Occupancy L " + exp, occL, 5);
				row.SetDouble("Occupancy H " + exp, occH, 5);
				row.SetDouble("Ratio H/L unmod. pep. " + exp, unmodNormRatio, 5);
				if (mqpar.advancedRatios)
				{
					row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
				}
			}
		}

		/// <summary>
		/// Whole-set triplet ratios. Same three pairs and averaging as the per-experiment version,
		/// but site, protein and unmodified ratios are taken over all raw files.
		/// </summary>
		private static void FillTripletRatios(Site site, IProteinQuantData combinedData, MaxQuantParams mqpar, DataRow2 row, bool u, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			double occH1 = double.NaN, occH2 = double.NaN, occH3 = double.NaN, occL1 = double.NaN, occL2 = double.NaN, occL3 = double.NaN;
			site.GetRatioMultiple(combinedData, out double[] ratios1, out double[] normRatios1, out int[] counts1, out int[] isocounts1, out double[] varRatios1, out bool[] isLocalized1, out var ifirstDef1, mqpar.nModColumns, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type1);
			site.GetProteinRatios(combinedData, out var protRatios1, out var protNormRatios1, 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap);
			site.GetProteinRatio(combinedData, out var protRatio1, out double protNormRatio1, 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap);
			site.GetUnmodPeptideRatio(combinedData, out var unmodRatio1, out var unmodNormRatio1, 1, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			if (ifirstDef1 != -1)
			{
				CalcOccupancyDoublets(u ? normRatios1[ifirstDef1] : ratios1[ifirstDef1], u ? unmodNormRatio1 : unmodRatio1, u ? protNormRatio1 : protRatio1, out occH1, out occL1);
				row.SetDouble("Ratio M/L", ratios1[ifirstDef1], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio M/L___" + ind, ratios1[ind - 1], 5);
				}
				row.SetDouble("Ratio M/L normalized", normRatios1[ifirstDef1], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio M/L normalized___" + ind, normRatios1[ind - 1], 5);
				}
				row.SetDouble("Ratio M/L variability [%]", varRatios1[ifirstDef1], 5);
				row["Ratio M/L count"] = counts1[ifirstDef1];
				row["Ratio M/L iso-count"] = isocounts1[ifirstDef1];
				row["Ratio M/L nmods"] = ifirstDef1 + 1;
				if (isLocalized1[ifirstDef1])
				{
					row["Ratio M/L localized"] = "+";
				}
				row.SetDouble("Ratio M/L unmod. pep.", unmodNormRatio1, 5);
				if (mqpar.advancedRatios)
				{
					row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(type1);
				}
			}
			site.GetRatioMultiple(combinedData, out var ratios2, out var normRatios2, out counts1, out isocounts1, out varRatios1, out isLocalized1, out var ifirstDef2, mqpar.nModColumns, 2, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type2);
			site.GetProteinRatios(combinedData, out var protRatios2, out var protNormRatios2, 2, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap);
			site.GetProteinRatio(combinedData, out var protRatio2, out double protNormRatio2, 2, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap);
			site.GetUnmodPeptideRatio(combinedData, out unmodRatio1, out unmodNormRatio1, 2, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			if (ifirstDef2 != -1)
			{
				CalcOccupancyDoublets(u ? normRatios2[ifirstDef2] : ratios2[ifirstDef2], u ? unmodNormRatio1 : unmodRatio1, u ? protNormRatio2 : protRatio2, out occH2, out occL2);
				row.SetDouble("Ratio H/L", ratios2[ifirstDef2], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/L___" + ind, ratios2[ind - 1], 5);
				}
				row.SetDouble("Ratio H/L normalized", normRatios2[ifirstDef2], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/L normalized___" + ind, normRatios2[ind - 1], 5);
				}
				row.SetDouble("Ratio H/L variability [%]", varRatios1[ifirstDef2], 5);
				row["Ratio H/L count"] = counts1[ifirstDef2];
				row["Ratio H/L iso-count"] = isocounts1[ifirstDef2];
				row["Ratio H/L nmods"] = ifirstDef2 + 1;
				if (isLocalized1[ifirstDef2])
				{
					row["Ratio H/L localized"] = "+";
				}
				row.SetDouble("Ratio H/L unmod. pep.", unmodNormRatio1, 5);
				if (mqpar.advancedRatios)
				{
					row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(type2);
				}
			}

			site.GetRatioMultiple(combinedData, out var ratios3, out var normRatios3, out counts1, out isocounts1, out varRatios1, out isLocalized1, out var ifirstDef3, mqpar.nModColumns, 2, 1, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type3);
			site.GetProteinRatios(combinedData, out protRatios2, out protNormRatios2, 2, 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap);
			site.GetProteinRatio(combinedData, out var protRatio3, out var protNormRatio3, 2, 1, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap);
			site.GetUnmodPeptideRatio(combinedData, out unmodRatio1, out unmodNormRatio1, 2, 1, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			if (ifirstDef3 != -1)
			{
				CalcOccupancyDoublets(u ? normRatios3[ifirstDef3] : ratios3[ifirstDef3], u ? unmodNormRatio1 : unmodRatio1, u ? protNormRatio3 : protRatio3, out occH3, out occL3);
				row.SetDouble("Ratio H/M", ratios3[ifirstDef3], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/M___" + ind, ratios3[ind - 1], 5);
				}
				row.SetDouble("Ratio H/M normalized", normRatios3[ifirstDef3], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/M normalized___" + ind, normRatios3[ind - 1], 5);
				}
				row.SetDouble("Ratio H/M variability [%]", varRatios1[ifirstDef3], 5);
				row["Ratio H/M count"] = counts1[ifirstDef3];
				row["Ratio H/M iso-count"] = isocounts1[ifirstDef3];
				row["Ratio H/M nmods"] = ifirstDef3 + 1;
				if (isLocalized1[ifirstDef3])
				{
					row["Ratio H/M localized"] = "+";
				}
				row.SetDouble("Ratio H/M unmod. pep.", unmodNormRatio1, 5);
				if (mqpar.advancedRatios)
				{
					row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(type3);
				}
			}
			// Same channel averaging as in the per-experiment triplet fill.
			row.SetDouble("Occupancy L", AvOcc(occL1, occL2), 5);
			row.SetDouble("Occupancy M", AvOcc(occH1, occL3), 5);
			row.SetDouble("Occupancy H", AvOcc(occH2, occH3), 5);
		}

		/// <summary>
		/// Whole-set doublet ratios for H over L across all raw files.
		/// </summary>
		private static void FillDoubletRatios(Site site, IProteinQuantData combinedData, MaxQuantParams mqpar, DataRow2 row, bool u, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
		{
			site.GetRatioMultiple(combinedData, out double[] ratios, out double[] normRatios, out int[] counts, out int[] isocounts, out double[] varRatios, out bool[] isLocalized, out var ifd, mqpar.nModColumns, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, out RatioEstimation type);
			site.GetProteinRatios(combinedData, out var protRatios, out var protNormRatios, 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, proteinMap, peptideMap);
			site.GetProteinRatio(combinedData, out double protRatio, out double protNormRatio, 1, 0, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap, proteinMap);
			site.GetUnmodPeptideRatio(combinedData, out double unmodRatio, out double unmodNormRatio, 1, 0, peptideMap, mqpar.advancedRatios, mqpar.pvalThres);
			if (ifd != -1)
			{
				CalcOccupancyDoublets(u ? normRatios[ifd] : ratios[ifd], u ? unmodNormRatio : unmodRatio, u ? protNormRatio : protRatio, out var occH, out var occL);
				row.SetDouble("Ratio H/L", ratios[ifd], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/L___" + ind, ratios[ind - 1], 5);
				}
				row.SetDouble("Ratio H/L normalized", normRatios[ifd], 5);
				for (int ind = 1; ind <= mqpar.nModColumns; ind++)
				{
					row.SetDouble("Ratio H/L normalized___" + ind, normRatios[ind - 1], 5);
				}
				row.SetDouble("Ratio H/L variability [%]", varRatios[ifd], 5);
				row["Ratio H/L count"] = counts[ifd];
				row["Ratio H/L iso-count"] = isocounts[ifd];
				row["Ratio H/L nmods"] = ifd + 1;
				if (isLocalized[ifd])
				{
					row["Ratio H/L localized"] = "+";
				}
				row.SetDouble("Occupancy L", occL, 5);
				row.SetDouble("Occupancy H", occH, 5);
				row.SetDouble("Ratio H/L unmod. pep.", unmodNormRatio, 5);
				if (mqpar.advancedRatios)
				{
					row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(type);
				}
			}
		}

		/// <summary>
		/// Combines two occupancy estimates. A value that is NaN, infinite or negative counts as
		/// missing: if both are missing the result is NaN, if one is missing the other is returned,
		/// and otherwise the geometric mean is returned. For example, 0.25 and 0.64 give 0.4, and
		/// NaN and 0.3 give 0.3. A 0 with a valid partner gives 0, since Log(0) is negative
		/// infinity and its Exp is 0.
		/// </summary>
		internal static double AvOcc(double p, double q)
		{
			if (double.IsNaN(p) || double.IsInfinity(p) || p < 0)
			{
				return (double.IsNaN(q) || double.IsInfinity(q) || q < 0) ? double.NaN : q;
			}
			return (double.IsNaN(q) || double.IsInfinity(q) || q < 0) ? p : Math.Exp(0.5 * (Math.Log(p) + Math.Log(q)));
		}

		/// <summary>
		/// Estimates site occupancy in both channels of a label pair from the modified-peptide
		/// ratio M, the unmodified-peptide ratio U and the protein ratio P. First occL = (P - U) /
		/// (M - P) and occH = occL times M / U, both as odds; both are clamped at 0 and turned into
		/// fractions x / (x + 1). With M = 4, U = 1 and P = 2, occL = 0.5 and occH = 2, which give
		/// fractions of 1/3 and 2/3.
		/// </summary>
		public static void CalcOccupancyDoublets(double modPepRatio, double unmodPepRatio, double proteinRatio, out double occH, out double occL)
		{
			// When M equals P the division yields infinity or NaN. Positive infinity ends as NaN
			// after the final division, negative infinity is clamped to 0, and NaN survives
			// Math.Max; AvOcc later treats NaN as missing.
			occL = (proteinRatio - unmodPepRatio) / (modPepRatio - proteinRatio);
			occH = occL * modPepRatio / unmodPepRatio;
			// Negative odds, which arise when P lies outside the range between U and M, are
			// clamped to 0 and give an occupancy of 0.
			occH = Math.Max(occH, 0);
			occL = Math.Max(occL, 0);
			// Odds to fraction: 2 becomes 2/3, and 0 stays 0.
			occH = occH / (occH + 1);
			occL = occL / (occL + 1);
		}
	}
}
