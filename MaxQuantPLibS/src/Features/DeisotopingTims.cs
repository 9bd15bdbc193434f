/*
 * Groups ion-mobility peaks into isotope clusters and stores per-cluster properties on the peak
 * list. Peaks are visited in m/z order. Candidate pairs are filtered by mass spacing and by
 * overlap of their frame and mobility-scan ranges, scored by the overlap of their intensity
 * profiles, and grouped by Deisotoping.CalcClusters into a temporary file. The clusters are then
 * read back, split by charge until a pass changes nothing, and filtered against theoretical
 * patterns. Finally they are registered with a member map, charge buckets, pattern fits, retention
 * time and mobility summaries, and mass. The instance holds the peak cache and scratch buffers
 * these passes share, and Dispose releases them.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Features
{
    /// <summary>
    /// Instance state lives for one clustering run: the static FindIsotopeClusters creates an
    /// instance, runs it, disposes it and then registers the result.
    /// </summary>
    public class DeisotopingTims
    {
        /// <summary>
        /// matchTol is read as an absolute m/z tolerance, or as ppm of the peak m/z when
        /// matchTolInPpm is set.
        /// </summary>
        public DeisotopingTims(byte minCharge, byte maxCharge, double correlationThreshold,
            double isotopeValleyFactor, string dataPath, double matchTol, bool matchTolInPpm)
        {
            this.minCharge = minCharge;
            this.maxCharge = maxCharge;
            this.correlationThreshold = correlationThreshold;
            this.isotopeValleyFactor = isotopeValleyFactor;
            this.dataPath = dataPath;
            this.matchTol = matchTol;
            this.matchTolInPpm = matchTolInPpm;
        }

        /// <summary>
        /// Returns the member peak indices of each final cluster, with the charge of the cluster at
        /// the same position in clusterCh.
        /// </summary>
        public List<int[]> FindIsotopeClusters(out byte[] clusterCh, PeakListLayerTims peakList,
            long[] filePos, double isoCorrThres, bool checkMassDeficit)
        {
            string clusterTmpFile = dataPath + Suffix.tmpClusters;
            // The candidate clusters go to a temporary file under dataPath and are read back
            // immediately, so the file exists only during this call.
            int nclusters = CalcClusterIndices(peakList, minCharge, maxCharge, correlationThreshold, matchTol, matchTolInPpm,
                clusterTmpFile, peakCache, checkMassDeficit);
            clusterInd = Deisotoping.ReadTmpClusters(clusterTmpFile, nclusters);
            File.Delete(clusterTmpFile);
            // Every charge starts at 0, which ImproveIsotopeClusterIndices treats as unresolved,
            // so each loaded cluster is split on the first pass.
            clusterCharges = new byte[clusterInd.Count];

            while (ImproveIsotopeClusterIndices(peakList.CenterMz, peakList.Intensities, peakList, checkMassDeficit)) ;
            // Peak profiles are only needed for correlations during pairing and splitting, so the
            // cache is emptied before filtering.
            peakCache.Clear();

            // FilterClusters returns the positions of the clusters to keep. Indices and charges
            // are subset with the same positions so they stay aligned.
            int[] inds = Deisotoping.FilterClusters(clusterInd, clusterCharges, peakList.CenterMz, peakList.Intensities, isoCorrThres);
            clusterInd = ArrayUtils.SubList(clusterInd, inds);
            clusterCharges = ArrayUtils.SubArray(clusterCharges, inds);

            clusterCh = clusterCharges;
            return clusterInd;
        }

        /// <summary>
        /// Rebuilds clusterInd and clusterCharges in one pass and returns true if any cluster was
        /// split or dropped. Resolved clusters are copied through, and unresolved ones go through
        /// SplitIsotopeCluster.
        /// </summary>
        private bool ImproveIsotopeClusterIndices(IList<double> centerMz, IList<double> intensities,
            PeakListLayerTims peakList, bool checkMassDeficit)
        {
            bool changed = false;
            resultClusters.Clear();
            resultClusterCharges.Clear();


            for (int i = 0; i < clusterInd.Count; i++)
            {
                byte charge = clusterCharges[i];
                // A positive charge means the cluster was resolved in an earlier pass.
                if (charge > 0)
                {
                    // Dropping a cluster counts as a change, so another pass runs.
                    if (charge < minCharge || charge > maxCharge)
                    { changed = true; }
                    else
                    {
                        resultClusters.Add(clusterInd[i]);
                        resultClusterCharges.Add(charge);
                    }
                }
                else
                {
                    byte resultCharge;
                    tmpx = SplitIsotopeCluster(clusterInd[i], out resultCharge, centerMz, intensities, peakList, checkMassDeficit);

                    // A split yields two parts, and the remainder needs another pass.
                    if (tmpx.Length > 1) changed = true;
                    for (int j = 0; j < tmpx.Length; j++)
                    {
                        int[] peakInds = tmpx[j];
                        // Ignore singleton clusters
                        if (peakInds.Length > 1)
                        {
                            resultClusters.Add(peakInds);
                            // Only the first part, the best-matching subset, carries the found
                            // charge. The rest gets 0 and is split again next pass. Example: in a
                            // 6-peak cluster where 4 peaks fit charge 2, the result is [4 peaks,
                            // charge 2] and [2 peaks, charge 0].
                            resultClusterCharges.Add(j == 0 ? resultCharge : (byte)0);
                        }
                        tmpx[j] = null;
                    }
                }
                clusterInd[i] = null;
            }
            for (int i = 0; i < clusterInd.Count; i++) clusterInd[i] = null;
            clusterInd.Clear();
            // Forces collection of the discarded per-pass arrays before the buffers are reused.
            GC.Collect();
            clusterCharges = resultClusterCharges.ToArray();
            clusterInd = new List<int[]>(resultClusters);
            return changed;
        }

        /// <summary>
        /// Maps a peak index to its loaded profile and holds up to cacheSize entries. FillCache
        /// fills it in bulk during pairing, and GetPeak fills it one peak at a time. Both
        /// CalcClusterIndices and SplitIsotopeCluster read it.
        /// </summary>
        Cache<int, DeisotopingTimsPeak> peakCache = new Cache<int, DeisotopingTimsPeak>()
        {
            MaxEntries = cacheSize
        };

        public const int cacheSize = 1500000;
        private readonly byte minCharge;
        private readonly byte maxCharge;
        private readonly double correlationThreshold;
        private readonly double isotopeValleyFactor;
        private readonly string dataPath;
        private readonly double matchTol;
        private readonly bool matchTolInPpm;
        /// <summary>
        /// Aligned with clusterInd by position; 0 marks a cluster still to be split.
        /// </summary>
        private byte[] clusterCharges;
        /// <summary>
        /// Output buffers of ImproveIsotopeClusterIndices, cleared at the start of each pass.
        /// </summary>
        List<byte> resultClusterCharges = new List<byte>();
        List<int[]> clusterInd;
        List<int[]> resultClusters = new List<int[]>();
        /// <summary>
        /// Scratch data for the cluster currently being split, released at the end of
        /// SplitIsotopeCluster.
        /// </summary>
        double[][] tmpCorr;
        double[] tmpIntens;
        double[] tmpMasses;
        DeisotopingTimsPeak[] tmpPeaks;
        int[][] tmpx;

        /// <summary>
        /// Finds the largest subset of m that Deisotoping.GetMatches accepts as an isotope series
        /// at one charge. Returns that subset and the rest of m, or m alone when the subset covers
        /// all of it. Clusters shorter than 2 throw.
        /// </summary>
        private int[][] SplitIsotopeCluster(int[] m, out byte resultCharge, IList<double> centerMz, IList<double> intensities, PeakListLayerTims peakList, bool checkMassDeficit)
        {
            int len = m.Length;
            if (len < 2) throw new Exception("Cannot split cluster of length " + len + ".");
            int[] maxMembers = new int[0];
            // Large clusters skip matching: the first len/2 positions become one part and the rest
            // the other, both with charge 0. Example: len 201 gives parts of 100 and 101 peaks.
            if (len > 120)
            {
                resultCharge = 0;
                maxMembers = new int[len / 2];
                for (int sc = 0; sc < maxMembers.Length; sc++) { maxMembers[sc] = sc; }
            }
            else
            {
                tmpCorr = new double[len][];
                tmpPeaks = new DeisotopingTimsPeak[len];
                byte maxCharge2 = 0;
                for (int i = 0; i < len; i++) { tmpPeaks[i] = GetPeak(m[i], peakCache, peakList); }
                var tmpPeaks2 = tmpPeaks;
                // tmpCorr is lower-triangular: row i has i entries, tmpCorr[i][j] for j < i.
                // Example: len 3 gives rows of length 0, 1 and 2, so each pair is scored once.
                for (int i = 0; i < len; i++)
                {
                    tmpCorr[i] = new double[i];
                    for (int j = 0; j < i; j++)
                    {
                        tmpCorr[i][j] = CalcCorrelation(tmpPeaks2[i], tmpPeaks2[j]);
                    }
                }
                tmpMasses = ArrayUtils.SubArray(centerMz, m);
                tmpIntens = ArrayUtils.SubArray(intensities, m);
                var tmpIntens2 = tmpIntens;
                var tmpMasses2 = tmpMasses;
                var tmpCorr2 = tmpCorr;
                var isotopePatternDiff = MolUtil.isotopePatternDiff;
                // Tries every charge from high to low and every start position. The strict
                // greater-than keeps the first largest match, so ties go to the higher charge,
                // then the earlier start.
                for (byte charge = maxCharge; charge >= minCharge; charge--)
                {
                    for (int start = 0; start < len; start++)
                    {
                        int[] members = Deisotoping.GetMatches(charge, start, correlationThreshold, tmpCorr2, tmpMasses2, tmpIntens2,
                            isotopeValleyFactor, matchTol, matchTolInPpm, isotopePatternDiff, checkMassDeficit);
                        if (members.Length > maxMembers.Length)
                        {
                            maxMembers = members;
                            maxCharge2 = charge;
                        }
                    }
                }
                // Stays 0 when no charge and start produced a non-empty match.
                resultCharge = maxCharge2;
                for (int i = 0; i < len; i++) { tmpCorr[i] = null; }
                for (int i = 0; i < tmpPeaks2.Length; i++) { tmpPeaks2[i] = null; }
                tmpCorr = null;
                tmpPeaks = null;
                tmpMasses = null;
                tmpIntens = null;
            }

            // maxMembers holds positions within m, not peak indices. The subset and its complement
            // over 0..len-1 together cover every position of m once.
            maxMembers = maxMembers.UniqueValues();
            return maxMembers.Length < len
            ? new[] { m.SubArray(maxMembers), m.SubArray(maxMembers.Complement(len)) }
            : new[] { m };
        }

        /// <summary>
        /// Writes the candidate clusters to clusterTmpFile and returns their count. Each pair of
        /// peaks within 1.03 m/z is tested once, from its higher-m/z peak. Pairs that pass Invalid,
        /// FitsMassDifference and the correlation threshold become neighbour links, which
        /// CalcClusters groups and writes.
        /// </summary>
        private unsafe static int CalcClusterIndices(PeakListLayerTims peakList, byte minCharge, byte maxCharge,
            double correlationThreshold, double matchTol, bool matchTolInPpm, string clusterTmpFile,
            Cache<int, DeisotopingTimsPeak> peakCache, bool checkMassDeficit)
        {
            double[] centerMz = peakList.CenterMz;
            var minTimes = peakList.MinFrameInds;
            var maxTimes = peakList.MaxFrameInds;
            var minImsInds = peakList.MinImsInds;
            var maxImsInds = peakList.MaxImsInds;
            var clusterTmpWriter = FileUtils.GetBinaryWriter(clusterTmpFile);
            int nclusters = 0;
            // o sorts peak indices by m/z. j and i are ranks in this order, and indj and indi are
            // the peak indices at those ranks.
            int[] o = ArrayUtils.Order(centerMz);
            var curNeighbours = new NeighbourList();
            int npeaks = centerMz.Length;
            fixed (int* o3 = o)
            {
                fixed (int* minTimes2 = minTimes)
                fixed (int* maxTimes2 = maxTimes)
                {
                    fixed (int* minImsInds2 = minImsInds)
                    fixed (int* maxImsInds2 = maxImsInds)
                    {
                        fixed (double* centerMz2 = centerMz)
                        {
                            for (int j = 0; j < npeaks; j++)
                            {
                                int indj = o3[j];
                                DeisotopingTimsPeak qj = null;
                                double mzj = centerMz2[indj];
                                // Example: matchTol 10 in ppm at m/z 500 gives tol 0.005, passed
                                // on squared as 2.5e-5.
                                double tol = matchTolInPpm ? matchTol * mzj * 1e-6 : matchTol;
                                double tol2 = tol * tol;
                                int minTimeJ = minTimes2[indj];
                                int maxTimeJ = maxTimes2[indj];
                                int jscans = minImsInds2[indj];
                                int jscane = maxImsInds2[indj];
                                // Starts the partner scan at the first rank whose m/z reaches mzj
                                // − 1.03, so only lower-m/z peaks at most 1.03 below are tested.
                                int floor = Deisotoping.CeilIndex(centerMz2, o3, mzj - 1.03, npeaks);

                                for (int i = floor; i < j; i++)
                                {
                                    int indi = o3[i];
                                    double minTimeI = minTimes2[indi];
                                    double maxTimeI = maxTimes2[indi];
                                    int iscans = minImsInds2[indi];
                                    int iscane = maxImsInds2[indi];
                                    double massDiff = Math.Abs(centerMz2[indi] - mzj);
                                    if (Invalid(massDiff, minTimeI, maxTimeI, minTimeJ, maxTimeJ, iscans, iscane, jscans, jscane, maxCharge)) continue;
                                    if (!Deisotoping.FitsMassDifference(massDiff, tol2, minCharge, maxCharge, mzj, checkMassDeficit)) continue;
                                    // The profile of j is loaded only once a partner passes the
                                    // cheap filters. If it is missing, the whole cache is reloaded
                                    // for ranks from j onward, discarding earlier entries.
                                    if (qj == null)
                                    {
                                        if (!peakCache.ContainsKey(indj))
                                        {
                                            FillCache(peakList, peakCache, j, npeaks, o3, minTimes2, maxTimes2, minImsInds2, maxImsInds2, centerMz2, minCharge,
                                                maxCharge, matchTol, matchTolInPpm, checkMassDeficit);
                                        }
                                        qj = GetPeak(indj, peakCache, peakList);
                                    }
                                    DeisotopingTimsPeak qi = GetPeak(indi, peakCache, peakList);
                                    if (CalcCorrelation(qi, qj) < correlationThreshold) continue;
                                    curNeighbours.Add(indi, indj);
                                }
                                // Every 10000 ranks, clusters are flushed up to mzj − 2.2. Later
                                // peaks link only to partners at most 1.03 below themselves, so
                                // peaks below this bound gain no new links.
                                if (j > 0 && j % 10000 == 0)
                                {
                                    int mzi = Deisotoping.CeilIndex(centerMz2, o3, mzj - 2.2, npeaks);
                                    Deisotoping.CalcClusters(curNeighbours, clusterTmpWriter, ref nclusters, mzj - 2.2, o3[mzi], centerMz);
                                    GC.Collect();
                                }
                            }
                        }
                    }
                }
            }
            // The unbounded final call flushes every remaining neighbour link.
            Deisotoping.CalcClusters(curNeighbours, clusterTmpWriter, ref nclusters, double.MaxValue, npeaks, centerMz);
            clusterTmpWriter.Close();
            return nclusters;
        }

        /// <summary>
        /// Scores two peaks as the sum, over frame/scan cells both occupy, of the product of their
        /// smint values. It is a raw dot product compared against correlationThreshold. Example:
        /// frames 10–12 and 11–14 give a joint range 10–14, with flen 5 and 7 rows once the
        /// one-cell border on each side is added.
        /// </summary>
        private static double CalcCorrelation(DeisotopingTimsPeak pI, DeisotopingTimsPeak pJ)
        {
            int minF = Math.Min(pI.minFrameInd, pJ.minFrameInd);
            int maxF = Math.Max(pI.maxFrameInd, pJ.maxFrameInd);
            int flen = maxF - minF + 1;

            int minS = Math.Min(pI.minTimsScanInd, pJ.minTimsScanInd);
            int maxS = Math.Max(pI.maxTimsScanInd, pJ.maxTimsScanInd);
            int slen = maxS - minS + 1;
            double[,] profileI = new double[flen + 2, slen + 2];
            for (int i = 0; i < pI.frameInd.Length; i++)
            {
                profileI[pI.frameInd[i] - minF + 1, pI.imsScanInd[i] - minS + 1] = pI.smint[i];
            }
            double r = 0;
            for (int i = 0; i < pJ.frameInd.Length; i++)
            {
                int f = pJ.frameInd[i] - minF + 1;
                int s = pJ.imsScanInd[i] - minS + 1;
                r += profileI[f, s] * pJ.smint[i];
            }
            return r;
        }

        /// <summary>
        /// Returns the cached profile or loads it. The raw peak is disposed once converted, and
        /// only the converted form is cached.
        /// </summary>
        private static DeisotopingTimsPeak GetPeak(int i, ICache<int, DeisotopingTimsPeak> peakCache, PeakListLayerTims peakList)
        {
            if (peakCache.ContainsKey(i)) return peakCache[i];
            var raw = peakList.GetPeak(i);
            DeisotopingTimsPeak qj = new DeisotopingTimsPeak(raw);
            raw.Dispose();
            peakCache.Add(i, qj);
            return qj;
        }

        /// <summary>
        /// Clears the whole cache, then bulk-loads every peak that could pair with a peak at rank
        /// jStart or later.
        /// </summary>
        private unsafe static void FillCache(PeakListLayerTims peakList, Cache<int, DeisotopingTimsPeak> cache, int jStart, int npeaks,
            int* o3, int* minTimes2, int* maxTimes2, int* minImsInds2, int* maxImsInds2, double* centerMz2,
            byte minCharge, byte maxCharge, double matchTol, bool matchTolInPpm, bool checkMassDeficit)
        {
            cache.Clear();
            HashSet<int> newIndices = GetNewIndices(jStart, npeaks, o3, minTimes2, maxTimes2, minImsInds2,
                maxImsInds2, centerMz2, minCharge, maxCharge, matchTol, matchTolInPpm, checkMassDeficit);
            peakList.GetPeaks(newIndices, cache);
        }

        /// <summary>
        /// Repeats the pairing filters of CalcClusterIndices without the correlation step and
        /// collects both peaks of each passing pair. The size check runs after each full rank, so
        /// the set can slightly exceed cacheSize.
        /// </summary>
        private unsafe static HashSet<int> GetNewIndices(int jStart, int npeaks, int* o3, int* minTimes2, int* maxTimes2,
            int* minImsInds2, int* maxImsInds2, double* centerMz2, byte minCharge, byte maxCharge, double matchTol, bool matchTolInPpm,
            bool checkMassDeficit)
        {
            HashSet<int> result = new HashSet<int>();
            for (int j = jStart; j < npeaks; j++)
            {
                int indJ = o3[j];
                double mzJ = centerMz2[indJ];
                double tol = matchTolInPpm ? matchTol * mzJ * 1e-6 : matchTol;
                var tol2 = tol * tol;
                double minTimeJ = minTimes2[indJ];
                double maxTimeJ = maxTimes2[indJ];
                int jscans = minImsInds2[indJ];
                int jscane = maxImsInds2[indJ];
                int floor = Deisotoping.CeilIndex(centerMz2, o3, mzJ - 1.03, npeaks);
                for (int i = floor; i < j; i++)
                {
                    int indI = o3[i];
                    double minTimeI = minTimes2[indI];
                    double maxTimeI = maxTimes2[indI];
                    int iscans = minImsInds2[indI];
                    int iscane = maxImsInds2[indI];
                    double massDiff = Math.Abs(centerMz2[indI] - mzJ);
                    if (Invalid(massDiff, minTimeI, maxTimeI, minTimeJ, maxTimeJ, iscans, iscane, jscans, jscane, maxCharge)) continue;
                    if (!Deisotoping.FitsMassDifference(massDiff, tol2, minCharge, maxCharge, mzJ, checkMassDeficit)) continue;
                    result.Add(indI);
                    result.Add(indJ);
                }
                if (result.Count >= cacheSize) break;
            }
            return result;
        }

        private static bool Invalid(double massDiff, double timeMinI, double timeMaxI,
            double timeMinJ, double timeMaxJ, int imsIndMinI, int imsIndMaxI, int imsIndMinJ, int imsIndMaxJ, byte maxCharge)
        {
            // Mass filter
            if (massDiff < 0.97 && massDiff > 0.53) return true;
            // Together with the test above, this rejects spacings between the windows near 1, 1/2
            // and below. Spacings below 1/maxCharge − 0.02 are rejected too; example: maxCharge 4
            // gives a floor of 0.23.
            if (massDiff < 0.47 && massDiff > 0.37) return true;
            if (massDiff < 1.0 / maxCharge - 0.02)
            { return true; }

            //elution span
            if (timeMinI >= timeMaxJ || timeMinJ >= timeMaxI) return true;

            // As with the frame test above, mobility-scan ranges must overlap with positive
            // length. Ranges that only touch at an end are rejected.
            if (imsIndMinI >= imsIndMaxJ || imsIndMinJ >= imsIndMaxI) return true;

            // Frame spans must be within a factor of 4 of each other. A zero-width span gives a
            // ratio of 0 or infinity and is rejected. Example: spans 2 and 10 give 0.2, which is
            // rejected.
            var speni1 = timeMaxI - timeMinI;
            var speni2 = timeMaxJ - timeMinJ;
            var specScale = speni1 / speni2;
            if (specScale > 4 || specScale < 0.25) return true;


            // correlation boxes

            if (timeMaxJ > timeMaxI && timeMaxI > timeMinJ && timeMinJ > timeMinI)
            {
                double minspec = Math.Min(speni1, speni2);
                double intpol = timeMaxI - timeMinJ;
                if (intpol < minspec * 0.8)
                { return true; }
            }
            if (timeMaxI > timeMaxJ && timeMaxJ > timeMinI && timeMinI > timeMinJ)
            {
                double minspec = Math.Min(speni1, speni2);
                double intpol = timeMaxJ - timeMinI;
                if (intpol < minspec * 0.8)
                { return true; }
            }



            //IMS AXIS




            double ii1 = imsIndMaxI - imsIndMinI;
            // The same span-ratio and staggered-overlap rules are applied to the mobility-scan
            // ranges.
            double ii2 = imsIndMaxJ - imsIndMinJ;
            var cornerScale = ii1 / ii2;
            if (cornerScale > 4 || cornerScale < 0.25) return true;


            if (imsIndMaxJ > imsIndMaxI && imsIndMaxI > imsIndMinJ && imsIndMinJ > imsIndMinI)
            {
                double minspec = Math.Min(ii1, ii2);
                double intpol = imsIndMaxI - imsIndMinJ;
                if (intpol < minspec * 0.8)
                { return true; }
            }
            if (imsIndMaxI > imsIndMaxJ && imsIndMaxJ > imsIndMinI && imsIndMinI > imsIndMinJ)
            {
                double minspec = Math.Min(ii1, ii2);
                double intpol = imsIndMaxJ - imsIndMinI;
                if (intpol < minspec * 0.8)
                { return true; }
            }

            return false;

        }



        /// <summary>
        /// Reads clustering settings from param, always uses 1 as the minimum charge, and stores
        /// the result on peakList.
        /// </summary>
        public static void FindIsotopeClusters(MaxQuantPLibS.Basic.GroupParams param, string basePath, PeakListLayerTims peakList, double[] ms1Rt, bool checkMassDeficit)
        {
            byte maxCharge = (byte)param.maxCharge;
            double correlationThreshold = param.isotopeTimeCorrelation;
            double isoCorrThres = param.theorIsotopeCorrelation;
            double matchTol = param.isotopeMatchTol;
            bool tolInPpm = param.isotopeMatchTolInPpm;
            string dataPath = basePath + Suffix.peaks;



            DeisotopingTims d = new DeisotopingTims(1, maxCharge, correlationThreshold, param.isotopeValleyFactor, dataPath, matchTol, tolInPpm);
            byte[] clusterCharges;
            var clusters = d.FindIsotopeClusters(out clusterCharges, peakList, peakList.FilePos, isoCorrThres, checkMassDeficit);
            // Releases the cache and buffers before registration, which needs only the returned
            // lists.
            d.Dispose();
            RegisterIsotopeClusters(1, maxCharge, peakList, clusters, clusterCharges, ms1Rt, param.timsStep);


        }

        /// <summary>
        /// Stores clusters on peakList. The member map and clusters are created first, because the
        /// fitting, charge bucketing and retention time steps read them back from peakList.
        /// </summary>
        private static void RegisterIsotopeClusters(byte minCharge, byte maxCharge, PeakListLayerTims peakList,
            IList<int[]> clusterInd, IList<byte> clusterCharges, IList<double> ms1Rt, int timsStep)
        {
            // A value of -1 marks peaks in no cluster. A peak listed in several clusters maps to
            // the last of them.
            int[] peak2Cluster = new int[peakList.Count];
            for (int i = 0; i < peakList.Count; i++)
            {
                peak2Cluster[i] = -1;
            }
            for (int i = 0; i < clusterInd.Count; i++)
            {
                for (int j = 0; j < clusterInd[i].Length; j++)
                {
                    peak2Cluster[clusterInd[i][j]] = i;
                }
            }
            peakList.IsotopeClusterIndices = peak2Cluster;
            peakList.IsotopeClusters = CreateIsotopeClusters(clusterInd, clusterCharges, peakList);

            FitIsotopeClusterDistributions(peakList);

            peakList.PrecalcIntensities(500000);
            peakList.IsoClusterIdsByCharge = SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, peakList.IsotopeClusters);
            CalcIsotopeRetentionTimes(peakList, ms1Rt, timsStep);
            peakList.WriteIsotopeClusters();
        }

        /// <summary>
        /// Buckets cluster positions by charge, with bucket k holding charge minCharge + k. A
        /// charge outside the range would index outside indexLists.
        /// </summary>
        public static int[][] SortIsotopeClusterIndicesByCharge(int minCharge, int maxCharge, IsotopeClusterTims[] isotopeClusters)
        {
            int nCharges = maxCharge - minCharge + 1;
            List<int>[] indexLists = new List<int>[nCharges];
            for (int i = 0; i < nCharges; i++)
            {
                indexLists[i] = new List<int>();
            }
            for (int i = 0; i < isotopeClusters.Length; i++)
            {
                IsotopeClusterTims ic = isotopeClusters[i];
                indexLists[ic.Charge - minCharge].Add(i);
            }
            int[][] result = new int[nCharges][];
            for (int i = 0; i < nCharges; i++)
            {
                result[i] = indexLists[i].ToArray();
            }
            return result;
        }

        public static void FitIsotopeClusterDistributions(PeakListLayerTims peakList)
        {
            var clusters = peakList.IsotopeClusters;
            var mzs = peakList.CenterMz;
            var intensities = peakList.Intensities;
            foreach (var ic in clusters)
            {
                FitIsotopeClusterDistribution(ic, mzs, intensities);
            }
        }

        private static void FitIsotopeClusterDistribution(IsotopeCluster ic, double[] centerMz, double[] intensities)
        {
            double maxCorr;
            int maxInd;
            FitIsotopeClusterDistribution(ic.Members, ic.Charge, centerMz, intensities, out maxCorr, out maxInd);
            ic.IsotopeCorrelation = maxCorr;
            ic.IsotopePatternStart = maxInd;
        }

        /// <summary>
        /// Fits the observed pattern against the average isotope pattern for its mass. NumUtils.Fit
        /// returns the best-fitting offset and its correlation.
        /// </summary>
        private static void FitIsotopeClusterDistribution(int[] members, int charge, double[] centerMz, double[] intensities, out double maxCorr, out int maxCorrInd)
        {
            var ipatdata = Deisotoping.GetIsotopePattern(members, charge, centerMz, intensities);
            double[] ip = ipatdata[1];
            // The mass for the average pattern comes from the first entry of the first row
            // returned by GetIsotopePattern.
            double mass = ipatdata[0][0];
            var avg = MolUtil.GetAverageIsotopePattern(mass, true);
            double[] avgSel = avg[1];
            maxCorrInd = NumUtils.Fit(avgSel, ip, out maxCorr);
        }

        /// <summary>
        /// Members of each cluster are reordered by increasing m/z before the cluster object is
        /// built.
        /// </summary>
        private static IsotopeClusterTims[] CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges, GenericPeakListLayer peakList)
        {
            var result = new IsotopeClusterTims[clusterInd.Count];
            for (int ic = 0; ic < clusterInd.Count; ic++)
            {
                int charge = clusterCharges[ic];
                int[] inds = clusterInd[ic];
                double[] masses = new double[inds.Length];
                for (int i = 0; i < inds.Length; i++)
                {
                    masses[i] = peakList.CenterMz[inds[i]];
                }
                int[] order = masses.Order();
                inds = inds.SubArray(order);

                result[ic] = new IsotopeClusterTims(inds, charge);
            }
            return result;
        }
        /// <summary>
        /// Releases the cache and scratch buffers. The instance is not usable for clustering
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (resultClusterCharges != null) { resultClusterCharges.Clear(); resultClusterCharges = null; }
            if (resultClusters != null) { resultClusters.Clear(); resultClusters = null; }
            if (tmpCorr != null) { for (int i = 0; i < tmpCorr.Length; i++) { tmpCorr[i] = null; } tmpCorr = null; }
            if (tmpx != null) { for (int i = 0; i < tmpx.Length; i++) { tmpx[i] = null; } tmpx = null; }
            tmpIntens = null;
            tmpMasses = null;
            tmpPeaks = null;
            if (peakCache != null) { peakCache.Dispose(); peakCache = null; }
        }

        /// <summary>
        /// For each cluster, sums intensity points of all member peaks into intensity-weighted
        /// retention time and mobility, their ranges and FWHMs, and point and scan counts. It then
        /// estimates mass and resolution.
        /// </summary>
        private static void CalcIsotopeRetentionTimes(PeakListLayerTims peakList, IList<double> ms1Rt, int timsStep)
        {
            for (int ic = 0; ic < peakList.IsotopeClusterCount; ic++)
            {
                double minTime = double.MaxValue;
                double maxTime = double.MinValue;
                double retTime = 0;
                double imsInd = 0;
                double mintensity = 0;
                var cluster = peakList.GetIsotopeCluster(ic);
                // Member peaks are loaded once and keyed by index; Add throws if a member is
                // listed twice.
                var peaks = new Dictionary<int, TimsPeak>();
                foreach (int k in cluster.Members)
                {
                    peaks.Add(k, peakList.GetPeak(k));
                }

                int scnMin = int.MaxValue;
                int scnMax = int.MinValue;
                int frmMin = int.MaxValue;
                int frmMax = int.MinValue;

                // Scan bounds come from each sub-peak's first and last scan index. The frm bounds
                // come from MinTimsScanInd and MaxTimsScanInd and size sums2, which is indexed by
                // slice index.
                foreach (var peak in peaks.Values)
                {
                    foreach (var pk in peak.Peaks)
                    {
                        scnMin = Math.Min(scnMin, pk.FirstScanIndex);
                        scnMax = Math.Max(scnMax, pk.LastScanIndex);
                    }
                    frmMin = Math.Min(frmMin, peak.MinTimsScanInd);
                    frmMax = Math.Max(frmMax, peak.MaxTimsScanInd);
                }
                double[] sums = new double[scnMax - scnMin + 1];
                double[] sums2 = new double[frmMax - frmMin + 1];

                int ptsCounted = 0;
                foreach (int pi in cluster.Members)
                {
                    TimsPeak peak = peaks[pi];
                    for (int pki = 0; pki < peak.Peaks.Count; pki++)
                    {
                        Peak pk = peak.Peaks[pki];
                        int tims = peak.SliceInds[pki];
                        for (int peakInd = 0; peakInd < pk.Count; peakInd++)
                        {
                            ptsCounted++;
                            double orig = pk.OrigIntensityProfile[peakInd];
                            int scanInd = pk.ScanIndices[peakInd];
                            double time = ms1Rt[scanInd];
                            if (time > maxTime) maxTime = time;
                            if (time < minTime) minTime = time;

                            mintensity += orig;
                            retTime += orig * time;
                            imsInd += orig * tims;
                            sums[scanInd - scnMin] += orig;
                            sums2[tims - frmMin] += orig;
                        }
                    }
                }
                // Intensity-weighted means. Example: points at times 10 and 12 with intensities 1
                // and 3 give (10 + 36) / 4 = 11.5.
                retTime /= mintensity;
                imsInd /= mintensity;
                cluster.RetentionTime = retTime;
                cluster.RetentionTimeMin = minTime;
                cluster.RetentionTimeMax = maxTime;

                // Retention times for scans scnMin through scnMax line up with sums for the FWHM
                // calculation.
                double[] rts = ms1Rt.SubArray(scnMin, scnMax + 1);
                double rtFwhm = LabelAssembly.CalcFwhm(rts, sums);
                cluster.RetentionTimeFwhm = rtFwhm;

                // Mobility positions are counted in slices and multiplied by timsStep.
                cluster.IonMobilityInd = imsInd * timsStep;
                cluster.IonMobilityIndMin = frmMin * timsStep;
                cluster.IonMobilityIndMax = frmMax * timsStep;


                double imsfwhmmin;
                double imsfwhmmax;
                double[] imsInds = ArrayUtils.ConsecutiveInts(frmMin, frmMax + 1).ToDoubles();
                LabelAssembly.CalcFwhm(imsInds, sums2, out imsfwhmmin, out imsfwhmmax);
                cluster.IonMobilityIndFwhmMin = imsfwhmmin * timsStep;
                cluster.IonMobilityIndFwhmMax = imsfwhmmax * timsStep;



                cluster.Niso = cluster.Members.Length;
                cluster.Npoints = ptsCounted;
                // Counts the scan range from first to last scan, including scans with no points.
                cluster.Nframes = scnMax - scnMin + 1;

                double res;
                double mass2 = peakList.GetFullIsotopePatternMassEstimateNoBootstrapBothTims(cluster, out res);
                cluster.Mass = mass2;
                // Turns the mass into m/z by dividing by charge and adding one proton mass, then
                // divides by res.
                cluster.Resolution = (cluster.Mass / cluster.Charge + Molecule.massProton) / res;

            }
        }
    }
}
