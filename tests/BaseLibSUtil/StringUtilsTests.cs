/*
 * Round-trips file names that contain a comma and double quotes through quoted CSV join and split.
 */
using BaseLibS.Util;
using Xunit;

namespace Tests.BaseLibSUtil {
	public class StringUtilsTests {
		[Fact]
		public void QuotedCsvKeepsCommasInsideItems() {
			string[] files = {@"C:\fasta\human, reviewed.fasta", "mouse \"x\".fasta"};
			Assert.Equal(files, StringUtils.SplitQuotedCsv(StringUtils.JoinQuotedCsv(files)));
		}
	}
}
