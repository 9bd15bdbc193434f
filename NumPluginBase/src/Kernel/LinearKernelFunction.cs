/*
 * Linear kernel: the plain dot product of the two vectors, with no parameters.
 */
using BaseLibS.Num.Vector;

namespace NumPluginBase.Kernel {
    [System.Serializable]
    public class LinearKernelFunction : IKernelFunction {
        public double Evaluate(BaseVector x, BaseVector y) {
            return x.Dot(y);
        }
    }
}
