/*
 * Computes, writes and reads nineteen curves describing how crowded one raw file is. The computing
 * constructor opens the positive-polarity layer of the run. It sorts peaks, isotope clusters,
 * label multiplets and MS/MS scans into Histogram objects binned by retention time in minutes and
 * by m/z. It then turns each histogram into a LinearInterpolator. The path constructor followed by
 * Read loads the same curves from the .compl file instead. Write and Read both depend on the fixed
 * order of the All array, each entry preceded by a boolean flag, so changing that order or the
 * field list changes the file format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.Plist;
using MsLib.Raw;
using MsLib.Util;

namespace MaxQuantPLibS.Data
{
    /// <summary>
    /// How crowded the data of a raw file are, as functions of retention time (per second of
    /// chromatography, fields ...TInt) and of m/z (per Dalton, fields ...MInt): the densities of
    /// peaks, of peaks in no isotope pattern, of isotope patterns, of isotope patterns in no
    /// labelling multiplet, of multiplets and identified multiplets, of MS/MS scans and identified
    /// MS/MS scans, and over time the mean lengths (start to end, in seconds) of peaks, isotope
    /// patterns and multiplets. Kept in the file's .compl file.
    /// </summary>
    public class ComplexityData
    {
        /// <summary>Width of the retention time bins in minutes.</summary>
        public const double timeBin = 1;
        /// <summary>Width of the m/z bins in Th.</summary>
        public const double mzBin = 10;

        /// <summary>
        /// The target of both Write and Read. The computing constructor sets it to the layer's base
        /// path plus the .compl suffix.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// The x values of the ...TInt curves are time-bin centres in minutes and those of the
        /// ...MInt curves are m/z-bin centres. Any curve is null when its histogram received no
        /// feature.
        /// </summary>
        public LinearInterpolator peakLengthTInt;
        public LinearInterpolator isoLengthTInt;
        public LinearInterpolator silLengthTInt;
        public LinearInterpolator peakHistTInt;
        public LinearInterpolator peakNoIsoHistTInt;
        public LinearInterpolator isoHistTInt;
        public LinearInterpolator isoNoSilHistTInt;
        public LinearInterpolator silHistTInt;
        public LinearInterpolator silHistIdenTInt;
        public LinearInterpolator msmsHistTInt;
        public LinearInterpolator msmsIdenHistTInt;
        public LinearInterpolator peakHistMInt;
        public LinearInterpolator peakNoIsoHistMInt;
        public LinearInterpolator isoHistMInt;
        public LinearInterpolator isoNoSilHistMInt;
        public LinearInterpolator silHistMInt;
        public LinearInterpolator silHistIdenMInt;
        public LinearInterpolator msmsHistMInt;
        public LinearInterpolator msmsIdenHistMInt;

        /// <summary>
        /// Reads nothing yet; <see cref="Read"/> loads the file.
        /// </summary>
        public ComplexityData(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Calculates the densities of the processed raw file with the given index.
        /// </summary>
        public ComplexityData(int fileIndex, string mqparFile)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            Run run = new Run(mqpar.RawFilePath(fileIndex));
            // Only the positive-polarity layer is evaluated.
            RunLayer layer = run.GetPosLayer();
            path = layer.BasePath + Suffix.compl;
            PeakListLayer peakList = layer.PeakListLayer;
            RawFileLayer rawFile = layer.RawFileLayer;
            double[] centerMz = peakList.CenterMz;
            double[] minTimes = peakList.MinTimes;
            double[] maxTimes = peakList.MaxTimes;
            int[] isoIndices = peakList.IsotopeClusterIndices;
            Histogram peaks = new Histogram();
            Histogram peaksNoIso = new Histogram();
            for (int i = 0; i < centerMz.Length; i++)
            {
                // A peak is placed at the midpoint of its time span, and its length is converted
                // from minutes to seconds. For example, a peak from 10.2 to 10.5 min gets time
                // 10.35, falls into time bin 10 and has a length of 18 s.
                double time = 0.5 * (minTimes[i] + maxTimes[i]);
                peaks.Add(time, centerMz[i], (maxTimes[i] - minTimes[i]) * 60);
                // A peak counts as being in no isotope pattern when there is no index array, when
                // the array is shorter than the peak list, or when its entry is negative.
                if (isoIndices == null || i >= isoIndices.Length || isoIndices[i] < 0)
                {
                    // The length 0 is irrelevant here because only the count curves are taken from
                    // peaksNoIso.
                    peaksNoIso.Add(time, centerMz[i], 0);
                }
            }
            Histogram isos = new Histogram();
            Histogram isosNoSil = new Histogram();
            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                IsotopeCluster ic = peakList.GetIsotopeCluster(i);
                // The cluster spans the earliest start to the latest end of its member peaks, and
                // its m/z is the centre m/z of its first member.
                GetRange(ic.Members, minTimes, maxTimes, out double min, out double max);
                double mz = centerMz[ic.Members[0]];
                isos.Add(0.5 * (min + max), mz, (max - min) * 60);
                // A cluster belongs to no labelling multiplet when it has no multiplet, or when
                // its multiplet has fewer than two found clusters.
                if (ic.MultipletIndex < 0 || !IsLabelMultiplet(peakList.GetMultiplet(ic.MultipletIndex)))
                {
                    isosNoSil.Add(0.5 * (min + max), mz, 0);
                }
            }
            Histogram sils = new Histogram();
            Histogram silsIden = new Histogram();
            for (int i = 0; i < peakList.MultipletCount; i++)
            {
                Multiplet m = peakList.GetMultiplet(i);
                if (!IsLabelMultiplet(m))
                {
                    continue;
                }
                // The member peaks are pooled from every found cluster; negative cluster indices
                // mark label states that were not found and are skipped.
                List<int> members = new List<int>();
                foreach (int icInd in m.IsotopeClusterIndices)
                {
                    if (icInd >= 0)
                    {
                        members.AddRange(peakList.GetIsotopeCluster(icInd).Members);
                    }
                }
                GetRange(members, minTimes, maxTimes, out double min, out double max);
                // Converts the neutral multiplet mass to m/z at its charge. For example, mass 2000
                // at charge 2 gives 1000 plus one proton mass.
                double mz = m.Mass / peakList.GetMultipletCharge(i) + BaseLibS.Mol.Molecule.massProton;
                sils.Add(0.5 * (min + max), mz, (max - min) * 60);
                if (layer.MultipletIsIdentified(i))
                {
                    silsIden.Add(0.5 * (min + max), mz, 0);
                }
            }
            Histogram msms = new Histogram();
            Histogram msmsIden = new Histogram();
            for (int i = 0; i < rawFile.Ms2Count; i++)
            {
                double time = rawFile.Ms2Rt[i];
                // When the monoisotopic m/z is NaN, the first parent m/z is used instead. If that
                // is NaN as well, Histogram.Add drops the scan.
                double mz = double.IsNaN(rawFile.Ms2MonoisotopicMz[i]) ? rawFile.GetMs2ParentMz(i, 0) : rawFile.Ms2MonoisotopicMz[i];
                msms.Add(time, mz, 0);
                if (layer.IsIdentified(rawFile.Ms2ScanNumbers[i]))
                {
                    msmsIden.Add(time, mz, 0);
                }
            }
            // Mean lengths exist only for peaks, isotope clusters and multiplets, because only
            // those histograms received non-zero lengths.
            peakLengthTInt = peaks.MeanLengthOverTime();
            isoLengthTInt = isos.MeanLengthOverTime();
            silLengthTInt = sils.MeanLengthOverTime();
            peakHistTInt = peaks.OverTime();
            peakNoIsoHistTInt = peaksNoIso.OverTime();
            isoHistTInt = isos.OverTime();
            isoNoSilHistTInt = isosNoSil.OverTime();
            silHistTInt = sils.OverTime();
            silHistIdenTInt = silsIden.OverTime();
            msmsHistTInt = msms.OverTime();
            msmsIdenHistTInt = msmsIden.OverTime();
            peakHistMInt = peaks.OverMz();
            peakNoIsoHistMInt = peaksNoIso.OverMz();
            isoHistMInt = isos.OverMz();
            isoNoSilHistMInt = isosNoSil.OverMz();
            silHistMInt = sils.OverMz();
            silHistIdenMInt = silsIden.OverMz();
            msmsHistMInt = msms.OverMz();
            msmsIdenHistMInt = msmsIden.OverMz();
            // Releases the raw-file reader and clears it, so the file handle is freed once the
            // curves are computed.
            run.DeepDispose();
        }

        /// <summary>
        /// A new array is built on each access, so filling it does not set the fields. Read uses it
        /// only for its length of 19.
        /// </summary>
        private LinearInterpolator[] All => new[]
        {
            peakLengthTInt, isoLengthTInt, silLengthTInt, peakHistTInt, peakNoIsoHistTInt, isoHistTInt,
            isoNoSilHistTInt, silHistTInt, silHistIdenTInt, msmsHistTInt, msmsIdenHistTInt, peakHistMInt,
            peakNoIsoHistMInt, isoHistMInt, isoNoSilHistMInt, silHistMInt, silHistIdenMInt, msmsHistMInt,
            msmsIdenHistMInt
        };

        /// <summary>
        /// Each function as a presence flag followed by the function.
        /// </summary>
        public void Write()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            foreach (LinearInterpolator li in All)
            {
                // A null curve is written as the flag false alone. Read relies on this to keep the
                // following entries aligned.
                writer.Write(li != null);
                li?.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Loads the functions; without the file they stay null.
        /// </summary>
        public void Read()
        {
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            // The slots are filled in All order and then copied to the fields in that same order.
            LinearInterpolator[] x = new LinearInterpolator[All.Length];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = reader.ReadBoolean() ? new LinearInterpolator(reader) : null;
            }
            reader.Close();
            peakLengthTInt = x[0];
            isoLengthTInt = x[1];
            silLengthTInt = x[2];
            peakHistTInt = x[3];
            peakNoIsoHistTInt = x[4];
            isoHistTInt = x[5];
            isoNoSilHistTInt = x[6];
            silHistTInt = x[7];
            silHistIdenTInt = x[8];
            msmsHistTInt = x[9];
            msmsIdenHistTInt = x[10];
            peakHistMInt = x[11];
            peakNoIsoHistMInt = x[12];
            isoHistMInt = x[13];
            isoNoSilHistMInt = x[14];
            silHistMInt = x[15];
            silHistIdenMInt = x[16];
            msmsHistMInt = x[17];
            msmsIdenHistMInt = x[18];
        }

        /// <summary>
        /// A multiplet of more than one label state that were found.
        /// </summary>
        private static bool IsLabelMultiplet(Multiplet m)
        {
            // Counts the found label states, i.e. the non-negative cluster indices. A multiplet
            // with one state or none is not a label multiplet.
            int n = 0;
            foreach (int icInd in m.IsotopeClusterIndices)
            {
                if (icInd >= 0)
                {
                    n++;
                }
            }
            return n > 1;
        }

        private static void GetRange(IEnumerable<int> peaks, double[] minTimes, double[] maxTimes, out double min,
            out double max)
        {
            // Starts from the extremes so that any peak narrows the range.
            min = double.MaxValue;
            max = double.MinValue;
            foreach (int p in peaks)
            {
                min = Math.Min(min, minTimes[p]);
                max = Math.Max(max, maxTimes[p]);
            }
            // Only an empty peak set leaves min above max. That case yields a zero-length feature
            // at time 0.
            if (min > max)
            {
                min = max = 0;
            }
        }

        /// <summary>
        /// Counts (and lengths) of features in bins of retention time and of m/z.
        /// </summary>
        private class Histogram
        {
            /// <summary>
            /// Keys are bin indices. timeLengths sums the feature lengths in seconds per time bin
            /// and always has the same keys as timeCounts, because Add updates both together.
            /// </summary>
            private readonly Dictionary<int, int> timeCounts = new Dictionary<int, int>();
            private readonly Dictionary<int, double> timeLengths = new Dictionary<int, double>();
            private readonly Dictionary<int, int> mzCounts = new Dictionary<int, int>();

            public void Add(double time, double mz, double length)
            {
                // A feature with NaN time or m/z is counted in neither dimension.
                if (double.IsNaN(time) || double.IsNaN(mz))
                {
                    return;
                }
                // Bins are found by flooring. Time 10.35 min falls into time bin 10, m/z 1001
                // falls into m/z bin 100, and a negative value such as -0.2 falls into bin -1.
                int t = (int) Math.Floor(time / timeBin);
                timeCounts.TryGetValue(t, out int c);
                timeCounts[t] = c + 1;
                timeLengths.TryGetValue(t, out double l);
                timeLengths[t] = l + length;
                int m = (int) Math.Floor(mz / mzBin);
                mzCounts.TryGetValue(m, out int d);
                mzCounts[m] = d + 1;
            }

            /// <summary>Features per second at the bin centres.</summary>
            public LinearInterpolator OverTime()
            {
                // Divides the count per one-minute bin by 60 seconds. For example, 120 features in
                // a bin give 2 per second.
                return Curve(timeCounts, timeBin, k => timeCounts[k] / (timeBin * 60));
            }

            /// <summary>Features per Dalton at the bin centres.</summary>
            public LinearInterpolator OverMz()
            {
                // For example, 50 features in one 10-Th bin give 5 per Th.
                return Curve(mzCounts, mzBin, k => mzCounts[k] / mzBin);
            }

            /// <summary>Mean length in seconds of the features in each time bin.</summary>
            public LinearInterpolator MeanLengthOverTime()
            {
                // Mean length = summed lengths / count. For example, three peaks of 10, 20 and 30
                // s in one bin give 20 s.
                return Curve(timeCounts, timeBin, k => timeLengths[k] / timeCounts[k]);
            }

            /// <summary>
            /// Bins between the occupied ones count as empty (0), so that the curve falls to zero
            /// where there are no features; null without any feature.
            /// </summary>
            private static LinearInterpolator Curve(Dictionary<int, int> counts, double width, Func<int, double> value)
            {
                if (counts.Count == 0)
                {
                    return null;
                }
                int min = int.MaxValue;
                int max = int.MinValue;
                foreach (int k in counts.Keys)
                {
                    min = Math.Min(min, k);
                    max = Math.Max(max, k);
                }
                // One point is made for every bin from the lowest to the highest occupied one. For
                // example, keys 3 and 5 give points at 3.5, 4.5 and 5.5 times the width, with y =
                // 0 at 4.5, since the missing key 4 yields 0 for counts and mean lengths alike.
                double[] x = new double[max - min + 1];
                double[] y = new double[x.Length];
                for (int k = min; k <= max; k++)
                {
                    x[k - min] = (k + 0.5) * width;
                    y[k - min] = counts.ContainsKey(k) ? value(k) : 0;
                }
                LinearInterpolator result = new LinearInterpolator(x, y);
                result.FlattenEnds();
                return result;
            }
        }
    }
}
