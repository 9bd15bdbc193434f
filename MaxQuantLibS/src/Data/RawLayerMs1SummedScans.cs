using System;
using System.Collections.Generic;
using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// MS1 spectra each made of a group of scans that together cover the mass range (e.g. the
    /// consecutive SIM scans of a BoxCar cycle): the peaks of the group's scans are joined and
    /// sorted by m/z. The time of a group is the mean of its scans' times.
    /// </summary>
    public class RawLayerMs1SummedScans : BufferedRawLayer {
        private readonly RawFileLayer layer;
        private readonly int[][] groups;

        public RawLayerMs1SummedScans(RawFileLayer layer, int[][] groups) {
            this.layer = layer;
            this.groups = groups;
        }

        public override int Count => groups.Length;

        public override bool HasProfile(int index) {
            foreach (int i in groups[index]) {
                if (!layer.HasMs1Profile(i)) {
                    return false;
                }
            }
            return groups[index].Length > 0;
        }

        public override double GetTime(int index) {
            double s = 0;
            foreach (int i in groups[index]) {
                s += layer.Ms1Rt[i];
            }
            return s / Math.Max(1, groups[index].Length);
        }

        protected override Spectrum ReadSpectrum(int index, bool readCentroids) {
            List<double> m = new List<double>();
            List<float> y = new List<float>();
            foreach (int i in groups[index]) {
                Spectrum s = layer.GetMs1Spectrum(i, i, 0, -1, readCentroids, float.NaN, double.NaN, double.NaN);
                m.AddRange(s.masses);
                y.AddRange(s.intensities);
            }
            double[] masses = m.ToArray();
            float[] intens = y.ToArray();
            Array.Sort(masses, intens);
            return new Spectrum(masses, intens);
        }
    }
}
