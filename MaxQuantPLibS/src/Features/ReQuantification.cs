using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Dependent;
using MaxQuantPLibS.Search;
using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantPLibS.Features
{
    /// <summary>
    /// Re-quantification of labelled runs: an identified isotope cluster that label assembly left
    /// without partners gets the intensities of all label states by integrating the raw MS1 signal
    /// at the m/z where its partners must be (the cluster's peaks shifted by the label mass
    /// differences of its sequence, over each peak's elution range). The results (intensities,
    /// ratios, normalized ratios per cluster) go to the run's ReQuantResult.
    /// </summary>
    public static class ReQuantification
    {
        /// <summary>
        /// Number of occurrences of the amino acid in the sequence.
        /// </summary>
        public static int GetAaCount(char aa, string sequence)
        {
            int n = 0;
            foreach (char c in sequence)
            {
                if (c == aa)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The mass differences of all label states relative to the state mult that was observed
        /// (0 for the observed state itself).
        /// </summary>
        public static double[] CalcDeltasForNplets(int mult, IList<double> deltas)
        {
            double[] result = new double[deltas.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = deltas[i] - deltas[mult];
            }
            return result;
        }

        /// <summary>
        /// The mass that the labels of each state add to the sequence: internal labels once per
        /// matching residue, terminal labels once.
        /// </summary>
        public static double[] CalcLabelDeltas(IList<string[]> labels, string sequence)
        {
            double[] deltas = new double[labels.Count];
            for (int i = 0; i < deltas.Length; i++)
            {
                foreach (string label in labels[i])
                {
                    if (string.IsNullOrEmpty(label) || !Tables.Modifications.ContainsKey(label))
                    {
                        continue;
                    }
                    Modification mod = Tables.Modifications[label];
                    if (!mod.IsInternal)
                    {
                        deltas[i] += mod.DeltaMass;
                        continue;
                    }
                    for (int k = 0; k < mod.AaCount; k++)
                    {
                        deltas[i] += mod.DeltaMass * GetAaCount(mod.GetAaAt(k), sequence);
                    }
                }
            }
            return deltas;
        }

        /// <summary>
        /// Key of the ratio median curves for a peptide with the given numbers of labelled amino
        /// acids: the counts (each capped at n - 1) as digits of a number in base n.
        /// </summary>
        public static int GetMedianKey(IList<int> counts, int n)
        {
            int key = 0;
            int factor = 1;
            foreach (int c in counts)
            {
                key += Math.Min(c, n - 1) * factor;
                factor *= n;
            }
            return key;
        }

        /// <summary>
        /// Normalizes a ratio by the median ratio of features of the same labelled amino acid
        /// counts and similar intensity: medians[key] gives the median log10 ratio as a function
        /// of log10 intensity. Without a curve for the counts the ratio stays as it is.
        /// </summary>
        public static void GetRatioNorm(double r, double intens, out double rnorm,
            Dictionary<int, LinearInterpolator> medians, int[] counts, int n)
        {
            rnorm = r;
            if (medians == null || double.IsNaN(r) || r <= 0)
            {
                return;
            }
            if (!medians.TryGetValue(GetMedianKey(counts, n), out LinearInterpolator curve) || curve == null)
            {
                return;
            }
            double logIntens = intens > 0 ? Math.Log10(intens) : 0;
            rnorm = r / Math.Pow(10, curve.Get(logIntens));
        }

        /// <summary>
        /// Re-quantifies the identified isotope clusters without label partners of one raw file.
        /// </summary>
        public static void ReQuantify(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (fileIndex >= mqpar.FileCount)
            {
                return;
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            RunLayer layer = run.GetPosLayer();
            Dictionary<int, double[][]> ratioInfo = new Dictionary<int, double[][]>();
            Dictionary<int, double[]> intensityInfo = new Dictionary<int, double[]>();
            if (param.multiplicity > 1)
            {
                PeakListLayer peakList = layer.PeakListLayer;
                RawFileLayer rawFile = layer.RawFileLayer;
                Identifications iden = layer.IsotopeIdentifications;
                char[] aas = AminoAcids.GetSingleLetters(param.GetAllAas());
                string[][] labels = param.GetLabels();
                int[] scanNumbers = iden.ScanNumbers;
                for (int i = 0; i < scanNumbers.Length; i++)
                {
                    if (!iden.IsHighestScoringCorrect(i))
                    {
                        continue;
                    }
                    int isoIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumbers[i]);
                    if (isoIndex < 0 || intensityInfo.ContainsKey(isoIndex) ||
                        peakList.GetIsotopeCluster(isoIndex).MultipletIndex >= 0)
                    {
                        continue;
                    }
                    int labelIndex = layer.GetLabelIndex(scanNumbers[i], 0, aas, param.multiplicity, labels);
                    if (labelIndex < 0)
                    {
                        continue;
                    }
                    Quantify(isoIndex, labelIndex, iden.GetBestSequence(i), peakList, rawFile, param, aas, labels,
                        ratioInfo, intensityInfo);
                }
            }
            new ReQuantResult(layer.BasePath + MsLib.Util.Suffix.requant, ratioInfo, intensityInfo);
            run.DeepDispose();
        }

        /// <summary>
        /// Re-quantifies the isotope clusters without label partners that only a dependent peptide
        /// identifies, and adds them to the file's re-quantification results. The label state of
        /// such a cluster is not known from a search; the state is taken under which the partners
        /// found carry the most signal.
        /// </summary>
        public static void ReQuantifyDependentPeptides(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (fileIndex >= mqpar.FileCount)
            {
                return;
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            if (param.multiplicity < 2)
            {
                return;
            }
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            RunLayer layer = run.GetPosLayer();
            PeakListLayer peakList = layer.PeakListLayer;
            RawFileLayer rawFile = layer.RawFileLayer;
            DependentIdentifications dpi = layer.IsoDpi;
            ReQuantResult result = layer.ReQuantResult;
            char[] aas = AminoAcids.GetSingleLetters(param.GetAllAas());
            string[][] labels = param.GetLabels();
            Dictionary<int, double[][]> ratioInfo = new Dictionary<int, double[][]>();
            Dictionary<int, double[]> intensityInfo = new Dictionary<int, double[]>();
            for (int isoIndex = 0; isoIndex < peakList.IsotopeClusterCount; isoIndex++)
            {
                if (peakList.GetIsotopeCluster(isoIndex).MultipletIndex >= 0 || result.ContainsIsotopeIndex(isoIndex))
                {
                    continue;
                }
                int row = dpi.GetRowBySilIsoIndex(isoIndex);
                if (row < 0 || dpi.GetDecoy(row))
                {
                    continue;
                }
                string sequence = dpi.GetBaseSequence(row);
                double best = -1;
                int bestLabel = -1;
                for (int label = 0; label < param.multiplicity; label++)
                {
                    double[] intens = Integrate(isoIndex, label, sequence, peakList, rawFile, param, labels);
                    double partners = 0;
                    for (int s = 0; s < intens.Length; s++)
                    {
                        if (s != label)
                        {
                            partners += intens[s];
                        }
                    }
                    if (partners > best)
                    {
                        best = partners;
                        bestLabel = label;
                    }
                }
                if (bestLabel >= 0)
                {
                    Quantify(isoIndex, bestLabel, sequence, peakList, rawFile, param, aas, labels, ratioInfo,
                        intensityInfo);
                }
            }
            if (!File.Exists(layer.BasePath + MsLib.Util.Suffix.requant))
            {
                new ReQuantResult(layer.BasePath + MsLib.Util.Suffix.requant, ratioInfo, intensityInfo);
            }
            else
            {
                result.Add(ratioInfo, intensityInfo);
                result.Write();
            }
            run.DeepDispose();
        }

        private static void Quantify(int isoIndex, int labelIndex, string sequence, PeakListLayer peakList,
            RawFileLayer rawFile, GroupParams param, char[] aas, IList<string[]> labels,
            IDictionary<int, double[][]> ratioInfo, IDictionary<int, double[]> intensityInfo)
        {
            double[] intens = Integrate(isoIndex, labelIndex, sequence, peakList, rawFile, param, labels);
            int n = intens.Length;
            double[] ratios = new double[n * (n - 1) / 2];
            double[] normRatios = new double[ratios.Length];
            int[] counts = new int[aas.Length];
            for (int k = 0; k < aas.Length; k++)
            {
                counts[k] = GetAaCount(aas[k], sequence);
            }
            double total = 0;
            foreach (double x in intens)
            {
                total += x;
            }
            for (int i = 1; i < n; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    int p = Multiplet.PairIndex(i, j);
                    ratios[p] = intens[j] > 0 && intens[i] > 0 ? intens[i] / intens[j] : double.NaN;
                    normRatios[p] = Normalize(peakList, ratios[p], total, counts, param.maxLabeledAa, i, j);
                }
            }
            ratioInfo[isoIndex] = new[] {ratios, normRatios, new double[n]};
            intensityInfo[isoIndex] = intens;
        }

        /// <summary>
        /// The normalization curves of the peak list exist for the pairs 1/0, 2/0 and 2/1; other
        /// pairs (and label counts without a curve) keep the ratio.
        /// </summary>
        private static double Normalize(GenericPeakListLayer peakList, double ratio, double intensity, int[] counts,
            int maxLabeledAa, int i, int j)
        {
            if (double.IsNaN(ratio))
            {
                return ratio;
            }
            double rnorm = ratio;
            if (i == 1 && j == 0)
            {
                peakList.GetRatioNorm10(ratio, intensity, out rnorm, counts, maxLabeledAa);
            }
            else if (i == 2 && j == 0)
            {
                peakList.GetRatioNorm20(ratio, intensity, out rnorm, counts, maxLabeledAa);
            }
            else if (i == 2 && j == 1)
            {
                peakList.GetRatioNorm21(ratio, intensity, out rnorm, counts, maxLabeledAa);
            }
            return rnorm;
        }

        /// <summary>
        /// Integrated MS1 intensity of every label state when the cluster is of state labelIndex:
        /// for each member peak and state, the most intense centroid within the centroid match
        /// tolerance of the shifted peak m/z is summed over the scans of the peak's elution range.
        /// </summary>
        private static double[] Integrate(int isoIndex, int labelIndex, string sequence, PeakListLayer peakList,
            RawFileLayer rawFile, GroupParams param, IList<string[]> labels)
        {
            int n = Math.Min(param.multiplicity, labels.Count);
            IsotopeCluster ic = peakList.GetIsotopeCluster(isoIndex);
            double[] shifts = CalcDeltasForNplets(labelIndex, CalcLabelDeltas(labels, sequence));
            double[] centerMz = peakList.CenterMz;
            double[] minTimes = peakList.MinTimes;
            double[] maxTimes = peakList.MaxTimes;
            double[] result = new double[n];
            double[] masses = null;
            double[] intensities = null;
            int minScan = int.MaxValue;
            int maxScan = -1;
            foreach (int m in ic.Members)
            {
                minScan = Math.Min(minScan, rawFile.GetMs1IndexFromRt(minTimes[m]));
                maxScan = Math.Max(maxScan, rawFile.GetMs1IndexFromRt(maxTimes[m]));
            }
            for (int scan = Math.Max(0, minScan); scan <= maxScan && scan < rawFile.Ms1Count; scan++)
            {
                double time = rawFile.GetMs1Time(scan);
                rawFile.GetMs1SpectrumArray(scan, true, ref masses, ref intensities);
                foreach (int m in ic.Members)
                {
                    if (time < minTimes[m] || time > maxTimes[m])
                    {
                        continue;
                    }
                    for (int s = 0; s < n; s++)
                    {
                        double mz = centerMz[m] + shifts[s] / ic.Charge;
                        double tol = param.centroidMatchTolInPpm ? param.centroidMatchTol * 1e-6 * mz : param.centroidMatchTol;
                        result[s] += MaxInRange(masses, intensities, mz - tol, mz + tol);
                    }
                }
            }
            return result;
        }

        private static double MaxInRange(double[] masses, double[] intensities, double min, double max)
        {
            if (masses == null || masses.Length == 0)
            {
                return 0;
            }
            int k = Array.BinarySearch(masses, min);
            if (k < 0)
            {
                k = ~k;
            }
            double result = 0;
            for (; k < masses.Length && masses[k] <= max; k++)
            {
                result = Math.Max(result, intensities[k]);
            }
            return result;
        }
    }
}
