/*
 * Exposes the combined results' protein groups as a table read on demand, and builds the columns
 * and rows of an mzTab-style protein section. The constructor sizes the table by the protein-group
 * count, and GetRowData fetches each row from the combined data when asked. CreateColumns must run
 * on a table before Fill, because Fill writes into the "PRH" column by name. Fill walks every
 * protein group, works out iBAQ peptide counts for the run and for each experiment, and appends
 * one row per group.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Table;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Lfq;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;

namespace MaxQuantPLibS.Table {
    public class MzTabProteinSection : VirtualDataTable {
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is ProteinGroupCount, so valid row indices run from 0 to that count minus
        /// one.
        /// </summary>
        public MzTabProteinSection(CombinedData combinedData) : base("Protein Groups", "", combinedData.ProteinGroupCount) {
            this.combinedData = combinedData;
        }

        public override object[] GetRowData(long row) {
            // The long row index is narrowed to int, matching the int-based protein-group
            // accessor.
            return combinedData.GetProteinGroupTableRow((int)row);
        }

        public static void CreateColumns(ITable table, IProteinQuantData combinedData,
            MaxQuantParams mqpar, bool hasProteinNames, bool hasGeneNames, string[] intMod) {
            table.Description = "The Protein Groups table contains information on the identified proteins in the processed raw-files. Each single row contains the group of proteins that could be reconstructed from a set of peptides.";
            // Columns are added in this order, which fixes their positions in the table.
            table.AddColumn("PRH", 60, ColumnType.String);
            table.AddColumn("accession", 60, ColumnType.String);
            table.AddColumn("description", 60, ColumnType.String);
            table.AddColumn("taxid", 60, ColumnType.String);
            table.AddColumn("species", 60, ColumnType.String);
            table.AddColumn("database", 60, ColumnType.String);
            table.AddColumn("database_version", 60, ColumnType.String);
            table.AddColumn("search_engine", 60, ColumnType.String);
            table.AddColumn("ambiguity_members", 60, ColumnType.String);
            table.AddColumn("modifications", 60, ColumnType.String);
            table.AddColumn("protein_coverage", 60, ColumnType.String);
            table.AddColumn("", 60, ColumnType.String);
            table.AddColumn("", 60, ColumnType.String);
            table.AddColumn("", 60, ColumnType.String);
            table.AddColumn("", 60, ColumnType.String);
            table.AddColumn("", 60, ColumnType.String);
            table.AddColumn("go_terms", 60, ColumnType.String);
            table.AddColumn("reliability", 60, ColumnType.String);
            table.AddColumn("uri", 60, ColumnType.String);
        }

        public static void Fill(IDataTable table, IProteinQuantData cdata, ProteinSet proteinSet, MaxQuantParams mqpar,
                                bool hasProteinNames, bool hasGeneNames, EquatableArray<string>[] allEnzymes,
                                string[] intMod)
        {
            LabelFreeQuantResult[] lfqResult = cdata.LabelFreeResult;
            for (int ig = 0; ig < cdata.ProteinGroupCount; ig++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(ig);
                Dictionary<int, IdentifiedPeptide> map = pg.GetPeptideMap(cdata.GetPeptides());
                DataRow2 row = table.NewRow();
                string seq = pg.GetFirstForwardProteinSequence(proteinSet);

                // Counts are keyed by enzyme set, so each enzyme in allEnzymes can be looked up
                // later without digesting the sequence again.
                Dictionary<EquatableArray<string>, int> ibaqPeptideCount = AbsQuant.GetIbaqPeptideCount(seq, cdata, mqpar, allEnzymes);

                // A value of -1 means that no enzyme could be resolved from the parameters.
                int ipc = -1;
                EquatableArray<string> enzyme = AbsQuant.GetEnzyme(mqpar);
                if (enzyme != null)
                {
                    // The indexer throws if the enzyme is not a key, so the count dictionary must
                    // hold an entry for every enzyme GetEnzyme can return.
                    ipc = ibaqPeptideCount[enzyme];
                }

                Dictionary<string, int> ibaqPeptideCountExp = new Dictionary<string, int>();
                foreach (string exp in mqpar.AllExperimentValues)
                {
                    // The enzyme here is resolved from the raw files of this experiment only,
                    // reusing the variable from the run-wide lookup.
                    enzyme = AbsQuant.GetEnzyme(mqpar, mqpar.GetFileIndices(exp));
                    if (enzyme != null)
                    {
                        // Add throws on a repeated key, so each experiment name must appear once
                        // in AllExperimentValues.
                        ibaqPeptideCountExp.Add(exp, ibaqPeptideCount[enzyme]);
                    } else
                    {
                        ibaqPeptideCountExp.Add(exp, -1);
                    }
                }

                // mzTab protein rows carry the PRT prefix in the column headed PRH.
                row["PRH"] = "PRT";

                table.AddRow(row);
                // This forces a garbage collection on groups 0, 50, 100 and so on.
                if (ig % 50 == 0)
                    System.GC.Collect();
            }
        }

    }
  
}
