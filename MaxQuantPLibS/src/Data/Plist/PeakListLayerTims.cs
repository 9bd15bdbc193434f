/*
 * Indexes the ion-mobility peaks and isotope clusters of one peak list and loads individual peaks
 * on demand from a binary data file. The constructor reads a per-peak index: center m/z,
 * intensity, frame, time and mobility-scan ranges, and each peak's byte offset in the data file.
 * GetPeak seeks the shared reader to a stored offset for random access, while GetPeaks, ReadPeaks,
 * FillCache and CorrectMasses rewind and stream every record in order. Isotope clusters are read
 * lazily from their own file and feed the mass, intensity and retention-time queries. A
 * mobility-dependent calibration is read, written and disposed alongside the base calibrations,
 * and DIA window queries either report none or throw.
 */
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Features;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Ms;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Raw;
using MsLib.Util;
using IntensityDetermination = BaseLibS.Ms.IntensityDetermination;

namespace MaxQuantPLibS.Data.Plist
{
    public class PeakListLayerTims : GenericPeakListLayer
    {
        /// <summary>
        /// Path of the mobility-dependent calibration file, derived from basePath in the
        /// constructor; ReadCalibration reads it only if it exists and WriteCalibration overwrites
        /// it.
        /// </summary>
        private readonly string calibrationPathTims;

        /// <summary>
        /// Passed to every CalcAverageMz call alongside the m/z- and intensity-dependent
        /// calibrations; stays null until ReadCalibration finds its file or Recalibrate4 assigns
        /// one, and is disposed and nulled in Dispose.
        /// </summary>
        internal LinearInterpolator mobDependentCalibration;

        /// <summary>
        /// Filled by SetIndexData from the index file; these four arrays and the base index arrays
        /// are all indexed by peak index and share one length.
        /// </summary>
        public int[] MinFrameInds { get; set; }
        public int[] MaxFrameInds { get; set; }
        public int[] MinImsInds { get; set; }
        public int[] MaxImsInds { get; set; }

        /// <summary>
        /// Requires a loaded index, because MinFrameInds stays null when init was false or the
        /// index file was missing.
        /// </summary>
        public int Count
        {
            get { return MinFrameInds.Length; }
        }

        /// <summary>
        /// Null until ReadIsotopeClusters or a caller assigns it; GetIsotopeCluster,
        /// EnsureIsotopeClusters and GetImsInd load it on first use.
        /// </summary>
        public IsotopeClusterTims[] IsotopeClusters { get; set; }

        public PeakListLayerTims(string basePath)
            : this(basePath, true)
        {
        }

        /// <summary>
        /// With init false, no file is read and the index arrays stay null until something else
        /// fills them.
        /// </summary>
        public PeakListLayerTims(string basePath, bool init) : base(basePath)
        {
            // Set before the index load, so calibration reading and writing still work when the
            // load returns early.
            calibrationPathTims = basePath + Suffix.calTims;
            if (init)
            {
                try
                {
                    SetIndexData();
                }
                catch (FileNotFoundException)
                {
                    // A missing index file leaves the layer constructed with unset index arrays
                    // instead of failing construction.
                    return;
                }
            }
        }

        private void SetIndexData()
        {
            double[] cmz;
            long[] filePos;
            double[] intens;
            int[] minFrame;
            int[] maxFrame;
            double[] minTime;
            double[] maxTime;
            int[] minImsInd;
            int[] maxImsInd;
            // A FileNotFoundException raised here reaches the constructor, which then stops
            // loading.
            ReadData(out cmz, out filePos, out intens, out minFrame, out maxFrame, out minTime, out maxTime, out minImsInd, out maxImsInd, basePath + Suffix.peaksI);
            try
            {
                CenterMz = cmz;
                Intensities = intens;
                MinFrameInds = minFrame;
                MaxFrameInds = maxFrame;
                MinTimes = minTime;
                MaxTimes = maxTime;
                MinImsInds = minImsInd;
                MaxImsInds = maxImsInd;
                FilePos = filePos;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rewinds the data file and makes one full pass over all Count records, wrapping those
        /// whose index is in newIndices as deisotoping peaks in the cache; the cost is one pass per
        /// call, however few indices are requested.
        /// </summary>
        public void GetPeaks(HashSet<int> newIndices, Cache<int, DeisotopingTimsPeak> cache)
        {
            if (dataReader == null)
            {
                InitReader();
            }         
            // Rewinding is needed because GetPeak can leave the reader at any record's offset.
            dataReader.BaseStream.Seek(0, SeekOrigin.Begin);          
            for (int i = 0; i < Count; i++)
            {
                // A peak is built for every i, kept or not, so that the stream position stays in
                // step with the peak index.
                var cPeak = new TimsPeak(dataReader);
                if (newIndices.Contains(i))
                {
                    cache.Add(i, new DeisotopingTimsPeak(cPeak));
                }
            }
        }

        /// <summary>
        /// Specialized read function for fastest retrival of data
        /// </summary>
        public static void ReadData(out double[] centerMzArray, out long[] filePosArray, out double[] intensityArray,
            out int[] minFrameIndArray, out int[] maxFrameIndArray,
            out double[] minTimeArray, out double[] maxTimeArray,
            out int[] minImsScanArray, out int[] maxImsScanArray, string filename)
        {
            // Layout: an Int32 count, then one 56-byte record per peak holding center m/z and
            // intensity (doubles), min and max frame (Int32), min and max time (doubles), min and
            // max mobility scan (Int32) and the Int64 data-file offset. The read order must match
            // the writer exactly.
            BinaryReader br = BaseLibS.Util.FileUtils.GetBinaryReader(filename);

            int length = br.ReadInt32();
            centerMzArray = new double[length];
            filePosArray = new long[length];
            intensityArray = new double[length];
            minFrameIndArray = new int[length];
            maxFrameIndArray = new int[length];
            minTimeArray = new double[length];
            maxTimeArray = new double[length];
            minImsScanArray = new int[length];
            maxImsScanArray = new int[length];

            for (int scan = 0; scan < length; scan++)
            {
                centerMzArray[scan] = br.ReadDouble();
                intensityArray[scan] = br.ReadDouble();
                minFrameIndArray[scan] = br.ReadInt32();
                maxFrameIndArray[scan] = br.ReadInt32();
                minTimeArray[scan] = br.ReadDouble();
                maxTimeArray[scan] = br.ReadDouble();
                minImsScanArray[scan] = br.ReadInt32();
                maxImsScanArray[scan] = br.ReadInt32();
                filePosArray[scan] = br.ReadInt64();
            }
            br.Close();
        }

        /// <summary>
        /// Loads all clusters on the first call. A negative index returns null instead of throwing,
        /// while an index past the end throws.
        /// </summary>
        public IsotopeClusterTims GetIsotopeCluster(int index)
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
            return index < 0 ? null : IsotopeClusters[index];
        }

        /// <summary>
        /// Sets each cluster's Intensity from its members sampled at one common position, namely
        /// the apex of the member with the largest index intensity. IsotopeClusters must already be
        /// loaded, since this method does not load it. Peaks come from a batch cache that is
        /// refilled whenever a member is missing.
        /// </summary>
        public void PrecalcIntensities(int capacity)
        {
            Dictionary<int, TimsPeak> cache = new Dictionary<int, TimsPeak>();

            for (int i = 0; i < IsotopeClusters.Length; i++)
            {
                IsotopeClusterTims ic = IsotopeClusters[i];
                int[] members = ic.Members;

                TimsPeak[] peaks = new TimsPeak[members.Length];
                for (int j = 0; j < peaks.Length; j++)
                {
                    // On a miss, a new batch is loaded starting at cluster i. FillCache always
                    // adds every member of its first cluster, so the current cluster is fully
                    // covered after the refill.
                    if (!cache.ContainsKey(members[j]))
                    {
                        cache.Clear();
                        cache = FillCache(capacity, IsotopeClusters, i);
                    }
                    peaks[j] = cache[members[j]];
                }

                // Intensities here come from the index arrays rather than from the loaded peaks,
                // so choosing the strongest member costs no extra file reads.
                double[] intensity = ArrayUtils.SubArray(Intensities, members);
                TimsPeak bestPeak = peaks[ArrayUtils.MaxInd(intensity)];
                int k;
                // The apex scan and k of the strongest member fix the single position at which
                // every member is read below.
                int scan = bestPeak.GetMaxIntensityScanIndex(out k);

                int charge = ic.Charge;
                int isotopePatternStart = ic.IsotopePatternStart;

                List<double> un = new List<double>();
                List<double> ion = new List<double>();
                List<int> ini = new List<int>();

                for (int j = 0; j < peaks.Length; j++)
                {
                    TimsPeak p = peaks[j];
                    double inten = intensity[j];
                    double mz, ymz;
                    mz = p.GetIntensityAtIndex(scan, k, out ymz);
                    // Members whose index intensity is NaN add nothing, so the three lists stay
                    // aligned with each other but not with peaks.
                    if (!double.IsNaN(inten))
                    {
                        // Converts the sampled value to a neutral mass. For example, 500.5 at
                        // charge 2 gives (500.5 − 1.00728) × 2 = 998.99.
                        un.Add((ymz - Molecule.massProton) * charge);
                        ion.Add(inten);
                        // Stores the absolute isotope number. With IsotopePatternStart −1, the
                        // members are labelled −1, 0, 1, and so on.
                        ini.Add(j + isotopePatternStart);
                    }
                }
                // The first kept member's mass is the reference for CalcIntensity; if no member is
                // kept, the intensity is 0.
                ic.Intensity = un.Count > 0 ? Deisotoping.CalcIntensity(un[0], ion, ini) : 0;
            }
        }

        /// <summary>
        /// Gathers distinct member indices from cluster istart onward and stops once at least
        /// capacity have been collected. Whole clusters are added before the check, so a batch can
        /// exceed capacity. For example, with capacity 100 and three distinct members per cluster,
        /// the batch stops at 34 clusters, which is 102 peaks.
        /// </summary>
        private Dictionary<int, TimsPeak> FillCache(int capacity, IList<IsotopeClusterTims> isotopeClusters, int istart)
        {
            HashSet<int> allIndices = new HashSet<int>();
            for (int i = istart; i < isotopeClusters.Count; i++)
            {
                IsotopeClusterTims ic = isotopeClusters[i];
                int[] members = ic.Members;
                foreach (int member in members)
                {
                    allIndices.Add(member);
                }
                if (allIndices.Count >= capacity)
                {
                    break;
                }
            }

            return GetPeaks(allIndices);
        }

        /// <summary>
        /// Makes one pass over all FilePos.Length records and keeps those requested. When a HashSet
        /// is passed, Enumerable.Contains uses its own Contains, so each lookup is constant time.
        /// </summary>
        private Dictionary<int, TimsPeak> GetPeaks(IEnumerable<int> indices)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            var cpeaks = new Dictionary<int, TimsPeak>();
            for (int i = 0; i < FilePos.Length; i++)
            {
                var cPeak = new TimsPeak(dataReader);
                if (indices.Contains(i))
                {
                    cpeaks.Add(i, cPeak);
                }
            }
            return cpeaks;
        }

        public override void EnsureIsotopeClusters()
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
        }

        /// <summary>
        /// Loads the clusters if needed, so reading the count has the side effect of filling
        /// IsotopeClusters.
        /// </summary>
        public override int IsotopeClusterCount
        {
            get
            {
                EnsureIsotopeClusters();
                return IsotopeClusters.Length;
            }
        }

        public override IsotopeCluster GetGenericIsotopeCluster(int index)
        {
            return GetIsotopeCluster(index);
        }

        /// <summary>
        /// Works on a peak the caller already holds and reads nothing from disk. The out values are
        /// copied from the peak, and the m/z applies all three calibrations plus the ppm
        /// recalibration, weighted by the given intensity.
        /// </summary>
        public override double GetMzNodispose(GenericPeak p, out int npoints, out double fwhm, out int firstScanInd,
            out int lastScanInd, double intensity)
        {
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            return p.CalcAverageMz(MzDependentCalibration, intensDependentCalibration, mobDependentCalibration, MassRecalibrationInPpm, intensity);
        }

        /// <summary>
        /// Same as GetMzNodispose, but first loads the peak by random access through its stored
        /// file offset.
        /// </summary>
        public override double GetMz(int peakIndex, out int npoints, out double fwhm, out int firstScanInd,
            out int lastScanInd, double intensity)
        {
            TimsPeak peak = GetPeak(peakIndex);

            fwhm = peak.Fwhm;
            npoints = peak.Count;
            firstScanInd = peak.FirstScanIndex;
            lastScanInd = peak.LastScanIndex;
            double mz = peak.CalcAverageMz(MzDependentCalibration, intensDependentCalibration, mobDependentCalibration, MassRecalibrationInPpm, intensity);
            return mz;
        }

        /// <summary>
        /// Reads the peak the same way, but returns the raw average m/z without any calibration, so
        /// intensity is not used.
        /// </summary>
        public override double GetMzUncalibrated(int peakIndex, out int npoints, out double fwhm, out int firstScanInd,
            out int lastScanInd, double intensity)
        {
            TimsPeak peak = GetPeak(peakIndex);

            fwhm = peak.Fwhm;
            npoints = peak.Count;
            firstScanInd = peak.FirstScanIndex;
            lastScanInd = peak.LastScanIndex;
            double mz = peak.CalcAverageMzUncalibrated();
            return mz;
        }

        /// <summary>
        /// Returns an index-intensity-weighted mean of per-member monoisotopic mass estimates. Each
        /// member with a non-negative isotope number gives its neutral mass from calibrated m/z,
        /// minus the average mass offset for that isotope number. The scan range, point count and
        /// niso cover only the members counted here.
        /// </summary>
        public override double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex, int isotopePatternStart,
            out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso)
        {
            IsotopeClusterTims ic = GetIsotopeCluster(isotopeClusterIndex);
            double m = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int i = 0; i < ic.Count; i++)
            {
                int iso = i + isotopePatternStart;
                // Members before the monoisotopic position have no positive isotope offset to
                // subtract, so the first pass skips them.
                if (iso < 0)
                {
                    continue;
                }

                int pInd = ic.Members[i];

                int scans;
                double fwhm;
                int firstScan;
                int lastScan;
                double mz = GetMz(pInd, out scans, out fwhm, out firstScan, out lastScan, ic.Intensity);
                double mi = (mz - Molecule.massProton) * charge;
                m += Intensities[pInd] * (mi - MolUtil.GetAverageDifferenceToMonoisotope(mi, i + isotopePatternStart));
                intensity += Intensities[pInd];
                firstScanInd = Math.Min(firstScan, firstScanInd);
                lastScanInd = Math.Max(lastScan, lastScanInd);
                npoints += scans;
                niso++;
            }

            // If nothing contributed weight, all members are recomputed, including negative
            // isotope numbers, using the one-isotope offset scaled linearly by the isotope number.
            // This pass leaves npoints, the scan range and niso unchanged.
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int pInd = ic.Members[i];

                    int scans;
                    double fwhm;
                    int firstScan;
                    int lastScan;
                    double mz = GetMz(pInd, out scans, out fwhm, out firstScan, out lastScan, ic.Intensity);
                    double mi = (mz - Molecule.massProton) * charge;
                    m += Intensities[pInd] * (mi - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mi, 1));
                    intensity += Intensities[pInd];
                }
            }
            return m / intensity;
        }

        /// <summary>
        /// Mirrors the calibrated estimate above step for step but uses GetMzUncalibrated, so any
        /// change to one method should also be made to the other.
        /// </summary>
        public override double GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(int isotopeClusterIndex, int isotopePatternStart,
            out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso)
        {
            IsotopeClusterTims ic = GetIsotopeCluster(isotopeClusterIndex);
            double m = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int i = 0; i < ic.Count; i++)
            {
                int iso = i + isotopePatternStart;
                if (iso < 0)
                {
                    continue;
                }

                int pInd = ic.Members[i];

                int scans;
                double fwhm;
                int firstScan;
                int lastScan;
                double mz = GetMzUncalibrated(pInd, out scans, out fwhm, out firstScan, out lastScan, ic.Intensity);
                double mi = (mz - Molecule.massProton) * charge;
                m += Intensities[pInd] * (mi - MolUtil.GetAverageDifferenceToMonoisotope(mi, i + isotopePatternStart));
                intensity += Intensities[pInd];
                firstScanInd = Math.Min(firstScan, firstScanInd);
                lastScanInd = Math.Max(lastScan, lastScanInd);
                npoints += scans;
                niso++;
            }

            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int pInd = ic.Members[i];

                    int scans;
                    double fwhm;
                    int firstScan;
                    int lastScan;
                    double mz = GetMzUncalibrated(pInd, out scans, out fwhm, out firstScan, out lastScan, ic.Intensity);
                    double mi = (mz - Molecule.massProton) * charge;
                    m +=
                        Intensities[pInd] *
                        (mi - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mi, 1));
                    intensity += Intensities[pInd];
                }
            }
            return m / intensity;
        }

        public override int[] GetIsotopeClusterMembers(int index)
        {
            return GetIsotopeCluster(index).Members;
        }

        /// <summary>
        /// Rewrites the whole data file. Each peak is streamed, corrected, written to a temporary
        /// file, and the temporary file then replaces the original. FilePos is not updated here, so
        /// later GetPeak calls depend on each corrected record occupying the same bytes as before.
        /// </summary>
        public override void CorrectMasses(double[] scanDependentCali, bool isPpm, IntensityDetermination intensityDetermination)
        {
            string corPath = dataPath + Suffix.tmp1;
            BinaryWriter bwpeak = BaseLibS.Util.FileUtils.GetBinaryWriter(corPath);
            if (dataReader == null)
            {
                InitReader();
            }
            dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            for (int i = 0; i < PeakCount; i++)
            {
                TimsPeak timsPeak = new TimsPeak(dataReader);
                timsPeak.CorrectMasses(scanDependentCali, isPpm, intensityDetermination);
                timsPeak.Write(bwpeak);
            }
            bwpeak.Close();
            // The reader holds the data file open, so it is closed and nulled before the delete;
            // the next access reopens it through InitReader.
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            File.Delete(dataPath);
            File.Move(corPath, dataPath);
            
        }

        #region DIA windows (ion-mobility peak lists have none)
        public override void EnsureIsotopeClustersDia(int index)
        {
            throw NoDiaWindow(index);
        }

        /// <summary>
        /// Nothing to release: there are no DIA window clusters.
        /// </summary>
        public override void ClearIsotopeClustersDia()
        {
        }

        /// <summary>
        /// Reports zero clusters for every window, so callers that loop over this count never reach
        /// the throwing DIA members.
        /// </summary>
        public override int GetIsotopeClusterCountDia(int index)
        {
            return 0;
        }

        public override int GetIsotopeClusterChargeDia(int i, int diaInd)
        {
            throw NoDiaWindow(diaInd);
        }

        public override double GetIsotopeClusterIntensityDia(int ind, Func<int, GenericPeak> getPeak, int diaIndex)
        {
            throw NoDiaWindow(diaIndex);
        }

        public override double GetMzDia(int peakIndex, out int npoints, out double fwhm, out int firstScanInd,
            out int lastScanInd, double intensity, int diaInd)
        {
            throw NoDiaWindow(diaInd);
        }

        public override double GetFullIsotopePatternMassEstimateNoBootstrapDia(int isotopeClusterIndex,
            int isotopePatternStart, out double intensity, out int npoints, int diaInd)
        {
            throw NoDiaWindow(diaInd);
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so that each member can use "throw
        /// NoDiaWindow(...)" without needing a return value.
        /// </summary>
        private static ArgumentOutOfRangeException NoDiaWindow(int index)
        {
            return new ArgumentOutOfRangeException(nameof(index), index, "Ion-mobility peak lists have no DIA windows.");
        }
        #endregion

        public override int GetIsotopeClusterCharge(int index)
        {
            return GetIsotopeCluster(index).Charge;
        }

        public override double GetIsotopeClusterIntensity(int ind, Func<int, GenericPeak> getPeak)
        {
            return GetIsotopeClusterIntensity(GetIsotopeCluster(ind), getPeak);
        }

        /// <summary>
        /// Delegates to LabelAssembly using this layer's per-peak index intensities.
        /// </summary>
        internal double GetIsotopeClusterIntensity(IsotopeCluster ic, Func<int, GenericPeak> getPeak)
        {
            return LabelAssembly.GetIsotopeClusterIntensity(ic, Intensities, getPeak);
        }

        /// <summary>
        /// Releases the base resources first, then the data reader and the mobility calibration;
        /// both fields are nulled, so a repeated call skips them.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }

            if (mobDependentCalibration != null)
            {
                mobDependentCalibration.Dispose();
                mobDependentCalibration = null;
            }
        }

        /// <summary>
        /// If the mobility calibration file is absent, mobDependentCalibration is left as it was,
        /// which is null unless it was set earlier.
        /// </summary>
        public override void ReadCalibration()
        {
            base.ReadCalibration();
            if (!File.Exists(calibrationPathTims))
            {
                return;
            }
            BinaryReader reader = BaseLibS.Util.FileUtils.GetBinaryReader(calibrationPathTims);
            mobDependentCalibration = new LinearInterpolator(reader);
            reader.Close();
        }

        /// <summary>
        /// Requires mobDependentCalibration to be non-null, for example after ReadCalibration found
        /// a file or Recalibrate4 was called.
        /// </summary>
        public override void WriteCalibration()
        {
            base.WriteCalibration();

            BinaryWriter writer = BaseLibS.Util.FileUtils.GetBinaryWriter(calibrationPathTims);
            mobDependentCalibration.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// The layer takes ownership of li and disposes it in Dispose.
        /// </summary>
        public void Recalibrate4(LinearInterpolator li)
        {
            mobDependentCalibration = li;
        }

        /// <summary>
        /// Maps an MS/MS scan number to its isotope cluster. If there is no match, charge is −1 and
        /// the other outputs are NaN.
        /// </summary>
        public override double GetRt(int scanNumber, out int charge, out double intens, out double ionMobilityInd)
        {
            int i = GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (i != -1)
            {
                IsotopeClusterTims ic = GetIsotopeCluster(i);
                charge = ic.Charge;
                intens = ic.Intensity;
                ionMobilityInd = ic.IonMobilityInd;
                return ic.RetentionTime;
            }
            charge = -1;
            intens = double.NaN;
            ionMobilityInd = double.NaN;
            return double.NaN;
        }

        /// <summary>
        /// Wraps the single cluster in one-element arrays holding its index and its own pattern
        /// start, then uses the base multi-cluster estimate.
        /// </summary>
        public override double GetMassEstimate(int isotopeIndex)
        {
            IsotopeCluster ic = GetIsotopeCluster(isotopeIndex);
            return GetMassEstimate(new[] { isotopeIndex }, new[] { ic.IsotopePatternStart }, new double[1]);
        }

        /// <summary>
        /// Unlike the estimates above, this weights every non-NaN centroid point of every sub-peak
        /// by its original profile intensity. It also returns the median FWHM over all sub-peaks of
        /// the counted members, and negative isotope numbers are skipped.
        /// </summary>
        public double GetFullIsotopePatternMassEstimateNoBootstrapBothTims(IsotopeClusterTims ic, out double fwhm1)
        {
            double m = 0;
            double intensity = 0;
            List<double> fwhms = new List<double>();
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                int iso = i + ic.IsotopePatternStart;
                if (iso < 0)
                {
                    continue;
                }

                int pInd = ic.Members[i];

                TimsPeak tpeak = GetPeak(pInd);
                foreach (Peak peak in tpeak.Peaks)
                {
                    for (int j = 0; j < peak.Count; j++)
                    {
                        double mz = peak.MzCentroid[j];
                        if (!double.IsNaN(mz))
                        {
                            double intens = peak.OrigIntensityProfile[j];
                            intensity += intens;
                            double mi = (mz - Molecule.massProton) * charge;
                            double mmi = MolUtil.GetAverageDifferenceToMonoisotope(mi, iso);
                            m += intens * (mi - mmi);
                        }
                    }
                }
                fwhms.AddRange(tpeak.Fwhms);
            }
            fwhm1 = ArrayUtils.Median(fwhms);
            return m / intensity;
        }

        /// <summary>
        /// Seeks to the stored offset, so access order does not matter, but the reader is left
        /// after this record, which is why sequential readers rewind first.
        /// </summary>
        public TimsPeak GetPeak(int index)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            dataReader.BaseStream.Seek(FilePos[index], SeekOrigin.Begin);
            return new TimsPeak(dataReader);
        }

        /// <summary>
        /// Writes the count followed by each cluster. A null array is replaced by an empty one and
        /// stays assigned, so the file reads back as zero clusters.
        /// </summary>
        public void WriteIsotopeClusters()
        {
            BinaryWriter writer = BaseLibS.Util.FileUtils.GetBinaryWriter(isotopeClusterPath);
            if (IsotopeClusters == null)
            {
                IsotopeClusters = new IsotopeClusterTims[0];
            }

            writer.Write(IsotopeClusters.Length);
            foreach (IsotopeClusterTims ic in IsotopeClusters)
            {
                ic.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Replaces any clusters already loaded with the file's contents.
        /// </summary>
        public void ReadIsotopeClusters()
        {
            BinaryReader reader = BaseLibS.Util.FileUtils.GetBinaryReader(isotopeClusterPath);

            int icCount = reader.ReadInt32();
            IsotopeClusters = new IsotopeClusterTims[icCount];
            for (int i = 0; i < icCount; i++)
            {
                IsotopeClusters[i] = new IsotopeClusterTims(reader);
            }
            reader.Close();
        }

        /// <summary>
        /// peakInds must be sorted ascending for Array.BinarySearch. A freshly opened reader is
        /// used from its current position, which the loop treats as the first record.
        /// </summary>
        public override void ReadPeaks(Cache<int, GenericPeak> cache, int[] peakInds)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            for (int i = 0; i < PeakCount; i++)
            {
                TimsPeak peak = new TimsPeak(dataReader);
                if (Array.BinarySearch(peakInds, i) >= 0)
                {
                    cache.Add(i, peak);
                }
            }
        }

        /// <summary>
        /// Wraps the raw file as an MS1 layer and passes the peak data path built from basePath1.
        /// </summary>
        public void FindLabelPartners(BasicParams mqpar, GroupParams param, int maxTolerance, RawFileLayer rawFile, 
            string basePath1)
        {
            LabelAssemblyTims.FindLabelPartners(mqpar, param, maxTolerance, new RawLayerMs1(rawFile),
                 this,
                basePath1 + Suffix.peaks);
        }

        /// <summary>
        /// Supplies this layer's cluster and peak loaders as delegates to the base implementation.
        /// </summary>
        public override void FindChargePairs(BasicGroupParams par)
        {
            FindChargePairs(par, GetIsotopeCluster, GetPeak);
        }

        public override void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile)
        {
            CalcIntensityCorrection(par, rawFile, GetIsotopeCluster);
        }

        /// <summary>
        /// Loads the MS/MS scan-to-isotope map if needed, then rebuilds the multiplet map from
        /// scratch, storing [isotope index, 0, 0] for each scan.
        /// </summary>
        public void CreateMsmsScanNumberToMultipletInfo()
        {
            if (msmsScanNumberToIsotopeIndex == null)
            {
                ReadScanInfoIso();
            }

            msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            foreach (int scanNumber in msmsScanNumberToIsotopeIndex.Keys)
            {
                msmsScanNumberToMultipletInfo.Add(scanNumber, new[] { msmsScanNumberToIsotopeIndex[scanNumber], 0, 0 } );
            }
        }

        /// <summary>
        /// multipletId is used directly as a cluster index. The casts truncate toward zero, so a
        /// mobility index of 412.8 becomes 412.
        /// </summary>
        public void GetImsInd(int multipletId, out int imsMean, out int imsMin, out int imsMax)
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
            imsMean = (int)IsotopeClusters[multipletId].IonMobilityInd;
            imsMin = (int)IsotopeClusters[multipletId].IonMobilityIndMin;
            imsMax = (int)IsotopeClusters[multipletId].IonMobilityIndMax;
        }
    }
}
