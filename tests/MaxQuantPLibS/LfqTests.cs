using System;
using MsLib.Data.Protein;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class LfqTests
	{
		[Fact]
		public void LfqIntensitiesFollowThePairwiseRatiosOfTheLargestConnectedBlockOfSamples()
		{
			// samples 0-2 share peptides with the protein abundances 100 : 200 : 400, sample 3
			// shares none (no ratio); lratios[i][j] (j < i) = log(I_i / I_j)
			double[] abundance = {100, 200, 400};
			double[][] lratios = new double[4][];
			for (int i = 0; i < 4; i++)
			{
				lratios[i] = new double[i];
				for (int j = 0; j < i; j++)
				{
					lratios[i][j] = i == 3 ? double.NaN : Math.Log(abundance[i] / abundance[j]);
				}
			}
			int[][] blocks = ProteinRatiosAndSignificance.GetLargestBlocks(ProteinRatiosAndSignificance.GetBlocks(lratios));
			Assert.Single(blocks);
			Assert.Equal(new[] {0, 1, 2}, blocks[0]);
			// summed raw intensities only set the overall scale (their mean, 700 / 3)
			double[] totals = {150, 250, 300, 1000};
			double[] lfq = ProteinRatiosAndSignificance.CalcResultIntensitiesWeights(blocks[0], 4, lratios, totals);
			Assert.Equal(100, lfq[0], 6);
			Assert.Equal(200, lfq[1], 6);
			Assert.Equal(400, lfq[2], 6);
			Assert.Equal(0, lfq[3]);
		}
	}
}
