using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MaxQuantPLibS.Basic;
using MsLib.Util;
using Xunit;
using Xunit.Abstractions;

namespace Tests.Pipeline
{
	/// <summary>
	/// The workflow's library matching on the tiny run of <see cref="WorkflowRunTests"/>.
	/// </summary>
	public class LibraryMatchTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N"));
		private readonly ITestOutputHelper output;

		public LibraryMatchTests(ITestOutputHelper output)
		{
			this.output = output;
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// A library of the three peptides' doubly charged precursors at their apex times, and one
		/// precursor the run does not hold, matched to the run's features.
		/// </summary>
		[Fact]
		public void LibraryMatchFindsThePlantedPrecursors()
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			double[] mzs = WorkflowRunTests.peptides.Select(p => AminoAcids.CalcMonoisotopicMass(p) / 2 + Molecule.massProton).ToArray();
			string library = Path.Combine(folder, "library.txt");
			File.WriteAllLines(library, new[] {"precursor_mz\tMS2 retention time\tprecursor_charge\trun_name"}
				.Concat(mzs.Select((mz, i) => mz.ToString("F5", inv) + "\t" + (10.5 + 0.25 * i).ToString(inv) + "\t2\ttiny"))
				.Concat(new[] {"777.77700\t10.6\t2\ttiny"}));
			string txt = WorkflowRunTests.Run(folder, output, p =>
			{
				p.groups[0].matchLibraryFromFile = true;
				p.groups[0].libraryFile = library;
				p.groups[0].matchLibraryMassTolPpm = 20;
				p.groups[0].matchLibraryTimeTolMin = 1;
			}, WorkflowRunTests.RawText());
			string table = Path.Combine(txt, "libraryMatch.txt");
			double[] found = WorkflowRunTests.Column(table, "m/z").Select(x => double.Parse(x, inv)).ToArray();
			double[] errors = WorkflowRunTests.Column(table, "Mass error [ppm]").Select(x => double.Parse(x, inv)).ToArray();
			Assert.Equal(mzs.Length, found.Length);
			foreach (double mz in mzs)
			{
				Assert.Contains(found, f => Math.Abs(f - mz) < 1e-4);
			}
			Assert.All(errors, e => Assert.True(Math.Abs(e) < 20, e + " ppm"));
		}

		/// <summary>
		/// Without a label column the label partner is sought at the feature's own m/z, so the
		/// partner is the feature itself and its error from the expected position is nil.
		/// </summary>
		[Fact]
		public void LibraryMatchLabelErrorIsFromTheExpectedPartnerPosition()
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			double mz = AminoAcids.CalcMonoisotopicMass(WorkflowRunTests.peptides[0]) / 2 + Molecule.massProton;
			string library = Path.Combine(folder, "library.txt");
			File.WriteAllLines(library, new[] {"precursor_mz\tMS2 retention time\tprecursor_charge\trun_name", mz.ToString("F5", inv) + "\t10.5\t2\ttiny"});
			string txt = WorkflowRunTests.Run(folder, output, p =>
			{
				p.groups[0].matchLibraryFromFile = true;
				p.groups[0].libraryFile = library;
				p.groups[0].matchLibraryMassTolPpm = 20;
				p.groups[0].matchLibraryTimeTolMin = 1;
				p.groups[0].matchLabelTimeTolMin = 1;
			}, WorkflowRunTests.RawText());
			string table = Path.Combine(txt, "libraryMatch.txt");
			string[] labelMz = WorkflowRunTests.Column(table, "m/z (label)");
			Assert.Single(labelMz);
			Assert.Equal(WorkflowRunTests.Column(table, "m/z (feature)")[0], labelMz[0]);
			double error = double.Parse(WorkflowRunTests.Column(table, "m/z (label) error [mDa]")[0], inv);
			Assert.True(Math.Abs(error) < 1e-3, error + " mDa");
		}
	}
}
