using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Neucode;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Features
{
    /// <summary>
    /// Steps and helpers of MS1 feature detection shared by the peak list layers and the work
    /// tasks.
    /// </summary>
    public static partial class FeatureDetectionUtil
    {
        /// <summary>
        /// Number of resamples of <see cref="BootstrapWeightedMean"/>.
        /// </summary>
        public const int bootstrapCount = 150;

        /// <summary>
        /// Intensity-weighted mean of the values, averaged over bootstrap resamples (drawn with
        /// replacement, with a fixed seed so that the result is reproducible). NaN for no values.
        /// </summary>
        public static double BootstrapWeightedMean(IList<double> values, IList<double> weights)
        {
            int n = values.Count;
            if (n == 0)
            {
                return double.NaN;
            }
            if (n == 1)
            {
                return values[0];
            }
            Random2 random = new Random2(7);
            double sum = 0;
            int count = 0;
            for (int b = 0; b < bootstrapCount; b++)
            {
                double sumW = 0;
                double sumWx = 0;
                for (int i = 0; i < n; i++)
                {
                    int k = random.Next(n);
                    sumW += weights[k];
                    sumWx += weights[k] * values[k];
                }
                if (sumW > 0)
                {
                    sum += sumWx / sumW;
                    count++;
                }
            }
            return count > 0 ? sum / count : WeightedMean(values, weights);
        }

        private static double WeightedMean(IList<double> values, IList<double> weights)
        {
            double sumW = 0;
            double sumWx = 0;
            for (int i = 0; i < values.Count; i++)
            {
                sumW += weights[i];
                sumWx += weights[i] * values[i];
            }
            return sumW > 0 ? sumWx / sumW : values.Average();
        }

        /// <summary>
        /// Neutral mass of the lightest label state of the multiplet from the uncalibrated centre
        /// m/z of all member peaks: each peak's mass is moved to the monoisotopic position (by the
        /// averagine isotope spacing) and to the first label state (minus the label mass
        /// difference), and the peaks are averaged weighted by their intensity.
        /// </summary>
        public static double GetUncalibratedMultipletMass(Multiplet multiplet, Func<int, IsotopeCluster> getIsotopeCluster,
            IList<double> centerMz, IList<double> intensities)
        {
            double sumW = 0;
            double sumWm = 0;
            for (int i = 0; i < multiplet.IsotopeClusterIndices.Length; i++)
            {
                int icInd = multiplet.IsotopeClusterIndices[i];
                if (icInd < 0)
                {
                    continue;
                }
                IsotopeCluster ic = getIsotopeCluster(icInd);
                int start = multiplet.IsotopePatternStarts[i];
                for (int j = 0; j < ic.Members.Length; j++)
                {
                    int peakInd = ic.Members[j];
                    double mass = (centerMz[peakInd] - Molecule.massProton) * ic.Charge;
                    mass -= MolUtil.GetAverageDifferenceToMonoisotope(mass, j + start) + multiplet.MassDiffs[i];
                    double w = intensities[peakInd];
                    sumW += w;
                    sumWm += w * mass;
                }
            }
            return sumW > 0 ? sumWm / sumW : double.NaN;
        }

        /// <summary>
        /// Isotope clusters from the peak indices and charges found by deisotoping; the members of
        /// each cluster are ordered by increasing m/z.
        /// </summary>
        public static IsotopeCluster[] CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges,
            double[] centerMz)
        {
            IsotopeCluster[] result = new IsotopeCluster[clusterInd.Count];
            for (int i = 0; i < result.Length; i++)
            {
                int[] members = clusterInd[i].OrderBy(p => centerMz[p]).ToArray();
                result[i] = new IsotopeCluster(members, clusterCharges[i]);
            }
            return result;
        }

        /// <summary>
        /// Writes the charge pairs and the intensity correction of a peak list after
        /// FindChargePairs and CalcIntensityCorrection.
        /// </summary>
        public static void Write2(GenericPeakListLayer peakList)
        {
            peakList.WriteChargePairs();
            peakList.WriteIntensityCorrection();
        }

        /// <summary>
        /// Relative m/z window within which the precursor of an MS/MS scan is assigned to a peak
        /// eluting at the time of the scan.
        /// </summary>
        public const double msmsMatchInterval = 2e-5;

        /// <summary>
        /// MS1 feature detection of one raw file (one task per file): peak detection (for NeuCode
        /// runs also on the high-resolution scans, followed by merging into NeuCode clusters; for
        /// DIA runs also in each isolation window), isotope clusters, assignment of the MS/MS
        /// scans to the peaks at their precursor m/z, label partners, the MS/MS scans of each
        /// peak, isotope cluster and multiplet, charge pairs and intensity correction. Everything
        /// is written to the run's folder, which is emptied first.
        /// </summary>
        public static void DetectFeatures(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (fileIndex >= mqpar.FileCount)
            {
                return;
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            LcmsRunType runType = param.lcmsRunType;
            Run run = new Run(mqpar.RawFilePath(fileIndex));
            RunLayer layer = run.GetPosLayer();
            RawFileLayer rawFile = layer.RawFileLayer;
            string basePath = layer.BasePath;
            string dir = Path.GetDirectoryName(basePath);
            FileUtils.Rmdir(dir);
            Directory.CreateDirectory(dir);
            bool neucode = Equals(runType, LcmsRunTypes.neuCode);
            bool highRes = rawFile.Ms1ResolutionValues.Length > 1;
            IRawLayer ms1 = new RawLayerMs1(rawFile);
            if (neucode)
            {
                ms1 = !highRes
                    ? new RawLayerMs1(rawFile, param.neucodeResolution, param.neucodeResolutionInMda)
                    : param.neucodeInSilicoLowRes
                        ? new RawLayerMs1(rawFile, rawFile.GetMs1IndsForResolution(1), param.neucodeResolution,
                            param.neucodeResolutionInMda)
                        : new RawLayerMs1(rawFile, rawFile.GetMs1IndsForResolution(0));
            }
            PeakDetection.Detect(param, ms1, basePath + Suffix.peaks, double.NaN, double.NaN, true, false, false);
            PeakListLayer peakList = layer.PeakListLayer;
            peakList.SetIndexData(true);
            peakList.WriteCount();
            if (neucode)
            {
                string neucodePath = basePath + Suffix.peaks + Suffix.neucode;
                IRawLayer high = highRes ? new RawLayerMs1(rawFile, rawFile.GetMs1IndsForResolution(1)) : new RawLayerMs1(rawFile);
                PeakDetection.Detect(param, high, neucodePath, double.NaN, double.NaN, true, false, false);
                MoveFile(neucodePath + "I", basePath + Suffix.peaksNeucodeI);
                peakList.SetIndexDataNeucode();
                NeucodeCluster.RewirePeaks(layer, peakList, rawFile, param);
                peakList.SetIndexData(true);
            }
            int[][] diaWindows = runType is DiaRunType ? rawFile.GetDiaMs2Indices() : new int[0][];
            for (int i = 0; i < diaWindows.Length; i++)
            {
                string diaPath = basePath + Suffix.peaks + ".dia" + i;
                PeakDetection.Detect(param, new RawLayerMs2(rawFile, diaWindows[i]), diaPath, double.NaN, double.NaN,
                    false, false, true);
                MoveFile(diaPath + "I", diaPath + "i");
                peakList.SetIndexDataDia(i);
            }
            if (diaWindows.Length > 0)
            {
                peakList.SetIndexDataDiaCount(diaWindows.Length);
            }
            peakList.FindIsotopeClusters(param, neucode, rawFile);
            MatchMsmsToPeaks(peakList, rawFile);
            // Partners may lie up to one isotope off per additional MS1 mass range.
            int maxTolerance = (Math.Max(1, rawFile.Ms1MassRangeCount) - 1) * 2 + 1;
            peakList.FindLabelPartners(runType, mqpar, param, maxTolerance, rawFile, basePath);
            // Label assembly sets the multiplet of each isotope cluster, so the clusters are
            // written after it.
            peakList.WriteIsotopeClusters();
            for (int i = 0; i < diaWindows.Length; i++)
            {
                peakList.WriteIsotopeClustersDia(i);
            }
            peakList.WriteMultiplets();
            peakList.CreateMsmsScanInfo(rawFile.Ms2ScanNumbers);
            peakList.SetRawInfo(rawFile.Ms2ScanNumbers, ToDoubles(rawFile.Ms1Rt), ToDoubles(rawFile.Ms2Rt));
            peakList.WriteMzrtInfo();
            peakList.FindChargePairs(param);
            peakList.CalcIntensityCorrection(param, rawFile);
            Write2(peakList);
            peakList.WriteCounts(runType, rawFile);
            peakList.WriteVersion();
            run.DeepDispose();
        }

        /// <summary>
        /// Assigns each MS/MS scan to the peaks whose m/z is within <see cref="msmsMatchInterval"/>
        /// of its monoisotopic precursor m/z and that elute at its time; peaks of isotope clusters
        /// are served first, and every scan goes to one peak only.
        /// </summary>
        private static void MatchMsmsToPeaks(GenericPeakListLayer peakList, RawFileLayer rawFile)
        {
            double[] ms2Mz = rawFile.Ms2MonoisotopicMz ?? new double[0];
            double[] ms2Times = ToDoubles(rawFile.Ms2Rt);
            int[] order = ArrayUtils.Order(ms2Mz);
            double[] sortedMs2Mz = ArrayUtils.SubArray(ms2Mz, order);
            int[][] matches = new int[peakList.PeakCount][];
            HashSet<int> taken = new HashSet<int>();
            FeatureDetectionTimsUtil.MatchInterval(peakList, matches, order, sortedMs2Mz, ms2Mz, ms2Times, taken,
                msmsMatchInterval, true);
            FeatureDetectionTimsUtil.MatchInterval(peakList, matches, order, sortedMs2Mz, ms2Mz, ms2Times, taken,
                msmsMatchInterval, false);
            MatchIsolationWindows(peakList, rawFile, matches, ms2Mz, ms2Times, taken);
            peakList.MsmsMatches = matches;
            peakList.WriteMsmsMatches();
        }

        /// <summary>
        /// MS/MS scans without a monoisotopic precursor m/z (formats that give only the parent m/z
        /// and the isolation window) go to the peak in their isolation window that elutes at their
        /// time: a peak of an isotope cluster first, and among these the one nearest the parent m/z.
        /// </summary>
        private static void MatchIsolationWindows(GenericPeakListLayer peakList, RawFileLayer rawFile, int[][] matches,
            double[] ms2Mz, double[] ms2Times, HashSet<int> taken)
        {
            double[] centerMz = peakList.CenterMz;
            int[] order = ArrayUtils.Order(centerMz);
            double[] sortedMz = ArrayUtils.SubArray(centerMz, order);
            for (int i = 0; i < ms2Mz.Length; i++)
            {
                if (taken.Contains(i) || ms2Mz[i] > 0)
                {
                    continue;
                }
                double parentMz = rawFile.GetMs2ParentMz(i, 0);
                int best = -1;
                int j = Array.BinarySearch(sortedMz, rawFile.GetMs2IsolationMin(i));
                for (j = j < 0 ? ~j : j; j < sortedMz.Length && sortedMz[j] <= rawFile.GetMs2IsolationMax(i); j++)
                {
                    int p = order[j];
                    if (ms2Times[i] < peakList.MinTimes[p] || ms2Times[i] > peakList.MaxTimes[p])
                    {
                        continue;
                    }
                    bool iso = peakList.IsotopeClusterIndices[p] >= 0;
                    if (best < 0 || (iso != peakList.IsotopeClusterIndices[best] >= 0
                        ? iso : Math.Abs(centerMz[p] - parentMz) < Math.Abs(centerMz[best] - parentMz)))
                    {
                        best = p;
                    }
                }
                if (best >= 0)
                {
                    matches[best] = matches[best] == null ? new[] {i} : matches[best].Concat(new[] {i}).OrderBy(x => x).ToArray();
                    taken.Add(i);
                }
            }
        }

        /// <summary>
        /// Mass estimates of the multiplets of one raw file from all their peaks (calibrated when a
        /// calibration exists), written with the multiplets. With these precursor masses the MS/MS
        /// spectra of the file are then written as peak lists for the first search (the main
        /// search's are rewritten from them by MS/MS preparation for main search).
        /// </summary>
        public static void PrecalcMasses(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (fileIndex >= mqpar.FileCount)
            {
                return;
            }
            Run run = new Run(mqpar.RawFilePath(fileIndex));
            RunLayer layer = run.GetPosLayer();
            PeakListLayer peakList = layer.PeakListLayer;
            peakList.PrecalcMasses(100000);
            peakList.WriteMultiplets();
            MsmsFileWriting.PrepareMsms(layer, layer.RawFileLayer, peakList, mqpar.GetGroupParamsForFile(fileIndex), true, mqpar);
            run.DeepDispose();
        }

        /// <summary>
        /// Fits per raw file how the bootstrap mass error of an isotope cluster relates to the
        /// actual mass deviations of identified peptides: the deviations in units of the bootstrap
        /// error (scaled to a standard deviation by sqrt(pi / 2)) are fitted linearly in the mass.
        /// With fewer than minPoints identifications the default normalization is written.
        /// </summary>
        public static void CalcErrorCorrection(string mqparFile, int taskIndex)
        {
            const int minPoints = 20;
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++)
            {
                Run run = new Run(mqpar.RawFilePath(fileIndex));
                RunLayer layer = run.GetPosLayer();
                PeakListLayer peakList = layer.PeakListLayer;
                Identifications iden = layer.IsotopeIdentifications;
                List<double> masses = new List<double>();
                List<double> ratios = new List<double>();
                int[] scanNumbers = iden.ScanNumbers;
                for (int i = 0; i < scanNumbers.Length; i++)
                {
                    if (!iden.IsHighestScoringCorrect(i))
                    {
                        continue;
                    }
                    int isoInd = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumbers[i]);
                    if (isoInd < 0)
                    {
                        continue;
                    }
                    IsotopeCluster ic = peakList.GetIsotopeCluster(isoInd);
                    double err = RunLayer.GetMassErrorEstimate(new[] {isoInd}, new[] {ic.IsotopePatternStart},
                        new double[1], peakList.IsotopeClusters, new PeakListLayerMs1(peakList));
                    AndromedaPeptide ap = iden.GetBestAndromedaPeptide(i);
                    if (!(err > 0) || double.IsNaN(ap.DeltaMass))
                    {
                        continue;
                    }
                    masses.Add(ap.Mass);
                    ratios.Add(Math.Abs(ap.DeltaMass) / err * Math.Sqrt(Math.PI / 2));
                }
                peakList.MassErrorNormalization = masses.Count < minPoints ? null : FitLine(masses, ratios);
                peakList.WriteMassErrorNorm();
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Least-squares line y = a + b x; a constant (the mean) when the x values do not vary.
        /// </summary>
        private static AutocorrFitfunc FitLine(IList<double> x, IList<double> y)
        {
            double mx = x.Average();
            double my = y.Average();
            double sxx = 0;
            double sxy = 0;
            for (int i = 0; i < x.Count; i++)
            {
                sxx += (x[i] - mx) * (x[i] - mx);
                sxy += (x[i] - mx) * (y[i] - my);
            }
            double b = sxx > 0 ? sxy / sxx : 0;
            return new AutocorrFitfunc(my - b * mx, b);
        }

        /// <summary>
        /// Centroids of an MS/MS spectrum recorded in profile mode.
        /// </summary>
        public static CentroidList DetectPeaks(MsInstrument.CentroidApproach centroidApproach, double[] masses,
            double[] intensities)
        {
            Spectrum spectrum = new Spectrum(masses, intensities);
            CentroidList result = PeakDetection.DetectPeaks(centroidApproach, spectrum, double.NaN, double.NaN,
                SignalType.Profile, false, 0, false);
            spectrum.Dispose();
            return result;
        }

        private static double[] ToDoubles<T>(IList<T> x)
        {
            double[] result = new double[x?.Count ?? 0];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToDouble(x[i]);
            }
            return result;
        }

        /// <summary>
        /// Renames a file written under another name (replacing an existing target).
        /// </summary>
        private static void MoveFile(string from, string to)
        {
            if (from == to || !File.Exists(from))
            {
                return;
            }
            if (File.Exists(to) && !string.Equals(Path.GetFullPath(from), Path.GetFullPath(to),
                StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(to);
            }
            File.Move(from, to);
        }

        /// <summary>
        /// Removes what the processing of one raw file left in the temporary folder: the copy of
        /// the raw file, its index file and its base folder. Nothing to do without temporary
        /// folder or for an index beyond the files.
        /// </summary>
        public static void CleanupTmpFolder(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (fileIndex >= mqpar.FileCount || !mqpar.HasTempFolder())
            {
                return;
            }
            string tempBaseFolder = mqpar.TempBaseFolder(fileIndex);
            if (Directory.Exists(tempBaseFolder))
            {
                FileUtils.Rmdir(tempBaseFolder);
            }
            FileUtils.DeleteFile(mqpar.TempIndexFilePath(fileIndex));
            FileUtils.DeleteFile(mqpar.TempRawFilePath(fileIndex));
        }
    }
}
