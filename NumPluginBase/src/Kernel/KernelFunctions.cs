/*
 * Builds the kernel choice parameter and turns a filled-in choice back into a kernel object. Both
 * methods depend on the same index order and sub-parameter names, so a change to one must be made
 * in the other.
 */
using System;
using BaseLibS.Param;

namespace NumPluginBase.Kernel {
    /// <summary>
    /// The "Kernel" choice of the kernel-based methods: linear, polynomial, RBF, sigmoid, in that
    /// order, each with the sub-parameters of its function.
    /// </summary>
    public static class KernelFunctions {
        /// <summary>
        /// defaultIndex selects the kernel chosen at first; SvmRegression passes 2, which picks
        /// RBF.
        /// </summary>
        public static SingleChoiceWithSubParams GetKernelParameter(int defaultIndex) {
            return new SingleChoiceWithSubParams("Kernel", defaultIndex) {
                Values = new[] {"Linear", "Polynomial", "RBF", "Sigmoid"},
                SubParams = new[] {
                    new Parameters(),
                    new Parameters(new IntParam("Degree", 3), new DoubleParam("Gamma", 0.01), new DoubleParam("Coef", 0)),
                    new Parameters(new DoubleParam("Gamma", 0.01)),
                    new Parameters(new DoubleParam("Gamma", 0.01), new DoubleParam("Coef", 0))
                }
            };
        }

        /// <summary>
        /// Reads Degree, Gamma and Coef by the names declared in GetKernelParameter, so renaming
        /// one side breaks the other.
        /// </summary>
        public static IKernelFunction GetKernelFunction(ParameterWithSubParams<int> kernelParam) {
            Parameters sub = kernelParam.GetSubParameters();
            switch (kernelParam.Value) {
                case 0:
                    return new LinearKernelFunction();
                case 1:
                    return new PolynomialKernelFunction(sub.GetParam<int>("Degree").Value, sub.GetParam<double>("Gamma").Value,
                        sub.GetParam<double>("Coef").Value);
                case 2:
                    return new RbfKernelFunction(sub.GetParam<double>("Gamma").Value);
                case 3:
                    return new SigmoidKernelFunction(sub.GetParam<double>("Gamma").Value, sub.GetParam<double>("Coef").Value);
                // An index outside 0 to 3 has no kernel and throws.
                default:
                    throw new Exception("Unknown kernel: " + kernelParam.Value);
            }
        }
    }
}
