/*
 * Aligns retention times across all raw files of a parameter file. Each run's multiplet masses,
 * charges, mass errors and times are loaded, sorted by mass and thinned under a total cap. Every
 * pair of runs is scored by counting features that agree in charge, in mass within three combined
 * errors and in time. The runs are then clustered by average linkage on the inverted counts.
 * Walking the merges in order, each left branch is matched to the right branch, a smoothed
 * time-shift curve is fitted from the matches, the MS1 times of every run under the left branch
 * are shifted by it, and both feature sets are fused into one for later merges; finally each run's
 * shifted MS1 times are stored back through its peak-list layer.
 */
using BaseLibS.Num;
using BaseLibS.Num.Cluster;
using BaseLibS.Num.Matrix;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.RunTypes;
using System;
using System.Collections.Generic;

namespace MaxQuantPLibS.Matching
{
    /// <summary>
    /// Stateless; every member is static and works only on its arguments and the run files they
    /// point to.
    /// </summary>
    public static class RetentionTimeAlignment
    {
        /// <summary>
        /// Upper bound on the total multiplet count kept across all runs, 5 × 1024 × 1024 =
        /// 5,242,880; above it PrecalcData keeps only every n-th multiplet of each run.
        /// </summary>
        public const long maxCount = 5 * 1024 * 1024;

        /// <summary>
        /// Runs the whole alignment first, then opens the runs one at a time to store their
        /// results; nThreads bounds the parallel loading and the distance computation.
        /// </summary>
        public static void Align(string mqparFile, int nThreads)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var deltaRt = mqpar.alignmentTimeWindow;
            var nraw = mqpar.FileCount;
            // times[i] holds run i's MS1 scan times already shifted onto the common scale built by
            // the merges.
            var times = RtAlignImpl(mqpar, deltaRt, nThreads);
            for (var i = 0; i < nraw; i++)
            {
                var pl = GetLayer(mqpar, i);
                var plist = pl.GenericPeakListLayer;
                plist.SetCalibratedRt(times[i]);
                // Drops this method's reference to the run's array once handed over, so it can be
                // collected while the remaining runs are written.
                times[i] = null;
                plist.WriteMzrtInfo();
                pl.Dispose();
            }
        }

        #region Precalculations

        /// <summary>
        /// Loads the sorted and thinned multiplet data of every run in parallel, one array per run,
        /// indexed like the parameter file's raw files.
        /// </summary>
        private static void PrecalcData(MaxQuantParams mqpar, out double[][] ms1Rts, out double[][] masses, out int[][] charges, out double[][] massErrors, out double[][] times, int nthreads)
        {
            var nraw = mqpar.FileCount;
            // Each run is opened here once just to count its multiplets, then again in the per-run
            // overload to read them.
            var count = GetTotalCount(mqpar);
            var nreduce = 1;
            // One thinning step is shared by all runs: e.g. 12,000,000 multiplets in total gives
            // 12,000,000 / 5,242,880 ≈ 2.29, rounded up to 3, so each run keeps every third
            // multiplet.
            if (count > maxCount)
                nreduce = (int) Math.Ceiling((double) count/maxCount);
            var ms1RtsT = new double[nraw][];
            var massesT = new double[nraw][];
            var chargesT = new int[nraw][];
            var massErrorsT = new double[nraw][];
            var timesT = new double[nraw][];
            // Out parameters can't be captured by a lambda, hence the temporary arrays; each
            // worker writes only its own slot i, and the results are read right after Start, so it
            // must have finished every run by then.
            var thd = new ThreadDistributor(nthreads, nraw, i => PrecalcData(i, mqpar, nreduce, out ms1RtsT[i], out massesT[i], out chargesT[i], out massErrorsT[i], out timesT[i]));
            thd.Start();
            ms1Rts = ms1RtsT;
            masses = massesT;
            charges = chargesT;
            massErrors = massErrorsT;
            times = timesT;
        }

        /// <summary>
        /// Reads one run; masses come out sorted ascending with the other three arrays permuted
        /// alongside, which the binary searches in the mass-matching methods rely on.
        /// </summary>
        private static void PrecalcData(int i, MaxQuantParams mqpar, int nreduce, out double[] ms1Rt, out double[] masses, out int[] charges, out double[] massErrors, out double[] times)
        {
            var pl = GetLayer(mqpar, i);
            var plist = pl.GenericPeakListLayer;
            ms1Rt = pl.Ms1Rt;
            var nmultipletsR = plist.MultipletCount;
            masses = new double[nmultipletsR];
            charges = new int[nmultipletsR];
            massErrors = new double[nmultipletsR];
            times = new double[nmultipletsR];
            for (var j = 0; j < nmultipletsR; j++)
            {
                var multiplet = plist.GetMultiplet(j);
                masses[j] = multiplet.Mass;
                charges[j] = plist.GetMultipletCharge(j);
                var err = plist.GetMultipletMassError(j);
                massErrors[j] = err;
                times[j] = multiplet.RetentionTime;
            }
            // Order yields the permutation that sorts masses; applying that same permutation to
            // all four arrays keeps entry j describing one multiplet.
            var order = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, order);
            charges = ArrayUtils.SubArray(charges, order);
            massErrors = ArrayUtils.SubArray(massErrors, order);
            times = ArrayUtils.SubArray(times, order);
            if (nreduce > 1)
            {
                // Thinning after sorting spreads the kept multiplets over the whole mass range.
                masses = masses.EveryNth(nreduce);
                charges = charges.EveryNth(nreduce);
                massErrors = massErrors.EveryNth(nreduce);
                times = times.EveryNth(nreduce);
            }
            // The layer is disposed once its data sit in plain arrays; the returned arrays outlive
            // it.
            pl.Dispose();
        }
        #endregion

        #region Alignment

        /// <summary>
        /// Returns each run's MS1 scan times mapped onto a common scale. 7.5 is the absolute mass
        /// window passed as maxError to the binary-search bounds, and 3 the number of standard
        /// deviations applied to each mass error.
        /// </summary>
        private static double[][] RtAlignImpl(MaxQuantParams mqpar, double deltaRt, int nThreads)
        {
            double[][] ms1Rts;
            double[][] masses;
            int[][] charges;
            double[][] massErrors;
            double[][] times;
            PrecalcData(mqpar, out ms1Rts, out masses, out charges, out massErrors, out times, nThreads);
            var dist = CalcDistanceMatrix(masses, charges, massErrors, times, 7.5, deltaRt, nThreads);
            var hCluster = new HierarchicalClustering();
            // Average linkage on the distance matrix, with the thread count capped at two and a
            // progress callback that does nothing. Each node's left and right are either a run
            // index (0 or more) or a negative code -k-1 for the merge nodes[k].
            var nodes = hCluster.TreeCluster(new DoubleMatrixIndexer(dist), HierarchicalClusterLinkage.Average, false, false, Math.Min(nThreads, 2), node => { });
            var nraw = mqpar.FileCount;
            // Slot i holds the fused features of merge nodes[i], read back by GetCorrect when a
            // later node refers to it as -i-1; the loop therefore relies on each node's
            // sub-clusters coming earlier in nodes.
            var tMasses = new double[nraw - 1][];
            var tCharges = new int[nraw - 1][];
            var tMassErrors = new double[nraw - 1][];
            var tTimes = new double[nraw - 1][];
            // Cap on the features kept per merged cluster: 2 × 1024 × 1024 × 10 / nraw, e.g.
            // 20,971,520 / 10 runs = 2,097,152.
            var count = (int) Math.Round(2*1024*1024*10.0/nraw);
            for (var i = 0; i < nraw - 1; i++)
            {
                var node = nodes[i];
                var masses1 = GetCorrect(masses, tMasses, node.left);
                var charges1 = GetCorrect(charges, tCharges, node.left);
                var massErr1 = GetCorrect(massErrors, tMassErrors, node.left);
                var time1 = GetCorrect(times, tTimes, node.left);

                var masses2 = GetCorrect(masses, tMasses, node.right);
                var charges2 = GetCorrect(charges, tCharges, node.right);
                var massErr2 = GetCorrect(massErrors, tMassErrors, node.right);
                var time2 = GetCorrect(times, tTimes, node.right);
                // Matches from the left set (1) into the right set (2); tl and delta describe how
                // far left times must move to meet right times.
                var ind = GetFilteredMassMatches(masses1, charges1, massErr1, time1, masses2, charges2, massErr2, time2, 7.5, deltaRt, 3, out var tl, out var delta);
                var ms1 = ind[0];
                var ms2 = ind[1];
                var compl1 = ArrayUtils.Complement(ms1, masses1.Length); //indices of masses1 for which no match in masses2 was found
                var compl2 = ArrayUtils.Complement(ms2, masses2.Length); //indices of masses2 for which no match in masses1 was found
                // Only runs under the left branch are shifted, so a run is moved once for every
                // merge in which it lies on the left side.
                var children = GetChildren(nodes, node.left);
                foreach (var child in children)
                {
                    ms1Rts[child] = Apply(tl, delta, ms1Rts[child]);
                }

                // Matched pairs are fused: masses by inverse-variance weighting, errors combined
                // as for two independent measurements, times averaged after shifting the left one.
                // E.g. masses 1000.0 and 1000.3 with errors 1 and 2 give sig12 = 1, sig22 = 4,
                // mass (1000.0·4 + 1000.3·1)/5 = 1000.06 and error √(4/5) ≈ 0.894.
                var t = ms1.Length;
                var tMasses1 = new double[t];
                var tMassErrs1 = new double[t];
                var tTimes1 = new double[t];
                for (var j = 0; j < t; j++)
                {
                    var index1 = ms1[j];
                    var index2 = ms2[j];
                    var sig12 = massErr1[index1]*massErr1[index1];
                    var sig22 = massErr2[index2]*massErr2[index2];
                    tMasses1[j] = (masses1[index1]*sig22 + masses2[index2]*sig12)/(sig12 + sig22);
                    tMassErrs1[j] = Math.Sqrt((sig12*sig22)/(sig12 + sig22));
                    tTimes1[j] = (Apply(tl, delta, time1[index1]) + time2[index2])*0.5;
                }

                // Layout before sorting: matched pairs first, with the left charge, which the
                // matching requires to equal the right one; then unmatched left, then unmatched
                // right.
                var tCharges1 = ArrayUtils.Concat(new[] {charges1.SubArray(ms1), charges1.SubArray(compl1), charges2.SubArray(compl2)});
                tMasses1 = ArrayUtils.Concat(new[] {tMasses1, masses1.SubArray(compl1), masses2.SubArray(compl2)});
                tMassErrs1 = ArrayUtils.Concat(new[] {tMassErrs1, massErr1.SubArray(compl1), massErr2.SubArray(compl2)});
                // Unmatched left times also get the shift, so the whole fused set sits on the
                // right branch's time scale.
                var tTimes11 = time1.SubArray(compl1);
                for (var j = 0; j < tTimes11.Length; j++)
                {
                    tTimes11[j] = Apply(tl, delta, tTimes11[j]);
                }
                tTimes1 = ArrayUtils.Concat(new[] {tTimes1, tTimes11, time2.SubArray(compl2)});
                // Re-sorting by mass restores the order that the binary searches of later merges
                // require.
                var ord1 = ArrayUtils.Order(tMasses1);
                tMasses1 = tMasses1.SubArray(ord1);
                tMassErrs1 = tMassErrs1.SubArray(ord1);
                tTimes1 = tTimes1.SubArray(ord1);
                tCharges1 = tCharges1.SubArray(ord1);
                // Ceil(length / count) stays 1 while the set fits under the cap; e.g. 5,000,000
                // features with count 2,097,152 give 3, so every third one is kept.
                var nmultipletsR = (int) Math.Ceiling(tMasses1.Length/(1d*count));
                if (nmultipletsR > 1)
                {
                    tMasses1 = tMasses1.EveryNth(nmultipletsR);
                    tCharges1 = tCharges1.EveryNth(nmultipletsR);
                    tMassErrs1 = tMassErrs1.EveryNth(nmultipletsR);
                    tTimes1 = tTimes1.EveryNth(nmultipletsR);
                }
                tMasses[i] = tMasses1;
                tMassErrors[i] = tMassErrs1;
                tTimes[i] = tTimes1;
                tCharges[i] = tCharges1;
            }
            return ms1Rts;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Sums MultipletCount over all runs in a long, opening and disposing each layer in turn.
        /// </summary>
        private static long GetTotalCount(MaxQuantParams mqpar)
        {
            var nraw = mqpar.FileCount;
            long count = 0;
            for (var i = 0; i < nraw; i++)
            {
                var pl = GetLayer(mqpar, i);
                var plist = pl.GenericPeakListLayer;
                var nmultipletsR = plist.MultipletCount;
                count += nmultipletsR;
                pl.Dispose();
            }
            return count;
        }

        /// <summary>
        /// The positive layer of run i; TIMS-DDA runs keep their peak lists in the TIMS layout.
        /// </summary>
        private static GenericRunLayer GetLayer(MaxQuantParams mqpar, int i)
        {
            // Each call opens a fresh layer, and every caller in this class disposes it after use.
            return Equals(mqpar.GetGroupParamsForFile(i).lcmsRunType, LcmsRunTypes.timsDda)
                ? new TimsRun(mqpar.FilePaths[i]).GetPosLayerGeneric() : new Run(mqpar.FilePaths[i]).GetPosLayer();
        }

        #endregion

        #region Helpers


        /// <summary>
        /// Turns match counts into distances. Each pair's entry starts as a CountMassMatches result
        /// of run j into run i, then every entry with j &lt; i becomes max + 1 − count: with a
        /// largest count of 5000, a pair sharing 5000 features gets 1 and one sharing 1200 gets
        /// 3801, so distances stay positive and runs sharing more features are closer. The diagonal
        /// stays 0.
        /// </summary>
        private static double[,] CalcDistanceMatrix(IList<double[]> masses, IList<int[]> charges, IList<double[]> massErrors, IList<double[]> times, double maxError, double deltaRt, int nThreads)
        {
            var n = masses.Count;
            var dist = new double[n, n];
            var td = new ThreadDistributorTriangularMatrix(nThreads, n, (int i, int j) =>
                {
                    dist[i, j] = CountMassMatches(masses[i], charges[i], massErrors[i], times[i],
                        masses[j], charges[j], massErrors[j], times[j],
                        maxError, deltaRt, 3);
                });
            td.Start();
            double max = 0;
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < i; j++)
                {
                    if (dist[i, j] > max)
                        max = dist[i, j];
                }
            }
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < i; j++)
                {
                    dist[i, j] = max + 1 - dist[i, j];
                }
            }
            return dist;
        }

        /// <summary>
        /// Shifts every time in the list by the curve into a new array.
        /// </summary>
        private static double[] Apply(double[] t, IList<double> deltat, IList<double> oldTimes)
        {
            return ArrayUtils.FillArray(i => Apply(t, deltat, oldTimes[i]), oldTimes.Count);
        }

        /// <summary>
        /// Piecewise constant: the shift of the grid point nearest in time is added without
        /// interpolation, e.g. grid points 10 and 11 with shifts 0.3 and 0.5 map 10.4 to 10.7. When
        /// ClosestIndex gives -1 the time is returned unchanged.
        /// </summary>
        private static double Apply(double[] t, IList<double> deltat, double oldTime)
        {
            var ix = ArrayUtils.ClosestIndex(t, oldTime);
            return ix == -1 ? oldTime : oldTime + deltat[ix];
        }

        /// <summary>
        /// Lists the run indices under a node code: a non-negative code is itself a run, while a
        /// negative code -k-1 expands both branches of nodes[k] recursively, left leaves before
        /// right.
        /// </summary>
        private static int[] GetChildren(IList<HierarchicalClusterNode> nodes, int top)
        {
            if (top >= 0)
                return new[] { top };
            var ix = -top - 1;
            var node = nodes[ix];
            return ArrayUtils.Concat(GetChildren(nodes, node.left), GetChildren(nodes, node.right));
        }

        /// <summary>
        /// Resolves a node code to data: runs index x directly, merged clusters index clusterX at
        /// -index-1, e.g. -1 gives slot 0.
        /// </summary>
        private static double[] GetCorrect(IList<double[]> x, IList<double[]> clusterX, int index)
        {
            return index >= 0 ? x[index] : clusterX[-index - 1];
        }

        private static int[] GetCorrect(IList<int[]> x, IList<int[]> clusterX, int index)
        {
            return index >= 0 ? x[index] : clusterX[-index - 1];
        }
        #endregion

        #region Mass matches
        /// <summary>
        ///     Counts uniquely the number of matches from 1 to 2.
        /// </summary>
        private static int CountMassMatches(double[] masses1, IList<int> charges1, IList<double> massErrs1, IList<double> times1,
            IList<double> masses2, IList<int> charges2, IList<double> massErrs2, IList<double> times2,
            double maxError, double timeTol, double sigmas)
        {
            int count = 0;
            for (var j = 0; j < masses2.Count; j++)
            {
                var mass = masses2[j]; //isotopepattern mass
                var err = sigmas*massErrs2[j];
                var time = times2[j];
                var charge = charges2[j];
                // masses1 must be sorted ascending: CeilIndex and FloorIndex bound the candidates
                // to [mass − maxError, mass + maxError], and a -1 or a crossed pair means none lie
                // in that window.
                var index1 = ArrayUtils.CeilIndex(masses1, mass - maxError);
                var index2 = ArrayUtils.FloorIndex(masses1, mass + maxError);
                if (index1 > index2 || index1 == -1 || index2 == -1)
                    continue;
                for (var i = index1; i <= index2; i++)
                {
                    var ch = charges1[i];
                    if (ch != charge)
                        continue;
                    var mass1 = masses1[i];
                    var err1 = sigmas*massErrs1[i];
                    var time1 = times1[i];
                    // Squared mass difference over the summed squared errors, each error scaled by
                    // sigmas; at most 1 means the masses lie within sigmas combined standard
                    // deviations. E.g. errors 1 and 2 with sigmas 3 give 9 + 36 = 45, so
                    // differences up to √45 ≈ 6.7 pass.
                    var match = (mass - mass1)*(mass - mass1)/(err*err + err1*err1);
                    if (match > 1 || Math.Abs(time - time1) > timeTol)
                        continue;
                    count++;
                    // Stops at the first passing candidate, so each set-2 feature adds at most
                    // one; several set-2 features may still count the same set-1 feature.
                    break;
                }
            }
            return count;
        }

        /// <summary>
        ///     Takes the best match if multiple pass the criteria.
        /// </summary>
        private static int[][] GetMassMatches(double[] masses1, IList<int> charges1, IList<double> massErrs1, IList<double> times1,
            IList<double> masses2, IList<int> charges2, IList<double> massErrs2, IList<double> times2,
            double maxError, double timeTol, double sigmas)
        {
            var ind1 = new List<int>();
            var ind2 = new List<int>();
            var used = new HashSet<int>();
            for (var j = 0; j < masses2.Count; j++)
            {
                var mass = masses2[j]; //masses2 are from isotopepatterns
                var charge = charges2[j];
                var err = sigmas*massErrs2[j];
                var time = times2[j];
                var index1 = ArrayUtils.CeilIndex(masses1, mass - maxError);
                var index2 = ArrayUtils.FloorIndex(masses1, mass + maxError);
                if (index1 > index2 || index1 == -1 || index2 == -1)
                    continue;
                // The smallest normalized mass difference wins; time only acts as a pass/fail
                // filter.
                var maxMatch = double.MaxValue;
                var maxI = -1;
                for (var i = index1; i <= index2; i++)
                {
                    var ch = charges1[i];
                    if (charge != ch)
                        continue;
                    var mass1 = masses1[i];
                    var err1 = sigmas*massErrs1[i];
                    var time1 = times1[i];
                    var match = (mass - mass1)*(mass - mass1)/(err*err + err1*err1);
                    if (match > 1 || Math.Abs(time - time1) > timeTol)
                        continue;
                    if (match < maxMatch)
                    {
                        maxMatch = match;
                        maxI = i;
                    }
                }
                if (maxI == -1)
                    continue;
                // A set-1 feature already claimed by an earlier set-2 feature stays with it; the
                // later one is dropped rather than moved to its next-best candidate. Both returned
                // arrays run in increasing set-2 index.
                if (used.Contains(maxI) == false)
                {
                    ind1.Add(maxI);
                    ind2.Add(j);
                    used.Add(maxI);
                }
            }
            return new[] {ind1.ToArray(), ind2.ToArray()};
        }

        /// <summary>
        ///     Takes the best match if multiple pass the criteria and filters for the delta tl curve.
        /// </summary>
        private static int[][] GetFilteredMassMatches(double[] masses1, IList<int> charges1, IList<double> massErrs1, IList<double> times1,
            IList<double> masses2, IList<int> charges2, IList<double> massErrs2, IList<double> times2,
            double maxError, double timeTol, double sigmas, out double[] tlCurve, out double[] deltaCurve)
        {
            var ind = GetMassMatches(masses1, charges1, massErrs1, times1, masses2, charges2, massErrs2, times2, maxError, timeTol, sigmas);
            var ms1 = ind[0];
            var ms2 = ind[1];

            //delta tl curve calc
            var tl1 = times1.SubArray(ms1);
            // Matches are reordered by their set-1 time, keeping ms1, ms2, tl1 and the time
            // differences aligned by position.
            var ord1 = ArrayUtils.Order(tl1);
            tl1 = tl1.SubArray(ord1);
            ms1 = ms1.SubArray(ord1);
            ms2 = ms2.SubArray(ord1);
            var dtl2 = times2.SubArray(ms2);
            var tl1d = new double[tl1.Length];
            for (var i = 0; i < tl1.Length; i++)
            {
                // Positive when the set-2 feature elutes later, i.e. how much the set-1 time must
                // grow.
                tl1d[i] = dtl2[i] - tl1[i];
            }
            double minraw, maxraw;
            double min, max;
            ArrayUtils.MinMax(tl1d, out minraw, out maxraw);
            ArrayUtils.MinMax(tl1, out min, out max);
            // Fits the shift as a function of time on 100 evenly spaced points from the earliest
            // to the latest matched set-1 time; at each point 400 candidate shifts spanning the
            // observed differences are scored.
            tlCurve = new double[100];
            deltaCurve = new double[100];
            for (var j = 0; j < 100; j++)
            {
                var t1 = min + (max - min)/99*j;
                tlCurve[j] = t1;
                var maxProb = double.MinValue;
                var maxI = -1;
                for (var i = 0; i < 400; i++)
                {
                    var delta = minraw + (maxraw - minraw)/399*i;
                    double prob = 0;
                    for (var k = 0; k < tl1d.Length; k++)
                    {
                        // Gaussian kernel density with width 4 in time and 0.4 in shift; a match
                        // more than 5 widths away in either direction (squared normalized distance
                        // above 25) adds nothing.
                        var diff = (t1 - tl1[k])*(t1 - tl1[k])/4/4;
                        if (diff > 25)
                            continue;
                        var diffD = (delta - tl1d[k])*(delta - tl1d[k])/0.4/0.4;
                        if (diffD > 25)
                            continue;
                        prob += Math.Exp(-0.5*(diff + diffD));
                    }
                    // When no match lies near a grid point every score is 0, which still beats
                    // double.MinValue at i = 0, so the shift there becomes minraw.
                    if (prob > maxProb)
                    {
                        maxProb = prob;
                        maxI = i;
                    }
                }
                deltaCurve[j] = minraw + (maxraw - minraw)/399*maxI;
            }
            // Median of three suppresses single-point spikes in the fitted shifts.
            deltaCurve = WindowMedian(deltaCurve);

            //delta tl curve filtering, first pass
            var ix1 = -1;
            // Scans from the middle towards the start for the first step between neighbours of at
            // least 0.9 % of the matched time span, e.g. 0.9 for a span of 100, and drops every
            // point before it.
            for (var i = deltaCurve.Length/2; i >= 1; i--)
            {
                if (Math.Abs(deltaCurve[i] - deltaCurve[i - 1]) >= 0.9*(max - min)/100)
                {
                    ix1 = i;
                    break;
                }
            }
            if (ix1 != -1)
            {
                var guma = deltaCurve.Length;
                deltaCurve = ArrayUtils.SubArray(deltaCurve, ix1, guma);
                tlCurve = ArrayUtils.SubArray(tlCurve, ix1, guma);
            }
            var ix2 = -1;
            // Same scan towards the end of the shortened curve; ix2 = i + 1 keeps point i and cuts
            // from i + 1 on, leaving only the continuous middle stretch.
            for (var i = deltaCurve.Length/2; i < deltaCurve.Length - 1; i++)
            {
                if (Math.Abs(deltaCurve[i] - deltaCurve[i + 1]) >= 0.9*(max - min)/100)
                {
                    ix2 = i + 1;
                    break;
                }
            }
            if (ix2 != -1)
            {
                deltaCurve = ArrayUtils.SubArray(deltaCurve, 0, ix2);
                tlCurve = ArrayUtils.SubArray(tlCurve, 0, ix2);
            }

            //filtering of the matches by time delta, second pass
            var newIx = new List<int>();
            // Second pass keeps only matches whose own shift lies within 0.8 of the curve at the
            // nearest grid time; the returned index pairs follow the time order set above.
            for (var i = 0; i < tl1d.Length; i++)
            {
                var t1 = tl1[i];
                var del1 = tl1d[i];
                var j = ArrayUtils.ClosestIndex(tlCurve, t1);
                if (Math.Abs(deltaCurve[j] - del1) < 0.8)
                    newIx.Add(i);
            }

            var ixArr = newIx.ToArray();
            return new[] {ms1.SubArray(ixArr), ms2.SubArray(ixArr)};
        }

        /// <summary>
        /// Ends become the mean of the two outermost values; each interior point becomes the median
        /// of itself and its two neighbours, e.g. 1, 5, 2 gives 2, and the six branches cover every
        /// ordering of three values. A curve under two points is returned as the same instance.
        /// </summary>
        private static double[] WindowMedian(double[] curve)
        {
            var l = curve.Length;
            if (l < 2)
                return curve;
            var smoothed = new double[l];
            smoothed[0] = 0.5*(curve[0] + curve[1]);
            smoothed[l - 1] = 0.5*(curve[l - 2] + curve[l - 1]);
            for (var i = 1; i < l - 1; i++)
            {
                var v1 = curve[i - 1];
                var v2 = curve[i];
                var v3 = curve[i + 1];
                if (v1 <= v2 && v2 <= v3)
                {
                    smoothed[i] = v2;
                }
                else if (v1 <= v3 && v3 <= v2)
                {
                    smoothed[i] = v3;
                }
                else if (v2 <= v3 && v3 <= v1)
                {
                    smoothed[i] = v3;
                }
                else if (v2 <= v1 && v1 <= v3)
                {
                    smoothed[i] = v1;
                }
                else if (v3 <= v1 && v1 <= v2)
                {
                    smoothed[i] = v1;
                }
                else if (v3 <= v2 && v2 <= v1)
                {
                    smoothed[i] = v2;
                }
            }
            return smoothed;
        }

        #endregion
    }
}
