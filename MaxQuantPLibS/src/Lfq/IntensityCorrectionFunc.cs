/*
 * Wraps a linear interpolator that maps an input value to a correction value. It is built from
 * sample points, from a constant, or read from a binary stream, and Write stores it in the same
 * form.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;

namespace MaxQuantPLibS.Lfq
{
    public class IntensityCorrectionFunc
    {
        private readonly LinearInterpolator li;

        public IntensityCorrectionFunc(BinaryReader reader)
        {
            li = new LinearInterpolator(reader);
        }

        public void Write(BinaryWriter writer)
        {
            li.Write(writer);
        }

        /// <summary>
        /// Copies z into y for every point except the last, which is forced to 0, e.g. x {1, 2, 3}
        /// and z {0.5, 0.2} give y {0.5, 0.2, 0}; x must be non-empty and z needs at least n - 1
        /// entries.
        /// </summary>
        public IntensityCorrectionFunc(double[] x, IList<double> z)
        {
            int n = x.Length;

            var y = new double[n];

            y[n - 1] = 0;

            for (int i = n - 2; i >= 0; i--)
            {
                y[i] = z[i];
            }

            li = new LinearInterpolator(x, y);

            li.FlattenEnds();
        }

        /// <summary>
        /// Both knots at 0 and 1 carry the same value, so the line between them is flat.
        /// </summary>
        public IntensityCorrectionFunc(double constant)
        {
            li = new LinearInterpolator(new[]
                                        {
                                            0.0, 1.0
                                        }, new[]
                                           {
                                               constant, constant
                                           });
        }

        public double Interpolate(double d)
        {
            return li.Get(d);
        }
    }
}
