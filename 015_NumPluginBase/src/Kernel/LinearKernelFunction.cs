using BaseLibS.Num.Vector;

namespace NumPluginBase.Kernel {
    public class LinearKernelFunction : IKernelFunction {
        public double Evaluate(BaseVector x, BaseVector y) {
            return x.Dot(y);
        }
    }
}
