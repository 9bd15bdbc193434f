/*
 * Provides a BaseVector backed by a double array. The array constructor stores the caller's array
 * itself, so writes through the indexer change that array. Copy clones the array, so copies are
 * independent.
 */
using System;
using System.Collections.Generic;

namespace BaseLibS.Num.Vector {
    [Serializable]
    public class DoubleArrayVector : BaseVector {
        public double[] values;

        public DoubleArrayVector(double[] values) {
            this.values = values;
        }

        public DoubleArrayVector(IList<float> values) {
            this.values = values.ToDoubles();
        }

        public override int Length => values.Length;

        public override double this[int i] {
            get => values[i];
            set => values[i] = value;
        }

        public override BaseVector Copy() {
            return new DoubleArrayVector((double[]) values.Clone());
        }
    }
}
