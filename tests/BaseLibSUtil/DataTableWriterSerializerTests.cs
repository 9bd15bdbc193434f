using System.IO;
using BaseLibS.Table;
using Xunit;

namespace Tests.BaseLibSUtil {
	public class DataTableWriterSerializerTests {
		[Fact]
		public void RowsGoToTextAndCanBeReadBackByFilePosition() {
			string dir = Path.Combine(Path.GetTempPath(), "dtws_" + Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			try {
				string txt = Path.Combine(dir, "t.txt");
				string ser = Path.Combine(dir, "t.ser");
				DataTableWriterSerializer table = new DataTableWriterSerializer(txt, ser, false);
				table.AddColumn("Sequence", 60, ColumnType.String);
				table.AddColumn("Mass", 70, ColumnType.Double);
				table.AddColumn("Ids", 70, ColumnType.Integer);
				string[] seqs = {"PEPTIDE", "ELVISK"};
				double[] masses = {799.36, 687.41};
				for (int i = 0; i < 2; i++) {
					DataRow2 row = table.NewRow();
					row["Sequence"] = seqs[i];
					row["Mass"] = masses[i];
					row["Ids"] = new[] {i, i + 10};
					table.AddRow(row);
				}
				table.Close();
				Assert.Equal(new[] {"Sequence\tMass\tIds", "PEPTIDE\t799.36\t0;10", "ELVISK\t687.41\t1;11"},
					File.ReadAllLines(txt));
				long[] pos = table.GetFilePos();
				Assert.Equal(2, pos.Length);
				object[] second = DataTableWriterSerializer.ReadRow(ser, pos[1]);
				Assert.Equal("ELVISK", second[0]);
				Assert.Equal(687.41, (double) second[1]);
				Assert.Equal(new[] {1, 11}, (int[]) second[2]);
			} finally {
				Directory.Delete(dir, true);
			}
		}
	}
}
