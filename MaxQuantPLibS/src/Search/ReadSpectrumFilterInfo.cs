/*
 * Loads a tab-separated spectrum list into a DataTable with the columns rawFile, scanNr, mz,
 * fragmentation and massAnalyzer. The file is read on the first GetModellingInfo call, and the
 * same table is returned after that.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;

namespace MaxQuantPLibS.Search
{
    public class ReadSpectrumFilterInfo
    {
        private DataTable tbl_relevantSpectra;
        private string filePath;

        /// <summary>
        /// Initialized the model file representation of the previous identification step.
        /// </summary>
        /// <param name="filePath">File path to Identification-Files what were made BEFORE the modelling step.</param>
        public ReadSpectrumFilterInfo(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// This methods !JUST READS!
        /// </summary>
        public DataTable GetModellingInfo() 
        {
            // Once loaded, the table is cached, so later changes to the file are not seen.
            if (this.tbl_relevantSpectra == null)
            {
                readSpectrumInfo(this.filePath);
            }

            return this.tbl_relevantSpectra;
        }

        private void readSpectrumInfo(string filePath)
        {
            this.tbl_relevantSpectra = new DataTable("PSMS");

            this.tbl_relevantSpectra.Columns.Add(new DataColumn("rawFile", typeof(System.String)));
            this.tbl_relevantSpectra.Columns.Add(new DataColumn("scanNr", typeof(int)));
            this.tbl_relevantSpectra.Columns.Add(new DataColumn("mz", typeof(double)));
            this.tbl_relevantSpectra.Columns.Add(new DataColumn("fragmentation", typeof(System.String)));
            this.tbl_relevantSpectra.Columns.Add(new DataColumn("massAnalyzer", typeof(System.String)));
            // The table is assigned before this check. If the file is missing, an empty table
            // stays cached, and a later call returns it without reading again.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Attempt to read non-existent Identifications file", filePath);

            using (StreamReader sr = new StreamReader(filePath))
            {
                // The first line is read and discarded as a header.
                string line = sr.ReadLine();
                string[] lineArr;
                while ((line = sr.ReadLine()) != null)
                {
                    lineArr = line.Split('\t');
                    // The fields at tab positions 3, 4, 8, 11 and 12 are used, so a row with fewer
                    // than 13 fields throws. mz is parsed with invariant culture, while scanNr
                    // uses the current culture.
                    this.tbl_relevantSpectra.Rows.Add(lineArr[3], int.Parse(lineArr[4]), double.Parse(lineArr[8], CultureInfo.InvariantCulture), lineArr[11], lineArr[12]);
                        
                }
            }
        }
    }
}
