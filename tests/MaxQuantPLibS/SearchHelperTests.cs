using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using MaxQuantPLibS.Search;
using MsLib.Fragment;
using MsLib.Util;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class SearchHelperTests
	{
		[Fact]
		public void ResultFilesAreSplitIntoAFixedNumberOfChunks()
		{
			string[] files = Enumerable.Range(0, 20).Select(i => "f" + i + ".res").ToArray();
			string[][] chunks = files.Split(16);
			Assert.Equal(16, chunks.Length);
			Assert.Equal(2, chunks[0].Length);
			Assert.Single(chunks[15]);
			Assert.Equal(files, chunks.SelectMany(c => c).ToArray());
			Assert.Empty(new[] {"a"}.Split(4)[3]);
		}

		[Fact]
		public void Ms2KeysGroupSpectraOfTheSameKind()
		{
			var counts = new Dictionary<Ms2Key, int>();
			void Count(Ms2Key k) => counts[k] = counts.TryGetValue(k, out int c) ? c + 1 : 1;
			Count(new Ms2Key(MassAnalyzerEnum.ftms, FragmentationTypeEnum.Hcd, SignalType.Centroid));
			Count(new Ms2Key(MassAnalyzerEnum.ftms, FragmentationTypeEnum.Hcd, SignalType.Centroid));
			Count(new Ms2Key(MassAnalyzerEnum.itms, FragmentationTypeEnum.Cid, SignalType.Centroid));
			Count(new Ms2Key(MassAnalyzerEnum.ftms, FragmentationTypeEnum.Hcd, SignalType.Profile));
			Assert.Equal(3, counts.Count);
			Assert.Equal(2, counts[new Ms2Key(MassAnalyzerEnum.ftms, FragmentationTypeEnum.Hcd, SignalType.Centroid)]);
		}

		[Fact]
		public void SubmittedSpectrumCountsAreReadBackFromTheResultFile()
		{
			string file = Path.Combine(Path.GetTempPath(), "mqplibs2-" + Path.GetRandomFileName() + ".res");
			try
			{
				new Results(file, 12, 34, 56).Write();
				Results r = new Results(file);
				Assert.Equal(12, r.SinglePeakCount);
				Assert.Equal(34, r.IsotopeCount);
				Assert.Equal(56, r.MultipletCount);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void Random2GivesReproduciblePermutations()
		{
			int[] p = new Random2(7).NextPermutation(50);
			Assert.Equal(Enumerable.Range(0, 50), p.OrderBy(i => i));
			Assert.Equal(p, new Random2(7).NextPermutation(50));
			Assert.NotEqual(Enumerable.Range(0, 50).ToArray(), p);
		}
	}
}
