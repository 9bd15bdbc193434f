/*
 * Builds the "Evidence" result table, with one row per peptide evidence. The table can be read in
 * two ways. EvidenceTable is a virtual table that takes its row count and its rows from a server
 * session proxy. The static methods work on an ordinary table instead: CreateColumns lays out the
 * schema and Fill writes the rows from a CombinedData instance. Fill writes every cell by its
 * column name, so each name it uses must match, letter for letter, a name that CreateColumns added
 * under the same condition. The conditions are things such as multiplicity, enzyme count, gene or
 * protein names, TIMS, NeuCode and reporter multiplicity.
 */
using System;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.RunTypes;
using MsLib.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Util;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// Read-only view of the evidence table whose rows live behind a server session proxy. The row
    /// count is fixed when the table is constructed, and each row is fetched on demand.
    /// </summary>
    public class EvidenceTable : VirtualDataTable
    {
        /// <summary>
        /// Session proxy that supplies both the row count and the row contents for this virtual
        /// table.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// Passes the table name "Evidence", an empty description and the row count from the
        /// session to the base class. The count is read once, so rows the session adds later are
        /// not counted.
        /// </summary>
        public EvidenceTable(IServerSessionProxy serverSession)
            : base("Evidence", "", serverSession.GetShotgunEvidenceTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Returns the row at the given index exactly as the session supplies it, with values in
        /// whatever column order the session uses. Nothing is cached here, so every call goes back
        /// to the proxy.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunEvidenceTableRow(row);
        }

        /// <summary>
        /// Adds the evidence columns to the table. Which columns appear depends on the data
        /// provider and the parameters: amino-acid letters, variable modifications, enzymes, gene
        /// and protein names, multiplicity, fractions, experiments, TIMS, NeuCode and reporter
        /// multiplicity. Fill later writes cells by these exact names, so a renamed or newly
        /// conditional column here must be changed the same way in Fill.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, MaxQuantParams mqpar)
        {
            var hasProteinNames = serverSession.HasProteinNames;
            var hasGeneNames = serverSession.HasGeneNames;
            var hasTims = mqpar.HasTims;
            var internalModifications = serverSession.GetInternalModifications();
            var allAas = serverSession.AllAas;
            // Converts the variable-modification names into indices into Tables.ModificationList.
            // Those indices are used below to look up each modification's display name.
            var allVariableModifications = Tables.FromStringsToInds(serverSession.AllVarMods);
            // Subset of the variable modifications returned by MolUtil.GetInternalModifications.
            // Only this subset gets the per-modification "Probabilities" and "Score Diffs"
            // columns.
            var allVarModsCont = MsLib.Util.MolUtil.GetInternalModifications(allVariableModifications);

            table.Description = "The evidence file combines all the information about the identified peptides and normally is the only file required for processing the results. Additional information about the peptides, modifications, proteins, etc. can be found in the other files by unique identifier linkage.";
            table.AddColumn("Sequence", 200, ColumnType.Text, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 45, ColumnType.Numeric, "The length of the sequence stored in the column 'Sequence'.");

            // Adds one count column per letter in AllAas, named like "K Count". Fill builds the
            // same name from the same letters, so the two sets of columns stay aligned.
            foreach (char aa in allAas)
            {
                table.AddColumn(aa + " Count", 45, ColumnType.Numeric, "The number of instances of " + aa + " contained within the sequence. The value for this can reliably be determined in the case of labeling partners based on the distance between the partners. These counts are used to solidify the peptide identification process.");
            }
            table.AddColumn("Modifications", 120, ColumnType.Text, "Post-translational modifications contained within the identified peptide sequence.");
            table.AddColumn("Modified sequence", 200, ColumnType.Text, "Sequence representation including the post-translational modifications (abbreviation of the modification in brackets before the modified AA). The sequence is always surrounded by underscore characters ('_').");
            // Adds one positional probability column for each modification in the subset. Fill
            // writes these only when the evidence has a best MS/MS hit.
            foreach (var mod in allVarModsCont.Select(t => Tables.ModificationList[t].Name))
            {
                table.AddColumn(mod + " Probabilities", 200, ColumnType.Text, "Sequence representation of the peptide including PTM positioning probabilities ([0..1], where 1 is best match) for '" + mod + "'.");
            }
            // Adds one score-difference column for each modification in the same subset, in the
            // same order as the probability columns.
            foreach (var mod in allVarModsCont.Select(t => Tables.ModificationList[t].Name))
            {
                table.AddColumn(mod + " Score Diffs", 200, ColumnType.Text, "Sequence representation for each of the possible PTM positions in each possible configuration, the difference is calculated between the identification score with the PTM added to that position and the best scoring identification where no PTM is added to that position. When this value is negative, it is unlikely that the particular modification is located at this position.");
            }
            // Adds one occurrence-count column for every variable modification, not just the
            // subset. Each column is named by the modification's bare name.
            foreach (var mod in allVariableModifications.Select(t => Tables.ModificationList[t].Name))
            {
                table.AddColumn(mod, 45, ColumnType.Numeric, "The number of occurrences of the modification '" + mod + "'.");
            }
            // With more than one enzyme, there is one missed-cleavage column per enzyme, named
            // after its ";"-joined Array. Fill must build the identical string. With one enzyme or
            // none, a single plain "Missed cleavages" column is added. When there are no enzymes,
            // that column is never written and stays empty.
            if (serverSession.AllEnzymes.Length > 1)
            {
                foreach (var enzyme in serverSession.AllEnzymes)
                {
                    string enzymeString = StringUtils.Concat(";", enzyme.Array);
                    table.AddColumn("Missed cleavages (" + enzymeString + ")", 45, ColumnType.Numeric, "Number of missed enzymatic cleavages.");
                }

            }
            else
                table.AddColumn("Missed cleavages", 45, ColumnType.Numeric, "Number of missed enzymatic cleavages.");
            table.AddColumn("Proteins", 100, ColumnType.Text, "The identifiers of the proteins this particular peptide is associated with.");
            table.AddColumn("Leading proteins", 100, ColumnType.Text, "The identifiers of the proteins in the proteinGroups file, with this protein as best match, this particular peptide is associated with. When multiple matches are found here, the best scoring protein can be found in the 'Leading Razor Protein' column.");
            table.AddColumn("Leading razor protein", 100, ColumnType.Text, "The identifier of the best scoring protein, from the proteinGroups file this, this peptide is associated to.");
            // Gene and protein name columns exist only when the provider reports such names. Fill
            // checks the matching flags before writing them.
            if (hasGeneNames)
                table.AddColumn("Gene names", 80, ColumnType.Text, "Names of genes this peptide is associated with.");
            if (hasProteinNames)
                table.AddColumn("Protein names", 80, ColumnType.Text, "Names of proteins this peptide is associated with.");
            table.AddColumn("Type", 80, ColumnType.Categorical, "The type of the feature. 'MSMS' – for an MS/MS spectrum without an MS1 isotope pattern assigned. " +
                "'ISO-MSMS' – MS1 isotope cluster identified by MS/MS. " +
                "'MULTI-MSMS' – MS1 labeling cluster identified by MS/MS. " +
                "'MULTI-SECPEP' – MS1 labeling cluster identified by MS/MS as second peptide. " +
                "'MULTI-MATCH' – MS1 labeling cluster identified by matching between runs. " +
                "In case of label-free data there is no difference between 'MULTI' and 'ISO'.");
            // The labeling state column is added only for multiplicity above one. Fill writes it
            // under the same condition, and only when the evidence is not a MultipletEvidence.
            if (serverSession.MaxMultiplicity > 1)
                table.AddColumn("Labeling State", 70, ColumnType.Categorical, "Labeling state of the precursor isotope pattern used to identify the peptide.");

            table.AddColumn("Raw file", 120, ColumnType.Categorical, "The name of the RAW-file the mass spectral data was derived from.");
            // Fraction and Experiment columns appear only when the parameters define them. Fill
            // reads both values per raw file through the evidence's RawFileIndex.
            if (mqpar.HasFractions)
                table.AddColumn("Fraction", 60, ColumnType.Numeric, "The fraction in which this peptide was detected.");
            // Adds the single column "Experiment", with no description.
            if (mqpar.HasExperiments)
            {
                foreach (var experiment in new[] { "Experiment" })
                    table.AddColumn(experiment, 35, ColumnType.Categorical);
            }

            table.AddColumn("MS/MS m/z", 70, ColumnType.Decimal, "The m/z used for fragmentation (not necessarily the mono-isotopic m/z).");
            table.AddColumn("Charge", 70, ColumnType.Numeric, "The charge-state of the precursor ion.");
            table.AddColumn("m/z", 70, ColumnType.Decimal, "The recalibrated mass-over-charge value of the precursor ion.");
            table.AddColumn("Mass", 70, ColumnType.Decimal, "The predicted monoisotopic mass of the identified peptide sequence.");
            table.AddColumn("Resolution", 70, ColumnType.Decimal, "The resolution of precursor ion measured in Full Width at Half Maximum (FWHM).");
            table.AddColumn("Uncalibrated - Calibrated m/z [ppm]", 70, ColumnType.Decimal, "The difference between the uncalibrated and recalibrated mass-over-charge value of the precursor ion measured in parts-per-million. This gives an indication of the mass drift in the original data, which was automatically corrected by MaxQuant.");
            table.AddColumn("Uncalibrated - Calibrated m/z [Da]", 70, ColumnType.Decimal, "The difference between the uncalibrated and recalibrated mass-over-charge value of the precursor ion measured in parts-per-million. This gives an indication of the mass drift in the original data, which was automatically corrected by MaxQuant.");
            table.AddColumn("Mass error [ppm]", 70, ColumnType.Decimal, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence in parts per million.");
            table.AddColumn("Mass error [Da]", 70, ColumnType.Decimal, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence in milli-Dalton.");
            table.AddColumn("Uncalibrated mass error [ppm]", 70, ColumnType.Decimal, "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");
            table.AddColumn("Uncalibrated mass error [Da]", 70, ColumnType.Decimal, "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");
            // Adds one "Max intensity m/z" column per label state, numbered from 0, for
            // multiplicity 1 to 3. For any other multiplicity this switch adds no such column, and
            // Fill's matching switch writes none.
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 3:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 2", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
            }
            table.AddColumn("Retention time", 70, ColumnType.Decimal, "The uncalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Retention length", 70, ColumnType.Decimal, "The total retention time length of the peak (last timepoint – first timepoint).");
            table.AddColumn("Calibrated retention time", 70, ColumnType.Decimal, "The recalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Calibrated retention time start", 70, ColumnType.Decimal, "The recalibrated retention start in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Calibrated retention time finish", 70, ColumnType.Decimal, "The recalibrated retention finish in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Retention time calibration", 70, ColumnType.Decimal, "The difference in minutes between the uncalibrated and recalibrated retention time. This gives an indication of the retention time drift in the original data, which was automatically corrected by MaxQuant.\n\nNote: This column can contain missing values (NaN).");

            // ion mobility
            if (hasTims)
            {
                // These two columns exist only when TIMS is enabled. Fill fills them only for
                // TimsMultipletMsmsEvidence rows, so other rows leave them empty.
                table.AddColumn("Ion mobility index", 70, ColumnType.Decimal, "The center ion mobility index of the peak.");
                table.AddColumn("Ion mobility length", 70, ColumnType.Decimal, "The total length of the peak in ion mobility direction. (last index - first index + 1)");
            }

            table.AddColumn("Match time difference", 70, ColumnType.Decimal, "When the option ‘match between runs’ is used in MaxQuant, this value indicates the time difference between the feature from the raw file it was taken from and the feature from the raw file it was matched to.");
            table.AddColumn("Match m/z difference", 70, ColumnType.Decimal, "When the option ‘match between runs’ is used in MaxQuant, this value indicates the m/z difference between the feature from the raw file it was taken from and the feature from the raw file it was matched to.");
            table.AddColumn("Match q-value", 70, ColumnType.Decimal, "This is the q-value for features that have been identified by 'matching between runs'.");
            table.AddColumn("Match score", 70, ColumnType.Decimal, "The andromeda score of the MS/MS identification that is the source of this identification by 'matching between runs'.");
            table.AddColumn("Number of data points", 70, ColumnType.Numeric, "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Numeric, "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Numeric, "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("PIF", 70, ColumnType.Decimal, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Decimal, "The percentage the ion intensity makes up of the total intensity of the whole spectrum.");
            table.AddColumn("Base peak fraction", 70, ColumnType.Decimal, "The percentage the parent ion intensity in comparison to the highest peak in the MS spectrum.");
            table.AddColumn("PEP", 70, ColumnType.Decimal, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");

            table.AddColumn("MS/MS count", 50, ColumnType.Numeric, "The number of sequencing events for this sequence, which matches the number of identifiers stored in the column ‘MS/MS IDs’.");
            table.AddColumn("MS/MS scan number", 50, ColumnType.Numeric, "The RAW-file derived scan number of the MS/MS with the highest peptide identification score (the highest score is stored in the column 'Score').");
            table.AddColumn("Score", 70, ColumnType.Decimal, "Andromeda score for the best associated MS/MS spectrum.");
            table.AddColumn("Delta score", 70, ColumnType.Decimal, "Score difference to the second best identified peptide.");
            table.AddColumn("Combinatorics", 70, ColumnType.Numeric, "Number of possible distributions of the modifications over the peptide sequence.");
            // Ratio columns appear only for multiplicity 2 (H/L) or 3 (M/L, H/L, H/M). Each has a
            // normalized and a shift companion. Multiplicity 1 gets no ratio columns.
            switch (serverSession.MaxMultiplicity)
            {
                case 2:
                    table.AddColumn("Ratio H/L", 70, ColumnType.Decimal, "The ratio between two heavy and light label partners.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Decimal, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
                    table.AddColumn("Ratio H/L shift", 70, ColumnType.Numeric);
                    break;
                case 3:
                    table.AddColumn("Ratio M/L", 70, ColumnType.Decimal, "The ratio between two medium and light label partners.");
                    table.AddColumn("Ratio M/L normalized", 70, ColumnType.Decimal, "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
                    table.AddColumn("Ratio M/L shift", 70, ColumnType.Numeric);
                    table.AddColumn("Ratio H/L", 70, ColumnType.Decimal, "The ratio between two heavy and light label partners.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Decimal, "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
                    table.AddColumn("Ratio H/L shift", 70, ColumnType.Numeric);
                    table.AddColumn("Ratio H/M", 70, ColumnType.Decimal, "The ratio between two heavy and medium label partners.");
                    table.AddColumn("Ratio H/M normalized", 70, ColumnType.Decimal, "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
                    table.AddColumn("Ratio H/M shift", 70, ColumnType.Numeric);
                    break;
            }

            // One total "Intensity" column is always added for multiplicity 1 to 3. For labeled
            // runs it is followed by one column per label: L and H for 2; L, M and H for 3.
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensity", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Intensity", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
                    break;
                case 3:
                    table.AddColumn("Intensity", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
                    table.AddColumn("Intensity M", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Decimal, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
                    break;
            }
            // NeuCode columns are named from the NeuCode group's label list. FillNeucodeColumns
            // must produce the same "Neucode " + name strings.
            if (mqpar.HasNeuCode)
                AddNeucodeColumns(mqpar, table);

            // Adds reporter columns only when the reporter multiplicity is not negative (see
            // AddReporterColumns).
            AddReporterColumns(mqpar, table);
            table.AddColumn("Reverse", 50, ColumnType.Categorical, "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
            table.AddColumn("Potential contaminant", 50, ColumnType.Categorical, "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");
            // Fill sets "id" to the zero-based loop index over CombinedData's evidence list.
            table.AddColumn("id", 45, ColumnType.Numeric, "A unique (consecutive) identifier for each row in the evidence table, which is used to cross-link the information in this file with the information stored in the other files.");
            table.AddColumn("Protein group IDs", 100, ColumnType.Text, "The identifier of the protein-group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'. As a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon. As a protein can be identified by multiple peptides, the same id can be found in different rows.");
            table.AddColumn("Peptide ID", 45, ColumnType.Numeric, "The identifier of the non-redundant peptide sequence.");
            table.AddColumn("Mod. peptide ID", 45, ColumnType.Numeric, "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
            table.AddColumn("MS/MS IDs", 45, ColumnType.Text, "Identifier(s) of the associated MS/MS summary(s) stored in the file 'msms.txt'.");
            table.AddColumn("Best MS/MS", 45, ColumnType.Text, "Identifier(s) of the best MS/MS associated spectrum stored in the file 'msms.txt'.");
            table.AddColumn("AIF MS/MS IDs", 45, ColumnType.Text, "Identifier(s) of the associated All Ion Fragmentation MS/MS summary(s) stored in the file 'aifMsms.txt'.");
            // Adds one site-ID column per internal modification. Fill writes them in the same
            // order, using the parallel array of modification IDs.
            foreach (var modification in internalModifications)
                table.AddColumn(modification + " site IDs", 45, ColumnType.Text, "Identifier(s) of the modification summary stored in the file '" + modification + "Sites.txt'.");
        }

        /// <summary>
        /// Adds one decimal column per consecutive NeuCode label of the group returned by
        /// GetNeucodeGroup, with no descriptions.
        /// </summary>
        private static void AddNeucodeColumns(MaxQuantParams mqpar, ITable table)
        {
            var gp = mqpar.GetNeucodeGroup();
            var names = gp.GetNeucodeLabelsConsecutive();
            foreach (var name in names)
            {
                table.AddColumn("Neucode " + name, 70, ColumnType.Decimal);
            }
        }

        /// <summary>
        /// Asks TableUtilsP for the maximum reporter multiplicity with no experiment (null). A
        /// negative result means no reporter columns are added at all. FillReporters uses the same
        /// check, so reporter cells are only written when these columns exist.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table)
        {
            var mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, null);
            if (mult < 0)
                return;
            AddReporterColumns(mult, table);
        }

        /// <summary>
        /// Adds three blocks of mult columns, indexed 0 to mult-1: corrected intensities, raw
        /// intensities, then counts. Two summary columns follow. With mult 0 only the two summary
        /// columns are added. For example, mult 2 gives "Reporter intensity corrected 0", "Reporter
        /// intensity corrected 1", "Reporter intensity 0", and so on.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + i, 70, ColumnType.Decimal);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i, 70, ColumnType.Decimal);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Numeric);
            }
            table.AddColumn("Reporter PIF", 70, ColumnType.Decimal);
            table.AddColumn("Reporter fraction", 70, ColumnType.Decimal);
        }

        /// <summary>
        /// Clears the table, then adds one row for each evidence index from 0 to EvidenceCount-1.
        /// Each row is filled from that evidence, its modification-specific peptide, its identified
        /// peptide and the parameters of its raw file. Cells left unwritten stay empty. The table
        /// must already have the columns from CreateColumns with the same flags, because every
        /// value is written by name.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            // Clearing first means a second call replaces the rows instead of appending to them.
            table.Clear();
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;
            var hasTims = mqpar.HasTims;
            // These values mirror those in CreateColumns, derived the same way, so the column
            // names built here match the ones added there.
            var allVariableModifications = Tables.FromStringsToInds(combinedData.AllVarMods);
            var allVarModsCont = MsLib.Util.MolUtil.GetInternalModifications(allVariableModifications);
            var allAas = combinedData.AllAas;
            var internalModifications = combinedData.GetInternalModifications();
            // internalModificationIds is taken as parallel to internalModifications: entry j pairs
            // with name j in the site-ID loop.
            var internalModificationIds = Tables.ToModificationIds(internalModifications);
            // Fixed modifications per parameter group. The mass calculation picks an entry through
            // the raw file's parameter-group index.
            var searchFixedModifications = mqpar.GetSearchFixedModifications();
            for (int i = 0; i < combinedData.EvidenceCount; i++)
            {
                var row = table.NewRow();
                AbstractEvidence evidence;
                ModificationSpecificPeptide modPep;
                IdentifiedPeptide peptide;
                // Gets evidence i together with the modification-specific peptide and the
                // identified peptide it belongs to, through the out parameters.
                evidence = combinedData.GetEvidenceAt(i, out modPep, out peptide);

                // Group parameters of the evidence's raw file. They are used only for the NeuCode
                // cells near the end of the loop.
                GroupParams groupParams = mqpar.GetGroupParamsForFile(evidence.RawFileIndex);

                // Orders this peptide's protein groups by how many peptides each group has, most
                // first. Example: groups with 3, 7 and 5 peptides give ppgc = -3, -7, -5. Sorting
                // that ascending yields positions 1, 2, 0, so the IDs are listed as the 7-, 5- and
                // 3-peptide groups.
                int[] proteinGroupIndices = peptide.ProteinGroupIds;
                int[] ppgc = new int[proteinGroupIndices.Length];
                for (int j = 0; j < proteinGroupIndices.Length; j++)
                {
                    var proteinGroup = combinedData.GetProteinGroupAt(proteinGroupIndices[j]);

                    ppgc[j] = -proteinGroup.PeptideIds.Length;
                }

                int[] o = ArrayUtils.Order(ppgc);
                proteinGroupIndices = ArrayUtils.SubArray(proteinGroupIndices, o);
                // The row id is the position in CombinedData's evidence list, which other tables
                // use to link back to this row.
                row["id"] = i;
                row["Protein group IDs"] = StringUtils.Concat<int>(";", proteinGroupIndices);
                row["Peptide ID"] = peptide.Id;
                row["Mod. peptide ID"] = evidence.ModifiedPeptideId;
                row["MS/MS IDs"] = StringUtils.Concat(";", evidence.MsmsHitIds);

                // For each internal modification, joins the site IDs found for this modified
                // peptide with ";". Index j and its matching ID from the parallel array are passed
                // along.
                for (int j = 0; j < internalModifications.Length; j++)
                {
                    row[internalModifications[j] + " site IDs"] = StringUtils.Concat<int>(";", ModificationSpecificPeptideTable.GetSiteIds(modPep, j, internalModificationIds[j], combinedData));
                }

                var sequence = peptide.Sequence;
                row["Sequence"] = sequence;
                row["Length"] = sequence.Length;
                // Counts each amino-acid letter in the unmodified sequence. Example: "PEPTIDEK"
                // gives 2 for "P Count" and 1 for "K Count".
                foreach (var aa in allAas)
                {
                    row[aa + " Count"] = MsLib.Util.MolUtil.CountAas(sequence, aa);
                }
                row["Modifications"] = modPep.Counts.ToString();
                // Best-scoring MS/MS hit, or null. When it exists, the modified sequence uses the
                // hit's own modifications and the hit's id and m/z fill "Best MS/MS" and "MS/MS
                // m/z".
                var bestPepMsmsHit = evidence.GetBestPepMsmsHit();
                if (bestPepMsmsHit != null)
                {
                    row["Modified sequence"] = MsUtil.GetModifiedSequence(peptide.Sequence, bestPepMsmsHit.TrueModifications);
                    row["Best MS/MS"] = bestPepMsmsHit.Id;
                    row["MS/MS m/z"] = bestPepMsmsHit.Mz;
                }
                else if (evidence is MultipletMatchEvidence)
                {
                    // A match-between-runs evidence without its own MS/MS hit takes the modified
                    // sequence from its VarMods. If VarMods is null, the cell stays empty.
                    var multipletMatchEvidence = (MultipletMatchEvidence)evidence;
                    if (multipletMatchEvidence.VarMods != null)
                    {
                        row["Modified sequence"] = MsUtil.GetModifiedSequence(peptide.Sequence, multipletMatchEvidence.VarMods);
                    }
                }
                // Writes the occurrence count of every variable modification from the modified
                // peptide's counts. A modification that is absent gets whatever
                // GetModificationCount returns for it.
                foreach (var modification in allVariableModifications)
                {
                    row[Tables.ModificationList[modification].Name] = modPep.Counts.GetModificationCount(modification);
                }
                // Makes the same call as bestPepMsmsHit above. Probabilities and score differences
                // are written only when a hit exists.
                var bestPeptideMatch = evidence.GetBestPepMsmsHit();
                if (bestPeptideMatch != null)
                {
                    foreach (var mod in allVarModsCont)
                    {
                        row[Tables.ModificationList[mod].Name + " Probabilities"] = TableUtilsP.GetProbabilitySequence(peptide.Sequence, bestPeptideMatch, mod);
                        row[Tables.ModificationList[mod].Name + " Score Diffs"] = TableUtilsP.GetScoreDiffSequence(peptide.Sequence, bestPeptideMatch, mod);
                    }
                }
                // Fills the protein columns through PeptideTable helpers. List-valued columns are
                // joined with ";".
                row["Type"] = evidence.Type;

                row["Proteins"] = StringUtils.Concat(";", PeptideTable.GetProteinIds(peptide, combinedData));
                row["Leading proteins"] = StringUtils.Concat(";", PeptideTable.GetLeadingProteinIds(peptide, combinedData));
                row["Leading razor protein"] = PeptideTable.GetLeadingRazorProteinId(peptide, combinedData);
                // Name columns pass through StringUtils.Replace with StringUtils.invalidR.
                // Identifier columns are stored without that step.
                if (hasProteinNames)
                    row["Protein names"] = StringUtils.Replace(StringUtils.Concat(";", PeptideTable.GetProteinNames(peptide, combinedData)), StringUtils.invalidR);
                if (hasGeneNames)
                    row["Gene names"] = StringUtils.Replace(StringUtils.Concat(";", PeptideTable.GetGeneNames(peptide, combinedData)), StringUtils.invalidR);
                // The raw file and fraction are looked up through the evidence's RawFileIndex. A
                // fraction equal to short.MaxValue is not written, so that cell stays empty.
                row["Raw file"] = mqpar.GetFileNameWithoutExtension(evidence.RawFileIndex);
                if (mqpar.HasFractions)
                {
                    var fraction = mqpar.Fractions[evidence.RawFileIndex];
                    if (fraction != short.MaxValue)
                        row["Fraction"] = fraction;
                }
                // The experiment name is read per raw file in the same way, and only when the
                // parameters define experiments.
                if (mqpar.HasExperiments)
                {
                    row["Experiment"] = mqpar.Experiments[evidence.RawFileIndex];
                }

                // Charge is reused below to convert every neutral mass into an m/z.
                var c = evidence.Charge;
                row["Charge"] = c;
                // The peptide mass is the monoisotopic mass of the sequence with the fixed
                // modifications the raw file's group was searched with (isobaric labels included),
                // plus the mass shift of the variable modifications on this modified peptide.
                var mass = AminoAcids.CalcMonoisotopicMass(peptide.Sequence, searchFixedModifications[mqpar.ParamGroupIndices[evidence.RawFileIndex]]) + modPep.DeltaMass;
                // Theoretical m/z is the neutral mass divided by the charge, plus one proton mass
                // (about 1.00728). Example: mass 1000.0 at charge 2 gives 500.0 + 1.00728, which
                // is 501.00728. All ppm values below are taken relative to this m/z.
                var mz = mass / c + Molecule.massProton;
                // Rounds to 9 significant digits, so 501.00728 is kept whole while longer values
                // are cut.
                row["m/z"] = NumUtils.RoundSignificantDigits(mz, 9);
                row["Mass"] = NumUtils.RoundSignificantDigits(mass, 9);
                // For each enzyme, a negative missed-cleavage count is skipped and leaves that
                // enzyme's cell empty. The column name is rebuilt exactly as CreateColumns built
                // it.
                if (combinedData.AllEnzymes.Length > 1)
                {
                    foreach (var allEnzyme in combinedData.AllEnzymes)
                    {
                        var missedCleavages = peptide.GetMissedCleavages(allEnzyme);
                        if (missedCleavages < 0)
                            continue;
                        row["Missed cleavages (" + StringUtils.Concat(";", allEnzyme.Array) + ")"] = missedCleavages;
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0)
                {
                    // With exactly one enzyme, only a count of zero or more is written. With no
                    // enzymes this branch is skipped.
                    var missedCleavages = peptide.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (missedCleavages >= 0)
                        row["Missed cleavages"] = missedCleavages;
                }



                // For multiplet evidence, both the uncalibrated and the calibrated mass are turned
                // into m/z with the same charge and proton formula. Each is then compared with the
                // theoretical m/z.
                if (evidence is MultipletEvidence)
                {
                    var multipletEvidence = (MultipletEvidence)evidence;
                    var unMass = multipletEvidence.UncalibratedMass;
                    var unMz = unMass / c + Molecule.massProton;
                    var mass2 = multipletEvidence.CalibratedMass;
                    var mz2 = mass2 / c + Molecule.massProton;
                    // Every ppm difference divides by the theoretical m/z, not the calibrated one.
                    // Example: unMz 500.0010, mz2 500.0005, mz 500.0 gives 0.0005 Da, which is 1
                    // ppm. Values are rounded to 5 significant digits.
                    row["Uncalibrated - Calibrated m/z [ppm]"] = NumUtils.RoundSignificantDigits((unMz - mz2) / mz * 1e6, 5);
                    row["Uncalibrated - Calibrated m/z [Da]"] = NumUtils.RoundSignificantDigits(unMz - mz2, 5);
                    row["Uncalibrated mass error [ppm]"] = NumUtils.RoundSignificantDigits((unMz - mz) / mz * 1e6, 5);
                    row["Uncalibrated mass error [Da]"] = NumUtils.RoundSignificantDigits(unMz - mz, 5);
                    row["Mass error [ppm]"] = NumUtils.RoundSignificantDigits((mz2 - mz) / mz * 1e6, 5);
                    row["Mass error [Da]"] = NumUtils.RoundSignificantDigits(mz2 - mz, 5);
                    row["Resolution"] = multipletEvidence.Resolution;
                    row["Number of data points"] = multipletEvidence.Npoints;
                    row["Number of scans"] = multipletEvidence.Nscans;
                    row["Number of isotopic peaks"] = multipletEvidence.Niso;
                }
                else
                {

                    // Non-multiplet evidence has no uncalibrated mass here. An IsotopeEvidence
                    // still reports its own ppm error, and any other type gets NaN for both error
                    // columns.
                    if (evidence is IsotopeEvidence)
                    {
                        row["Mass error [ppm]"] = NumUtils.RoundSignificantDigits(evidence.GetMassErrorPpm(), 5);
                        // Converts ppm to Da with the theoretical m/z. Example: 2 ppm at m/z 500
                        // gives 2 × 500 / 1e6, which is 0.001 Da.
                        row["Mass error [Da]"] = NumUtils.RoundSignificantDigits(evidence.GetMassErrorPpm() * mz / 1e6, 5);
                    }
                    else
                    {
                        row["Mass error [ppm]"] = double.NaN;
                        row["Mass error [Da]"] = double.NaN;
                    }
                    // Calibration-difference, resolution and uncalibrated-error cells are set to
                    // NaN explicitly instead of being left empty. Data points, scans and isotopic
                    // peaks are not written and stay empty.
                    row["Uncalibrated - Calibrated m/z [ppm]"] = double.NaN;
                    row["Uncalibrated - Calibrated m/z [Da]"] = double.NaN;
                    row["Resolution"] = double.NaN;
                    row["Uncalibrated mass error [ppm]"] = double.NaN;
                    row["Uncalibrated mass error [Da]"] = double.NaN;


                }

                // Writes the highest-peak m/z per label for multiplet evidence. Slots at or past
                // mzs.Length are not written, so a short array leaves those later columns empty.
                if (evidence is MultipletEvidence)
                {
                    var multipletEvidence = (MultipletEvidence)evidence;
                    var mzs = multipletEvidence.HighestPeakMzs;
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 1:
                            row["Max intensity m/z 0"] = mzs[0];
                            break;
                        case 2:
                            row["Max intensity m/z 0"] = mzs[0];
                            if (mzs.Length > 1)
                                row["Max intensity m/z 1"] = mzs[1];
                            break;
                        case 3:
                            row["Max intensity m/z 0"] = mzs[0];
                            if (mzs.Length > 1)
                                row["Max intensity m/z 1"] = mzs[1];
                            if (mzs.Length > 2)
                                row["Max intensity m/z 2"] = mzs[2];
                            break;
                    }
                }
                else
                {
                    // Other evidence types get NaN in every "Max intensity m/z" column that
                    // CreateColumns added for this multiplicity.
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 1:
                            row["Max intensity m/z 0"] = double.NaN;
                            break;
                        case 2:
                            row["Max intensity m/z 0"] = double.NaN;
                            row["Max intensity m/z 1"] = double.NaN;
                            break;
                        case 3:
                            row["Max intensity m/z 0"] = double.NaN;
                            row["Max intensity m/z 1"] = double.NaN;
                            row["Max intensity m/z 2"] = double.NaN;
                            break;
                    }
                }


                // Retention values are rounded to 5 significant digits. The calibrated start and
                // finish are the raw bounds shifted by the calibration offset of the apex.
                row["Retention time"] = NumUtils.RoundSignificantDigits(evidence.RetentionTime, 5);
                row["Retention length"] = NumUtils.RoundSignificantDigits(evidence.RetentionTimeLength, 5);
                // Example: RT 30.0 and calibrated RT 30.4 give diff 0.4. Raw bounds 29.8 and 30.3
                // then become a calibrated start of 30.2 and finish of 30.7.
                var diff = evidence.CalibratedRetentionTime - evidence.RetentionTime;
                row["Retention time calibration"] = NumUtils.RoundSignificantDigits(diff, 5);
                row["Calibrated retention time"] = NumUtils.RoundSignificantDigits(evidence.CalibratedRetentionTime, 5);
                row["Calibrated retention time start"] = NumUtils.RoundSignificantDigits(evidence.RetentionTimeMin + diff, 5);
                row["Calibrated retention time finish"] = NumUtils.RoundSignificantDigits(evidence.RetentionTimeMax + diff, 5);

                // Ion mobility is written only when TIMS is on and the evidence is TIMS multiplet
                // MS/MS evidence. The length counts indices inclusively: 100 to 104 gives 5.
                if (hasTims && evidence is TimsMultipletMsmsEvidence)
                {
                    var tEvidence = (TimsMultipletMsmsEvidence) evidence;
                    row["Ion mobility index"] = tEvidence.ImsInd;
                    row["Ion mobility length"] = tEvidence.ImsIndMax - tEvidence.ImsIndMin + 1;
                }

                // Match columns are written only for match-between-runs evidence. All four values
                // are rounded to 5 significant digits.
                if (evidence is MultipletMatchEvidence)
                {
                    var multipletMatchEvidence = (MultipletMatchEvidence)evidence;
                    row["Match time difference"] = NumUtils.RoundSignificantDigits(multipletMatchEvidence.MatchTimeDifference, 5);
                    row["Match m/z difference"] = NumUtils.RoundSignificantDigits(multipletMatchEvidence.MatchMassDifference, 5);
                    row["Match q-value"] = NumUtils.RoundSignificantDigits(multipletMatchEvidence.Qvalue, 5);
                    row["Match score"] = NumUtils.RoundSignificantDigits(multipletMatchEvidence.MatchedScore, 5);
                }

                // Spectrum fraction columns come from the best hit. The null-conditional falls
                // back to NaN when there is no hit.
                row["PIF"] = bestPeptideMatch?.IntensityFractionWindow ?? double.NaN;
                row["Fraction of total spectrum"] = bestPeptideMatch?.IntensityFractionTotal ?? double.NaN;
                row["Base peak fraction"] = bestPeptideMatch?.BasePeakFraction ?? double.NaN;
                row["PEP"] = NumUtils.RoundSignificantDigits(evidence.GetPep(), 5);
                // The MS/MS count is the number of hits on the evidence. The scan number is
                // written only when a best hit exists.
                row["MS/MS count"] = evidence.MsmsHits.Count;
                if (bestPeptideMatch != null)
                    row["MS/MS scan number"] = bestPeptideMatch.ScanNumber;
                // Score columns go through MaxQuantUtils.SetDouble with 5 significant digits, the
                // same helper used for ratios and intensities.
                MaxQuantUtils.SetDouble(row, "Score", evidence.GetScore(), 5);
                MaxQuantUtils.SetDouble(row, "Delta score", evidence.GetDeltaScore(), 5);
                MaxQuantUtils.SetDouble(row, "Combinatorics", evidence.GetScoreCombinatorics(), 5);
                // Label index 0 is L. Index 1 is H for multiplicity 2 and M for multiplicity 3,
                // and index 2 is H. GetRatio(a, b) fills the "a/b" column, so (2, 1) is H/M.
                if (evidence is MultipletEvidence)
                {
                    var multipletEvidence = (MultipletEvidence)evidence;
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 2:
                            MaxQuantUtils.SetDouble(row, "Ratio H/L", multipletEvidence.GetRatio(1, 0), 5);
                            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", multipletEvidence.GetNormalizedRatio(1, 0), 5);
                            row["Ratio H/L shift"] = multipletEvidence.GetShift(1, 0);
                            break;
                        case 3:
                            MaxQuantUtils.SetDouble(row, "Ratio M/L", multipletEvidence.GetRatio(1, 0), 5);
                            MaxQuantUtils.SetDouble(row, "Ratio M/L normalized", multipletEvidence.GetNormalizedRatio(1, 0), 5);
                            row["Ratio M/L shift"] = multipletEvidence.GetShift(1, 0);
                            MaxQuantUtils.SetDouble(row, "Ratio H/L", multipletEvidence.GetRatio(2, 0), 5);
                            MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", multipletEvidence.GetNormalizedRatio(2, 0), 5);
                            row["Ratio H/L shift"] = multipletEvidence.GetShift(2, 0);
                            MaxQuantUtils.SetDouble(row, "Ratio H/M", multipletEvidence.GetRatio(2, 1), 5);
                            MaxQuantUtils.SetDouble(row, "Ratio H/M normalized", multipletEvidence.GetNormalizedRatio(2, 1), 5);
                            row["Ratio H/M shift"] = multipletEvidence.GetShift(2, 1);
                            break;
                    }
                    // The total intensity is the sum of the per-label intensities. Example: L 2e6
                    // and H 3e6 give an Intensity of 5e6, and the same values also fill the L and
                    // H columns.
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 1:
                            MaxQuantUtils.SetDouble(row, "Intensity", multipletEvidence.GetIntensity(0), 5);
                            break;
                        case 2:
                            MaxQuantUtils.SetDouble(row, "Intensity", multipletEvidence.GetIntensity(0) + multipletEvidence.GetIntensity(1), 5);
                            MaxQuantUtils.SetDouble(row, "Intensity L", multipletEvidence.GetIntensity(0), 5);
                            MaxQuantUtils.SetDouble(row, "Intensity H", multipletEvidence.GetIntensity(1), 5);
                            break;
                        case 3:
                            MaxQuantUtils.SetDouble(row, "Intensity", multipletEvidence.GetIntensity(0) + multipletEvidence.GetIntensity(1) + multipletEvidence.GetIntensity(2), 5);
                            MaxQuantUtils.SetDouble(row, "Intensity L", multipletEvidence.GetIntensity(0), 5);
                            MaxQuantUtils.SetDouble(row, "Intensity M", multipletEvidence.GetIntensity(1), 5);
                            MaxQuantUtils.SetDouble(row, "Intensity H", multipletEvidence.GetIntensity(2), 5);
                            break;
                    }
                }
                // IsotopeMsmsEvidence gets the same ratio and intensity cells, but only when the
                // first entry of its best hit's MultipletIndexArray is not -1. Otherwise those
                // cells stay empty.
                if (evidence is IsotopeMsmsEvidence)
                {
                    var multipletEvidence = (IsotopeMsmsEvidence)evidence;
                    var mat = multipletEvidence.GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (mat != -1)
                    {
                        switch (combinedData.MaxMultiplicity)
                        {
                            case 2:
                                MaxQuantUtils.SetDouble(row, "Ratio H/L", multipletEvidence.GetRatio(1, 0), 5);
                                MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", multipletEvidence.GetNormalizedRatio(1, 0), 5);
                                row["Ratio H/L shift"] = multipletEvidence.GetShift(1, 0);
                                break;
                            case 3:
                                MaxQuantUtils.SetDouble(row, "Ratio M/L", multipletEvidence.GetRatio(1, 0), 5);
                                MaxQuantUtils.SetDouble(row, "Ratio M/L normalized", multipletEvidence.GetNormalizedRatio(1, 0), 5);
                                row["Ratio M/L shift"] = multipletEvidence.GetShift(1, 0);
                                MaxQuantUtils.SetDouble(row, "Ratio H/L", multipletEvidence.GetRatio(2, 0), 5);
                                MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", multipletEvidence.GetNormalizedRatio(2, 0), 5);
                                row["Ratio H/L shift"] = multipletEvidence.GetShift(2, 0);
                                MaxQuantUtils.SetDouble(row, "Ratio H/M", multipletEvidence.GetRatio(2, 1), 5);
                                MaxQuantUtils.SetDouble(row, "Ratio H/M normalized", multipletEvidence.GetNormalizedRatio(2, 1), 5);
                                row["Ratio H/M shift"] = multipletEvidence.GetShift(2, 1);
                                break;
                        }

                        switch (combinedData.MaxMultiplicity)
                        {
                            case 1:
                                MaxQuantUtils.SetDouble(row, "Intensity", multipletEvidence.GetIntensity(0), 5);
                                break;
                            case 2:
                                MaxQuantUtils.SetDouble(row, "Intensity", multipletEvidence.GetIntensity(0) + multipletEvidence.GetIntensity(1), 5);
                                MaxQuantUtils.SetDouble(row, "Intensity L", multipletEvidence.GetIntensity(0), 5);
                                MaxQuantUtils.SetDouble(row, "Intensity H", multipletEvidence.GetIntensity(1), 5);
                                break;
                            case 3:
                                MaxQuantUtils.SetDouble(row, "Intensity", multipletEvidence.GetIntensity(0) + multipletEvidence.GetIntensity(1) + multipletEvidence.GetIntensity(2), 5);
                                MaxQuantUtils.SetDouble(row, "Intensity L", multipletEvidence.GetIntensity(0), 5);
                                MaxQuantUtils.SetDouble(row, "Intensity M", multipletEvidence.GetIntensity(1), 5);
                                MaxQuantUtils.SetDouble(row, "Intensity H", multipletEvidence.GetIntensity(2), 5);
                                break;
                        }
                    }
                }
                // Reporter cells are filled with a null experiment, which matches the null used
                // when the reporter columns were created.
                FillReporters(evidence, mqpar, row, null);
                // NeuCode cells use the group parameters of the evidence's own raw file.
                // FillNeucodeColumns may still skip the row.
                if (mqpar.HasNeuCode)
                    FillNeucodeColumns(evidence, groupParams, row);
                // The labeling state comes from the best hit. It is written only for labeled data
                // (multiplicity above one), a non-null state and evidence that is not a
                // MultipletEvidence.
                if (combinedData.MaxMultiplicity > 1 && bestPepMsmsHit != null)
                {
                    var state = bestPepMsmsHit.GetMultipletStateString();
                    if (state != null)
                    {
                        if (!(evidence is MultipletEvidence))
                            row["Labeling State"] = state;
                    }
                }
                // Reverse and contaminant flags are written as "+" only when true. Otherwise the
                // cell stays empty.
                if (peptide.Reverse)
                    row["Reverse"] = "+";
                if (peptide.Contaminant)
                    row["Potential contaminant"] = "+";
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Resolves the reporter multiplicity and group parameters for the given experiment, which
        /// Fill passes as null. It does nothing when the multiplicity is negative, the same
        /// condition under which no reporter columns were created.
        /// </summary>
        private static void FillReporters(AbstractEvidence evidence, MaxQuantParams mqpar, DataRow2 row, string exp)
        {
            var mult = TableUtilsP.GetMaxReporterMultiplicity(mqpar, exp);
            if (mult < 0)
                return;
            // The group parameters come from TableUtilsP for the experiment, not from the
            // evidence's raw file.
            FillReporters(mult, evidence, TableUtilsP.GetGroupParams(mqpar, exp), row);
        }

        /// <summary>
        /// Writes corrected intensities, raw intensities and counts for reporter channels 0 to
        /// mult-1. The index i maps to the column suffix created by AddReporterColumns.
        /// </summary>
        private static void FillReporters(int mult, AbstractEvidence evidence, GroupParams gp, DataRow2 row)
        {
            double[] reporterIntensitiesCorrected;
            double[] reporterIntensities;
            int[] reporterCounts;
            // The reporter filter settings of the group are passed through: PIF filtering and
            // thresholds, reporter fraction and base-peak ratio. The last argument is true
            // whenever a complementary reporter type other than None is set.
            evidence.GetReporterIntensities(mult, out reporterIntensitiesCorrected, out reporterIntensities, out reporterCounts, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, gp.complementaryReporterType != ComplementaryReporterType.None);
            for (int i = 0; i < mult; i++)
            {
                MaxQuantUtils.SetDouble(row, "Reporter intensity corrected " + i, reporterIntensitiesCorrected[i], 5);
                MaxQuantUtils.SetDouble(row, "Reporter intensity " + i, reporterIntensities[i], 5);
                row["Reporter intensity count " + i] = reporterCounts[i];
            }
        }

        /// <summary>
        /// Writes the NeuCode intensities in the order of the group's consecutive labels. The
        /// intensity at position i goes to the column of label i.
        /// </summary>
        private static void FillNeucodeColumns(AbstractEvidence evidence, GroupParams gp, DataRow2 row)
        {
            // Leaves the row untouched unless this raw file's run type is NeuCode.
            if (!Equals(gp.lcmsRunType, LcmsRunTypes.neuCode))
                return;
            var meviv = evidence as MultipletEvidence;
            // Non-multiplet evidence casts to null here, so it is skipped along with evidence
            // whose NeuCode intensity array is null or empty.
            if (meviv?.neucodeIntensities == null || meviv.neucodeIntensities.Length == 0)
                return;
            var names = gp.GetNeucodeLabelsConsecutive();
            for (int i = 0; i < names.Length; i++)
            {
                var name = names[i];
                // Each intensity is rounded to 5 significant digits and stored under "Neucode "
                // plus the label name, the same name AddNeucodeColumns built.
                MaxQuantUtils.SetDouble(row, "Neucode " + name, meviv.neucodeIntensities[i], 5);
            }

        }
    }
}
