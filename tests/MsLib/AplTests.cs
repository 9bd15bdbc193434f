/*
 * Tests reading and sorting of APL peak lists. Each entry sits between "peaklist start" and
 * "peaklist end", with mz, fragmentation, charge and header lines followed by tab-separated peak
 * lines. The parser hands each entry to a callback in file order. SortByMass writes a second file
 * with the entries in ascending precursor m/z. After sorting, the file is parsed again to check
 * that each entry's fragmentation, index and peaks travel with it, for both six-column and
 * two-column peak lines.
 */
using System.IO;
using System.Linq;
using System.Text;
using MsLib.Fragment;
using MsLib.Search;
using Xunit;

namespace Tests.MsLib
{
	public class AplTests
	{
		[Fact]
		public void ParserReadsEntriesOfAnAplPeakList()
		{
			// The charges are written once with a trailing plus and once without; the first entry
			// has two-column peak lines, the second six columns.
			const string apl = "peaklist start\nmz=500.25\nfragmentation=HCD\ncharge=2+\nheader=RawFile: a Index: 7 Precursor: 0\n" +
				"150.1\t20\n250.2\t35.5\npeaklist end\n\n" +
				"peaklist start\nmz=700.5\nfragmentation=CID\ncharge=3\nheader=RawFile: a Index: 9 Precursor: 0\n" +
				"300.3\t10\t1\t2\t0.5\tK1\npeaklist end\n";
			using (StreamReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(apl))))
			{
				var entries = new System.Collections.Generic.List<AplEntry>();
				// The callback collects the entries, so their order in the list is their order in
				// the file.
				new AplParser(entries.Add).Parse(reader);
				Assert.Equal(2, entries.Count);
				// The six-column peak lines of the second entry carry weights and amino-acid counts.
				Assert.Equal(3, entries[1].PrecursorCharge);
				Assert.Equal("RawFile: a Index: 9 Precursor: 0", entries[1].Title);
				// The weight comes from the third column and the amino-acid counts from the sixth.
				Assert.Equal(new[] {1}, entries[1].Weights);
				Assert.Equal(new[] {"K1"}, entries[1].Aacounts);
			}
		}

		[Fact]
		public void SortingByMassKeepsTheFragmentationOfEachEntry()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			try
			{
				string inFile = Path.Combine(dir, "in.apl");
				// The entries are written in descending m/z, 700.5 before 500.25, so sorting must
				// swap them.
				File.WriteAllText(inFile, "peaklist start\nmz=700.5\nfragmentation=CID\ncharge=2+\nheader=RawFile: a Index: 9 Precursor: 0\n" +
					"300.3\t10\t1\t2\t0.5\tK1\npeaklist end\n\n" +
					"peaklist start\nmz=500.25\nfragmentation=HCD\ncharge=2+\nheader=RawFile: a Index: 7 Precursor: 0\n" +
					"150.1\t20\t1\t0\t0.5\tK1\npeaklist end\n");
				// The sorted output goes to a separate path; parsing that path sees the new order.
				AplParser.SortByMass(inFile, inFile + "_");
				var entries = new System.Collections.Generic.List<AplEntry>();
				new AplParser(entries.Add).Parse(inFile + "_");
				// HCD comes first because its m/z 500.25 is lower than 700.5.
				Assert.Equal(new[] {"HCD", "CID"}, entries.Select(e => e.Fragmentation));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void SortingByMassKeepsThePeaksOfTwoColumnPeakLists()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			try
			{
				// Peak lists as WriteBlock writes them: mass and intensity only.
				string inFile = Path.Combine(dir, "in.apl");
				using (StreamWriter writer = new StreamWriter(inFile))
				{
					AplParser.WriteBlock(writer, 700.5, FragmentationTypeEnum.Cid, 2, "RawFile: a Index: 9 Precursor: 0", new[] {300.3}, new[] {10f});
					AplParser.WriteBlock(writer, 500.25, FragmentationTypeEnum.Hcd, 2, "RawFile: a Index: 7 Precursor: 0", new[] {150.1}, new[] {20f});
				}
				AplParser.SortByMass(inFile, inFile + "_");
				var entries = new System.Collections.Generic.List<AplEntry>();
				new AplParser(entries.Add).Parse(inFile + "_");
				// Index is read from the header text "Index: 7", so it identifies each entry after
				// the reorder.
				Assert.Equal(new[] {7, 9}, entries.Select(e => e.Index));
				// Each intensity must stay with its own entry, which shows the peaks moved with
				// the headers.
				Assert.Equal(new[] {20f, 10f}, entries.Select(e => e.Intensities.Single()));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
