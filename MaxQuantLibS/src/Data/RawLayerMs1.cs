using System;
using System.Collections.Generic;
using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// The MS1 scans of a raw file layer, or a subset of them (e.g. the scans of one resolution).
    /// With a NeuCode resolution the spectra are brought to that lower resolution in silico:
    /// peaks closer than the peak width there (m/z / resolution, or the width in mDa) are merged
    /// into one at their intensity-weighted m/z with the summed intensity.
    /// </summary>
    public class RawLayerMs1 : BufferedRawLayer {
        private readonly RawFileLayer layer;
        private readonly int[] inds;
        private readonly double lowResolution = double.NaN;
        private readonly bool lowResolutionInMda;

        public RawLayerMs1(RawFileLayer layer) : this(layer, AllInds(layer.Ms1Count)) {
        }

        public RawLayerMs1(RawFileLayer layer, int[] inds) {
            this.layer = layer;
            this.inds = inds;
        }

        public RawLayerMs1(RawFileLayer layer, double neucodeResolution, bool neucodeResolutionInMda) :
            this(layer, AllInds(layer.Ms1Count), neucodeResolution, neucodeResolutionInMda) {
        }

        public RawLayerMs1(RawFileLayer layer, int[] inds, double neucodeResolution, bool neucodeResolutionInMda) :
            this(layer, inds) {
            lowResolution = neucodeResolution;
            lowResolutionInMda = neucodeResolutionInMda;
        }

        public static int[] AllInds(int n) {
            int[] result = new int[n];
            for (int i = 0; i < n; i++) {
                result[i] = i;
            }
            return result;
        }

        /// <summary>The MS1 index in the raw file of the layer's scan index.</summary>
        public int GetMs1Index(int index) => inds[index];

        public override int Count => inds.Length;

        public override bool HasProfile(int index) => double.IsNaN(lowResolution) && layer.HasMs1Profile(inds[index]);

        public override double GetTime(int index) => layer.Ms1Rt[inds[index]];

        protected override Spectrum ReadSpectrum(int index, bool readCentroids) {
            if (double.IsNaN(lowResolution)) {
                return layer.GetMs1Spectrum(inds[index], inds[index], 0, -1, readCentroids, float.NaN, double.NaN,
                    double.NaN);
            }
            Spectrum s = layer.GetMs1Spectrum(inds[index], inds[index], 0, -1, true, float.NaN, double.NaN, double.NaN);
            return ReduceResolution(s.masses, s.intensities, lowResolution, lowResolutionInMda);
        }

        /// <summary>
        /// Merges the peaks (sorted by m/z) that lie within one peak width of the first peak of
        /// their group; see the class comment.
        /// </summary>
        public static Spectrum ReduceResolution(double[] masses, float[] intensities, double resolution, bool inMda) {
            List<double> m = new List<double>();
            List<float> y = new List<float>();
            int i = 0;
            while (i < masses.Length) {
                double width = inMda ? resolution * 1e-3 : masses[i] / resolution;
                double sw = 0, smz = 0;
                int j = i;
                while (j < masses.Length && masses[j] - masses[i] < width) {
                    sw += intensities[j];
                    smz += intensities[j] * masses[j];
                    j++;
                }
                m.Add(sw > 0 ? smz / sw : masses[i]);
                y.Add((float)sw);
                i = j;
            }
            return new Spectrum(m.ToArray(), y.ToArray());
        }
    }
}
