/*
 * Builds the m/z range table: a server-backed virtual table plus static helpers that declare its
 * columns and fill one row per 1 Da step across a raw file's mass range. FillTable takes the
 * complexity interpolators over m/z from the peak list layer and the mass limits from the raw file
 * layer. It then disposes both layers and evaluates the interpolators at each m/z step. The
 * complexity data stays in use after that disposal, and the run is deep-disposed at the end.
 */
using MaxQuantLibS.Base;
using System;

using BaseLibS.Table;
using MaxQuantPLibS.Basic;
using BaseLibS.Util;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.RunTypes;
using BaseLibS.Num;

namespace MaxQuantPLibS.Table
{
    public class MzRangeTable : VirtualDataTable
    {
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is taken from the session once, at construction.
        /// </summary>
        public MzRangeTable(string name, IServerSessionProxy serverSession) :
            base(name, "", serverSession.GetShotgunMzRangeTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Each row is fetched from the server by index as an array of values.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunMzRangeTableRow(row);
        }

        /// <summary>
        /// File info is read on the provider before any column is added. The three MS/MS columns
        /// are added only when the provider reports MS/MS.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession)
        {
            serverSession.ReadFileInfo();
            table.AddColumn("Raw file", 120, ColumnType.String, "The name of the RAW-file the mass spectral data was derived from.");
            table.AddColumn("m/z", 80, ColumnType.Double, "The mass-over-charge value.");
            table.AddColumn("Peaks / Da", 70, ColumnType.Double, "The average number of peaks detected per Dalton.");
            table.AddColumn("Single peaks / Da", 70, ColumnType.Double, "The average number of single peaks detected per Dalton.");
            table.AddColumn("Isotope patterns / Da", 70, ColumnType.Double, "The average number of isotope patterns detected per Dalton.");
            table.AddColumn("Single isotope patterns / Da", 70, ColumnType.Double, "The average number of single isotope patterns detected per Dalton.");
            table.AddColumn("SILAC pairs / Da", 70, ColumnType.Double, "The average number of SILAC pairs detected per Dalton.");
            table.AddColumn("Identified SILAC pairs / Da", 70, ColumnType.Double, "The percentage of SILAC pairs actually identified.");
            table.AddColumn("SILAC identification rate [%]", 70, ColumnType.Double, "The percentage of the detected SILAC pairs that were identified.");
            if (serverSession.HasMsms)
            {
                table.AddColumn("MS/MS / Da", 70, ColumnType.Double, "The average number of MS/MS events per Dalton.");
                table.AddColumn("Identified MS/MS / Da", 70, ColumnType.Double, "The average number of identified MS/MS events per Dalton.");
                table.AddColumn("Identification rate [%]", 70, ColumnType.Double, "The percentage of tandem MS scans that were identified.");
            }
        }

        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedData combinedData, GroupParams param)
        {
            combinedData.ReadFileInfo();

            var run = new Run(rawFile);
            RunLayer layer = run.GetPosLayer();
            var peakListLayer = layer.PeakListLayer;
            var complexityInfo = peakListLayer.GetComplexityData();
            // Without complexity data no rows are added for this raw file.
            if (complexityInfo == null)
                return;
            var rawFileLayer = layer.RawFileLayer;

            // The range covers both MS levels, from the lower minimum to the higher maximum. For
            // example, MS1 300–1600 and MS2 100–2000 give 100–2000.
            double minMass = Math.Min(rawFileLayer.Ms1MassMin, rawFileLayer.Ms2MassMin);
            double maxMass = Math.Max(rawFileLayer.Ms1MassMax, rawFileLayer.Ms2MassMax);

            // The raw file name is copied into a local before the layers are disposed, because the
            // loop runs after that.
            string rawFileName = layer.RawFileName;
            var lcmsRunType = param.lcmsRunType;
            layer.PeakListLayer.Dispose();
            layer.RawFileLayer.Dispose();

            // mz steps by 1 from minMass and never passes maxMass. For example, 100.5 to 103.2
            // gives rows at 100.5, 101.5 and 102.5.
            for (double mz = minMass; mz <= maxMass; mz += 1)
            {
                var row = table.NewRow();
                row["Raw file"] = rawFileName;
                row["m/z"] = mz;
                if (complexityInfo.peakHistMInt != null)
                    row["Peaks / Da"] = NumUtils.RoundSignificantDigits(complexityInfo.peakHistMInt.Get(mz), 4);
                if (complexityInfo.peakNoIsoHistMInt != null)
                    row["Single peaks / Da"] = NumUtils.RoundSignificantDigits(complexityInfo.peakNoIsoHistMInt.Get(mz), 4);
                if (complexityInfo.isoHistMInt != null)
                    row["Isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexityInfo.isoHistMInt.Get(mz), 4);
                if (complexityInfo.isoNoSilHistMInt != null)
                    row["Single isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexityInfo.isoNoSilHistMInt.Get(mz), 4);
                // A missing SILAC interpolator gives NaN, and the value is still written.
                double silac = complexityInfo.silHistMInt?.Get(mz) ?? double.NaN;
                double identifiedSilac = complexityInfo.silHistIdenMInt?.Get(mz) ?? double.NaN;
                row["SILAC pairs / Da"] = NumUtils.RoundSignificantDigits(silac, 4);
                row["Identified SILAC pairs / Da"] = NumUtils.RoundSignificantDigits(identifiedSilac, 4);
                // Unlike the MS/MS rate below, this rate is computed with no zero check. For
                // example, 1.5 identified of 6.0 pairs gives 25.
                row["SILAC identification rate [%]"] = NumUtils.RoundSignificantDigits(identifiedSilac / silac * 100, 4);

                // MS/MS cells are filled only for the standard run type. This test does not check
                // whether the data has MS/MS.
                if (Equals(lcmsRunType, LcmsRunTypes.standard))
                {
                    double msms = complexityInfo.msmsHistMInt.Get(mz);
                    double identifiedMsms = complexityInfo.msmsIdenHistMInt?.Get(mz) ?? double.NaN;
                    row["MS/MS / Da"] = NumUtils.RoundSignificantDigits(msms, 4);
                    row["Identified MS/MS / Da"] = NumUtils.RoundSignificantDigits(identifiedMsms, 4);
                    // The rate is written only for a positive MS/MS value, e.g. 4.0 identified of
                    // 16.0 gives 25.
                    if (msms > 0)
                        row["Identification rate [%]"] = NumUtils.RoundSignificantDigits(identifiedMsms / msms * 100, 4);
                }

                table.AddRow(row);
            }

            run.DeepDispose();
        }
    }
}
