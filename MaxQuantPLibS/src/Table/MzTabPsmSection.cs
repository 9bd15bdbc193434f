/*
 * Presents MS/MS hits as a table of mzTab-style PSM rows. The class is a virtual table whose row
 * count is taken from the combined data's MS/MS hit count, and each row is fetched by index on
 * demand. CreateColumns adds a fixed set of string columns, and Fill clears a table and appends
 * one row per hit, writing the "PSH" column that CreateColumns adds. For each hit, Fill looks up
 * that hit's file parameters and calls GetDiagTypes and PrecalcLabelMasses.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Psm;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.Linq;

using Peptide2 = MsLib.Data.Peptide.IdentifiedPeptide;


namespace MaxQuantPLibS.Table {
    public class MzTabPsmSection : VirtualDataTable {
		readonly CombinedData combinedData;

		/// <summary>
		/// The row count is fixed here from MsmsHitCount, so hits added to the combined data later
		/// are not counted as rows.
		/// </summary>
		public MzTabPsmSection(CombinedData combinedData) : base("MS/MS", "", combinedData.MsmsHitCount) {
			this.combinedData = combinedData;
		}

		public override object[] GetRowData(long row) {
			// The long row index is narrowed to int because the combined data looks up hits by int
			// index.
			return combinedData.GetMsmsTableRow((int)row);
		}

		public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar)
		{
			var hasProteinNames = combinedData.HasProteinNames;
			var hasGeneNames = combinedData.HasGeneNames;
			var modMaps = combinedData.GetInternalModifications();
			var modtypes = Tables.FromStringsToInds(combinedData.AllVarMods);
			var diagTypes = GetDiagTypes(modtypes, out var diagAas);
			var mofTypes = MolUtil.GetInternalModifications(modtypes);

			// Each column is a string column of width 60. "PSH" is the mzTab header prefix for the
			// PSM section, and the other column names follow that section's field names.
			table.AddColumn("PSH", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("sequence", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("PSM_ID", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("accession", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("unique", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("database", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("database_version", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("search_engine", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("search_engine_score[1]", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("ambiguity_members", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("modifications", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("protein_coverage", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("num_tol_term", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("number_of_enzymatic_termini", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("number_of_missed_cleavages", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("protein_start_position", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("protein_end_position", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("go_terms", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("reliability", 60, BaseLibS.Table.ColumnType.String);
		    table.AddColumn("uri", 60, BaseLibS.Table.ColumnType.String);
		}

		/// <summary>
		/// Adds one entry per diagnostic-peak site, so a type can appear more than once, and diagAa
		/// stays parallel to the returned array. For example, type 5 with diagnostic sites S and T
		/// gives types [5, 5] and residues ['S', 'T'].
		/// </summary>
		static ushort[] GetDiagTypes(IEnumerable<ushort> types, out char[] diagAa) {
			var diagTypes = new List<ushort>();
			var diagAas = new List<char>();
			foreach (var type in types) {
				var m = Tables.ModificationList[type];
				foreach (var site in m.Sites.Where(site => site.HasDiagnosticPeak)) {
					diagTypes.Add(type);
					diagAas.Add(site.Aa);
				}
			}
			diagAa = diagAas.ToArray();
			return diagTypes.ToArray();
		}

		/// <summary>
		/// The table is cleared first, so repeated calls replace the rows instead of adding to
		/// them.
		/// </summary>
		public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar) {
			table.Clear();
			var hasGeneNames = combinedData.HasGeneNames;
			var hasPgs = combinedData.HasProteinNames;
			for (int i = 0; i < combinedData.MsmsHitCount; i++) {
				var row = table.NewRow();
				MsmsHit hit = combinedData.GetMsmsHitAt(i, out AbstractEvidence ev, out ModificationSpecificPeptide pep, out Peptide2 pg);
				// Settings are taken per hit from the parameter group of that hit's raw file, so
				// hits from different groups can use different modifications and labels.
				var ep = mqpar.GetGroupParamsForFile(hit.RawFileIndex);
				var modtypes = Tables.FromStringsToInds(ArrayUtils.Concat(ep.variableModifications, ep.MultiModifications));
				var diagTypes = GetDiagTypes(modtypes, out var diagAas);
				var mofTypes = MolUtil.GetInternalModifications(modtypes);
				var labelMasses = PrecalcLabelMasses(ep.GetLabels());
				var ims = ep.GetInternalModifications();
				var ims2 = Tables.ToModificationIds(ims);
				var pgInds = pg.ProteinGroupIds;
				// "PSM" is the mzTab prefix that marks a data row under the "PSH" header.
				row["PSH"] = "PSM";
				table.AddRow(row);
			}
		}

		/// <summary>
		/// Builds one dictionary per label set, in the same order as the input list.
		/// </summary>
		private static Dictionary<char, double>[] PrecalcLabelMasses(IList<string[]> lmods) {
			var res = new Dictionary<char, double>[lmods.Count];
			for (int i = 0; i < res.Length; i++) {
				res[i] = PrecalcLabelMasses(lmods[i]);
			}
			return res;
		}

		/// <summary>
		/// Maps each residue of each label modification to that modification's delta mass.
		/// Dictionary.Add throws if two modifications in the same set name the same residue.
		/// </summary>
		private static Dictionary<char, double> PrecalcLabelMasses(IEnumerable<string> lmods) {
			var res = new Dictionary<char, double>();
			foreach (var lmod in lmods) {
				var m = new Modification2(lmod);
				for (int i = 0; i < m.AaCount; i++) {
					res.Add(m.GetAaAt(i), m.DeltaMass);
				}
			}
			return res;
		}
	}
}
