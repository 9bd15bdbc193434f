/*
 * Tests PEP-based decoy filtering of identifications and the cross-link covariance collector. The
 * first test stores eight scans with one hit each in a temporary file. It asks for the PEP
 * threshold at two FDR levels, applies one threshold and reads the rewritten file back. The second
 * test checks that a class never given scores yields the covariance of an empty collector.
 */
using System.IO;
using System.Linq;
using MaxQuantPLibS.Search;
using MsLib.Search;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class FdrFilterTests
	{
		private static AndromedaPeptide Hit(string sequence, double pep)
		{
			// A tab-separated result line with the sequence in the first column; only the PEP is
			// set afterwards.
			var p = new AndromedaPeptide(sequence + "\t100\t1000.5\t0.001\t\t\t2\tFalse", null);
			p.Pep = pep;
			return p;
		}

		[Fact]
		public void PepThresholdIsTheLargestPepAtWhichDecoysPerTargetStayWithinTheFdr()
		{
			// in PEP order: target, target, decoy, target, target, decoy, decoy, target
			double[] peps = {0.03, 0.01, 0.06, 0.02, 0.05, 0.04, 0.08, 0.07};
			bool[] target = {false, true, false, true, true, true, true, false};
			string file = Path.Combine(Path.GetTempPath(), "p-rest-" + Path.GetRandomFileName());
			try
			{
				var ids = new Identifications(file);
				// Scan numbers run 1..8, so scan i+1 holds the hit with peps[i].
				ids.SetData(Enumerable.Range(1, peps.Length).ToArray(),
					peps.Select((p, i) => new[] {Hit("PEPTIDE" + (char)('A' + i) + "K", p)}).ToArray(),
					peps.Select(_ => (object)new ushort[0]).ToArray(), target);
				// 1 decoy per 4 targets is reached again at PEP 0.05, after 1/2 and 1/3 fail
				Assert.Equal(0.05, AndromedaEnhancement.FindReverseHitThresholdValue(ids, 0.25));
				// With FDR 0 no decoy may pass, so the threshold stops at 0.02, the last target
				// before the first decoy at 0.03.
				Assert.Equal(0.02, AndromedaEnhancement.FindReverseHitThresholdValue(ids, 0.0));
				AndromedaEnhancement.ApplyReverseHitThreshold(ids, 0.05);
				var read = new Identifications(file);
				Assert.Equal(5, read.Count);
				// PEPs up to 0.05 are kept: 0.03, 0.01, 0.02, 0.05 and 0.04, at scans 1, 2, 4, 5
				// and 6.
				Assert.Equal(new[] {1, 2, 4, 5, 6}, read.ScanNumbers);
				// The decoy at PEP 0.03 lies below the threshold and stays.
				Assert.Equal(1, read.HighestScoringCorrect.Count(c => !c));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void CrosslinkCovarianceOfAClassWithoutScoresIsThatOfNoSamples()
		{
			// Scores were collected for identification class 0 only.
			var cc = new CovarianceCollectorCross();
			cc.Add(80, 2.3, 0);
			cc.Add(95, 2.6, 0);
			// global:: is needed because inside Tests.MaxQuantPLibS the name MaxQuantPLibS would
			// resolve to this test namespace.
			Assert.Equal(new global::MaxQuantPLibS.Search.CovarianceCollector().GetCovariance(), cc.GetCovariance(1));
		}
	}
}
