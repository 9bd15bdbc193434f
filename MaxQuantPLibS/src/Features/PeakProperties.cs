/*
 * Computes quality values for one raw file of a run set up by an mqpar file and stores them on the
 * run's peak list layer. CalcPeakProperties picks the steps. It runs the MS/MS window fractions
 * when peak properties are requested or the run uses reporter ions, the precursor intensity and
 * apex values always, and the MS1 fractions and top-x sums only when peak properties are
 * requested. Each step opens its own Run and position layer and walks the MS/MS scans or isotope
 * clusters in order. It loads MS1 spectra on demand, reuses the last one and marks entries it
 * cannot compute with NaN. For the MS/MS steps, peak data are read in batches gathered by the
 * GetNextPeakInds helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Param;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Features;
using MsLib.Raw;
using MsLib.Util;
using RunTypes = MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.Features
{
    public static class PeakProperties
    {
        public static void CalcPeakProperties(string mqparFile, int fileIndex)
        {
            var param = Basic.MaxQuantParams.Read(mqparFile);
            var groupParams = param.GetGroupParamsForFile(fileIndex);
            if (param.calcPeakProperties || groupParams.lcmsRunType is RunTypes.ReporterIon)
            {
                CalcIntensityPercentageMsms(param.FilePaths[fileIndex], groupParams.useMs1Centroids);
            }
            CalcPrecursorIntensity(param.FilePaths[fileIndex]);
            if (param.calcPeakProperties)
            {
                CalcIntensityPercentageMs(param.FilePaths[fileIndex], groupParams.useMs1Centroids);
                CalcTopxContribution(param.FilePaths[fileIndex], groupParams.useMs1Centroids, groupParams);
            }
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// For every MS1 scan, detects peaks with the instrument's centroiding settings and turns
        /// the intensities into cumulative fractions of their total for the first 20 values. For
        /// values ordered 5, 3, 2 (total 10) topx becomes 0.5, 0.8, 1.0 and then 1.0 in the other
        /// 17 slots; a scan with no peaks gives 0/0, so every slot is NaN.
        /// </summary>
        private static void CalcTopxContribution(string filename, bool useCentroids, Basic.GroupParams param)
        {
            var run = new Run(filename);
            var posLayer = run.GetPosLayer();
            var rawFile = posLayer.RawFileLayer;
            IRawLayer ms1File = new RawLayerMs1(rawFile);

            var legacy = param.msInstrument;
            var cent = legacy.Centroiding;
            var width = param.centroidHalfWidth;
            var ppm = param.centroidHalfWidthInPpm;
            for (int k = 0; k < ms1File.Count; k++)
            {
                var rawspec = ms1File.GetSpectrum(k, useCentroids);
                // Profile detection is used only when the scan has profile data and centroids were
                // not requested; otherwise the signal is treated as peaks.
                var specType = ms1File.HasProfile(k) ? SignalType.Profile : SignalType.Peaks;
                if (useCentroids) specType = SignalType.Peaks;
                var cList = PeakDetection.DetectPeaks(cent, rawspec, double.NaN, double.NaN, specType, useCentroids, centroidHalfWidth: width, centroidHalfWidthInPpm: ppm);
                var intens = cList.PeakIntensity;
                rawspec.Dispose();

                var sum = intens.Sum();
                Array.Sort(intens);
                intens.Revert();

                var topx = new double[20];

                var count = Math.Min(20, intens.Length);
                var sum2 = 0.0;
                for (int i = 0; i < count; i++)
                {
                    sum2 += intens[i];
                    topx[i] = sum2 / sum;
                }
                // Slots beyond the number of detected peaks repeat the last cumulative fraction,
                // so all 20 entries are filled.
                for (int i = count; i < 20; i++)
                {
                    topx[i] = sum2 / sum;
                }
            }
        }

        /// <summary>
        /// For each isotope cluster, measures what share of the MS1 signal in an isolation-width
        /// window around the cluster's first standard member comes from the cluster's own peaks,
        /// and stores the fractions as IntensityFractionsMs. The MS1 scan is chosen from the
        /// cluster's retention time.
        /// </summary>
        private static void CalcIntensityPercentageMs(string filename, bool useCentroids)
        {
            var run = new Run(filename);
            var posLayer = run.GetPosLayer();
            var rawFile = posLayer.RawFileLayer;
            var peakList = posLayer.PeakListLayer;

            double[] massToCharge = null, intensity = null;
            int lastMs1Index = -1;
            var totalIntFractions = new double[peakList.IsotopeClusterCount];
            var isolationWidth = GetIsolationWidth(rawFile);
            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                var iso = peakList.GetIsotopeCluster(i);
                var ms1Ind = rawFile.GetMs1IndexFromRt(iso.RetentionTime);
                // Clusters mapping to the same scan as the one before reuse the loaded arrays.
                // lastMs1Index changes only after a successful read, so a failed scan is tried
                // again by the next cluster that needs it.
                if (ms1Ind != lastMs1Index)
                {
                    try
                    {
                        rawFile.GetMs1SpectrumArray(ms1Ind, useCentroids, ref massToCharge, ref intensity);
                        lastMs1Index = ms1Ind;
                    }
                    catch (Exception)
                    {
                        totalIntFractions[i] = double.NaN;
                        continue;
                    }
                }
                // The standard members are found from the m/z of the cluster's first member; a
                // cluster without any gets NaN.
                var members = iso.GetStandardMembers(peakList.CenterMz[iso.Members[0]]);
                if (members.Length == 0)
                {
                    totalIntFractions[i] = double.NaN;
                    continue;
                }
                var memberInd = members[0];
                var centerMz = peakList.CenterMz[memberInd];
                // With a width of 4 (used when the file has no MS/MS scans) and a centre of 500.0,
                // the window is 498.0 to 502.0.
                var minMz = centerMz - isolationWidth / 2;
                var maxMz = centerMz + isolationWidth / 2;
                var minInd = massToCharge.CeilIndex(minMz);
                var maxInd = massToCharge.FloorIndex(maxMz);
                // A negative index from CeilIndex or FloorIndex is taken to mean the window cannot
                // be placed in this spectrum, giving NaN.
                if (minInd < 0 || maxInd < 0)
                {
                    totalIntFractions[i] = double.NaN;
                    continue;
                }
                var sumInt = 0.0;
                for (int j = minInd; j <= maxInd; j++)
                {
                    sumInt += intensity[j];
                }
                var sumMemberInt = 0.0;
                foreach (var member in iso.Members)
                {
                    var peak = peakList.GetPeak(member);
                    // BinarySearch relies on ScanIndices being sorted; a member not detected in
                    // this scan contributes nothing.
                    var memberIndex = Array.BinarySearch(peak.ScanIndices, ms1Ind);
                    if (memberIndex < 0)
                    {
                        continue;
                    }
                    // Each member's m/z range in this scan is clipped to the window, so only
                    // points inside both are summed.
                    var minMzFrac = Math.Max(peak.GetMinMz(memberIndex), minMz);
                    var maxMzFrac = Math.Min(peak.GetMaxMz(memberIndex), maxMz);
                    var minIndFrac = massToCharge.CeilIndex(minMzFrac);
                    var maxIndFrac = massToCharge.FloorIndex(maxMzFrac);
                    for (int j = minIndFrac; j <= maxIndFrac; j++)
                    {
                        sumMemberInt += intensity[j];
                    }
                }
                var fraction = sumMemberInt / sumInt;
                totalIntFractions[i] = fraction;
            }
            peakList.IntensityFractionsMs = totalIntFractions;
        }

        /// <summary>
        /// Median of the MS/MS isolation widths (max minus min) over all MS/MS scans, or 4 when
        /// there are none; widths 1.2, 1.6 and 2.0 give 1.6.
        /// </summary>
        private static double GetIsolationWidth(RawFileLayer file)
        {
            if (file.Ms2Count == 0)
            {
                return 4;
            }
            var widths = new double[file.Ms2Count];
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] = file.GetMs2IsolationMax(i) - file.GetMs2IsolationMin(i);
            }

            return widths.Median();
        }

        /// <summary>
        /// For every MS/MS scan, finds the precursor's peak and records several values, which
        /// WritePrecursorData then writes. These are the MS1 scan number at or before it, the
        /// peak's intensity there, that intensity over the peak's apex intensity, and the distance
        /// from the apex in scans and in retention time. Scans with no peak, or whose MS1 scan is
        /// not in the peak, get NaN, -1 or 0 markers.
        /// </summary>
        private static void CalcPrecursorIntensity(string filename)
        {
            var run = new Run(filename);
            var posLayer = run.GetPosLayer();
            var rawFileLayer = posLayer.RawFileLayer;
            var peakList = posLayer.PeakListLayer;
            peakList.PrecursorFullScanNumbers = new int[rawFileLayer.Ms2Count];
            peakList.PrecursorIntensities = new double[rawFileLayer.Ms2Count];
            peakList.PrecursorApexFractions = new double[rawFileLayer.Ms2Count];
            peakList.PrecursorApexOffsets = new int[rawFileLayer.Ms2Count];
            peakList.PrecursorApexOffsetsTime = new double[rawFileLayer.Ms2Count];

            var dict = new Dictionary<int, Peak>();
            var nextInd = 0;
            for (int j = 0; j < rawFileLayer.Ms2Count; j++)
            {
                // When j reaches nextInd the next batch is loaded. GetNextPeakInds moves nextInd
                // past the scans whose peaks it gathered, so dict holds the peak of every scan
                // from j to nextInd - 1 and the lookup below finds it.
                if (j == nextInd)
                {
                    dict.Clear();
                    var inds = GetNextPeakInds(ref nextInd, rawFileLayer.Ms2Count, 2000000, rawFileLayer, peakList);
                    peakList.ReadPeaks(dict, inds);
                }
                var msmsScanNumber = rawFileLayer.Ms2ScanNumbers[j];
                var peakInd = peakList.GetPeakIndexForMsmsScanNumber(msmsScanNumber);
                if (peakInd == -1)
                {
                    peakList.PrecursorIntensities[j] = double.NaN;
                    peakList.PrecursorFullScanNumbers[j] = -1;
                    peakList.PrecursorApexFractions[j] = double.NaN;
                    peakList.PrecursorApexOffsets[j] = 0;
                    peakList.PrecursorApexOffsetsTime[j] = double.NaN;
                    continue;
                }
                var peak = dict[peakInd];
                var ms2Ind = j;
                var ms1Ind = rawFileLayer.GetClosestMs1IndForMs2Ind(ms2Ind);
                var ms1Sc = rawFileLayer.Ms1ScanNumbers[ms1Ind];
                // The closest MS1 scan can come after the MS/MS scan; stepping back one index uses
                // the full scan before it instead.
                if (ms1Sc > msmsScanNumber)
                {
                    ms1Sc = rawFileLayer.Ms1ScanNumbers[--ms1Ind];
                }
                // Position of that MS1 scan within the peak's own scan list, used to index its
                // intensity values.
                var expInd = Array.IndexOf(peak.ScanIndices, ms1Ind);
                if (expInd == -1)
                {
                    peakList.PrecursorIntensities[j] = double.NaN;
                    peakList.PrecursorFullScanNumber[j] = -1;
                    peakList.PrecursorApexFractions[j] = double.NaN;
                    peakList.PrecursorApexOffsets[j] = 0;
                    peakList.PrecursorApexOffsetsTime[j] = double.NaN;
                    continue;
                }
                // The apex is the position of the highest point of the peak's original intensity
                // profile.
                var apexInd = peak.OrigIntensityProfile.MaxInd();
                peakList.PrecursorFullScanNumber[j] = ms1Sc;
                peakList.PrecursorIntensities[j] = peak.GetOriginalIntensity(expInd);
                peakList.PrecursorApexFraction[j] = peakList.PrecursorIntensities[j] / peak.OrigIntensityProfile[apexInd];
                // Offsets count profile points: expInd 7 and apexInd 4 give 3. apexScanInd =
                // ms1Ind - 3 then treats each point as one MS1 scan.
                peakList.PrecursorApexOffsets[j] = expInd - apexInd;
                var apexScanInd = ms1Ind - (expInd - apexInd);
                // When the mapped apex scan falls outside the MS1 retention time array, only the
                // time offset becomes NaN; the other values stay.
                if (apexScanInd >= rawFileLayer.Ms1Rt.Length || apexScanInd < 0)
                {
                    peakList.PrecursorApexOffsetsTime[j] = double.NaN;
                    continue;
                }
                peakList.PrecursorApexOffsetsTime[j] = rawFileLayer.Ms1Rt[ms1Ind] - rawFileLayer.Ms1Rt[apexScanInd];
            }
            peakList.WritePrecursorData();
        }

        /// <summary>
        /// Gathers peak indices for consecutive MS/MS scans starting at i, advancing the caller's
        /// i, until maxPeaks indices are gathered or maxI is reached. Each scan adds at most one
        /// index and scans without a peak add none. The result is sorted ascending and repeats are
        /// not removed.
        /// </summary>
        private static int[] GetNextPeakInds(ref int i, int maxI, int maxPeaks, RawFileLayer rawFile, GenericPeakListLayer peakList)
        {
            var list = new List<int>();
            while (list.Count < maxPeaks && i < maxI)
            {
                var msmsScanNumber = rawFile.Ms2ScanNumbers[i];
                for (byte k = 0; k < 1; k++)
                {
                    var peakInd = peakList.GetPeakIndexForMsmsScanNumber(msmsScanNumber);
                    if (peakInd == -1)
                    {
                        continue;
                    }
                    list.Add(peakInd);
                }
                i++;
            }
            var arr = list.ToArray();
            Array.Sort(arr);
            return arr;
        }

        private static void CalcIntensityPercentageMsms(string filename, bool useCentroids)
        {
            CalcIntensityPercentageMsmsNew(filename, useCentroids);
        }

        /// <summary>
        /// For every MS/MS scan, measures how much MS1 signal inside the scan's isolation window
        /// belongs to the precursor's isotope cluster and stores three ratios. These are against
        /// all signal in the window, against the whole spectrum, and the cluster's highest point in
        /// the window against the spectrum's highest point. Cluster 30, window 60, spectrum 300 and
        /// highest points 12 and 40 give 0.5, 0.1 and 0.3.
        /// </summary>
        private static void CalcIntensityPercentageMsmsNew(string filename, bool useCentroids)
        {
            var run = new Run(filename);
            var posLayer = run.GetPosLayer();
            var rawFile = posLayer.RawFileLayer;
            var peakList = posLayer.PeakListLayer;
            var lastMs1Index = -1;
            peakList.IntensityFractionsWindow = new double[rawFile.Ms2Count];
            peakList.IntensityFractionsTotal = new double[rawFile.Ms2Count];
            peakList.BasePeakFractions = new double[rawFile.Ms2Count];
            var peaks = new Dictionary<int, Peak>();
            var nextInd = 0;
            double[] massToCharge = null, intensity = null;
            for (int j = 0; j < rawFile.Ms2Count; j++)
            {
                // GetNextPeakInds2 fills each batch with every member of the clusters for the
                // scans it passes, so peaks[member] below finds each member of the current scan's
                // cluster.
                if (j == nextInd)
                {
                    peaks.Clear();
                    var inds = GetNextPeakInds2(ref nextInd, rawFile.Ms2Count, 2000000, rawFile, peakList);
                    peakList.ReadPeaks(peaks, inds);
                }
                var msmsScanNumber = rawFile.Ms2ScanNumbers[j];
                var ms1Ind = rawFile.GetClosestMs1IndForMs2Ind(j);
                // The arrays are reused while consecutive scans map to the same MS1 index.
                // lastMs1Index changes only on success, so a failed read is tried again for the
                // next scan.
                if (ms1Ind != lastMs1Index)
                {
                    try
                    {
                        rawFile.GetMs1SpectrumArray(ms1Ind, useCentroids, ref massToCharge, ref intensity);
                        lastMs1Index = ms1Ind;
                    }
                    catch (Exception)
                    {
                        peakList.IntensityFractionsWindow[j] = double.NaN;
                        peakList.IntensityFractionsTotal[j] = double.NaN;
                        peakList.BasePeakFractions[j] = double.NaN;
                        continue;
                    }
                }
                // These totals span the whole MS1 spectrum, whatever the isolation window.
                var totalMeasuredIntensity = intensity.Sum();
                var totalBasePeakIntensity = intensity.Max();
                var isoPeakIndex = peakList.GetIsotopeIndexForMsmsScanNumber(msmsScanNumber);
                if (isoPeakIndex == -1)
                {
                    peakList.IntensityFractionsWindow[j] = double.NaN;
                    peakList.IntensityFractionsTotal[j] = double.NaN;
                    peakList.BasePeakFractions[j] = double.NaN;
                    continue;
                }
                var thisIsoPeak = peakList.GetIsotopeCluster(isoPeakIndex);
                var winMinMz = rawFile.GetMs2IsolationMin(j);
                var winMaxMz = rawFile.GetMs2IsolationMax(j);
                var winMinInd = massToCharge.CeilIndex(winMinMz);
                var winMaxInd = massToCharge.FloorIndex(winMaxMz);
                var isotopeWinInt = 0.0;
                var isotopeWinMaxInt = 0.0;
                foreach (var member in thisIsoPeak.Members)
                {
                    var peak = peaks[member];
                    var sc = Array.BinarySearch(peak.ScanIndices, ms1Ind);
                    if (sc < 0)
                    {
                        continue;
                    }
                    var minMzFrac = Math.Max(peak.GetMinMz(sc), winMinMz);
                    var maxMzFrac = Math.Min(peak.GetMaxMz(sc), winMaxMz);
                    var minIndFrac = massToCharge.CeilIndex(minMzFrac);
                    var maxIndFrac = massToCharge.FloorIndex(maxMzFrac);
                    // A member whose clipped range gives a negative index is skipped rather than
                    // ending the scan.
                    if (minIndFrac < 0 || maxIndFrac < 0)
                    {
                        continue;
                    }
                    for (int i2 = minIndFrac; i2 <= maxIndFrac; i2++)
                    {
                        isotopeWinInt += intensity[i2];
                        if (intensity[i2] > isotopeWinMaxInt) isotopeWinMaxInt = intensity[i2];
                    }
                }

                // A window that cannot be placed only makes the window fraction NaN; the total and
                // base peak fractions below are still stored.
                if (winMinInd < 0 || winMaxInd < 0)
                {
                    peakList.IntensityFractionsWindow[j] = double.NaN;
                }
                else
                {
                    var totalWindowIntensity = 0.0;
                    for (int j2 = winMinInd; j2 <= winMaxInd; j2++)
                    {
                        totalWindowIntensity += intensity[j2];
                    }
                    var windowIntFraction = isotopeWinInt / totalWindowIntensity;
                    peakList.IntensityFractionsWindow[j] = windowIntFraction;
                }

                var explainedFraction = isotopeWinInt / totalMeasuredIntensity;
                var basePeakFrac = isotopeWinMaxInt / totalBasePeakIntensity;
                peakList.IntensityFractionsTotal[j] = explainedFraction;
                peakList.BasePeakFractions[j] = basePeakFrac;
            }
            peakList.WriteIntensityFractions();
        }

        /// <summary>
        /// Like GetNextPeakInds, but gathers every member peak of each MS/MS scan's isotope
        /// cluster. The maxPeaks test runs before each scan, so one large cluster can take the
        /// count past it. Members repeat when several scans share a cluster, and the array is
        /// passed through UniqueValues before it is returned.
        /// </summary>
        private static int[] GetNextPeakInds2(ref int i, int maxI, int maxPeaks, RawFileLayer rawFile, PeakListLayer peakList)
        {
            var list = new List<int>();
            while (list.Count < maxPeaks && i < maxI)
            {
                var msmsScanNumber = rawFile.Ms2ScanNumbers[i];

                var peakInd = peakList.GetIsotopeIndexForMsmsScanNumber(msmsScanNumber);
                if (peakInd != -1)
                {
                    var peak = peakList.GetIsotopeCluster(peakInd);
                    list.AddRange(peak.Members);
                }
                i++;
            }

            return list.ToArray().UniqueValues();
        }
    }
}
