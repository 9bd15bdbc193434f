/*
 * Builds the per-raw-file summary table and its closing "Total" row. CreateColumns declares the
 * columns, adding Experiment and Fraction only when the parameters have them and the
 * identification columns only when MS/MS data exist. Fill first tallies identified spectra and
 * distinct sequences from the combined MS/MS hits. It then opens each raw file's processing folder
 * for scan, submission, peak, isotope and multiplet counts, writes one row per file and
 * accumulates sums for the total row. The HasMsms flags passed to the two methods must agree, or
 * Fill writes columns that were never added.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Table;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.Psm;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// One row per raw file with the numbers that summarize its analysis (scans, MS/MS submitted to
    /// the search and identified, identified peptide sequences, detected peaks, isotope patterns
    /// and multiplets), followed by a row "Total" over all files. Rows are served from the server
    /// session; Fill writes them.
    /// </summary>
    public class SummaryTable : VirtualDataTable
    {
        /// <summary>
        /// Raw-file value that marks the summary row, so it can be told apart from the per-file
        /// rows.
        /// </summary>
        public const string total = "Total";
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is fetched from the server session once, when the table is constructed.
        /// </summary>
        public SummaryTable(string name, IServerSessionProxy serverSession) : base(name, "",
            serverSession.GetShotgunSummaryTableCount())
        {
            this.serverSession = serverSession;
        }

        public override object[] GetRowData(long row)
        {
            // Rows are fetched from the session on each request; this class holds none of them.
            return serverSession.GetShotgunSummaryTableRow(row);
        }

        public static void CreateColumns(ITable table, ICombinedDataProvider cdata, MaxQuantParams mqpar)
        {
            table.Description = "Summary information for all raw files processed.";
            table.AddColumn("Raw file", 150, ColumnType.Text,
                "The raw file processed, or 'Total' for the sums over all raw files.");
            if (mqpar.HasExperiments)
            {
                table.AddColumn("Experiment", 100, ColumnType.Text, "The experiment of the raw file.");
            }
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Integer, "The fraction of the raw file.");
            }
            table.AddColumn("Enzyme", 100, ColumnType.Text,
                "The protease(s) used to digest the protein sample.");
            table.AddColumn("Variable modifications", 150, ColumnType.Text,
                "The variable modifications of the search.");
            table.AddColumn("Multiplicity", 60, ColumnType.Integer,
                "The number of label states (1 for label-free or isobaric labelling).");
            table.AddColumn("MS", 70, ColumnType.Integer, "The number of MS1 scans.");
            table.AddColumn("MS/MS", 70, ColumnType.Integer, "The number of MS/MS scans.");
            table.AddColumn("MS/MS Submitted", 70, ColumnType.Integer,
                "The number of MS/MS spectra submitted to the search (one per precursor they were " +
                "assigned to: single peaks, isotope patterns and multiplets).");
            if (cdata.HasMsms)
            {
                table.AddColumn("MS/MS Identified", 70, ColumnType.Integer,
                    "The number of MS/MS spectra identified at the set false discovery rate.");
                table.AddColumn("MS/MS Identified [%]", 70, ColumnType.Numeric,
                    "The percentage of the MS/MS spectra that were identified.");
                table.AddColumn("Peptide Sequences Identified", 80, ColumnType.Integer,
                    "The number of distinct peptide sequences identified (in the Total row over all " +
                    "raw files).");
            }
            table.AddColumn("Peaks", 70, ColumnType.Integer, "The number of peaks detected in the MS1 scans.");
            table.AddColumn("Isotope Patterns", 70, ColumnType.Integer,
                "The number of isotope patterns assembled from the peaks.");
            table.AddColumn("Multiplets", 70, ColumnType.Integer,
                "The number of label multiplets (for label-free data: the isotope patterns taken as " +
                "features).");
        }

        public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar,
            string combinedFolder, bool isTims)
        {
            int nfiles = mqpar.FileCount;
            int[] identified = new int[nfiles];
            // Each file gets its own sequence set, and allSequences is shared across files. This
            // makes the Total row count distinct sequences rather than summing the per-file
            // counts. If two files both identify the same sequence, each file row shows 1 and the
            // Total row shows 1.
            HashSet<string>[] sequences = new HashSet<string>[nfiles];
            HashSet<string> allSequences = new HashSet<string>();
            for (int i = 0; i < nfiles; i++)
            {
                sequences[i] = new HashSet<string>();
            }
            if (combinedData.HasMsms)
            {
                for (int i = 0; i < combinedData.MsmsHitCount; i++)
                {
                    MsmsHit hit = combinedData.GetMsmsHitAt(i);
                    // Hits whose raw-file index falls outside 0..nfiles-1 are skipped, so they
                    // count neither as identified nor as a sequence.
                    if (hit.RawFileIndex < 0 || hit.RawFileIndex >= nfiles)
                    {
                        continue;
                    }
                    identified[hit.RawFileIndex]++;
                    // A hit with a null or empty sequence still counts as identified but adds no
                    // sequence.
                    if (!string.IsNullOrEmpty(hit.Sequence))
                    {
                        sequences[hit.RawFileIndex].Add(hit.Sequence);
                        allSequences.Add(hit.Sequence);
                    }
                }
            }
            // Slots follow the order GetRunCounts fills: MS, MS/MS, submitted, peaks, isotope
            // patterns, multiplets. They are long so the sums over many files accumulate without
            // int overflow.
            long[] totals = new long[6];
            int totalIdentified = 0;
            for (int i = 0; i < nfiles; i++)
            {
                GroupParams param = mqpar.GetGroupParamsForFile(i);
                long[] counts = GetRunCounts(mqpar.FilePaths[i], isTims);
                for (int k = 0; k < totals.Length; k++)
                {
                    totals[k] += counts[k];
                }
                totalIdentified += identified[i];
                DataRow2 row = table.NewRow();
                row["Raw file"] = Path.GetFileNameWithoutExtension(mqpar.FilePaths[i]);
                if (mqpar.HasExperiments)
                {
                    row["Experiment"] = mqpar.Experiments[i];
                }
                if (mqpar.HasFractions)
                {
                    row["Fraction"] = (int) mqpar.Fractions[i];
                }
                // A null list becomes an empty string; several enzymes or modifications are joined
                // with ';'.
                row["Enzyme"] = string.Join(";", param.enzymes ?? new string[0]);
                row["Variable modifications"] = string.Join(";", param.variableModifications ?? new string[0]);
                row["Multiplicity"] = (int) param.multiplicity;
                SetCounts(row, counts, identified[i], sequences[i].Count, combinedData.HasMsms);
                table.AddRow(row);
            }
            DataRow2 totalRow = table.NewRow();
            totalRow["Raw file"] = total;
            if (mqpar.HasExperiments)
            {
                totalRow["Experiment"] = "";
            }
            if (mqpar.HasFractions)
            {
                // The Total row has no fraction of its own and is given short.MaxValue (32767).
                totalRow["Fraction"] = (int) short.MaxValue;
            }
            totalRow["Enzyme"] = "";
            totalRow["Variable modifications"] = "";
            totalRow["Multiplicity"] = 0;
            SetCounts(totalRow, totals, totalIdentified, allSequences.Count, combinedData.HasMsms);
            table.AddRow(totalRow);
        }

        private static void SetCounts(DataRow2 row, long[] counts, int identified, int sequences, bool hasMsms)
        {
            row["MS"] = (int) counts[0];
            row["MS/MS"] = (int) counts[1];
            row["MS/MS Submitted"] = (int) counts[2];
            if (hasMsms)
            {
                row["MS/MS Identified"] = identified;
                // Identified spectra as a percentage of submitted spectra, rounded to 4
                // significant digits. For example, 1234 of 5000 gives 24.68. When nothing was
                // submitted the value is NaN instead of a division by zero.
                row["MS/MS Identified [%]"] = counts[2] > 0
                    ? NumUtils.RoundSignificantDigits(100.0 * identified / counts[2], 4)
                    : double.NaN;
                row["Peptide Sequences Identified"] = sequences;
            }
            row["Peaks"] = (int) counts[3];
            row["Isotope Patterns"] = (int) counts[4];
            row["Multiplets"] = (int) counts[5];
        }

        /// <summary>
        /// MS1 and MS/MS scans, MS/MS submitted, peaks, isotope patterns and multiplets of a raw
        /// file as its processing folder holds them (0 for what was not written).
        /// </summary>
        private static long[] GetRunCounts(string rawFilePath, bool isTims)
        {
            // The TIMS flag chooses the run type used to read the folder, and only the
            // positive-polarity layer is read.
            GenericRun run = isTims ? (GenericRun) new TimsRun(rawFilePath) : new Run(rawFilePath);
            GenericRunLayer layer = run.GetPosLayerGeneric();
            long[] counts = new long[6];
            counts[0] = layer.RawFileLayer.Ms1Count;
            counts[1] = layer.RawFileLayer.Ms2Count;
            Results results = layer.Results;
            // Submitted spectra are the sum over the three precursor kinds. For example, 1000
            // single peaks + 4000 isotope patterns + 500 multiplets gives 5500.
            counts[2] = results.SinglePeakCount + results.IsotopeCount + results.MultipletCount;
            GenericPeakListLayerCounts(layer, counts);
            // All counts are copied into the array before the run and its layers are disposed.
            run.DeepDispose();
            return counts;
        }

        private static void GenericPeakListLayerCounts(GenericRunLayer layer, long[] counts)
        {
            var peakList = layer.GenericPeakListLayer;
            // Negative counts reported by the peak list are clamped to 0.
            counts[3] = System.Math.Max(0, peakList.PeakCount);
            counts[4] = System.Math.Max(0, peakList.IsotopeClusterCount);
            counts[5] = System.Math.Max(0, peakList.MultipletCount);
        }
    }
}
