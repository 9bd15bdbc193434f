/*
 * Checks that HCD fragmentation of an unmodified peptide gives its b and y ion masses. It asks the
 * fragmentation type for the query masses together with their peak annotations, then looks up
 * single masses by label.
 */
using System.Linq;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Fragment;
using Xunit;

namespace Tests.MsLib
{
	public class FragmentMassTests
	{
		private static double[] HcdMasses(string sequence, int charge, out PeakAnnotation[] annotation)
		{
			// The modification info and state are only sized to the sequence, so every residue is
			// unmodified; the test relies on the annotation array lining up index for index with
			// the returned masses.
			return FragmentationType.hcd.GetQueryMasses(sequence, null, null, null, null,
				new PeptideModificationInfo(sequence.Length), new PeptideModificationState(sequence.Length), charge,
				out annotation, out short[] _, false, out short[] _, out short[] _, false, false, false, false, false,
				false, new double[0], new char[0], null, null, null);
		}

		[Fact]
		public void HcdFragmentsOfPeptideAreTheBAndYIons()
		{
			// PEPTIDE: y1 = E + H2O + H+, y2 = DE + H2O + H+, b2 = PE + H+, b3 = PEP + H+.
			double[] masses = HcdMasses("PEPTIDE", 2, out PeakAnnotation[] annotation);
			string[] labels = PeakAnnotation.ToStrings(annotation);
			Assert.Equal(148.06043, masses[System.Array.IndexOf(labels, "y1")], 4);
			Assert.Equal(263.08738, masses[System.Array.IndexOf(labels, "y2")], 4);
			Assert.Equal(227.10263, masses[System.Array.IndexOf(labels, "b2")], 4);
			Assert.Equal(324.15539, masses[System.Array.IndexOf(labels, "b3")], 4);
			// y1..y6 and b2..b6 plus the a2 ion.
			Assert.Equal(6, labels.Count(l => l.StartsWith("y")));
			Assert.Equal(5, labels.Count(l => l.StartsWith("b")));
			Assert.Contains("a2", labels);
		}
	}
}
