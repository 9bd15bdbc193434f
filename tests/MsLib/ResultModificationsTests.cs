using BaseLibS.Mol;
using MsLib.Search;
using Xunit;

namespace Tests.MsLib
{
	public class ResultModificationsTests
	{
		// Search result lines carry the modifications as PeptideModificationState.ToString();
		// reading the line back must give the same state.
		[Fact]
		public void ModificationsWrittenToAResultLineAreReadBack()
		{
			ushort oxidation = Tables.Modifications["Oxidation (M)"].Index;
			ushort acetyl = Tables.Modifications["Acetyl (Protein N-term)"].Index;
			PeptideModificationState state = new PeptideModificationState(6) {NTermModification = acetyl};
			state.SetModificationAt(2, oxidation);
			string text = state.ToString();
			Assert.Equal(acetyl + ";,," + oxidation + ",,,;", text);
			Assert.Equal(state, AndromedaMonoPeptide.ParseModifications(text, 6));
		}
	}
}
