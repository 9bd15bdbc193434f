/*
 * Fits piecewise-linear smoothing curves to synthetic mass deviations of known shape, in one
 * dimension (time) and in two (time plus m/z), and checks the curves at knots and the fitted
 * values at single points.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;
using MaxQuantPLibS.Matching;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class RecalibrationFitTests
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
				// Slope 0.06 per minute: 0.06 × 50 = 3 at the 50-minute knot and 1.5 at 25.
				y[i] = Math.Min(x[i], 50) * 0.06;
			}
			double[] knots = {0, 25, 50, 75, 99.5};
			RecalibrationFit.SmoothCurves1D(x, y, out double[] fitted, out LinearInterpolator curve, knots,
				new double[knots.Length], 1000);
			Assert.Equal(1.5, curve.Get(25), 3);
			Assert.Equal(3.0, curve.Get(80), 3);
			// x[37] = 18.5 minutes, so the fitted value must be 0.06 × 18.5 = 1.11.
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
			// Index 100 is i = 4, j = 16 (4 × 21 + 16): 0.4 + 0.8 = 1.2, the sum the two fitted
			// parts must reproduce.
			Assert.Equal(dm[100], s1[100] + s2[100], 3);
		}
	}
}
