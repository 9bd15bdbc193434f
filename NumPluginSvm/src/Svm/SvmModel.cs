/*
 * Get-only container for a trained regression function: the kernel, the support vectors with one
 * coefficient each at the same index, and the offset rho that SvmPredict subtracts.
 */
using System;
using BaseLibS.Num.Vector;
using NumPluginBase.Kernel;

namespace NumPluginSvm.Svm {
    /// <summary>
    /// f(x) = sum_i coef[i] * K(supportVectors[i], x) - rho.
    /// </summary>
    [Serializable]
    public class SvmModel {
        public SvmModel(IKernelFunction kernelFunction, BaseVector[] supportVectors, double[] coef, double rho) {
            KernelFunction = kernelFunction;
            SupportVectors = supportVectors;
            Coef = coef;
            Rho = rho;
        }

        public IKernelFunction KernelFunction { get; }
        public BaseVector[] SupportVectors { get; }
        public double[] Coef { get; }
        public double Rho { get; }
    }
}
