/*
 * Round-trips the modification table through a file. Rows are built from the loaded modification
 * list, plus one copied and renamed entry, and written to the configuration file. Tables is
 * reloaded to pick them up, then the finally block deletes the file and reloads again so later
 * code sees the built-in table. The file must not exist at the start.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using Xunit;

namespace Tests.BaseLibSMol {
    // Writes into the configuration folder that Tables reads, so it runs alone.
    [CollectionDefinition("SearchTableFiles", DisableParallelization = true)]
    public class SearchTableFilesCollection { }

    [Collection("SearchTableFiles")]
    public class SearchTableFilesTests {
        [Fact]
        public void SavedModificationTableBecomesTablesListAfterReload() {
            string file = SearchTableFiles.GetFile(SearchTableFiles.modifications);
            Assert.False(File.Exists(file));
            List<Dictionary<string, string>> rows = Tables.ModificationList.Select(SearchTableFiles.ToRow).ToList();
            // The copy keeps every column of the phospho row, so sites, losses and diagnostic
            // peaks carry over; only name and composition change.
            Dictionary<string, string> added = new Dictionary<string, string>(rows.First(r => r["Name"] == "Phospho (STY)")) {
                ["Name"] = "Thiophospho (STY)", ["Composition"] = "H O(2) P S"
            };
            rows.Add(added);
            // Column order comes from the first row's keys, and each row's values are written in
            // that same order.
            string[] columns = rows[0].Keys.ToArray();
            try {
                SearchTableFiles.Write(SearchTableFiles.modifications, columns, rows.Select(r => columns.Select(c => r[c]).ToArray()));
                Tables.Reload();
                Modification m = Tables.Modifications["Thiophospho (STY)"];
                // The new composition H O(2) P S gives a delta mass of 95.94349.
                Assert.Equal(95.94349, m.DeltaMass, 4);
                // Index ties the dictionary entry back to its place in ModificationList.
                Assert.Same(m, Tables.ModificationList[m.Index]);
                Assert.Contains("Thiophospho (STY)", Tables.GetNonlabelModifications());
                // Losses and the tyrosine immonium peak survive the round trip, names included.
                Assert.Equal("p", m.GetSite('S').neutralloss_collection[0].ShortName);
                Assert.Equal("pY", m.GetSite('Y').diagnostic_collection[0].ShortName);
                Assert.True(Tables.Modifications["TMT6plex-Lys126"].ReporterCorrectionType);
            } finally {
                File.Delete(file);
                Tables.Reload();
            }
            // After the file is deleted and Tables reloaded, the added entry is gone again.
            Assert.False(Tables.Modifications.ContainsKey("Thiophospho (STY)"));
        }
    }
}
