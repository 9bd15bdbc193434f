/*
 * Defines the kernel contract: a scalar similarity computed from two vectors.
 */
using BaseLibS.Num.Vector;

namespace NumPluginBase.Kernel {
    public interface IKernelFunction {
        double Evaluate(BaseVector x, BaseVector y);
    }
}
