/*
 * Groups the isotope clusters of a TIMS peak list into multiplets and fills in their derived
 * properties. With multiplicity 1, every cluster becomes its own multiplet, and its pattern start
 * is chosen by fitting per-frame member intensities to two averaged theoretical patterns.
 * Otherwise doublets, triplets or N-plets are searched per charge index by LabelAssembly routines.
 * Both paths then drop CenterMz, MinTimes and MaxTimes, compute a bootstrap mass error per
 * multiplet from peaks re-read block-wise from the temporary peak file, and run LabelAssembly's
 * property, retention time, profile and isotope pattern steps. Intensities is read by the last of
 * these and then set to null, so the call order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.Plist;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.Features
{
    public static class LabelAssemblyTims
    {
        /// <summary>
        /// Both thresholds are passed unchanged to every CalcByCharge call below.
        /// </summary>
        private const double ClusterIntensityThreshold = 0.55;
        private const double IndividualPeakIntensityThreshold = 0.55;

        internal static void FindLabelPartners(BasicParams mqpar, GroupParams param, int maxTolerance, IRawLayer rawFile, 
            PeakListLayerTims peakList, string tmpFile)
        {
            // The cast runs before the branch, so mqpar must be a MaxQuantParams (or null) even
            // when only the single path follows; any other type throws InvalidCastException.
            var mqparInstance = (MaxQuantParams) mqpar;
            var param2 = param;
            if (param2.Multiplicity == 1)
            {
                InitLabelPartnersSingle(mqpar, rawFile, peakList, tmpFile);
            }
            else
            {
                FindLabelPartnersMulti(mqparInstance, param2, maxTolerance, rawFile, peakList, tmpFile);
            }
        }

        /// <summary>
        /// Must run while CenterMz is still set, because CalcMaxCorrInd reads it. Multiplets must
        /// be assigned before SetMassErrors walks them.
        /// </summary>
        private static void InitLabelPartnersSingle(BasicParams mqpar, IRawLayer rawFile, 
            PeakListLayerTims peakList, string tmpFile)
        {
            var multipletList = new List<Multiplet>();
            for (var i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                var patternStart = CalcMaxCorrInd(i, peakList, out var maxCorr);
                var multiplet = new Multiplet(i) {TheorIsotopeCorr = maxCorr};
                multiplet.IsotopePatternStarts[0] = patternStart;
                var isoCluster = peakList.GetIsotopeCluster(i);
                multiplet.Intensities[0] = isoCluster.Intensity;
                // The chosen start is written back to the cluster, so the mass estimate on the
                // next line and the later LabelAssembly steps use it.
                isoCluster.IsotopePatternStart = patternStart;
                isoCluster.Mass = peakList.GetFullIsotopePatternMassEstimateNoBootstrapBothTims(isoCluster, out var massError);
                multipletList.Add(multiplet);
            }
            peakList.Multiplets = multipletList.ToArray();
            // These arrays are not read after this point; nulling them and forcing a collection
            // frees their memory before peaks are loaded from the file.
            peakList.CenterMz = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();
            SetMassErrors(peakList, tmpFile);
            LabelAssembly.CalcMultipletProperties1(peakList.MultipletCount, peakList.GetMultiplet, 
                peakList.GetIsotopeCluster, medians10 => peakList.Medians10 = medians10, 
                medians20 => peakList.Medians20 = medians20, medians21 => peakList.Medians21 = medians21, 
                peakList.WriteQuartiles);
            peakList.WriteIsotopeClusters();
            LabelAssembly.CalcMultipletRetentionTimes(peakList.MultipletCount, peakList.GetMultiplet, 
                peakList.GetIsotopeCluster, peakList.GetPeak, mqpar.CalcPeakProperties, rawFile);
            LabelAssembly.CalcMultipletSingleProfiles(1, peakList.MultipletCount, 
                peakList.GetMultiplet, peakList.GetIsotopeCluster, peakList.GetPeak, true);
            LabelAssembly.CalcIsotopePattern(1, peakList.MultipletCount, peakList.GetMultiplet, 
                peakList.GetIsotopeCluster, true, peakList.Intensities);
            // CalcIsotopePattern is the last reader of Intensities here.
            peakList.Intensities = null;
        }

        /// <summary>
        /// Fits each frame against both averaged patterns from GetAverageIsotopePattern (flag true
        /// and false) and keeps the fit offset with the better correlation. The returned start is
        /// the median offset over frames whose summed member intensity is at least 40% of the most
        /// intense frame. maxCorr is the correlation of that most intense frame.
        /// </summary>
        private static int CalcMaxCorrInd(int isoInd, PeakListLayerTims peakList, out double maxCorr)
        {
            var isoCluster = peakList.GetIsotopeCluster(isoInd);
            // The mass used for the theoretical patterns comes from the first member's centre m/z
            // only.
            var mass = isoCluster.Charge*(peakList.CenterMz[isoCluster.Members[0]] - Molecule.massProton);
            var peaks = GetPeaks(isoCluster.Members, peakList, out var minFrameInd, out var maxFrameInd);
            // These arrays are indexed by frame minus minFrameInd, across the union of all
            // members' frame ranges.
            var indices = new int[maxFrameInd - minFrameInd + 1];
            var corrs = new double[maxFrameInd - minFrameInd + 1];
            var intensities = new double[maxFrameInd - minFrameInd + 1];
            var theorCluster1 = MolUtil.GetAverageIsotopePattern(mass, true)[1];
            var theorCluster2 = MolUtil.GetAverageIsotopePattern(mass, false)[1];
            for (var i = minFrameInd; i <= maxFrameInd; i++)
            {
                var localIntensities = new double[isoCluster.Members.Length];
                for (var j = 0; j < localIntensities.Length; j++)
                {
                    localIntensities[j] = peaks[j].GetIntensityForFrame(i);
                }
                intensities[i - minFrameInd] = localIntensities.Sum();
                var j1 = NumUtils.Fit(theorCluster1, localIntensities, out var corr1);
                var j2 = NumUtils.Fit(theorCluster2, localIntensities, out var corr2);
                if (corr1 > corr2)
                {
                    indices[i - minFrameInd] = j1;
                    corrs[i - minFrameInd] = corr1;
                }
                else
                {
                    indices[i - minFrameInd] = j2;
                    corrs[i - minFrameInd] = corr2;
                }
            }
            // Peaks are disposed once all frame intensities are read; only the local arrays are
            // used after this.
            foreach (var peak in peaks) peak.Dispose();
            var indFull = intensities.MaxInd();
            var ind2 = GetInds(intensities, indFull);
            var indices2 = indices.SubArray(ind2);
            maxCorr = corrs[indFull];
            return Median(indices2);
        }

        /// <summary>
        /// Sorts the array in place. Empty input gives 0 and odd length gives the middle element.
        /// With even length, the pairwise overload resolves the two middle elements.
        /// </summary>
        private static int Median(int[] mci)
        {
            if (mci.Length == 0)
            {
                return 0;
            }
            if (mci.Length == 1)
            {
                return mci[0];
            }
            Array.Sort(mci);
            if (mci.Length%2 == 1)
            {
                return mci[mci.Length/2];
            }
            return Median(mci[mci.Length/2 - 1], mci[mci.Length/2]);
        }

        /// <summary>
        /// Expects v1 &lt;= v2, as the sorted caller supplies. A sign change picks the non-negative
        /// value (-1, 0 gives 0). A gap above 1 gives the mean, rounded by Math.Round's default
        /// to-even rule (-4, -1 gives -2.5, rounded to -2). Adjacent values give the one closer to
        /// zero (-3, -2 gives -2; 1, 2 gives 1).
        /// </summary>
        private static int Median(int v1, int v2)
        {
            if (v1 == v2)
            {
                return v1;
            }
            if (v1 < 0 && v2 >= 0)
            {
                return v2;
            }
            if (v2 > v1 + 1)
            {
                return (int)Math.Round((v1 + v2)*0.5);
            }
            if (Math.Abs(v1) < Math.Abs(v2))
            {
                return v1;
            }
            return v2;
        }

        /// <summary>
        /// Example: frame sums [10, 50, 30, 15] give threshold 20 and indices 1 and 2. The maximum
        /// frame always qualifies.
        /// </summary>
        private static int[] GetInds(double[] intensities, int maxInd)
        {
            var th = 0.4*intensities[maxInd];
            var indList = new List<int>();
            for (var i = 0; i < intensities.Length; i++)
            {
                if (intensities[i] >= th)
                {
                    indList.Add(i);
                }
            }
            return indList.ToArray();
        }

        /// <summary>
        /// Loads every member peak and returns the smallest MinFrameInd and largest MaxFrameInd
        /// among them, so the caller's arrays span every frame any member covers. The caller
        /// disposes the peaks.
        /// </summary>
        private static TimsPeak[] GetPeaks(int[] members, PeakListLayerTims peakList, out int minFrameInd, 
            out int maxFrameInd)
        {
            var peaks = new TimsPeak[members.Length];
            minFrameInd = int.MaxValue;
            maxFrameInd = int.MinValue;
            for (var j = 0; j < peaks.Length; j++)
            {
                peaks[j] = peakList.GetPeak(members[j]);
                minFrameInd = Math.Min(minFrameInd, peaks[j].MinFrameInd);
                maxFrameInd = Math.Max(maxFrameInd, peaks[j].MaxFrameInd);
            }
            return peaks;
        }

        /// <summary>
        /// Works through the multiplets in blocks. When i reaches curInd, the cache is emptied,
        /// GetNextPeakInds returns the peak indices for the coming multiplets and updates curInd by
        /// ref to set where the next reload happens, and only those peaks are read. Each mass error
        /// therefore sees only the peaks cached for its own block.
        /// </summary>
        private static void SetMassErrors(PeakListLayerTims peakList, string file)
        {
            var peakCache = new Dictionary<int, TimsPeak>();
            var curInd = 0;
            for (var i = 0; i < peakList.MultipletCount; i++)
            {
                if (i == curInd)
                {
                    peakCache.Clear();
                    GC.Collect();
                    var peakInds = LabelAssembly.GetNextPeakInds(ref curInd, 100000, 
                        peakList.MultipletCount, peakList.GetMultiplet, peakList.GetIsotopeCluster);
                    ReadPeaks(peakCache, peakInds, peakList, file);
                }
                SetMassError(peakList.GetMultiplet(i), peakList, peakCache);
            }
        }

        /// <summary>
        /// The file must hold peakList.Count peaks in index order. Each record is read in turn, but
        /// only those whose index is in peakInds are kept. BinarySearch requires peakInds to be
        /// sorted ascending.
        /// </summary>
        private static void ReadPeaks(IDictionary<int, TimsPeak> peakCache, int[] peakInds, PeakListLayerTims peakList,
            string filename)
        {
            var br = FileUtils.GetBinaryReader(filename);
            for (var i = 0; i < peakList.Count; i++)
            {
                var peak = new TimsPeak(br);
                if (Array.BinarySearch(peakInds, i) < 0)
                {
                    continue;
                }
                peakCache.Add(i, peak);
            }
            br.Close();
        }

        private static void SetMassError(Multiplet c, PeakListLayerTims peakList, Dictionary<int, TimsPeak> peaks)
        {
            c.MassError = GetMassErrorEstimate(c.IsotopeClusterIndices, c.IsotopePatternStarts, c.MassDiffs, 
                peakList.GetIsotopeCluster, peaks);
        }

        /// <summary>
        /// Repeats the bootstrap mass estimate 150 times and returns the population standard
        /// deviation (dividing by 150) of those estimates. Every member of every cluster with a
        /// non-negative index must be a key in peaks; otherwise the dictionary lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public static double GetMassErrorEstimate(int[] isoClusterIndices, int[] isotopePatternStart, 
            double[] massShifts, Func<int, IsotopeCluster> getIsotopeCluster, Dictionary<int, TimsPeak> peaks)
        {
            var bootstrapMasses = new double[150];
            for (var i = 0; i < 150; i++)
            {
                bootstrapMasses[i] = GetFullIsotopePatternMassEstimateBootstrap(isoClusterIndices, 
                    isotopePatternStart, massShifts, getIsotopeCluster, peaks);
            }
            var meanBootstrapMass = 0.0;
            for (var i = 0; i < 150; i++)
            {
                meanBootstrapMass += bootstrapMasses[i];
            }
            meanBootstrapMass /= 150;
            var std = 0.0;
            for (var i = 0; i < 150; i++)
            {
                std += (meanBootstrapMass - bootstrapMasses[i])*(meanBootstrapMass - bootstrapMasses[i]);
            }
            std /= 150;
            std = Math.Sqrt(std);
            return std;
        }

        /// <summary>
        /// Collects each data point of each member peak as a mass, weighted by its intensity. The
        /// mass is corrected by subtracting the average isotope offset for the member's pattern
        /// position and the slot's mass shift. The result is a bootstrap weighted mean of these
        /// masses. Negative cluster indices are skipped, and members at negative pattern positions
        /// are left out.
        /// </summary>
        private static double GetFullIsotopePatternMassEstimateBootstrap(IList<int> isoClusterIndices, 
            IList<int> isotopePatternStart, IList<double> massShifts, Func<int, IsotopeCluster> getIsotopeCluster, 
            IDictionary<int, TimsPeak> peaks)
        {
            var massList = new List<double>();
            var weights = new List<double>();
            for (var i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                {
                    continue;
                }
                var isoCluster = getIsotopeCluster(isoClusterIndices[i]);
                var charge = isoCluster.Charge;
                for (var j = 0; j < isoCluster.Members.Length; j++)
                {
                    if (j + isotopePatternStart[i] < 0)
                    {
                        continue;
                    }
                    var memberInd = isoCluster.Members[j];
                    var peak = peaks[memberInd];
                    for (var k = 0; k < peak.Count; k++)
                    {
                        weights.Add(peak.GetIntensity(k));
                        var mz = peak.GetMz(k);
                        var mass = (mz - Molecule.massProton)*charge;
                        massList.Add(mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, j + isotopePatternStart[i]) - massShifts[i]);
                    }
                }
            }
            if (massList.Count > 0)
            {
                return FeatureDetectionUtil.BootstrapWeightedMean(massList, weights);
            }
            // Reached only when no member sat at a non-negative position. All members are then
            // used, subtracting position times the one-isotope offset d; with start -2, member 0
            // contributes mass + 2 * d.
            for (var i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                {
                    continue;
                }
                var isoCluster = getIsotopeCluster(isoClusterIndices[i]);
                var charge = isoCluster.Charge;
                for (var j = 0; j < isoCluster.Members.Length; j++)
                {
                    var memberInd = isoCluster.Members[j];
                    var peak = peaks[memberInd];
                    for (var k = 0; k < peak.Count; k++)
                    {
                        weights.Add(peak.GetIntensity(k));
                        var mz = peak.GetMz(k);
                        var mass = (mz - Molecule.massProton)*charge;
                        massList.Add(mass - (j + isotopePatternStart[i])*MolUtil.GetAverageDifferenceToMonoisotope(mass, 1) - massShifts[i]);
                    }
                }
            }
            return FeatureDetectionUtil.BootstrapWeightedMean(massList, weights);
        }

        private static void FindLabelPartnersMulti(MaxQuantParams mqpar, GroupParams param, int maxTolerance,
            IRawLayer rawFile, PeakListLayerTims peakList, string tmpFile)
        {
            // neuCode runs use a fixed 0.015 Th isotope match tolerance; other run types take
            // isotopeMatchTol in ppm or Th as configured.
            var tolerance = param.lcmsRunType.Equals(LcmsRunTypes.neuCode)
                ? new Tolerance(0.015, Unit.Thomson)
                : new Tolerance(param.isotopeMatchTol,
                    param.isotopeMatchTolInPpm ? Unit.PartsPerMillion : Unit.Thomson);
            var lmods = param.GetLmods();
            // Multiplicity 2 and 3 have dedicated searches; any other value reaches FindNplets.
            switch (param.Multiplicity)
            {
                case 2:
                    peakList.Multiplets = FindDoublets(param, maxTolerance, peakList, tolerance, mqpar.rtShift, lmods);
                    break;
                case 3:
                    peakList.Multiplets = FindTriplets(param, maxTolerance, peakList, tolerance, mqpar.rtShift, lmods);
                    break;
                default:
                    peakList.Multiplets = FindNplets(param, maxTolerance, peakList, tolerance, mqpar.rtShift, lmods);
                    break;
            }
            // The searches above were the last readers of these arrays, so they are released
            // before the peak file is loaded.
            peakList.CenterMz = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            SetMassErrors(peakList, tmpFile);
            // Unlike the single path, multiplet intensity here is computed per index by
            // GetMultipletClusterIntensity over the peaks.
            LabelAssembly.CalcMultipletProperties2(peakList.MultipletCount, peakList.GetMultiplet, 
                ind => peakList.GetMultipletClusterIntensity(ind, peakList.GetPeak), 
                peakList.GetIsotopeCluster, medians10 => peakList.Medians10 = medians10,
                medians20 => peakList.Medians20 = medians20, medians21 => peakList.Medians21 = medians21, 
                peakList.WriteQuartiles, param);
            LabelAssembly.CalcMultipletRetentionTimes(peakList.MultipletCount, peakList.GetMultiplet, 
                peakList.GetIsotopeCluster, peakList.GetPeak, mqpar.calcPeakProperties, rawFile);
            LabelAssembly.CalcMultipletSingleProfiles(param.Multiplicity, peakList.MultipletCount, 
                peakList.GetMultiplet,  peakList.GetIsotopeCluster, peakList.GetPeak, false);
            LabelAssembly.CalcIsotopePattern(param.Multiplicity, peakList.MultipletCount, peakList.GetMultiplet, 
                peakList.GetIsotopeCluster, false, peakList.Intensities);
            peakList.Intensities = null;
        }

        internal static Multiplet[] FindDoublets(GroupParams param, int maxTolerance, PeakListLayerTims peakList, 
            Tolerance tolerance, bool rtShift, LabelModification[][] lmods)
        {
            var ntermDelta = LabelAssembly.GetNtermDelta(lmods);
            var aas = AminoAcids.GetSingleLetters(param.GetAllAas());
            // Doublets need only the combinations between label sets 0 and 1.
            var singleLabelCombinations = new LabelCombinations(lmods[0], lmods[1], param.maxLabeledAa, aas);
            // Builds one list per loop index from 0 to maxCharge - 1, each filled with i as the
            // first argument; Concat keeps the results in loop order.
            var lists = new Multiplet[param.maxCharge - 1 + 1][];
            for (var i = 0; i < param.maxCharge - 1 + 1; i++)
            {
                lists[i] = LabelAssembly.CalcByCharge2(i, singleLabelCombinations, 
                    ClusterIntensityThreshold, IndividualPeakIntensityThreshold, maxTolerance, 
                    peakList.GetIsotopeCluster, peakList.GetPeak, peakList.CenterMz, 
                    peakList.IsoClusterIdsByCharge, peakList.MinTimes, peakList.MaxTimes, 
                    peakList.Intensities, tolerance, ntermDelta, lmods, aas, rtShift);
            }
            return ArrayUtils.Concat(lists);
        }

        internal static Multiplet[] FindTriplets(GroupParams param, int maxTolerance, PeakListLayerTims peakList, 
            Tolerance tolerance, bool rtShift, LabelModification[][] lmods)
        {
            var ntermDelta = LabelAssembly.GetNtermDelta(lmods);
            var aas = AminoAcids.GetSingleLetters(param.GetAllAas());
            // Triplets use all three pairwise combinations: 0 with 1, 0 with 2, and 1 with 2.
            var labelCombinations01 = new LabelCombinations(lmods[0], lmods[1], param.maxLabeledAa, 
                aas);
            var labelCombinations02 = new LabelCombinations(lmods[0], lmods[2], param.maxLabeledAa, 
                aas);
            var labelCombinations12 = new LabelCombinations(lmods[1], lmods[2], param.maxLabeledAa, 
                aas);
            var lists = new Multiplet[param.maxCharge - 1 + 1][];
            for (var i = 0; i < param.maxCharge - 1 + 1; i++)
            {
                lists[i] = LabelAssembly.CalcByCharge3(i, lmods, ClusterIntensityThreshold, 
                    IndividualPeakIntensityThreshold, maxTolerance, peakList.GetIsotopeCluster, peakList.GetPeak, 
                    peakList.CenterMz, peakList.IsoClusterIdsByCharge, peakList.MinTimes, peakList.MaxTimes, 
                    peakList.Intensities, tolerance,  labelCombinations01, labelCombinations02, 
                    labelCombinations12, ntermDelta, aas, rtShift);
            }
            return ArrayUtils.Concat(lists);
        }

        internal static Multiplet[] FindNplets(GroupParams param, int maxTolerance, PeakListLayerTims peakList, 
            Tolerance tolerance, bool rtShift, LabelModification[][] lmods)
        {
            var ntermDelta = LabelAssembly.GetNtermDelta(lmods);
            var aas = AminoAcids.GetSingleLetters(param.GetAllAas());
            // Builds a lower-triangular table where row i holds the combinations of label set j
            // with set i for each j < i, and row 0 is empty. Four label sets give rows of length
            // 0, 1, 2 and 3, six pairs in all.
            var labelCombinationsPairs = new LabelCombinations[lmods.Length][];
            for (var i = 0; i < labelCombinationsPairs.Length; i++)
            {
                labelCombinationsPairs[i] = new LabelCombinations[i];
                for (var j = 0; j < i; j++)
                {
                    labelCombinationsPairs[i][j] = new LabelCombinations(lmods[j], lmods[i], param.maxLabeledAa, aas);
                }
            }
            var lists = new Multiplet[param.maxCharge - 1 + 1][];
            for (var i = 0; i < param.maxCharge - 1 + 1; i++)
            {
                lists[i] = LabelAssembly.CalcByChargeN(i, lmods, ClusterIntensityThreshold, 
                    IndividualPeakIntensityThreshold, maxTolerance, peakList.GetIsotopeCluster, peakList.GetPeak, 
                    peakList.CenterMz, peakList.IsoClusterIdsByCharge, peakList.MinTimes, peakList.MaxTimes, 
                    peakList.Intensities, tolerance, labelCombinationsPairs,  ntermDelta, aas, rtShift);
            }
            return ArrayUtils.Concat(lists);
        }
    }
}
