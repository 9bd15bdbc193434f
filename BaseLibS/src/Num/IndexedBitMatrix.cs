/*
 * Bit j of row i is bit j mod 64 of word j / 64 in that row; each row starts on a word boundary.
 */
namespace BaseLibS.Num {
    /// <summary>A matrix of booleans stored as bits, row by row.</summary>
    public class IndexedBitMatrix {
        private readonly ulong[] bits;
        private readonly int wordsPerRow;

        public IndexedBitMatrix(int rowCount, int columnCount) {
            RowCount = rowCount;
            ColumnCount = columnCount;
            // Rounds up, so 65 columns take 2 words per row.
            wordsPerRow = (columnCount + 63) / 64;
            // The product is taken as long so large matrices do not overflow int.
            bits = new ulong[(long) rowCount * wordsPerRow];
        }

        public int RowCount { get; }
        public int ColumnCount { get; }

        public bool Get(int i, int j) {
            return (bits[(long) i * wordsPerRow + (j >> 6)] & (1UL << (j & 63))) != 0;
        }

        public void Set(int i, int j, bool value) {
            long w = (long) i * wordsPerRow + (j >> 6);
            ulong mask = 1UL << (j & 63);
            if (value) {
                bits[w] |= mask;
            } else {
                bits[w] &= ~mask;
            }
        }
    }
}
