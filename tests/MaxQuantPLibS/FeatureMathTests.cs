using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Features;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class FeatureMathTests
	{
		[Fact]
		public void BootstrapWeightedMeanIsCloseToTheWeightedMean()
		{
			double[] masses = {1000.000, 1000.002, 1000.004, 1000.001, 1000.003};
			double[] weights = {1, 4, 1, 2, 2};
			double mean = FeatureDetectionUtil.BootstrapWeightedMean(masses, weights);
			Assert.InRange(mean, 1000.0020 - 0.0004, 1000.0020 + 0.0004);
			Assert.Equal(mean, FeatureDetectionUtil.BootstrapWeightedMean(masses, weights));
			Assert.Equal(500.5, FeatureDetectionUtil.BootstrapWeightedMean(new[] {500.5, 500.5}, new[] {1.0, 3.0}), 10);
		}

		[Fact]
		public void LabelDeltasCountLabelledResidues()
		{
			string[][] labels = {new string[0], new[] {"Arg10", "Lys8"}};
			double[] deltas = ReQuantification.CalcLabelDeltas(labels, "PEPTKIDEKR");
			double lys8 = Tables.Modifications["Lys8"].DeltaMass;
			double arg10 = Tables.Modifications["Arg10"].DeltaMass;
			Assert.Equal(0.0, deltas[0]);
			Assert.Equal(2 * lys8 + arg10, deltas[1], 6);
			// Seen in the heavy state, the light partner lies the label mass lower.
			double[] shifts = ReQuantification.CalcDeltasForNplets(1, deltas);
			Assert.Equal(-(2 * lys8 + arg10), shifts[0], 6);
			Assert.Equal(0.0, shifts[1]);
		}

		[Fact]
		public void RatioNormalizationDividesByTheMedianRatioOfTheLabelCounts()
		{
			// Curve for peptides with one labelled residue of the first kind: median log10 ratio 0.3.
			var medians = new Dictionary<int, LinearInterpolator>
			{
				{ReQuantification.GetMedianKey(new[] {1, 0}, 3), new LinearInterpolator(0.3)}
			};
			ReQuantification.GetRatioNorm(4, 1e7, out double rnorm, medians, new[] {1, 0}, 3);
			Assert.Equal(4 / Math.Pow(10, 0.3), rnorm, 10);
			ReQuantification.GetRatioNorm(4, 1e7, out rnorm, medians, new[] {0, 1}, 3);
			Assert.Equal(4.0, rnorm);
		}

		[Fact]
		public void RequantifiedRatioNormalizationReportsAMissingCurvesFile()
		{
			// A peak list whose normalization curves were never written: the step fails (and its error
			// is reported) rather than keeping the ratio unnormalized.
			var peakList = new PeakListLayer(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
			var normalize = typeof(ReQuantification).GetMethod("Normalize", BindingFlags.NonPublic | BindingFlags.Static);
			var e = Assert.Throws<TargetInvocationException>(() => normalize.Invoke(null, new object[] {peakList, 2.0, 1e6, new[] {1, 0}, 3, 1, 0}));
			Assert.IsAssignableFrom<IOException>(e.InnerException);
		}
	}
}
