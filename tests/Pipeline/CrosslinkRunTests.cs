using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BaseLibS.Mol;
using MaxQuantPLibS.Basic;
using Xunit;

namespace Tests.Pipeline
{
	public partial class WorkflowRunTests
	{
		private const string linkedProtein = "MAGRGLDEVKPANLIRFAGNEKPLVDQRWLNEAGIPDLR";
		private const string linked1 = "GLDEVKPANLIR", linked2 = "FAGNEKPLVDQR";

		/// <summary>
		/// b and y ions (charges 1 and 2) of a peptide whose residue at index link is joined to a
		/// partner of mass partner: the fragments holding that residue carry the partner with them.
		/// </summary>
		private static IEnumerable<double> LinkedIons(string seq, int link, double partner)
		{
			for (int i = 2; i < seq.Length; i++)
			{
				double b = AminoAcids.CalcMonoisotopicMass(seq.Substring(0, i)) - Molecule.massWater + (i > link ? partner : 0);
				double y = AminoAcids.CalcMonoisotopicMass(seq.Substring(seq.Length - i)) + (seq.Length - i <= link ? partner : 0);
				foreach (double m in new[] {b, y})
				{
					yield return m + Molecule.massProton;
					yield return m / 2 + Molecule.massProton;
				}
			}
		}

		// A group with the DSS crosslinker searches the MS2 scans of a K-K linked peptide pair: the
		// crosslinkMsms table lists the pair and the linked lysines.
		[Fact]
		public void CrosslinkSearchListsThePlantedPairAndItsLinkedResidues()
		{
			double linker = Tables.CrossLinkers["DSS"].LinkedMass;
			double m1 = AminoAcids.CalcMonoisotopicMass(linked1), m2 = AminoAcids.CalcMonoisotopicMass(linked2);
			List<Tuple<double, int, double[]>> ions = new List<Tuple<double, int, double[]>>
			{
				Tuple.Create(m1 + m2 + linker, 3, LinkedIons(linked1, 5, m2 + linker).Concat(LinkedIons(linked2, 5, m1 + linker)).Where(m => m > 100 && m < 2000).ToArray())
			};
			// Spectra that explain nothing, for the target-decoy statistics: precursors of N-terminally
			// linked pairs of the second protein's tryptic peptides and of the reversed ones, a few of
			// their fragments amid random peaks.
			string[] tryptic = Regex.Matches(otherProtein, "[^KR]*[KR]").Cast<Match>().Select(m => m.Value).Where(p => p.Length >= 8 && p.Length <= 20).ToArray();
			Random random = new Random(3);
			for (int k = 0; k < 8; k++)
			{
				string a = tryptic[k / 2 * 2], b = tryptic[k / 2 * 2 + 1];
				if (k % 2 == 1)
				{
					a = new string(a.Substring(0, a.Length - 1).Reverse().ToArray()) + a[a.Length - 1];
					b = new string(b.Substring(0, b.Length - 1).Reverse().ToArray()) + b[b.Length - 1];
				}
				double ma = AminoAcids.CalcMonoisotopicMass(a), mb = AminoAcids.CalcMonoisotopicMass(b);
				ions.Add(Tuple.Create(ma + mb + linker, 3, LinkedIons(a, -1, mb + linker).Concat(LinkedIons(b, -1, ma + linker))
					.Where(m => m > 100 && m < 2000 && random.NextDouble() < 0.3).Concat(Enumerable.Range(0, 20).Select(j => 150 + 1200 * random.NextDouble())).ToArray()));
			}
			File.WriteAllText(Path.Combine(folder, "tiny.fasta"), ">sp|P0TST1|TST1_HUMAN Test protein one\n" + protein + "\n>sp|P0TST2|TST2_HUMAN Test protein two\n" +
				otherProtein + "\n>sp|P0TST3|TST3_HUMAN Test protein three\n" + linkedProtein + "\n");
			string txt = Run(folder, output, p =>
			{
				GroupParams group = p.groups[0];
				group.crosslinkSearch = true;
				group.crossLinker = "DSS";
				group.crosslinkMode = "AllProteinsXAllProteins";
				// The values the crosslink panel starts with.
				group.minPepLenXl = group.minPairedPepLenXl = 6;
				group.minMatchXl = 2;
				group.crosslinkMaxMonoUnsaturated = group.crosslinkMaxMonoSaturated = 1;
				group.crosslinkMaxDiUnsaturated = group.crosslinkMaxDiSaturated = 2;
			}, RawText(null, null, ions.ToArray()));

			string table = Path.Combine(txt, "crosslinkMsms.txt");
			string[] seq1 = Column(table, "Sequence1"), seq2 = Column(table, "Sequence2");
			int row = Enumerable.Range(0, seq1.Length).FirstOrDefault(i => new[] {seq1[i], seq2[i]}.OrderBy(s => s).SequenceEqual(new[] {linked2, linked1}), -1);
			Assert.True(row >= 0, "The pair is not in crosslinkMsms.txt:\n" + File.ReadAllText(table));
			// Positions in the peptides (1-based), the linked residue, and the residues' protein positions.
			Assert.Equal(new[] {"6;", "K;", "6;", "K;"}, new[] {"Pep_InterLink1", "AA_InterLink1", "Pep_InterLink2", "AA_InterLink2"}.Select(c => Column(table, c)[row]));
			Assert.Equal(new[] {"10;", "22;"}, new[] {"Pro_InterLink1", "Pro_InterLink2"}.Select(c => Column(table, c)[row]).OrderBy(p => p));
		}
	}
}
