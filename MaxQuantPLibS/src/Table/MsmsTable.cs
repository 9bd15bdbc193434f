/*
 * Builds and fills the "MS/MS" table, which has one row per identified fragmentation spectrum. At
 * display time the MsmsTable instance acts as a virtual table: it holds only a row count and pulls
 * each row from a server session proxy on demand. The static CreateColumns declares the column
 * layout. Some of its columns depend on enzymes, variable modifications, name availability,
 * multiplicity, diagnostic peaks and reporter multiplicity. Fill then writes each row by column
 * name from CombinedData, so every name built in Fill must match a name created by CreateColumns.
 * Private helpers supply diagnostic-peak pairs, label mass tables, ppm conversion and neutral-loss
 * text.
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
using MsLib;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using Utils;
using BaseLibS.Num.Vector;
using MsLib.Data.ModPep;
using MsLib.Util;
using Utils.Num;

namespace MaxQuantPLibS.Table {
    /// <summary>
    /// Virtual table over a remote session: no row data is stored in this object, only the proxy
    /// and the row count given to the base class.
    /// </summary>
    public class MsmsTable : VirtualDataTable {
        /// <summary>
        /// Proxy used twice: once in the constructor to get the row count and then on every
        /// GetRowData call.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is read once here, so rows the session adds later are not reflected in
        /// this table's count.
        /// </summary>
        public MsmsTable(IServerSessionProxy serverSession) :
            base("MS/MS", "", serverSession.GetShotgunMsmsTableCount()) {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Each call goes to the session with the row index and returns its object array as is; no
        /// caching happens here.
        /// </summary>
        public override object[] GetRowData(long row) {
            return serverSession.GetShotgunMsmsTableRow(row);
        }

        /// <summary>
        /// Declares all columns in display order, and the order of these AddColumn calls is the
        /// order users see. Several groups of columns exist only under conditions checked below.
        /// Fill addresses cells purely by name, so renaming or adding a column here requires the
        /// same change in Fill, or rows will reference a missing column.
        /// </summary>
        public static void CreateColumns(ITable table,
            ICombinedDataProvider serverSession, MaxQuantParams mqpar) {
            bool hasProteinNames = serverSession.HasProteinNames;
            bool hasGeneNames = serverSession.HasGeneNames;
            string[] internModNames = serverSession.GetInternalModifications();
            // Indices of every variable modification known to the session. They drive the
            // per-modification count columns and, through the two calls below, the probability and
            // diagnostic columns.
            ushort[] varModInds = Tables.FromStringsToInds(serverSession.AllVarMods);
            char[] diaAa;
            // GetDiagTypes returns two parallel arrays. diaModInds[i] is a modification index and
            // diaAa[i] is the residue whose site has a diagnostic peak, so one modification can
            // appear several times.
            ushort[] diaModInds = GetDiagTypes(varModInds, out diaAa);
            // Only the modifications returned by MolUtil.GetInternalModifications get
            // Probabilities and Score Diffs columns. This is the same call Fill uses to decide
            // which of those cells to write.
            ushort[] modIds = MolUtil.GetInternalModifications(varModInds);
            table.AddColumn("Raw file", 120, ColumnType.Categorical, "The name of the RAW file the mass spectral data was read from.");
            table.AddColumn("Scan number", 80, ColumnType.Int, "The RAW-file derived scan number of the MS/MS spectrum.");
            table.AddColumn("Scan index", 80, ColumnType.Int, "The consecutive index of the MS/MS spectrum.");
            table.AddColumn("Sequence", 200, ColumnType.String,
                "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 80, ColumnType.Int, "The length of the sequence stored in the column \"Sequence\".");
            // With more than one enzyme, each enzyme gets its own missed-cleavage column named by
            // its Array entries joined with ';'. Fill builds the identical name from the same
            // join.
            if (serverSession.AllEnzymes.Length > 1) {
                foreach (var enzyme in serverSession.AllEnzymes) {
                    var name = StringUtils.Concat(";", enzyme.Array);
                    table.AddColumn("Missed cleavages (" + name + ")", 45, ColumnType.Int,
                        "Number of missed enzymatic cleavages.");
                }
            } else {
                // One or zero enzymes gives a single plain column. Fill writes it only when at
                // least one enzyme exists, so with zero enzymes the cells stay empty.
                table.AddColumn("Missed cleavages", 45, ColumnType.Int, "Number of missed enzymatic cleavages.");
            }
            table.AddColumn("Modifications", 120, ColumnType.String,
                "Post-translational modifications contained within the identified peptide sequence.");
            table.AddColumn("Modified sequence", 200, ColumnType.String,
                "Sequence representation including the post-translational modifications (abbreviation of the modification in brackets before the modified AA). The sequence is always surrounded by underscore characters ('_').");
            // Column name is the modification name plus " Probabilities". Fill composes the same
            // string from Tables.ModificationList.
            foreach (string modificationName in modIds.Select(t=>Tables.ModificationList[t].Name))
            {
                table.AddColumn(modificationName + " Probabilities", 200, ColumnType.String,
                    "Sequence representation of the peptide including PTM positioning probabilities ([0..1], where 1 is best match) for '" +
                    modificationName + "'.");
            }
            // A separate loop, so all Probabilities columns come before all Score Diffs columns
            // instead of alternating.
            foreach (var modificationName in modIds.Select(t => Tables.ModificationList[t].Name))
            {
                table.AddColumn(modificationName + " Score Diffs", 200, ColumnType.String);
            }
            // Each variable modification also gets an integer count column named by the bare
            // modification name. Fill writes modPep counts under exactly that name.
            foreach (var id in varModInds)
            {
                table.AddColumn(Tables.ModificationList[id].Name, 45, ColumnType.Int);
            }
            table.AddColumn("Proteins", 100, ColumnType.String,
                "The identifiers of the proteins the identified peptide is associated with.");
            // Name columns exist only when the session reports names. Fill checks the matching
            // flags on CombinedData before writing them.
            if (hasGeneNames)
                table.AddColumn("Gene Names", 80, ColumnType.String, "Names of genes the identified peptide is associated with.");
            if (hasProteinNames)
                table.AddColumn("Protein Names", 80, ColumnType.String, "Descriptions of the proteins the identified peptide is associated with.");
            table.AddColumn("Charge", 70, ColumnType.Int, "The charge state of the precursor ion.");
            table.AddColumn("Fragmentation", 70, ColumnType.Categorical,
                "The type of fragmentation used to create the MS/MS spectrum. CID – Collision Induced Dissociation.\nHCD – High energy Collision induced Dissociation.\nETD – Electron Transfer Dissociation.");
            table.AddColumn("Mass analyzer", 70, ColumnType.Categorical,
                "The mass analyzer used to record the MS/MS spectrum. ITMS – Ion trap.\nFTMS – Fourier transform ICR or orbitrap cell.\nTOF – Time of flight.");
            table.AddColumn("Type", 80, ColumnType.Categorical,
                "The type of precursor ion as identified by MaxQuant. ISO – isotopic cluster.\nPEAK – single peak.\nMULTI – labeling cluster.");
            table.AddColumn("Scan event number", 80, ColumnType.Int);
            table.AddColumn("Isotope index", 70, ColumnType.Int);
            table.AddColumn("m/z", 70, ColumnType.Double, "The mass-over-charge of the precursor ion.");
            table.AddColumn("Mass", 70, ColumnType.Double, "The charge corrected mass of the precursor ion.");
            table.AddColumn("Mass error [ppm]", 70, ColumnType.Double,
                "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence expressed in parts per million.");
            table.AddColumn("Mass error [Da]", 70, ColumnType.Double,
                "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence expressed in atomic mass units.");
            table.AddColumn("Simple mass error [ppm]", 70, ColumnType.Double);
            table.AddColumn("Retention time", 70, ColumnType.Double,
                "The uncalibrated retention time in minutes where the MS/MS spectrum has been acquired.");
            table.AddColumn("PEP", 70, ColumnType.Double,
                "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
            table.AddColumn("Score", 70, ColumnType.Double,
                "Andromeda score for the best associated MS/MS spectrum.");
            table.AddColumn("Delta score", 70, ColumnType.Double,
                "Score difference to the second best identified peptide with a different amino acid sequence.");
            table.AddColumn("Score diff", 70, ColumnType.Double,
                "Score difference to the second best positioning of modifications identified peptide with the same amino acid sequence.");
            table.AddColumn("Localization prob", 70, ColumnType.Double);
            table.AddColumn("Combinatorics", 70, ColumnType.Int, "Number of possible distributions of the modifications over the peptide sequence.");
            // The labeling state column is added only for multiplicity above one. Fill tests the
            // same MaxMultiplicity condition before writing it.
            if (serverSession.MaxMultiplicity > 1)
                table.AddColumn("Labeling State", 70, ColumnType.Categorical,
                    "Labeling state of the precursor isotope pattern used to identify the peptide.");
            
            table.AddColumn("PIF", 70, ColumnType.Double, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Double, "The percentage the parent ion intensity makes up of the total intensity of the whole spectrum.");
            table.AddColumn("Base peak fraction", 70, ColumnType.Double, "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum.");
            table.AddColumn("Precursor Full ScanNumber", 70, ColumnType.Int, "The full scannumber where the precursor ion was selected for fragmentation.");
            table.AddColumn("Precursor Intensity", 70, ColumnType.Double, "The intensity of the precursor ion at the scannumber it was selected.");
            table.AddColumn("Precursor Apex Fraction", 70, ColumnType.Double, "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.");
            table.AddColumn("Precursor Apex Offset", 70, ColumnType.Int, "How many full scans the precursor ion is offset from the peak (apex) position.");
            table.AddColumn("Precursor Apex Offset Time", 70, ColumnType.Double, "How much time the precursor ion is offset from the peak (apex) position.");
            // Column names pair the modification name with a residue, for example "Diagnostic peak
            // X K". The same index i is used in both parallel arrays.
            for (int i = 0; i < diaModInds.Length; i++) {
                string aa = Tables.ModificationList[diaModInds[i]].Name;
                table.AddColumn("Diagnostic peak " + aa + " " + diaAa[i], 70, ColumnType.String);
            }
            table.AddColumn("Matches", 200, ColumnType.String, "The species of the peaks in the fragmentation spectrum after TopN filtering.");
            table.AddColumn("Intensities", 200, ColumnType.StringLong, "The intensities of the peaks in the fragmentation spectrum after TopN filtering.");
            table.AddColumn("Mass Deviations [Da]", 200, ColumnType.StringLong, "The mass deviation of each peak in the fragmentation spectrum in absolute mass units.");
            table.AddColumn("Mass Deviations [ppm]", 200, ColumnType.StringLong, "The mass deviation of each peak in the fragmentation spectrum in parts per million.");
            table.AddColumn("Masses", 200, ColumnType.StringLong, "The masses-over-charge of the peaks in the fragmentation spectrum.");
            table.AddColumn("Number of Matches", 70, ColumnType.Int, "The number of peaks matching to the predicted fragmentation spectrum.");
            table.AddColumn("Intensity coverage", 70, ColumnType.Double, "The fraction of intensity in the MS/MS spectrum that is annotated.");
            table.AddColumn("Peak coverage", 70, ColumnType.Double, "The fraction of peaks in the MS/MS spectrum that are annotated.");
            table.AddColumn("Neutral loss level", 70, ColumnType.Categorical, "How many neutral losses were applied to each fragment in the Andromeda scoring.");
            table.AddColumn("ETD identification type", 70, ColumnType.Categorical, "For ETD spectra several different combinations of ion series are scored. Here the highest scoring combination is indicated");
            table.AddColumn("Reverse", 50, ColumnType.Categorical,
                "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
            table.AddColumn("All scores", 200, ColumnType.String);
            table.AddColumn("All sequences", 200, ColumnType.String);
            table.AddColumn("All modified sequences", 200, ColumnType.String);
            // Reporter columns sit between the raw-data columns and the cross-reference id
            // columns. Whether any are added is decided in the helper.
            AddReporterColumns(mqpar, table);
            table.AddColumn("id", 45, ColumnType.Int,
                "A unique (consecutive) identifier for each row in the msms table, which is used to cross-link the information in this file with the information stored in the other files.");
            table.AddColumn("Protein group IDs", 100, ColumnType.String,
                "The identifier of the protein-group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\nAs a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon.\nAs a protein can be identified by multiple peptides, the same id can be found in different rows.");
            table.AddColumn("Peptide ID", 45, ColumnType.Int,
                "The identifier of the non-redundant peptide sequence.");
            table.AddColumn("Mod. peptide ID", 45, ColumnType.Int,
                "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
            table.AddColumn("Evidence ID", 45, ColumnType.Int,
                "Identifier of the associated evidence stored in the file 'evidence.txt'.");
            // One site-ID column per internal modification name from the session. Fill builds
            // these keys from its Modification objects with the same " site IDs" suffix.
            foreach (string modName in internModNames) {
                table.AddColumn(modName + " site IDs", 45, ColumnType.String,
                    "Identifier of the oxidation summary stored in the file '" + modName + "Sites.txt'.");
            }
        }

        /// <summary>
        /// A negative reporter multiplicity from TableUtilsP means no reporter columns at all.
        /// FillReporters applies the same test so it never writes to absent columns.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table) {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, null);
            if (mult < 0)
                return;
            AddReporterColumns(mult, table);
        }

        /// <summary>
        /// Adds three blocks of mult indexed columns (numbered 0 to mult-1) and then two summary
        /// columns. For example, mult = 4 gives 4 × 3 + 2 = 14 columns, with all corrected
        /// intensities grouped first.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table) {
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity corrected " + i, 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity " + i, 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter mass deviation [mDa] " + i, 70, ColumnType.Double);
            }
            table.AddColumn("Reporter PIF", 70, ColumnType.Double);
            table.AddColumn("Reporter fraction", 70, ColumnType.Double);
        }

        /// <summary>
        /// Flattens every modification's diagnostic-peak sites into two parallel arrays of equal
        /// length, in input order. A modification with two such sites appears twice, once per
        /// residue. Empty input or no diagnostic sites yields two empty arrays.
        /// </summary>
        private static ushort[] GetDiagTypes(IEnumerable<ushort> types, out char[] diagAa) {
            var list = new List<ushort>();
            var list2 = new List<char>();
            foreach (ushort type in types) {
                Modification mod = Tables.ModificationList[type];
                foreach (ModificationSite site in mod.Sites.Where(site => site.HasDiagnosticPeak)) {
                    list.Add(type);
                    list2.Add(site.Aa);
                }
            }
            diagAa = list2.ToArray();
            return list.ToArray();
        }

        /// <summary>
        /// Clears the table and then adds one row per MsmsHit in index order. The "id" value is the
        /// loop index, so ids run consecutively from 0. Modification and label settings are looked
        /// up per row from the parameter group of the hit's raw file, so different raw files can
        /// use different settings within one table.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar) {
            table.Clear();
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;
            string[][] searchFixedModifications = mqpar.GetSearchFixedModifications();
            for (int i = 0; i < combinedData.MsmsHitCount; i++) {
                var row = table.NewRow();
                // Besides the hit, this call returns through out parameters the linked evidence,
                // modification-specific peptide and identified peptide, which supply the
                // cross-link ids and sequence data below.
                MsmsHit ms2Info = combinedData.GetMsmsHitAt(i, out AbstractEvidence ev,
                    out ModificationSpecificPeptide modPep, out IdentifiedPeptide pep);
                GroupParams groupParams = mqpar.GetGroupParamsForFile(ms2Info.RawFileIndex);
                // Per-group variable modifications plus multiplicity modifications, converted to
                // indices. This set decides the count, probability and diagnostic cells for this
                // row.
                ushort[] varMods = Tables.FromStringsToInds(ArrayUtils.Concat(groupParams.variableModifications,groupParams.MultiModifications));
                ushort[] diaTypes = GetDiagTypes(varMods, out var diaAa);
                ushort[] toBeReported = MolUtil.GetInternalModifications(varMods);
                // One dictionary per label state of the group, mapping residue to delta mass. It
                // is indexed below by the hit's multiplet index.
                Dictionary<char, double>[] mods = PrecalcLabelMasses(groupParams.GetLabels());
                Modification[] mms = groupParams.GetInternalModifications();
                // ids is parallel to mms, so ids[k] is the identifier of mms[k] used for the site
                // lookup.
                ushort[] ids = Tables.ToModificationIds(mms);
                int[] pgi = pep.ProteinGroupIds;
                row["id"] = i;
                row["Protein group IDs"] = StringUtils.Concat(";", pgi);
                row["Peptide ID"] = pep.Id;
                row["Mod. peptide ID"] = ev.ModifiedPeptideId;
                // The column key uses the Modification object's string form plus " site IDs", with
                // the site ids joined by ';'.
                for (int k = 0; k < mms.Length; k++) {
                    row[mms[k] + " site IDs"] = StringUtils.Concat(";", ModificationSpecificPeptideTable.GetSiteIds(modPep, k, ids[k], combinedData));
                }
                row["Evidence ID"] = ms2Info.EvidenceId;
                row["Raw file"] = mqpar.GetFileNameWithoutExtension(ev.RawFileIndex);
                row["Scan number"] = ms2Info.ScanNumber;
                row["Scan index"] = ms2Info.Ms2Ind;
                row["Sequence"] = pep.Sequence;
                row["Length"] = pep.Sequence.Length;
                // Mirrors the enzyme branching in CreateColumns. A negative missed-cleavage count
                // for an enzyme is skipped, which leaves that enzyme's cell empty.
                if (combinedData.AllEnzymes.Length > 1) {
                    foreach (var enzyme in combinedData.AllEnzymes) {
                        var name = StringUtils.Concat(";", enzyme.Array);
                        var missedCleavages = pep.GetMissedCleavages(enzyme);
                        if (missedCleavages < 0) continue;
                        row["Missed cleavages (" + name + ")"] = missedCleavages;
                    }
                } else if (combinedData.AllEnzymes.Length > 0) {
                    row["Missed cleavages"] = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                }
                row["Modifications"] = modPep.Counts.ToString();
                row["Modified sequence"] = MsUtil.GetModifiedSequence(pep.Sequence, ms2Info.TrueModifications);
                // Counts come from modPep for every variable modification of this row's group.
                foreach (var modId in varMods) {
                    row[Tables.ModificationList[modId].Name] = modPep.Counts.GetModificationCount(modId);
                }

                // Position probability and score-difference strings are produced per reported
                // modification from the peptide sequence and the hit.
                foreach (var modId in toBeReported) {
                    row[Tables.ModificationList[modId].Name + " Probabilities"] =
                        TableUtilsP.GetProbabilitySequence(pep.Sequence, ms2Info, modId);
                    row[Tables.ModificationList[modId].Name + " Score Diffs"] =
                        TableUtilsP.GetScoreDiffSequence(pep.Sequence, ms2Info, modId);

                }
                row["Proteins"] = StringUtils.Concat(";", PeptideTable.GetProteinIds(pep, combinedData));
                // The joined names pass through StringUtils.Replace with StringUtils.invalidR
                // before being stored.
                if (hasGeneNames)
                    row["Gene Names"] = StringUtils.Replace(StringUtils.Concat(";", PeptideTable.GetGeneNames(pep, combinedData)), StringUtils.invalidR);
                if (hasProteinNames)
                    row["Protein Names"] = StringUtils.Replace(StringUtils.Concat(";", PeptideTable.GetProteinNames(pep, combinedData)), StringUtils.invalidR);
                // A monoisotopic m/z of exactly 0 is treated as unavailable, and the recorded
                // precursor m/z is used instead for the simple mass error.
                double precursorMz = ms2Info.MonoisotopicMz;
                if (precursorMz == 0) {
                    precursorMz = ms2Info.Mz;
                }
                
                // Fixed modifications are selected by the raw file's parameter group index, so the
                // theoretical mass uses that group's fixed modifications.
                var seqMods = searchFixedModifications[mqpar.ParamGroupIndices[ms2Info.RawFileIndex]];
                // Theoretical neutral mass: sequence mass with fixed modifications plus the
                // peptide's modification delta mass. The label mass is added next.
                var massM = AminoAcids.CalcMonoisotopicMass(pep.Sequence, seqMods) + modPep.DeltaMass;
                // The first multiplet index picks the label state, and a negative value means no
                // label mass is added. For example, if the state maps K to 8.0 and the sequence is
                // "AKGKR", massM grows by 16.0.
                int indexR = ms2Info.MultipletIndexArray[0];
                if (indexR >= 0) {
                    massM += CalcLabelDiff(mods[indexR], pep.Sequence);
                }
                int charge = ev.Charge;
                row["Charge"] = charge;
                row["Fragmentation"] = ms2Info.GetFragmentationType().Name;
                row["Mass analyzer"] = ms2Info.GetMassAnalyzer().Name;
                // massMz1 is the theoretical m/z without the label difference and is used only for
                // the multiplet mass error. massMz2 includes the label and is what the "m/z"
                // column shows. For example, massM 1000.0 at charge 2 gives 500.0 plus the proton
                // mass.
                double massMz1 = (AminoAcids.CalcMonoisotopicMass(pep.Sequence, seqMods) + modPep.DeltaMass)/charge + Molecule.massProton;
                double massMz2 = massM / charge + Molecule.massProton;
                row["m/z"] = massMz2.RoundSignificantDigits(8);
                row["Mass"] = massM.RoundSignificantDigits(8);
                // Both values convert an m/z back to a neutral mass. mdInt uses the hit's recorded
                // Mz, while mdPrec uses the monoisotopic value when present. The simple ppm error
                // then compares mdPrec with massM: 1000.002 versus 1000.000 gives 2 ppm.
                double mdInt = (ms2Info.Mz - Molecule.massProton)*charge;
                double mdPrec = (precursorMz - Molecule.massProton) * charge;
                double ppmSim = (mdPrec - massM)/massM*1e6;
                // isoDiff is the rounded neutral-mass difference between the recorded Mz and the
                // evidence's calibrated mass. For example, 1001.01 against 1000.0 rounds to 1. It
                // is written only when the evidence type is not "msms", compared
                // case-insensitively.
                int isoDiff = (int) Math.Round(mdInt - ev.CalibratedMass);
                if (!ev.Type.ToLower().Equals("msms"))
                    row["Isotope index"] = isoDiff;
                row["Simple mass error [ppm]"] = ppmSim.RoundSignificantDigits(8);
                // The choice depends on the evidence kind. For multiplet evidence the error is
                // recomputed from its calibrated mass against the label-free massMz1. Isotope
                // evidence reports its own ppm and Da errors. Any other evidence gets NaN in both
                // columns.
                if (ev is MultipletEvidence multiplet) {
                    double massCalib = multiplet.CalibratedMass;
                    double massCalibMz = massCalib / charge + Molecule.massProton;
                    // For example, a calibrated m/z of 500.001 against a theoretical 500.000 gives
                    // 2 ppm and 0.001 Da, each rounded to 5 significant digits.
                    row["Mass error [ppm]"] = ((massCalibMz - massMz1)/massMz1*1e6).RoundSignificantDigits(5);
                    row["Mass error [Da]"] = (massCalibMz - massMz1).RoundSignificantDigits(5);
                } else if (ev is IsotopeEvidence) {
                    row["Mass error [ppm]"] = ev.GetMassErrorPpm().RoundSignificantDigits(5);
                    row["Mass error [Da]"] = ev.GetMassErrorDa().RoundSignificantDigits(5);
                } else {
                    row["Mass error [ppm]"] = double.NaN;
                    row["Mass error [Da]"] = double.NaN;
                }
                row["Retention time"] = ms2Info.RetentionTime.RoundSignificantDigits(5);
                row["Type"] = ev.Type;
                row["PEP"] = ms2Info.Pep.RoundSignificantDigits(5);
                row.SetDouble("Score", ms2Info.Score, 5);
                row.SetDouble("Delta score", ms2Info.DeltaScore, 5);
                row.SetDouble("Score diff",ms2Info.ScoreDiff, 5);
                row.SetDouble("Localization prob", ms2Info.LocalizationProb, 5);
                row.SetDouble("Combinatorics", ms2Info.Combinatorics, 5);
                // The cell is written only when a state string exists and the multiplicity
                // condition used to create the column holds, so the column is guaranteed to exist.
                string multString = ms2Info.GetMultipletStateString();
                if (multString != null && combinedData.MaxMultiplicity > 1)
                    row["Labeling State"] = multString;
                
                row["PIF"] = ms2Info.IntensityFractionWindow;
                row["Fraction of total spectrum"] = ms2Info.IntensityFractionTotal;
                row["Base peak fraction"] = ms2Info.BasePeakFraction;
                row["Precursor Full ScanNumber"] = ms2Info.PrecursorFullScanNumber;
                row["Precursor Intensity"] = ms2Info.PrecursorIntensity;
                row["Precursor Apex Fraction"] = ms2Info.PrecursorApexFraction;
                row["Precursor Apex Offset"] = ms2Info.PrecursorApexOffset;
                row["Precursor Apex Offset Time"] = ms2Info.PrecursorApexOffsetTime;
                // Only a detected diagnostic peak writes "+", and otherwise the cell stays empty.
                // Each column key is rebuilt from the same parallel-array pair used in
                // CreateColumns.
                for (int k = 0; k < diaTypes.Length; k++) {
                    string aa = Tables.ModificationList[diaTypes[k]].Name;
                    if (ms2Info.HasDiagnosticPeak(diaTypes[k], diaAa[k])) {
                        row["Diagnostic peak " + aa + " " + diaAa[k]] = "+";
                    }
                }
                row["Scan event number"] = ms2Info.ScanEventIndex;
                // Each annotated peak becomes one string. Their count also fills "Number of
                // Matches" below.
                var matchStringArray = PeakAnnotation.ToStrings(ms2Info.Annotation);
                row["Matches"] = StringUtils.Concat(";", matchStringArray);
                // The array is cloned so that rounding to one decimal for output leaves the hit's
                // own intensities unchanged.
                double[] intensities = (double[]) ms2Info.Intensities.Clone();
                for (int n = 0; n < intensities.Length; n++)
                    intensities[n] = intensities[n].RoundDecimals(1);
                row["Intensities"] = StringUtils.Concat(";", intensities);
                row["Mass Deviations [Da]"] = StringUtils.Concat(";", ms2Info.MassDiffs);
                // Per-peak ppm deviations are derived from the absolute deviations and the peak
                // masses by MakePpm.
                row["Mass Deviations [ppm]"] = StringUtils.Concat(";", MakePpm(ms2Info.MassDiffs, ms2Info.Masses));
                row["Masses"] = StringUtils.Concat(";", ms2Info.Masses);
                row["Number of Matches"] = matchStringArray.Length;
                row["Intensity coverage"] = ms2Info.IntensityCoverage;
                row["Peak coverage"] = ms2Info.PeakCoverage;
                row["Neutral loss level"] = GetNeutralLossLevelString(ms2Info.Nloss);
                row["ETD identification type"] = ms2Info.EtdType + "";
                if (pep.Reverse) {
                    row["Reverse"] = "+";
                }
                // Alternative candidates for the spectrum. The array named sequences holds
                // modified forms and feeds "All modified sequences", while modSequences holds
                // plain sequences and feeds "All sequences". Both follow the order of
                // ms2Info.Peptides.
                row["All scores"] = StringUtils.Concat(";", ms2Info.scoresArray);
                string[] sequences = new string[ms2Info.Peptides.Length];
                string[] modSequences = new string[ms2Info.Peptides.Length];
                for (int k = 0; k < sequences.Length; k++) {
                    var seq = ms2Info.Peptides[k].Peptide1.Sequence;
                    sequences[k] = MsUtil.GetModifiedSequence(seq, ms2Info.Peptides[k].Peptide1.Modifications.GetTrueModifications());
                    modSequences[k] = seq;
                }
                row["All sequences"] = StringUtils.Concat(";", modSequences);
                row["All modified sequences"] = StringUtils.Concat(";", sequences);
                // Reporter values are filled last, after which the completed row is appended to
                // the table.
                FillReporters(ms2Info, mqpar, row);
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Uses the same multiplicity test as AddReporterColumns, so reporter cells are written
        /// only when their columns were created.
        /// </summary>
        private static void FillReporters(MsmsHit group, MaxQuantParams mqpar, DataRow2 row) {
            int mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, null);
            if (mult < 0)
                return;
            FillReporterRatios(group, row);
        }

        /// <summary>
        /// A hit without a reporter result leaves all reporter cells empty. The loop length comes
        /// from the corrected intensities, so the uncorrected intensities and deviations must be at
        /// least as long. Deviations are scaled from Da to mDa, for example 0.0021 becomes 2.1.
        /// </summary>
        private static void FillReporterRatios(MsmsHit evidence, DataRow2 row) {
            var reporterResult = evidence.ReporterResult;
            if (reporterResult == null)
                return;
            var ratiosCor = reporterResult.ReporterIntensities;
            var ratios = reporterResult.ReporterIntensitiesNoCorrection;
            var massErrs = reporterResult.ReporterMassDevs;
            for (var index = 0; index < ratiosCor.Length; index++) {
                row.SetDouble("Reporter intensity corrected " + index, ratiosCor[index], 5);
                row.SetDouble("Reporter intensity " + index, ratios[index], 5);
                row.SetDouble("Reporter mass deviation [mDa] " + index, massErrs[index] * 1000, 5);
            }
        }

        /// <summary>
        /// Converts element by element as diff / mass × 1e6, for example 0.01 / 500 gives 20 ppm.
        /// The output length follows massDiffs, and a zero mass yields an infinite or NaN entry.
        /// </summary>
        private static double[] MakePpm(IList<double> massDiffs, IList<double> masses) {
            double[] ppms = new double[massDiffs.Count];
            for (int i = 0; i < ppms.Length; i++)
                ppms[i] = massDiffs[i]/masses[i]*1e6;
            return ppms;
        }

        /// <summary>
        /// Maps 2 to "Once" and 3 to "Twice". Every other value, including 0 and 1, maps to "None".
        /// </summary>
        private static object GetNeutralLossLevelString(int nloss) {
            return nloss == 2 ? "Once" : (nloss == 3 ? "Twice" : "None");
        }

        /// <summary>
        /// The '-' entry, if present, is added once regardless of sequence. Every other residue
        /// adds its delta each time it occurs. For example, with {'-': 1.0, 'K': 8.0}, "KAK" gives
        /// 17.0, and an empty dictionary gives 0.
        /// </summary>
        private static double CalcLabelDiff(IDictionary<char, double> d, IEnumerable<char> sequence) {
            double diff = 0;
            if (d.ContainsKey('-'))
                diff += d['-'];
            foreach (char aa in sequence) {
                if (d.ContainsKey(aa))
                    diff += d[aa];
            }
            return diff;
        }

        /// <summary>
        /// One dictionary per label state, in the order given. The array index therefore matches
        /// the multiplet index used in Fill.
        /// </summary>
        private static Dictionary<char, double>[] PrecalcLabelMasses(IList<string[]> lmods) {
            var mz = new Dictionary<char, double>[lmods.Count];
            for (int i = 0; i < mz.Length; i++) {
                mz[i] = PrecalcLabelMasses(lmods[i]);
            }
            return mz;
        }

        /// <summary>
        /// Each label string is parsed by Modification2, and each of its residues is mapped to that
        /// modification's delta mass. Dictionary.Add throws if two labels in one state name the
        /// same residue.
        /// </summary>
        private static Dictionary<char, double> PrecalcLabelMasses(IEnumerable<string> lmods) {
            var d = new Dictionary<char, double>();
            foreach (var value in lmods) {
                var mod = new Modification2(value);
                for (int i = 0; i < mod.AaCount; i++) {
                    d.Add(mod.GetAaAt(i),mod.DeltaMass);
                }
            }
            return d;
        }
    }
}
