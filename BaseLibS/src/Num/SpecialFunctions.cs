/*
 * Provides the special functions behind the library's distribution functions and p-values. LnGamma
 * underlies both IncompleteBeta and IncompleteGamma. IncompleteGamma feeds Erfc, and Erfc feeds
 * NormalCdf. IncompleteBeta feeds StudentTCdf. PValue turns a distribution-function value into a
 * p-value for the chosen side. The only shared state is the read-only coefficient table used by
 * LnGamma, so every method depends only on its arguments.
 */
using System;

namespace BaseLibS.Num {
    /// <summary>Gamma, beta and error functions and the distribution functions built on them.</summary>
    public static class SpecialFunctions {
        private static readonly double[] lanczos = {
            57.1562356658629235, -59.5979603554754912, 14.1360979747417471, -0.491913816097620199,
            .339946499848118887e-4, .465236289270485756e-4, -.983744753048795646e-4, .158088703224912494e-3,
            -.210264441724104883e-3, .217439618115212643e-3, -.164318106536763890e-3, .844182239838527433e-4,
            -.261908384015814087e-4, .368991826595316234e-5
        };

        /// <summary>ln(Gamma(x)) for x &gt; 0 (Lanczos approximation, about 15 digits).</summary>
        public static double LnGamma(double x) {
            double y = x;
            // tmp becomes (x + 0.5) * ln(x + offset) - (x + offset), the power-and-exponential
            // part of the approximation, kept in log form.
            double tmp = x + 5.24218750000000000;
            tmp = (x + 0.5) * Math.Log(tmp) - tmp;
            double ser = 0.999999999999997092;
            for (int j = 0; j < lanczos.Length; j++) {
                // y is incremented before the division, so table entry j is divided by x + j + 1;
                // for example, entry 0 is divided by x + 1.
                ser += lanczos[j] / ++y;
            }
            // The division by x inside the logarithm shifts the series, which is built around x +
            // 1, back to Gamma(x).
            return tmp + Math.Log(2.5066282746310005 * ser / x);
        }

        /// <summary>Regularized incomplete beta function I_x(a, b).</summary>
        public static double IncompleteBeta(double a, double b, double x) {
            // Out-of-range x is clamped to the exact end values before Math.Log(x) or Math.Log(1 -
            // x) on the next lines could give infinities.
            if (x <= 0) {
                return 0;
            }
            if (x >= 1) {
                return 1;
            }
            // bt is x^a (1-x)^b / B(a, b), formed as the exponential of a sum of logarithms so
            // that large a or b do not overflow the gamma values.
            double bt = Math.Exp(LnGamma(a + b) - LnGamma(a) - LnGamma(b) + a * Math.Log(x) + b * Math.Log(1.0 - x));
            // The continued fraction converges quickly only below (a+1)/(a+b+2), which is 0.5 for
            // a = b = 1. Above it, the symmetry I_x(a, b) = 1 - I_{1-x}(b, a) is used with the
            // arguments swapped.
            if (x < (a + 1.0) / (a + b + 2.0)) {
                return bt * BetaContinuedFraction(a, b, x) / a;
            }
            return 1.0 - bt * BetaContinuedFraction(b, a, 1.0 - x) / b;
        }

        /// <summary>
        /// Returns the continued-fraction factor alone; the caller multiplies it by bt and divides
        /// by a. The local Step captures c and d and updates them in place, so the order of Step
        /// and of the h updates matters. The loop ends when a full step changes h by at most 1e-16
        /// relative, or after 9999 rounds, returning the current h.
        /// </summary>
        private static double BetaContinuedFraction(double a, double b, double x) {
            const double fpmin = 1e-300;
            const double eps = 1e-16;
            double qab = a + b, qap = a + 1.0, qam = a - 1.0;
            double c = 1.0;
            double d = 1.0 - qab * x / qap;
            // Tiny denominators are replaced by 1e-300 so that the reciprocals stay finite.
            if (Math.Abs(d) < fpmin) {
                d = fpmin;
            }
            d = 1.0 / d;
            double h = d;
            // one step of the modified Lentz method with the coefficient aa
            void Step(double aa) {
                d = 1.0 + aa * d;
                if (Math.Abs(d) < fpmin) {
                    d = fpmin;
                }
                c = 1.0 + aa / c;
                if (Math.Abs(c) < fpmin) {
                    c = fpmin;
                }
                d = 1.0 / d;
            }
            for (int m = 1; m < 10000; m++) {
                int m2 = 2 * m;
                Step(m * (b - m) * x / ((qam + m2) * (a + m2)));
                h *= d * c;
                Step(-(a + m) * (qab + m) * x / ((a + m2) * (qap + m2)));
                double del = d * c;
                h *= del;
                if (Math.Abs(del - 1.0) <= eps) {
                    break;
                }
            }
            return h;
        }

        /// <summary>Regularized lower incomplete gamma function P(a, x).</summary>
        public static double IncompleteGamma(double a, double x) {
            if (x <= 0) {
                return 0;
            }
            double gln = LnGamma(a);
            // The series is used for x below a + 1 and the continued fraction otherwise. For a =
            // 0.5, as called from Erfc, x < 1.5 takes the series.
            if (x < a + 1.0) {
                // Sums x^n / (a (a+1) ... (a+n)), where each term is the previous one times x /
                // ap. The sum stops once a term falls below 1e-16 of the total.
                double ap = a, sum = 1.0 / a, del = sum;
                for (int n = 0; n < 100000; n++) {
                    ap++;
                    del *= x / ap;
                    sum += del;
                    if (Math.Abs(del) < Math.Abs(sum) * 1e-16) {
                        break;
                    }
                }
                return sum * Math.Exp(-x + a * Math.Log(x) - gln);
            }
            const double fpmin = 1e-300;
            double b = x + 1.0 - a, c = 1.0 / fpmin, d = 1.0 / b, h = d;
            for (int i = 1; i < 100000; i++) {
                double an = -i * (i - a);
                b += 2.0;
                d = an * d + b;
                if (Math.Abs(d) < fpmin) {
                    d = fpmin;
                }
                c = b + an / c;
                if (Math.Abs(c) < fpmin) {
                    c = fpmin;
                }
                d = 1.0 / d;
                double del = d * c;
                h *= del;
                if (Math.Abs(del - 1.0) < 1e-16) {
                    break;
                }
            }
            return 1.0 - Math.Exp(-x + a * Math.Log(x) - gln) * h;
        }

        /// <summary>Complementary error function, erfc(x) = 1 - erf(x).</summary>
        public static double Erfc(double x) {
            // Uses erfc(-x) = 2 - erfc(x), so the recursion happens once, with a positive
            // argument.
            if (x < 0) {
                return 2.0 - Erfc(-x);
            }
            // erfc(x) = Q(1/2, x^2) for x >= 0
            return 1.0 - IncompleteGamma(0.5, x * x);
        }

        /// <summary>Standard normal distribution function.</summary>
        public static double NormalCdf(double z) {
            // At z = 0, Erfc(0) is 1 and the result is 0.5; large negative z drives the Erfc
            // argument up and the result toward 0.
            return 0.5 * Erfc(-z / Math.Sqrt(2.0));
        }

        /// <summary>Student's t distribution function with df degrees of freedom.</summary>
        public static double StudentTCdf(double t, double df) {
            // tail is the probability beyond |t| on one side. At t = 0 the beta argument is 1, so
            // IncompleteBeta returns 1 and both branches give 0.5.
            double tail = 0.5 * IncompleteBeta(0.5 * df, 0.5, df / (df + t * t));
            return t > 0 ? 1.0 - tail : tail;
        }

        /// <summary>p-value of a statistic whose distribution function is cdf, for the given side: Both is
        /// two-sided, Left tests for small, Right for large values.</summary>
        internal static double PValue(double cdfAtStatistic, Test.TestSide side) {
            // Both takes twice the smaller tail, capped at 1: a CDF value of 0.3 gives 0.6 and 0.5
            // gives 1. The default branch also covers Both.
            switch (side) {
                case Test.TestSide.Left:
                    return cdfAtStatistic;
                case Test.TestSide.Right:
                    return 1.0 - cdfAtStatistic;
                default:
                    return Math.Min(1.0, 2.0 * Math.Min(cdfAtStatistic, 1.0 - cdfAtStatistic));
            }
        }
    }
}
