using System;
using BaseLibS.Mol;
using MsLib.Data.Psm;
using MsLib.Search;
using Xunit;

namespace Tests.MaxQuantPLibSTable
{
	public class CrosslinkTableDataTests
	{
		// The cross-link table annotates spectra with the group's fixed modifications placed on the
		// sequence: residue modifications on every matching residue, terminal ones only where the
		// terminal residue fits.
		[Fact]
		public void FixedModificationsArePlacedOnMatchingResiduesAndTermini()
		{
			string[] fixedMods = {"Carbamidomethyl (C)", "Gln->pyro-Glu"};
			ushort cam = Tables.Modifications["Carbamidomethyl (C)"].Index;
			ushort pyro = Tables.Modifications["Gln->pyro-Glu"].Index;

			PeptideModificationState q = MsmsHit.GetFixedAndLabelModifications(fixedMods, "QCAC");
			Assert.Equal(pyro, q.NTermModification);
			Assert.Equal(new[] {PeptideModificationState.unmodified, cam, PeptideModificationState.unmodified, cam}, q.Modifications);

			PeptideModificationState a = MsmsHit.GetFixedAndLabelModifications(fixedMods, "ACDK");
			Assert.Equal(PeptideModificationState.unmodified, a.NTermModification);
			Assert.Equal(cam, a.GetModificationAt(1));
		}

		// The link pattern text the cross-link table splits into its five columns: sites (0 =
		// N-terminus, residue i = i + 1) are the positions the table reads, empty fields are "-".
		[Fact]
		public void LinkPatternTextGivesPeptidePositionsPerField()
		{
			LinkPatternResult pattern = new LinkPatternResult(new[] {Tuple.Create(3, 1)}, null, null, null, new[] {0});
			LinkPatternData data = new LinkPatternData(pattern, 5, 4);
			Assert.Equal("3:1;\t-\t-\t-\t0;", data.ToString());
			LinkPatternData back = LinkPatternData.Parse(data.ToString());
			Assert.Equal("3:1;", back.InterLinks);
			Assert.Equal("-", back.DeadEnds1);
			Assert.Equal("0;", back.DeadEnds2);
		}
	}
}
