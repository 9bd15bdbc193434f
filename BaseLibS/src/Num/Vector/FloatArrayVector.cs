/*
 * Provides a BaseVector backed by a float array. The setter narrows values to float, so 0.1 reads
 * back as 0.100000001490116. Copy clones the array, while the array constructor stores the
 * caller's array itself.
 */
using System;
using System.Collections.Generic;

namespace BaseLibS.Num.Vector {
    [Serializable]
    public class FloatArrayVector : BaseVector {
        public float[] values;

        public FloatArrayVector(float[] values) {
            this.values = values;
        }

        public FloatArrayVector(IList<double> values) {
            this.values = ArrayUtils.ToFloats(values);
        }

        public override int Length => values.Length;

        public override double this[int i] {
            get => values[i];
            set => values[i] = (float) value;
        }

        public override BaseVector Copy() {
            return new FloatArrayVector((float[]) values.Clone());
        }
    }
}
