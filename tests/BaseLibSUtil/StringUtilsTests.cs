using BaseLibS.Util;
using Xunit;

namespace Tests.BaseLibSUtil {
	public class StringUtilsTests {
		[Fact]
		public void TwoLevelConcatAndSplitAreInverse() {
			string[][] mods = {new[] {"Oxidation (M)", "Acetyl"}, new string[0], new[] {"Phospho"}};
			string s = StringUtils.Concat(";", ",", mods);
			Assert.Equal("Oxidation (M),Acetyl;;Phospho", s);
			Assert.Equal(mods, StringUtils.Split(';', ',', s));
		}

		[Fact]
		public void QuotedCsvKeepsCommasInsideItems() {
			string[] files = {@"C:\fasta\human, reviewed.fasta", "mouse \"x\".fasta"};
			Assert.Equal(files, StringUtils.SplitQuotedCsv(StringUtils.JoinQuotedCsv(files)));
		}
	}
}
