/*
 * Defines a vector through Length and an indexer. Unpack, Dot, SumSquaredDiffs, Sum and
 * ContainsNaNOrInf are all built on those two members. Dot and SumSquaredDiffs are virtual so that
 * subclasses can replace them. Clone returns Copy, so cloning follows each subclass's copy rule.
 */
using System;

namespace BaseLibS.Num.Vector {
    /// <summary>A feature vector as used by kernel methods and regression models.</summary>
    [Serializable]
    public abstract class BaseVector : ICloneable {
        public abstract int Length { get; }
        public abstract double this[int i] { get; set; }
        public abstract BaseVector Copy();

        public double[] Unpack() {
            double[] result = new double[Length];
            for (int i = 0; i < result.Length; i++) {
                result[i] = this[i];
            }
            return result;
        }

        /// <summary>
        /// Reads other only at indices 0 to this.Length - 1, so any extra entries in other are
        /// ignored.
        /// </summary>
        public virtual double Dot(BaseVector other) {
            double s = 0;
            for (int i = 0; i < Length; i++) {
                s += this[i] * other[i];
            }
            return s;
        }

        /// <summary>Squared Euclidean distance.</summary>
        public virtual double SumSquaredDiffs(BaseVector other) {
            double s = 0;
            for (int i = 0; i < Length; i++) {
                double d = this[i] - other[i];
                s += d * d;
            }
            return s;
        }

        public double Sum() {
            double s = 0;
            for (int i = 0; i < Length; i++) {
                s += this[i];
            }
            return s;
        }

        /// <summary>
        /// Returns at the first NaN or infinite entry; an empty vector returns false.
        /// </summary>
        public bool ContainsNaNOrInf() {
            for (int i = 0; i < Length; i++) {
                if (double.IsNaN(this[i]) || double.IsInfinity(this[i])) {
                    return true;
                }
            }
            return false;
        }

        public object Clone() {
            return Copy();
        }
    }
}
