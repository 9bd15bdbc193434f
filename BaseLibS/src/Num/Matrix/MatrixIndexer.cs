/*
 * Abstract read/write access to a double matrix by row and column.
 */
namespace BaseLibS.Num.Matrix {
    public abstract class MatrixIndexer {
        public abstract int RowCount { get; }
        public abstract int ColumnCount { get; }
        public abstract double this[int i, int j] { get; set; }
    }
}
