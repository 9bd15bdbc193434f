/*
 * Presents every detected peptide feature (isotope cluster) of a run as rows of a table. The class
 * is a virtual table: it gets its row count once from a server session proxy and then asks the
 * same proxy for each row when needed. The static part builds the same table from local data.
 * CreateColumns sets up the named columns. FillTable opens the run, walks its peak list and writes
 * one row per cluster through the private row filler. GetProbabilityString turns a sequence and
 * per-position probabilities into annotated text.
 */
using System;
using System.Linq;
using System.Text;
using BaseLibS.Num;
using BaseLibS.Ms;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// Holds no row data itself; every row is fetched from the session proxy by index.
    /// </summary>
    public class AllPeptidesTimsTable : BaseLibS.Table.VirtualDataTable
    {
        /// <summary>
        /// Supplies both the row count, read in the constructor, and the content of each row.
        /// </summary>
        private readonly MaxQuantLibS.Base.IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is read once here with an empty description, so the table's length stays
        /// fixed even if the session later holds more or fewer rows.
        /// </summary>
        public AllPeptidesTimsTable(string name, IServerSessionProxy serverSession) : base(name, "", serverSession.GetShotgunAllPeptideTimsTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Hands the row index straight to the proxy and returns its array without caching, so
        /// repeated requests for one row go back to the session each time.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunAllPeptideTimsTableRow(row);
        }

        /// <summary>
        /// Columns are added in the order listed, each 70 wide except the raw file name at 120. The
        /// row filler assigns cells by these exact names, so renaming a column here means renaming
        /// it there too.
        /// </summary>
        public static void CreateColumns(BaseLibS.Table.ITable table, MaxQuantParams mqpar)
        {
            table.AddColumn("Raw file", 120, BaseLibS.Table.ColumnType.String,"Name of the raw file the spectral data was extracted from.");
            table.AddColumn("Charge", 70, BaseLibS.Table.ColumnType.Integer, "The charge state of the peptide.");
            table.AddColumn("m/z", 70, BaseLibS.Table.ColumnType.Double, "The mass divided by the charge of the charged peptide.");
            table.AddColumn("Mass", 70, BaseLibS.Table.ColumnType.Double, "The mass of the neutral peptide ((m/z-proton) * charge).");
            table.AddColumn("Resolution", 70, BaseLibS.Table.ColumnType.Double,
                "The resolution of the peak detected for the peptide measured in Full Width at Half Maximum (FWHM).");
            table.AddColumn("Number of data points", 70, BaseLibS.Table.ColumnType.Integer,
                "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of frames", 70, BaseLibS.Table.ColumnType.Integer,
                "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, BaseLibS.Table.ColumnType.Integer,
                "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("Isotope correlation", 70, BaseLibS.Table.ColumnType.Double);
            table.AddColumn("Mass fractional part", 70, BaseLibS.Table.ColumnType.Double,
                "The values after the radix point (ie value - floor(value)).");
            // For a mass of 1000 the described formula gives 1000*0.999555-0.10 = 999.455, which
            // rounds to 999, leaving a deficit of 0.455.
            table.AddColumn("Mass deficit", 70, BaseLibS.Table.ColumnType.Double,
                "Empirically derived deviation measure to the next nearest integer scaled to center around 0. Can be used to visually detect contaminants in a plot setting Mass against this value.\n\nm*a+b – round(m*a+b)\nm: the peptide mass\na: 0.999555\nb: -0.10");
            table.AddColumn("Retention time", 70, BaseLibS.Table.ColumnType.Double,
                "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("Retention length", 70, BaseLibS.Table.ColumnType.Double,
                "The total retention time width of the peak (last timepoint – first timepoint) in seconds.");
            table.AddColumn("Retention length (FWHM)", 70, BaseLibS.Table.ColumnType.Double,
                "The full width at half maximum value retention time width of the peak in seconds.");
            table.AddColumn("Min frame index", 70, BaseLibS.Table.ColumnType.Integer,
                "The first frame index at which the peak was encountered.");
            table.AddColumn("Max frame index", 70, BaseLibS.Table.ColumnType.Integer,
                "The last frame index at which the peak was encountered.");
            table.AddColumn("Ion mobility index", 70, BaseLibS.Table.ColumnType.Double,
                "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("Ion mobility index length", 70, BaseLibS.Table.ColumnType.Double,
                "The total retention time width of the peak (last timepoint – first timepoint) in seconds.");
            table.AddColumn("Ion mobility index length (FWHM)", 70, BaseLibS.Table.ColumnType.Double,
                "The full width at half maximum value retention time width of the peak in seconds.");
            table.AddColumn("Intensity", 70, BaseLibS.Table.ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensities", 70, BaseLibS.Table.ColumnType.Text,
                "The intensity values of the isotopes.");          
            // Each flag adds a Da and a ppm column as a pair; when a flag is off, both of its
            // columns are absent from the table.
            if (mqpar.showCentroidMassDifferences)
            {
                table.AddColumn("Centroid mass differences [Da]", 70, BaseLibS.Table.ColumnType.DoubleArray);
                table.AddColumn("Centroid mass differences [ppm]", 70, BaseLibS.Table.ColumnType.DoubleArray);
            }
            if (mqpar.showIsotopeMassDifferences)
            {
                table.AddColumn("Isotope mass differences [Da]", 70, BaseLibS.Table.ColumnType.DoubleArray);
                table.AddColumn("Isotope mass differences [ppm]", 70, BaseLibS.Table.ColumnType.DoubleArray);
            }           
            table.AddColumn("Number of pasef MS/MS", 70, BaseLibS.Table.ColumnType.Integer);            
            table.AddColumn("Pasef MS/MS IDs", 70, BaseLibS.Table.ColumnType.Text);           
            table.AddColumn("MS/MS scan number", 70, BaseLibS.Table.ColumnType.Integer);
        }

        /// <summary>
        /// Rows are appended in isotope-cluster index order, one per cluster. The run is
        /// deep-disposed only after the loop, so the peak list and raw file layers are used while
        /// the run is still open.
        /// </summary>
        internal static void FillTable(BaseLibS.Table.IDataTable table, string rawFile, MaxQuantParams mqpar)
        {
            var timsRun = new TimsRun(rawFile, false);
            var posLayer = timsRun.GetPosLayer();
            var peakList = posLayer.PeakListLayer;
            // The same index i selects the cluster and, inside the row filler, its MS/MS matches,
            // so the two stay aligned.
            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                var row = table.NewRow();
                FillAllPeptideTableRow(i, row, peakList, posLayer.RawFileLayer, posLayer.RawFileName);
                table.AddRow(row);
            }
            timsRun.DeepDispose();
        }

        private static void FillAllPeptideTableRow(int i, BaseLibS.Table.DataRow2 row, MaxQuantPLibS.Data.Plist.PeakListLayerTims peakList, MsLib.Raw.RawFileLayer rawFile, string rawFileName)
        {
            var ic = peakList.GetIsotopeCluster(i);
            var mass = ic.Mass;
            var charge = ic.Charge;
            // m/z is taken from the neutral mass as mass/charge plus one proton mass. For example,
            // mass 1000 at charge 2 gives 500 + about 1.00728 = 501.00728.
            var mz = (mass / charge) + BaseLibS.Mol.Molecule.massProton;
            row["Raw file"] = rawFileName;
            // Mass and m/z are kept to 8 significant digits, not a fixed number of decimals.
            row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
            row["Number of data points"] = ic.Npoints;
            row["Number of frames"] = ic.Nframes;
            row["Number of isotopic peaks"] = ic.Niso;
            row["Resolution"] = ic.Resolution;
            row["Mass deficit"] = MsLib.Util.MolUtil.GetMassDeficit(mass);
            row["Isotope correlation"] = ic.IsotopeCorrelation;
            // Keeps only the part after the decimal point, rounded to 6 decimals. For example,
            // 1234.5678912 gives 0.567891.
            row["Mass fractional part"] = Utils.Num.NumUtil.RoundDecimals(mass - Math.Floor(mass), 6);
            row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);
            // Frames are looked up from the cluster's first and last retention times. Each index
            // is written only if it falls within the MS1 scan number array, so a negative or
            // out-of-range lookup leaves that cell unset.
            int frame = rawFile.GetMs1IndexFromRt(ic.RetentionTimeMin);
            int frameMax = rawFile.GetMs1IndexFromRt(ic.RetentionTimeMax);
            int[] sNums = rawFile.Ms1ScanNumbers;
            if (frame >= 0 && frame < sNums.Length)
            {
                row["Min frame index"] = frame;
            }
            if (frameMax >= 0 && frameMax < sNums.Length)
            {
                row["Max frame index"] = frameMax;
            }
            row["Charge"] = charge;
            // Retention and ion mobility values are all rounded to 3 decimals.
            row["Retention time"] = Utils.Num.NumUtil.RoundDecimals(ic.RetentionTime, 3);
            row["Retention length"] = Utils.Num.NumUtil.RoundDecimals(ic.RetentionTimeLength, 3);
            row["Retention length (FWHM)"] = Utils.Num.NumUtil.RoundDecimals(ic.RetentionTimeFwhm, 3);
            row["Ion mobility index"] = Utils.Num.NumUtil.RoundDecimals(ic.IonMobilityInd, 3);
            row["Ion mobility index length"] = Utils.Num.NumUtil.RoundDecimals(ic.IonMobilityIndLength, 3);
            row["Ion mobility index length (FWHM)"] = Utils.Num.NumUtil.RoundDecimals(ic.IonMobilityIndFwhm, 3);
            var intensity = ic.Intensity;
            // Intensity goes through the shared MaxQuantUtils helper with the value 5 rather than
            // a direct cell assignment.
            MaxQuantUtils.SetDouble(row, "Intensity", intensity, 5);
            var msmsMatches = peakList.GetMsmsMatchesForIsotopeCluster(i);
            // With no matches, the count is 0 and the IDs come from joining an empty array. The
            // MS/MS scan number is written only when at least one match exists, so unmatched
            // clusters leave it unset.
            row["Number of pasef MS/MS"] = msmsMatches.Length;           
            row["Pasef MS/MS IDs"] = BaseLibS.Util.StringUtils.Concat(";", msmsMatches);
            if (msmsMatches.Length > 0)
            {
                row["MS/MS scan number"] = ic.MsmsScanNumber;
            }
        }

        /// <summary>
        /// Appends each residue and, after it, its probability in parentheses rounded to three
        /// decimals, but only when the probability is at least 0.01. For example, "PEP" with
        /// [0.995, 0.004, 1.0] gives "P(0.995)EP(1)". The profile must be at least as long as the
        /// sequence, or indexing it throws. The numbers are appended with the current culture's
        /// number format.
        /// </summary>
        public static string GetProbabilityString(string sequence, double[] profile)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < sequence.Length; i++)
            {
                var c = sequence[i];
                var p = profile[i];
                sb.Append(c);
                if (p >= 0.01)
                {
                    sb.Append("(");
                    sb.Append(Math.Round(p * 1000) / 1000.0);
                    sb.Append(")");
                }
            }
            return sb.ToString();
        }
    }
}
