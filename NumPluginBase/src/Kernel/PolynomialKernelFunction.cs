/*
 * Polynomial kernel (Gamma·x·y + Coef)^Degree. For example, Degree 3, Gamma 0.01, Coef 0 and x·y =
 * 100 give (0.01·100)^3 = 1.
 */
using System;
using BaseLibS.Num.Vector;

namespace NumPluginBase.Kernel {
    [Serializable]
    public class PolynomialKernelFunction : IKernelFunction {
        public PolynomialKernelFunction(int degree, double gamma, double coef) {
            Degree = degree;
            Gamma = gamma;
            Coef = coef;
        }

        public int Degree { get; }
        public double Gamma { get; }
        public double Coef { get; }

        public double Evaluate(BaseVector x, BaseVector y) {
            return Math.Pow(Gamma * x.Dot(y) + Coef, Degree);
        }
    }
}
