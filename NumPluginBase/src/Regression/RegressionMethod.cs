using BaseLibS.Api;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace NumPluginBase.Regression {
    /// <summary>
    /// A regression algorithm. Parameters returns a fresh set with the defaults; Train takes a set
    /// of that layout.
    /// </summary>
    public abstract class RegressionMethod {
        public abstract Parameters Parameters { get; }
        public abstract RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads);
    }
}
