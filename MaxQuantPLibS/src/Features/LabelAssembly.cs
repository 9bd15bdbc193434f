using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.RunTypes;
using MsLib.Util;

namespace MaxQuantPLibS.Features {
    /// <summary>
    /// Label assembly: finds the isotope clusters that are one peptide in several label states
    /// (SILAC and similar multiplets) and computes the multiplets' properties: intensities,
    /// ratios and their intensity-dependent normalisation, retention times, elution profiles
    /// and isotope patterns. Elution profiles are arrays over consecutive scans, profile[k]
    /// belonging to scan minIndex + k.
    /// </summary>
    public static class LabelAssembly {
        private const double isoDiff = MolUtil.isotopePatternDiff;

        /// <summary>
        /// Builds the multiplets of a peak list layer and their properties. With multiplicity 1
        /// every isotope cluster is a multiplet of its own; otherwise label partners are searched
        /// charge by charge (CalcByChargeN) within the isotope match tolerance (NeuCode: 0.015
        /// Th), the monoisotopic peak of a partner allowed to be off by up to maxTolerance
        /// isotopes. The peaks are read through the layer; tmpFile is not needed for that.
        /// </summary>
        public static void FindLabelPartners(BasicParams mqpar, GroupParams param, int maxTolerance, IRawLayer rawFile,
            IPeakListLayer peakList, string tmpFile) {
            bool rtShift = mqpar is MaxQuantParams mq && mq.rtShift;
            int multiplicity = param.Multiplicity;
            List<Multiplet> multiplets = new List<Multiplet>();
            if (multiplicity <= 1) {
                for (int i = 0; i < peakList.IsotopeClusterCount; i++) {
                    IsotopeCluster ic = peakList.GetIsotopeCluster(i);
                    Multiplet m = new Multiplet(i) {TheorIsotopeCorr = ic.IsotopeCorrelation};
                    m.IsotopePatternStarts[0] = ic.IsotopePatternStart;
                    m.Intensities[0] = ic.Intensity;
                    multiplets.Add(m);
                }
            } else {
                Tolerance tolerance = Equals(param.lcmsRunType, LcmsRunTypes.neuCode)
                    ? new Tolerance(0.015, Unit.Thomson)
                    : new Tolerance(param.isotopeMatchTol, param.isotopeMatchTolInPpm ? Unit.PartsPerMillion : Unit.Thomson);
                LabelModification[][] lmods = param.GetLmods();
                double[] ntermDelta = GetNtermDelta(lmods);
                char[] aas = AminoAcids.GetSingleLetters(param.GetAllAas());
                LabelCombinations[][] pairs = new LabelCombinations[lmods.Length][];
                for (int i = 0; i < lmods.Length; i++) {
                    pairs[i] = new LabelCombinations[i];
                    for (int j = 0; j < i; j++) {
                        pairs[i][j] = new LabelCombinations(lmods[j], lmods[i], param.maxLabeledAa, aas);
                    }
                }
                int[][] idsByCharge = peakList.GetIsoClusterIdsByCharge(1, param.maxCharge) ??
                                      Deisotoping.SortIsotopeClusterIndicesByCharge(1, param.maxCharge, peakList);
                for (int c = 0; c < idsByCharge.Length; c++) {
                    multiplets.AddRange(CalcByChargeN(c, lmods, 0.55, 0.55, maxTolerance, peakList.GetIsotopeCluster,
                        peakList.GetPeak, peakList.CenterMz, idsByCharge, peakList.MinTimes, peakList.MaxTimes,
                        peakList.Intensities, tolerance, pairs, ntermDelta, aas, rtShift));
                }
            }
            peakList.Multiplets = multiplets.ToArray();
            Func<int, GenericPeak> getPeak = peakList.GetPeak;
            for (int i = 0; i < peakList.MultipletCount; i++) {
                Multiplet m = peakList.GetMultiplet(i);
                m.MassError = GetMassErrorEstimate(m, peakList.GetIsotopeCluster, getPeak);
            }
            if (multiplicity <= 1) {
                CalcMultipletProperties1(peakList.MultipletCount, peakList.GetMultiplet, peakList.GetIsotopeCluster,
                    m10 => peakList.Medians10 = m10, m20 => peakList.Medians20 = m20, m21 => peakList.Medians21 = m21,
                    peakList.WriteQuartiles);
            } else {
                CalcMultipletProperties2(peakList.MultipletCount, peakList.GetMultiplet, peakList.GetMultipletIntensity,
                    peakList.GetIsotopeCluster, m10 => peakList.Medians10 = m10, m20 => peakList.Medians20 = m20,
                    m21 => peakList.Medians21 = m21, peakList.WriteQuartiles, param);
            }
            CalcMultipletRetentionTimes(peakList.MultipletCount, peakList.GetMultiplet, peakList.GetIsotopeCluster,
                getPeak, mqpar.CalcPeakProperties, rawFile);
            CalcMultipletSingleProfiles(Math.Max(1, multiplicity), peakList.MultipletCount, peakList.GetMultiplet,
                peakList.GetIsotopeCluster, getPeak, multiplicity <= 1);
            CalcIsotopePattern(Math.Max(1, multiplicity), peakList.MultipletCount, peakList.GetMultiplet,
                peakList.GetIsotopeCluster, multiplicity <= 1, peakList.Intensities);
        }

        /// <summary>
        /// Standard deviation of 150 bootstrap estimates of the multiplet's monoisotopic mass:
        /// every centroid of every member peak (from the monoisotopic one on) gives a mass,
        /// shifted to the monoisotope and to the first label state, weighted by its intensity.
        /// </summary>
        public static double GetMassErrorEstimate(Multiplet m, Func<int, IsotopeCluster> getIsotopeCluster,
            Func<int, GenericPeak> getPeak) {
            List<double> masses = new List<double>();
            List<double> weights = new List<double>();
            for (int i = 0; i < m.IsotopeClusterIndices.Length; i++) {
                if (m.IsotopeClusterIndices[i] < 0) {
                    continue;
                }
                IsotopeCluster ic = getIsotopeCluster(m.IsotopeClusterIndices[i]);
                for (int j = 0; j < ic.Members.Length; j++) {
                    int pos = j + m.IsotopePatternStarts[i];
                    if (pos < 0) {
                        continue;
                    }
                    GenericPeak p = getPeak(ic.Members[j]);
                    if (p is Peak peak) {
                        for (int k = 0; k < peak.Count; k++) {
                            double mass = (peak.GetCalibCenterMz(k) - Molecule.massProton) * ic.Charge;
                            masses.Add(mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, pos) - m.MassDiffs[i]);
                            weights.Add(peak.OrigIntensityProfile[k]);
                        }
                    } else if (p is TimsPeak tp) {
                        for (int k = 0; k < tp.Count; k++) {
                            double mass = (tp.GetMz(k) - Molecule.massProton) * ic.Charge;
                            masses.Add(mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, pos) - m.MassDiffs[i]);
                            weights.Add(tp.GetIntensity(k));
                        }
                    }
                }
            }
            if (masses.Count < 2) {
                return double.NaN;
            }
            Random random = new Random(masses.Count);
            double[] boot = new double[150];
            for (int b = 0; b < boot.Length; b++) {
                double s = 0, w = 0;
                for (int k = 0; k < masses.Count; k++) {
                    int r = random.Next(masses.Count);
                    s += masses[r] * weights[r];
                    w += weights[r];
                }
                boot[b] = w > 0 ? s / w : double.NaN;
            }
            double mean = boot.Average();
            double v = 0;
            foreach (double x in boot) {
                v += (x - mean) * (x - mean);
            }
            return Math.Sqrt(v / boot.Length);
        }

        /// <summary>Mass of the N-terminal label of each label state (0 without one).</summary>
        public static double[] GetNtermDelta(LabelModification[][] lmods) {
            double[] result = new double[lmods.Length];
            for (int i = 0; i < lmods.Length; i++) {
                foreach (LabelModification l in lmods[i]) {
                    if (l is TerminalLabel t && t.IsNterminal) {
                        result[i] += l.DeltaMass;
                    }
                }
            }
            return result;
        }

        public static Multiplet[] CalcByCharge2(int chargeIndex, LabelCombinations labelCombinations,
            double clusterCorrThreshold, double peakCorrThreshold, int maxTolerance,
            Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak, double[] centerMz,
            int[][] isoClusterIdsByCharge, double[] minTimes, double[] maxTimes, double[] intensities,
            Tolerance tolerance, double[] ntermDelta, LabelModification[][] lmods, char[] aas, bool rtShift) {
            return CalcByChargeN(chargeIndex, lmods, clusterCorrThreshold, peakCorrThreshold, maxTolerance,
                getIsotopeCluster, getPeak, centerMz, isoClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance,
                new[] {new LabelCombinations[0], new[] {labelCombinations}}, ntermDelta, aas, rtShift);
        }

        public static Multiplet[] CalcByCharge3(int chargeIndex, LabelModification[][] lmods,
            double clusterCorrThreshold, double peakCorrThreshold, int maxTolerance,
            Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak, double[] centerMz,
            int[][] isoClusterIdsByCharge, double[] minTimes, double[] maxTimes, double[] intensities,
            Tolerance tolerance, LabelCombinations labelCombinations01, LabelCombinations labelCombinations02,
            LabelCombinations labelCombinations12, double[] ntermDelta, char[] aas, bool rtShift) {
            return CalcByChargeN(chargeIndex, lmods, clusterCorrThreshold, peakCorrThreshold, maxTolerance,
                getIsotopeCluster, getPeak, centerMz, isoClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance,
                new[] {
                    new LabelCombinations[0], new[] {labelCombinations01},
                    new[] {labelCombinations02, labelCombinations12}
                }, ntermDelta, aas, rtShift);
        }

        /// <summary>One candidate: cluster a in state sa and cluster b in state sb of the same peptide.</summary>
        private class Candidate {
            public int a, b, sa, sb, partition, isoShift, delta;
            public double score;
        }

        /// <summary>
        /// The multiplets among the isotope clusters of charge chargeIndex + 1. For every pair
        /// of label states j &lt; i and every partition of labelled residues, a cluster b is a
        /// partner of a cluster a when its monoisotopic mass is that of a plus the label mass
        /// difference (with the N-terminal labels), up to maxTolerance isotope spacings, within
        /// the tolerance; their elution ranges overlap (with rtShift the profiles may be shifted
        /// by up to three scans); their elution profiles correlate at least at
        /// clusterCorrThreshold; and their isotope patterns (aligned at the monoisotopic peak)
        /// have a cosine of at least peakCorrThreshold. The candidates are joined into
        /// multiplets best first (product of both scores): a pair is added when its clusters
        /// are not yet used and fits the multiplet it extends (same residue counts, free state).
        /// </summary>
        public static Multiplet[] CalcByChargeN(int chargeIndex, LabelModification[][] lmods,
            double clusterCorrThreshold, double peakCorrThreshold, int maxTolerance,
            Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak, double[] centerMz,
            int[][] isoClusterIdsByCharge, double[] minTimes, double[] maxTimes, double[] intensities,
            Tolerance tolerance, LabelCombinations[][] labelCombinationsPairs, double[] ntermDelta, char[] aas,
            bool rtShift) {
            int charge = chargeIndex + 1;
            int[] ids = isoClusterIdsByCharge[chargeIndex];
            int n = ids.Length;
            double[] mass = new double[n];
            double[] tMin = new double[n];
            double[] tMax = new double[n];
            for (int k = 0; k < n; k++) {
                IsotopeCluster ic = getIsotopeCluster(ids[k]);
                mass[k] = (centerMz[ic.Members[0]] - Molecule.massProton) * charge - ic.IsotopePatternStart * isoDiff;
                tMin[k] = double.MaxValue;
                tMax[k] = double.MinValue;
                foreach (int p in ic.Members) {
                    tMin[k] = Math.Min(tMin[k], minTimes[p]);
                    tMax[k] = Math.Max(tMax[k], maxTimes[p]);
                }
            }
            int[] order = mass.Order();
            double[] sortedMass = mass.SubArray(order);
            Dictionary<int, double[]> profiles = new Dictionary<int, double[]>();
            Dictionary<int, int> profileMins = new Dictionary<int, int>();
            double[] Profile(int k, out int min) {
                if (!profiles.TryGetValue(k, out double[] p)) {
                    p = CalcIsotopeClusterProfile(getIsotopeCluster(ids[k]), out int m0, getPeak, true);
                    profiles.Add(k, p);
                    profileMins.Add(k, m0);
                }
                min = profileMins[k];
                return p;
            }
            List<Candidate> candidates = new List<Candidate>();
            int maxShift = rtShift ? 3 : 0;
            for (int si = 1; si < labelCombinationsPairs.Length; si++) {
                for (int sj = 0; sj < si; sj++) {
                    LabelCombinations lc = labelCombinationsPairs[si][sj];
                    double nterm = ntermDelta[si] - ntermDelta[sj];
                    for (int a = 0; a < n; a++) {
                        double tol = tolerance.Unit == Unit.Ppm ? mass[a] * tolerance.Value * 1e-6 : tolerance.Value * charge;
                        for (int p = 0; p < lc.PartitionCount; p++) {
                            for (int iso = -maxTolerance; iso <= maxTolerance; iso++) {
                                double target = mass[a] + lc.GetMassDiff(p) + nterm + iso * isoDiff;
                                int lo = ArrayUtils.LowerBound(sortedMass, target - tol);
                                for (int q = lo; q < n && sortedMass[q] <= target + tol; q++) {
                                    int b = order[q];
                                    if (b == a) {
                                        continue;
                                    }
                                    if (!rtShift && (tMin[a] >= tMax[b] || tMin[b] >= tMax[a])) {
                                        continue;
                                    }
                                    double corr = Correlate(Profile(a, out int minA), minA, Profile(b, out int minB),
                                        minB, maxShift, out int delta);
                                    if (corr < clusterCorrThreshold) {
                                        continue;
                                    }
                                    IsotopeCluster ica = getIsotopeCluster(ids[a]);
                                    IsotopeCluster icb = getIsotopeCluster(ids[b]);
                                    double cos = PatternCosine(ica, ica.IsotopePatternStart, icb,
                                        icb.IsotopePatternStart + iso, intensities);
                                    if (cos < peakCorrThreshold) {
                                        continue;
                                    }
                                    candidates.Add(new Candidate {
                                        a = a, b = b, sa = sj, sb = si, partition = p, isoShift = iso, delta = delta,
                                        score = corr * cos
                                    });
                                }
                            }
                        }
                    }
                }
            }
            candidates.Sort((x, y) => y.score.CompareTo(x.score));
            int nstates = labelCombinationsPairs.Length;
            Dictionary<int, int> clusterToGroup = new Dictionary<int, int>();
            List<int[]> groupMembers = new List<int[]>();
            List<int[]> groupStarts = new List<int[]>();
            List<int[]> groupCounts = new List<int[]>();
            List<int[]> groupShifts = new List<int[]>();
            foreach (Candidate c in candidates) {
                int[] counts = labelCombinationsPairs[c.sb][c.sa].GetPartition(c.partition);
                bool hasA = clusterToGroup.TryGetValue(c.a, out int ga);
                bool hasB = clusterToGroup.TryGetValue(c.b, out int gb);
                int bStart = getIsotopeCluster(ids[c.b]).IsotopePatternStart + c.isoShift;
                if (!hasA && !hasB) {
                    int[] members = ArrayUtils.FillArray(-1, nstates);
                    int[] starts = new int[nstates];
                    int[] shifts = new int[nstates];
                    members[c.sa] = c.a;
                    members[c.sb] = c.b;
                    starts[c.sa] = getIsotopeCluster(ids[c.a]).IsotopePatternStart;
                    starts[c.sb] = bStart;
                    shifts[c.sb] = c.delta;
                    clusterToGroup[c.a] = groupMembers.Count;
                    clusterToGroup[c.b] = groupMembers.Count;
                    groupMembers.Add(members);
                    groupStarts.Add(starts);
                    groupCounts.Add(counts);
                    groupShifts.Add(shifts);
                } else if (hasA && !hasB && groupMembers[ga][c.sa] == c.a && groupMembers[ga][c.sb] < 0 &&
                           groupCounts[ga].SequenceEqual(counts)) {
                    groupMembers[ga][c.sb] = c.b;
                    groupStarts[ga][c.sb] = bStart;
                    groupShifts[ga][c.sb] = groupShifts[ga][c.sa] + c.delta;
                    clusterToGroup[c.b] = ga;
                } else if (!hasA && hasB && groupMembers[gb][c.sb] == c.b && groupMembers[gb][c.sa] < 0 &&
                           groupCounts[gb].SequenceEqual(counts)) {
                    groupMembers[gb][c.sa] = c.a;
                    groupStarts[gb][c.sa] = getIsotopeCluster(ids[c.a]).IsotopePatternStart;
                    groupShifts[gb][c.sa] = groupShifts[gb][c.sb] - c.delta;
                    clusterToGroup[c.a] = gb;
                }
            }
            Multiplet[] result = new Multiplet[groupMembers.Count];
            for (int g = 0; g < result.Length; g++) {
                int[] members = groupMembers[g];
                int first = Array.FindIndex(members, x => x >= 0);
                double[] massDiffs = new double[nstates];
                for (int s = 0; s < nstates; s++) {
                    massDiffs[s] = StateMassDiff(labelCombinationsPairs, ntermDelta, groupCounts[g], s) -
                                   StateMassDiff(labelCombinationsPairs, ntermDelta, groupCounts[g], 0);
                }
                int[] clusterIndices = members.Select(k => k < 0 ? -1 : ids[k]).ToArray();
                Multiplet m = new Multiplet(clusterIndices, groupStarts[g], massDiffs, groupCounts[g]);
                for (int i = 1; i < nstates; i++) {
                    for (int j = 0; j < i; j++) {
                        if (members[i] >= 0 && members[j] >= 0) {
                            m.Shifts[Multiplet.PairIndex(i, j)] = groupShifts[g][i] - groupShifts[g][j];
                        }
                    }
                }
                for (int s = 0; s < nstates; s++) {
                    if (members[s] >= 0) {
                        m.Intensities[s] = getIsotopeCluster(clusterIndices[s]).Intensity;
                    }
                }
                m.TheorIsotopeCorr = getIsotopeCluster(clusterIndices[first]).IsotopeCorrelation;
                result[g] = m;
            }
            return result;
        }

        /// <summary>Mass of the labels of state s relative to state 0 for these residue counts.</summary>
        private static double StateMassDiff(LabelCombinations[][] pairs, double[] ntermDelta, int[] counts, int s) {
            if (s == 0) {
                return 0;
            }
            LabelCombinations lc = pairs[s][0];
            return lc.CalcDiff2(counts).MonoIsotopicMass - lc.CalcDiff1(counts).MonoIsotopicMass + ntermDelta[s] -
                   ntermDelta[0];
        }

        /// <summary>Cosine of the two clusters' intensities at equal isotope numbers (member j is isotope j + start).</summary>
        private static double PatternCosine(IsotopeCluster a, int startA, IsotopeCluster b, int startB,
            double[] intensities) {
            Dictionary<int, double> pa = new Dictionary<int, double>();
            for (int j = 0; j < a.Members.Length; j++) {
                pa[j + startA] = intensities[a.Members[j]];
            }
            double dot = 0, na = pa.Values.Sum(x => x * x), nb = 0;
            for (int j = 0; j < b.Members.Length; j++) {
                double y = intensities[b.Members[j]];
                nb += y * y;
                if (pa.TryGetValue(j + startB, out double x)) {
                    dot += x * y;
                }
            }
            return na > 0 && nb > 0 ? dot / Math.Sqrt(na * nb) : 0;
        }

        /// <summary>Sum of the member peaks' intensities (from the profiles when intensities is null).</summary>
        public static double GetIsotopeClusterIntensity(IsotopeCluster ic, double[] intensities,
            Func<int, GenericPeak> getPeak) {
            double sum = 0;
            foreach (int m in ic.Members) {
                if (intensities != null) {
                    sum += intensities[m];
                } else {
                    foreach (double y in getPeak(m).OrigIntensityProfile) {
                        sum += y;
                    }
                }
            }
            return sum;
        }

        /// <summary>
        /// Elution profile of an isotope cluster: the smoothed intensities of its peaks, gaps
        /// interpolated, summed per scan, with one zero at either end (minIndex is the scan of
        /// the first zero); with intensityNormalization scaled to a maximum of 1.
        /// </summary>
        public static double[] CalcIsotopeClusterProfile(IsotopeCluster ic, out int minIndex,
            Func<int, GenericPeak> getPeak, bool intensityNormalization) {
            return CalcProfile(ic.Members.Select(getPeak).ToArray(), out minIndex, intensityNormalization);
        }

        /// <summary>Elution profile of a single peak, as CalcIsotopeClusterProfile.</summary>
        public static double[] CalcPeakProfile(GenericPeak peak, out int minIndex, bool intensityNormalization) {
            return CalcProfile(new[] {peak}, out minIndex, intensityNormalization);
        }

        private static double[] CalcProfile(GenericPeak[] peaks, out int minIndex, bool normalize) {
            int min = int.MaxValue, max = int.MinValue;
            foreach (GenericPeak p in peaks) {
                min = Math.Min(min, p.FirstScanIndex);
                max = Math.Max(max, p.LastScanIndex);
            }
            double[] profile = new double[max - min + 3];
            foreach (GenericPeak p in peaks) {
                int[] inds = p.ScanIndices;
                double[] y = p.SmoothIntensities ?? p.OrigIntensityProfile;
                Interpolate(ref inds, ref y);
                for (int k = 0; k < inds.Length; k++) {
                    profile[inds[k] - min + 1] += y[k];
                }
            }
            minIndex = min - 1;
            if (normalize) {
                double m = profile.Max();
                if (m > 0) {
                    for (int k = 0; k < profile.Length; k++) {
                        profile[k] /= m;
                    }
                }
            }
            return profile;
        }

        /// <summary>Fills the gaps in the scan indices, interpolating the intensities linearly.</summary>
        public static void Interpolate(ref int[] indices, ref double[] intensities) {
            int n = indices.Length;
            if (n == 0 || indices[n - 1] - indices[0] + 1 == n) {
                return;
            }
            int len = indices[n - 1] - indices[0] + 1;
            int[] newInds = new int[len];
            double[] newY = new double[len];
            for (int k = 0; k < n - 1; k++) {
                int i0 = indices[k], i1 = indices[k + 1];
                for (int i = i0; i < i1; i++) {
                    double w = (double)(i - i0) / (i1 - i0);
                    newInds[i - indices[0]] = i;
                    newY[i - indices[0]] = (1 - w) * intensities[k] + w * intensities[k + 1];
                }
            }
            newInds[len - 1] = indices[n - 1];
            newY[len - 1] = intensities[n - 1];
            indices = newInds;
            intensities = newY;
        }

        /// <summary>Pearson correlation of two elution profiles over the union of their scans.</summary>
        public static double Correlate(double[] profile1, int minIndex1, double[] profile2, int minIndex2) {
            int min = Math.Min(minIndex1, minIndex2);
            int max = Math.Max(minIndex1 + profile1.Length, minIndex2 + profile2.Length);
            double[] x = new double[max - min];
            double[] y = new double[max - min];
            for (int k = 0; k < profile1.Length; k++) {
                x[k + minIndex1 - min] = profile1[k];
            }
            for (int k = 0; k < profile2.Length; k++) {
                y[k + minIndex2 - min] = profile2[k];
            }
            return Deisotoping.Pearson(x, y);
        }

        /// <summary>
        /// The best correlation when the second profile is shifted by up to maxShift scans
        /// either way; delta is the shift (scans of profile 2 minus scans of profile 1).
        /// </summary>
        public static double Correlate(double[] profile1, int minIndex1, double[] profile2, int minIndex2, int maxShift,
            out int delta) {
            double best = double.NegativeInfinity;
            delta = 0;
            for (int d = -maxShift; d <= maxShift; d++) {
                double c = Correlate(profile1, minIndex1, profile2, minIndex2 - d);
                if (c > best || c == best && Math.Abs(d) < Math.Abs(delta)) {
                    best = c;
                    delta = d;
                }
            }
            return best;
        }

        /// <summary>Cosine of two label states' vectors from RatioCalculation.Vectorize.</summary>
        public static double Correlate(Dictionary<Tuple<int, int>, double> v1, Dictionary<Tuple<int, int>, double> v2) {
            return RatioCalculation.Cosine(v1, v2);
        }

        /// <summary>
        /// Keeps each isotope cluster in at most one pair, taking the pairs with the highest
        /// product of isotope cosine and time correlation first.
        /// </summary>
        public static LabelPair[] MakeConsistent(LabelPair[] pairs) {
            HashSet<int> used = new HashSet<int>();
            List<LabelPair> result = new List<LabelPair>();
            foreach (LabelPair p in pairs.OrderByDescending(p => p.IsotopeCosine * p.TimeCorrelation)) {
                if (used.Contains(p.Index1) || used.Contains(p.Index2)) {
                    continue;
                }
                used.Add(p.Index1);
                used.Add(p.Index2);
                result.Add(p);
            }
            return result.ToArray();
        }

        private static double Score(LabelPair p) => p.IsotopeCosine * p.TimeCorrelation;

        /// <summary>
        /// Triplets whose three pairs are all found, best summed score first, each cluster used
        /// once; a row holds the light-medium, light-heavy and medium-heavy pair. Their clusters
        /// are added to twins and the pairs touching them removed from the three lists.
        /// </summary>
        public static LabelPair[,] FindFullTriangles(ref LabelPair[] pairs01, ref LabelPair[] pairs02,
            ref LabelPair[] pairs12, HashSet<int> twins) {
            List<Triangle> found = new List<Triangle>();
            foreach (LabelPair p01 in pairs01) {
                foreach (LabelPair p02 in pairs02) {
                    if (p02.Index1 != p01.Index1) {
                        continue;
                    }
                    foreach (LabelPair p12 in pairs12) {
                        if (p12.Index1 == p01.Index2 && p12.Index2 == p02.Index2) {
                            found.Add(new Triangle(p01, p02, p12));
                        }
                    }
                }
            }
            return Select(found, ref pairs01, ref pairs02, ref pairs12, twins);
        }

        /// <summary>
        /// Triplets of which two pairs are found (light-medium and light-heavy, light-medium and
        /// medium-heavy, or light-heavy and medium-heavy; the missing pair is null in the row), as
        /// FindFullTriangles; the clusters of twins are left out.
        /// </summary>
        public static LabelPair[,] FindTwoSidedTriangles(ref LabelPair[] pairs01, ref LabelPair[] pairs02,
            ref LabelPair[] pairs12, HashSet<int> twins) {
            List<Triangle> found = new List<Triangle>();
            foreach (LabelPair p01 in pairs01) {
                foreach (LabelPair p02 in pairs02) {
                    if (p01.Index1 == p02.Index1 && p01.Index2 != p02.Index2) {
                        found.Add(new Triangle(p01, p02, null));
                    }
                }
                foreach (LabelPair p12 in pairs12) {
                    if (p12.Index1 == p01.Index2 && p12.Index2 != p01.Index1) {
                        found.Add(new Triangle(p01, null, p12));
                    }
                }
            }
            foreach (LabelPair p02 in pairs02) {
                foreach (LabelPair p12 in pairs12) {
                    if (p02.Index2 == p12.Index2 && p02.Index1 != p12.Index1) {
                        found.Add(new Triangle(null, p02, p12));
                    }
                }
            }
            found.RemoveAll(t => t.Clusters.Any(twins.Contains));
            return Select(found, ref pairs01, ref pairs02, ref pairs12, twins);
        }

        /// <summary>The pairs 01, 02, 12 of a triplet (one may be null) and their summed score.</summary>
        private class Triangle {
            public readonly LabelPair[] Pairs;
            public readonly int[] Clusters;
            public readonly double Score;

            public Triangle(LabelPair p01, LabelPair p02, LabelPair p12) {
                Pairs = new[] {p01, p02, p12};
                int light = p01?.Index1 ?? p02.Index1;
                int medium = p01?.Index2 ?? p12.Index1;
                int heavy = p02?.Index2 ?? p12.Index2;
                Clusters = new[] {light, medium, heavy};
                Score = Pairs.Where(p => p != null).Sum(LabelAssembly.Score);
            }
        }

        private static LabelPair[,] Select(List<Triangle> found, ref LabelPair[] pairs01,
            ref LabelPair[] pairs02, ref LabelPair[] pairs12, HashSet<int> twins) {
            List<Triangle> chosen = new List<Triangle>();
            foreach (Triangle t in found.OrderByDescending(t => t.Score)) {
                if (t.Clusters.Any(twins.Contains)) {
                    continue;
                }
                foreach (int c in t.Clusters) {
                    twins.Add(c);
                }
                chosen.Add(t);
            }
            HashSet<int> used = twins;
            pairs01 = pairs01.Where(p => !used.Contains(p.Index1) && !used.Contains(p.Index2)).ToArray();
            pairs02 = pairs02.Where(p => !used.Contains(p.Index1) && !used.Contains(p.Index2)).ToArray();
            pairs12 = pairs12.Where(p => !used.Contains(p.Index1) && !used.Contains(p.Index2)).ToArray();
            LabelPair[,] result = new LabelPair[chosen.Count, 3];
            for (int i = 0; i < chosen.Count; i++) {
                for (int k = 0; k < 3; k++) {
                    result[i, k] = chosen[i].Pairs[k];
                }
            }
            return result;
        }

        /// <summary>
        /// Sums isotope patterns (masses, intensities; null ones left out) on a common grid of
        /// isotope spacings from the lowest mass; offsets[k] is the grid position of pattern k's
        /// first peak.
        /// </summary>
        public static double[] SumWeights(double[][][] patterns, out int[] offsets) {
            offsets = new int[patterns.Length];
            double min = double.MaxValue;
            foreach (double[][] p in patterns) {
                if (p != null && p[0].Length > 0) {
                    min = Math.Min(min, p[0][0]);
                }
            }
            Dictionary<int, double> sum = new Dictionary<int, double>();
            int maxBin = 0;
            for (int k = 0; k < patterns.Length; k++) {
                double[][] p = patterns[k];
                if (p == null || p[0].Length == 0) {
                    continue;
                }
                offsets[k] = (int)Math.Round((p[0][0] - min) / isoDiff);
                for (int i = 0; i < p[0].Length; i++) {
                    int bin = (int)Math.Round((p[0][i] - min) / isoDiff);
                    sum.TryGetValue(bin, out double v);
                    sum[bin] = v + p[1][i];
                    maxBin = Math.Max(maxBin, bin);
                }
            }
            double[] result = new double[sum.Count == 0 ? 0 : maxBin + 1];
            foreach (KeyValuePair<int, double> e in sum) {
                result[e.Key] = e.Value;
            }
            return result;
        }

        /// <summary>
        /// Whether two isotope patterns agree: peaks are paired within the tolerance (the
        /// others count against the other pattern as 0), corr is the cosine of the paired
        /// intensity vectors; true when at least one pair is formed and corr reaches minCorr.
        /// </summary>
        public static bool IsotopePatternsMatch(double[] masses1, double[] intensities1, double[] masses2,
            double[] intensities2, double minCorr, out double corr, Tolerance tolerance) {
            bool[] used2 = new bool[masses2.Length];
            double dot = 0, n1 = 0, n2 = 0;
            int matched = 0;
            for (int i = 0; i < masses1.Length; i++) {
                n1 += intensities1[i] * intensities1[i];
                int best = -1;
                for (int j = 0; j < masses2.Length; j++) {
                    if (!used2[j] && tolerance.Matches(masses2[j], masses1[i]) &&
                        (best < 0 || Math.Abs(masses2[j] - masses1[i]) < Math.Abs(masses2[best] - masses1[i]))) {
                        best = j;
                    }
                }
                if (best >= 0) {
                    used2[best] = true;
                    dot += intensities1[i] * intensities2[best];
                    matched++;
                }
            }
            foreach (double y in intensities2) {
                n2 += y * y;
            }
            corr = n1 > 0 && n2 > 0 ? dot / Math.Sqrt(n1 * n2) : 0;
            return matched > 0 && corr >= minCorr;
        }

        /// <summary>
        /// Ratio of the second (heavy) to the first (light) pattern: least-squares slope of the
        /// intensities of peaks closer than half an isotope spacing (NaN without such peaks).
        /// </summary>
        public static double CalcRatio(double[] lightMasses, double[] lightIntensities, double[] heavyMasses,
            double[] heavyIntensities) {
            double xy = 0, xx = 0;
            for (int i = 0; i < lightMasses.Length; i++) {
                int best = -1;
                for (int j = 0; j < heavyMasses.Length; j++) {
                    if (Math.Abs(heavyMasses[j] - lightMasses[i]) < 0.5 * isoDiff &&
                        (best < 0 || Math.Abs(heavyMasses[j] - lightMasses[i]) < Math.Abs(heavyMasses[best] - lightMasses[i]))) {
                        best = j;
                    }
                }
                if (best >= 0) {
                    xy += lightIntensities[i] * heavyIntensities[best];
                    xx += lightIntensities[i] * lightIntensities[i];
                }
            }
            return xx > 0 ? xy / xx : double.NaN;
        }

        /// <summary>Full width at half maximum of y over x, linearly interpolated at the half-maximum crossings.</summary>
        public static double CalcFwhm(IList<double> x, IList<double> y) {
            return CalcFwhm(x, y, out double _, out double _);
        }

        /// <summary>As CalcFwhm, with the positions of the left and right half-maximum crossings.</summary>
        public static double CalcFwhm(IList<double> x, IList<double> y, out double min, out double max) {
            int n = y.Count;
            if (n == 0) {
                min = max = double.NaN;
                return double.NaN;
            }
            int apex = y.MaxInd();
            double half = 0.5 * y[apex];
            min = x[0];
            for (int k = apex; k > 0; k--) {
                if (y[k - 1] <= half) {
                    min = x[k - 1] + (half - y[k - 1]) / (y[k] - y[k - 1]) * (x[k] - x[k - 1]);
                    break;
                }
            }
            max = x[n - 1];
            for (int k = apex; k < n - 1; k++) {
                if (y[k + 1] <= half) {
                    max = x[k] + (y[k] - half) / (y[k] - y[k + 1]) * (x[k + 1] - x[k]);
                    break;
                }
            }
            return max - min;
        }

        /// <summary>
        /// The sorted peak indices of the multiplets from curInd on, multiplet by multiplet,
        /// until at least maxPeaks are collected; curInd moves to the first multiplet left out.
        /// </summary>
        public static int[] GetNextPeakInds(ref int curInd, int maxPeaks, int multipletCount,
            Func<int, Multiplet> getMultiplet, Func<int, IsotopeCluster> getIsotopeCluster) {
            HashSet<int> result = new HashSet<int>();
            while (curInd < multipletCount && result.Count < maxPeaks) {
                foreach (int ici in getMultiplet(curInd).IsotopeClusterIndices) {
                    if (ici >= 0) {
                        result.UnionWith(getIsotopeCluster(ici).Members);
                    }
                }
                curInd++;
            }
            int[] r = result.ToArray();
            Array.Sort(r);
            return r;
        }

        /// <summary>
        /// Single-state multiplets: the intensity is that of the cluster, which is marked with
        /// the multiplet's index; there are no ratios, so the medians are empty.
        /// </summary>
        public static void CalcMultipletProperties1(int count, Func<int, Multiplet> getMultiplet,
            Func<int, IsotopeCluster> getIsotopeCluster, Action<Dictionary<int, LinearInterpolator>> setMedians10,
            Action<Dictionary<int, LinearInterpolator>> setMedians20,
            Action<Dictionary<int, LinearInterpolator>> setMedians21, Action writeQuartiles) {
            for (int i = 0; i < count; i++) {
                Multiplet m = getMultiplet(i);
                IsotopeCluster ic = getIsotopeCluster(m.IsotopeClusterIndices[0]);
                m.Intensities[0] = ic.Intensity;
                ic.MultipletIndex = i;
            }
            setMedians10(new Dictionary<int, LinearInterpolator>());
            setMedians20(new Dictionary<int, LinearInterpolator>());
            setMedians21(new Dictionary<int, LinearInterpolator>());
            writeQuartiles();
        }

        /// <summary>
        /// Multiplet intensities (per state the cluster intensity, 0 where absent), the clusters'
        /// multiplet indices, the ratios of the states (pairs i &gt; j: state i over state j) and
        /// their normalisation: for each label pair and each combination of labelled residue
        /// counts (key ReQuantification.GetMedianKey(counts, maxLabeledAa + 1)) the running
        /// median of the log10 ratio over log10 intensity (getIntensity, at most 20 bins of equal
        /// size, each of at least 10 pairs; counts with fewer pairs take the curve of all the run's
        /// pairs) is the ratio that counts as 1; these medians are handed to the setters (pairs
        /// 1/0, 2/0, 2/1).
        /// </summary>
        public static void CalcMultipletProperties2(int count, Func<int, Multiplet> getMultiplet,
            Func<int, double> getIntensity, Func<int, IsotopeCluster> getIsotopeCluster,
            Action<Dictionary<int, LinearInterpolator>> setMedians10,
            Action<Dictionary<int, LinearInterpolator>> setMedians20,
            Action<Dictionary<int, LinearInterpolator>> setMedians21, Action writeQuartiles, GroupParams param) {
            int[] keys = new int[count];
            double[] logIntens = new double[count];
            for (int i = 0; i < count; i++) {
                Multiplet m = getMultiplet(i);
                for (int s = 0; s < m.IsotopeClusterIndices.Length; s++) {
                    int ici = m.IsotopeClusterIndices[s];
                    if (ici < 0) {
                        m.Intensities[s] = 0;
                        continue;
                    }
                    IsotopeCluster ic = getIsotopeCluster(ici);
                    m.Intensities[s] = ic.Intensity;
                    ic.MultipletIndex = i;
                }
                for (int a = 1; a < m.Multiplicity; a++) {
                    for (int b = 0; b < a; b++) {
                        bool both = m.IsotopeClusterIndices[a] >= 0 && m.IsotopeClusterIndices[b] >= 0 &&
                                    m.Intensities[b] > 0;
                        m.Ratios[Multiplet.PairIndex(a, b)] = both ? m.Intensities[a] / m.Intensities[b] : float.NaN;
                    }
                }
                keys[i] = ReQuantification.GetMedianKey(m.AaCounts, param.maxLabeledAa + 1);
                logIntens[i] = Math.Log10(Math.Max(getIntensity(i), 1));
            }
            Dictionary<int, LinearInterpolator>[] medians = new Dictionary<int, LinearInterpolator>[3];
            int[][] statePairs = {new[] {1, 0}, new[] {2, 0}, new[] {2, 1}};
            for (int p = 0; p < 3; p++) {
                medians[p] = new Dictionary<int, LinearInterpolator>();
                if (statePairs[p][0] >= param.Multiplicity) {
                    continue;
                }
                int pairIndex = Multiplet.PairIndex(statePairs[p][0], statePairs[p][1]);
                LinearInterpolator run = null;
                foreach (int key in keys.Distinct().Prepend(-1)) {
                    List<double> x = new List<double>();
                    List<double> y = new List<double>();
                    for (int i = 0; i < count; i++) {
                        float r = getMultiplet(i).Ratios[pairIndex];
                        if ((key < 0 || keys[i] == key) && r > 0 && !float.IsNaN(r) && !float.IsInfinity(r)) {
                            x.Add(logIntens[i]);
                            y.Add(Math.Log10(r));
                        }
                    }
                    // Key -1 is all pairs of the run: the curve of counts with fewer pairs than a bin holds.
                    if (key < 0) {
                        run = x.Count > 0 ? RunningMedian(x, y, 20) : null;
                    } else if (x.Count > 0) {
                        medians[p].Add(key, x.Count >= minPairsPerBin ? RunningMedian(x, y, 20) : run);
                    }
                }
                for (int i = 0; i < count; i++) {
                    Multiplet m = getMultiplet(i);
                    float r = m.Ratios[pairIndex];
                    m.NormalizedRatios[pairIndex] = medians[p].TryGetValue(keys[i], out LinearInterpolator li)
                        ? (float)(r / Math.Pow(10, li.Get(logIntens[i])))
                        : r;
                }
            }
            setMedians10(medians[0]);
            setMedians20(medians[1]);
            setMedians21(medians[2]);
            writeQuartiles();
        }

        private const int minPairsPerBin = 10;

        /// <summary>
        /// Median of y in at most nbins bins of (nearly) equal count along x, each of at least 10
        /// points (a single bin of all points when there are fewer than 20), as a linear function
        /// of the bins' median x (constant for a single bin).
        /// </summary>
        public static LinearInterpolator RunningMedian(IList<double> x, IList<double> y, int nbins) {
            int n = x.Count;
            int[] o = x.Order();
            nbins = Math.Max(1, Math.Min(nbins, n / minPairsPerBin));
            List<double> bx = new List<double>();
            List<double> by = new List<double>();
            for (int b = 0; b < nbins; b++) {
                int start = b * n / nbins, end = (b + 1) * n / nbins;
                if (end <= start) {
                    continue;
                }
                double[] xs = new double[end - start];
                double[] ys = new double[end - start];
                for (int k = start; k < end; k++) {
                    xs[k - start] = x[o[k]];
                    ys[k - start] = y[o[k]];
                }
                bx.Add(ArrayUtils.Median(xs));
                by.Add(ArrayUtils.Median(ys));
            }
            if (bx.Count == 1 || bx.Distinct().Count() < bx.Count) {
                return new LinearInterpolator(ArrayUtils.Median(by.ToArray()));
            }
            return new LinearInterpolator(bx, by);
        }

        /// <summary>
        /// Retention times from the elution profiles (smoothed intensities summed per scan, times
        /// from the raw layer): of each multiplet over all its clusters and of each of its
        /// clusters, the intensity-weighted mean time, the first and last time and, with
        /// calcPeakProperties, the width at half maximum.
        /// </summary>
        public static void CalcMultipletRetentionTimes(int count, Func<int, Multiplet> getMultiplet,
            Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak, bool calcPeakProperties,
            IRawLayer rawFile) {
            for (int i = 0; i < count; i++) {
                Multiplet m = getMultiplet(i);
                List<GenericPeak> all = new List<GenericPeak>();
                foreach (int ici in m.IsotopeClusterIndices) {
                    if (ici < 0) {
                        continue;
                    }
                    IsotopeCluster ic = getIsotopeCluster(ici);
                    GenericPeak[] peaks = ic.Members.Select(getPeak).ToArray();
                    all.AddRange(peaks);
                    ElutionTimes(peaks, rawFile, calcPeakProperties, out double rt, out double min, out double max,
                        out double fwhm);
                    ic.RetentionTime = (float)rt;
                    ic.RetentionTimeMin = (float)min;
                    ic.RetentionTimeMax = (float)max;
                    ic.RetentionTimeFwhm = (float)fwhm;
                }
                ElutionTimes(all.ToArray(), rawFile, calcPeakProperties, out double rt1, out double min1,
                    out double max1, out double fwhm1);
                m.RetentionTime = (float)rt1;
                m.RetentionTimeMin = (float)min1;
                m.RetentionTimeMax = (float)max1;
                m.RetentionTimeFwhm = (float)fwhm1;
            }
        }

        private static void ElutionTimes(GenericPeak[] peaks, IRawLayer rawFile, bool calcFwhm, out double rt,
            out double min, out double max, out double fwhm) {
            double[] profile = CalcProfile(peaks, out int minIndex, false);
            int first = minIndex + 1, last = minIndex + profile.Length - 2;
            double[] times = new double[last - first + 1];
            double[] y = new double[times.Length];
            double s = 0, w = 0;
            for (int k = 0; k < times.Length; k++) {
                times[k] = rawFile.GetTime(first + k);
                y[k] = profile[k + 1];
                s += times[k] * y[k];
                w += y[k];
            }
            min = times[0];
            max = times[times.Length - 1];
            rt = w > 0 ? s / w : 0.5 * (min + max);
            fwhm = calcFwhm ? CalcFwhm(times, y) : double.NaN;
        }

        /// <summary>
        /// The elution profile of each label state (single: only the first) over the scans of
        /// the whole multiplet, from the first to the last scan of any of its peaks.
        /// </summary>
        public static void CalcMultipletSingleProfiles(int multiplicity, int count, Func<int, Multiplet> getMultiplet,
            Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak, bool single) {
            int nstates = single ? 1 : multiplicity;
            for (int i = 0; i < count; i++) {
                Multiplet m = getMultiplet(i);
                double[][] profiles = new double[nstates][];
                int[] mins = new int[nstates];
                int min = int.MaxValue, max = int.MinValue;
                for (int s = 0; s < nstates && s < m.IsotopeClusterIndices.Length; s++) {
                    if (m.IsotopeClusterIndices[s] < 0) {
                        continue;
                    }
                    profiles[s] = CalcIsotopeClusterProfile(getIsotopeCluster(m.IsotopeClusterIndices[s]), out mins[s],
                        getPeak, false);
                    min = Math.Min(min, mins[s] + 1);
                    max = Math.Max(max, mins[s] + profiles[s].Length - 2);
                }
                float[][] result = new float[nstates][];
                for (int s = 0; s < nstates; s++) {
                    result[s] = new float[Math.Max(0, max - min + 1)];
                    if (profiles[s] == null) {
                        continue;
                    }
                    for (int k = 0; k < profiles[s].Length; k++) {
                        int pos = mins[s] + k - min;
                        if (pos >= 0 && pos < result[s].Length) {
                            result[s][pos] = (float)profiles[s][k];
                        }
                    }
                }
                m.Profiles = result;
            }
        }

        /// <summary>
        /// The measured isotope pattern of each label state (single: only the first): the
        /// intensities of the cluster's peaks at isotope numbers 0, 1, ... (peaks before the
        /// monoisotopic one left out).
        /// </summary>
        public static void CalcIsotopePattern(int multiplicity, int count, Func<int, Multiplet> getMultiplet,
            Func<int, IsotopeCluster> getIsotopeCluster, bool single, double[] intensities) {
            int nstates = single ? 1 : multiplicity;
            for (int i = 0; i < count; i++) {
                Multiplet m = getMultiplet(i);
                float[][] patterns = new float[nstates][];
                for (int s = 0; s < nstates; s++) {
                    if (s >= m.IsotopeClusterIndices.Length || m.IsotopeClusterIndices[s] < 0) {
                        patterns[s] = new float[0];
                        continue;
                    }
                    IsotopeCluster ic = getIsotopeCluster(m.IsotopeClusterIndices[s]);
                    int start = m.IsotopePatternStarts[s];
                    List<float> p = new List<float>();
                    for (int j = 0; j < ic.Members.Length; j++) {
                        if (j + start >= 0) {
                            p.Add((float)intensities[ic.Members[j]]);
                        }
                    }
                    patterns[s] = p.ToArray();
                }
                m.IsotopePatterns = patterns;
            }
        }
    }
}
