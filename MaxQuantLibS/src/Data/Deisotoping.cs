using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Util;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// Deisotoping: groups the peaks of a peak list into isotope clusters. Two peaks are linked
    /// when their m/z difference fits an isotope spacing (1.00287 / z) for a charge z in range,
    /// their elution ranges overlap and their elution profiles correlate; the connected groups
    /// are then split, charge by charge, into the longest chains of peaks with isotope spacing
    /// (GetMatches), and the chains whose intensities fit the averagine isotope pattern are kept.
    /// </summary>
    public static class Deisotoping {
        /// <summary>Spread of the isotope spacing (e.g. 13C versus 34S, 15N) allowed beside the match tolerance, in Da.</summary>
        public const double isotopeSpacingSpread = 0.0015;
        /// <summary>Linked groups larger than this are halved along m/z before they are split into chains.</summary>
        public const int maxSplitSize = 120;

        /// <summary>
        /// Finds the isotope clusters of the layer and stores them in it (clusters, per peak
        /// the cluster index, per cluster pattern start, isotope correlation, time range and
        /// intensity, and for MS1 the cluster indices by charge). The layer's index arrays are
        /// read from indexPath when not loaded. NeuCode runs match isotopes within a fixed
        /// 0.015 Th; metabolite data skip the averagine filter.
        /// </summary>
        public static void FindIsotopeClusters(int minCharge, byte maxCharge, double correlationThreshold,
            double isoCorrThreshold, IDeisotopingLayer layer, string dataPath, double matchTol, bool matchTolInPpm,
            string indexPath, bool isNeucode, double valleyFactor, bool isMs1, MsDataType dataType,
            bool checkMassDeficit) {
            if (layer.CenterMz == null && File.Exists(indexPath)) {
                MsUtil.ReadData(out double[] cmz, out long[] _, out double[] intens, out double[] minTimes,
                    out double[] maxTimes, indexPath, MsUtil.IndexHasMassBounds(indexPath), out double[] _,
                    out double[] _);
                layer.CenterMz = cmz;
                layer.Intensities = intens;
                layer.MinTimes = minTimes;
                layer.MaxTimes = maxTimes;
            }
            if (isNeucode) {
                matchTol = 0.015;
                matchTolInPpm = false;
            }
            double[] centerMz = layer.CenterMz;
            double[] intensities = layer.Intensities;
            Dictionary<int, Peak> peaks = new Dictionary<int, Peak>();
            Peak GetPeak(int i) {
                if (!peaks.TryGetValue(i, out Peak p)) {
                    p = layer.GetPeak(i);
                    peaks.Add(i, p);
                }
                return p;
            }
            string tmpFile = dataPath + Suffix.tmpClusters;
            int nclusters = LinkPeaks(layer, minCharge, maxCharge, correlationThreshold, matchTol, matchTolInPpm,
                checkMassDeficit, tmpFile, peaks);
            List<int[]> clusters = ReadTmpClusters(tmpFile, nclusters);
            File.Delete(tmpFile);
            List<int[]> result = new List<int[]>();
            List<byte> charges = new List<byte>();
            Queue<int[]> todo = new Queue<int[]>(clusters);
            while (todo.Count > 0) {
                int[] m = todo.Dequeue();
                if (m.Length < 2) {
                    continue;
                }
                if (m.Length > maxSplitSize) {
                    // The pairwise profile correlations grow with the square of the size: such
                    // groups are first cut in two halves along m/z.
                    Array.Sort(m, (a, b) => centerMz[a].CompareTo(centerMz[b]));
                    todo.Enqueue(m.SubArray(0, m.Length / 2));
                    todo.Enqueue(m.SubArray(m.Length / 2, m.Length));
                    continue;
                }
                peaks.Clear();
                int[][] parts = SplitIsotopeCluster(m, out byte charge, minCharge, maxCharge, correlationThreshold,
                    centerMz, intensities, GetPeak, valleyFactor, matchTol, matchTolInPpm, checkMassDeficit);
                if (parts[0].Length > 1 && charge > 0) {
                    result.Add(parts[0]);
                    charges.Add(charge);
                }
                if (parts.Length > 1 && parts[1].Length > 1) {
                    todo.Enqueue(parts[1]);
                }
            }
            peaks.Clear();
            int[] keep = dataType == MsDataType.Metabolites
                ? ArrayUtils.ConsecutiveInts(result.Count)
                : FilterClusters(result, charges.ToArray(), centerMz, intensities, isoCorrThreshold);
            List<int[]> kept = new List<int[]>();
            List<byte> keptCharges = new List<byte>();
            foreach (int k in keep) {
                int[] members = result[k];
                Array.Sort(members, (a, b) => centerMz[a].CompareTo(centerMz[b]));
                kept.Add(members);
                keptCharges.Add(charges[k]);
            }
            int[] peakToCluster = new int[layer.Count];
            for (int i = 0; i < peakToCluster.Length; i++) {
                peakToCluster[i] = -1;
            }
            for (int i = 0; i < kept.Count; i++) {
                foreach (int p in kept[i]) {
                    peakToCluster[p] = i;
                }
            }
            layer.IsotopeClusterIndices = peakToCluster;
            layer.CreateIsotopeClusters(kept, keptCharges);
            for (int i = 0; i < layer.IsotopeClusterCount; i++) {
                IsotopeCluster ic = layer.GetIsotopeCluster(i);
                FitIsotopePattern(ic, centerMz, intensities);
                SetTimes(ic, layer.MinTimes, layer.MaxTimes, intensities);
            }
            layer.PrecalcIntensities();
            if (isMs1) {
                layer.SetIsoClusterIdsByCharge(SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, layer));
            }
        }

        /// <summary>Sets pattern start and isotope correlation from the fit to the averagine pattern.</summary>
        public static void FitIsotopePattern(IsotopeCluster ic, double[] centerMz, double[] intensities) {
            double[][] pattern = GetIsotopePattern(ic.Members, ic.Charge, centerMz, intensities);
            double[] theor = MolUtil.GetAverageIsotopePattern(pattern[0][0], true)[1];
            ic.IsotopePatternStart = NumUtils.Fit(theor, pattern[1], out double corr);
            ic.IsotopeCorrelation = corr;
        }

        /// <summary>
        /// Time range of the cluster from its peaks; the retention time is the intensity-weighted
        /// mean of the peaks' mid times (refined later from the elution profiles).
        /// </summary>
        private static void SetTimes(IsotopeCluster ic, double[] minTimes, double[] maxTimes, double[] intensities) {
            double min = double.MaxValue, max = double.MinValue, s = 0, w = 0;
            foreach (int p in ic.Members) {
                min = Math.Min(min, minTimes[p]);
                max = Math.Max(max, maxTimes[p]);
                s += intensities[p] * 0.5 * (minTimes[p] + maxTimes[p]);
                w += intensities[p];
            }
            ic.RetentionTimeMin = (float)min;
            ic.RetentionTimeMax = (float)max;
            ic.RetentionTime = (float)(w > 0 ? s / w : 0.5 * (min + max));
        }

        /// <summary>
        /// Links the peaks pairwise (see the class comment) and writes the connected groups to
        /// tmpFile as they are complete; returns their number.
        /// </summary>
        private static int LinkPeaks(IDeisotopingLayer layer, int minCharge, int maxCharge,
            double correlationThreshold, double matchTol, bool matchTolInPpm, bool checkMassDeficit, string tmpFile,
            Dictionary<int, Peak> peaks) {
            double[] centerMz = layer.CenterMz;
            double[] minTimes = layer.MinTimes;
            double[] maxTimes = layer.MaxTimes;
            int npeaks = centerMz.Length;
            int[] o = centerMz.Order();
            NeighbourList neighbours = new NeighbourList();
            BinaryWriter writer = FileUtils.GetBinaryWriter(tmpFile);
            int nclusters = 0;
            double maxStep = MolUtil.isotopePatternDiff / Math.Max(1, minCharge) + 0.03;
            for (int j = 0; j < npeaks; j++) {
                int indj = o[j];
                double mzj = centerMz[indj];
                double tol = matchTolInPpm ? matchTol * mzj * 1e-6 : matchTol;
                double tol2 = tol * tol;
                int floor = CeilIndex(centerMz, o, mzj - maxStep, npeaks);
                for (int i = floor; i < j; i++) {
                    int indi = o[i];
                    if (minTimes[indi] >= maxTimes[indj] || minTimes[indj] >= maxTimes[indi]) {
                        continue;
                    }
                    double massDiff = mzj - centerMz[indi];
                    if (!FitsMassDifference(massDiff, tol2, minCharge, maxCharge, centerMz[indi], checkMassDeficit)) {
                        continue;
                    }
                    if (ProfileCorrelation(GetPeak(layer, peaks, indi), GetPeak(layer, peaks, indj)) <
                        correlationThreshold) {
                        continue;
                    }
                    neighbours.Add(indi, indj);
                }
                if (j > 0 && j % 10000 == 0) {
                    double limit = mzj - 2 * maxStep;
                    CalcClusters(neighbours, writer, ref nclusters, limit, npeaks, centerMz);
                    foreach (int k in peaks.Keys.ToArray()) {
                        if (centerMz[k] < limit) {
                            peaks.Remove(k);
                        }
                    }
                }
            }
            CalcClusters(neighbours, writer, ref nclusters, double.MaxValue, npeaks, centerMz);
            writer.Close();
            peaks.Clear();
            return nclusters;
        }

        private static Peak GetPeak(IDeisotopingLayer layer, Dictionary<int, Peak> peaks, int i) {
            if (!peaks.TryGetValue(i, out Peak p)) {
                p = layer.GetPeak(i);
                peaks.Add(i, p);
            }
            return p;
        }

        /// <summary>
        /// Pearson correlation of two elution profiles (smoothed intensities by scan index) over
        /// the union of their scans, a peak counting 0 where it has no point; -1 when one of them
        /// is constant there.
        /// </summary>
        public static double ProfileCorrelation(GenericPeak p1, GenericPeak p2) {
            int min = Math.Min(p1.FirstScanIndex, p2.FirstScanIndex);
            int max = Math.Max(p1.LastScanIndex, p2.LastScanIndex);
            int n = max - min + 1;
            double[] x = new double[n];
            double[] y = new double[n];
            for (int k = 0; k < p1.ScanIndices.Length; k++) {
                x[p1.ScanIndices[k] - min] = p1.SmoothIntensities[k];
            }
            for (int k = 0; k < p2.ScanIndices.Length; k++) {
                y[p2.ScanIndices[k] - min] = p2.SmoothIntensities[k];
            }
            return Pearson(x, y);
        }

        public static double Pearson(IList<double> x, IList<double> y) {
            int n = x.Count;
            double mx = 0, my = 0;
            for (int i = 0; i < n; i++) {
                mx += x[i];
                my += y[i];
            }
            mx /= n;
            my /= n;
            double sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < n; i++) {
                sxy += (x[i] - mx) * (y[i] - my);
                sxx += (x[i] - mx) * (x[i] - mx);
                syy += (y[i] - my) * (y[i] - my);
            }
            return sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : -1;
        }

        /// <summary>
        /// Splits a group of linked peaks: for each charge (highest first) and each start the
        /// chain of GetMatches is formed; the longest one (ties: higher charge, earlier start) is
        /// the first part, the remaining peaks the second. The correlations are those of the
        /// elution profiles.
        /// </summary>
        private static int[][] SplitIsotopeCluster(int[] m, out byte resultCharge, int minCharge, int maxCharge,
            double correlationThreshold, double[] centerMz, double[] intensities, Func<int, Peak> getPeak,
            double valleyFactor, double matchTol, bool matchTolInPpm, bool checkMassDeficit) {
            int len = m.Length;
            Array.Sort(m, (a, b) => centerMz[a].CompareTo(centerMz[b]));
            double[][] corr = new double[len][];
            for (int i = 0; i < len; i++) {
                corr[i] = new double[i];
                for (int j = 0; j < i; j++) {
                    corr[i][j] = ProfileCorrelation(getPeak(m[i]), getPeak(m[j]));
                }
            }
            double[] masses = centerMz.SubArray(m);
            double[] intens = intensities.SubArray(m);
            int[] best = new int[0];
            resultCharge = 0;
            for (int charge = maxCharge; charge >= minCharge; charge--) {
                for (int start = 0; start < len; start++) {
                    int[] members = GetMatches(charge, start, correlationThreshold, corr, masses, intens, valleyFactor,
                        matchTol, matchTolInPpm, MolUtil.isotopePatternDiff, checkMassDeficit);
                    if (members.Length > best.Length) {
                        best = members;
                        resultCharge = (byte)charge;
                    }
                }
            }
            if (best.Length < 2) {
                resultCharge = 0;
                return new[] {new int[0], new int[0]};
            }
            best = best.UniqueValues();
            return best.Length < len ? new[] {m.SubArray(best), m.SubArray(best.Complement(len))} : new[] {m};
        }

        /// <summary>
        /// The chain of isotope peaks of the given charge that starts at position start: each
        /// next member is the peak closest to the previous one plus the isotope spacing
        /// (isotopePatternDiff / charge), within the match tolerance (ppm or Da) and the spacing
        /// spread, whose elution profile correlates with that of the start peak at least at
        /// correlationThreshold (corr is the lower triangle, corr[i][j] for j &lt; i). The chain
        /// ends before a peak that rises again after a fall by more than valleyFactor times the
        /// lowest intensity since the maximum (a second pattern begins). With checkMassDeficit a
        /// start whose neutral mass has no peptide-like mass defect gives the start alone.
        /// Returns positions into masses.
        /// </summary>
        public static int[] GetMatches(int charge, int start, double correlationThreshold, double[][] corr,
            double[] masses, double[] intens, double valleyFactor, double matchTol, bool matchTolInPpm,
            double isotopePatternDiff, bool checkMassDeficit) {
            List<int> result = new List<int> {start};
            if (checkMassDeficit && !PassesMassDeficit((masses[start] - Molecule.massProton) * charge)) {
                return result.ToArray();
            }
            double step = isotopePatternDiff / charge;
            double spread = isotopeSpacingSpread / charge;
            int current = start;
            double maxIntens = intens[start];
            double minSinceMax = intens[start];
            bool falling = false;
            while (true) {
                double expected = masses[current] + step;
                double tol = (matchTolInPpm ? matchTol * expected * 1e-6 : matchTol) + spread;
                int next = -1;
                for (int k = 0; k < masses.Length; k++) {
                    if (k == start || result.Contains(k) || Math.Abs(masses[k] - expected) > tol) {
                        continue;
                    }
                    double c = k > start ? corr[k][start] : corr[start][k];
                    if (c < correlationThreshold) {
                        continue;
                    }
                    if (next < 0 || Math.Abs(masses[k] - expected) < Math.Abs(masses[next] - expected)) {
                        next = k;
                    }
                }
                if (next < 0) {
                    break;
                }
                double y = intens[next];
                if (falling && y > valleyFactor * minSinceMax) {
                    break;
                }
                if (y >= maxIntens) {
                    maxIntens = y;
                    minSinceMax = y;
                    falling = false;
                } else {
                    falling = true;
                    minSinceMax = Math.Min(minSinceMax, y);
                }
                result.Add(next);
                current = next;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Whether an m/z difference fits the isotope spacing of a charge in [minCharge,
        /// maxCharge]: its squared deviation from isotopePatternDiff / z is at most tol2 plus
        /// the squared spacing spread / z. With checkMassDeficit the neutral mass at that charge
        /// (from mz) must also have a peptide-like mass defect.
        /// </summary>
        public static bool FitsMassDifference(double massDiff, double tol2, int minCharge, int maxCharge, double mz,
            bool checkMassDeficit) {
            massDiff = Math.Abs(massDiff);
            for (int z = minCharge; z <= maxCharge; z++) {
                double d = massDiff - MolUtil.isotopePatternDiff / z;
                double s = isotopeSpacingSpread / z;
                if (d * d > tol2 + s * s) {
                    continue;
                }
                if (!checkMassDeficit || PassesMassDeficit((mz - Molecule.massProton) * z)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a neutral mass lies near the peptide mass line: peptide masses are close to
        /// 1.000495 times an integer, the deviation growing with mass; allowed are 0.2 Da plus
        /// 0.0002 per Da.
        /// </summary>
        public static bool PassesMassDeficit(double mass) {
            const double unit = 1.000495;
            double nominal = Math.Round(mass / unit);
            return Math.Abs(mass - nominal * unit) <= 0.2 + 2e-4 * mass;
        }

        /// <summary>The first position i in the m/z order o (of n peaks) with mz[o[i]] &gt;= x.</summary>
        public static unsafe int CeilIndex(double* mz, int* o, double x, int n) {
            int lo = 0, hi = n;
            while (lo < hi) {
                int mid = (lo + hi) / 2;
                if (mz[o[mid]] < x) {
                    lo = mid + 1;
                } else {
                    hi = mid;
                }
            }
            return lo;
        }

        public static unsafe int CeilIndex(double[] mz, int[] o, double x, int n) {
            fixed (double* m = mz) {
                fixed (int* oo = o) {
                    return CeilIndex(m, oo, x, n);
                }
            }
        }

        /// <summary>
        /// Takes the finished groups out of the neighbour list and appends them to the writer
        /// (count, then peak indices), counting them in nclusters: the groups, started from
        /// nodes below maxNode, all of whose peaks lie below mzLimit (later peaks cannot link to
        /// them any more). Other groups stay in the list.
        /// </summary>
        public static void CalcClusters(NeighbourList neighbours, BinaryWriter writer, ref int nclusters,
            double mzLimit, int maxNode, IList<double> centerMz) {
            foreach (int node in neighbours.Nodes) {
                if (node >= maxNode || neighbours.IsEmptyAt(node)) {
                    continue;
                }
                int[] cluster = neighbours.GetClusterAt(node);
                bool finished = true;
                foreach (int p in cluster) {
                    if (centerMz[p] >= mzLimit) {
                        finished = false;
                        break;
                    }
                }
                if (!finished) {
                    for (int k = 1; k < cluster.Length; k++) {
                        neighbours.Add(cluster[0], cluster[k]);
                    }
                    continue;
                }
                FileUtils.Write(cluster, writer);
                nclusters++;
            }
        }

        public static List<int[]> ReadTmpClusters(string path, int nclusters) {
            List<int[]> result = new List<int[]>(nclusters);
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            for (int i = 0; i < nclusters; i++) {
                result.Add(FileUtils.ReadInt32Array(reader));
            }
            reader.Close();
            return result;
        }

        /// <summary>
        /// Indices of the clusters with a charge whose intensities fit the averagine isotope
        /// pattern with a correlation of at least isoCorrThreshold.
        /// </summary>
        public static int[] FilterClusters(IList<int[]> clusters, IList<byte> charges, double[] centerMz,
            double[] intensities, double isoCorrThreshold) {
            List<int> result = new List<int>();
            for (int i = 0; i < clusters.Count; i++) {
                if (charges[i] == 0 || clusters[i].Length < 2) {
                    continue;
                }
                double[][] pattern = GetIsotopePattern(clusters[i], charges[i], centerMz, intensities);
                double[] theor = MolUtil.GetAverageIsotopePattern(pattern[0][0], true)[1];
                NumUtils.Fit(theor, pattern[1], out double corr);
                if (corr >= isoCorrThreshold) {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        /// <summary>Neutral masses (row 0) and intensities (row 1) of the members, by ascending mass.</summary>
        public static double[][] GetIsotopePattern(int[] members, int charge, double[] centerMz, double[] intensities) {
            double[] masses = new double[members.Length];
            double[] intens = new double[members.Length];
            for (int i = 0; i < members.Length; i++) {
                masses[i] = (centerMz[members[i]] - Molecule.massProton) * charge;
                intens[i] = intensities[members[i]];
            }
            Array.Sort(masses, intens);
            return new[] {masses, intens};
        }

        public static int[][] SortIsotopeClusterIndicesByCharge(int minCharge, int maxCharge, IDeisotopingLayer layer) {
            List<int>[] lists = new List<int>[maxCharge - minCharge + 1];
            for (int i = 0; i < lists.Length; i++) {
                lists[i] = new List<int>();
            }
            for (int i = 0; i < layer.IsotopeClusterCount; i++) {
                int c = layer.GetIsotopeCluster(i).Charge;
                if (c >= minCharge && c <= maxCharge) {
                    lists[c - minCharge].Add(i);
                }
            }
            return lists.Select(l => l.ToArray()).ToArray();
        }

        /// <summary>
        /// Intensity of an isotope cluster from the intensities of its peaks at the given isotope
        /// numbers: the averagine pattern of the monoisotopic mass is scaled to the peaks (least
        /// squares) and summed over all its isotopes, so that missing isotopes count too. The
        /// plain sum when the pattern has none of the isotope numbers.
        /// </summary>
        public static float CalcIntensity(double monoMass, IList<double> intensities, IList<int> isotopeIndices) {
            double[] theor = MolUtil.GetAverageIsotopePattern(Math.Max(monoMass, 0), false)[1];
            double ot = 0, tt = 0, plain = 0;
            for (int i = 0; i < intensities.Count; i++) {
                double o = intensities[i];
                if (double.IsNaN(o)) {
                    continue;
                }
                plain += o;
                int k = isotopeIndices[i];
                if (k < 0 || k >= theor.Length) {
                    continue;
                }
                ot += o * theor[k];
                tt += theor[k] * theor[k];
            }
            if (tt <= 0) {
                return (float)plain;
            }
            double scale = ot / tt;
            double total = 0;
            foreach (double t in theor) {
                total += t;
            }
            return (float)(scale * total);
        }

        /// <summary>
        /// Sets the intensity of every isotope cluster (CalcIntensity) from the peak intensities
        /// at the members' isotope numbers; the monoisotopic mass comes from the most intense
        /// member's m/z. Peaks are read in batches of about 100000.
        /// </summary>
        public static void PrecalcIntensities(int count, Func<int, IsotopeCluster> getIsotopeCluster,
            double[] intensities, Func<HashSet<int>, Dictionary<int, GenericPeak>> getPeaks) {
            int i0 = 0;
            while (i0 < count) {
                HashSet<int> inds = new HashSet<int>();
                int i1 = i0;
                while (i1 < count && inds.Count < 100000) {
                    foreach (int m in getIsotopeCluster(i1).Members) {
                        inds.Add(m);
                    }
                    i1++;
                }
                Dictionary<int, GenericPeak> peaks = getPeaks(inds);
                for (int i = i0; i < i1; i++) {
                    IsotopeCluster ic = getIsotopeCluster(i);
                    int[] members = ic.Members;
                    double[] y = intensities.SubArray(members);
                    int best = y.MaxInd();
                    double mz = peaks[members[best]].CalcAverageMzUncalibrated();
                    double mono = (mz - Molecule.massProton) * ic.Charge -
                                  MolUtil.GetAverageDifferenceToMonoisotope(0, 1) * (best + ic.IsotopePatternStart);
                    int[] iso = new int[members.Length];
                    for (int j = 0; j < iso.Length; j++) {
                        iso[j] = j + ic.IsotopePatternStart;
                    }
                    ic.Intensity = CalcIntensity(mono, y, iso);
                }
                foreach (GenericPeak p in peaks.Values) {
                    p.Dispose();
                }
                i0 = i1;
            }
        }
    }
}
