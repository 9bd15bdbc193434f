/*
 * Adapts the SVM solver to the regression interface. Its parameter set combines the kernel choice
 * (RBF by default) with C and Epsilon. Train maps these onto an SvmParameter as c and p, leaves
 * eps, the iteration limit and the cache size at their defaults, and wraps the trained model.
 */
using BaseLibS.Api;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using NumPluginBase.Kernel;
using NumPluginBase.Regression;
using NumPluginSvm.Svm;

namespace NumPluginSvm {
    public class SvmRegression : RegressionMethod {
        public override Parameters Parameters =>
            new Parameters(KernelFunctions.GetKernelParameter(2), new DoubleParam("C", 1), new DoubleParam("Epsilon", 0.1));

        public override RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads) {
            SvmParameter svmParam = new SvmParameter {
                svmType = SvmType.EpsilonSVR,
                kernelFunction = KernelFunctions.GetKernelFunction(param.GetParamWithSubParams<int>("Kernel")),
                c = param.GetParam<double>("C").Value,
                p = param.GetParam<double>("Epsilon").Value
            };
            return new SvmRegressionModel(SvmMain.SvmTrain(new SvmProblem(x, y), svmParam));
        }
    }
}
