/*
 * Assembles triplets from light-medium, light-heavy and medium-heavy pair lists: FindFullTriangles
 * first takes triplets whose three pairs all exist, removing the used and competing pairs and
 * adding their clusters to twins, then FindTwoSidedTriangles builds triplets from the remaining
 * light-medium and medium-heavy pairs.
 */
using System.Collections.Generic;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Features;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class SilacTripletTests
	{
		/// <summary>
		/// Apart from the two cluster indices, every pair gets identical arguments, so only the
		/// indices steer the assembly.
		/// </summary>
		private static LabelPair Pair(int light, int heavy) => new LabelPair(light, heavy, new[] {1}, 0.9, 0.9, 1, 0);

		[Fact]
		public void TripletsAreTakenFromThreePairsFirstThenFromTwo()
		{
			// clusters 0, 1, 2: light-medium, light-heavy and medium-heavy pairs all found;
			// clusters 10, 11, 12: only light-medium and medium-heavy; pair 1-12 is a competing
			// pair of cluster 1, which the full triplet uses up
			LabelPair[] p01 = {Pair(0, 1), Pair(10, 11)};
			LabelPair[] p02 = {Pair(0, 2)};
			LabelPair[] p12 = {Pair(1, 2), Pair(11, 12), Pair(1, 12)};
			var twins = new HashSet<int>();
			LabelPair[,] full = LabelAssembly.FindFullTriangles(ref p01, ref p02, ref p12, twins);
			Assert.Equal(1, full.GetLength(0));
			Assert.Equal((0, 1), (full[0, 0].Index1, full[0, 0].Index2));
			Assert.Equal((0, 2), (full[0, 1].Index1, full[0, 1].Index2));
			Assert.Equal((1, 2), (full[0, 2].Index1, full[0, 2].Index2));
			Assert.Equal(new[] {0, 1, 2}, twins);
			Assert.Single(p01);
			Assert.Empty(p02);
			Assert.Single(p12);
			LabelPair[,] twoSided = LabelAssembly.FindTwoSidedTriangles(ref p01, ref p02, ref p12, twins);
			Assert.Equal(1, twoSided.GetLength(0));
			Assert.Equal(10, twoSided[0, 0].Index1);
			// The missing light-heavy side is left null in the middle column.
			Assert.Null(twoSided[0, 1]);
			Assert.Equal(12, twoSided[0, 2].Index2);
			Assert.Empty(p01);
			Assert.Empty(p12);
		}
	}
}
