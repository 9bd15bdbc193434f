/*
 * Turns a stream of MS1 scans into precursor candidates for MS/MS, one scan at a time. Each call
 * to Next caches the scan, peak-picks it and links its centroids to peaks from the two previous
 * scans. It then regroups all current peaks into isotope clusters and groups those into SILAC
 * clusters of one, two or three label states. Optionally it matches them against a template peak
 * list from an earlier run, and returns candidates ordered by latest intensity. Peaks, isotope
 * clusters and SILAC clusters are rebuilt on every call and point at each other through integer
 * indices into the parallel arrays peaks, mz, mzErr and intens, so those indices hold only until
 * the next call. When a scan leaves the three-scan cache, whatever ended in it is written to
 * PeakList, and SetSequencedCandidates reports back which candidates were fragmented.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantLibS.Realtime;
using System.Linq;
using BaseLibS.Ms;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Features;
using MsLib.Data.Features;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantPLibS.Realtime
{
    /// <summary>
    /// Subclasses supply SequencingLogic; all other state lives here and is driven by Next. After
    /// each DetectIsotopeClusters the arrays peaks, mz, mzErr and intens are parallel and sorted by
    /// m/z, and the Members of every isotope cluster index into them.
    /// </summary>
    public abstract class RealTimeAnalyzer
    {
        /// <summary>
        /// Number of label states per SILAC cluster; it selects the branch in FindSilacPartners and
        /// is passed to every GetIsotopeClusterIndices and GetIsotopePatternStart call.
        /// </summary>
        private readonly byte multiplicity;
        private int maxLabeledAa = 3;
        private int minCharge = 1;
        private int maxCharge = 6;
        private int topx = 5;
        private RealTimePeak[] peaks = new RealTimePeak[0];
        /// <summary>
        /// Number of scans a peak may be absent and still be extended. With 1, a new scan is
        /// matched against the previous two scans, so the cache holds three scans (index-2 through
        /// index).
        /// </summary>
        private const int missingScans = 1;
        private bool dynamicTimeWindow = true;
        private RealTimeTargetingMode targeting = RealTimeTargetingMode.None;
        /// <summary>
        /// Retention time per scan index. FirstScanIndex pads it with NaN so that times[scanIndex]
        /// is the time of that scan, which MatchIsotope and the peak list writers rely on.
        /// </summary>
        private readonly List<double> times = new List<double>();
        /// <summary>
        /// Accumulates finished SILAC clusters, unpaired isotope clusters and single peaks with a
        /// Uid as their last scan leaves the cache; sorted on each read of PeakList.
        /// </summary>
        private readonly RealTimePeakList peakList = new RealTimePeakList();
        /// <summary>
        /// Working buffers for ImproveIsotopeClusterIndices; DetectIsotopeClusters recreates them
        /// before its split loop and sets them to null afterwards.
        /// </summary>
        private List<int[]> resultClusters = new List<int[]>();
        private List<byte> resultClusterCharges = new List<byte>();
        /// <summary>
        /// Last issued MS/MS id. Each returned candidate takes the next value, so ids grow by one
        /// per candidate across all calls.
        /// </summary>
        private int msmsId = 1000000;
        protected readonly string[] labels1, labels2;
        /// <summary>
        /// Minimum cosine used both for the elution-profile correlation of two peaks in
        /// CalcClusterIndices and for the averagine fit a SILAC cluster needs to survive
        /// ExtractIsotopeCorrelation.
        /// </summary>
        private const double correlationThreshold = 0.6;
        private const double silacTimeCorrelationThreshold = 0.5;
        private const double silacIsotopeCorrelationThreshold = 0.5;
        private const double theorIsotopeCorrelationThreshold = 0.6;
        /// <summary>
        /// Rebuilt on every scan by DetectIsotopeClusters; the SilacClusterIndex of each entry is
        /// set afterwards by CalcSilacProperties.
        /// </summary>
        private RealTimeIsotopeCluster[] isotopeClusters;
        /// <summary>
        /// Indices into isotopeClusters grouped by charge, in slot charge - minCharge; FindPairs
        /// only compares clusters from one slot.
        /// </summary>
        private int[][] isotopeClusterIdsByCharge;
        private RealTimeSilacCluster[] silacClusters;
        private const double isotopeValleyFactor = 1.2;
        /// <summary>
        /// Tolerance in ppm passed to Deisotoping.GetMatches and to the isotope pattern comparison
        /// in IsSilacPair.
        /// </summary>
        private const double ppmTol = 1;
        /// <summary>
        /// Largest ppm distance between a new centroid and a cached centroid for the new one to
        /// extend the cached peak.
        /// </summary>
        private const double massMatchPpm = 7;
        /// <summary>
        /// How many of the closest template hits MatchIsotope examines; 1 means only the single
        /// closest monoisotopic m/z.
        /// </summary>
        private const int maxTolerance = 1;
        private AminoAcid[] allAas;
        /// <summary>
        /// Passed to the Deisotoping calls; being static, it applies to every analyzer instance at
        /// once.
        /// </summary>
        public static bool checkMassDeficit = true;
        /// <summary>
        /// Time and ppm tolerances handed to every template lookup, in MatchIsotope and
        /// MatchLastSilac.
        /// </summary>
        public static readonly double timeTol = 5;
        public static readonly double massPpmTol = 12;
        /// <summary>
        /// Parallel to peaks after DetectIsotopeClusters: centre m/z, m/z error and intensity of
        /// each peak, in ascending m/z order.
        /// </summary>
        private double[] mz, mzErr, intens;
        /// <summary>
        /// Lower bound on the current-scan intensity a cluster's best peak needs in GetBestPeaks.
        /// </summary>
        private double intensityThreshold;
        private const CentroidPosition centroidPosition = default(CentroidPosition);
        /// <summary>
        /// Peak list of an earlier run. When set, clusters are matched against it on every scan and
        /// its marked entries become priority candidates.
        /// </summary>
        private RealTimePeakList templatePeakList;
        /// <summary>
        /// Collects pairs of this run's time and the template's time in MatchLastSilac and is
        /// handed to every template lookup, so later lookups use the points gathered so far.
        /// </summary>
        private readonly RealTimeExtrapolator extrapolator = new RealTimeExtrapolator();
        /// <summary>
        /// Kept in step: entry k of the first list is the template's marked scan number and entry k
        /// of the second is the MS/MS id predicted for it in this run.
        /// </summary>
        private readonly List<int> msmsScanNumberPairs1 = new List<int>();
        private readonly List<int> msmsScanNumberPairs2 = new List<int>();

        /// <summary>
        /// Returns the peaks to fragment besides the template-marked ones. topx is what is left of
        /// the per-scan budget, zero when marked peaks already fill it; the returned peaks get
        /// MS/MS ids after the marked ones.
        /// </summary>
        protected abstract RealTimePeak[] SequencingLogic(int topx);

        public RealTimeTargetingMode Targeting
        {
            get { return targeting; }
            set { targeting = value; }
        }

        /// <summary>
        /// Zips the two pair lists into [templateScanNumber, predictedMsmsId] rows in the order
        /// they were recorded.
        /// </summary>
        public int[][] MsmsScanNumberPairs
        {
            get
            {
                int[] arr1 = msmsScanNumberPairs1.ToArray();
                int[] arr2 = msmsScanNumberPairs2.ToArray();
                int[][] result = new int[arr1.Length][];
                for (int i = 0; i < arr1.Length; i++)
                {
                    result[i] = new[] { arr1[i], arr2[i] };
                }
                return result;
            }
        }

        public RealTimeExtrapolator Extrapolator
        {
            get { return extrapolator; }
        }

        /// <summary>
        /// Sorts the accumulated list in place before handing it out, so the caller receives the
        /// same object, sorted.
        /// </summary>
        public RealTimePeakList PeakList
        {
            get
            {
                peakList.SortMe();
                return peakList;
            }
        }

        public RealTimePeakList TemplatePeakList { set { templatePeakList = value; } }

        public int MinCharge { set { minCharge = value; } }
        public int MaxCharge { set { maxCharge = value; } }

        /// <summary>
        /// Sets the scan index the first Next call will use: index becomes value - 1 so the
        /// increment in Next lands on value, and value NaN entries are appended to times. Example:
        /// value 5 gives index 4 and times[0..4] = NaN; the first Next then stores its time at
        /// times[5] and uses index 5. Each set appends more padding, so it belongs before the first
        /// Next.
        /// </summary>
        public int FirstScanIndex
        {
            set
            {
                index = value - 1;
                for (int i = 0; i < value; i++)
                {
                    times.Add(Double.NaN);
                }
            }
        }

        public double IntensityThreshold { set { intensityThreshold = value; } }

        public int Topx
        {
            get { return topx; }
            set { topx = value; }
        }

        public int MaxLabeledAa
        {
            get { return maxLabeledAa; }
            set { maxLabeledAa = value; }
        }

        public RealTimePeak[] Peaks
        {
            get { return peaks; }
        }

        protected RealTimeAnalyzer() { }

        protected RealTimeAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
        {
            this.multiplicity = multiplicity;
            this.labels1 = labels1;
            this.labels2 = labels2;
        }

        /// <summary>
        /// Treats the ion injection time as 1, so IonCount equals LastIntensity / 1000.
        /// </summary>
        public Candidate[] Next(double[,] spec, double time)
        {
            return Next(spec, time, 1);
        }

        /// <summary>
        /// Processes one MS1 scan, given as a 2 x n array with m/z in row 0 and intensity in row 1.
        /// The steps run in a fixed order, and each one reads the arrays the step before it
        /// rebuilt. The scan that falls out of the window is evicted and what finished in it is
        /// written out. The new scan is peak-picked and cached, peaks are extended, and isotope and
        /// SILAC clusters are rebuilt. Finally the clusters are matched to the template and
        /// candidates are chosen.
        /// </summary>
        public Candidate[] Next(double[,] spec, double time, double ionInjectTime)
        {
            // Before this Add, times has index+1 entries, so the new time lands at the position
            // the increment below gives index.
            times.Add(time);
            int t1 = Environment.TickCount;
            index++;
            if (firstPass)
            {
                initialIndex = index;
            }
            // minInd is the oldest scan kept after this call and delInd the oldest scan held
            // before it; both are clamped to the first scan. Example with missingScans 1 and index
            // 10: minInd 8 and delInd 7, so scan 7 is evicted and scans 8, 9 and 10 remain.
            int minInd = Math.Max(initialIndex, index - 1 - missingScans);
            int delInd = Math.Max(initialIndex, index - 1 - 2);
            // At most one scan is evicted per call. Before eviction the cache holds scans index-3
            // to index-1, so index - cache.Count is the scan being evicted. Peaks and clusters
            // whose last scan is that one can no longer be extended by UpdatePeaks and are written
            // out, using the clusters built in the previous call.
            for (int i = delInd; i < minInd; i++)
            {
                WriteFinishedClusters(index - cache.Count);
                cache[0].Dispose();
                cache.RemoveAt(0);
            }
            firstPass = false;
            double[] masses, intensities;
            // Peak detection runs on a fresh Spectrum built from the converted arrays; it is
            // disposed as soon as the centroids are stored in the cache.
            ConvertSpec(spec, out masses, out intensities);
            var ms = new MsLib.Search.Spectrum(masses, intensities);
            var centroids = PeakDetection.DetectPeaksSimple(ms, centroidPosition, 0);
            cache.Add(new RealTimeCentroidList(centroids));
            ms.Dispose();
            // Must follow the cache append, because UpdatePeaks treats the last cache entry as the
            // current scan.
            UpdatePeaks(minInd);
            time1 += Environment.TickCount - t1;

            t1 = Environment.TickCount;
            // Rebuilds peaks from the cache, together with mz, mzErr, intens and isotopeClusters,
            // which FindSilacPartners and MatchIsotope read.
            DetectIsotopeClusters();
            time2 += Environment.TickCount - t1;

            t1 = Environment.TickCount;
            FindSilacPartners();
            time3 += Environment.TickCount - t1;

            // Template matching can mark peaks, which GetPeaksForSequencing then offers first.
            if (templatePeakList != null)
            {
                MatchIsotope();
            }

            // Marked template peaks come first, then SequencingLogic's choice, and each gets a
            // fresh MsmsScanNumber. The helper arrays below are all parallel to this one.
            RealTimePeak[] sequencingCandidates = GetPeaksForSequencing();
            double[] sumIntens = GetSumIntensities(sequencingCandidates);
            double[] maxIntens = GetMaxIntensities(sequencingCandidates);
            double[] lastIntens = GetLastIntensities(sequencingCandidates);
            int[] charges = GetCharges(sequencingCandidates);
            double[][] isoMzs, isoIntensities;
            int[][] aaCounts;
            GetSilac(sequencingCandidates, out isoMzs, out isoIntensities, out aaCounts);
            int[] sns = GetSn(sequencingCandidates);
            double[] mzs = GetMz(sequencingCandidates);
            // LabelCount is the summed label amino-acid count of the peak's SILAC cluster, or -1
            // when it is not in one. TemplateUid is the template scan number the peak was marked
            // with, and PredictedSn is the MS/MS id just assigned.
            Candidate[] candidates = new Candidate[mzs.Length];
            for (int i = 0; i < candidates.Length; i++)
            {
                candidates[i] = new Candidate(sumIntens[i], maxIntens[i], mzs[i], charges[i], isoMzs[i], isoIntensities[i], sequencingCandidates[i])
                {
                    AaCounts = aaCounts[i],
                    TemplateUid = sequencingCandidates[i].MarkedMsmsScanNumber,
                    LabelCount = aaCounts[i] != null ? (int)ArrayUtils.Sum(aaCounts[i]) : -1,
                    PredictedSn = sns[i]
                };
            }

            // Orders candidates by latest intensity, highest first: Order sorts ascending and
            // Revert flips it.
            int[] order = ArrayUtils.Order(lastIntens);
            ArrayUtils.Revert(order);
            Candidate[] can = new Candidate[candidates.Length];
            for (int i = 0; i < order.Length; i++)
            {
                can[i] = candidates[order[i]];
                // IonCount scales the latest intensity by the injection time: LastIntensity 2e6
                // with ionInjectTime 50 gives 2e6 / 1000 * 50 = 1e5.
                can[i].IonCount = can[i].RefPeak.LastIntensity / 1000 * ionInjectTime;
            }
            return can;
        }

        /// <summary>
        /// Records which candidates were actually fragmented, so the unsequenced helpers skip them
        /// from now on. It reads isotopeClusters and peaks of the latest Next, so it belongs after
        /// that Next and before the next one, with candidates whose peaks sit in an isotope
        /// cluster. The reference peak, its whole isotope cluster and, for SILAC peaks, every peak
        /// with the same LabelIndex plus their clusters become Sequenced and unmarked. A null list
        /// does nothing.
        /// </summary>
        public void SetSequencedCandidates(List<Candidate> candidates)
        {
            if (candidates != null)
            {
                foreach (var c in candidates)
                {
                    c.RefPeak.MsmsScanNumber = c.PredictedSn;
                    c.RefPeak.MarkedMsmsScanNumber = c.PredictedSn;
                    c.RefPeak.Sequenced = true;
                    c.RefPeak.Marked = false;
                    // The isotope cluster takes over the reference peak's Uid.
                    var isoCluster = isotopeClusters[c.RefPeak.IsotopeClusterIndex];
                    isoCluster.Uid = c.RefPeak.Uid;
                    foreach (int member in isoCluster.Members)
                    {
                        peaks[member].Sequenced = true;
                        peaks[member].SequenceCount++;
                        peaks[member].Marked = false;
                    }
                    // LabelIndex links the partner label states. SequenceCount can grow by more
                    // than one in a call, because a peak is reached both as a label partner and as
                    // a cluster member.
                    int li = c.RefPeak.LabelIndex;
                    if (li != -1)
                    {
                        foreach (RealTimePeak peak in peaks)
                        {
                            if (peak.LabelIndex == li)
                            {
                                peak.Sequenced = true;
                                peak.SequenceCount++;
                                peak.Marked = false;
                                isoCluster = isotopeClusters[peak.IsotopeClusterIndex];
                                foreach (var member in isoCluster.Members)
                                {
                                    peaks[member].Sequenced = true;
                                    peaks[member].SequenceCount++;
                                    peaks[member].Marked = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        public List<double> RetentionTimes
        {
            get { return times; }
        }

        /// <summary>
        /// Copies row 0 (m/z) and row 1 (intensity) of the 2 x n input into separate arrays.
        /// </summary>
        private static void ConvertSpec(double[,] spec, out double[] masses, out double[] intensities)
        {
            int len = spec.GetLength(1);
            masses = new double[len];
            intensities = new double[len];
            for (int i = 0; i < len; i++)
            {
                masses[i] = spec[0, i];
                intensities[i] = spec[1, i];
            }
        }

        /// <summary>
        /// Builds this scan's candidate list and assigns MS/MS ids, with marked peaks taking the
        /// first ids. Example: with msmsId 1000000 and two marked peaks, pairs (t1, 1000001) and
        /// (t2, 1000002) are recorded. Three SequencingLogic peaks then get 1000003 to 1000005 in
        /// the loop below, and msmsId ends at 1000005. The pair ids come from a local counter that
        /// predicts what the later loop assigns in the same order.
        /// </summary>
        private RealTimePeak[] GetPeaksForSequencing()
        {
            RealTimePeak[] currentTopMarkedPeaks = GetTopMarkedPeaks();
            int currentMsmsId = msmsId;
            foreach (RealTimePeak pair in currentTopMarkedPeaks)
            {
                currentMsmsId++;
                msmsScanNumberPairs1.Add(pair.MarkedMsmsScanNumber);
                msmsScanNumberPairs2.Add(currentMsmsId);
            }
            // In Sequenced targeting with a template, only template-marked peaks are offered;
            // otherwise SequencingLogic fills the remaining slots.
            var sequencingLogicPeaks = targeting == RealTimeTargetingMode.Sequenced && templatePeakList != null
                ? new RealTimePeak[0]
                : SequencingLogic(topx - currentTopMarkedPeaks.Length);
            RealTimePeak[] candidates = ArrayUtils.Concat(currentTopMarkedPeaks, sequencingLogicPeaks);
            foreach (RealTimePeak c in candidates)
            {
                msmsId++;
                c.MsmsScanNumber = msmsId;
            }
            return candidates;
        }

        /// <summary>
        /// Marked, not yet sequenced peaks whose last scan is the current one, most intense first,
        /// cut to topx.
        /// </summary>
        private RealTimePeak[] GetTopMarkedPeaks()
        {
            var res = new List<RealTimePeak>();
            foreach (RealTimePeak peak in GetMarkedPeaks())
            {
                if (peak.LastScanIndex == index){
                    res.Add(peak);
                }
            }
            var p = res.ToArray();
            var intens = new double[p.Length];
            for (int i = 0; i < intens.Length; i++)
            {
                // Negating the intensities lets the ascending Order give descending intensity.
                intens[i] = -p[i].LastIntensity;
            }
            int[] ind = ArrayUtils.Order(intens);
            p = ArrayUtils.SubArray(p, ind);
            if (p.Length > topx) {
                p = ArrayUtils.SubArray(p, topx);
            }
            return p;
        }


        private RealTimePeak[] GetMarkedPeaks()
        {
            List<RealTimePeak> res = new List<RealTimePeak>();
            foreach (RealTimePeak peak in peaks)
            {
                if (peak.Marked && !peak.Sequenced)
                {
                    res.Add(peak);
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Looks up each current isotope cluster in the template list and updates only the
        /// cluster's most intense member. A template hit that was sequenced but not marked makes
        /// the local peak sequenced, with the template's MS/MS scan number. A marked hit marks the
        /// local peak for targeting instead.
        /// </summary>
        private void MatchIsotope()
        {
            foreach (RealTimeIsotopeCluster cluster in isotopeClusters)
            {
                var ints = ArrayUtils.SubArray(intens, cluster.Members);
                int j = ArrayUtils.MaxInd(ints);
                int bestInd = j;
                int o = cluster.Members[bestInd];
                // Derives the monoisotopic m/z from the most intense member. Its isotope number is
                // its position in the cluster plus the fitted IsotopePatternStart, and the
                // averagine offset for that isotope at mass mz*charge is removed after dividing it
                // by the charge. Example: the best member second in the cluster (bestInd 1) with
                // start 0 removes the offset of isotope 1 divided by the charge.
                double monoMass = mz[o] - MolUtil.GetAverageDifferenceToMonoisotope(
                    mz[o] * cluster.Charge, bestInd + cluster.IsotopePatternStart) / cluster.Charge;
                int charge = cluster.Charge;
                double time = times[peaks[o].LastScanIndex];
                int[] found = templatePeakList.MatchIsotope(monoMass, charge, time, 
                    massPpmTol, timeTol, extrapolator, true, dynamicTimeWindow);
                if (found.Length == 0)
                {
                    continue;
                }
                // Hits are ranked by the distance between this monoisotopic m/z and the
                // template's. Only the first maxTolerance are examined, and the first one that
                // counts as a match ends the loop.
                double[] massDiffs = new double[found.Length];
                for (int i = 0; i < found.Length; i++)
                {
                    massDiffs[i] = Math.Abs(monoMass - templatePeakList.GetMonoMz(found[i]));
                }
                var m = ArrayUtils.Order(massDiffs);
                for (int i = 0; i < Math.Min(m.Length, maxTolerance); i++)
                {
                    bool match = false;
                    int u = found[m[i]];
                    // The two branches exclude each other: a marked template entry always takes
                    // the second one.
                    if (templatePeakList.IsSequenced(u) && !templatePeakList.IsMarked(u)) {
                        peaks[o].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(u);
                        peaks[o].Sequenced = true;
                        peaks[o].SequenceCount++;
                        match = true;
                    }
                    if (templatePeakList.IsMarked(u)) {
                        peaks[o].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(u);
                        peaks[o].Marked = true;
                        peaks[o].MarkedMsmsScanNumber = templatePeakList.GetMsmsScanNumber(u);
                        match = true;
                    }
                    if (match)
                    {
                        break;
                    }
                }
            }
        }

        private void MatchSilac()
        {
            foreach (RealTimeSilacCluster cluster in silacClusters) {
                int[] indices = cluster.GetIsotopeClusterIndices(multiplicity);
                int[] aaCounts = cluster.AaCounts;
                int[] isoPatternStarts = cluster.GetIsotopePatternStart(multiplicity);
                for (int j = 0; j < indices.Length; j++)
                {
                    int ind = indices[j];
                    RealTimeIsotopeCluster isoCl = isotopeClusters[ind];
                    var ints = ArrayUtils.SubArray(intens, isoCl.Members);
                    int k = ArrayUtils.MaxInd(ints);
                    int bestInd = k;
                    int o = isoCl.Members[bestInd];
                    double monoMass = mz[o] - MolUtil.GetAverageDifferenceToMonoisotope(
                        mz[o] * isoCl.Charge, isoPatternStarts[j] + bestInd) / isoCl.Charge; 
                    int charge = isoCl.Charge;
                    int silacIsotopeIndex = j;
                    double time = times[peaks[o].LastScanIndex];
                    int[] found = templatePeakList.MatchSilac(monoMass, charge, silacIsotopeIndex, 
                        time, aaCounts, 
                        massPpmTol, timeTol, extrapolator, true, dynamicTimeWindow);
                    if (found.Length == 0)
                    {
                        continue;
                    }
                    int bestCand = templatePeakList.GetBestCandidate(monoMass, found);

                    if (templatePeakList.IsSequenced(bestCand) && !templatePeakList.IsMarked(bestCand))
                    {
                        peaks[o].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(bestCand);
                        peaks[o].Sequenced = true;
                        peaks[o].SequenceCount++;
                    }
                    if (templatePeakList.IsMarked(bestCand))
                    {
                        peaks[o].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(bestCand);
                        peaks[o].Marked = true;
                        peaks[o].MarkedMsmsScanNumber = templatePeakList.GetMsmsScanNumber(bestCand);
                    }
                }
            }
        }

        /// <summary>
        /// Writes out everything whose last scan is pos, the scan being evicted from the cache.
        /// That covers SILAC clusters, isotope clusters outside any SILAC cluster, and peaks
        /// outside any isotope cluster that carry a Uid. All indices refer to the arrays built in
        /// the previous call.
        /// </summary>
        private void WriteFinishedClusters(int pos)
        {
            int[] sccl = GetFinishedSilacClusters(pos);
            foreach (int i in sccl)
            {
                RealTimeSilacCluster sc = silacClusters[i];
                RealTimeIsotopeCluster[] ics = ArrayUtils.SubArray(isotopeClusters, sc.GetIsotopeClusterIndices(multiplicity));
                int[] starts = sc.GetIsotopePatternStart(multiplicity);
                // With a template, each written SILAC cluster at once adds time points through
                // MatchLastSilac, which reads the entry just appended.
                peakList.AddSilac(sc, ics, mz, mzErr, peaks, intens, times, starts, targeting);
                if (templatePeakList != null)
                {
                    MatchLastSilac();
                }
            }

            int[] isocl = GetFinishedUnpairedIsotopeClusters(pos);
            foreach (int i in isocl)
            {
                RealTimeIsotopeCluster ic = isotopeClusters[i];
                double[] massErrors;
                double[][] pattern = GetIsotopePattern(ic, out massErrors, mz, mzErr, intens);
                double[] intensities = pattern[1];
                double monoIso = pattern[0][0];
                // The averagine fit is recomputed here to get the isotope pattern start passed to
                // AddIso.
                double[][] averagine = MolUtil.GetAverageIsotopePattern(monoIso, true);
                double temp;
                int pos1 = NumUtils.Fit(averagine[1], intensities, out temp);
                peakList.AddIso(ic, -1, -1, mz, mzErr, peaks, intens, times, pos1, targeting);
            }

            // Peaks without an isotope cluster are kept only when their Uid is set, which
            // GetFinishedSequencedSinglePeaks checks.
            int[] sps = GetFinishedSequencedSinglePeaks(pos);
            foreach (int sp in sps)
            {
                peakList.AddPeak(peaks[sp], times);
            }
        }

        /// <summary>
        /// Takes the SILAC entry appended last to peakList and, for each of its isotope clusters in
        /// label-state order, looks for a template SILAC entry. The lookup uses the same
        /// label-state index, charge, amino-acid counts, mass and time. For each hit, this
        /// cluster's max time and the best candidate's max time are added as a point to the
        /// extrapolator, which every later template lookup receives.
        /// </summary>
        public void MatchLastSilac()
        {
            int idx = peakList.SilacCount - 1;
            int[] iso = peakList.GetIsoIndices(idx);
            int[] aaCounts = peakList.GetAaCounts(idx);
            for (int j = 0; j < iso.Length; j++)
            {
                int u = iso[j];
                double monoMass = peakList.GetMonoMz(u);
                int charge = peakList.GetCharge(u);
                int silacIsotopeIndex = j;
                double time = peakList.GetMaxTime(u);
                int[] found = templatePeakList.MatchSilac(monoMass, charge, silacIsotopeIndex, time, aaCounts,
                    massPpmTol, timeTol, extrapolator, false, dynamicTimeWindow);
                if (found.Length == 0)
                {
                    continue;
                }
                int bestCand = templatePeakList.GetBestCandidate(monoMass, found);
                extrapolator.AddPoint(time, templatePeakList.GetMaxTime(bestCand));
            }
        }

        /// <summary>
        /// Peaks outside any isotope cluster (IsotopeClusterIndex -1) whose Uid is not -1 and whose
        /// last scan is pos.
        /// </summary>
        private int[] GetFinishedSequencedSinglePeaks(int pos)
        {
            List<int> res = new List<int>();
            for (int i = 0; i < peaks.Length; i++)
            {
                if (peaks[i].IsotopeClusterIndex == -1 && peaks[i].Uid != -1 && 
                    peaks[i].LastScanIndex == pos)
                {
                    res.Add(i);
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Isotope clusters with no SILAC label index whose latest member scan is pos.
        /// </summary>
        private int[] GetFinishedUnpairedIsotopeClusters(int pos)
        {
            int[] isocls = GetUnpairedIsotopeIndices(peaks);
            List<int> res = new List<int>();
            foreach (int isocli in isocls)
            {
                RealTimeIsotopeCluster isocl = isotopeClusters[isocli];
                int lastScanNum = GetLastScanNumber(isocl);
                if (lastScanNum == pos)
                {
                    res.Add(isocli);
                }
            }
            return res.ToArray();
        }

        private int[] GetFinishedSilacClusters(int pos)
        {
            List<int> res = new List<int>();
            for (int i = 0; i < silacClusters.Length; i++)
            {
                RealTimeSilacCluster sc = silacClusters[i];
                int lastScanNum = GetLastScanNumber(sc);
                if (lastScanNum == pos)
                {
                    res.Add(i);
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Latest LastScanIndex among the members; for an empty cluster it is Int32.MinValue, which
        /// matches no scan index.
        /// </summary>
        private int GetLastScanNumber(RealTimeIsotopeCluster c)
        {
            int lastScanNum = Int32.MinValue;
            foreach (int member in c.Members)
            {
                RealTimePeak p = peaks[member];
                int num = p.LastScanIndex;
                if (num > lastScanNum)
                {
                    lastScanNum = num;
                }
            }
            return lastScanNum;
        }

        /// <summary>
        /// Same over all isotope clusters of the SILAC cluster, so the cluster finishes only when
        /// its latest label state does.
        /// </summary>
        private int GetLastScanNumber(RealTimeSilacCluster c)
        {
            int lastScanNum = Int32.MinValue;
            foreach (int isoClInd in c.GetIsotopeClusterIndices(multiplicity))
            {
                RealTimeIsotopeCluster isoCl = isotopeClusters[isoClInd];
                foreach (int member in isoCl.Members)
                {
                    RealTimePeak p = peaks[member];
                    int num = p.LastScanIndex;
                    if (num > lastScanNum)
                    {
                        lastScanNum = num;
                    }
                }
            }
            return lastScanNum;
        }

        /// <summary>
        /// Distinct isotope cluster indices of clustered peaks that carry no SILAC label index; the
        /// HashSet removes repeats coming from several members of one cluster.
        /// </summary>
        private static int[] GetUnpairedIsotopeIndices(IEnumerable<RealTimePeak> p)
        {
            HashSet<int> isocls = new HashSet<int>();
            foreach (RealTimePeak pi in p)
            {
                if (pi.LabelIndex == -1 && pi.IsotopeClusterIndex != -1)
                {
                    isocls.Add(pi.IsotopeClusterIndex);
                }
            }
            return ArrayUtils.ToArray(isocls);
        }

        /// <summary>
        /// Charge of each peak's isotope cluster, or 0 for a peak outside any cluster.
        /// </summary>
        private int[] GetCharges(RealTimePeak[] p)
        {
            int[] charges = new int[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int isotopeClusterIndex = p[i].IsotopeClusterIndex;
                if (isotopeClusterIndex >= 0)
                {
                    charges[i] = isotopeClusters[isotopeClusterIndex].Charge;
                }
            }
            return charges;
        }

        /// <summary>
        /// For each peak in a SILAC cluster, gives per label state the LastMz and Intensity of that
        /// state's most intense member in the current scan, plus the cluster's amino-acid counts.
        /// Entries stay null for peaks outside a SILAC cluster. A state with no member in the
        /// current scan gets NaN; a pair whose second state was last seen a scan earlier yields
        /// [mz, NaN].
        /// </summary>
        private void GetSilac(RealTimePeak[] p, out double[][] mzs, out double[][] intensities, out int[][] aaCounts)
        {
            mzs = new double[p.Length][];
            intensities = new double[p.Length][];
            aaCounts = new int[p.Length][];
            for (int i = 0; i < p.Length; i++)
            {
                int ici = p[i].IsotopeClusterIndex;
                if (ici < 0)
                {
                    continue;
                }
                int sci = isotopeClusters[ici].SilacClusterIndex;
                if (sci < 0)
                {
                    continue;
                }
                var silCl = silacClusters[sci];
                int[] ind = silCl.GetIsotopeClusterIndices(multiplicity);
                double[] tmp = new double[ind.Length];
                double[] tmp2 = new double[ind.Length];
                for (int j = 0; j < ind.Length; j++)
                {
                    RealTimeIsotopeCluster icl = isotopeClusters[ind[j]];
                    RealTimePeak tmpPeak = GetBestPeak(icl);
                    tmp[j] = tmpPeak != null ? tmpPeak.LastMz : Double.NaN;
                    tmp2[j] = tmpPeak != null ? tmpPeak.Intensity : Double.NaN;
                }
                mzs[i] = tmp;
                intensities[i] = tmp2;
                aaCounts[i] = silCl.AaCounts;
            }
        }

        private int[][] GetAaContent(RealTimePeak[] p)
        {
            int[][] aaCounts = new int[p.Length][];
            for (int i = 0; i < p.Length; i++)
            {
                int ici = p[i].IsotopeClusterIndex;
                if (ici < 0)
                {
                    continue;
                }
                int sci = isotopeClusters[ici].SilacClusterIndex;
                if (sci < 0)
                {
                    continue;
                }
                aaCounts[i] = silacClusters[sci].AaCounts;
            }
            return aaCounts;
        }

        /// <summary>
        /// Sum of LastIntensity over the cluster members seen in the current scan, or 0 for peaks
        /// outside a cluster.
        /// </summary>
        private double[] GetSumIntensities(RealTimePeak[] p)
        {
            double[] maxIntens = new double[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int isotopeClusterIndex = p[i].IsotopeClusterIndex;
                if (isotopeClusterIndex >= 0)
                {
                    maxIntens[i] = GetSumIntensity(isotopeClusters[isotopeClusterIndex]);
                }
            }
            return maxIntens;
        }

        /// <summary>
        /// Largest LastIntensity among the cluster members seen in the current scan, or 0 for peaks
        /// outside a cluster.
        /// </summary>
        private double[] GetMaxIntensities(RealTimePeak[] p)
        {
            double[] maxIntens = new double[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int isotopeClusterIndex = p[i].IsotopeClusterIndex;
                if (isotopeClusterIndex >= 0)
                {
                    maxIntens[i] = GetMaxIntensity(isotopeClusters[isotopeClusterIndex]);
                }
            }
            return maxIntens;
        }

        /// <summary>
        /// Each peak's own latest intensity, used to order the returned candidates.
        /// </summary>
        private double[] GetLastIntensities(RealTimePeak[] p)
        {
            double[] maxIntens = new double[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                maxIntens[i] = p[i].LastIntensity;
            }
            return maxIntens;
        }

        /// <summary>
        /// Marks every peak of every label state of the given SILAC clusters as sequenced and
        /// increments its count.
        /// </summary>
        protected void SetSequenced(IEnumerable<RealTimeSilacCluster> sc)
        {
            foreach (RealTimeSilacCluster c in sc)
            {
                foreach (int isoCluster in c.GetIsotopeClusterIndices(multiplicity))
                {
                    foreach (int member in isotopeClusters[isoCluster].Members)
                    {
                        RealTimePeak p = peaks[member];
                        p.Sequenced = true;
                        p.SequenceCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Same for plain isotope clusters: all members become sequenced and their counts go up by
        /// one.
        /// </summary>
        protected void SetSequenced(IEnumerable<RealTimeIsotopeCluster> sc)
        {
            foreach (RealTimeIsotopeCluster c in sc)
            {
                foreach (int member in c.Members)
                {
                    RealTimePeak p = peaks[member];
                    p.Sequenced = true;
                    p.SequenceCount++;
                }
            }
        }

        /// <summary>
        /// This overload and the next drop one of the out arrays of the three-output version.
        /// </summary>
        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeSilacCluster[] scOut)
        {
            RealTimeIsotopeCluster[] tmp;
            return GetBestPeaks(sc, out scOut, out tmp);
        }

        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeIsotopeCluster[] icOut)
        {
            RealTimeSilacCluster[] tmp;
            return GetBestPeaks(sc, out tmp, out icOut);
        }

        /// <summary>
        /// For each SILAC cluster, picks the most intense peak seen in the current scan across all
        /// label states, along with its isotope cluster. Clusters with no such peak, or whose best
        /// LastIntensity is below intensityThreshold, are dropped. The three outputs therefore stay
        /// parallel but can be shorter than the input.
        /// </summary>
        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeSilacCluster[] scOut, out RealTimeIsotopeCluster[] icOut)
        {
            List<RealTimePeak> given = new List<RealTimePeak>();
            List<RealTimeSilacCluster> result = new List<RealTimeSilacCluster>();
            List<RealTimeIsotopeCluster> res = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeSilacCluster c in sc)
            {
                int[] ics = c.GetIsotopeClusterIndices(multiplicity);
                // Starting at 0 means a peak with zero intensity is never chosen.
                double bestIntens = 0; 
                RealTimePeak best = null;
                RealTimeIsotopeCluster bestIc = null;
                foreach (int ic in ics)
                {
                    RealTimeIsotopeCluster icl = isotopeClusters[ic];
                    foreach (int m in icl.Members)
                    {
                        RealTimePeak p = peaks[m];
                        if (p.LastScanIndex == index)
                        {
                            var tmpIntens = p.LastIntensity;
                            if (tmpIntens > bestIntens)
                            {
                                bestIntens = tmpIntens;
                                best = p;
                                bestIc = icl;
                            }
                        }
                    }
                }
                if (best != null && bestIntens >= intensityThreshold)
                {
                    given.Add(best);
                    result.Add(c);
                    res.Add(bestIc);
                }
            }
            scOut = result.ToArray();
            icOut = res.ToArray();
            return given.ToArray();
        }

        /// <summary>
        /// Same selection for isotope clusters: the most intense member in the current scan, kept
        /// only at or above intensityThreshold; scOut stays parallel to the returned peaks.
        /// </summary>
        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeIsotopeCluster> sc, out RealTimeIsotopeCluster[] scOut)
        {
            List<RealTimePeak> given = new List<RealTimePeak>();
            List<RealTimeIsotopeCluster> result = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeIsotopeCluster c in sc)
            {
                int[] ics = c.Members;
                double bestIntens = 0;
                RealTimePeak best = null;
                foreach (int m in ics)
                {
                    RealTimePeak p = peaks[m];
                    if (p.LastScanIndex == index)
                    {
                        var tmpIntens = p.LastIntensity;
                        if (tmpIntens > bestIntens)
                        {
                            bestIntens = tmpIntens;
                            best = p;
                        }
                    }
                }
                if (best != null && bestIntens >= intensityThreshold)
                {
                    given.Add(best);
                    result.Add(c);
                }
            }
            scOut = result.ToArray();
            return given.ToArray();
        }
        /// <summary>
        /// Most intense member seen in the current scan, or null if none was. Starting at -1 lets a
        /// zero-intensity peak be returned, unlike in GetBestPeaks.
        /// </summary>
        protected RealTimePeak GetBestPeak(RealTimeIsotopeCluster sc)
        {
            double bestIntens = -1; ;
            RealTimePeak best = null;
            foreach (int m in sc.Members)
            {
                RealTimePeak p = peaks[m];
                if (p.LastScanIndex == index)
                {
                    var tmpIntens = p.LastIntensity;
                    if (tmpIntens > bestIntens)
                    {
                        bestIntens = tmpIntens;
                        best = p;
                    }
                }
            }
            return best;
        }

        private double GetSumIntensity(RealTimeIsotopeCluster c)
        {
            int[] members = c.Members;
            double intens = 0;
            foreach (int m in members)
            {
                RealTimePeak p = peaks[m];
                if (p.LastScanIndex == index)
                {
                    var tmpIntens = p.LastIntensity;
                    intens += tmpIntens;
                }
            }
            return intens;
        } 

        private double GetMaxIntensity(RealTimeIsotopeCluster c)
        {
            int[] members = c.Members;
            double intens = 0;
            foreach (int m in members)
            {
                RealTimePeak p = peaks[m];
                if (p.LastScanIndex == index)
                {
                    var tmpIntens = p.LastIntensity;
                    intens = Math.Max(tmpIntens, intens);
                }
            }
            return intens;
        }

        /// <summary>
        /// Isotope clusters outside any SILAC cluster, not lighter than 700, with no sequenced
        /// member.
        /// </summary>
        protected RealTimeIsotopeCluster[] GetUnsequencedIsotopeClusters()
        {
            List<RealTimeIsotopeCluster> result = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeIsotopeCluster c in isotopeClusters)
            {
                if (c.SilacClusterIndex != -1) continue;
                // The mass comes from the first, lowest m/z member: m/z 350.5 at charge 2 gives
                // (350.5 - 1.00728) * 2 ≈ 698.99, so that cluster is skipped.
                if ((mz[c.Members[0]] - Molecule.massProton)*c.Charge < 700) continue;
                var addToResult = true;
                foreach (int isoMem in c.Members)
                {
                    RealTimePeak p = peaks[isoMem];
                    if (p.Sequenced)
                    {
                        addToResult = false;
                        break;
                    }
                }
                if (addToResult)
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Isotope clusters that belong to a SILAC cluster and have no sequenced member; each label
        /// state is returned on its own.
        /// </summary>
        protected RealTimeIsotopeCluster[] GetUnsequencedIsotopeClustersInSilac()
        {
            List<RealTimeIsotopeCluster> result = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeIsotopeCluster c in isotopeClusters)
            {
                if (c.SilacClusterIndex == -1) continue;
                var addToResult = true;
                foreach (int isoMem in c.Members)
                {
                    RealTimePeak p = peaks[isoMem];
                    if (p.Sequenced)
                    {
                        addToResult = false;
                        break;
                    }
                }
                if (addToResult)
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// SILAC clusters none of whose label states holds a sequenced peak; the inner break and
        /// the outer check stop at the first sequenced peak.
        /// </summary>
        protected RealTimeSilacCluster[] GetUnsequencedSilacClusters()
        {
            List<RealTimeSilacCluster> result = new List<RealTimeSilacCluster>();
            foreach (RealTimeSilacCluster c in silacClusters)
            {
                var addToResult = true;
                foreach (int ici in c.GetIsotopeClusterIndices(multiplicity))
                {
                    foreach (int isoMem in isotopeClusters[ici].Members)
                    {
                        RealTimePeak p = peaks[isoMem];
                        if (p.Sequenced)
                        {
                            addToResult = false;
                            break;
                        }
                    }
                    if (!addToResult)
                    {
                        break;
                    }
                }
                if (addToResult)
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Centroid lists of scans minInd through index, oldest first, so cache[k] holds scan
        /// minInd + k. Each list also carries the peaks its centroids belong to, which UpdatePeaks
        /// extends and CurrentPeaks collects.
        /// </summary>
        private readonly List<RealTimeCentroidList> cache = new List<RealTimeCentroidList>();
        /// <summary>
        /// Scan index of the latest scan; -1 before any scan unless FirstScanIndex set it.
        /// </summary>
        private int index = -1;
        /// <summary>
        /// firstPass lets the first Next record initialIndex, the index of the first scan. minInd
        /// and delInd are never below it, so no scan before it is looked for in the cache.
        /// </summary>
        private bool firstPass = true;
        private int initialIndex, time1, time2, time3;

        /// <summary>
        /// Links each centroid of the newest scan to a peak from an older cached scan, trying
        /// index-1 first and then older scans for centroids still unlinked. cont[t] is set once
        /// centroid t has extended a peak, so it is not offered to older scans. When several new
        /// centroids pick the same older centroid, only the one nearest in m/z may extend that
        /// peak. Centroids left unlinked start new peaks.
        /// </summary>
        private void UpdatePeaks(int minInd)
        {
            // match topmost centroid scan to all lower scans
            RealTimeCentroidList topmost = cache[index - minInd];
            bool[] cont = new bool[topmost.Count];
            // Going from newest to oldest lets a peak missing in the previous scan still be
            // continued from the one before it.
            for (int curInd = index - 1; curInd >= minInd; curInd--)
            {
                // find matches: peak index -> centroid index
                Dictionary<int, List<int>> matchDict = new Dictionary<int, List<int>>();
                RealTimeCentroidList current = cache[curInd - minInd];
                for (int tcInd = 0; tcInd < topmost.Count; tcInd++)
                {
                    // Skip centroids already attached to a peak from a newer scan.
                    if (cont[tcInd])
                    {
                        continue;
                    }
                    double tcMz = topmost.MzCentroid[tcInd];
                    int ind = current.GetClosestIndex(tcMz);
                    // The -1 check has to come before MzCentroid is read, because a -1 result
                    // would index before the start of MzCentroid.
                    if (ind == -1)
                    {
                        continue;
                    }
                    double cMz = current.MzCentroid[ind];
                    // MassMatch compares the pair against a 7 ppm window around their mean.
                    if (!MassMatch(tcMz, cMz, massMatchPpm))
                    {
                        continue;
                    }
                    if (!matchDict.ContainsKey(ind))
                    {
                        matchDict.Add(ind, new List<int>());
                    }
                    matchDict[ind].Add(tcInd);
                }
                foreach (KeyValuePair<int, List<int>> kvp in matchDict)
                {
                    // Example: new centroids at 500.0010 and 500.0028 both pick older centroid
                    // 500.0020; distances 0.0010 and 0.0008 make the second one extend the peak.
                    // On a tie the earlier one wins, since only a strictly smaller distance
                    // replaces it.
                    if (kvp.Value.Count > 1)
                    {
                        var tcInds = kvp.Value;
                        double minDist = Double.MaxValue;
                        int closest = -1;
                        for (int j = 0; j < tcInds.Count; j++)
                        {
                            double dist = Math.Abs(topmost.MzCentroid[tcInds[j]] - 
                                current.MzCentroid[kvp.Key]);
                            if (dist < minDist)
                            {
                                minDist = dist;
                                closest = j;
                            }
                        }
                        if (!cont[tcInds[closest]])
                        {
                            RealTimePeak p1 = current.Peaks[kvp.Key];
                            // Grow can refuse; the centroid then stays free for an older scan or
                            // for a new peak below.
                            bool success = p1.Grow(index, tcInds[closest], topmost);
                            if (success)
                            {
                                cont[tcInds[closest]] = true;
                            }
                        }
                    }
                    else
                    {
                        if (!cont[kvp.Value[0]])
                        {
                            RealTimePeak p1 = current.Peaks[kvp.Key];
                            bool success = p1.Grow(index, kvp.Value[0], topmost);
                            if (success)
                            {
                                cont[kvp.Value[0]] = true;
                            }
                        }
                    }
                }
            }
            // Each centroid still unlinked after all older scans seeds a new peak through Grow.
            for (int tcInd = 0; tcInd < topmost.Count; tcInd++)
            {
                if (!cont[tcInd])
                {
                    RealTimePeak nPeak = new RealTimePeak();
                    nPeak.Grow(index, tcInd, topmost);
                }
            }
        }

        /// <summary>
        /// Relative difference of m1 and m2 in ppm of their mean, compared inclusively. Example:
        /// 500 and 500.0035 differ by 0.0035 and their mean is 500.00175, giving 7.0 ppm, which
        /// matches at ppm 7.
        /// </summary>
        public static bool MassMatch(double m1, double m2, double ppm)
        {
            double m = 2 * Math.Abs(m1 - m2) / (m1 + m2) * 1e6;
            return m <= ppm;
        }

        /// <summary>
        /// Collects the peaks to cluster in this scan: every peak in the cached centroid lists with
        /// Count above 1. It adds each peak of the previous peaks array that shares an isotope
        /// cluster or SILAC label index with one of them, so those groups keep members that are no
        /// longer in the cache. The HashSet removes peaks reached both ways.
        /// </summary>
        private RealTimePeak[] CurrentPeaks
        {
            get
            {
                if (cache == null)
                {
                    return new RealTimePeak[0];
                }
                HashSet<int> icIndices = new HashSet<int>();
                HashSet<int> silCIndices = new HashSet<int>();
                HashSet<RealTimePeak> allPeaks = new HashSet<RealTimePeak>();
                foreach (RealTimeCentroidList cl in cache)
                {
                    foreach (RealTimePeak p in cl.Peaks)
                    {
                        // Peaks with a Count of 1 or less are left out.
                        if (p != null && p.Count > 1)
                        {
                            allPeaks.Add(p);
                            if (p.IsotopeClusterIndex >= 0)
                            {
                                icIndices.Add(p.IsotopeClusterIndex);
                            }
                            if (p.LabelIndex >= 0)
                            {
                                silCIndices.Add(p.LabelIndex);
                            }
                        }
                    }
                }
                // IsotopeClusterIndex and LabelIndex of -1 never match here, since only
                // non-negative values were added to the sets.
                foreach (RealTimePeak p in peaks)
                {
                    if (icIndices.Contains(p.IsotopeClusterIndex) 
                        || silCIndices.Contains(p.LabelIndex))
                    {
                        allPeaks.Add(p);
                    }
                }
                return ArrayUtils.ToArray(allPeaks);
            }
        }

        public bool DynamicTimeWindow
        {
            get { return dynamicTimeWindow; }
            set { dynamicTimeWindow = value; }
        }

        /// <summary>
        /// Largest value of intensities over the cluster's members, or 0 when all are non-positive
        /// or the cluster is empty.
        /// </summary>
        public double GetIsotopeClusterIntensity(RealTimeIsotopeCluster ic, double[] intensities)
        {
            double max = 0;
            int[] members = ic.Members;
            foreach (int m in members)
            {
                double i = intensities[m];
                if (i > max)
                {
                    max = i;
                }
            }
            return max;
        }

        /// <summary>
        /// Rebuilds silacClusters from the current isotope clusters according to multiplicity, then
        /// rewrites the label links with CalcSilacProperties. In each of the three branches, only
        /// clusters whose fit to the theoretical isotope pattern reaches correlationThreshold are
        /// kept.
        /// </summary>
        private void FindSilacPartners()
        {
            switch (multiplicity)
            {
                // Multiplicity 1: no partners are searched; each isotope cluster becomes its own
                // one-state cluster scored by its averagine fit.
                case 1:
                    List<RealTimeSilacCluster> tmp2 = new List<RealTimeSilacCluster>();
                    for (int i = 0; i < isotopeClusters.Length; i++)
                    {
                        var cl = new RealTimeSilacCluster(i);
                        double[] massErrors;
                        double[][] pattern = GetIsotopePattern(isotopeClusters[cl.IsotopeClusterindex1], out massErrors, mz, mzErr, intens);
                        double[] intensities = pattern[1];
                        double monoIso = pattern[0][0];
                        double[][] averagine = MolUtil.GetAverageIsotopePattern(monoIso, true);
                        double cos;
                        // The cosine of the best averagine fit and its position become the
                        // cluster's TheorIsotopeCorr and IsotopePatternStart1.
                        int pos = NumUtils.Fit(averagine[1], intensities, out cos);
                        cl.TheorIsotopeCorr = cos;
                        cl.IsotopePatternStart1 = pos;
                        tmp2.Add(cl);
                    }
                    silacClusters = tmp2.ToArray();
                    silacClusters = ExtractIsotopeCorrelation(silacClusters, correlationThreshold);
                    allAas = new AminoAcid[0];
                    break;
                // Multiplicity 2: pairs are built between an unlabelled state and the state given
                // by labels1, searched charge by charge.
                case 2:
                    List<RealTimeSilacCluster> tmp3 = new List<RealTimeSilacCluster>();
                    int numCharges = maxCharge - minCharge + 1;
                    LabelPair[][] charge2SilacRelations = new LabelPair[numCharges][];
                    allAas = MolUtil.CalcAllAas(new[] { labels1 });
                    char[] allSingleLetters = AminoAcids.GetSingleLetters(allAas);
                    LabelCombinations labelCombinations = new LabelCombinations(new LabelModification[0], GroupParams.GetLmods(labels1), maxLabeledAa, allSingleLetters);
                    for (int i = 0; i < numCharges; i++)
                    {
                        // The pairs of each charge pass through LabelAssembly.MakeConsistent
                        // before clusters are built from them.
                        charge2SilacRelations[i] = FindPairs(minCharge + i, labelCombinations);
                        charge2SilacRelations[i] = LabelAssembly.MakeConsistent(charge2SilacRelations[i]);
                        for (int j = 0; j < charge2SilacRelations[i].Length; j++)
                        {
                            var rel = charge2SilacRelations[i][j];
                            var pair = new RealTimeSilacCluster(rel);
                            double[] massErrors;
                            double[][] pattern1 = GetIsotopePattern(isotopeClusters[pair.IsotopeClusterindex1], out massErrors, mz, mzErr, intens);
                            double[][] pattern2 = GetIsotopePattern(isotopeClusters[pair.IsotopeClusterindex2], out massErrors, mz, mzErr, intens);
                            // Each pattern is convolved with the other side's label difference
                            // (CalcDiff2 for the first, CalcDiff1 for the second), as IsSilacPair
                            // does with the partition distributions. The two results are summed,
                            // aligned by the offsets SumWeights returns.
                            Molecule diff = labelCombinations.CalcDiff2(pair.AaCounts);
                            Molecule diff2 = labelCombinations.CalcDiff1(pair.AaCounts);
                            double[][] diffDist = diff.GetIsotopeDistribution(0.2);
                            double[][] diffDist2 = diff2.GetIsotopeDistribution(0.2);
                            double monoIso = pattern1[0][0];
                            double[][] convolutionPattern1 = Molecule.Convolute(pattern1, diffDist, 0.2, 1);
                            double[][] convolutionPattern2 = Molecule.Convolute(pattern2, diffDist2, 0.2, 1);
                            int[] offsets;
                            double[] sum = LabelAssembly.SumWeights(
                                new[] {convolutionPattern1, convolutionPattern2}, out offsets);
                            // The averagine pattern at the first state's monoisotopic mass is
                            // convolved with the same difference as the first state, so it is
                            // comparable with the summed pattern.
                            double[][] averagine = MolUtil.GetAverageIsotopePattern(monoIso, true);
                            averagine = Molecule.Convolute(averagine, diffDist, 0.2, 0.000001);
                            double cos;
                            int pos = NumUtils.Fit(averagine[1], sum, out cos);
                            pair.TheorIsotopeCorr = cos;
                            // The fitted position is shifted by each state's offset in the sum to
                            // give that state's isotope pattern start.
                            pair.IsotopePatternStart1 = pos + offsets[0];
                            pair.IsotopePatternStart2 = pos + offsets[1];
                            tmp3.Add(pair);
                        }
                    }
                    silacClusters = tmp3.ToArray();
                    silacClusters = ExtractIsotopeCorrelation(silacClusters, correlationThreshold);
                    break;
                // Triplets compute their properties and apply the correlation filter inside
                // FindSilacTriplets.
                case 3:
                    FindSilacTriplets();
                    break;
            }
            // Runs after every branch so that LabelIndex and SilacClusterIndex point into the new
            // silacClusters.
            CalcSilacProperties();
        }

        /// <summary>
        /// Keeps clusters whose TheorIsotopeCorr is at least threshold; NaN fails the comparison
        /// and is dropped.
        /// </summary>
        private static RealTimeSilacCluster[] ExtractIsotopeCorrelation(
            IEnumerable<RealTimeSilacCluster> clusters, double threshold)
        {
            List<RealTimeSilacCluster> res = new List<RealTimeSilacCluster>();
            foreach (RealTimeSilacCluster c in clusters)
            {
                if (c.TheorIsotopeCorr >= threshold)
                {
                    res.Add(c);
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Builds SILAC triplets per charge from three sets of pairs: unlabelled vs labels1,
        /// unlabelled vs labels2, and labels1 vs labels2. FindFullTriangles and then
        /// FindTwoSidedTriangles build triangles from them. Both calls share twins and take the
        /// pair arrays by ref, so the second sees what the first left. Each row of a triangle
        /// result constructs one cluster, which is then scored and filtered.
        /// </summary>
        private void FindSilacTriplets()
        {
            int numCharges = maxCharge - minCharge + 1;
            allAas = MolUtil.CalcAllAas(new[] { labels1, labels2 });
            char[] allSingleLetters = AminoAcids.GetSingleLetters(allAas);
            // The light state is unlabelled; labels1 and labels2 are the two labelled states.
            LabelModification[] lmods1 = GroupParams.GetLmods(labels1);
            LabelModification[] lmods2 = GroupParams.GetLmods(labels2);
            LabelCombinations labelCombinations01 = new LabelCombinations(new LabelModification[0], lmods1, maxLabeledAa, allSingleLetters);
            LabelCombinations labelCombinations02 = new LabelCombinations(new LabelModification[0], lmods2, maxLabeledAa, allSingleLetters);
            LabelCombinations labelCombinations12 = new LabelCombinations(lmods1, lmods2, maxLabeledAa, allSingleLetters);
            List<RealTimeSilacCluster> list = new List<RealTimeSilacCluster>();
            for (int i = 0; i < numCharges; i++)
            {
                var twins = new HashSet<int>();
                LabelPair[] charge2SilacRelations01 = FindPairs(minCharge + i, labelCombinations01);
                LabelPair[] charge2SilacRelations02 = FindPairs(minCharge + i, labelCombinations02);
                LabelPair[] charge2SilacRelations12 = FindPairs(minCharge + i, labelCombinations12);
                var triangles1 = LabelAssembly.FindFullTriangles(
                    ref charge2SilacRelations01, ref charge2SilacRelations02, ref charge2SilacRelations12, twins);
                for (int j = 0; j < triangles1.GetLength(0); j++)
                {
                    list.Add(new RealTimeSilacCluster(
                        triangles1[j, 0], triangles1[j, 1], triangles1[j, 2]));
                }
                var triangles2 = LabelAssembly.FindTwoSidedTriangles(
                    ref charge2SilacRelations01, ref charge2SilacRelations02, ref charge2SilacRelations12, twins);
                for (int j = 0; j < triangles2.GetLength(0); j++)
                {
                    list.Add(new RealTimeSilacCluster(
                        triangles2[j, 0], triangles2[j, 1], triangles2[j, 2]));
                }
            }
            silacClusters = list.ToArray();
            foreach (RealTimeSilacCluster silCl in silacClusters)
            {
                CalcSilacClusterProperties(silCl, labelCombinations01, labelCombinations02);
            }
            silacClusters = ExtractIsotopeCorrelation(silacClusters, correlationThreshold);
        }
        /// <summary>
        /// Scores a cluster of up to three states against averagine. It derives per-state
        /// composition differences relative to an element-wise maximum (diff6) from the two label
        /// combination sets. These are diff8 for the first state, diff9 for the second and diff11
        /// for the third. Each present state's pattern is convolved with its own difference and the
        /// results are summed with alignment offsets. The sum is fitted against averagine convolved
        /// with dist1, and states with index -1 contribute null. The fit position plus each offset
        /// gives the three pattern starts, and the cosine gives TheorIsotopeCorr.
        /// </summary>
        public void CalcSilacClusterProperties(RealTimeSilacCluster c, LabelCombinations labelCombinations01, 
            LabelCombinations labelCombinations02)
        {
            double[] dummy;
            Molecule diff1 = labelCombinations01.CalcDiff1(c.AaCounts);
            Molecule diff2 = labelCombinations01.CalcDiff2(c.AaCounts);
            Molecule diff3 = labelCombinations02.CalcDiff1(c.AaCounts);
            Molecule diff4 = labelCombinations02.CalcDiff2(c.AaCounts);
            Molecule diff5 = Molecule.Max(diff1, diff3);
            var difs1 = Molecule.GetDifferences(diff5, diff1).Item1;
            var difs2 = Molecule.GetDifferences(diff5, diff3).Item1;
            Molecule diff8 = diff5;
            Molecule diff11 = Molecule.Sum(diff4, difs2);
            Molecule diff9 = Molecule.Sum(diff2, difs1);
            Molecule diff6 = Molecule.Max(Molecule.Max(diff8, diff9), diff11);
            diff8 = Molecule.GetDifferences(diff6, diff8).Item1;
            diff9 = Molecule.GetDifferences(diff6, diff9).Item1;
            diff11 = Molecule.GetDifferences(diff6, diff11).Item1;
            double[][] pattern1 = null;
            double[][] pattern2 = null;
            double[][] pattern3 = null;
            if (c.IsotopeClusterindex1 >= 0)
            {
                pattern1 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex1], out dummy, mz, mzErr, intens);
            }
            if (c.IsotopeClusterindex2 >= 0)
            {
                pattern2 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex2], out dummy, mz, mzErr, intens);
            }
            if (c.IsotopeClusterindex3 >= 0)
            {
                pattern3 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex3], out dummy, mz, mzErr, intens);
            }
            double[][] dist1 = diff8.GetIsotopeDistribution(0.2);
            double[][] dist2 = diff9.GetIsotopeDistribution(0.2);
            double[][] dist3 = diff11.GetIsotopeDistribution(0.2);
            double[][] convolutionPattern1 = null;
            double[][] convolutionPattern2 = null;
            double[][] convolutionPattern3 = null;
            if (pattern1 != null)
            {
                convolutionPattern1 = Molecule.Convolute(pattern1, dist1, 0.2, 1);
            }
            if (pattern2 != null)
            {
                convolutionPattern2 = Molecule.Convolute(pattern2, dist2, 0.2, 1);
            }
            if (pattern3 != null)
            {
                convolutionPattern3 = Molecule.Convolute(pattern3, dist3, 0.2, 1);
            }
            int[] offsets;
            double[] sum = LabelAssembly.SumWeights(
                new[] { convolutionPattern1, convolutionPattern2, convolutionPattern3 }, out offsets);

            // The monoisotopic mass comes from the first state that has a pattern; with none, mono
            // stays NaN.
            double mono = Double.NaN;
            if (pattern1 != null)
            {
                mono = pattern1[0][0];
            } else if (pattern2 != null)
            {
                mono = pattern2[0][0];
            } else if (pattern3 != null)
            {
                mono = pattern3[0][0];
            }
            double[][] averagine = MolUtil.GetAverageIsotopePattern(mono, true);
            averagine = Molecule.Convolute(averagine, dist1, 0.2, 0.000001);
            double cos;
            int pos1 = NumUtils.Fit(averagine[1], sum, out cos);
            c.IsotopePatternStart1 = pos1 + offsets[0];
            c.IsotopePatternStart2 = pos1 + offsets[1];
            c.IsotopePatternStart3 = pos1 + offsets[2];
            c.TheorIsotopeCorr = cos;
        }

        /// <summary>
        /// Resets every peak's LabelIndex and every isotope cluster's SilacClusterIndex to -1, then
        /// stamps SILAC cluster i on its isotope clusters and their member peaks. An isotope
        /// cluster that appears in several SILAC clusters keeps the index of the last one.
        /// </summary>
        public void CalcSilacProperties()
        {
            foreach (RealTimePeak peak in peaks)
            {
                peak.LabelIndex = -1;
            }
            foreach (RealTimeIsotopeCluster isoCluster in isotopeClusters)
            {
                isoCluster.SilacClusterIndex = -1;
            }
            for (int i = 0; i < silacClusters.Length; i++)
            {
                RealTimeSilacCluster silCl = silacClusters[i];
                int isotopeClusterIndex1 = silCl.IsotopeClusterindex1;
                if (isotopeClusterIndex1 != -1)
                {
                    isotopeClusters[isotopeClusterIndex1].SilacClusterIndex = i;
                    foreach (int m in isotopeClusters[isotopeClusterIndex1].Members)
                    {
                        peaks[m].LabelIndex = i;
                    }
                }
                int isotopeClusterIndex2 = silCl.IsotopeClusterindex2;
                if (isotopeClusterIndex2 != -1)
                {
                    isotopeClusters[isotopeClusterIndex2].SilacClusterIndex = i;
                    foreach (int m in isotopeClusters[isotopeClusterIndex2].Members)
                    {
                        peaks[m].LabelIndex = i;
                    }
                }
                int isotopeClusterIndex3 = silCl.IsotopeClusterindex3;
                if (isotopeClusterIndex3 != -1)
                {
                    isotopeClusters[isotopeClusterIndex3].SilacClusterIndex = i;
                    foreach (int m in isotopeClusters[isotopeClusterIndex3].Members)
                    {
                        peaks[m].LabelIndex = i;
                    }
                }
            }
        }

        public RealTimePeak GetPeak(int peakIndex)
        {
            return peaks[peakIndex];
        }

        public RealTimeIsotopeCluster GetIsotopeCluster(int isotopeIndex)
        {
            return isotopeClusters[isotopeIndex];
        }

        /// <summary>
        /// Finds label pairs among the isotope clusters of one charge. Every ordered pair (i, j)
        /// with i ≠ j is tested, so both directions are checked. The filters run cheapest first:
        /// m/z bounding boxes within range, then summed elution profiles correlating at
        /// silacTimeCorrelationThreshold or more, then IsSilacPair. The correlation step also
        /// yields delta, the scan shift between the two profiles, which IsSilacPair and the
        /// LabelPair receive.
        /// </summary>
        private LabelPair[] FindPairs(int charge, LabelCombinations labelCombinations)
        {
            //find all pairs of isotope clusters that fit the label patterns
            int[] idsToInvestigate = isotopeClusterIdsByCharge[charge - minCharge];

            //for all isotope clusters compute the isotope distribution
            double[][][] isotopeDistributions = new double[idsToInvestigate.Length][][];
            double[][] massErrors = new double[idsToInvestigate.Length][];
            for (int i = 0; i < idsToInvestigate.Length; i++)
            {
                isotopeDistributions[i] = GetIsotopePattern(isotopeClusters[idsToInvestigate[i]], out massErrors[i], mz, mzErr, intens);
            }

            double[][] limits = new double[idsToInvestigate.Length][];
            for (int i = 0; i < idsToInvestigate.Length; i++)
            {
                limits[i] = GetBoundingBox(isotopeClusters[idsToInvestigate[i]]);
            }

            double[][] isoClusProfiles = new double[idsToInvestigate.Length][];
            int[] profileMinInds = new int[idsToInvestigate.Length];

            //compute the intensity profiles of the isotope clusters over the scans
            for (int i = 0; i < idsToInvestigate.Length; i++)
            {
                RealTimeIsotopeCluster icl = isotopeClusters[idsToInvestigate[i]];
                isoClusProfiles[i] = CalcIsotopeClusterProfile(icl, out profileMinInds[i]);
            }
            // range is the largest label mass difference plus 1, turned into m/z by dividing by
            // the charge; boxes farther apart than this cannot form a pair.
            double range = (labelCombinations.MaxMassDiff + 1)/charge;

            List<LabelPair> res = new List<LabelPair>();
            for (int i = 0; i < idsToInvestigate.Length; i++)
            {
                double lowerLimit1 = limits[i][0];
                double upperLimit1 = limits[i][1];
                for (int j = 0; j < idsToInvestigate.Length; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    double lowerLimit2 = limits[j][0];
                    double upperLimit2 = limits[j][1];

                    if (lowerLimit1 > upperLimit2 + range)
                    {
                        continue;
                    }
                    if (lowerLimit2 > upperLimit1 + range)
                    {
                        continue;
                    }

                    int delta;
                    // Passing each profile's start index lets profiles that begin on different
                    // scans be aligned; delta returns the shift.
                    double corr = LabelAssembly.Correlate(isoClusProfiles[i], profileMinInds[i], isoClusProfiles[j], profileMinInds[j], 1, out delta);
                    if (corr < silacTimeCorrelationThreshold)
                    {
                        continue;
                    }

                    int[] counts;
                    double ratio, cos;
                    if (IsSilacPair(idsToInvestigate[i], idsToInvestigate[j], 
                        isotopeDistributions[i], massErrors[i], isotopeDistributions[j], massErrors[j],
                        labelCombinations, delta, out counts, out cos, out ratio))
                    {
                        res.Add(new LabelPair(idsToInvestigate[i], idsToInvestigate[j], counts, cos, corr, ratio, delta));
                    }
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Sums the member peaks' intensities per scan over the union of their scan ranges, with
        /// each member's gaps filled by LabelAssembly.Interpolate, and pads one zero slot at each
        /// end. minIndex is returned one below the first scan, so profile[k] is scan minIndex + k.
        /// Example: members over scans 10-12 and 11-14 give a first scan of 10, maxIndex 14 and a
        /// length 7 profile. Scan 10 lands in slot 1, and minIndex 9 is returned.
        /// </summary>
        private double[] CalcIsotopeClusterProfile(RealTimeIsotopeCluster cl, out int minIndex)
        {
            int[] members = cl.Members;
            int count = members.Length;
            RealTimePeak[] integrationResults = new RealTimePeak[count];
            
            for (int j = 0; j < count; j++)
            {
                integrationResults[j] = peaks[members[j]];
            }
            int[][] inds = new int[count][];
            int[] mins = new int[count];
            int[] maxs = new int[count];
            for (int j = 0; j < count; j++)
            {
                inds[j] = integrationResults[j].GetScanIndices();
                mins[j] = inds[j][0];
                maxs[j] = inds[j][inds[j].Length - 1];
            }
            //compute the range of the intensity profile
            minIndex = ArrayUtils.Min(mins);
            int maxIndex = ArrayUtils.Max(maxs);
            //initialize the profile vector
            int len = maxIndex - minIndex + 1;
            double[] profile = new double[len + 2];
            //fill in the profile
            for (int j = 0; j < count; j++)
            {
                int[] indices = inds[j];
                double[] intensities = new double[indices.Length];
                for (int i = 0; i < intensities.Length; i++)
                {
                    intensities[i] = integrationResults[j].GetIntensity(i);
                }
                // Interpolate can replace both arrays, so they are passed by ref and only read
                // afterwards.
                LabelAssembly.Interpolate(ref indices, ref intensities);
                for (int i = 0; i < indices.Length; i++)
                {
                    // The +1 leaves slot 0 as the leading zero pad.
                    profile[indices[i] - minIndex + 1] += intensities[i];
                }
            }
            // Moving minIndex down by one keeps profile[k] equal to scan minIndex + k despite the
            // pad.
            minIndex = minIndex - 1;
            return profile;
        }

        /// <summary>
        /// First and last member m/z; members are sorted by m/z, so these are the cluster's bounds.
        /// </summary>
        private double[] GetBoundingBox(RealTimeIsotopeCluster c)
        {
            int[] members = c.Members;
            double start = mz[members[0]];
            double end = mz[members[members.Length - 1]];
            return new[] { start, end };
        }

        /// <summary>
        /// Tries each label partition for the pair. pattern1 is convolved with the partition's
        /// second distribution and pattern2 with its first, so the two results can be compared. A
        /// partition qualifies if the results match within 1 ppm and the elution-weighted
        /// correlation at the given scan offset is at least 0.5; the highest correlation wins. For
        /// the winner it returns the counts, the ratio from CalcRatio and the recomputed
        /// correlation. With no winner, counts is null, the other outputs are NaN, and it returns
        /// false.
        /// </summary>
        private bool IsSilacPair(int isoId1, int isoId2, double[][] pattern1, double[] errors1, 
            double[][] pattern2, double[] errors2, 
            LabelCombinations labelCombinations, int offset, 
            out int[] counts, out double isotopeCorrelation, out double ratio)
        {
            double temp = double.MinValue;
            int ind = -1;
            double[] lightMasses = null, lightIntensities = null, heavyMasses = null, heavyIntensities = null;
            for (int i = 0; i < labelCombinations.PartitionCount; i++)
            {
                double[][] coef1 = labelCombinations.GetIsotopeDistribution1(i);
                double[][] coef2 = labelCombinations.GetIsotopeDistribution2(i);
                double[] massesLight, intensitiesLight;
                Molecule.ConvoluteWithoutErrors(
                    pattern1[0], pattern1[1], coef2[0], coef2[1], 1, 1, out massesLight, out intensitiesLight);
                double[] massesIntense, intensitiesIntense;
                Molecule.ConvoluteWithoutErrors(
                    pattern2[0], pattern2[1], coef1[0], coef1[1], 1, 1, out massesIntense, out intensitiesIntense);

                // IsotopePatternsMatch writes isotopeCorrelation on every call; the final value is
                // set after the loop.
                if (LabelAssembly.IsotopePatternsMatch(massesLight, intensitiesLight, massesIntense, intensitiesIntense, 0.5,
                    out isotopeCorrelation, new Tolerance(ppmTol, default(Unit))))
                {
                    // Offsets 0 and offset shift the second cluster's scans against the first's.
                    double dotProd = Correlate(new[] { isoId1, isoId2 }, new[] { coef2, coef1 }, new[] { 0, offset });
                    if (dotProd >= 0.5 && dotProd > temp)
                    {
                        temp = dotProd;
                        ind = i;
                        lightMasses = massesLight;
                        lightIntensities = intensitiesLight;
                        heavyMasses = massesIntense;
                        heavyIntensities = intensitiesIntense;
                    }
                }
            }
            if (ind != -1)
            {
                double[][] pat1 = labelCombinations.GetIsotopeDistribution1(ind);
                double[][] pat2 = labelCombinations.GetIsotopeDistribution2(ind);
                counts = labelCombinations.GetPartition(ind);
                ratio = LabelAssembly.CalcRatio(lightMasses, lightIntensities, heavyMasses, heavyIntensities);
                isotopeCorrelation = Correlate(new[] { isoId1, isoId2 }, new[] { pat2, pat1 }, new[] { 0, offset });
                return true;
            }
            counts = null;
            isotopeCorrelation = Double.NaN;
            ratio = Double.NaN;
            return false;
        }

        /// <summary>
        /// Correlation of the first two vectors that Vectorize builds from the given clusters,
        /// convolution distributions and scan offsets.
        /// </summary>
        private double Correlate(int[] isoInd, double[][][] diffDistr, int[] offsets)
        {
            var vecs = Vectorize(isoInd, diffDistr, offsets);
            return LabelAssembly.Correlate(vecs[0], vecs[1]);
        }

        private Dictionary<Tuple<int, int>, double>[] Vectorize(int[] isoInd, double[][][] diffDistr, int[] offsets)
        {
            RealTimeIsotopeCluster[] ics = new RealTimeIsotopeCluster[isoInd.Length];
            for (int i = 0; i < ics.Length; i++)
            {
                if (isoInd[i] != -1)
                {
                    ics[i] = isotopeClusters[isoInd[i]];
                }
            }
            return Vectorize(ics, diffDistr, offsets);
        }

        /// <summary>
        /// Converts each cluster's members to neutral masses, intensity profiles and scan indices
        /// for RatioCalculation.Vectorize. A null cluster, from index -1, leaves null slots. The
        /// charge passed on is that of the last non-null cluster, or -1 if all are null.
        /// </summary>
        private Dictionary<Tuple<int, int>, double>[] Vectorize(RealTimeIsotopeCluster[] ics, double[][][] diffDistr, int[] offsets)
        {
            int len = diffDistr.Length;
            double[][] peakMass = new double[len][];
            double[][][] peakIntens = new double[len][][];
            int[][][] peakInds = new int[len][][];
            int charge = -1;
            for (int i = 0; i < len; i++)
            {
                var ic = ics[i];
                if (ic == null)
                {
                    continue;
                }
                int[] members = ic.Members;
                charge = ic.Charge;
                peakMass[i] = new double[members.Length];
                peakIntens[i] = new double[members.Length][];
                peakInds[i] = new int[members.Length][];
                for (int j = 0; j < members.Length; j++)
                {
                    peakMass[i][j] = charge * (mz[members[j]] - Molecule.massProton);
                    RealTimePeak peak = peaks[members[j]];
                    peakIntens[i][j] = peak.GetIntensities();
                    peakInds[i][j] = peak.GetScanIndices();
                }
            }
            return RatioCalculation.Vectorize(peakMass, peakIntens, peakInds, charge, diffDistr, offsets);
        }

        /// <summary>
        /// Regroups the current peaks into isotope clusters. peaks is rebuilt from the cache and
        /// sorted by centre m/z, and mz, mzErr and intens are filled parallel to it. Candidate
        /// groups from CalcClusterIndices are split repeatedly until ImproveIsotopeClusterIndices
        /// reports no change. Then each peak's IsotopeClusterIndex is set (-1 when unclustered),
        /// and clusters are built with members ordered by m/z. Last, the clusters are fitted to
        /// averagine and grouped by charge.
        /// </summary>
        private void DetectIsotopeClusters()
        {
            resultClusters = new List<int[]>();
            resultClusterCharges = new List<byte>();
            peaks = CurrentPeaks;
            mz = new double[peaks.Length];
            for (int i = 0; i < peaks.Length; i++) {
                mz[i] = peaks[i].CenterMass;
            }
            // Sorting by m/z is needed by CalcClusterIndices, which searches mz with CeilIndex and
            // only looks at lower neighbours.
            int[] ord = mz.Order();
            mz = mz.SubArray(ord);
            peaks = peaks.SubArray(ord);
            mzErr = new double[peaks.Length];
            intens = new double[peaks.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                mzErr[i] = peaks[i].MzError;
                intens[i] = peaks[i].Intensity;
            }
            int[][] clusterInd = CalcClusterIndices();
            byte[] clusterCharges = new byte[clusterInd.Length];
            bool repeat;
            // Every group starts with charge 0, so the first pass sends all of them through
            // SplitIsotopeCluster.
            do
            {
                clusterInd = ImproveIsotopeClusterIndices(clusterInd, ref clusterCharges, out repeat);
            } while (repeat);
            resultClusters = null;
            resultClusterCharges = null;
            //at this point the isotope clusters can be considered as complete
            int[] indices = new int[peaks.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                indices[i] = -1;
            }
            for (int i = 0; i < clusterInd.Length; i++)
            {
                int icLen = clusterInd[i].Length;
                for (int j = 0; j < icLen; j++)
                {
                    indices[clusterInd[i][j]] = i;
                }
            }
            for (int i = 0; i < peaks.Length; i++)
            {
                var p = peaks[i];
                p.IsotopeClusterIndex = indices[i];
            }
            isotopeClusters = new RealTimeIsotopeCluster[clusterInd.Length];
            for (int i = 0; i < clusterInd.Length; i++)
            {
                int cchrg = clusterCharges[i];
                int[] mem = clusterInd[i];
                //sort the members by mass
                double[] m = new double[mem.Length];
                for (int j = 0; j < mem.Length; j++) {
                    m[j] = mz[mem[j]];
                }
                int[] o = m.Order();
                mem = mem.SubArray(o);
                isotopeClusters[i] = new RealTimeIsotopeCluster(mem, cchrg);
            }
            // Must run after the clusters exist; MatchIsotope reads the IsotopePatternStart set
            // here and FindPairs the per-charge lists.
            FitIsotopeClusterDistribution();
            isotopeClusterIdsByCharge = SortIsotopeClusterIndicesByCharge();
        }

        /// <summary>
        /// Buckets cluster indices by charge in slot charge - minCharge; each cluster's charge is
        /// expected within minCharge..maxCharge, which ImproveIsotopeClusterIndices enforces for
        /// known charges.
        /// </summary>
        private int[][] SortIsotopeClusterIndicesByCharge()
        {
            var countCharges = maxCharge - minCharge + 1;
            List<int>[] allCharges = new List<int>[countCharges];
            for (int j = 0; j < countCharges; j++)
            {
                allCharges[j] = new List<int>();
            }
            for (int i = 0; i < isotopeClusters.Length; i++)
            {
                RealTimeIsotopeCluster ic = isotopeClusters[i];
                allCharges[ic.Charge - minCharge].Add(i);
            }
            int[][] res = new int[countCharges][];
            for (int j = 0; j < countCharges; j++)
            {
                res[j] = allCharges[j].ToArray();
            }
            return res;
        }

        /// <summary>
        /// Fits averagine at each cluster's first-member mass to its intensities. The cosine
        /// becomes IsotopeCorrelation, and the position becomes IsotopePatternStart, which
        /// MatchIsotope treats as the first member's isotope number.
        /// </summary>
        private void FitIsotopeClusterDistribution()
        {
            for (int i = 0; i < isotopeClusters.Length; i++)
            {
                RealTimeIsotopeCluster c = isotopeClusters[i];
                double[] massErrors;
                double[][] pattern = GetIsotopePattern(c, out massErrors, mz, mzErr, intens);
                double[] intensities = pattern[1];
                double monoIso = pattern[0][0];
                double[][] averagine = MolUtil.GetAverageIsotopePattern(monoIso, true);
                double temp;
                int pos = NumUtils.Fit(averagine[1], intensities, out temp);
                c.IsotopeCorrelation = temp;
                c.IsotopePatternStart = pos;
            }
        }

        /// <summary>
        /// Neutral mass and intensity of each member, plus m/z errors scaled by the charge.
        /// Example: m/z 500.5 at charge 2 gives 2 * (500.5 - 1.00728) = 998.985.
        /// </summary>
        private static double[][] GetIsotopePattern(RealTimeIsotopeCluster c, out double[] massErrors, 
            double[] mz, double[] mzErr, double[] intensities)
        {
            int[] members = c.Members;
            int charge = c.Charge;
            double[][] res = new double[2][];
            res[0] = new double[members.Length];
            res[1] = new double[members.Length];
            massErrors = new double[members.Length];
            for (int i = 0; i < members.Length; i++)
            {
                res[0][i] = (charge*(mz[members[i]] - Molecule.massProton));
                res[1][i] = intensities[members[i]];
                massErrors[i] = mzErr[members[i]]*charge;
            }
            return res;
        }

        /// <summary>
        /// Builds candidate isotope clusters as groups of linked peaks, with charges still unknown.
        /// Peaks with Count above 150 are excluded. Each peak is compared with lower-m/z peaks
        /// within 1.1 m/z. A pair is linked when the gap is at most one 13C spacing plus the
        /// combined error, fits an isotope spacing for an allowed charge, and the two elution
        /// profiles reach a cosine of correlationThreshold. Each group comes back sorted by m/z.
        /// </summary>
        private int[][] CalcClusterIndices()
        {
            var neighbours = new NeighbourList();
            for (int i = 0; i < peaks.Length; i++)
            {
                if (peaks[i].Count > 150)
                {
                    continue;
                }
                double m1 = mz[i];
                double e1 = mzErr[i];
                int f = ArrayUtils.CeilIndex(mz, m1 - 1.1);
                for (int j = f; j < i; j++)
                {
                    if (peaks[j].Count > 150)
                    {
                        continue;
                    }
                    double m2 = mz[j];
                    double e2 = mzErr[j];
                    double massDiff = Math.Abs(m2 - m1);
                    // Tolerance of five combined errors: errors 0.001 and 0.002 give 5 *
                    // sqrt(0.000005) ≈ 0.0112.
                    double massErr = 5*Math.Sqrt(e2*e2 + e1*e1);
                    if (massDiff > Molecule.c13C12Diff + massErr)
                    {
                        continue;
                    }
                    // FitsMassDifference receives the squared tolerance and the lower m/z of the
                    // pair.
                    if (!Deisotoping.FitsMassDifference(massDiff, massErr*massErr, minCharge, maxCharge, 
                        Math.Min(m2, m1), checkMassDeficit))
                    {
                        continue;
                    }
                    if (CalcCorrelation(peaks[j], peaks[i]) < correlationThreshold)
                    {
                        continue;
                    }
                    neighbours.Add(j, i);
                }
            }
            var result = new List<int[]>();
            for (int i = 0; i < peaks.Length; i++)
            {
                if (!neighbours.IsEmptyAt(i))
                {
                    var c = neighbours.GetClusterAt(i);
                    var sorted = SortByMass(c, mz);
                    result.Add(sorted);
                }
            }
            return result.ToArray();
        }

        private static int[] SortByMass(int[] c, double[] mz)
        {
            double[] masses = new double[c.Length];
            for (int i = 0; i < c.Length; i++)
            {
                masses[i] = mz[c[i]];
            }
            var ordered = ArrayUtils.Order(masses);
            return ArrayUtils.SubArray(c, ordered);
        } 

        /// <summary>
        /// Cosine of two peaks' intensity profiles over the union of their scans. Both are laid out
        /// with one zero pad at each end. Positions where neither has intensity are then removed,
        /// except the pads, so shared gaps do not count. Example: scans 10-12 and 11-13 give start
        /// 10, end 13 and arrays of length 6. The first peak fills slots 1-3, the second 2-4, and
        /// slots 0 and 5 stay as zero pads.
        /// </summary>
        private static double CalcCorrelation(RealTimePeak psI, RealTimePeak psJ)
        {
            int[] indI = psI.GetScanIndices();
            int[] indJ = psJ.GetScanIndices();
            int newStart, newEnd;
            newStart = Math.Min(indI[0], indJ[0]);
            newEnd = Math.Max(indI[indI.Length - 1], indJ[indJ.Length - 1]);
            int delta = newEnd - newStart + 1;
            double[] profI = new double[delta + 2];
            double[] intensI = psI.GetIntensities();
            for (int i = 0; i < indI.Length; i++)
            {
                profI[indI[i] - newStart + 1] = intensI[i];
            }
            double[] profJ = new double[delta + 2];
            double[] intensJ = psJ.GetIntensities();
            for (int i = 0; i < indJ.Length; i++)
            {
                profJ[indJ[i] - newStart + 1] = intensJ[i];
            }

            //exclude zero values
            int c1 = 0, n1 = profI.Length;
            var nz1 = new int[n1];
            for (int i = 0; i < n1; i++)
            {
                // Positions 0 and n1 - 1 are the zero pads and are always kept.
                if ((profI[i] > 0) || (profJ[i] > 0) || i == 0 || i == n1 - 1)
                {
                    nz1[c1++] = i;
                }
            }
            nz1 = ArrayUtils.SubArray(nz1, c1);
            profI = ArrayUtils.SubArray(profI, nz1);
            profJ = ArrayUtils.SubArray(profJ, nz1);
            return ArrayUtils.Cosine(profI, profJ);
        }

        /// <summary>
        /// Splits off the largest consistent isotope pattern of a cluster, and throws for fewer
        /// than two members. Above 100 members the first half by position is split off with charge
        /// 0. Otherwise pairwise elution correlations feed Deisotoping.GetMatches for each charge
        /// and start peak, and the largest match set wins. Returns [matched, rest], or just [m]
        /// when all members match, with resultCharge the winning charge. With no match at all the
        /// first part is empty and the charge is 0.
        /// </summary>
        private int[][] SplitIsotopeCluster(int[] m, out int resultCharge)
        {
            int count = m.Length;
            if (count < 2)
            {
                throw new Exception("Cannot split cluster of length " + count + ".");
            }
            int[] maxEl1 = new int[0];
            if (count > 100)
            {
                resultCharge = 0;
                maxEl1 = new int[count/2];
                for (int i = 0; i < maxEl1.Length; i++)
                {
                    maxEl1[i] = i;
                }
            }
            else
            {
                double[][] cor = new double[count][];
                RealTimePeak[] iars = new RealTimePeak[count];
                for (int i = 0; i < count; i++)
                {
                    iars[i] = peaks[m[i]];
                }
                // cor is lower-triangular: cor[i][j] exists only for j < i.
                for (int i = 0; i < count; i++)
                {
                    cor[i] = new double[i];
                    for (int j = 0; j < i; j++)
                    {
                        cor[i][j] = CalcCorrelation(iars[i], iars[j]);
                    }
                }
                double[] mz1 = mz.SubArray(m);
                double[] mzErr1 = mzErr.SubArray(m);
                double[] inte1 = intens.SubArray(m);
                int maxCharge1 = 0;

                // Charges run from highest to lowest; only a strictly larger set replaces the
                // best, so a tie keeps the higher charge.
                for (int k = maxCharge; k >= minCharge; k--)
                {
                    for (int i = 0; i < count; i++)
                    {
                        int[] el2 = Deisotoping.GetMatches(k, i, 0.6, cor,
                            mz1, inte1, isotopeValleyFactor, ppmTol, true, MolUtil.isotopePatternDiff, checkMassDeficit);
                        if (el2.Length > maxEl1.Length)
                        {
                            maxEl1 = el2;
                            maxCharge1 = k;
                        }
                    }
                }
                resultCharge = maxCharge1;
                for (int i = 0; i < count; i++)
                {
                    cor[i] = null;
                }
            }
            // Duplicate positions are removed before the complement is taken.
            maxEl1 = maxEl1.UniqueValues();
            if (maxEl1.Length < count)
            {
                var maxEl1C = ArrayUtils.Complement(maxEl1, count);
                return new[] {ArrayUtils.SubArray(m, maxEl1), ArrayUtils.SubArray(m, maxEl1C)};
            }
            return new[] {m};
        }

        /// <summary>
        /// Runs one refinement pass over the groups. A group with a known charge inside
        /// minCharge..maxCharge is kept, and one outside that range is dropped. A group with charge
        /// 0 is split, and hasChanged is set whenever something is dropped for its charge or split.
        /// Example: a 6-peak group whose best match is 4 peaks at charge 2 becomes [4 peaks, charge
        /// 2] and [2 peaks, charge 0].
        /// </summary>
        private int[][] ImproveIsotopeClusterIndices(int[][] clusterInd, ref byte[] clusterCharges, out bool hasChanged)
        {
            hasChanged = false;
            resultClusters.Clear();
            resultClusterCharges.Clear();
            for (int i = 0; i < clusterInd.Length; i++)
            {
                byte knowCharge = clusterCharges[i];
                // A known charge here comes from a split in an earlier pass of the same detection.
                if (knowCharge > 0)
                {
                    if (knowCharge < minCharge || knowCharge > maxCharge)
                    {
                        hasChanged = true;
                    }
                    else
                    {
                        resultClusters.Add(clusterInd[i]);
                        resultClusterCharges.Add(knowCharge);
                    }
                }
                else
                {
                    int charge;
                    int[][] checkSplit = SplitIsotopeCluster(clusterInd[i], out charge);
                    if (checkSplit.Length > 1)
                    {
                        hasChanged = true;
                    }
                    for (int j = 0; j < checkSplit.Length; j++)
                    {
                        // Single-peak parts are dropped rather than kept as clusters.
                        if (checkSplit[j].Length == 1)
                        {
                            continue;
                        }
                        if (checkSplit[j].Length > 1)
                        {
                            resultClusters.Add(checkSplit[j]);
                            // Only the matched part (index 0) carries the found charge; the
                            // remainder is left at 0 to be split again on the next pass.
                            if (j == 0)
                            {
                                resultClusterCharges.Add((byte) charge);
                            }
                            else
                            {
                                resultClusterCharges.Add(0);
                            }
                        }
                        checkSplit[j] = null;
                    }
                }
                clusterInd[i] = null;
            }

            for (int i = 0; i < clusterInd.Length; i++)
            {
                clusterInd[i] = null;
            }
            clusterCharges = resultClusterCharges.ToArray();
            return resultClusters.ToArray();
        }

        /// <summary>
        /// MS/MS scan number of each peak, parallel to the input.
        /// </summary>
        protected static int[] GetSn(RealTimePeak[] ps)
        {
            int[] res = new int[ps.Length];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = ps[i].MsmsScanNumber;
            }
            return res;
        }

        /// <summary>
        /// Latest m/z of each peak, parallel to the input.
        /// </summary>
        protected static double[] GetMz(RealTimePeak[] ps)
        {
            double[] res = new double[ps.Length];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = ps[i].LastMz;
            }
            return res;
        }

        /// <summary>
        /// Reorders candidates and ps together by LastIntensity, highest first, so both arrays need
        /// the same length. NaN counts as 0 and sorts after positive intensities. Example:
        /// intensities 5, NaN and 9 give keys -5, 0 and -9, so the order becomes 9, 5, NaN.
        /// </summary>
        protected static void SortCandidates<T>(ref T[] candidates, ref RealTimePeak[] ps)
        {
            double[] intensities = new double[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                intensities[i] = !Double.IsNaN(ps[i].LastIntensity) ? -ps[i].LastIntensity : 0;
            }
            int[] order = ArrayUtils.Order(intensities);
            candidates = ArrayUtils.SubArray(candidates, order);
            ps = ArrayUtils.SubArray(ps, order);
        }
    }
}
