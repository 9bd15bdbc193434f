/*
 * Checks that clusters are the connected components of the edge graph, with each side's indices
 * sorted.
 */
using MaxQuantPLibS.Neucode;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class NeighbourListBipartiteTests
	{
		[Fact]
		public void ClustersAreTheConnectedComponentsOfBothSides()
		{
			NeighbourListBipartite n = new NeighbourListBipartite();
			n.Add(5, 0);
			n.Add(2, 1);
			n.Add(5, 1);
			n.Add(7, 3);
			// A repeated edge; the expected clusters show that it changes nothing.
			n.Add(2, 1);
			n.GetAllClusters(out int[][] left, out int[][] right);
			Assert.Equal(new[] {new[] {2, 5}, new[] {7}}, left);
			Assert.Equal(new[] {new[] {0, 1}, new[] {3}}, right);
		}
	}
}
