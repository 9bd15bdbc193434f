using System;
using System.Collections.Generic;
using MsLib.Search;
using MsLib.Analyzer;
using MsLib.Fragment;

namespace MaxQuantLibS.Graph {
    /// <summary>
    /// An MS/MS spectrum as the viewer shows it: the peaks, where the scan comes from, how it was
    /// measured, the fragment matching settings, and the peptides identified for it.
    /// </summary>
    public class SpectrumInfo : IDisposable {
        public MsmsSpectrum spectrum;
        public int ScanNumber { get; set; }
        public string RawFileName { get; set; }
        public string RawFilePath { get; set; }
        public string CombinedPath { get; set; }
        public MsmsMassAnalyzer MassAnalyzer { get; set; }
        public FragmentationType FragmentationType { get; set; }
        public FragmentSpectrumSettings FragmentSpectrumSettings { get; set; }
        public string[] FixedModifications { get; set; }
        public PeptideHit MainHit { get; set; }
        public PeptideHit SecondPeptideHit { get; set; }
        /// <summary>The fragment annotations of BestHit for the current annotation style.</summary>
        public List<Annotation> AllAnnotations { get; } = new List<Annotation>();

        /// <summary>The hit to annotate the spectrum with: the main hit, else the second peptide.</summary>
        public PeptideHit BestHit => MainHit ?? SecondPeptideHit;

        /// <summary>Smallest peak m/z; NaN without peaks.</summary>
        public double MinMass() {
            if (spectrum == null || spectrum.Count == 0) {
                return double.NaN;
            }
            double min = double.MaxValue;
            for (int i = 0; i < spectrum.Count; i++) {
                min = Math.Min(min, spectrum.GetMass(i));
            }
            return min;
        }

        /// <summary>Largest peak m/z; NaN without peaks.</summary>
        public double MaxMass() {
            if (spectrum == null || spectrum.Count == 0) {
                return double.NaN;
            }
            double max = double.MinValue;
            for (int i = 0; i < spectrum.Count; i++) {
                max = Math.Max(max, spectrum.GetMass(i));
            }
            return max;
        }

        public void Dispose() {
            spectrum?.Dispose();
            spectrum = null;
        }
    }
}
