/*
 * Wraps a two-dimensional double array as a MatrixIndexer; reads and writes go straight to that
 * array, which is not copied.
 */
namespace BaseLibS.Num.Matrix {
    public class DoubleMatrixIndexer : MatrixIndexer {
        private readonly double[,] vals;

        public DoubleMatrixIndexer(double[,] vals) {
            this.vals = vals;
        }

        public override int RowCount => vals.GetLength(0);
        public override int ColumnCount => vals.GetLength(1);

        public override double this[int i, int j] {
            get => vals[i, j];
            set => vals[i, j] = value;
        }
    }
}
