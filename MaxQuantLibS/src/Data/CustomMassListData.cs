using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BaseLibS.Num;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// A mass list given by the user: m/z values, sorted ascending, with further text columns
    /// (remainingColNames) that are shown next to each mass.
    /// </summary>
    public class CustomMassListData {
        public readonly double[] mzs;
        public readonly string[] remainingColNames;
        /// <summary>columns[j][i] is the value of column j for mass i.</summary>
        public readonly string[][] columns;

        public CustomMassListData(IList<double> mzs, IList<string> remainingColNames, IList<string[]> columns) {
            int n = mzs.Count;
            int[] order = new int[n];
            double[] sorted = new double[n];
            for (int i = 0; i < n; i++) {
                order[i] = i;
                sorted[i] = mzs[i];
            }
            Array.Sort(sorted, order);
            this.mzs = sorted;
            this.remainingColNames = new List<string>(remainingColNames).ToArray();
            this.columns = new string[this.remainingColNames.Length][];
            for (int j = 0; j < this.columns.Length; j++) {
                this.columns[j] = new string[n];
                for (int i = 0; i < n; i++) {
                    this.columns[j][i] = columns[j][order[i]];
                }
            }
        }

        public int ColumnCount => remainingColNames.Length;
        public int Count => mzs.Length;

        /// <summary>
        /// Reads a tab-separated file with a header line; the column named mzColumn (or the first
        /// column when there is none of that name) holds the m/z values, all others are kept as
        /// text. Lines whose m/z is not a number are skipped.
        /// </summary>
        public static CustomMassListData Read(string path, string mzColumn) {
            string[] lines = File.ReadAllLines(path);
            string[] header = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
            int mzInd = Math.Max(0, Array.IndexOf(header, mzColumn));
            List<string> names = new List<string>();
            for (int j = 0; j < header.Length; j++) {
                if (j != mzInd) {
                    names.Add(header[j]);
                }
            }
            List<double> mzs = new List<double>();
            List<string>[] cols = new List<string>[names.Count];
            for (int j = 0; j < cols.Length; j++) {
                cols[j] = new List<string>();
            }
            for (int i = 1; i < lines.Length; i++) {
                string[] w = lines[i].Split('\t');
                if (w.Length <= mzInd || !double.TryParse(w[mzInd], NumberStyles.Float, CultureInfo.InvariantCulture,
                        out double mz)) {
                    continue;
                }
                mzs.Add(mz);
                int k = 0;
                for (int j = 0; j < header.Length; j++) {
                    if (j != mzInd) {
                        cols[k++].Add(j < w.Length ? w[j] : "");
                    }
                }
            }
            List<string[]> columns = new List<string[]>();
            foreach (List<string> c in cols) {
                columns.Add(c.ToArray());
            }
            return new CustomMassListData(mzs, names, columns);
        }

        /// <summary>Indices of the masses in [start, end).</summary>
        public int[] GetIndicesBetween(double start, double end) {
            int first = ArrayUtils.LowerBound(mzs, start);
            int last = ArrayUtils.LowerBound(mzs, end);
            int[] result = new int[last - first];
            for (int i = 0; i < result.Length; i++) {
                result[i] = first + i;
            }
            return result;
        }
    }
}
