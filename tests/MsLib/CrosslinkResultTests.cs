using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BaseLibS.Mol;
using MsLib.Fragment;
using MsLib.Search;
using Xunit;

namespace Tests.MsLib
{
	public class CrosslinkResultTests
	{
		private const double proton = 1.00727646688;

		// Singly charged b and y ions of the residues before and after the linked residue at 'link',
		// i.e. the fragments that do not carry the link.
		private static IEnumerable<double> UnlinkedIons(string seq, int link)
		{
			for (int i = 1; i <= link; i++)
			{
				yield return AminoAcids.CalcMonoisotopicMass(seq.Substring(0, i)) - Molecule.massWater + proton;
			}
			for (int i = link + 1; i < seq.Length; i++)
			{
				yield return AminoAcids.CalcMonoisotopicMass(seq.Substring(i)) + proton;
			}
		}

		private const string seq1 = "ELVISKLIVESR", seq2 = "AGLDEKVIR";
		private static readonly CrossLinker dss = new CrossLinker("DSS", "K", false, false, "K", false, false, "C8H10O2", "C8H12O3", "C8H10O2");

		// Scores seq1 and seq2, linked once, against a spectrum of their unlinked ions with the
		// cross-link scorer 'scorer'; tail holds the arguments that follow the linker, and args
		// comes back with the outputs filled in.
		private static double ScoreDssPair(Type scorer, Modification2[] mods, int[] counts, object[] tail, out object[] args)
		{
			double[] masses = UnlinkedIons(seq1, 5).Concat(UnlinkedIons(seq2, 5)).Distinct().OrderBy(m => m).ToArray();
			float[] intensities = Enumerable.Repeat(100f, masses.Length).ToArray();
			int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(masses, intensities, 100);
			bool[] bins = AndromedaScorePositioning.CalcBins(out double f, masses, 20, true);
			double mass = AminoAcids.CalcMonoisotopicMass(seq1) + AminoAcids.CalcMonoisotopicMass(seq2) + dss.LinkedMass;
			MethodInfo calc = scorer.GetMethod("CalcAndromedaScore", BindingFlags.Static | BindingFlags.NonPublic);
			args = new object[]
			{
				20.0, true, 12, 100.0, seq1, seq2, (ushort)1, (ushort)0, new Modification2[0], mods, counts,
				masses, specTopx, null, null, null, null, null, 2, null, null, FragmentationType.hcd, false, false, null, false, false,
				false, 100, mass, 1, false, false, null, new double[0], new char[0], null, null, bins, f, dss
			}.Concat(tail).ToArray();
			return (double)calc.Invoke(null, args);
		}

		// The cross-link scorer's result for a spectrum of two K-K linked peptides, written as the
		// search writes a result line and read back as the identification filters see it: each
		// peptide has its own matched fragments (b2.., y1..; minMatchXl defaults to 2) and the link sits
		// on the Ks.
		[Fact]
		public void LinkedCandidateCarriesMatchesOfEachPeptideAndItsPattern()
		{
			double score = ScoreDssPair(typeof(AndromedaScoreLinked), new Modification2[0], new int[0], new object[] {false, null}, out object[] args);
			double mass = (double)args[29];
			string line = seq1 + "\t" + score + "\t" + mass + "\t0\t\t\t3\tFalse\t" + seq2 + "\t\t\tFalse\t" + args[args.Length - 1];
			AndromedaPeptide peptide = new AndromedaPeptide(line, null);
			Assert.Equal(new[] {10, 7}, new[] {peptide.Peptide1.Nmatches, peptide.Peptide2.Nmatches});
			Assert.True(peptide.Peptide1.PartialScore > 0 && peptide.Peptide2.PartialScore > 0, line);
			Assert.Equal("6:6;", peptide.LinkPatternData.InterLinks);
		}

		// Joining two fragment lists drops the list-2 copy of a mass both lists hold, also when list 2
		// is not in ascending order.
		[Fact]
		public void JoinDropsTheSharedMassFromUnsortedSecondList()
		{
			MethodInfo join = typeof(AndromedaScoreLinked).GetMethod("Join", BindingFlags.Static | BindingFlags.NonPublic, null,
				new[] {typeof(double[]), typeof(short[]), typeof(int), typeof(double[]), typeof(short[]), typeof(int), typeof(double[]).MakeByRefType(), typeof(short[]).MakeByRefType()}, null);
			object[] args = {new[] {100.0, 300.0}, new short[] {-1, -1}, 2, new[] {300.0, 400.0, 200.0}, new short[] {-1, -1, -1}, 3, null, null};
			join.Invoke(null, args);
			Assert.Equal(new[] {100.0, 300.0, 400.0, 200.0}, (double[])args[6]);
		}

		// Joining the connected scorer's two y series keeps each peptide-2 ion linked to its own
		// neighbours, shifted past peptide 1's ions.
		[Fact]
		public void ConnectedJoinKeepsTheNeighboursOfSecondPeptide()
		{
			MethodInfo join = typeof(AndromedaScoreLinkedConnected).GetMethod("Join", BindingFlags.Static | BindingFlags.NonPublic);
			object[] args = {new[] {175.119, 262.151}, new short[] {-1, -1}, new short[] {-1, 0}, new short[] {1, -1}, 2,
				new[] {175.119, 288.203, 387.271}, new short[] {-1, -1, -1}, new short[] {-1, 0, 1}, new short[] {1, 2, -1}, 3, null, null, null, null};
			join.Invoke(null, args);
			Assert.Equal(new short[] {-1, 0, -1, 2, 3}, (short[])args[12]);
			Assert.Equal(new short[] {1, -1, 3, 4, -1}, (short[])args[13]);
		}

		// A variable modification listed with count 0 leaves the pair as it is: the score is that of
		// the pair scored without it.
		[Fact]
		public void ModificationWithCountZeroScoresLikeNoModification()
		{
			object[] tail = {false, null};
			Modification2[] oxidation = {new Modification2("Oxidation (M)")};
			Assert.Equal(ScoreDssPair(typeof(AndromedaScoreLinked), new Modification2[0], new int[0], tail, out _),
				ScoreDssPair(typeof(AndromedaScoreLinked), oxidation, new[] {0}, tail, out _));
		}

		// The same for the scorer of connected fragment series.
		[Fact]
		public void ConnectedScorerScoresModificationWithCountZeroLikeNoModification()
		{
			object[] tail = {0.5f, 0.5f, 0.5f, false, 100.0};
			Modification2[] oxidation = {new Modification2("Oxidation (M)")};
			Assert.Equal(ScoreDssPair(typeof(AndromedaScoreLinkedConnected), new Modification2[0], new int[0], tail, out _),
				ScoreDssPair(typeof(AndromedaScoreLinkedConnected), oxidation, new[] {0}, tail, out _));
		}
	}
}
