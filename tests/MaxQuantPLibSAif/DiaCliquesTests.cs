using System.Linq;
using MaxQuantPLibS.Dia.Lib;
using Xunit;

namespace Tests.MaxQuantPLibSAif
{
	public class DiaCliquesTests
	{
		// Co-eluting fragment nodes are grouped into pseudo spectra as the maximal cliques of
		// their graph: a triangle 0-1-2 with a pendant edge 2-3 gives {0,1,2} and {2,3}.
		[Fact]
		public void MaximalCliquesOfTriangleWithPendantEdge()
		{
			var edges = new[] { (0, 1), (1, 2), (0, 2), (2, 3) };
			string[] cliques = edges.FindCliques().Select(c => string.Join(",", c.OrderBy(x => x))).OrderBy(s => s).ToArray();
			Assert.Equal(new[] { "0,1,2", "2,3" }, cliques);
		}
	}
}
