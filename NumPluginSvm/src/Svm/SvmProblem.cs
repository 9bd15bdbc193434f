/*
 * Training set for SvmTrain: X and Y are parallel arrays, and Count is taken from X.
 */
using BaseLibS.Num.Vector;

namespace NumPluginSvm.Svm {
    public class SvmProblem {
        public SvmProblem(BaseVector[] x, double[] y) {
            X = x;
            Y = y;
        }

        public BaseVector[] X { get; }
        public double[] Y { get; }
        public int Count => X.Length;
    }
}
