using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using MsLib.Data.Peptide;
using Xunit;

namespace Tests.MaxQuantPLibSAif
{
	public class CrosslinkPeptideSetTests
	{
		// Mono-links of one linker end: each K is a binding site; the protein N-terminus is one
		// more site only when that end reacts with it. 2 sites (max 1 saturated, 1 unsaturated)
		// give the states (sat, unsat) = (0,1), (1,0); 3 sites add (1,1).
		private static long MonoLinkStates(bool proteinNterm)
		{
			string folder = Path.Combine(Path.GetTempPath(), "xlps_" + Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			try
			{
				PeptideSet ps = new PeptideSet(folder);
				DatabasePeptide p = new DatabasePeptide("PEPKTIDEK", 0, true, false, 0, null, false);
				CrossLinker linker = new CrossLinker("DSS", "K", true, false, "K", true, false, "C8H10O2", "C8H12O3", "C8H10O2");
				ps.AddCrosslinkSingle(p, linker, 1, 1, new HashSet<char> { 'K' }, proteinNterm, false);
				ps.Finish2();
				ps.Finish(1, folder, false);
				long count = ps.Count;
				ps.Dispose();
				return count;
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void ProteinNterminusCountsAsSiteOnlyWhenTheEndReactsWithIt()
		{
			Assert.Equal(2, MonoLinkStates(false));
			Assert.Equal(3, MonoLinkStates(true));
		}
	}
}
