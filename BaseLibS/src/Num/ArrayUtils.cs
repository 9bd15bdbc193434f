/*
 * Static helpers, mostly extension methods on IList and arrays, for slicing, concatenation, stable
 * index sorting, binary search in ascending data, NaN-aware extremes, and simple statistics and
 * smoothing. Many methods build their result through FillArray with a function of the output
 * position. Order, UniqueValues, the searches, extremes and MaxInds compare through GetComparer,
 * so strings compare ordinally in all of them. FloorIndex, CeilIndex, ClosestIndex and
 * BinarySearchWithTies need input already sorted ascending by that same comparer. Median,
 * Quantile(s) and MostFrequentValue drop NaN first, while Sum, Mean, MeanAndStddev and Correlation
 * let a NaN spread into the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num {
    public static class ArrayUtils {
        public static T[] SubArray<T>(this IList<T> array, IList<int> indices) {
            // result[i] is array[indices[i]], so indices may repeat or come in any order; the
            // output keeps their order.
            return FillArray(i => array[indices[i]], indices.Count);
        }

        public static T[] SubArray<T>(this IList<T> array, int length) {
            // The first length elements, taken through the start/end overload with start 0.
            return SubArray(array, 0, length);
        }

        /// <summary>Elements from start (inclusive) to end (exclusive).</summary>
        public static T[] SubArray<T>(this IList<T> array, int start, int end) {
            // The output length is end - start, so end must not be below start; start 2 and end 5
            // yields the elements at 2, 3 and 4.
            return FillArray(i => array[start + i], end - start);
        }

        public static List<T> SubList<T>(this IList<T> list, IList<int> indices) {
            // The capacity is set up front because the final count equals indices.Count.
            List<T> result = new List<T>(indices.Count);
            foreach (int i in indices) {
                result.Add(list[i]);
            }
            return result;
        }

        public static T[] Concat<T>(this IList<T> a, IList<T> b) {
            T[] result = new T[a.Count + b.Count];
            // CopyTo fills from offset 0 and then from a.Count, so b's elements follow a's
            // directly.
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Count);
            return result;
        }

        public static T[] Concat<T>(this T[] a, T[] b) {
            // The cast makes the call bind to the IList overload; without it the call would
            // resolve back to this T[] overload and recurse forever.
            return Concat((IList<T>) a, b);
        }

        public static T[] Concat<T>(this IList<T> a, T b) {
            // Appends one element, giving a new array one longer than a.
            T[] result = new T[a.Count + 1];
            a.CopyTo(result, 0);
            result[a.Count] = b;
            return result;
        }

        public static T[] Concat<T>(IList<T> a, IList<T> b, IList<T> c) {
            // Wrapping the three lists in an array routes them through the enumerable overload, so
            // any of them may be null.
            return Concat(new[] {a, b, c});
        }

        public static T[] Concat<T>(IEnumerable<IList<T>> arrays) {
            List<T> result = new List<T>();
            foreach (IList<T> a in arrays) {
                // Null lists are skipped here, unlike the two-list overload, which reads a.Count
                // and b.Count directly.
                if (a != null) {
                    result.AddRange(a);
                }
            }
            return result.ToArray();
        }

        public static T[] Concat<T>(this IList<T[]> arrays) {
            // T[] implements IList<T> and IEnumerable is covariant, so this cast just views the
            // same arrays as lists for the enumerable overload.
            return Concat((IEnumerable<IList<T>>) arrays);
        }

        public static T[] Concat<T>(IList<List<T>> lists) {
            return Concat((IEnumerable<IList<T>>) lists);
        }

        /// <summary>Indices that sort the array ascendingly; ties keep their original order.</summary>
        public static int[] Order<T>(this IList<T> x) {
            // x itself is never reordered; the returned indices list it ascending. For x = {3, 1,
            // 2} the result is {1, 2, 0}.
            return Order(x, GetComparer<T>());
        }

        private static int Cmp<T>(T a, T b) {
            // The comparer is fetched again on each call, so every comparison, binary search step
            // included, goes through GetComparer.
            return GetComparer<T>().Compare(a, b);
        }

        /// <summary>Strings compare ordinally, everything else by its default comparer.</summary>
        private static IComparer<T> GetComparer<T>() {
            // Comparer<string>.Default compares by culture; ordinal comparison gives the same
            // order on every machine.
            return typeof(T) == typeof(string) ? (IComparer<T>) StringComparer.Ordinal : Comparer<T>.Default;
        }

        public static int[] Order<T>(this IList<T> x, IComparer<T> comparer) {
            // order starts as the identity 0..n-1 and is sorted by the values it points to; tmp is
            // one scratch buffer shared by all merge levels.
            int[] order = ConsecutiveInts(x.Count);
            int[] tmp = new int[order.Length];
            MergeSort(x, order, tmp, 0, order.Length, comparer);
            return order;
        }

        private static void MergeSort<T>(IList<T> x, int[] order, int[] tmp, int from, int to, IComparer<T> comparer) {
            // Ranges are half-open [from, to); a range of zero or one index is already sorted.
            if (to - from < 2) {
                return;
            }
            int mid = (from + to) / 2;
            MergeSort(x, order, tmp, from, mid, comparer);
            MergeSort(x, order, tmp, mid, to, comparer);
            // If the left half's last value is not greater than the right half's first, the two
            // halves are already in order and the merge is skipped; <= keeps equal values in their
            // original order.
            if (comparer.Compare(x[order[mid - 1]], x[order[mid]]) <= 0) {
                return;
            }
            int i = from, j = mid, k = from;
            while (i < mid && j < to) {
                // A right-hand index is taken only when its value is strictly smaller, so among
                // equal values the earlier index comes first, which makes the sort stable.
                tmp[k++] = comparer.Compare(x[order[j]], x[order[i]]) < 0 ? order[j++] : order[i++];
            }
            while (i < mid) {
                tmp[k++] = order[i++];
            }
            while (j < to) {
                tmp[k++] = order[j++];
            }
            // The merged slice is copied back into order so the caller's next merge level sees it
            // sorted.
            Array.Copy(tmp, from, order, from, to - from);
        }

        public static void Revert<T>(this IList<T> x) {
            // Swaps outer pairs moving inward until the ends meet; in an odd-length list the
            // middle element stays put.
            for (int i = 0, j = x.Count - 1; i < j; i++, j--) {
                T t = x[i];
                x[i] = x[j];
                x[j] = t;
            }
        }

        /// <summary>Maps each value map[i] to its position i (for a permutation or a subset of indices).</summary>
        public static Dictionary<int, int> InverseMap(this IList<int> map) {
            Dictionary<int, int> result = new Dictionary<int, int>(map.Count);
            for (int i = 0; i < map.Count; i++) {
                // With repeated values the later position overwrites the earlier one: {5, 2, 5}
                // maps 5 to 2 and 2 to 1.
                result[map[i]] = i;
            }
            return result;
        }

        public static int[] ConsecutiveInts(int n) {
            return ConsecutiveInts(0, n);
        }

        /// <summary>from, from + 1, ..., to - 1.</summary>
        public static int[] ConsecutiveInts(int from, int to) {
            // Math.Max turns to <= from into an empty array; (3, 6) gives {3, 4, 5}.
            return FillArray(i => from + i, Math.Max(0, to - from));
        }

        public static long[] ConsecutiveLongs(long from, long to) {
            // Same as ConsecutiveInts but with long bounds and a long-sized array.
            long[] result = new long[Math.Max(0, to - from)];
            for (long i = 0; i < result.Length; i++) {
                result[i] = from + i;
            }
            return result;
        }

        public static T[] FillArray<T>(T value, int n) {
            T[] result = new T[n];
            for (int i = 0; i < n; i++) {
                result[i] = value;
            }
            return result;
        }

        public static T[] FillArray<T>(Func<int, T> f, int n) {
            T[] result = new T[n];
            for (int i = 0; i < n; i++) {
                result[i] = f(i);
            }
            return result;
        }

        public static T[] ToArray<T>(IEnumerable<T> x) {
            return x.ToArray();
        }

        public static string[] ToStrings<T>(IList<T> x) {
            // Null elements turn into null strings rather than failing.
            return FillArray(i => x[i]?.ToString(), x.Count);
        }

        public static int[] ToInts(IList<double> x) {
            // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return FillArray(i => (int) Math.Round(x[i]), x.Count);
        }

        public static int[] ToInts(IList<float> x) {
            return FillArray(i => (int) Math.Round(x[i]), x.Count);
        }

        public static float[] ToFloats(IList<double> x) {
            return FillArray(i => (float) x[i], x.Count);
        }

        public static double[] ToDoubles(this IList<int> x) {
            return FillArray(i => (double) x[i], x.Count);
        }

        public static double[] ToDoubles(this IList<float> x) {
            return FillArray(i => (double) x[i], x.Count);
        }

        /// <summary>The distinct values, sorted ascendingly.</summary>
        public static T[] UniqueValues<T>(this IEnumerable<T> x) {
            // The HashSet removes duplicates and the sort then uses the same comparer as Order, so
            // strings come out in ordinal order.
            T[] result = new HashSet<T>(x).ToArray();
            Array.Sort(result, GetComparer<T>());
            return result;
        }

        /// <summary>The distinct values, sorted ascendingly.</summary>
        public static T[] UniqueValuesSorted<T>(IList<T> x) {
            return UniqueValues(x);
        }

        /// <summary>The indices in 0..n-1 that are not in the given list.</summary>
        public static int[] Complement(this IEnumerable<int> present, int n) {
            // Each value in present must lie in 0..n-1 since it indexes the flag array; duplicates
            // just set the same flag again.
            bool[] contained = new bool[n];
            foreach (int i in present) {
                contained[i] = true;
            }
            List<int> result = new List<int>();
            for (int i = 0; i < n; i++) {
                if (!contained[i]) {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        public static bool EqualArrays<T>(IList<T> a, IList<T> b) {
            if (a == null || b == null) {
                // Two nulls count as equal; one null against a list does not.
                return a == null && b == null;
            }
            if (a.Count != b.Count) {
                return false;
            }
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Count; i++) {
                if (!eq.Equals(a[i], b[i])) {
                    return false;
                }
            }
            return true;
        }

        public static int IndexOf<T>(this IList<T> array, T value) {
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            for (int i = 0; i < array.Count; i++) {
                if (eq.Equals(array[i], value)) {
                    return i;
                }
            }
            return -1;
        }

        public static int[] IndicesOf<T>(IList<T> array, T value) {
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            List<int> result = new List<int>();
            for (int i = 0; i < array.Count; i++) {
                if (eq.Equals(array[i], value)) {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        /// <summary>The elements at the positions not in indices, in their order.</summary>
        public static T[] Remove<T>(this IList<T> array, IList<int> indices) {
            // Indices outside the list or repeated indices do no harm; they simply never match a
            // position.
            HashSet<int> remove = new HashSet<int>(indices);
            List<T> result = new List<T>();
            for (int i = 0; i < array.Count; i++) {
                if (!remove.Contains(i)) {
                    result.Add(array[i]);
                }
            }
            return result.ToArray();
        }

        public static T[] Remove<T>(IList<T> array, T value) {
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            return array.Where(x => !eq.Equals(x, value)).ToArray();
        }

        /// <summary>The elements at 0, n, 2n, ...</summary>
        public static T[] EveryNth<T>(this IList<T> x, int n) {
            // (Count + n - 1) / n rounds the count up, so 10 elements with n = 3 give the elements
            // at 0, 3, 6 and 9; n must be positive.
            return FillArray(i => x[i * n], (x.Count + n - 1) / n);
        }

        /// <summary>Splits the list into consecutive pieces of at most n elements.</summary>
        public static T[][] Split<T>(IList<T> x, int n) {
            // Pieces are filled in order and only the last may be short: 10 elements with n = 3
            // split into 3, 3, 3 and 1.
            int count = (x.Count + n - 1) / n;
            T[][] result = new T[count][];
            for (int i = 0; i < count; i++) {
                result[i] = SubArray(x, i * n, Math.Min(x.Count, (i + 1) * n));
            }
            return result;
        }

        /// <summary>Position of the pair (i, j), i != j, in a linearised lower triangle without
        /// diagonal: (1,0), (2,0), (2,1), (3,0), ...</summary>
        public static int TriangleToLinearIndex(int i, int j) {
            // The pair is unordered; the larger index is moved into i so that (j, i) and (i, j)
            // share one position.
            if (i < j) {
                int t = i;
                i = j;
                j = t;
            }
            // Rows before row i hold 0 + 1 + ... + (i - 1) = i(i - 1)/2 pairs; for (3, 1) that is
            // 3 + 1 = 4, after (1,0), (2,0), (2,1), (3,0).
            return i * (i - 1) / 2 + j;
        }

        // Binary searches in ascendingly sorted arrays.

        /// <summary>Index of the largest element that is less than or equal to value, -1 if there is none.</summary>
        public static int FloorIndex<T>(this IList<T> array, T value) {
            int n = array.Count;
            // Values below the first element have no floor; values at or above the last element
            // settle on the last index without searching.
            if (n == 0 || Cmp(value, array[0]) < 0) {
                return -1;
            }
            if (Cmp(value, array[n - 1]) >= 0) {
                return n - 1;
            }
            int lo = 0, hi = n - 1;
            // The loop keeps array[lo] <= value < array[hi] and stops when lo and hi are adjacent;
            // equal elements push lo right, so a run of ties yields its last index. In {1, 3, 3,
            // 5} the value 3 gives 2.
            while (hi - lo > 1) {
                int mid = (lo + hi) / 2;
                if (Cmp(array[mid], value) <= 0) {
                    lo = mid;
                } else {
                    hi = mid;
                }
            }
            return lo;
        }

        /// <summary>Index of the smallest element that is greater than or equal to value, -1 if there is none.</summary>
        public static int CeilIndex<T>(this IList<T> array, T value) {
            int n = array.Count;
            // Mirrors FloorIndex: values above the last element have no ceiling, and values at or
            // below the first element give 0.
            if (n == 0 || Cmp(value, array[n - 1]) > 0) {
                return -1;
            }
            if (Cmp(value, array[0]) <= 0) {
                return 0;
            }
            int lo = 0, hi = n - 1;
            // The loop keeps array[lo] < value <= array[hi]; equal elements pull hi left, so a run
            // of ties yields its first index. In {1, 3, 3, 5} the value 3 gives 1.
            while (hi - lo > 1) {
                int mid = (lo + hi) / 2;
                if (Cmp(array[mid], value) >= 0) {
                    hi = mid;
                } else {
                    lo = mid;
                }
            }
            return hi;
        }

        /// <summary>Index of the first element that is not less than value (by &lt;); array.Length if there is none.</summary>
        public static int LowerBound(double[] array, double value) {
            // Searches the half-open range [lo, hi), so the answer can be array.Length; in {1, 3,
            // 3, 5} the value 3 gives 1 and 6 gives 4.
            int lo = 0, hi = array.Length;
            while (lo < hi) {
                int mid = (lo + hi) / 2;
                if (array[mid] < value) {
                    lo = mid + 1;
                } else {
                    hi = mid;
                }
            }
            return lo;
        }

        /// <summary>Index of the element nearest to value, -1 for an empty array.</summary>
        public static int ClosestIndex(this IList<double> array, double value) {
            // With <= an exact midpoint goes to the lower index: in {1, 3} the value 2 gives 0.
            return ClosestIndex(array, value, f => value - array[f] <= array[f + 1] - value);
        }

        public static int ClosestIndex(this IList<float> array, float value) {
            return ClosestIndex(array, value, f => value - array[f] <= array[f + 1] - value);
        }

        /// <summary>floorIsCloser(f) tells whether value is at least as close to array[f] as to array[f + 1].</summary>
        private static int ClosestIndex<T>(IList<T> array, T value, Func<int, bool> floorIsCloser) {
            int n = array.Count;
            if (n == 0) {
                return -1;
            }
            // Values below the first element go to index 0 and values at or above the last to the
            // last index, so floorIsCloser only runs when f + 1 exists.
            int f = FloorIndex(array, value);
            if (f == -1) {
                return 0;
            }
            if (f == n - 1) {
                return f;
            }
            return floorIsCloser(f) ? f : f + 1;
        }

        /// <summary>Looks for value in a sorted array that may hold runs of equal values. first and last bound
        /// the run of elements equal to value; both are -1 if value is absent.</summary>
        public static void BinarySearchWithTies<T>(IList<T> array, T value, out int first, out int last) {
            // CeilIndex gives the first element not below value; if that element differs from
            // value, value is absent. FloorIndex then gives the last element not above value,
            // which ends the run. In {1, 3, 3, 5} the value 3 yields first 1 and last 2, while 4
            // yields -1 and -1.
            int c = CeilIndex(array, value);
            if (c < 0 || Cmp(array[c], value) != 0) {
                first = -1;
                last = -1;
                return;
            }
            first = c;
            last = FloorIndex(array, value);
        }

        // Extremes

        public static T Max<T>(IList<T> x) {
            // When MaxInd returns -1 (empty or all-NaN input), this indexes x[-1] and fails; Min
            // behaves the same.
            return x[MaxInd(x)];
        }

        public static T Min<T>(IList<T> x) {
            return x[MinInd(x)];
        }

        /// <summary>Index of the (first) largest element; NaN values are skipped. -1 if there is none.</summary>
        public static int MaxInd<T>(this IList<T> x) {
            return ExtremeInd(x, true);
        }

        public static int MinInd<T>(this IList<T> x) {
            return ExtremeInd(x, false);
        }

        private static int ExtremeInd<T>(IList<T> x, bool max) {
            int ind = -1;
            // Only double and float values can be skipped as NaN; the strict comparison keeps the
            // first of several equal extremes.
            for (int i = 0; i < x.Count; i++) {
                if (IsNaN(x[i])) {
                    continue;
                }
                if (ind == -1 || (max ? Cmp(x[i], x[ind]) > 0 : Cmp(x[i], x[ind]) < 0)) {
                    ind = i;
                }
            }
            return ind;
        }

        /// <summary>Indices of the n largest values (NaN skipped), largest first.</summary>
        public static int[] GetTopN(this IList<double> x, int n) {
            // Order sorts ascending, so walking from the end gives the largest first; equal values
            // come out later index first. For {2, 5, 5, 1} and n = 2 the result is {2, 1}.
            int[] o = Order(x);
            List<int> result = new List<int>();
            for (int i = o.Length - 1; i >= 0 && result.Count < n; i--) {
                if (!double.IsNaN(x[o[i]])) {
                    result.Add(o[i]);
                }
            }
            return result.ToArray();
        }

        /// <summary>All indices at which the maximum occurs.</summary>
        public static int[] MaxInds<T>(this IList<T> x) {
            int ind = MaxInd(x);
            if (ind < 0) {
                return new int[0];
            }
            List<int> result = new List<int>();
            for (int i = 0; i < x.Count; i++) {
                // Every position comparing equal to the first maximum is collected, in ascending
                // index order.
                if (Cmp(x[i], x[ind]) == 0) {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        public static void MinMax<T>(this IList<T> x, out T min, out T max) {
            // For empty or all-NaN input both outputs keep default(T), which for numbers is 0 and
            // looks like a real value.
            min = default(T);
            max = default(T);
            bool first = true;
            foreach (T t in x) {
                if (IsNaN(t)) {
                    continue;
                }
                if (first) {
                    min = t;
                    max = t;
                    first = false;
                    continue;
                }
                if (Cmp(t, min) < 0) {
                    min = t;
                }
                if (Cmp(t, max) > 0) {
                    max = t;
                }
            }
        }

        private static bool IsNaN<T>(T x) {
            // A generic value is tested through type patterns; values of types other than double
            // and float are never NaN.
            if (x is double d) {
                return double.IsNaN(d);
            }
            if (x is float f) {
                return float.IsNaN(f);
            }
            return false;
        }

        // Sums and statistics

        public static double Sum(this IList<double> x) {
            // NaN is not skipped here, so a single NaN makes the sum NaN.
            double s = 0;
            foreach (double t in x) {
                s += t;
            }
            return s;
        }

        public static double Sum(IList<float> x) {
            double s = 0;
            foreach (float t in x) {
                s += t;
            }
            return s;
        }

        public static long Sum(IList<int> x) {
            // Ints are summed into a long, so totals past int.MaxValue stay exact.
            long s = 0;
            foreach (int t in x) {
                s += t;
            }
            return s;
        }

        public static long Sum(IList<long> x) {
            long s = 0;
            foreach (long t in x) {
                s += t;
            }
            return s;
        }

        public static double Product(IList<double> x) {
            // An empty list gives 1, the empty product.
            double p = 1;
            foreach (double t in x) {
                p *= t;
            }
            return p;
        }

        public static double Mean(this IList<double> x) {
            return x.Count == 0 ? double.NaN : Sum(x) / x.Count;
        }

        public static double Mean(this IList<float> x) {
            return x.Count == 0 ? double.NaN : Sum(x) / x.Count;
        }

        public static double Mean(this IList<int> x) {
            // Sum returns a long, so the cast to double keeps the division from truncating.
            return x.Count == 0 ? double.NaN : Sum(x) / (double) x.Count;
        }

        /// <summary>Mean and sample standard deviation (n - 1 in the denominator).</summary>
        public static double MeanAndStddev(IList<double> x, out double stddev) {
            // Two passes: the mean first, then the squared deviations from it. With fewer than two
            // values stddev is NaN, and an empty list also gives a NaN mean.
            double mean = Mean(x);
            double s = 0;
            foreach (double t in x) {
                s += (t - mean) * (t - mean);
            }
            stddev = x.Count > 1 ? Math.Sqrt(s / (x.Count - 1)) : double.NaN;
            return mean;
        }

        public static double MeanAndStddev(IList<float> x, out double stddev) {
            return MeanAndStddev(x.ToDoubles(), out stddev);
        }

        public static double Variance(this IList<double> x) {
            MeanAndStddev(x, out double sd);
            // Squares the sample standard deviation, giving the variance with n - 1 in the
            // denominator.
            return sd * sd;
        }

        public static double StandardDeviation(this IList<double> x) {
            MeanAndStddev(x, out double sd);
            return sd;
        }

        /// <summary>Median of the non-NaN values; NaN if there are none.</summary>
        public static double Median(this IList<double> x) {
            // Works on a filtered copy, so the caller's list is never reordered. {3, NaN, 1, 2, 4}
            // leaves {1, 2, 3, 4}, whose median is 0.5 * (2 + 3) = 2.5.
            double[] v = x.Where(t => !double.IsNaN(t)).ToArray();
            if (v.Length == 0) {
                return double.NaN;
            }
            Array.Sort(v);
            int n = v.Length;
            return n % 2 == 1 ? v[n / 2] : 0.5 * (v[n / 2 - 1] + v[n / 2]);
        }

        public static float Median(this IList<float> x) {
            float[] v = x.Where(t => !float.IsNaN(t)).ToArray();
            if (v.Length == 0) {
                return float.NaN;
            }
            Array.Sort(v);
            int n = v.Length;
            return n % 2 == 1 ? v[n / 2] : 0.5f * (v[n / 2 - 1] + v[n / 2]);
        }

        public static float Median(this IList<int> x) {
            // Integers go through the double median, so an even count can give a half-integer such
            // as 2.5.
            return (float) Median(x.ToDoubles());
        }

        /// <summary>The q-quantile (0 &lt;= q &lt;= 1) of the non-NaN values, interpolating linearly between
        /// order statistics.</summary>
        public static double Quantile(IList<double> x, double q) {
            double[] v = x.Where(t => !double.IsNaN(t)).ToArray();
            Array.Sort(v);
            // Filters NaN and sorts once, then interpolates; for {10, 20, 30, 40} and q = 0.5, pos
            // = 1.5 and the result is 20 + 0.5 * 10 = 25.
            return QuantileSorted(v, q);
        }

        public static float Quantile(IList<float> x, float q) {
            return (float) Quantile(x.ToDoubles(), q);
        }

        public static double[] Quantiles(IList<double> x, IList<double> qs) {
            double[] v = x.Where(t => !double.IsNaN(t)).ToArray();
            // The values are sorted only once and then reused for every requested q.
            Array.Sort(v);
            double[] result = new double[qs.Count];
            for (int i = 0; i < result.Length; i++) {
                result[i] = QuantileSorted(v, qs[i]);
            }
            return result;
        }

        private static double QuantileSorted(double[] v, double q) {
            if (v.Length == 0) {
                return double.NaN;
            }
            double pos = q * (v.Length - 1);
            int lo = (int) Math.Floor(pos);
            // lo >= the last index covers q = 1 and q above 1, where lo + 1 would run past the
            // end; q below 0 is clamped to the first value by the next test.
            if (lo >= v.Length - 1) {
                return v[v.Length - 1];
            }
            if (lo < 0) {
                return v[0];
            }
            return v[lo] + (pos - lo) * (v[lo + 1] - v[lo]);
        }

        /// <summary>Mode of continuous data: the centre of the densest window, the window half-width being
        /// Silverman's bandwidth.</summary>
        public static double MostFrequentValue(IList<double> x) {
            double[] v = x.Where(t => !double.IsNaN(t)).ToArray();
            if (v.Length == 0) {
                return double.NaN;
            }
            Array.Sort(v);
            MeanAndStddev(v, out double sd);
            // Fewer than three values, or no spread at all (the negated test also catches a NaN
            // deviation), falls back to the median.
            if (v.Length < 3 || !(sd > 0)) {
                return Median(v);
            }
            // Silverman's rule of thumb, 1.06 * sigma * n^(-1/5), sets the half-width h.
            double h = 1.06 * sd * Math.Pow(v.Length, -0.2);
            int best = -1, bestCount = 0, lo = 0, hi = 0;
            // Two pointers over the sorted values: lo becomes the first index within h below v[i]
            // and hi the last within h above it, and both only move forward, so the scan is
            // linear. The strict > keeps the first of equally dense windows.
            for (int i = 0; i < v.Length; i++) {
                while (v[i] - v[lo] > h) {
                    lo++;
                }
                while (hi < v.Length - 1 && v[hi + 1] - v[i] <= h) {
                    hi++;
                }
                if (hi - lo + 1 > bestCount) {
                    bestCount = hi - lo + 1;
                    best = i;
                }
            }
            // The result is the mean of all values within h of the densest centre, not the centre
            // itself; c is at least 1 because v[best] lies in its own window.
            double s = 0;
            int c = 0;
            foreach (double t in v) {
                if (Math.Abs(t - v[best]) <= h) {
                    s += t;
                    c++;
                }
            }
            return s / c;
        }

        /// <summary>Cosine of the angle between two vectors (uncentred correlation).</summary>
        public static double Cosine(IList<double> x, IList<double> y) {
            double xy = 0, xx = 0, yy = 0;
            for (int i = 0; i < x.Count; i++) {
                xy += x[i] * y[i];
                xx += x[i] * x[i];
                yy += y[i] * y[i];
            }
            // A zero vector has no direction, so the cosine is defined as 0 instead of dividing by
            // zero.
            return xx == 0 || yy == 0 ? 0 : xy / Math.Sqrt(xx * yy);
        }

        public static float Cosine(IList<float> x, IList<float> y) {
            return (float) Cosine(x.ToDoubles(), y.ToDoubles());
        }

        /// <summary>Moving average over a window of width 2 * w + 1, truncated at the ends.</summary>
        public static float[] SmoothMean(this IList<float> x, int w) {
            // the sums are taken in double either way
            return ToFloats(SmoothMean(x.ToDoubles(), w));
        }

        public static double[] SmoothMean(this IList<double> x, int w) {
            // Each window is summed afresh, so the cost grows with n times the window width.
            return SlidingWindow(x.Count, w, (from, to) => {
                double s = 0;
                for (int j = from; j <= to; j++) {
                    s += x[j];
                }
                return s / (to - from + 1);
            });
        }

        /// <summary>Running median over a window of width 2 * w + 1, truncated at the ends.</summary>
        public static float[] SmoothMedian(this IList<float> x, int w) {
            // to + 1 is needed because SubArray's end is exclusive while the window bounds are
            // inclusive; Median skips NaN, and a window of only NaN gives NaN.
            return SlidingWindow(x.Count, w, (from, to) => Median(SubArray(x, from, to + 1)));
        }

        public static double[] SmoothMedian(this IList<double> x, int w) {
            return SlidingWindow(x.Count, w, (from, to) => Median(SubArray(x, from, to + 1)));
        }

        /// <summary>f(from, to) for each i of 0..n-1, [from, to] being [i - w, i + w] truncated to 0..n-1.</summary>
        private static T[] SlidingWindow<T>(int n, int w, Func<int, int, T> f) {
            // For n = 5 and w = 1 the windows are [0,1], [0,2], [1,3], [2,4] and [3,4].
            return FillArray(i => f(Math.Max(0, i - w), Math.Min(n - 1, i + w)), n);
        }

        /// <summary>Ranks starting at 0; tied values get the mean of their ranks.</summary>
        public static double[] Rank(this IList<double> x) {
            // The stable order groups equal values into adjacent runs; each run gets the mean of
            // its positions. For {10, 20, 10} the order is {0, 2, 1}, so both 10s get 0.5 and 20
            // gets 2.
            int[] o = Order(x);
            double[] result = new double[x.Count];
            int i = 0;
            while (i < o.Length) {
                int j = i;
                // Ties are detected with ==, and NaN never equals itself, so every NaN gets a rank
                // of its own.
                while (j + 1 < o.Length && x[o[j + 1]] == x[o[i]]) {
                    j++;
                }
                double r = 0.5 * (i + j);
                for (int k = i; k <= j; k++) {
                    result[o[k]] = r;
                }
                i = j + 1;
            }
            return result;
        }

        /// <summary>Pearson correlation coefficient.</summary>
        public static double Correlation(this IList<double> x, IList<double> y) {
            int n = x.Count;
            double mx = Mean(x), my = Mean(y);
            double sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < n; i++) {
                sxy += (x[i] - mx) * (y[i] - my);
                sxx += (x[i] - mx) * (x[i] - mx);
                syy += (y[i] - my) * (y[i] - my);
            }
            // A constant vector gives NaN here, whereas Cosine returns 0 for a zero vector.
            return sxx == 0 || syy == 0 ? double.NaN : sxy / Math.Sqrt(sxx * syy);
        }
    }
}
