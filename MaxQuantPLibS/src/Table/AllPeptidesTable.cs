/*
 * Builds a table of peptide features for each raw file: every labeling multiplet becomes one row,
 * and so does every isotope cluster that is outside any multiplet but has MS/MS scans.
 * CreateColumns sets the columns from the experiment's maximum label multiplicity and the search
 * options. FillTable walks one run's peak list and hands each feature to
 * FillAllPeptideTableRowMulti or FillAllPeptideTableRowIso. Rows are filled by column name, so
 * every name a fill method writes under a given flag must have been added by CreateColumns under
 * the same flag. AllPeptidesTable itself reads rows that are already built from a server session,
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Dependent;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.MassDiff;
using MsLib.Data.Protein;
using MsLib.Util;
using Utils;
using Utils.Num;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// Read-only table view whose rows come one by one from the server session instead of being
    /// held in memory.
    /// </summary>
    public class AllPeptidesTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents; set once in the constructor.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is read from the session once, here, so rows added to the session later
        /// are not counted by this table.
        /// </summary>
        public AllPeptidesTable(string name, IServerSessionProxy serverSession)
            : base(name, "", serverSession.GetShotgunAllPeptideTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Each call goes back to the session; the returned cells must be in the column order set
        /// up by CreateColumns.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunAllPeptideTableRow(row);
        }

        /// <summary>
        /// Adds every column of the all-peptides table to the given table in display order. Which
        /// columns appear depends on serverSession.MaxMultiplicity (1, 2 or 3; any other value adds
        /// none of the label-dependent columns), on the build type and on the search flags in
        /// mqpar. Gene and protein name columns for the DP and MD blocks appear only when the
        /// session reports such names.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, AminoAcid[] allAas, MaxQuantParams mqpar)
        {
            var hasProteinNames = serverSession.HasProteinNames;
            var hasGeneNames = serverSession.HasGeneNames;
            table.AddColumn("Raw file", 120, ColumnType.String, "Name of the raw file the spectral data was extracted from.");
            // The feature id column exists only in internal builds; both fill methods check the
            // same condition before writing it.
            if (BuildType.versionType == VersionType.Internal)
            {
                table.AddColumn("Feature id", 70, ColumnType.Double, "MS1 feature id (Isotope cluster or multiplet). Can be used to match results with the MatchedFeatureTable");
            }
            table.AddColumn("Type", 120, ColumnType.String, "The type of detection for the peptide. MULTI – A labeling multiplet was detected.\nISO – An isotope pattern was detected.");
            table.AddColumn("Charge", 70, ColumnType.Number, "The charge state of the peptide.");
            table.AddColumn("m/z", 70, ColumnType.Double, "The mass divided by the charge of the charged peptide.");
            table.AddColumn("Mass", 70, ColumnType.Double, "The mass of the neutral peptide ((m/z-proton) * charge).");
            table.AddColumn("Uncalibrated m/z", 70, ColumnType.Double, "m/z before recalibrations have been applied.");
            table.AddColumn("Resolution", 70, ColumnType.Double, "The resolution of the peak detected for the peptide measured in Full Width at Half Maximum (FWHM).");
            table.AddColumn("Number of data points", 70, ColumnType.Number, "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Number, "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Number, "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("PIF", 70, ColumnType.Double, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Mass fractional part", 70, ColumnType.Double, "The values after the radix point (ie value - floor(value)).");
            table.AddColumn("Mass deficit", 70, ColumnType.Double, "Empirically derived deviation measure to the next nearest integer scaled to center around 0. Can be used to visually detect contaminants in a plot setting Mass against this value.\n\nm*a+b – round(m*a+b)\nm: the peptide mass\na: 0.999555\nb: -0.10");
            table.AddColumn("Mass precision [ppm]", 70, ColumnType.Double, "The precision of the mass detection of the peptide in parts-per-million.");
            // One "Max intensity m/z" column per label state, numbered from 0: multiplicity 3
            // gives m/z 0, 1 and 2.
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 3:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 2", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
            }
            table.AddColumn("Retention time", 70, ColumnType.Double, "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("Retention length", 70, ColumnType.Double, "The total retention time width of the peak (last timepoint – first timepoint) in seconds.");
            table.AddColumn("Retention length (FWHM)", 70, ColumnType.Double, "The full width at half maximum value retention time width of the peak in seconds.");
            table.AddColumn("Min scan number", 70, ColumnType.Number, "The first scan number at which the peak was encountered.");
            table.AddColumn("Max scan number", 70, ColumnType.Number, "The last scan number at which the peak was encountered.");
            table.AddColumn("Identified", 50, ColumnType.String, "When marked with '+' this particular MS/MS scan was identified as a peptide; when marked with ‘-‘ no identification was made.");
            table.AddColumn("MS/MS IDs", 50, ColumnType.Number, "Unique identifier linking this identification to the MS/MS scans.");
            table.AddColumn("Sequence", 200, ColumnType.LargeString, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 80, ColumnType.Number, "The length of the sequence stored in the column “Sequence”.");
            table.AddColumn("Modifications", 120, ColumnType.LargeString, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to ‘unmodified’.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Modified sequence", 200, ColumnType.LargeString, "Sequence representation of the peptide including location(s) of modified AAs.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Proteins", 120, ColumnType.LargeString, "Identifiers of proteins this peptide is associated with.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Score", 80, ColumnType.Double, "The score of the identification (higher is better).\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            // Per-residue count columns, one per amino acid in allAas, are added only for labeled
            // experiments. FillAllPeptideTableRowMulti writes "<abbreviation> Count" using the
            // same names, so allAas must be the same list in both places.
            if (serverSession.MaxMultiplicity > 1)
            {
                foreach (AminoAcid aa in allAas)
                {
                    table.AddColumn(aa.Abbreviation + " Count", 70, ColumnType.Number, "The number of instances of " + aa.Abbreviation + " contained within the sequence. The value for this can reliably be determined in the case of label partners, based on the distance between the partners. These counts are used to solidify the peptide identification process.");
                }
            }
            // No ratio columns are added for multiplicity 1. Triplex gets three pairs in the order
            // M/L, H/L, H/M, and the fill code writes its ratio array elements 0, 1 and 2 in that
            // same order.
            switch (serverSession.MaxMultiplicity)
            {
                case 2:
                    table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light multiplet members.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and light multiplet members. The median of the total ratio population was shifted to 1.");
                    break;
                case 3:
                    table.AddColumn("Ratio M/L", 70, ColumnType.Double, "The ratio between two medium and light multiplet members.");
                    table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light multiplet members. The median of the total ratio population was shifted to 1.");

                    table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light multiplet members.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and light multiplet members. The median of the total ratio population was shifted to 1.");

                    table.AddColumn("Ratio H/M", 70, ColumnType.Double, "The ratio between two heavy and medium multiplet members.");
                    table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and medium multiplet members. The median of the total ratio population was shifted to 1.");
                    break;
            }
            // "Intensity" (the label sum) exists at every multiplicity; the per-label L/M/H
            // columns are added only for multiplets.
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Double, $"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
                    break;
                case 3:
                    table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
                    table.AddColumn("Intensity M", 70, ColumnType.Double, $"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Double, $"Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
                    break;
            }
            // For multiplicity 1 the profile column is named "Intensities" without a suffix; the
            // multi-row fill code relies on this when it chooses between "Intensities" and
            // "Intensities L".
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensities", 70, ColumnType.LargeString, "Elution profile.");
                    break;
                case 2:
                    table.AddColumn("Intensities L", 70, ColumnType.LargeString, "Elution profile of the light peptide.");
                    table.AddColumn("Intensities H", 70, ColumnType.LargeString, "Elution profile of the heavy peptide.");
                    break;
                case 3:
                    table.AddColumn("Intensities L", 70, ColumnType.LargeString, "Elution profile of the light peptide.");
                    table.AddColumn("Intensities M", 70, ColumnType.LargeString, "Elution profile of the medium peptide.");
                    table.AddColumn("Intensities H", 70, ColumnType.LargeString, "Elution profile of the heavy peptide.");
                    break;
            }
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Isotope pattern", 70, ColumnType.LargeString, "Isotope pattern.");
                    break;
                case 2:
                    table.AddColumn("Isotope pattern L", 70, ColumnType.LargeString, "Isotope pattern of the light peptide.");
                    table.AddColumn("Isotope pattern H", 70, ColumnType.LargeString, "Isotope pattern of the heavy peptide.");
                    break;
                case 3:
                    table.AddColumn("Isotope pattern L", 70, ColumnType.LargeString, "Isotope pattern of the light peptide.");
                    table.AddColumn("Isotope pattern M", 70, ColumnType.LargeString, "Isotope pattern of the medium peptide.");
                    table.AddColumn("Isotope pattern H", 70, ColumnType.LargeString, "Isotope pattern of the heavy peptide.");
                    break;
            }
            table.AddColumn("MS/MS Count", 50, ColumnType.Number, "The number of MS/MS spectra recorded for the peptide.");
            table.AddColumn("MSMS Scan Numbers", 70, ColumnType.LargeString, "The scan numbers where the MS/MS spectra were recorded.");
            // Label states only make sense with more than one label; the multi-row fill writes
            // this column only when the group multiplicity is not 1.
            if (serverSession.MaxMultiplicity > 1)
            {
                table.AddColumn("MSMS label States", 70, ColumnType.LargeString, "The label partner detected for the peptide. The value 0 is always the light partner. In the case of double label labeling 1 is the heavy partner. In the case of triple label labeling 1 is the medium and 2 the heavy partner.");
            }
            table.AddColumn("MSMS Isotope Indices", 70, ColumnType.LargeString, "Indices of the isotopic peaks that the MS/MS spectra reside on. A value of 0 corresponds to the monoisotopic peak.");
            // Dependent-peptide columns. The ratio and occupancy columns inside this block again
            // follow MaxMultiplicity, and the fill methods write them only when the base scan is
            // in the current file.
            if (mqpar.dependentPeptides)
            {
                table.AddColumn("DP Mass Difference", 70, ColumnType.Double, "Dependent peptide search: Mass Difference");
                table.AddColumn("DP Time Difference", 70, ColumnType.Double, "Dependent peptide search: Time Difference");
                table.AddColumn("DP Score", 70, ColumnType.Double, "Dependent peptide search: Score");
                table.AddColumn("DP PEP", 70, ColumnType.Double, "Dependent peptide search: PEP");
                table.AddColumn("DP Positional Probability", 70, ColumnType.Double, "Dependent peptide search: Positional Probability");
                table.AddColumn("DP Base Sequence", 70, ColumnType.LargeString, "Dependent peptide search: Base Sequence");
                table.AddColumn("DP Probabilities", 70, ColumnType.LargeString, "Dependent peptide search: Probabilities");
                table.AddColumn("DP AA", 70, ColumnType.String, "Dependent peptide search: AA");
                table.AddColumn("DP Base Raw File", 70, ColumnType.LargeString, "Dependent peptide search: Base Raw File");
                table.AddColumn("DP Base Scan Number", 70, ColumnType.Number, "Dependent peptide search: Base Scan Number");
                table.AddColumn("DP Mod Scan Number", 70, ColumnType.Number, "Dependent peptide search: Mod Scan Number");
                table.AddColumn("DP Decoy", 70, ColumnType.String, "Dependent peptide search: Decoy");
                table.AddColumn("DP Proteins", 100, ColumnType.LargeString, "Dependent peptide search: Proteins");
                table.AddColumn("DP Cluster Index", 70, ColumnType.Number, "Dependent peptide search: Cluster Index");
                table.AddColumn("DP Cluster Mass", 70, ColumnType.Double, "Dependent peptide search: Cluster Mass");
                table.AddColumn("DP Cluster Mass SD", 70, ColumnType.Double, "Dependent peptide search: Cluster Mass SD");
                table.AddColumn("DP Cluster Size Total", 70, ColumnType.Number, "Dependent peptide search: Cluster Size Total");
                table.AddColumn("DP Cluster Size Forward", 70, ColumnType.Number, "Dependent peptide search: Cluster Size Forward");
                table.AddColumn("DP Cluster Size Reverse", 70, ColumnType.Number, "Dependent peptide search: Cluster Size Reverse");
                table.AddColumn("DP Modification", 70, ColumnType.LargeString, "Dependent peptide search: Modification");
                table.AddColumn("DP Peptide Length Difference", 70, ColumnType.Number, "Dependent peptide search: Peptide Length Difference");
                if (hasGeneNames)
                {
                    table.AddColumn("DP Gene Names", 80, ColumnType.LargeString, "Dependent peptide search: Gene Names");
                }
                if (hasProteinNames)
                {
                    table.AddColumn("DP Protein Names", 80, ColumnType.LargeString, "Dependent peptide search: Protein Names");
                }
                // Multiplicity 1 gets only the mod/base intensity ratio; doublets and triplets add
                // base ratios and one occupancy per label.
                switch (serverSession.MaxMultiplicity)
                {
                    case 1:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "Dependent peptide search: Ratio mod/base");
                        break;
                    case 2:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "Dependent peptide search: Ratio mod/base");
                        table.AddColumn("DP Base Ratio H/L", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/L");
                        table.AddColumn("DP Base Ratio H/L Normalized", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/L Normalized");
                        table.AddColumn("DP Occupancy L", 70, ColumnType.Double, "Dependent peptide search: Occupancy L");
                        table.AddColumn("DP Occupancy H", 70, ColumnType.Double, "Dependent peptide search: Occupancy H");
                        break;
                    case 3:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "Dependent peptide search: Ratio mod/base");
                        table.AddColumn("DP Base Ratio M/L", 70, ColumnType.Double, "Dependent peptide search: Base Ratio M/L");
                        table.AddColumn("DP Base Ratio M/L Normalized", 70, ColumnType.Double, "Dependent peptide search: Base Ratio M/L Normalized");
                        table.AddColumn("DP Base Ratio H/L", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/L");
                        table.AddColumn("DP Base Ratio H/L Normalized", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/L Normalized");
                        table.AddColumn("DP Base Ratio H/M", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/M");
                        table.AddColumn("DP Base Ratio H/M Normalized", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/M Normalized");
                        table.AddColumn("DP Occupancy L", 70, ColumnType.Double, "Dependent peptide search: Occupancy L");
                        table.AddColumn("DP Occupancy M", 70, ColumnType.Double, "Dependent peptide search: Occupancy M");
                        table.AddColumn("DP Occupancy H", 70, ColumnType.Double, "Dependent peptide search: Occupancy H");
                        break;
                }
            }
            // Mass-difference search columns have no descriptions; they are filled only for
            // multiplet rows.
            if (mqpar.massDifferenceSearch)
            {
                table.AddColumn("MD modification", 70, ColumnType.LargeString);
                table.AddColumn("MD mass error", 70, ColumnType.Double);
                table.AddColumn("MD time difference", 70, ColumnType.Double);
                table.AddColumn("MD sequence", 70, ColumnType.LargeString);
                table.AddColumn("MD base scan number", 70, ColumnType.Number);
                table.AddColumn("MD proteins", 100, ColumnType.LargeString);
                if (hasGeneNames)
                {
                    table.AddColumn("MD gene names", 80, ColumnType.LargeString);
                }
                if (hasProteinNames)
                {
                    table.AddColumn("MD protein names", 80, ColumnType.LargeString);
                }
            }
            // The two diagnostic lists below are written as ";"-joined strings computed from the
            // centroid and isotope m/z values of the multiplet's peaks.
            if (mqpar.showCentroidMassDifferences)
            {
                table.AddColumn("Centroid mass differences [Da]", 70, ColumnType.List);
                table.AddColumn("Centroid mass differences [ppm]", 70, ColumnType.List);
            }
            if (mqpar.showIsotopeMassDifferences)
            {
                table.AddColumn("Isotope mass differences [Da]", 70, ColumnType.List);
                table.AddColumn("Isotope mass differences [ppm]", 70, ColumnType.List);
            }
        }

        /// <summary>
        /// Adds the rows for one raw file in two passes: first every multiplet, then every isotope
        /// cluster that belongs to no multiplet and has at least one MS/MS scan. Each pass opens
        /// its own Run for rawFile and deep-disposes it at the end. isRecalibrated and allAas are
        /// taken before the first pass and reused in the second.
        /// </summary>
        internal static void FillTable(IDataTable table, string rawFile, bool reQuantify, CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar, GroupParams param, int fileIndex)
        {
            Run run = new Run(rawFile);
            RunLayer position = run.GetPosLayer();
            PeakListLayer peakList = position.PeakListLayer;
            AminoAcid[] allAas = param.GetAllAas();
            DependentIdentifications dpi = position.MultiDpi;
            MassDiffIdentifications mdi = position.MassDiffIdentifications;
            bool isRecalibrated = peakList.IsRecalibrated;
            ReQuantResult reQuantResult = position.ReQuantResult;
            // Multiplet pass: one row per multiplet index, with dependent-peptide and
            // mass-difference data taken from this run's multiplet-level identifications.
            for (int i = 0; i < peakList.MultipletCount; i++)
            {
                DataRow2 row = table.NewRow();
                FillAllPeptideTableRowMulti(i, row, peakList, param, position, dpi, mdi, combinedData, isRecalibrated, allAas, reQuantResult, reQuantify, proteinSet, mqpar, fileIndex);
                table.AddRow(row);
            }
            // The first run is released before the second pass, which takes a new position layer,
            // peak list and requant result from a newly built Run and uses the isotope-level
            // dependent identifications (IsoDpi) in place of MultiDpi.
            run.DeepDispose();
            run = new Run(rawFile);
            position = run.GetPosLayer();
            peakList = position.PeakListLayer;
            reQuantResult = position.ReQuantResult;
            var isotopeDpi = position.IsoDpi;
            // Isotope pass: each cluster index i is a candidate for a lone "ISO" row.
            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                var ic = peakList.GetIsotopeCluster(i);
                // A non-negative MultipletIndex means the cluster is already reported as part of a
                // multiplet row, so it would be counted twice.
                if (ic.MultipletIndex >= 0)
                {
                    continue;
                }
                var msmsIds = peakList.GetMsmsIdsForIsotopeCluster(i);
                // Clusters without MS/MS scans are left out, so ISO rows exist only for features
                // that were fragmented.
                if (msmsIds.Count > 0)
                {
                    var row = table.NewRow();
                    FillAllPeptideTableRowIso(i, row, peakList, param, position, reQuantResult, reQuantify, isotopeDpi, combinedData, isRecalibrated, proteinSet, mqpar, fileIndex);
                    table.AddRow(row);
                }
            }
            run.DeepDispose();
        }

        /// <summary>
        /// Fills one "ISO" row for isotope cluster i. Multiplet-only values (resolution, FWHM
        /// length, highest-peak m/z) are set to NaN. Ratios and per-label intensities come from the
        /// requant result, and only when requantification is on and covers this cluster.
        /// Dependent-peptide occupancy follows the useNormRatiosForOccupancy setting.
        /// </summary>
        private static void FillAllPeptideTableRowIso(int i, DataRow2 row, PeakListLayer peakList, GroupParams param, RunLayer run, ReQuantResult reQuantResult, bool reQuantify, DependentIdentifications dpi, CombinedData cdata, bool isRecal, ProteinSet proteinSet, MaxQuantParams mqpar, int fileIndex)
        {
            var useNormRatiosForOccupancy = mqpar.useNormRatiosForOccupancy;
            var hasGeneNames = cdata.HasGeneNames;
            var hasProteinNames = cdata.HasProteinNames;
            IsotopeCluster ic = peakList.GetIsotopeCluster(i);
            // Mass estimate from this single cluster, starting at its isotope pattern start; the
            // out values give the point, scan and isotope counts for the row.
            var mass2 = peakList.GetMassEstimate(new[] { i }, new[] { ic.IsotopePatternStart }, new double[1], out int npoints, out int nscans, out int niso);
            byte multiplicity = param.multiplicity;
            int charge = ic.Charge;
            // m/z from neutral mass: mass / charge plus one proton mass. For a mass of 1000 Da at
            // charge 2 this gives 500 plus about 1.007, roughly 501.007.
            double mz = (mass2 / charge) + Molecule.massProton;
            row["Raw file"] = run.RawFileName;
            if (BuildType.versionType == VersionType.Internal)
            {
                row["Feature id"] = i;
            }
            row["Type"] = "ISO";
            row["Mass"] = NumUtils.RoundSignificantDigits(mass2, 8);
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass2);
            row["Number of data points"] = npoints;
            row["Number of scans"] = nscans;
            row["Number of isotopic peaks"] = niso;
            // An isotope cluster carries no resolution or FWHM width here, so these cells get NaN
            // instead of being left empty.
            row["Resolution"] = double.NaN;
            row["Mass fractional part"] = NumUtil.RoundDecimals(mass2 - Math.Floor(mass2), 6);
            row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);
            // The mass precision is written only for recalibrated peak lists. It is the mass error
            // in ppm: an error of 0.0005 Da at 1000 Da gives 0.5 ppm, rounded to 6 decimals.
            double take = ic.GetMassError(peakList.MassErrorNormalization, mass2);
            if (isRecal)
            {
                row["Mass precision [ppm]"] = NumUtil.RoundDecimals(take / mass2 * 1e6, 6);
            }
            // All max-intensity columns that exist for this experiment are set to NaN, because a
            // lone cluster has no per-label highest peak.
            switch (cdata.MaxMultiplicity)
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
            row["Charge"] = charge;
            row["Retention time"] = NumUtil.RoundDecimals(ic.RetentionTime, 3);
            // Retention times are in minutes, while the length column is in seconds: 0.25 min
            // becomes 15 s.
            row["Retention length"] = NumUtil.RoundDecimals(ic.RetentionTimeLength * 60, 3);
            row["Retention length (FWHM)"] = double.NaN;
            // The MS1 index found from the retention time bounds may fall outside the scan number
            // array; in that case the min or max scan cell stays unset.
            int minScanNumberIndex = run.RawFileLayer.GetMs1IndexFromRt(ic.RetentionTimeMin);
            int maxScanNumberIndex = run.RawFileLayer.GetMs1IndexFromRt(ic.RetentionTimeMax);
            int[] ms1ScanNumbers = run.RawFileLayer.Ms1ScanNumbers;
            if (minScanNumberIndex >= 0 && minScanNumberIndex < ms1ScanNumbers.Length)
            {
                row["Min scan number"] = ms1ScanNumbers[minScanNumberIndex];
            }
            if (maxScanNumberIndex >= 0 && maxScanNumberIndex < ms1ScanNumbers.Length)
            {
                row["Max scan number"] = ms1ScanNumbers[maxScanNumberIndex];
            }
            // For unlabeled groups the cluster's own intensity is the whole "Intensity" value.
            if (multiplicity == 1)
            {
                double intensity = peakList.GetIsotopeCluster(i).Intensity;
                MaxQuantUtils.SetDouble(row, "Intensity", intensity, 5);
            }
            // Labeled groups get ratios and label intensities only from requantification; without
            // it, or when the cluster is not in the requant result, these cells stay empty.
            if (multiplicity != 1 && reQuantify)
            {
                if (multiplicity == 2)
                {
                    if (reQuantResult.ContainsIsotopeIndex(i))
                    {
                        double ratio = reQuantResult.GetRatios(i)[0];
                        double normRatio = reQuantResult.GetNormalizedRatios(i)[0];
                        double[] ints = reQuantResult.GetIntensities(i);
                        double int0 = ints[0];
                        double int1 = ints[1];
                        MaxQuantUtils.SetDouble(row, "Ratio H/L", ratio, 5);
                        MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", normRatio, 5);
                        MaxQuantUtils.SetDouble(row, "Intensity L", int0, 5);
                        MaxQuantUtils.SetDouble(row, "Intensity H", int1, 5);
                        // The total intensity is the sum of the label intensities, for example
                        // light 2e6 and heavy 1e6 give 3e6.
                        MaxQuantUtils.SetDouble(row, "Intensity", int0 + int1, 5);
                    }
                }
                if (multiplicity == 3)
                {
                    if (reQuantResult.ContainsIsotopeIndex(i))
                    {
                        // Ratios and normalized ratios are read as elements 0, 1 and 2 and written
                        // as M/L, H/L and H/M; the intensities are read as L, M, H in the same
                        // way.
                        double[] ratios = reQuantResult.GetRatios(i);
                        double ratio1 = ratios[0];
                        double ratio2 = ratios[1];
                        double ratio3 = ratios[2];
                        double[] normRatios = reQuantResult.GetNormalizedRatios(i);
                        double normRatio1 = normRatios[0];
                        double normRatio2 = normRatios[1];
                        double normRatio3 = normRatios[2];
                        double[] ints = reQuantResult.GetIntensities(i);
                        double int1 = ints[0];
                        double int2 = ints[1];
                        double int3 = ints[2];
                        MaxQuantUtils.SetDouble(row, "Ratio M/L", ratio1, 5);
                        MaxQuantUtils.SetDouble(row, "Ratio M/L normalized", normRatio1, 5);
                        MaxQuantUtils.SetDouble(row, "Ratio H/L", ratio2, 5);
                        MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", normRatio2, 5);
                        MaxQuantUtils.SetDouble(row, "Ratio H/M", ratio3, 5);
                        MaxQuantUtils.SetDouble(row, "Ratio H/M normalized", normRatio3, 5);
                        MaxQuantUtils.SetDouble(row, "Intensity L", int1, 5);
                        MaxQuantUtils.SetDouble(row, "Intensity M", int2, 5);
                        MaxQuantUtils.SetDouble(row, "Intensity H", int3, 5);
                        MaxQuantUtils.SetDouble(row, "Intensity", int1 + int2 + int3, 5);
                    }
                }
            }
            // Each MS/MS id indexes the peak list's MS2 scan number array; the scan numbers are
            // joined with ";" in the order the ids are listed.
            var ids = peakList.GetMsmsIdsForIsotopeCluster(i);
            if (ids != null && ids.Count > 0)
            {
                var ss = new int[ids.Count];
                var mi = new int[ids.Count];
                for (int j = 0; j < ids.Count; j++)
                {
                    var ms2ScanNumber = peakList.Ms2ScanNumbers[ids[j]];
                    ss[j] = ms2ScanNumber;
                    // Every isotope index entry for this row holds the cluster index i.
                    mi[j] = i;
                }
                row["MS/MS Count"] = ids.Count;
                row["MSMS Scan Numbers"] = StringUtils.Concat(";", ss);
                row["MSMS Isotope Indices"] = StringUtils.Concat(";", mi);
            }
            else
            {
                row["MS/MS Count"] = 0;
            }
            // A dependent-peptide row is looked up by the cluster index; a negative result leaves
            // all DP cells empty.
            if (mqpar.dependentPeptides)
            {
                var dependentPeptideIndex = dpi.GetRowBySilIsoIndex(i);
                if (dependentPeptideIndex >= 0)
                {
                    row["DP Mass Difference"] = NumUtil.RoundDecimals(dpi.GetMassDifference(dependentPeptideIndex), 7);
                    row["DP Time Difference"] = NumUtil.RoundDecimals(dpi.GetTimeDifference(dependentPeptideIndex), 4);
                    row["DP Score"] = NumUtils.RoundSignificantDigits(dpi.GetScore(dependentPeptideIndex), 5);
                    row["DP PEP"] = NumUtils.RoundSignificantDigits(dpi.GetPep(dependentPeptideIndex), 5);
                    string bestBaseSequence = dpi.GetBaseSequence(dependentPeptideIndex);
                    var profile = dpi.GetProfile(dependentPeptideIndex);
                    row["DP Base Sequence"] = bestBaseSequence;
                    var pos = dpi.GetPosition(dependentPeptideIndex);
                    var positions = dpi.GetPositions(dependentPeptideIndex);
                    var aas = new HashSet<string>();
                    // Turns modification positions into site labels: position 0 also adds "nterm"
                    // and the last residue also adds "cterm". For base "PEPTIDEK" with positions
                    // {0, 7} the set holds nterm, P, cterm and K. The HashSet removes duplicates,
                    // and its order is unspecified, so the joined text is not ordered by position.
                    foreach (int position in positions)
                    {
                        if (position == 0) aas.Add("nterm");
                        if (position == bestBaseSequence.Length - 1) aas.Add("cterm");
                        aas.Add("" + bestBaseSequence[position]);
                    }
                    row["DP AA"] = StringUtils.Concat(";", aas.ToArray());
                    // The positional probability is the profile value at the single best position
                    // pos, not at every entry in positions.
                    row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(profile[pos], 7);
                    row["DP Probabilities"] = GetProbabilityString(bestBaseSequence, profile);
                    // The base raw file name comes from the global file list using the base file
                    // index, so that index must be valid for mqpar.FilePaths.
                    row["DP Base Raw File"] = Path.GetFileName(mqpar.FilePaths[dpi.GetBaseFileIndex(dependentPeptideIndex)]);
                    row["DP Base Scan Number"] = dpi.GetBaseScanNumber(dependentPeptideIndex);
                    row["DP Mod Scan Number"] = dpi.GetModScanNumber(dependentPeptideIndex);
                    row["DP Proteins"] = StringUtils.Concat(";", dpi.GetProteinIds(dependentPeptideIndex, proteinSet));
                    if (hasGeneNames)
                    {
                        row["DP Gene Names"] = StringUtils.Concat(";", dpi.GetGeneNames(dependentPeptideIndex, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["DP Protein Names"] = StringUtils.Concat(";", dpi.GetProteinNames(dependentPeptideIndex, proteinSet));
                    }
                    if (dpi.GetDecoy(dependentPeptideIndex))
                    {
                        row["DP Decoy"] = "+";
                    }
                    // The cluster index is written through IntToStringLeadingZeroes with the width
                    // argument 6.
                    row["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(dpi.GetClusterIndex(dependentPeptideIndex), 6);
                    MaxQuantUtils.SetDouble(row, "DP Cluster Mass", dpi.GetClusterMass(dependentPeptideIndex), 8);
                    MaxQuantUtils.SetDouble(row, "DP Cluster Mass SD", dpi.GetClusterMassError(dependentPeptideIndex), 8);
                    // The total cluster size is the forward size plus the reverse size; the two
                    // parts are also written on their own.
                    row["DP Cluster Size Total"] = dpi.GetForwardClusterSize(dependentPeptideIndex) + dpi.GetReverseClusterSize(dependentPeptideIndex);
                    row["DP Cluster Size Forward"] = dpi.GetForwardClusterSize(dependentPeptideIndex);
                    row["DP Cluster Size Reverse"] = dpi.GetReverseClusterSize(dependentPeptideIndex);
                    row["DP Modification"] = dpi.GetModName(dependentPeptideIndex);
                    row["DP Peptide Length Difference"] = dpi.GetPepLengthDifference(dependentPeptideIndex);
                    // GetIntensities looks up scan numbers in this run's peak list, so ratios and
                    // occupancies are computed only when the base scan is from the file being
                    // filled; otherwise those cells stay empty.
                    if (dpi.GetBaseFileIndex(dependentPeptideIndex) == fileIndex)
                    {
                        int baseScanNumber = dpi.GetBaseScanNumber(dependentPeptideIndex);
                        double[] baseRatios, baseNormLogRatios;
                        var baseIntensities = GetIntensities(baseScanNumber, peakList, param, reQuantify, reQuantResult, run, out baseRatios, out baseNormLogRatios);
                        int modScanNumber = dpi.GetModScanNumber(dependentPeptideIndex);
                        double[] modRatios, modNormLogRatios;
                        var modIntensities = GetIntensities(modScanNumber, peakList, param, reQuantify, reQuantResult, run, out modRatios, out modNormLogRatios);
                        switch (param.multiplicity)
                        {
                            case 1:
                                // Unlabeled mod/base ratio is one intensity over another: 500 over
                                // 2000 gives 0.25. A zero base intensity gives Infinity or NaN
                                // under double rules.
                                row["DP Ratio mod/base"] = modIntensities[0] / baseIntensities[0];
                                break;
                            case 2:
                                double currH2L, currNormH2L;
                                // The protein H/L ratio (labels 1 over 0) for the dependent
                                // peptide's proteins is the third input to the doublet occupancy.
                                dpi.GetProteinRatio(cdata, out currH2L, out currNormH2L, 1, 0, dependentPeptideIndex, proteinSet, mqpar);
                                double occupancyH, occupancyL;
                                // useNormRatiosForOccupancy chooses normalized or raw values for
                                // all three inputs together.
                                SiteTable.CalcOccupancyDoublets(
                                    useNormRatiosForOccupancy ? modNormLogRatios[0] : modRatios[0],
                                    useNormRatiosForOccupancy ? baseNormLogRatios[0] : baseRatios[0],
                                    useNormRatiosForOccupancy ? currNormH2L : currH2L,
                                    out occupancyH, out occupancyL);
                                // The mod/base ratio uses summed label intensities: mod [200, 300]
                                // over base [1000, 1500] gives 500 / 2500 = 0.2.
                                row["DP Ratio mod/base"] = (modIntensities[0] + modIntensities[1]) / (baseIntensities[0] + baseIntensities[1]);
                                row["DP Base Ratio H/L"] = baseRatios[0];
                                row["DP Base Ratio H/L Normalized"] = baseNormLogRatios[0];
                                row["DP Occupancy L"] = occupancyL;
                                row["DP Occupancy H"] = occupancyH;
                                break;
                            case 3:
                                // Protein ratios are fetched for label pairs (1,0), (2,0) and
                                // (2,1), so element 0, 1 and 2 line up with the M/L, H/L and H/M
                                // order of the base and mod ratio arrays.
                                double[] currNormRatios = new double[3], currRatios = new double[3];
                                dpi.GetProteinRatio(cdata, out currNormRatios[0], out currRatios[0], 1, 0, dependentPeptideIndex, proteinSet, mqpar);
                                dpi.GetProteinRatio(cdata, out currNormRatios[1], out currRatios[1], 2, 0, dependentPeptideIndex, proteinSet, mqpar);
                                dpi.GetProteinRatio(cdata, out currNormRatios[2], out currRatios[2], 2, 1, dependentPeptideIndex, proteinSet, mqpar);
                                double occupancyMediumMl, occupancyLightMl;
                                // Each pairwise doublet calculation gives occupancies for the two
                                // labels of that pair; the three pairs together give two estimates
                                // per label.
                                SiteTable.CalcOccupancyDoublets(
                                    useNormRatiosForOccupancy ? modNormLogRatios[0] : modRatios[0],
                                    useNormRatiosForOccupancy ? baseNormLogRatios[0] : baseRatios[0],
                                    useNormRatiosForOccupancy ? currRatios[0] : currNormRatios[0],
                                    out occupancyMediumMl, out occupancyLightMl);
                                double occupancyHeavyHl, occupancyLightHl;
                                SiteTable.CalcOccupancyDoublets(
                                    useNormRatiosForOccupancy ? modNormLogRatios[1] : modRatios[1],
                                    useNormRatiosForOccupancy ? baseNormLogRatios[1] : baseRatios[1],
                                    useNormRatiosForOccupancy ? currRatios[1] : currNormRatios[1],
                                    out occupancyHeavyHl, out occupancyLightHl);
                                double occupancyHeavyHm, occupancyMediumHm;
                                SiteTable.CalcOccupancyDoublets(
                                    useNormRatiosForOccupancy ? modNormLogRatios[2] : modRatios[2],
                                    useNormRatiosForOccupancy ? baseNormLogRatios[2] : baseRatios[2],
                                    useNormRatiosForOccupancy ? currRatios[2] : currNormRatios[2],
                                    out occupancyHeavyHm, out occupancyMediumHm);
                                row["DP Ratio mod/base"] = (modIntensities[0] + modIntensities[1] + modIntensities[2]) / (baseIntensities[0] + baseIntensities[1] + baseIntensities[2]);
                                row["DP Base Ratio M/L"] = baseRatios[0];
                                row["DP Base Ratio M/L Normalized"] = baseNormLogRatios[0];
                                row["DP Base Ratio H/L"] = baseRatios[1];
                                row["DP Base Ratio H/L Normalized"] = baseNormLogRatios[1];
                                row["DP Base Ratio H/M"] = baseRatios[2];
                                row["DP Base Ratio H/M Normalized"] = baseNormLogRatios[2];
                                // Each label's occupancy merges its two pairwise estimates through
                                // SiteTable.AvOcc: L from M/L and H/L, M from M/L and H/M, H from
                                // H/L and H/M.
                                row["DP Occupancy L"] = SiteTable.AvOcc(occupancyLightMl, occupancyLightHl);
                                row["DP Occupancy M"] = SiteTable.AvOcc(occupancyMediumMl, occupancyMediumHm);
                                row["DP Occupancy H"] = SiteTable.AvOcc(occupancyHeavyHl, occupancyHeavyHm);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills one "MULTI" row for multiplet i. Mass, ratios, intensities, profiles and isotope
        /// patterns come straight from the multiplet and its isotope clusters. The sequence comes
        /// from the best-scoring identified MS/MS scan linked to the multiplet. Label-specific
        /// cells are chosen by the group multiplicity (param.multiplicity), while column existence
        /// follows the experiment-wide MaxMultiplicity.
        /// </summary>
        private static void FillAllPeptideTableRowMulti(int i, DataRow2 row, PeakListLayer peakList, GroupParams param, RunLayer run, DependentIdentifications dpi, MassDiffIdentifications mdi, CombinedData cdata, bool isRecal, IList<AminoAcid> allAas, ReQuantResult reQuantResult, bool reQuantify, ProteinSet proteinSet, MaxQuantParams mqpar, int fileIndex)
        {
            var hasGeneNames = cdata.HasGeneNames;
            var hasProteinNames = cdata.HasProteinNames;
            Multiplet multiplet = peakList.GetMultiplet(i);
            // The first member cluster represents the multiplet when the parent ion fraction is
            // looked up.
            int icIndex = multiplet.IsotopeClusterIndices[0];
            // Both m/z columns are derived from the multiplet mass: calibrated and uncalibrated,
            // each divided by the charge plus one proton mass.
            var mass = multiplet.MassUnchecked;
            double uncalibratedMass = multiplet.UncalibratedMass;
            var charge = peakList.GetMultipletCharge(i);
            double mz = (mass / charge) + Molecule.massProton;
            double uncalibratedMz = (uncalibratedMass / charge) + Molecule.massProton;
            row["Raw file"] = run.RawFileName;
            if (BuildType.versionType == VersionType.Internal)
            {
                row["Feature id"] = i;
            }
            row["Type"] = "MULTI";
            row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
            row["Number of data points"] = multiplet.Npoints;
            row["Number of scans"] = multiplet.Nscans;
            row["Number of isotopic peaks"] = multiplet.Niso;
            row["Resolution"] = multiplet.Resolution;
            // PIF is written only when the peak list has intensity fractions; the value is indexed
            // by the first member cluster.
            if (peakList.IntensityFractionsMs != null)
            {
                row["PIF"] = peakList.IntensityFractionsMs[icIndex];
            }
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            row["Mass fractional part"] = NumUtil.RoundDecimals(mass - Math.Floor(mass), 6);
            row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);
            row["Uncalibrated m/z"] = NumUtils.RoundSignificantDigits(uncalibratedMz, 8);
            // The multiplet reports its own mass error; it is divided by the mass and scaled by
            // 1e6 to give ppm, as in the ISO rows.
            if (isRecal)
            {
                double take = multiplet.GetMassError(peakList.MassErrorNormalization);
                row["Mass precision [ppm]"] = NumUtil.RoundDecimals(take / mass * 1e6, 6);
            }
            int minScanNumberIndex = run.RawFileLayer.GetMs1IndexFromRt(multiplet.RetentionTimeMin);
            int maxScanNumberIndex = run.RawFileLayer.GetMs1IndexFromRt(multiplet.RetentionTimeMax);
            int[] ms1ScanNumbers = run.RawFileLayer.Ms1ScanNumbers;
            int[] ms2ScanNumbers = run.RawFileLayer.Ms2ScanNumbers;
            if (minScanNumberIndex >= 0 && minScanNumberIndex < ms1ScanNumbers.Length)
            {
                row["Min scan number"] = ms1ScanNumbers[minScanNumberIndex];
            }
            if (maxScanNumberIndex >= 0 && maxScanNumberIndex < ms1ScanNumbers.Length)
            {
                row["Max scan number"] = ms1ScanNumbers[maxScanNumberIndex];
            }
            // Multiplets in a group can have fewer labels than MaxMultiplicity, so the length
            // checks leave the extra m/z columns empty.
            var maxInts = multiplet.HighestPeakMzs;
            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    row["Max intensity m/z 0"] = maxInts[0];
                    break;
                case 2:
                    row["Max intensity m/z 0"] = maxInts[0];
                    if (maxInts.Length > 1) row["Max intensity m/z 1"] = maxInts[1];
                    break;
                case 3:
                    row["Max intensity m/z 0"] = maxInts[0];
                    if (maxInts.Length > 1) row["Max intensity m/z 1"] = maxInts[1];
                    if (maxInts.Length > 2) row["Max intensity m/z 2"] = maxInts[2];
                    break;
            }
            row["Charge"] = charge;
            row["Retention time"] = NumUtil.RoundDecimals(multiplet.RetentionTime, 3);
            row["Retention length"] = NumUtil.RoundDecimals(multiplet.RetentionTimeLength * 60, 3);
            row["Retention length (FWHM)"] = NumUtil.RoundDecimals(multiplet.RetentionTimeFwhm * 60, 3);
            // These defaults stay in place unless the best MS/MS scan is confirmed as identified
            // below.
            var msmsIds = peakList.GetMsmsIdsForMultiplet(i);
            string baseseq = "";
            string combseq = "";
            string modifications = "";
            double score = 0;
            string[] proteinIds = new string[0];
            bool identified = false;
            // bestInd is a position in msmsIds, not a scan number; -1 means no linked scan was
            // identified.
            var bestInd = GetBestInd(msmsIds, run, proteinSet, ms2ScanNumbers);
            int baseScanNumber = -1;
            if (bestInd >= 0)
            {
                baseScanNumber = ms2ScanNumbers[msmsIds[bestInd]];
                // The identification is queried again for the chosen scan to get its sequence,
                // modifications and proteins. An exception leaves identified false, and the row is
                // then written as unidentified.
                try
                {
                    identified = run.IsIdentified(baseScanNumber, out baseseq, out combseq, out modifications, out score, proteinSet, out proteinIds);
                }
                catch (Exception)
                {
                }
            }
            if (identified)
            {
                // The MS/MS id comes from the combined data; when no hit is found it falls back to
                // -1.
                var msmsHit = cdata.GetMsmsHit(mqpar, run.RawFileName, baseScanNumber);
                row["MS/MS IDs"] = msmsHit?.Id ?? -1;
                row["Sequence"] = baseseq;
                row["Length"] = baseseq.Length;
                row["Score"] = score;
                row["Modified sequence"] = combseq;
                row["Modifications"] = modifications;
                row["Proteins"] = StringUtils.Concat(";", proteinIds);
            }
            else
            {
                // Unidentified rows get -1, zero length, NaN score and a single space in the text
                // columns.
                row["MS/MS IDs"] = -1;
                row["Sequence"] = " ";
                row["Length"] = 0;
                row["Score"] = double.NaN;
                row["Modified sequence"] = " ";
                row["Modifications"] = " ";
                row["Proteins"] = " ";
            }
            // Residue counts exist only as columns in labeled experiments; aaCounts must have an
            // entry for every amino acid in allAas, in the same order.
            if (param.multiplicity != 1)
            {
                int[] aaCounts = multiplet.AaCounts;
                for (int j = 0; j < allAas.Count; j++)
                {
                    row[allAas[j].Abbreviation + " Count"] = aaCounts[j];
                }
            }
            // GetRatio(a, b) takes label indices, 0 light, 1 medium or heavy, 2 heavy: a doublet's
            // H/L is (1, 0), and a triplet's H/L is (2, 0).
            switch (param.multiplicity)
            {
                case 2:
                    MaxQuantUtils.SetDouble(row, "Ratio H/L", multiplet.GetRatio(1, 0), 5);
                    MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", multiplet.GetNormalizedRatio(1, 0), 5);
                    break;
                case 3:
                    MaxQuantUtils.SetDouble(row, "Ratio M/L", multiplet.GetRatio(1, 0), 5);
                    MaxQuantUtils.SetDouble(row, "Ratio M/L normalized", multiplet.GetNormalizedRatio(1, 0), 5);
                    MaxQuantUtils.SetDouble(row, "Ratio H/L", multiplet.GetRatio(2, 0), 5);
                    MaxQuantUtils.SetDouble(row, "Ratio H/L normalized", multiplet.GetNormalizedRatio(2, 0), 5);
                    MaxQuantUtils.SetDouble(row, "Ratio H/M", multiplet.GetRatio(2, 1), 5);
                    MaxQuantUtils.SetDouble(row, "Ratio H/M normalized", multiplet.GetNormalizedRatio(2, 1), 5);
                    break;
            }
            // Label intensities are read from the member isotope clusters in label order;
            // "Intensity" is always their sum.
            switch (param.multiplicity)
            {
                case 1:
                    var intensity = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]).Intensity;
                    MaxQuantUtils.SetDouble(row, "Intensity", intensity, 5);
                    break;
                case 2:
                    var intensity0 = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]).Intensity;
                    var intensity1 = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[1]).Intensity;
                    MaxQuantUtils.SetDouble(row, "Intensity L", intensity0, 5);
                    MaxQuantUtils.SetDouble(row, "Intensity H", intensity1, 5);
                    MaxQuantUtils.SetDouble(row, "Intensity", intensity0 + intensity1, 5);
                    break;
                case 3:
                    var intensity00 = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]).Intensity;
                    var intensity11 = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[1]).Intensity;
                    var intensity22 = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[2]).Intensity;
                    MaxQuantUtils.SetDouble(row, "Intensity L", intensity00, 5);
                    MaxQuantUtils.SetDouble(row, "Intensity M", intensity11, 5);
                    MaxQuantUtils.SetDouble(row, "Intensity H", intensity22, 5);
                    MaxQuantUtils.SetDouble(row, "Intensity", intensity00 + intensity11 + intensity22, 5);
                    break;
            }
            var profiles = multiplet.Profiles;
            switch (param.multiplicity)
            {
                case 1:
                    // An unlabeled group in an experiment that also has labeled groups has no
                    // "Intensities" column, so its single profile goes into "Intensities L";
                    // isotope patterns below follow the same rule.
                    if (cdata.MaxMultiplicity == 1)
                    {
                        row["Intensities"] = StringUtils.Concat(";", profiles[0]);
                    }
                    else
                    {
                        row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    }
                    break;
                case 2:
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[1]);
                    break;
                case 3:
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities M"] = StringUtils.Concat(";", profiles[1]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[2]);
                    break;
            }
            var isoPatterns = multiplet.IsotopePatterns;
            switch (param.multiplicity)
            {
                case 1:
                    if (cdata.MaxMultiplicity == 1)
                    {
                        row["Isotope pattern"] = StringUtils.Concat(";", isoPatterns[0]);
                    }
                    else
                    {
                        row["Isotope pattern L"] = StringUtils.Concat(";", isoPatterns[0]);
                    }
                    break;
                case 2:
                    row["Isotope pattern L"] = StringUtils.Concat(";", isoPatterns[0]);
                    row["Isotope pattern H"] = StringUtils.Concat(";", isoPatterns[1]);
                    break;
                case 3:
                    row["Isotope pattern L"] = StringUtils.Concat(";", isoPatterns[0]);
                    row["Isotope pattern M"] = StringUtils.Concat(";", isoPatterns[1]);
                    row["Isotope pattern H"] = StringUtils.Concat(";", isoPatterns[2]);
                    break;
            }
            // Three parallel lists are built, one entry per linked MS/MS scan: scan number, label
            // state and isotope index.
            if (msmsIds != null && msmsIds.Length > 0)
            {
                var ss = new int[msmsIds.Length];
                var si = new int[msmsIds.Length];
                var mi = new int[msmsIds.Length];
                for (int j = 0; j < msmsIds.Length; j++)
                {
                    var ms2ScanNumber = peakList.Ms2ScanNumbers[msmsIds[j]];
                    ss[j] = ms2ScanNumber;
                    // For each scan, element 1 of the multiplet info is written as the label state
                    // and element 2 as the isotope index.
                    var multInf = peakList.GetMultipletInfoForMsmsScanNumber(ms2ScanNumber);
                    si[j] = multInf[1];
                    mi[j] = multInf[2];
                }
                row["MS/MS Count"] = msmsIds.Length;
                row["MSMS Scan Numbers"] = StringUtils.Concat(";", ss);
                if (param.multiplicity != 1)
                {
                    row["MSMS label States"] = StringUtils.Concat(";", si);
                }
                row["MSMS Isotope Indices"] = StringUtils.Concat(";", mi);
            }
            else
            {
                row["MS/MS Count"] = 0;
            }
            // Same dependent-peptide lookup as for ISO rows, but keyed by the multiplet index and
            // read from MultiDpi.
            if (mqpar.dependentPeptides)
            {
                var dependentPeptideIndex = dpi.GetRowBySilIsoIndex(i);
                if (dependentPeptideIndex >= 0)
                {
                    row["DP Mass Difference"] = NumUtil.RoundDecimals(dpi.GetMassDifference(dependentPeptideIndex), 7);
                    row["DP Time Difference"] = NumUtil.RoundDecimals(dpi.GetTimeDifference(dependentPeptideIndex), 4);
                    row["DP Score"] = NumUtils.RoundSignificantDigits(dpi.GetScore(dependentPeptideIndex), 5);
                    row["DP PEP"] = NumUtils.RoundSignificantDigits(dpi.GetPep(dependentPeptideIndex), 5);
                    string bestBaseSequence = dpi.GetBaseSequence(dependentPeptideIndex);
                    var profile = dpi.GetProfile(dependentPeptideIndex);
                    row["DP Base Sequence"] = bestBaseSequence;
                    var pos = dpi.GetPosition(dependentPeptideIndex);
                    var positions = dpi.GetPositions(dependentPeptideIndex);
                    var aas = new HashSet<string>();
                    foreach (int position in positions)
                    {
                        if (position == 0) aas.Add("nterm");
                        if (position == bestBaseSequence.Length - 1) aas.Add("cterm");
                        aas.Add("" + bestBaseSequence[position]);
                    }
                    row["DP AA"] = StringUtils.Concat(";", aas.ToArray());
                    row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(profile[pos], 7);
                    row["DP Probabilities"] = GetProbabilityString(bestBaseSequence, profile);
                    row["DP Base Raw File"] = Path.GetFileName(mqpar.FilePaths[dpi.GetBaseFileIndex(dependentPeptideIndex)]);
                    row["DP Base Scan Number"] = dpi.GetBaseScanNumber(dependentPeptideIndex);
                    row["DP Mod Scan Number"] = dpi.GetModScanNumber(dependentPeptideIndex);
                    row["DP Proteins"] = StringUtils.Concat(";", dpi.GetProteinIds(dependentPeptideIndex, proteinSet));
                    if (hasGeneNames)
                    {
                        row["DP Gene Names"] = StringUtils.Concat(";", dpi.GetGeneNames(dependentPeptideIndex, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["DP Protein Names"] = StringUtils.Concat(";", dpi.GetProteinNames(dependentPeptideIndex, proteinSet));
                    }
                    if (dpi.GetDecoy(dependentPeptideIndex))
                    {
                        row["DP Decoy"] = "+";
                    }
                    row["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(dpi.GetClusterIndex(dependentPeptideIndex), 6);
                    MaxQuantUtils.SetDouble(row, "DP Cluster Mass", dpi.GetClusterMass(dependentPeptideIndex), 8);
                    MaxQuantUtils.SetDouble(row, "DP Cluster Mass SD", dpi.GetClusterMassError(dependentPeptideIndex), 8);
                    row["DP Cluster Size Total"] = dpi.GetForwardClusterSize(dependentPeptideIndex) + dpi.GetReverseClusterSize(dependentPeptideIndex);
                    row["DP Cluster Size Forward"] = dpi.GetForwardClusterSize(dependentPeptideIndex);
                    row["DP Cluster Size Reverse"] = dpi.GetReverseClusterSize(dependentPeptideIndex);
                    row["DP Modification"] = dpi.GetModName(dependentPeptideIndex);
                    row["DP Peptide Length Difference"] = dpi.GetPepLengthDifference(dependentPeptideIndex);
                    // As for ISO rows, ratios and occupancies are computed only when the base scan
                    // is in this file's peak list.
                    if (dpi.GetBaseFileIndex(dependentPeptideIndex) == fileIndex)
                    {
                        int dpBaseScanNumber = dpi.GetBaseScanNumber(dependentPeptideIndex);
                        int modScanNumber = dpi.GetModScanNumber(dependentPeptideIndex);
                        double[] baseRatios, baseNormLogRatios;
                        var baseIntensities = GetIntensities(dpBaseScanNumber, peakList, param, reQuantify, reQuantResult, run, out baseRatios, out baseNormLogRatios);
                        double[] modRatios, modNormLogRatios;
                        var modIntensities = GetIntensities(modScanNumber, peakList, param, reQuantify, reQuantResult, run, out modRatios, out modNormLogRatios);
                        double occupancyH, occupancyL;
                        switch (param.multiplicity)
                        {
                            case 1:
                                row["DP Ratio mod/base"] = modIntensities[0] / baseIntensities[0];
                                break;
                            case 2:
                                double currH2L, currNormH2L;
                                dpi.GetProteinRatio(cdata, out currH2L, out currNormH2L, 1, 0, dependentPeptideIndex, proteinSet, mqpar);
                                // The occupancy here always receives the normalized log ratios and
                                // the normalized protein ratio, whatever useNormRatiosForOccupancy
                                // is set to.
                                SiteTable.CalcOccupancyDoublets(modNormLogRatios[0], baseNormLogRatios[0], currNormH2L, out occupancyH, out occupancyL);
                                row["DP Ratio mod/base"] = (modIntensities[0] + modIntensities[1]) / (baseIntensities[0] + baseIntensities[1]);
                                row["DP Base Ratio H/L"] = baseRatios[0];
                                row["DP Base Ratio H/L Normalized"] = baseNormLogRatios[0];
                                row["DP Occupancy L"] = occupancyL;
                                row["DP Occupancy H"] = occupancyH;
                                break;
                            case 3:
                                double[] currNormRatios = new double[3];
                                double[] currRatios = new double[3];
                                dpi.GetProteinRatio(cdata, out currNormRatios[0], out currRatios[0], 1, 0, dependentPeptideIndex, proteinSet, mqpar);
                                dpi.GetProteinRatio(cdata, out currNormRatios[1], out currRatios[1], 2, 0, dependentPeptideIndex, proteinSet, mqpar);
                                dpi.GetProteinRatio(cdata, out currNormRatios[2], out currRatios[2], 2, 1, dependentPeptideIndex, proteinSet, mqpar);
                                double occupancyMediumMl, occupancyLightMl;
                                // The triplet occupancies use the normalized mod and base ratios
                                // together with the second out value of each GetProteinRatio call.
                                SiteTable.CalcOccupancyDoublets(modNormLogRatios[0], baseNormLogRatios[0], currRatios[0], out occupancyMediumMl, out occupancyLightMl);
                                double occupancyHeavyHl, occupancyLightHl;
                                SiteTable.CalcOccupancyDoublets(modNormLogRatios[1], baseNormLogRatios[1], currRatios[1], out occupancyHeavyHl, out occupancyLightHl);
                                double occupancyHeavyHm, occupancyMediumHm;
                                SiteTable.CalcOccupancyDoublets(modNormLogRatios[2], baseNormLogRatios[2], currRatios[2], out occupancyHeavyHm, out occupancyMediumHm);
                                row["DP Ratio mod/base"] = (modIntensities[0] + modIntensities[1] + modIntensities[2]) / (baseIntensities[0] + baseIntensities[1] + baseIntensities[2]);
                                row["DP Base Ratio M/L"] = baseRatios[0];
                                row["DP Base Ratio M/L Normalized"] = baseNormLogRatios[0];
                                row["DP Base Ratio H/L"] = baseRatios[1];
                                row["DP Base Ratio H/L Normalized"] = baseNormLogRatios[1];
                                row["DP Base Ratio H/M"] = baseRatios[2];
                                row["DP Base Ratio H/M Normalized"] = baseNormLogRatios[2];
                                row["DP Occupancy L"] = SiteTable.AvOcc(occupancyLightMl, occupancyLightHl);
                                row["DP Occupancy M"] = SiteTable.AvOcc(occupancyMediumMl, occupancyMediumHm);
                                row["DP Occupancy H"] = SiteTable.AvOcc(occupancyHeavyHl, occupancyHeavyHm);
                                break;
                        }
                    }
                }
            }
            // Mass-difference results are looked up by the multiplet index; a negative row index
            // leaves the MD cells empty.
            if (mqpar.massDifferenceSearch)
            {
                var massDifferenceIndex = mdi.GetRowByIndex(i);
                if (massDifferenceIndex >= 0)
                {
                    // The stored modification index is resolved to its name through the global
                    // modification list.
                    row["MD modification"] = Tables.ModificationList[mdi.mods[massDifferenceIndex]].Name;
                    row["MD mass error"] = mdi.deltaMass[massDifferenceIndex];
                    row["MD time difference"] = mdi.deltaTs[massDifferenceIndex];
                    row["MD sequence"] = mdi.peptide[massDifferenceIndex].Peptide1.Sequence;
                    row["MD base scan number"] = mdi.baseScanNumber[massDifferenceIndex];
                    row["MD proteins"] = StringUtils.Concat(";", mdi.GetProteinIds(cdata, massDifferenceIndex, proteinSet));
                    if (hasGeneNames)
                    {
                        row["MD gene names"] = StringUtils.Concat(";", mdi.GetGeneNames(cdata, massDifferenceIndex, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["MD protein names"] = StringUtils.Concat(";", mdi.GetProteinNames(cdata, massDifferenceIndex, proteinSet));
                    }
                }
            }
            // For each multiplet, lists the gaps between neighbouring centroid m/z values inside
            // each peak.
            if (mqpar.showCentroidMassDifferences)
            {
                var diffs = GetCentroidMassDifferences(multiplet, peakList, out var ppms);
                row["Centroid mass differences [Da]"] = StringUtils.Concat(";", diffs);
                row["Centroid mass differences [ppm]"] = StringUtils.Concat(";", ppms);
            }
            // For each isotope cluster, lists the gaps between neighbouring monoisotope-corrected
            // m/z estimates.
            if (mqpar.showIsotopeMassDifferences)
            {
                var diffs = GetIsotopeMassDifferences(multiplet, peakList, out var ppms);
                row["Isotope mass differences [Da]"] = StringUtils.Concat(";", diffs);
                row["Isotope mass differences [ppm]"] = StringUtils.Concat(";", ppms);
            }
        }

        /// <summary>
        /// Picks the linked MS/MS scan with the highest identification score and returns its
        /// position in msmsIds, or -1 when the list is empty or nothing is identified. Scores [50,
        /// unidentified, 80] give 2. A strict greater-than keeps the first scan on ties, and the
        /// start value -1 means a score must exceed -1 to count.
        /// </summary>
        private static int GetBestInd(IList<int> msmsIds, RunLayer run, ProteinSet proteinSet, int[] ms2Sn)
        {
            if (msmsIds.Count == 0)
            {
                return -1;
            }
            int bestIndex = -1;
            double bestScore = -1;
            for (int i = 0; i < msmsIds.Count; i++)
            {
                double score;
                bool ident = IsItIdentified(msmsIds[i], run, proteinSet, ms2Sn, out score);
                // Unidentified scans are skipped whatever their score.
                if (ident && score > bestScore)
                {
                    bestIndex = i;
                    bestScore = score;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Maps an MS/MS id to its scan number and asks the run whether that scan is identified;
        /// only the score is kept. An exception from the lookup is caught and reported as not
        /// identified.
        /// </summary>
        private static bool IsItIdentified(int msmsId, RunLayer run, ProteinSet proteinSet, int[] ms2Sn, out double score)
        {
            var ms2ScanNumber = ms2Sn[msmsId];
            score = -1;
            bool ident = false;
            try
            {
                ident = run.IsIdentified(ms2ScanNumber, out var _, out var _, out var _, out score, proteinSet, out var _);
            }
            catch (Exception)
            {
            }
            return ident;
        }

        /// <summary>
        /// For each member cluster of the multiplet, converts its peaks into estimates of the
        /// monoisotopic m/z and reports the differences between neighbouring estimates, in Da and
        /// in ppm. If every estimate were exact, every difference would be zero. A cluster with
        /// fewer than two usable peaks adds nothing.
        /// </summary>
        private static double[] GetIsotopeMassDifferences(Multiplet multiplet, PeakListLayer peakList, out double[] diffsPpm)
        {
            var diffs = new List<double>();
            var ppms = new List<double>();
            for (int i = 0; i < multiplet.IsotopeClusterIndices.Length; i++)
            {
                double[] masses = GetMonoMzs(peakList, multiplet.IsotopeClusterIndices[i], multiplet.IsotopePatternStarts[i]);
                for (var j = 1; j < masses.Length; j++)
                {
                    diffs.Add(masses[j] - masses[j - 1]);
                    // The ppm value is the difference over the mean of the two values: 2e6 * d /
                    // (a + b). For 500.000 and 500.001 this gives 2e6 * 0.001 / 1000.001, about
                    // 2.0 ppm.
                    ppms.Add(2000000 * (masses[j] - masses[j - 1]) / (masses[j] + masses[j - 1]));
                }
            }
            diffsPpm = ppms.ToArray();
            return diffs.ToArray();
        }

        /// <summary>
        /// Returns one estimate of the monoisotopic m/z for each isotope peak of the cluster. The
        /// peak's average centroid m/z is turned into a neutral mass, the average distance from
        /// isotope number j + isotopePatternStart to the monoisotope is subtracted, and the result
        /// is turned back into m/z.
        /// </summary>
        private static double[] GetMonoMzs(PeakListLayer pl, int isotopeClusterIndex, int isotopePatternStart)
        {
            IsotopeCluster ic = pl.GetIsotopeCluster(isotopeClusterIndex);
            List<double> masses = new List<double>();
            int charge = ic.Charge;
            for (int j = 0; j < ic.Count; j++)
            {
                // A negative isotope number means the peak lies before the pattern's monoisotopic
                // position, so no correction is defined and the peak is skipped.
                if (j + isotopePatternStart >= 0)
                {
                    int peakIndex = ic.Members[j];
                    Peak peak = pl.GetPeak(peakIndex);
                    double avgMz = peak.MzCentroidAvg;
                    // Despite its name, monoMz holds the neutral mass of this peak here; it
                    // becomes an m/z again only after the correction.
                    var monoMz = (avgMz - Molecule.massProton) * charge;
                    var medDiff = MolUtil.GetAverageDifferenceToMonoisotope(monoMz, j + isotopePatternStart);
                    masses.Add((monoMz - medDiff) / charge + Molecule.massProton);
                }
            }
            return masses.ToArray();
        }

        /// <summary>
        /// Walks every peak of every member cluster and reports the differences between
        /// neighbouring entries of the peak's MzCentroid array, in Da and in ppm, using the same
        /// mean-based ppm formula as the isotope differences.
        /// </summary>
        private static double[] GetCentroidMassDifferences(Multiplet multiplet, PeakListLayer peakList, out double[] diffsPpm)
        {
            var diffs = new List<double>();
            var ppms = new List<double>();
            foreach (int isotopeClusterIndex in multiplet.IsotopeClusterIndices)
            {
                foreach (int peakIndex in peakList.GetIsotopeCluster(isotopeClusterIndex).Members)
                {
                    Peak peak = peakList.GetPeak(peakIndex);
                    double[] mzs = peak.MzCentroid;
                    for (var j = 1; j < mzs.Length; j++)
                    {
                        diffs.Add(mzs[j] - mzs[j - 1]);
                        ppms.Add(2000000 * (mzs[j] - mzs[j - 1]) / (mzs[j] + mzs[j - 1]));
                    }
                }
            }
            diffsPpm = ppms.ToArray();
            return diffs.ToArray();
        }

        /// <summary>
        /// Writes each residue of the sequence and, after it, its probability in parentheses when
        /// that probability is at least 0.01, rounded to three decimals. "PEK" with [0.005, 0.9876,
        /// 0.0124] gives "PE(0.988)K(0.012)". The profile must have at least as many entries as the
        /// sequence has letters.
        /// </summary>
        public static string GetProbabilityString(string sequence, double[] profile)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < sequence.Length; i++)
            {
                var aa = sequence[i];
                var p = profile[i];
                sb.Append(aa);
                // The number is added with StringBuilder.Append(double), so its decimal separator
                // follows the current culture.
                if (p >= 0.01)
                {
                    sb.Append("(");
                    sb.Append(Math.Round(p * 1000) / 1000);
                    sb.Append(")");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns per-label intensities for the feature holding the given MS/MS scan, together
        /// with its ratios and normalized ratios. It tries, in order, a multiplet holding the scan,
        /// then a lone isotope cluster, then falls back to zero intensities with NaN ratios. The
        /// returned arrays are used by index for the mod/base ratio and for occupancy.
        /// </summary>
        private static double[] GetIntensities(int baseScanNumber, PeakListLayer peakList, GroupParams param, bool reQuantify, ReQuantResult reQuantResult, GenericRunLayer run, out double[] ratios, out double[] normalizedRatios)
        {
            var allAaSingleLetters = AminoAcids.GetSingleLetters(param.GetAllAas());
            var multiplicityInfo = peakList.GetMultipletInfoForMsmsScanNumber(baseScanNumber);
            // A multiplet holding the scan wins: element 0 of the info is the multiplet index, and
            // its stored values are widened to double.
            if (multiplicityInfo != null)
            {
                Multiplet multiplet = peakList.GetMultiplet(multiplicityInfo[0]);
                ratios = Array.ConvertAll(multiplet.Ratios, x => (double) x);
                normalizedRatios = Array.ConvertAll(multiplet.NormalizedRatios, x => (double) x);
                return Array.ConvertAll(multiplet.Intensities, x => (double) x);
            }
            // No multiplet holds the scan, so the scan is looked up as a lone isotope cluster; -1
            // means none, and the code falls through to the default.
            var isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(baseScanNumber);
            if (isotopeIndex != -1)
            {
                var multiplicity = param.multiplicity;
                if (multiplicity == 1)
                {
                    var intensity = peakList.GetIsotopeCluster(isotopeIndex).Intensity;
                    ratios = new double[0];
                    normalizedRatios = new double[0];
                    // Unlabeled: a single intensity and empty ratio arrays; the caller only
                    // divides element 0 in this case.
                    return new double[] { intensity };
                }
                if (multiplicity == 2)
                {
                    // Requantified values are used only when requantification is on and covers
                    // this cluster; they already contain all label intensities and ratios.
                    if (reQuantify && reQuantResult.ContainsIsotopeIndex(isotopeIndex))
                    {
                        double[] intensities = reQuantResult.GetIntensities(isotopeIndex);
                        ratios = reQuantResult.GetRatios(isotopeIndex);
                        normalizedRatios = reQuantResult.GetNormalizedRatios(isotopeIndex);
                        return intensities;
                    }
                    // Otherwise the label state is derived from the scan, and the cluster's
                    // intensity goes into that label's slot; the other slot stays 0. A label index
                    // of 1 with intensity 5e5 gives [0, 5e5]. A negative label index leaves both
                    // slots 0.
                    var labelIndex = run.GetLabelIndex(baseScanNumber, 0, allAaSingleLetters, multiplicity, param.GetLabels());
                    var result = new double[2];
                    if (labelIndex >= 0)
                    {
                        result[labelIndex] = peakList.GetIsotopeCluster(isotopeIndex).Intensity;
                    }
                    ratios = new[] { double.NaN };
                    normalizedRatios = new[] { double.NaN };
                    return result;
                }
                if (multiplicity == 3)
                {
                    if (reQuantify && reQuantResult.ContainsIsotopeIndex(isotopeIndex))
                    {
                        double[] intensities = reQuantResult.GetIntensities(isotopeIndex);
                        ratios = reQuantResult.GetRatios(isotopeIndex);
                        normalizedRatios = reQuantResult.GetNormalizedRatios(isotopeIndex);
                        return intensities;
                    }
                    var labelIndex = run.GetLabelIndex(baseScanNumber, 0, allAaSingleLetters, multiplicity, param.GetLabels());
                    var result = new double[3];
                    if (labelIndex >= 0)
                    {
                        result[labelIndex] = peakList.GetIsotopeCluster(isotopeIndex).Intensity;
                    }
                    ratios = new[] { double.NaN, double.NaN, double.NaN };
                    normalizedRatios = new[] { double.NaN, double.NaN, double.NaN };
                    return result;
                }
            }
            // Fallback when the scan is in neither a multiplet nor a cluster, or when the
            // multiplicity is not 1 to 3: zero intensities and NaN ratios, each sized by the group
            // multiplicity.
            ratios = new double[param.multiplicity];
            normalizedRatios = new double[param.multiplicity];
            for (int i = 0; i < param.multiplicity; i++)
            {
                ratios[i] = double.NaN;
                normalizedRatios[i] = double.NaN;
            }
            return new double[param.multiplicity];
        }
    }
}
