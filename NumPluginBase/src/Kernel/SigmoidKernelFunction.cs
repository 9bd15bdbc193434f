/*
 * Sigmoid kernel tanh(Gamma·x·y + Coef), with values between -1 and 1. For example, Gamma 0.01,
 * Coef 0 and x·y = 100 give tanh(1) ≈ 0.762.
 */
using System;
using BaseLibS.Num.Vector;

namespace NumPluginBase.Kernel {
    [Serializable]
    public class SigmoidKernelFunction : IKernelFunction {
        public SigmoidKernelFunction(double gamma, double coef) {
            Gamma = gamma;
            Coef = coef;
        }

        public double Gamma { get; }
        public double Coef { get; }

        public double Evaluate(BaseVector x, BaseVector y) {
            return Math.Tanh(Gamma * x.Dot(y) + Coef);
        }
    }
}
