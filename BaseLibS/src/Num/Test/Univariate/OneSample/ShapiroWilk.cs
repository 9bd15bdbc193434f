/*
 * Sorts the non-NaN values and gets the weights a from Coefficients, which approximates expected
 * normal order statistics by bisection on NormalCdf plus correction polynomials. W is (sum of a_i
 * x_(i))^2 divided by the sum of squared deviations. For three values the p-value is exact.
 * Otherwise W is transformed into an approximately normal score whose upper tail is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num.Test.Univariate.OneSample {
    /// <summary>Shapiro-Wilk test of normality with Royston's (1992, 1995) approximations of the coefficients
    /// and of the distribution of W; for 3 to 5000 values. The statistic is W. The reference mean and the test
    /// side do not apply.</summary>
    public class ShapiroWilk : OneSampleTest {
        public override string Name => "Shapiro-Wilk test";

        public override double Test(IList<double> data, double mean, TestSide side, out double statistic) {
            double[] x = data.Where(v => !double.IsNaN(v)).ToArray();
            int n = x.Length;
            if (n < 3) {
                statistic = double.NaN;
                return double.NaN;
            }
            Array.Sort(x);
            double[] a = Coefficients(n);
            double xm = x.Average();
            double num = 0, den = 0;
            for (int i = 0; i < n; i++) {
                num += a[i] * x[i];
                den += (x[i] - xm) * (x[i] - xm);
            }
            // Identical values give a zero denominator, so W is undefined.
            if (den == 0) {
                statistic = double.NaN;
                return double.NaN;
            }
            // The cap keeps rounding from pushing W above 1, where log(1 - w) below would be NaN.
            double w = Math.Min(1.0, num * num / den);
            statistic = w;
            if (n == 3) {
                // W ranges from 0.75 to 1 for three values. W = 0.75 gives 6/pi * 0 = 0, and W = 1
                // gives 6/pi * (pi/2 - pi/3) = 1.
                double p3 = 6.0 / Math.PI * (Math.Asin(Math.Sqrt(w)) - Math.Asin(Math.Sqrt(0.75)));
                return Math.Max(0, Math.Min(1, p3));
            }
            double wt, mu, sigma;
            // For 4 to 11 values the score uses a log transform with an n-dependent gamma and
            // polynomials in n. Larger samples use log(1 - W) with polynomials in ln n.
            if (n <= 11) {
                double gamma = -2.273 + 0.459 * n;
                wt = -Math.Log(gamma - Math.Log(1 - w));
                mu = Poly(new[] {0.5440, -0.39978, 0.025054, -0.0006714}, n);
                sigma = Math.Exp(Poly(new[] {1.3822, -0.77857, 0.062767, -0.0020322}, n));
            } else {
                double ln = Math.Log(n);
                wt = Math.Log(1 - w);
                mu = Poly(new[] {-1.5861, -0.31082, -0.083751, 0.0038915}, ln);
                sigma = Math.Exp(Poly(new[] {-0.4803, -0.082676, 0.0030302}, ln));
            }
            // Smaller W makes wt larger and so the p-value smaller; only this upper tail counts as
            // evidence against normality.
            return 1 - SpecialFunctions.NormalCdf((wt - mu) / sigma);
        }

        /// <summary>
        /// Coefficients are antisymmetric: a[0] = -a[n-1], and so on inward. For n = 3 they are
        /// -sqrt(0.5), 0 and sqrt(0.5). m[i] is the normal quantile of (i + 0.625) / (n + 0.25);
        /// for n = 4, m[0] is the quantile of 0.625 / 4.25.
        /// </summary>
        private static double[] Coefficients(int n) {
            double[] a = new double[n];
            if (n == 3) {
                a[0] = -Math.Sqrt(0.5);
                a[2] = Math.Sqrt(0.5);
                return a;
            }
            double[] m = new double[n];
            double mm = 0;
            for (int i = 0; i < n; i++) {
                m[i] = InverseNormalCdf((i + 1 - 0.375) / (n + 0.25));
                mm += m[i] * m[i];
            }
            double u = 1.0 / Math.Sqrt(n);
            // The largest weight is m[n-1] normalized plus a correction polynomial in u =
            // 1/sqrt(n) with no constant term.
            double an = m[n - 1] / Math.Sqrt(mm) + Poly(new[] {0, 0.221157, -0.147981, -2.071190, 4.434685, -2.706056}, u);
            double phi;
            // Above five values the two outermost weights at each end are corrected. phi scales
            // the remaining m[i] so that the squares of all weights sum to 1.
            if (n > 5) {
                double an1 = m[n - 2] / Math.Sqrt(mm) +
                             Poly(new[] {0, 0.042981, -0.293762, -1.752461, 5.682633, -3.582633}, u);
                phi = (mm - 2 * m[n - 1] * m[n - 1] - 2 * m[n - 2] * m[n - 2]) / (1 - 2 * an * an - 2 * an1 * an1);
                for (int i = 2; i < n - 2; i++) {
                    a[i] = m[i] / Math.Sqrt(phi);
                }
                a[n - 2] = an1;
                // The lower end mirrors the upper end with opposite sign; a[0] and a[n-1] are set
                // last, after both branches.
                a[1] = -an1;
            } else {
                phi = (mm - 2 * m[n - 1] * m[n - 1]) / (1 - 2 * an * an);
                for (int i = 1; i < n - 1; i++) {
                    a[i] = m[i] / Math.Sqrt(phi);
                }
            }
            a[n - 1] = an;
            a[0] = -an;
            return a;
        }

        /// <summary>
        /// Evaluates the polynomial by Horner's rule, with c[i] multiplying x^i. For c = {1, 2, 3}
        /// and x = 2: r becomes 3, then 8, then 17, which equals 1 + 4 + 12.
        /// </summary>
        private static double Poly(double[] c, double x) {
            double r = 0;
            for (int i = c.Length - 1; i >= 0; i--) {
                r = r * x + c[i];
            }
            return r;
        }

        /// <summary>
        /// Inverts NormalCdf by bisection on [-40, 40], which works because NormalCdf is
        /// increasing. Halving the width of 80 until it is below 1e-14 takes about 53 steps, well
        /// within the 200-step limit.
        /// </summary>
        private static double InverseNormalCdf(double p) {
            double lo = -40, hi = 40;
            for (int i = 0; i < 200 && hi - lo > 1e-14; i++) {
                double mid = 0.5 * (lo + hi);
                if (SpecialFunctions.NormalCdf(mid) < p) {
                    lo = mid;
                } else {
                    hi = mid;
                }
            }
            return 0.5 * (lo + hi);
        }
    }
}
