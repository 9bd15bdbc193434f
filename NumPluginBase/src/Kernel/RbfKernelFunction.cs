/*
 * Gaussian kernel exp(-Gamma · sum of squared differences). For example, Gamma 0.01 and a sum of
 * 100 give exp(-1) ≈ 0.368; identical vectors give 1.
 */
using System;
using BaseLibS.Num.Vector;

namespace NumPluginBase.Kernel {
    [Serializable]
    public class RbfKernelFunction : IKernelFunction {
        public RbfKernelFunction(double gamma) {
            Gamma = gamma;
        }

        public double Gamma { get; }

        public double Evaluate(BaseVector x, BaseVector y) {
            return Math.Exp(-Gamma * x.SumSquaredDiffs(y));
        }
    }
}
