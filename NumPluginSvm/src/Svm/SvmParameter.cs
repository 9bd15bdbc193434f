using NumPluginBase.Kernel;

namespace NumPluginSvm.Svm {
    /// <summary>
    /// Training settings: c is the penalty of points outside the epsilon tube, p the tube's half
    /// width, eps the stopping tolerance of the solver.
    /// </summary>
    public class SvmParameter {
        public SvmType svmType = SvmType.EpsilonSVR;
        public IKernelFunction kernelFunction = new RbfKernelFunction(0.01);
        public double c = 1;
        public double p = 0.1;
        public double eps = 1e-3;
        public int maxIterations = 10000000;
        public double cacheSizeMb = 100;
    }
}
