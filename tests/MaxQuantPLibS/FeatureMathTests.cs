using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Matching;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class FeatureMathTests
	{
		[Fact]
		public void RecalibrationFitRecoversAPiecewiseLinearDeviation()
		{
			// A mass deviation that rises from 0 to 3 ppm over the first 50 minutes and then stays.
			double[] x = new double[200];
			double[] y = new double[x.Length];
			for (int i = 0; i < x.Length; i++)
			{
				x[i] = 0.5 * i;
				y[i] = Math.Min(x[i], 50) * 0.06;
			}
			double[] knots = {0, 25, 50, 75, 99.5};
			RecalibrationFit.SmoothCurves1D(x, y, out double[] fitted, out LinearInterpolator curve, knots,
				new double[knots.Length], 1000);
			Assert.Equal(1.5, curve.Get(25), 3);
			Assert.Equal(3.0, curve.Get(80), 3);
			Assert.Equal(y[37], fitted[37], 3);
		}

		[Fact]
		public void RecalibrationFit2DSeparatesTimeAndMzTerms()
		{
			// deviation = 0.02 * time + 0.001 * (m/z - 400): the m/z term is 0 at the first m/z knot.
			List<double> t = new List<double>(), mz = new List<double>(), dm = new List<double>();
			for (int i = 0; i <= 20; i++)
			{
				for (int j = 0; j <= 20; j++)
				{
					t.Add(5 * i);
					mz.Add(400 + 50 * j);
					dm.Add(0.02 * 5 * i + 0.001 * 50 * j);
				}
			}
			RecalibrationFit.SmoothCurves2D(t.ToArray(), mz.ToArray(), dm.ToArray(), out double[] s1, out double[] s2,
				out LinearInterpolator ft, out LinearInterpolator fmz, new double[] {0, 50, 100},
				new double[] {400, 900, 1400}, new double[5], 1000);
			Assert.Equal(1.0, ft.Get(50), 3);
			Assert.Equal(0.5, fmz.Get(900), 3);
			Assert.Equal(dm[100], s1[100] + s2[100], 3);
		}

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
	}
}
