/*
 * Nearest-neighbour regression. Training only reads k (default 5) and hands the training arrays to
 * the model, which does all the work at prediction time.
 */
using BaseLibS.Api;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace NumPluginBase.Regression {
    public class KnnRegression : RegressionMethod {
        public override Parameters Parameters => new Parameters(new IntParam("Number of neighbours", 5));

        public override RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads) {
            int k = param.GetParam<int>("Number of neighbours").Value;
            return new KnnRegressionModel(x, y, k);
        }
    }
}
