/*
 * Defines and fills the AIF MS/MS result table, one row per AIF evidence. CreateColumns adds the
 * columns in a fixed order, and some of them depend on the session's internal modifications,
 * variable modifications and enzymes. Fill walks the AIF evidences of the combined data and writes
 * each row by column name, so every name it builds must be one that CreateColumns added. An
 * AifMsmsTable instance serves rows lazily: its row count is read once at construction and each
 * row is fetched from the server session on request.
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
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using MsLib.Util;
using Utils.Num;

namespace MaxQuantPLibS.Table{
	[Serializable]
	public class AifMsmsTable : VirtualDataTable{
		private readonly IServerSessionProxy serverSession;

		public AifMsmsTable(IServerSessionProxy serverSession) : base("AIF MS/MS", "",
																	  serverSession.GetShotgunAifMsmsTableCount()){
			this.serverSession = serverSession;
		}

		public override object[] GetRowData(long row){
			// The long row index is narrowed to int for the session call.
			return serverSession.GetShotgunAifMsmsTableRow((int) row);
		}

		/// <summary>
		/// Modification columns come from three lists: one site-ID column per internal modification
		/// name, Probabilities and Score Diffs columns per internal modification derived from the
		/// variable ones, and one count column per variable modification.
		/// </summary>
		public static void CreateColumns(ITable table, ICombinedDataProvider serverSession){
			table.Description = "";
			string[] enabledVariable = serverSession.GetInternalModifications();
			ushort[] variableModUids = Tables.FromStringsToInds(serverSession.AllVarMods);
			ushort[] enabledUids = MolUtil.GetInternalModifications(variableModUids);
			table.AddColumn("id", 45, ColumnType.NonEditableNumeric,
							"A unique (consecutive) identifier for each row in the AIF MS/MS table, which is used to cross-link the information in this file with the information stored in the other files.");
			table.AddColumn("Protein group IDs", 100, ColumnType.NonEditableStringList,
							"The identifier of the protein group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\nAs a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id's can be stored here separated by a semicolon.\nAs a protein can be identified by multiple peptides, the same id can be found in different rows.");
			table.AddColumn("Peptide ID", 45, ColumnType.NonEditableNumeric, "The identifier of the non-redundant peptide sequence.");
			table.AddColumn("Mod. peptide ID", 45, ColumnType.NonEditableNumeric, "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
			table.AddColumn("Evidence ID", 45, ColumnType.NonEditableNumeric, "Identifier for analyzed peptide evidence associated with the protein group referenced against the evidences table.");
			// Named "<name> site IDs", the same keys Fill builds from GetInternalModifications.
			foreach(string s in enabledVariable){
				table.AddColumn(s + " site IDs", 45, ColumnType.NonEditableStringList, "");
			}
			table.AddColumn("Raw file", 120, ColumnType.NonEditableString,
							"Name of the RAW file the spectral data was extracted from, which led to the identification of this peptide.");
			table.AddColumn("Sequence", 200, ColumnType.NonEditableStringList,
							"The identified AA sequence of the peptide.");
			table.AddColumn("Length", 80, ColumnType.NonEditableNumeric, "The length of the sequence stored in the column \"Sequence\".");
			// With several enzymes each gets its own column named by its parts joined with ';', so
			// parts a and b give "Missed Cleavages (a;b)". With one enzyme there is a single plain
			// column.
			if(serverSession.AllEnzymes.Length > 1){
				foreach(EquatableArray<string> enzyme in serverSession.AllEnzymes){
					string enzymeName = StringUtils.Concat(";", enzyme.Array);
					table.AddColumn("Missed Cleavages (" + enzymeName + ")", 45, ColumnType.NonEditableNumeric,
									"Number of missed enzymatic cleavages.");
				}
			} else{
				table.AddColumn("Missed Cleavages", 45, ColumnType.NonEditableNumeric,
								"Number of missed enzymatic cleavages.");
			}
			table.AddColumn("Modifications", 120, ColumnType.NonEditableStringList,
							"Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'. Note: This column only set when this MS/MS spectrum has been identified.");
			table.AddColumn("Modified Sequence", 200, ColumnType.NonEditableStringList,
							"Sequence representation of the peptide including location(s) of modified AAs.\nNote: This column only set when this MS/MS spectrum has been identified.");
			// These two loops use enabledUids, the internal modifications derived from the
			// variable ones, while the count columns below use every variable modification.
			for(int i = 0; i < enabledUids.Length; i++){
				table.AddColumn(Tables.ModificationList[enabledUids[i]].Name + " Probabilities", 200, ColumnType.NonEditableStringList,
								"");
			}
			for(int i = 0; i < enabledUids.Length; i++){
				table.AddColumn(Tables.ModificationList[enabledUids[i]].Name + " Score Diffs", 200, ColumnType.NonEditableStringList,
								"");
			}
			for(int i = 0; i < variableModUids.Length; i++){
				table.AddColumn(Tables.ModificationList[variableModUids[i]].Name, 45, ColumnType.NonEditableNumeric, "");
			}
			table.AddColumn("Proteins", 100, ColumnType.NonEditableStringList,
							"The IPI identifiers of the proteins the identified peptide is associated with.");
			table.AddColumn("Charge", 70, ColumnType.NonEditableNumeric, "The charge of the precursor ion.");
			table.AddColumn("m/z", 70, ColumnType.NonEditableFloat, "The mass-over-charge of the precursor ion.");
			table.AddColumn("Mass", 70, ColumnType.NonEditableFloat, "The charge corrected mass of the precursor ion.");
			table.AddColumn("Retention time", 70, ColumnType.NonEditableFloat,
							"The uncalibrated retention time in minutes in the elution profile of the precursor ion.");
			table.AddColumn("Precursor intensity", 70, ColumnType.NonEditableFloat, "The intensity of the precursor ion.");
			table.AddColumn("PEP", 70, ColumnType.NonEditableFloat,
							"Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
			table.AddColumn("Score", 70, ColumnType.NonEditableFloat, "Andromeda identification score for the MS/MS spectrum.");
			table.AddColumn("Delta score", 70, ColumnType.NonEditableFloat, "Score difference to the second best identified peptide.");
			table.AddColumn("Combinatorics", 70, ColumnType.NonEditableNumeric,
							"Number of possible distributions of the modifications over the peptide sequence.");
			table.AddColumn("Matches", 200, ColumnType.NonEditableStringList, "");
			table.AddColumn("Intensities", 200, ColumnType.NonEditableStringList,
							"The intensities of the peaks in the fragmentation spectrum after top-N filtering.");
			table.AddColumn("Mass Deviations", 200, ColumnType.NonEditableStringList,
							"The search engine allowed mass deviations of the peaks in the fragmentation spectrum.");
			table.AddColumn("Masses", 200, ColumnType.NonEditableStringList,
							"The masses-over-charge of the peaks in the fragmentation spectrum.");
			table.AddColumn("Charges", 200, ColumnType.NonEditableStringList, "");
			table.AddColumn("Correlations", 200, ColumnType.NonEditableStringList, "");
			table.AddColumn("Number of Matches", 70, ColumnType.NonEditableNumeric, "");
			table.AddColumn("Reverse", 50, ColumnType.NonEditableString,
							"When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
		}

		/// <summary>
		/// First gathers two sets across the whole data: modification types seen in any
		/// modification-specific peptide, and true internal modifications of AIF hits. These decide
		/// which count, Probabilities and Score Diffs cells each row writes. It then adds one row
		/// per AIF evidence.
		/// </summary>
		public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar){

			HashSet<ushort> allMods = new HashSet<ushort>();
			for (int i = 0; i < combinedData.ModSpecificPeptideCount; i++){
				ModificationSpecificPeptide p = combinedData.GetModifiedPeptideAt(i);
				allMods.UnionWith(p.Counts.ModificationTypes);
			}
			HashSet<ushort> customMods = new HashSet<ushort>();
			for (int i = 0; i < combinedData.EvidenceCount; i++){
				AbstractEvidence ev = combinedData.GetEvidenceAt(i);
				// Only AIF evidences contribute; the rest of the full evidence list is skipped.
				if (!(ev is IAifEvidence)) continue;
				MsmsHitAif hit = ((IAifEvidence) ev).AifHit;
				ushort[] trueMods = hit.GetAllTrueInternalModifications();
				customMods.UnionWith(trueMods);
			}
			ushort[] enabledMods = ArrayUtils.ToArray(allMods);
			ushort[] activeCustomMods = ArrayUtils.ToArray(customMods);
			string[] enabledInternal = combinedData.GetInternalModifications();
			ushort[] enabledModIds = Tables.ToModificationIds(enabledInternal);
			// Row id is i, the position in the AIF evidence list, not the evidence's own Id.
			for (int i = 0; i < combinedData.AifEvidenceCount; i++){
				DataRow2 row = table.NewRow();
				// The casts throw InvalidCastException if an AIF evidence isn't a
				// MultipletEvidence that implements IAifEvidence.
				MultipletEvidence ev = (MultipletEvidence) combinedData.GetAifEvidenceAt(i);
				MsmsHitAif hit = ((IAifEvidence) ev).AifHit;
				// The evidence leads to its modification-specific peptide, and that leads to the
				// peptide holding the sequence, protein groups and reverse flag.
				ModificationSpecificPeptide pep = combinedData.GetModifiedPeptideAt(ev.ModifiedPeptideId);
				IdentifiedPeptide peptide = combinedData.GetPeptideAt(pep.PeptideId);
				int[] proteinGroupIds = peptide.ProteinGroupIds;
				row["id"] = i;
				row["Protein group IDs"] = StringUtils.Concat(";", proteinGroupIds);
				row["Peptide ID"] = peptide.Id;
				row["Mod. peptide ID"] = ev.ModifiedPeptideId;
				row["Evidence ID"] = ev.Id;
				// k indexes enabledInternal and enabledModIds together, so both must list the same
				// modifications in the same order.
				for (int k = 0; k < enabledInternal.Length; k++){
					row[enabledInternal[k] + " site IDs"] = StringUtils.Concat(";",
																			   ModificationSpecificPeptideTable.GetSiteIds(
																				   pep, k, enabledModIds[k], combinedData));
				}
				row["Evidence ID"] = ev.Id;
				row["Raw file"] = mqpar.GetFileNameWithoutExtension(ev.RawFileIndex);
				row["Sequence"] = peptide.Sequence;
				row["Length"] = peptide.Sequence.Length;
				// Mirrors CreateColumns: per-enzyme columns when there is more than one enzyme,
				// otherwise the single column.
				if (combinedData.AllEnzymes.Length > 1){
					foreach (EquatableArray<string> enzyme in combinedData.AllEnzymes){
						string enzymeName = StringUtils.Concat(";", enzyme.Array);
						var missedCleavages = peptide.GetMissedCleavages(enzyme);
						// A negative count is not written, so that cell stays empty; this check
						// exists only in the multi-enzyme branch.
						if (missedCleavages >= 0)
						{
							row["Missed Cleavages (" + enzymeName + ")"] = missedCleavages;
						}
					}
				} else{
					// With no enzyme configured, AllEnzymes[0] throws IndexOutOfRangeException.
					row["Missed Cleavages"] = peptide.GetMissedCleavages(combinedData.AllEnzymes[0]);
				}
				row["Modifications"] = pep.Counts.ToString();
				// The sequence marks the hit's true modifications, while the Modifications text
				// above comes from the modification-specific peptide's counts.
				row["Modified Sequence"] =
					MsUtil.GetModifiedSequence(peptide.Sequence, hit.TrueModifications);
				foreach(ushort mod in enabledMods){
					row[Tables.ModificationList[mod].Name] = pep.Counts.GetModificationCount(mod);
				}
				// Probability and score-diff strings are built from the hit and the sequence for
				// each modification found in some AIF hit.
				foreach(ushort mod in activeCustomMods){
					row[Tables.ModificationList[mod].Name + " Probabilities"] =
						TableUtilsP.GetProbabilitySequence(peptide.Sequence, hit, mod);
					row[Tables.ModificationList[mod].Name + " Score Diffs"] =
						TableUtilsP.GetScoreDiffSequence(peptide.Sequence, hit, mod);
				}
				row["Proteins"] = StringUtils.Concat(";", PeptideTable.GetProteinIds(peptide, combinedData));
				int charge = hit.Charge;
				row["Charge"] = charge;
				// Mass comes from the modification-specific peptide, and m/z is derived from it.
				// For example, mass 1000 at charge 2 gives 500 plus the proton mass, about
				// 501.007, rounded to 8 significant digits.
				double mass = pep.Mass;
				row["Mass"] = mass.RoundSignificantDigits(8);
				double moverz = mass/charge + Molecule.massProton;
				row["m/z"] = moverz.RoundSignificantDigits(8);
				// Both values are turned into double before rounding to five significant digits.
				row["Retention time"] = ((double) ev.RetentionTime).RoundSignificantDigits(5);
				row["Precursor intensity"] = ((double) ev.GetIntensitySum()).RoundSignificantDigits(5);
				row["PEP"] = hit.Pep.RoundSignificantDigits(5);
				MaxQuantUtils.SetDouble(row, "Score", hit.Score, 5);
				MaxQuantUtils.SetDouble(row, "Delta score", hit.DeltaScore, 5);
				MaxQuantUtils.SetDouble(row, "Combinatorics", hit.Combinatorics, 5);

				// labels feeds both Matches and Number of Matches, so the count always equals the
				// number of annotation labels.
				string[] labels = PeakAnnotation.ToStrings(hit.Annotation);
				row["Matches"] = StringUtils.Concat(";", labels);

				// Cloned so that rounding to one decimal changes only the written copy and leaves
				// the hit's own array as it was.
				float[] intensities = (float[]) hit.Intensities.Clone();
				for(int j = 0; j < intensities.Length; j++){
					intensities[j] = (float) Utils.Num.NumUtil.RoundDecimals(intensities[j], 1);
				}
				row["Intensities"] = StringUtils.Concat(";", intensities);
				row["Mass Deviations"] = StringUtils.Concat(";", hit.MassDiffs);
				row["Masses"] = StringUtils.Concat(";", hit.Masses);
				row["Correlations"] = StringUtils.Concat(";", hit.Correlations);
				row["Number of Matches"] = labels.Length;
				// Non-reverse peptides leave Reverse unset rather than writing any text.
				if (peptide.Reverse) row["Reverse"] = "+";
				table.AddRow(row);
			}
		}
	}
}
