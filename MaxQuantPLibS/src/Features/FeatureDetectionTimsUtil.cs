/*
 * Runs the ion-mobility (tims) DDA processing stages for one raw file: per-slice peak detection in
 * ion-mobility windows, linking peaks between neighbouring slices, clustering those links into 4D
 * peaks, isotope clustering with matching of PASEF MS/MS events to peaks, and extraction of MS/MS
 * spectra into peak-list files for the first and main searches. The stages pass data through files
 * under the layer's BasePath: slice peak lists, "_n_.connect" link files, ".clusters" and
 * ".clusterInd", ".peaks" with its index and count files, the written MS/MS matches, and the apl
 * text, binary and index files. Each stage reads what an earlier one wrote, so they must run in
 * order: slice detection and slice matching, then ClusterFeatures, then FindIsotopeClusters, then
 * PrepareMsms with firstSearch true, then with firstSearch false. The main-search pass only
 * re-reads spectra that the first-search pass stored, keeping the same scan numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Ms;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantLibS.Utils;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Search;
using MaxQuantPLibS.Work;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using Peak = MaxQuantLibS.Data.Peak;
using TimsPeak = MaxQuantLibS.Data.TimsPeak;
using CentroidApproach = MsLib.Instrument.MsInstrument.CentroidApproach;

namespace MaxQuantPLibS.Features
{
    public static class FeatureDetectionTimsUtil
    {
        /// <summary>
        /// Entry point for MS/MS extraction of one file. It rejects any run type other than timsDda
        /// with an exception, then picks the TDF (PASEF) or UIMF path from the raw reader's name.
        /// The firstSearch flag picks between building spectra from raw data and rewriting the apl
        /// from spectra stored by an earlier first-search call.
        /// </summary>
        public static void PrepareMsms(string mqparFile, int fileIndex, string infoFolder, bool firstSearch)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            var resolution = param.timsResolution;

            var rawFilePath = mqpar.RawFilePath(fileIndex);

            // A file index at or past FileCount ends the call without writing anything.
            if (fileIndex >= mqpar.FileCount) return;

            var lcmsRunType = param.lcmsRunType;
            if (!lcmsRunType.Equals(LcmsRunTypes.timsDda))
            {
                throw new Exception("Wrong lcms run type.");
            }

            var run = new TimsRun(rawFilePath);
            // Only a reader whose Name is exactly "Bruker TDF" takes the PASEF path; every other
            // reader goes to the UIMF path.
            var tdf = run.RawFile.Name.Equals("Bruker TDF");
            if (tdf)
            {
                PrepareMsmsTdf(run, firstSearch, resolution, mqpar, param);
            }
            else
            {
                PrepareMsmsUimf(run, firstSearch, resolution, mqpar, param);
            }
        }

        /// <summary>
        /// The TDF path needs no precursor-window matching here, because PASEF events were already
        /// matched to peaks in MatchMsmsToPeaks. FindMatchingMsmsTdf only supplies the mass-sorted
        /// cluster order.
        /// </summary>
        private static void PrepareMsmsTdf(TimsRun run, bool firstSearch, double resolution, MaxQuantParams mqpar, GroupParams param)
        {
            var layer = run.GetPosLayer();
            var basePath = layer.BasePath;
            var rawFile = layer.RawFileLayer;

            int[] order = FindMatchingMsmsTdf(basePath);

            // The main search reads the .aplBin and .aplInd files written by the first search, so
            // a first-search call for the same file must have finished before this branch runs.
            if (firstSearch)
            {
                ExtractMsmsFirstSearchTdf(rawFile, basePath, resolution, mqpar, order, run.RawFileName, param, run);
            }
            else
            {
                ExtractMsmsMainSearchTdf(basePath, mqpar, run.RawFileName, param);
            }
        }

        /// <summary>
        /// UIMF variant. FindMatchingMsms assigns MS2 frame ranges to every isotope cluster and
        /// writes them with WriteIsotopeClusters before ExtractMsmsFirstSearch builds its own
        /// PeakListLayerTims from the same base path.
        /// </summary>
        private static void PrepareMsmsUimf(TimsRun run, bool firstSearch, double resolution, MaxQuantParams mqpar, GroupParams param)
        {
            var layer = run.GetPosLayer();
            var basePath = layer.BasePath;
            var rawFile = layer.RawFileLayer;

            int[] order = FindMatchingMsms(rawFile, basePath);

            if (firstSearch)
            {
                ExtractMsmsFirstSearch(rawFile, basePath, resolution, mqpar, order, run.RawFileName, param, run);
            }
            else
            {
                ExtractMsmsMainSearch(basePath, mqpar, run.RawFileName, param);
            }
        }

        /// <summary>
        /// Visits isotope clusters in ascending mass order (the order array). For each MS2 frame
        /// range matched to a cluster, it sums the MS2 spectrum over the cluster's ion-mobility
        /// FWHM, processes and filters it, and gives every surviving spectrum the next consecutive
        /// scan number. Each spectrum goes to the text apl buffer and to the binary SpecBuffer, and
        /// its scan number is mapped to the cluster index. Afterwards the binary index, cluster
        /// data, search parameters and several scan-info files are written.
        /// </summary>
        private static void ExtractMsmsFirstSearch(RawFileLayer rawFile, string basePath, double resolution, MaxQuantParams mqpar, IList<int> order, string rawFileName, GroupParams param, TimsRun run)
        {
            bool removePrecursor = param.timsRemovePrecursor;
            var massAnalyzer = MsmsMassAnalyzer.tof;
            var massAnalyzerName = massAnalyzer.Name;

            string msmsFileBin = basePath + Suffix.aplBin;
            string msmsFileInd = basePath + Suffix.aplInd;

            var ft = FragmentationType.FromEnum(FragmentationTypeEnum.Hcd);
            var ftd = mqpar.msmsParams[massAnalyzerName];

            var peakList = new PeakListLayerTims(basePath);
            // Consecutive scan numbers starting at 0 across all clusters of the file. Each number
            // is the key in msmsScanNumberToIsotopeIndex, the Index in the apl title, and the
            // number the main search later uses to find the cluster again.
            int rawFileScanNumberAndromeda = 0;
            var apl = basePath + Suffix.apl;
            SpecBuffer specBuffer = new SpecBuffer();
            AplBuffer aplBuffer = new AplBuffer();
            StreamWriter writer = new StreamWriter(apl);
            var msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();
            BinaryWriter binaryWriter = FileUtils.GetBinaryWriter(msmsFileBin);

            List<long> filePosMeta = new List<long>();
            List<int> fileScanNumbers = new List<int>();
            // ii walks the sorted positions, and i = order[ii] is the real cluster index stored in
            // the scan-number map.
            for (int ii = 0; ii < peakList.IsotopeClusterCount; ii++)
            {
                int i = order[ii];
                var ic = peakList.GetIsotopeCluster(i);
                double mz = ic.Mass;
                int charge = ic.Charge;
                // Treats ic.Mass as a neutral mass and converts it to the protonated precursor
                // m/z; for example Mass 2000 with charge 2 gives 1000 + proton mass, about
                // 1001.007.
                double mzCharge = mz / charge + Molecule.massProton;

                List<int> goodInds = new List<int>();
                for (int j = 0; j < ic.MsmsFrameInds.Length; j++)
                {
                    int frameStart = ic.MsmsFrameInds[j][0];
                    int frameEnd = ic.MsmsFrameInds[j][1];
                    // The ion-mobility bounds are the cluster's FWHM indices rounded to integers.
                    // The frame range comes from the start and end MS2 indices that
                    // FindMatchingMsms stored.
                    Spectrum s = rawFile.GetMs2Spectrum(frameStart, frameEnd,
                        (int) Math.Round(ic.IonMobilityIndFwhmMin), (int) Math.Round(ic.IonMobilityIndFwhmMax), false,
                        resolution, double.NaN, double.NaN);
                    // This indexes the MS2 fragmentation types with the first MS2 index of the range.
                    bool cidpqd = rawFile.ms2FragmentationTypes[frameStart] == FragmentationTypeEnum.Cid;
                    var spec = MsmsFileWriting.ProcessMsmsSpectrum(charge, mzCharge, removePrecursor, ftd, s.Masses, s.Intensities,
                        CentroidApproach.None, SignalType.Profile, 3, false, massAnalyzer.Name, ft.Name, cidpqd, null, ComplementaryReporterType.None, mqpar.complementaryIonPpm);
                    spec.RemoveBelow(10);
                    spec.IntensityThreshold(param.timsMinMsmsIntensity);
                    // A spectrum left empty by the two filters gets no scan number, and its range
                    // index j is left out of goodInds.
                    if (spec.Count == 0) continue;
                    goodInds.Add(j);

                    ProcessApl(spec, rawFileName, rawFileScanNumberAndromeda, aplBuffer, mzCharge, charge, FragmentationTypeEnum.Hcd);
                    specBuffer.Add(spec, massAnalyzerName, "HCD");
                    // Dictionary.Add throws on a duplicate key; the counter is incremented after
                    // every add, so keys never repeat within one call.
                    msmsScanNumberToIsotopeIndex.Add(rawFileScanNumberAndromeda, i);
                    fileScanNumbers.Add(rawFileScanNumberAndromeda);
                    rawFileScanNumberAndromeda++;
                }

                // Flushes the buffered apl text and runs a collection after clusters 100, 200 and
                // so on, so the text does not pile up for the whole file. The final partial batch
                // is flushed after the loop.
                if (ii % 100 == 0 && ii > 0)
                {
                    FlushAplBuffers(writer, aplBuffer);
                    GC.Collect();
                }

                // Cuts the cluster's MsmsFrameInds down to the ranges that gave a spectrum.
                // WriteIsotopeClusters below stores these trimmed ranges.
                ic.MsmsFrameInds = ic.MsmsFrameInds.SubArray(goodInds);
            }

            FlushAplBuffers(writer, aplBuffer);

            // Binary spectra are kept in SpecBuffer for the whole file and written only here. The
            // filled filePosMeta list and the scan-number list then make up the new MsmsData
            // attached to the run's positive layer.
            specBuffer.Flush(binaryWriter, filePosMeta);
            writer.Close();
            binaryWriter.Close();

            var filePosMetaArray = filePosMeta.ToArray();
            var fileScanNumberArrays = fileScanNumbers.ToArray();
            run.GetPosLayer().MsmsData = new MsmsData(msmsFileBin, msmsFileInd, filePosMetaArray, fileScanNumberArrays);

            // The scan-number map must be on the peak list before the scan-info and cluster files
            // are written and before CreateMsmsScanNumberToMultipletInfo runs.
            peakList.msmsScanNumberToIsotopeIndex = msmsScanNumberToIsotopeIndex;

            peakList.WriteScanInfoIso();
            peakList.WriteIsotopeClusters();

            // The true argument asks for first-search settings; the main-search methods make the
            // same call with false and overwrite the same .apar file.
            var sep = (AndromedaParams) (param.GetSearchEngineParams(true, mqpar).Clone());
            WriteSearchEngineParams(apl, sep, ft, ftd, mqpar.numberOfCandidatesMsms);

            // After the multiplet map is built, raw scan numbers and retention times are set
            // before the multiplet and m/z–RT info are written. The charge pairs and intensity
            // correction come after those writes, ahead of Write2.
            peakList.CreateMsmsScanNumberToMultipletInfo();

            peakList.SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
            peakList.WriteScanInfoMulti();
            peakList.WriteScanInfoIso();
            peakList.WriteMzrtInfo();
            peakList.FindChargePairs(param);
            peakList.CalcIntensityCorrection(param, rawFile);
            
            
            FeatureDetectionUtil.Write2(peakList);

            peakList.FillIntensityPercentage(rawFile);
            peakList.FillPrecursorIntensity(rawFile, peakList);
        }

        /// <summary>
        /// Runs no spectrum processing. It reads the spectra stored by the first search, finds each
        /// one's isotope cluster through the scan-number map, and writes a new apl with the same
        /// scan numbers and main-search parameters. It throws or fails if the first-search binary
        /// files or map are missing.
        /// </summary>
        private static void ExtractMsmsMainSearch(string basePath, MaxQuantParams mqpar, string rawFileName, GroupParams param)
        {
            var massAnalyzer = MsmsMassAnalyzer.tof;
            var massAnalyzerName = massAnalyzer.Name;

            var ft = FragmentationType.FromEnum(FragmentationTypeEnum.Hcd);
            var ftd = mqpar.msmsParams[massAnalyzerName];

            var peakList = new PeakListLayerTims(basePath);

            string apl = basePath + Suffix.apl;
            var aplBuffer = new AplBuffer();
            StreamWriter writer = new StreamWriter(apl);

            var msmsFileBin = basePath + Suffix.aplBin;
            var msmsFileInd = basePath + Suffix.aplInd;

            // Built from the two paths alone, unlike the first search, which also passed file
            // positions and scan numbers. ReadIndex is called before ScanNumbers is read.
            MsmsData msmsData = new MsmsData(msmsFileBin, msmsFileInd);
            msmsData.ReadIndex();

            var scanNumbers = msmsData.ScanNumbers;

            int iii = 0;
            foreach (var scanNumberMsms in scanNumbers)
            {
                var spec = msmsData.GetSpectrumFromScanNumber(scanNumberMsms);
                // The scan number leads back to the cluster whose precursor m/z and charge head
                // the apl block, as in the first search.
                var isoInd = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumberMsms);

                var ic = peakList.GetIsotopeCluster(isoInd);
                double mz = ic.Mass;
                int charge = ic.Charge;
                double mzCharge = mz/charge + Molecule.massProton;
                ProcessApl(spec, rawFileName, scanNumberMsms, aplBuffer, mzCharge, charge, FragmentationTypeEnum.Hcd);

                // Here the flush cadence counts spectra, not clusters: every 100th spectrum after
                // the first.
                if (iii%100 == 0 && iii > 0)
                {
                    FlushAplBuffers(writer, aplBuffer);
                    GC.Collect();
                }

                iii++;
            }

            FlushAplBuffers(writer, aplBuffer);
            writer.Close();

            var sep = (AndromedaParams) (param.GetSearchEngineParams(false, mqpar).Clone());
            WriteSearchEngineParams(apl, sep, ft, ftd, mqpar.numberOfCandidatesMsms);
        }

        /// <summary>
        /// PASEF variant of the first-search extraction. For each cluster in mass order, it
        /// collects the PASEF MS/MS events matched to any of the cluster's member peaks, reads each
        /// event's single MS2 frame limited to that event's scan range, and then either processes
        /// each spectrum on its own or, with timsCollapseMsms, sums them into one spectrum per
        /// cluster. Output files and the later steps match the UIMF first search.
        /// </summary>
        private static void ExtractMsmsFirstSearchTdf(RawFileLayer rawFile, string basePath, double resolution,
            MaxQuantParams mqpar, IList<int> order, string rawFileName, GroupParams param, TimsRun run)
        {
            // With collapse, a cluster yields at most one spectrum and so at most one scan number;
            // without it, each matched PASEF event can yield its own spectrum.
            bool collapse = param.timsCollapseMsms;
            bool removePrecursor = param.timsRemovePrecursor;
            var massAnalyzer = MsmsMassAnalyzer.tof;
            var massAnalyzerName = massAnalyzer.Name;

            string apl = basePath + Suffix.apl;
            string msmsFileBin = basePath + Suffix.aplBin;
            string msmsFileInd = basePath + Suffix.aplInd;

            var ft = FragmentationType.FromEnum(FragmentationTypeEnum.Hcd);
            var ftd = mqpar.msmsParams[massAnalyzerName];

            var peakList = new PeakListLayerTims(basePath);
            int rawFileScanNumberAndromeda = 0;
            SpecBuffer specBuffer = new SpecBuffer();
            AplBuffer aplBuffer = new AplBuffer();
            StreamWriter writer = new StreamWriter(apl);
            var msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();

            BinaryWriter binaryWriter = FileUtils.GetBinaryWriter(msmsFileBin);
            List<long> filePosMeta = new List<long>();
            List<int> fileScanNumbers = new List<int>();

            // The matches come from MatchMsmsToPeaks during FindIsotopeClusters and are read back
            // from disk when not already in memory. That stage must therefore have run for this
            // base path.
            if (peakList.MsmsMatches == null)
            {
                peakList.ReadMsmsMatches();
            }
            for (int ii = 0; ii < peakList.IsotopeClusterCount; ii++)
            {
                List<Spectrum> specs = null;
                if (collapse)
                {
                    specs = new List<Spectrum>();
                }

                int i = order[ii];
                var ic = peakList.GetIsotopeCluster(i);
                // -1 marks a cluster with no accepted spectrum. Process overwrites it on each
                // accepted spectrum, so with several spectra the cluster keeps the last scan
                // number.
                ic.MsmsScanNumber = -1;
                double mz = ic.Mass;
                int charge = ic.Charge;
                double mzCharge = mz / charge + Molecule.massProton;

                // Members are peak indices; MsmsMatches is indexed by peak, and a null entry means
                // no event was matched to that peak.
                foreach (var cind in ic.Members)
                {
                    var matches = peakList.MsmsMatches[cind];
                    if (matches == null) continue;

                    foreach (int match in matches)
                    {
                        PasefFrameMsMsInfo pasefInfo = rawFile.GetPasefMsmsInfo(match);
                        var frame = pasefInfo.Frame;
                        // The event's Frame is a frame scan number and is turned into an MS2
                        // index. Start and end are that same index, so one frame is read;
                        // ScanNumEnd is reduced by one here.
                        var frameInd = rawFile.GetMs2IndexFromScanNumber(frame);
                        Spectrum s = rawFile.GetMs2Spectrum(frameInd, frameInd, pasefInfo.ScanNumBegin, pasefInfo.ScanNumEnd-1, false,
                            resolution, double.NaN, double.NaN);
                        if (collapse)
                        {
                            specs.Add(s);
                        }
                        else
                        {
                            Process(charge, mzCharge, removePrecursor, ftd, s, massAnalyzer, ft, mqpar, param, rawFileName,
                                ref rawFileScanNumberAndromeda, aplBuffer, FragmentationTypeEnum.Hcd, specBuffer, massAnalyzerName, msmsScanNumberToIsotopeIndex,
                                i, fileScanNumbers, ic);
                        }
                    }
                }

                // Combine returns null when no events were collected, and then the cluster gets no
                // spectrum.
                if (collapse)
                {
                    var m = Combine(specs.ToArray(), resolution);
                    if (m != null)
                    {
                        Process(charge, mzCharge, removePrecursor, ftd, m, massAnalyzer, ft, mqpar, param, rawFileName,
                            ref rawFileScanNumberAndromeda, aplBuffer, FragmentationTypeEnum.Hcd,
                            specBuffer, massAnalyzerName, msmsScanNumberToIsotopeIndex, i, fileScanNumbers, ic);
                    }
                }

                if (ii % 100 == 0 && ii > 0)
                {
                    FlushAplBuffers(writer, aplBuffer);
                    GC.Collect();
                }
            }

            FlushAplBuffers(writer, aplBuffer);

            specBuffer.Flush(binaryWriter, filePosMeta);
            writer.Close();
            binaryWriter.Close();

            var filePosMetaArray = filePosMeta.ToArray();
            var fileScanNumberArrays = fileScanNumbers.ToArray();
            run.GetPosLayer().MsmsData = new MsmsData(msmsFileBin, msmsFileInd, filePosMetaArray, fileScanNumberArrays);

            peakList.msmsScanNumberToIsotopeIndex = msmsScanNumberToIsotopeIndex;

            peakList.WriteScanInfoIso();
            peakList.WriteIsotopeClusters();

            var sep = (AndromedaParams) (param.GetSearchEngineParams(true, mqpar).Clone());
            WriteSearchEngineParams(apl, sep, ft, ftd, mqpar.numberOfCandidatesMsms);

            peakList.CreateMsmsScanNumberToMultipletInfo();

            peakList.SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
            peakList.WriteScanInfoMulti();
            peakList.WriteScanInfoIso();
            peakList.WriteMzrtInfo();
            peakList.FindChargePairs(param);
            peakList.CalcIntensityCorrection(param, rawFile);

            FeatureDetectionUtil.Write2(peakList);


            peakList.FillIntensityPercentage(rawFile);
            peakList.FillPrecursorIntensity(rawFile, peakList);
        }


        /// <summary>
        /// Sums several profile spectra on one m/z grid. With no spectra it returns null; with one
        /// spectrum it returns that object unchanged, not resampled.
        /// </summary>
        private static Spectrum Combine(Spectrum[] spectra, double resolution)
        {
            if (spectra.Length == 0)
            {
                return null;
            }
            if (spectra.Length == 1)
            {
                return spectra[0];
            }

            // The grid covers the union of all the spectra's mass ranges. For example, spectra
            // spanning 100–500 and 300–900 give a grid from 100 to 900.
            double minMass = double.MaxValue;
            double maxMass = double.MinValue;
            foreach (var spectrum in spectra)
            {
                minMass = Math.Min(minMass, spectrum.MinMass);
                maxMass = Math.Max(maxMass, spectrum.MaxMass);
            }
            

            // Each spectrum is interpolated at every grid point and the results are summed, so the
            // combined spectrum has exactly as many points as the grid.
            var interpolMzs = RawFileUtils.GetMzGrid(minMass, maxMass, resolution, 3);
            var sumInts = new double[interpolMzs.Length];
            foreach (var spectrum in spectra)
            {
                for (int i1 = 0; i1 < interpolMzs.Length; i1++)
                {
                    sumInts[i1] += spectrum.InterpolateIntensity(interpolMzs[i1]);
                }
            }
            return new Spectrum(interpolMzs, sumInts);
        }

        /// <summary>
        /// Processes one PASEF spectrum and records it. This matches the inline body of the UIMF
        /// first search except that CID/PQD is always false and at least three peaks are needed.
        /// scanNumber is passed by ref so numbering continues across calls for the whole file.
        /// </summary>
        private static void Process(int charge, double mz, bool removePrecursor,
            FragmentSpectrumSettings ftd, Spectrum s, MsmsMassAnalyzer ma,
            FragmentationType ft, MaxQuantParams mqpar, GroupParams param,
            string rawFileName, ref int scanNumber, AplBuffer buffer,
            FragmentationTypeEnum fte,
            SpecBuffer binaryBuffer, string maName, IDictionary<int, int> msmsScanNumberToIsotopeIndex, int i,
            ICollection<int> fileScanNumbers, IsotopeClusterTims ic)
        {
            var spec = MsmsFileWriting.ProcessMsmsSpectrum(charge, mz, removePrecursor, ftd, s.Masses, s.Intensities,
                CentroidApproach.None, SignalType.Profile, 3, false, ma.Name, ft.Name,
                false, null, ComplementaryReporterType.None, mqpar.complementaryIonPpm);
            spec.RemoveBelow(10);
            spec.IntensityThreshold(param.timsMinMsmsIntensity);
            // Spectra with zero, one or two peaks after filtering are dropped and use no scan
            // number.
            if (spec.Count < 3) return;

            ProcessApl(spec, rawFileName, scanNumber, buffer, mz, charge, fte);
            binaryBuffer.Add(spec, maName, "HCD");
            // The map's key is the scan number and its value is cluster index i; the counter rises
            // right after, so Add never sees a repeated key.
            msmsScanNumberToIsotopeIndex.Add(scanNumber, i);
            fileScanNumbers.Add(scanNumber);
            // The cluster records the scan number of its latest accepted spectrum.
            ic.MsmsScanNumber = scanNumber;
            scanNumber++;
        }

        /// <summary>
        /// Main-search rewrite for the TDF path. It works like ExtractMsmsMainSearch: stored
        /// spectra are read back by scan number, each cluster is found through the map, and the apl
        /// and .apar are rewritten with main-search parameters.
        /// </summary>
        private static void ExtractMsmsMainSearchTdf(string basePath, MaxQuantParams mqpar, string rawFileName, GroupParams param)
        {
            var massAnalyzer = MsmsMassAnalyzer.tof;
            var massAnalyzerName = massAnalyzer.Name;

            var ft = FragmentationType.FromEnum(FragmentationTypeEnum.Hcd);
            var ftd = mqpar.msmsParams[massAnalyzerName];

            var peakList = new PeakListLayerTims(basePath);

            string apl = basePath + Suffix.apl;
            var aplBuffer = new AplBuffer();
            StreamWriter writer = new StreamWriter(apl);

            var msmsFileBin = basePath + Suffix.aplBin;
            var msmsFileInd = basePath + Suffix.aplInd;

            MsmsData msmsData = new MsmsData(msmsFileBin, msmsFileInd);
            msmsData.ReadIndex();

            var scanNumbers = msmsData.ScanNumbers;

            int iii = 0;
            foreach (var scanNumberMsms in scanNumbers)
            {
                var spec = msmsData.GetSpectrumFromScanNumber(scanNumberMsms);
                var isoInd = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumberMsms);

                var ic = peakList.GetIsotopeCluster(isoInd);
                double mz = ic.Mass;
                int charge = ic.Charge;
                double mzCharge = mz/charge + Molecule.massProton;
                ProcessApl(spec, rawFileName, scanNumberMsms, aplBuffer, mzCharge, charge, FragmentationTypeEnum.Hcd);

                if (iii%100 == 0 && iii > 0)
                {
                    FlushAplBuffers(writer, aplBuffer);
                    GC.Collect();
                }

                iii++;
            }

            FlushAplBuffers(writer, aplBuffer);
            writer.Close();

            var sep = (AndromedaParams) (param.GetSearchEngineParams(false, mqpar).Clone());
            WriteSearchEngineParams(apl, sep, ft, ftd, mqpar.numberOfCandidatesMsms);
        }

        /// <summary>
        /// Applies the candidate count and the fragmentation-specific settings to the parameter
        /// object and writes it next to the apl file.
        /// </summary>
        private static void WriteSearchEngineParams(string aplName, AndromedaParams sep,
            FragmentationType ftype, FragmentSpectrumSettings ftd, int numberOfCandidates)
        {
            sep.NumberOfCandidates = numberOfCandidates;
            sep.SetFromFragmentationType(ftd, ftype);
            // Assumes the apl name ends in a four-character suffix and swaps it for Suffix.apar;
            // for example "run.apl" becomes "run" followed by the apar suffix.
            sep.Write(aplName.Substring(0, aplName.Length - 4) + Suffix.apar);
        }

        private static void FlushAplBuffers(StreamWriter writer, AplBuffer buffer)
        {
            buffer.Flush(writer);
        }

        /// <summary>
        /// Writes one apl block with the precursor m/z, charge and fragmentation type.
        /// </summary>
        private static void ProcessApl(MsmsSpectrum spectrum,
            string filename, int scanNumber, AplBuffer writer, double mz, int charge, FragmentationTypeEnum fragmentation)
        {
            // The title carries the raw file name and the scan number that leads back to the
            // cluster. Precursor is always written as 0, and " _multi_" is added to every title.
            string title = "RawFile: " + filename +
                           " Index: " + scanNumber +
                           " Precursor: " + 0;

            AplParser.WriteBlock(writer, mz, fragmentation, charge, title + " _multi_", spectrum.masses, spectrum.intensities);
        }

        /// <summary>
        /// Returns the permutation that sorts isotope clusters by ascending Mass. No MS2 matching
        /// happens here, since PASEF events are matched earlier.
        /// </summary>
        private static int[] FindMatchingMsmsTdf(string basePath)
        {
            var peakList = new PeakListLayerTims(basePath);
            var mzs = new double[peakList.IsotopeClusterCount];
            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                var isotopeCluster = peakList.GetIsotopeCluster(i);
                double mz = isotopeCluster.Mass;
                mzs[i] = mz;
            }
            return mzs.Order();
        }

        /// <summary>
        /// Links UIMF MS2 scans to isotope clusters through precursor isolation windows. MS2 scans
        /// are grouped into precursor groups that are sorted by m/z. A cluster takes a group when
        /// its protonated m/z lies inside the group's isolation window and the group's median MS1
        /// retention time lies within the cluster's RT range. Each accepted group becomes one
        /// [first, last] MS2 index range on the cluster, and the clusters are written out before
        /// the mass order is returned.
        /// </summary>
        private static int[] FindMatchingMsms(RawFileLayer rawFile, string basePath)
        {
            GetPrecursorMzs(rawFile, out var mzs0, out var widths0, out var rts0, out var inds0);
            var order = mzs0.Order();
            mzs0 = mzs0.SubArray(order);
            widths0 = widths0.SubArray(order);
            rts0 = rts0.SubArray(order);
            inds0 = inds0.SubArray(order);

            // The widest isolation window limits the binary search. For example, with mzCharge 600
            // and maxWidth 3 the candidates are groups from 598.5 to 601.5, and each one is then
            // checked against its own width.
            double maxWidth = widths0.Max();
            var peakList = new PeakListLayerTims(basePath);
            var mzs = new double[peakList.IsotopeClusterCount];
            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                var isotopeCluster = peakList.GetIsotopeCluster(i);
                double mz = isotopeCluster.Mass;
                mzs[i] = mz;
                int charge = isotopeCluster.Charge;
                double mzCharge = mz / charge + Molecule.massProton;
                // A negative start index is clamped to 0; if no group lies at or below the upper
                // bound the loop does not run.
                int min = mzs0.CeilIndex(mzCharge - maxWidth * 0.5);
                min = Math.Max(min, 0);
                int max = mzs0.FloorIndex(mzCharge + maxWidth * 0.5);
                var inds = new List<int[]>();

                for (int i0 = min; i0 <= max; i0++)
                {
                    var mz0 = mzs0[i0];
                    var width = widths0[i0];
                    // The window test is inclusive at both ends: a group at 600 with width 2
                    // accepts m/z 599 to 601.
                    if (mzCharge < mz0 - width * 0.5 || mzCharge > mz0 + width * 0.5)
                    {
                        continue;
                    }

                    var rt0 = rts0[i0];
                    if (rt0 > isotopeCluster.RetentionTimeMax || rt0 < isotopeCluster.RetentionTimeMin)
                    {
                        continue;
                    }
                    // GetPrecursorMzs only groups adjacent MS2 scans, so each group's indices are
                    // contiguous and [min, max] covers exactly that group.
                    inds0[i0].MinMax(out var min2, out var max2);
                    inds.Add(new[] {min2, max2});
                }

                // Replaces any earlier ranges; a cluster with no accepted group gets an empty
                // array.
                isotopeCluster.MsmsFrameInds = inds.ToArray();
            }

            peakList.WriteIsotopeClusters();

            return mzs.Order();
        }

        /// <summary>
        /// Splits the MS2 scans, in index order, into runs of equal parent m/z using exact double
        /// equality. A new group starts whenever the m/z changes, so a value that comes back later
        /// starts another group: m/z 500, 500, 620, 500 gives groups {0,1}, {2} and {3}. Each group
        /// keeps its largest isolation width and the median retention time of the MS1 scans before
        /// its members. MS2 index 0 is read without a check, so the raw file needs at least one MS2
        /// scan.
        /// </summary>
        private static void GetPrecursorMzs(RawFileLayer rawFile, out double[] mzsOut, out double[] widthsOut, out double[] rtsOut, out int[][] indsOut)
        {
            var mzs = new List<double>();
            var widths = new List<double>();
            var rts = new List<double>();
            var inds = new List<int[]>();
            double prevMz = rawFile.GetMs2ParentMz(0, 0);
            var curWidth = new List<double>() {rawFile.GetMs2IsolationMax(0) - rawFile.GetMs2IsolationMin(0)};
            var ind = rawFile.GetPreviousMs1IndForMs2Ind(0);
            // When an MS2 scan has no earlier MS1 scan, the first MS1 retention time is used.
            if (ind < 0) ind = 0;
            var curRt = new List<double>() {rawFile.Ms1Rt[ind]};
            var curInds = new List<int>() {0};
            for (int i = 1; i < rawFile.Ms2Count; i++)
            {
                var mz = rawFile.GetMs2ParentMz(i, 0);
                // When the m/z changes, the finished group is stored and the new scan starts a
                // fresh group.
                if(mz != prevMz)
                {
                    mzs.Add(prevMz);
                    inds.Add(curInds.ToArray());
                    widths.Add(curWidth.Max());
                    rts.Add(curRt.Median());
                    prevMz = mz;
                    curInds.Clear();
                    curWidth.Clear();
                    curRt.Clear();
                }
                curInds.Add(i);
                curWidth.Add(rawFile.GetMs2IsolationMax(i) - rawFile.GetMs2IsolationMin(i));
                ind = rawFile.GetPreviousMs1IndForMs2Ind(i);
                if (ind < 0) ind = 0;
                curRt.Add(rawFile.Ms1Rt[ind]);
            }
            // The last open group is stored after the loop.
            mzs.Add(prevMz);
            inds.Add(curInds.ToArray());
            widths.Add(curWidth.Max());
            rts.Add(curRt.Median());
            mzsOut = mzs.ToArray();
            indsOut = inds.ToArray();
            widthsOut = widths.ToArray();
            rtsOut = rts.ToArray();
        }

        /// <summary>
        /// Starts the per-slice stages for one file after checking the run type.
        /// FeatureDetectionTims2 is started first and FeatureDetectionTimsMatchSlices after it,
        /// both with the same ion-mobility count, step and thread count.
        /// </summary>
        public static void DetectFeatures(string mqparFile, int fileIndex, int nthreads, string infoFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            var rawFilePath = mqpar.RawFilePath(fileIndex);
            var lcmsRunType = param.lcmsRunType;

            if (!lcmsRunType.Equals(LcmsRunTypes.timsDda))
            {
                throw new Exception("Wrong lcms run type.");
            }

            // timsStep sets the spacing between slice centres. It is used the same way in every
            // stage here, so it must not change between stages of one file.
            var step = param.timsStep;

            var run = new Run(rawFilePath);
            var layer = run.GetLayer(true);
            var rawFile = layer.RawFileLayer;
            string basePath = layer.BasePath;
            // FileUtils.Rmdir is called on the folder holding basePath, which is then created
            // again if it does not exist, so the slice jobs have a place to write.
            string dirName = Path.GetDirectoryName(basePath);
            FileUtils.Rmdir(dirName);
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }
            // Ms1MaxNumIms is the ion-mobility count the slice stages divide into slices;
            // ClusterFeatures and DetectFeatures2 read the same value.
            int numIms = rawFile.Ms1MaxNumIms;
            var work = new FeatureDetectionTims2(mqparFile, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, nthreads, numIms, step, fileIndex);
            work.Start();
            var workMatch = new FeatureDetectionTimsMatchSlices(mqparFile, infoFolder, nthreads, numIms, step, fileIndex, mqpar.CalculationType, mqpar.useDotNetCore);
            workMatch.Start();
        }

        /// <summary>
        /// Turns the slice links into 4D peaks. Cluster builds clusters from the ".connect" files,
        /// Create4DPeaks writes one summed peak per cluster, and the peak count goes to its own
        /// file.
        /// </summary>
        public static void ClusterFeatures(string mqparFile, int fileIndex)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            var rawFilePath = mqpar.RawFilePath(fileIndex);
            var lcmsRunType = param.lcmsRunType;

            if (!lcmsRunType.Equals(LcmsRunTypes.timsDda))
            {
                throw new Exception("Wrong lcms run type.");
            }

            var run = new Run(rawFilePath);
            var layer = run.GetLayer(true);

            var step = param.timsStep;
            var basePath = layer.BasePath;

            var rawFile = layer.RawFileLayer;
            int numIms = rawFile.Ms1MaxNumIms;
            Cluster(step, numIms, basePath);


            // Only the retention times of the summed MS1 frames are kept. They are indexed by the
            // scan indices stored in the peaks, turning each peak's first and last scan into
            // times.
            RawLayerMs1TimsWindowSummedFrames.Prepare(rawFile.Ms1ScanNumbers, rawFile.Ms1Rt, out _, out _, out var rts);
            var numPeaks = Create4DPeaks(basePath, numIms, step, rts);

            // The count file holds a single 32-bit integer, the number of 4D peaks written.
            var countFile = basePath + Suffix.peaks + Suffix.count;
            var writeCount = FileUtils.GetBinaryWriter(countFile);
            writeCount.Write(numPeaks);
            writeCount.Close();
        }

        /// <summary>
        /// Builds isotope clusters from the 4D peaks, finds label partners, writes clusters and
        /// multiplets, and then matches PASEF MS/MS events to peaks. The PASEF first search reads
        /// those matches later.
        /// </summary>
        public static void FindIsotopeClusters(string mqparFile, int fileIndex)
        {
            // Read parameters
            var mqpar = MaxQuantParams.Read(mqparFile);
            var rawFilePath = mqpar.RawFilePath(fileIndex);
            var run = new Run(rawFilePath);
            var layer = run.GetLayer(true);
            var basePath = layer.BasePath;
            var param = mqpar.GetGroupParamsForFile(fileIndex);

            var rawFile = layer.RawFileLayer;
            var peakList = new PeakListLayerTims(basePath);
            var resolution = param.timsResolution;

            // A window-summed layer for ion-mobility 0 to 1 is built only to supply its retention
            // times to the deisotoping step.
            var layer1 = new RawLayerMs1TimsWindowSummedFrames(rawFile, 0, 1, resolution, double.NaN, double.NaN);
            DeisotopingTims.FindIsotopeClusters(param, basePath, peakList, layer1.rts, param.checkMassDeficit);
            int numIms = rawFile.Ms1MassRangeCount;
            // Allows up to two isotope peaks per mass range beyond the first; for example, a
            // Ms1MassRangeCount of 3 gives (3-1)*2+1 = 5.
            int maxIsotopePeaks = (numIms-1) * 2 + 1;

            peakList.FindLabelPartners(mqpar, param, maxIsotopePeaks, rawFile, basePath);
            peakList.WriteIsotopeClusters();
            // The clusters are cleared after they are written; the matching step below uses only
            // peak-level data from the peak list.
            peakList.IsotopeClusters = null;
            peakList.WriteMultiplets();
            MatchMsmsToPeaks(rawFile, peakList, param.timsStep);
        }

        /// <summary>
        /// Gathers, for every PASEF MS/MS event, the monoisotopic m/z of its precursor, the trigger
        /// m/z, the retention time of its MS2 frame and its scan range. List position equals the
        /// event index, which is the number later passed to GetPasefMsmsInfo when spectra are
        /// extracted.
        /// </summary>
        private static void MatchMsmsToPeaks(RawFileLayer rawFile1, PeakListLayerTims peakList, int timsStep)
        {
            var nrPasef = rawFile1.PasefMsmsCount;
            var monoMzs = new List<double>();
            var triggerMzs = new List<double>();
            var times = new List<double>();
            var imsMins = new List<int>();
            var imsMaxs = new List<int>();
            for (int i = 0; i < nrPasef; i++)
            {
                PasefFrameMsMsInfo pasefInfo = rawFile1.GetPasefMsmsInfo(i);
                PasefPrecursorInfo pasefPrecursorInfo = rawFile1.GetPasefPrecursorInfo(pasefInfo.Precursor);
                var monoMz = pasefPrecursorInfo.MonoisotopicMz;
                var triggerMz = pasefInfo.TriggerMass;
                // The event's frame scan number is turned into an MS2 index before its time is
                // looked up.
                var frameInd = rawFile1.GetMs2IndexFromScanNumber(pasefInfo.Frame);
                var rt = rawFile1.GetMs2Time(frameInd);

                imsMins.Add(pasefInfo.ScanNumBegin);
                imsMaxs.Add(pasefInfo.ScanNumEnd);
                monoMzs.Add(monoMz);
                triggerMzs.Add(triggerMz);
                times.Add(rt);
            }

            // The matches are stored on the peak list and written to disk for the extraction
            // stage.
            var matches = GetMatches(peakList, monoMzs, triggerMzs, times, imsMins, imsMaxs, timsStep);
            peakList.MsmsMatches = matches;
            peakList.WriteMsmsMatches();
            GC.Collect();
        }

        /// <summary>
        /// Assigns PASEF events to peaks in two passes: first by monoisotopic m/z within ±100 ppm,
        /// then by trigger m/z within ±0.51. Both passes also need the event's time inside the
        /// peak's time range and an ion-mobility overlap. One takenInds set is shared across both
        /// passes, so each event goes to at most one peak. A first-pass match wins over the second
        /// pass, and within a pass the lower peak index wins.
        /// </summary>
        private static int[][] GetMatches(PeakListLayerTims peakList, IList<double> ms2MonoMz, IList<double> ms2TriggerMz,
                                          IList<double> ms2Times, IList<int> ms2ImsIndMin, IList<int> ms2ImsIndMax, int timsStep)
        {
            var matches = new int[peakList.PeakCount][];
            // order sorts the events by monoisotopic m/z; sortedMs2Mz[i0] corresponds to event
            // order[i0].
            var order = ms2MonoMz.Order();
            double[] sortedMs2Mz = ms2MonoMz.SubArray(order);
            // Events already given to a peak are kept out of every later assignment.
            var takenInds = new HashSet<int>();
            double[] sortedMsmsMz;
            for (int ind0 = 0; ind0 < peakList.PeakCount; ind0++)
            {
                var curApex = new List<int>();
                // A relative window: for CenterMz 500 it spans 499.95 to 500.05.
                double mzMin = peakList.CenterMz[ind0] * 0.9999;
                double mzMax = peakList.CenterMz[ind0] * 1.0001;
                double timeMin = peakList.MinTimes[ind0];
                double timeMax = peakList.MaxTimes[ind0];
                TimsPeak rr1 = null;
                int indMin = sortedMs2Mz.CeilIndex(mzMin);
                int indMax = sortedMs2Mz.FloorIndex(mzMax);
                // Peaks with no event inside the m/z window are skipped, and their matches entry
                // stays null.
                if (indMin == -1 || indMax == -1) continue;
                if (indMax < indMin) continue;
                for (int i0 = indMin; i0 <= indMax; i0++)
                {
                    var i = order[i0];
                    var mz0 = ms2MonoMz[i];
                    var rt0 = ms2Times[i];
                    if (rt0 > timeMax || rt0 < timeMin) continue;
                    if (rr1 == null)
                    {
                        rr1 = peakList.GetPeak(ind0);
                    }
                    var imsMin = ms2ImsIndMin[i];
                    var imsMax = ms2ImsIndMax[i];
                    // The peak's slice bounds are multiplied by timsStep to compare them with the
                    // event's scan numbers; see Overlaps for the boundary rule.
                    if (!Overlaps(rr1.MinTimsScanInd * timsStep, rr1.MaxTimsScanInd * timsStep, imsMin, imsMax)) continue;
                    if (!Contains(rr1, mz0, rt0, timeMin, timeMax)) continue;
                    
                    // An event passing all tests but already taken is silently skipped for this
                    // peak.
                    if (!takenInds.Contains(i))
                    {
                        curApex.Add(i);
                        takenInds.Add(i);
                    }
                }

                // Each peak's matched event indices are stored in ascending order.
                if (curApex.Count > 0)
                {
                    matches[ind0] = curApex.ToArray();
                    Array.Sort(matches[ind0]);
                }
            }

            // Second pass, keyed on trigger m/z with an absolute window; for CenterMz 500 it spans
            // 499.49 to 500.51.
            order = ms2TriggerMz.Order();
            sortedMsmsMz = ms2TriggerMz.SubArray(order);
            for (int ind0 = 0; ind0 < peakList.PeakCount; ind0++)
            {
                var curApex = new List<int>();
                // Events accepted in the first pass are already in takenInds, so this pass only
                // adds leftover events.
                double mzMin = peakList.CenterMz[ind0] - 0.51;
                double mzMax = peakList.CenterMz[ind0] + 0.51;
                double timeMin = peakList.MinTimes[ind0];
                double timeMax = peakList.MaxTimes[ind0];
                TimsPeak rr1 = null;
                int indMin = sortedMsmsMz.CeilIndex(mzMin);
                int indMax = sortedMsmsMz.FloorIndex(mzMax);
                if (indMin == -1 || indMax == -1) continue;
                if (indMax < indMin) continue;
                for (int i0 = indMin; i0 <= indMax; i0++)
                {
                    var i = order[i0];
                    var mz0 = ms2TriggerMz[i];
                    var rt0 = ms2Times[i];
                    if (rt0 > timeMax || rt0 < timeMin) continue;
                    if (rr1 == null)
                    {
                        rr1 = peakList.GetPeak(ind0);
                    }
                    var imsMin = ms2ImsIndMin[i];
                    var imsMax = ms2ImsIndMax[i];
                    if (!Overlaps(rr1.MinTimsScanInd * timsStep, rr1.MaxTimsScanInd * timsStep, imsMin, imsMax)) continue;
                    if (!Contains(rr1, mz0, rt0, timeMin, timeMax)) continue;

                    if (!takenInds.Contains(i))
                    {
                        curApex.Add(i);
                        takenInds.Add(i);
                    }
                }

                // Appends to a first-pass result, or starts a new array if there is none, and
                // re-sorts.
                if (curApex.Count > 0)
                {
                    if (matches[ind0] == null || matches[ind0].Length == 0)
                    {
                        matches[ind0] = curApex.ToArray();
                    }
                    else
                    {
                        matches[ind0] = matches[ind0].Concat(curApex.ToArray());
                    }
                    Array.Sort(matches[ind0]);
                }
            }

            // CenterMz, MinTimes and MaxTimes are nulled on the peak list after matching, so
            // nothing later may read them from this object.
            peakList.CenterMz = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();
            return matches;
        }

        /// <summary>
        /// Public variant that matches events to peaks using a relative m/z tolerance and time
        /// bounds only. interval is a fraction: 0.0001 around CenterMz 500 gives 499.95 to 500.05.
        /// It adds to existing entries in matches and shares takenInd with the caller, so the first
        /// caller to claim an event keeps it.
        /// </summary>
        public static void MatchInterval(GenericPeakListLayer peakList, IList<int[]> matches, IList<int> order, double[] sortedMs2Mz,
            IList<double> ms2Mz, IList<double> ms2Times, HashSet<int> takenInd, double interval, bool onlyIso)
        {
            for (int ind0 = 0; ind0 < peakList.PeakCount; ind0++)
            {
                // With onlyIso, peaks not in any isotope cluster (negative cluster index) are
                // skipped.
                if (onlyIso && peakList.IsotopeClusterIndices[ind0] < 0) continue;
                var curApex = new List<int>();
                double mzMin = peakList.CenterMz[ind0] * (1 - interval);
                double mzMax = peakList.CenterMz[ind0] * (1 + interval);
                double timeMin = peakList.MinTimes[ind0];
                double timeMax = peakList.MaxTimes[ind0];
                int indMin = sortedMs2Mz.CeilIndex(mzMin);
                int indMax = sortedMs2Mz.FloorIndex(mzMax);
                if (indMin == -1 || indMax == -1) continue;
                for (int i0 = indMin; i0 <= indMax; i0++)
                {
                    var i = order[i0];
                    var mz0 = ms2Mz[i];
                    var rt0 = ms2Times[i];
                    if (rt0 > timeMax || rt0 < timeMin) continue;
                    if (mz0 > mzMax || mz0 < mzMin) continue;

                    if (!takenInd.Contains(i))
                    {
                        curApex.Add(i);
                        takenInd.Add(i);
                    }
                }

                if (curApex.Count > 0)
                {
                    // Appends to a null or filled entry and re-sorts.
                    matches[ind0] = matches[ind0] == null ? curApex.ToArray() :
                        matches[ind0].Concat(curApex.ToArray());
                    Array.Sort(matches[ind0]);
                }
            }
        }

        /// <summary>
        /// Ion-mobility overlap test. It is false when the event ends before the peak's lower bound
        /// or starts at or after the peak's upper bound. For a peak spanning 10–20, an event 20–30
        /// is rejected while an event 5–10 is accepted.
        /// </summary>
        private static bool Overlaps(int minTimsScanInd, int maxTimsScanInd, int indMin, int indMax)
        {
            if (indMax < minTimsScanInd) return false;
            if (indMin >= maxTimsScanInd) return false;
            return true;
        }

        /// <summary>
        /// Accepts when ms2T lies inside [minTime, maxTime], both ends included.
        /// </summary>
        private static bool Contains(TimsPeak p, double ms2M, double ms2T, double minTime, double maxTime)
        {
            if (ms2T > maxTime || ms2T < minTime) return false;
            return true;
        }

        /// <summary>
        /// Builds one TimsPeak per cluster by reading slice peak lists in slice order. Each
        /// clustered peak is added to its cluster's active TimsPeak, and a cluster is written as
        /// soon as its last slice is done, so only unfinished clusters stay in memory. Returns the
        /// number of peaks written.
        /// </summary>
        private static int Create4DPeaks(string basePath, int numIms, int imsStep, double[] ms1Rt)
        {
            ClusterList clist = new ClusterList();
            
            clist.ReadClusters(basePath + ".clusters");
            clist.ReadIndex(basePath + ".clusterInd");
            
            // Groups cluster ids by their highest slice, the slice after which the cluster is
            // complete.
            Dictionary<int, List<int>> start2indList = new Dictionary<int, List<int>>();
            foreach (var entry in clist.clusters)
            {
                var c = entry.Value;
                int maxSlice = c.Keys.ToArray().Max();
                if (!start2indList.ContainsKey(maxSlice))
                {
                    start2indList.Add(maxSlice, new List<int>());
                }
                start2indList[maxSlice].Add(entry.Key);
            }
            // Only the slice-to-peak-to-cluster maps are needed from here on.
            clist.clusters.Clear();

            // Ceiling division; for example 100 ion-mobility indices with step 3 give 34 slices.
            int numSlices = (numIms + imsStep - 1)/imsStep;
            var write = FileUtils.GetBinaryWriter(basePath + ".peaks");
            var writeInd = FileUtils.GetBinaryWriter(basePath + Suffix.peaksI);
            int numPeaks = 0;
            // The count is written first as a placeholder and overwritten at the end, once the
            // true count is known.
            writeInd.Write(numPeaks);

            var clusterInd2ActivePeak = new Dictionary<int, TimsPeak>();
            for (int imsInd = 0; imsInd < numSlices; imsInd++)
            {
                // The slice file index imsInd*step + 1 uses the same naming as DetectFeatures2 and
                // MatchSlices.
                int imsIndex = imsInd * imsStep + 1;
                var peakList = new PeakListLayerTimsSlice(basePath, imsIndex);
                if (!clist.slice2Index2Cluster.ContainsKey(imsInd)) continue;
                var index2Cluster = clist.slice2Index2Cluster[imsInd];
                peakList.InitReader();
                // Peaks are read one after another with NextPeak, so every peak is read, even one
                // in no cluster, to move the reader forward.
                for (int peakInd = 0; peakInd < peakList.FilePos.Length; peakInd++)
                {
                    Peak p = peakList.NextPeak();
                    if (!index2Cluster.ContainsKey(peakInd)) continue;
                    int clusterInd = index2Cluster[peakInd];
                    // A cluster's TimsPeak is created on its first peak; the step size is given to
                    // the peak.
                    if (!clusterInd2ActivePeak.ContainsKey(clusterInd))
                    {
                        clusterInd2ActivePeak.Add(clusterInd, new TimsPeak(imsStep));
                    }
                    clusterInd2ActivePeak[clusterInd].Add(p, imsInd);
                }

                // Peaks are written in order of completion (last slice), not by cluster id, so
                // peak numbers in the files follow that order.
                if (!start2indList.ContainsKey(imsInd)) continue;
                foreach (var i in start2indList[imsInd])
                {
                    var p = clusterInd2ActivePeak[i];
                    clusterInd2ActivePeak.Remove(i);
                    WritePeak(p, write, writeInd, ms1Rt);
                    numPeaks++;
                }
            }
            write.Close();
            // Goes back to the start of the index file to replace the placeholder with the real
            // count.
            writeInd.BaseStream.Seek(0, SeekOrigin.Begin);
            writeInd.Write(numPeaks);
            writeInd.Close();
            return numPeaks;
        }

        /// <summary>
        /// Finishes one 4D peak and writes it. Slice peaks are sorted by slice, their scan profiles
        /// are merged, and the profile is smoothed. The index record holds the intensity-weighted
        /// mean m/z, total intensity, first and last scan index with their retention times, first
        /// and last slice, and the byte position of the full peak in the peak file.
        /// </summary>
        private static void WritePeak(TimsPeak p, BinaryWriter peakWriter, BinaryWriter indexWriter, double[] ms1Rt)
        {
            // Sorting by slice keeps SliceInds and Peaks paired and puts the first slice at index
            // 0 and the last at the end, as written below.
            var order = p.SliceInds.Order();
            p.SliceInds = p.SliceInds.SubList(order);
            p.Peaks = p.Peaks.SubList(order);
            p.ScanIndices = SumPeaks(p.Peaks, out var intensities);
            p.OrigIntensityProfile = intensities;
            p.SmoothIntensities = MsInstruments.brukerTof.SmoothIntensityProfile(intensities);
            int minInd = int.MaxValue;
            int maxInd = int.MinValue;
            double sumMass = 0;
            double sumInt = 0;
            // Weighted mean example: peaks at 500.00 with intensity 100 and 500.02 with intensity
            // 300 give 200006 / 400 = 500.015.
            foreach (var p0 in p.Peaks)
            {
                var mass = p0.MzCentroidAvg;
                var int0 = p0.Intensity;
                sumMass += mass*int0;
                sumInt += int0;

                minInd = Math.Min(p0.FirstScanIndex, minInd);
                maxInd = Math.Max(p0.LastScanIndex, maxInd);
            }

            // If all intensities are zero this division gives NaN, and that value is written as
            // the mass.
            sumMass /= sumInt;
            indexWriter.Write(sumMass);
            indexWriter.Write(sumInt);
            indexWriter.Write(minInd);
            indexWriter.Write(maxInd);
            // The scan indices index the MS1 retention-time array passed in from ClusterFeatures.
            indexWriter.Write(ms1Rt[minInd]);
            indexWriter.Write(ms1Rt[maxInd]);
            indexWriter.Write(p.SliceInds[0]);
            indexWriter.Write((p.SliceInds[p.SliceInds.Count - 1]));
            indexWriter.Write(peakWriter.BaseStream.Position);
            p.Write(peakWriter);
        }

        /// <summary>
        /// Merges several peaks' scan-indexed intensity profiles into one. It returns the sorted
        /// union of their scan indices and, through the out parameter, the summed original
        /// intensity at each index. For example, scans {3,4} with {1,2} and scans {4,5} with {5,1}
        /// give [3,4,5] with [1,7,1].
        /// </summary>
        private static int[] SumPeaks(IEnumerable<Peak> peaks, out double[] origIntensityProfile)
        {
            var inds0 = new HashSet<int>();
            foreach (var p in peaks)
            {
                foreach (var ind in p.ScanIndices)
                {
                    inds0.Add(ind);
                }
            }
            var inds1 = inds0.ToArray();
            Array.Sort(inds1);

            origIntensityProfile = new double[inds1.Length];
            // BinarySearch always finds the index, because inds1 holds every index from every
            // peak.
            foreach (var p in peaks)
            {
                for(int i = 0; i < p.ScanIndices.Length; i++)
                {
                    var ind = p.ScanIndices[i];
                    var ind1 = Array.BinarySearch(inds1, ind);
                    origIntensityProfile[ind1] += p.OrigIntensityProfile[i];
                }
            }
            return inds1;
        }

        /// <summary>
        /// Joins the slice-to-slice links in the ".connect" files into clusters, one per group of
        /// peaks connected through any chain of links. A cluster maps slice number to a set of peak
        /// indices, and slice2Index2Cluster maps slice and peak index to cluster id. Clusters that
        /// later links can no longer reach are written and dropped inside the loop. The rest are
        /// written at the end, followed by the index file.
        /// </summary>
        private static void Cluster(int imsStep, int numIms, string basePath)
        {
            var writeClusters = FileUtils.GetBinaryWriter(basePath + ".clusters");
            // A placeholder for the cluster count, overwritten once all clusters are written.
            writeClusters.Write(0);
            int numSlices = (numIms + imsStep - 1) / imsStep;
            numSlices--; // The last one is redundant
            int numClusters = 0;
            var clist = new ClusterList();
            // The file at index 1 holds the links from slice 0 to slice 1 and seeds the cluster
            // maps.
            CreateInitialClusters(ReadInds(basePath, 1), clist);
            // Iteration i reads the links from slice i (file index i*step + 1) to slice i+1.
            for (int i = 1; i < numSlices; i++)
            {
                int i1 = i + 1;
                clist.slice2Index2Cluster.Add(i1, new Dictionary<int, int>());
                int imsInd = i * imsStep + 1;
                // Item1 is a peak index in slice i, and Item2 is one in slice i+1.
                Tuple<int, int>[] inds = ReadInds(basePath, imsInd);
                foreach(var t in inds)
                {
                    int clustInd0 = -1;
                    if (clist.slice2Index2Cluster[i].ContainsKey(t.Item1))
                    {
                        clustInd0 = clist.slice2Index2Cluster[i][t.Item1];
                    }
                    int clustInd1 = -1;
                    if (clist.slice2Index2Cluster[i1].ContainsKey(t.Item2))
                    {
                        clustInd1 = clist.slice2Index2Cluster[i1][t.Item2];
                    }

                    // Neither peak has a cluster yet, so a new two-slice cluster is made with the
                    // next id.
                    if (clustInd0 == -1 && clustInd1 == -1)
                    {
                        var newClust = new Dictionary<int, HashSet<int>>()
                                {{i, new HashSet<int>(new[] {t.Item1})}, {i1, new HashSet<int>(new[] {t.Item2})}};
                        clist.slice2Index2Cluster[i].Add(t.Item1, clist.nextClusterInd);
                        clist.slice2Index2Cluster[i1].Add(t.Item2, clist.nextClusterInd);
                        clist.clusters.Add(clist.nextClusterInd, newClust);
                        clist.nextClusterInd++;
                    }
                    else if (clustInd1 == -1)
                    {
                        // Only the slice-i peak has a cluster, so the slice-(i+1) peak joins it.
                        var c = clist.clusters[clustInd0];
                        if (!c.ContainsKey(i1))
                        {
                            c.Add(i1, new HashSet<int>());
                        }
                        c[i1].Add(t.Item2);
                        clist.slice2Index2Cluster[i1].Add(t.Item2, clustInd0);
                    }
                    else if (clustInd0 == -1)
                    {
                        // Only the slice-(i+1) peak has a cluster, so the slice-i peak joins it.
                        var c = clist.clusters[clustInd1];
                        if (!c.ContainsKey(i))
                        {
                            c.Add(i, new HashSet<int>());
                        }
                        c[i].Add(t.Item1);
                        clist.slice2Index2Cluster[i].Add(t.Item1, clustInd1);
                    }
                    else if(clustInd0 != clustInd1)
                    {
                        // Both peaks are in different clusters, so the second cluster is merged
                        // into the first. Every moved peak is remapped to clustInd0, and the id
                        // clustInd1 is retired. If both are already in the same cluster, nothing
                        // changes.
                        var c0 = clist.clusters[clustInd0];
                        var c1 = clist.clusters[clustInd1];
                        clist.clusters.Remove(clustInd1);

                        foreach (var kvp in c1)
                        {
                            if (!c0.ContainsKey(kvp.Key))
                            {
                                c0.Add(kvp.Key, new HashSet<int>());
                            }
                            foreach (var v in kvp.Value)
                            {
                                c0[kvp.Key].Add(v);
                                clist.slice2Index2Cluster[kvp.Key][v] = clustInd0;
                            }
                        }
                    }
                }

                // Later iterations only read links that start at slice i+1 or above, so a cluster
                // whose highest slice is below i can never grow again and is written now.
                var remove = new HashSet<int>();
                foreach (var e in clist.clusters)
                {
                    int max = GetMaxSlice(e);

                    if (max < i)
                    {
                        WriteCluster(e.Key, e.Value, writeClusters);
                        remove.Add(e.Key);
                        foreach(var e1 in e.Value.Values)
                        {
                            e1.Clear();
                        }
                        e.Value.Clear();
                        numClusters++;
                    }
                }
                foreach(var key in remove)
                {
                    clist.clusters.Remove(key);
                }
            }

            // Clusters still open after the last link file are written here.
            foreach(var e in clist.clusters)
            {
                WriteCluster(e.Key, e.Value, writeClusters);
                numClusters++;
            }

            // Goes back to the start of the file to replace the placeholder with the number of
            // clusters written.
            writeClusters.BaseStream.Seek(0, SeekOrigin.Begin);
            writeClusters.Write(numClusters);
            writeClusters.Close();

            clist.WriteIndex(basePath + ".clusterInd");

            clist.clusters.Clear();
            clist.slice2Index2Cluster.Clear();
            GC.Collect();
        }

        /// <summary>
        /// Returns the highest slice key; an empty cluster gives int.MinValue.
        /// </summary>
        private static int GetMaxSlice(KeyValuePair<int, Dictionary<int, HashSet<int>>> pair)
        {
            int max = int.MinValue;
            foreach (var k in pair.Value.Keys)
            {
                max = Math.Max(max, k);
            }
            return max;
        }

        /// <summary>
        /// Record layout: id, number of slices, then for each slice its number and the array of its
        /// peak indices. Slices come in dictionary order, not sorted order.
        /// </summary>
        internal static void WriteCluster(int id, Dictionary<int, HashSet<int>> cluster, BinaryWriter writer)
        {
            writer.Write(id);
            writer.Write(cluster.Count);
            foreach (var pair in cluster)
            {
                writer.Write(pair.Key);
                FileUtils.Write(pair.Value.ToArray(), writer);
            }
        }

        /// <summary>
        /// Builds the starting clusters from the slice 0 to slice 1 links. Links that share a
        /// slice-0 peak are grouped first, and then groups that share a slice-1 peak are merged.
        /// Example: links (a,x), (b,x) and (b,y) give groups {0} and {1,2}; x joins them, and y
        /// adds nothing, so one cluster holds a and b in slice 0 and x and y in slice 1.
        /// </summary>
        private static void CreateInitialClusters(IList<Tuple<int, int>> inds, ClusterList clist)
        {
            clist.slice2Index2Cluster.Add(0, new Dictionary<int, int>());
            clist.slice2Index2Cluster.Add(1, new Dictionary<int, int>());
            var mins2Inds = new Dictionary<int, HashSet<int>>();
            var maxs2Inds = new Dictionary<int, HashSet<int>>();
            
            // Sets here hold link positions in inds, not peak indices.
            for (int i = 0; i < inds.Count; i++)
            {
                var ind = inds[i];
                if (!mins2Inds.ContainsKey(ind.Item1))
                {
                    mins2Inds.Add(ind.Item1, new HashSet<int>());
                }
                mins2Inds[ind.Item1].Add(i);

                if (!maxs2Inds.ContainsKey(ind.Item2))
                {
                    maxs2Inds.Add(ind.Item2, new HashSet<int>());
                }
                maxs2Inds[ind.Item2].Add(i);
            }
            List<HashSet<int >> clusters = new List<HashSet<int >>();
            foreach (var c in mins2Inds)
            {
                clusters.Add(c.Value);
            }

            // Each set of links that share a slice-1 peak is added as a new group, added to one
            // group it touches, or merged with every group it touches.
            foreach (var maxC in maxs2Inds)
            {
                var max = maxC.Value;
                int[] indices = GetIndices(max, clusters);
                switch (indices.Length)
                {
                    case 0:
                        clusters.Add(max);
                        break;
                    case 1:
                        foreach (var it in max)
                        {
                            clusters[indices[0]].Add(it);
                        }
                        break;
                    // The touched groups are removed and replaced by their union with the current
                    // set.
                    default:
                        var otherClusters = clusters.SubArray(indices);
                        clusters = new List<HashSet<int>>(clusters.Remove(indices));
                        var hs = new HashSet<int>();
                        foreach (var k in max)
                        {
                            hs.Add(k);
                        }
                        foreach (var oc in otherClusters)
                        {
                            foreach(var k in oc)
                            {
                                hs.Add(k);
                            }
                        }
                        clusters.Add(hs);
                        break;
                }
            }

            // Each final group becomes one cluster with slices 0 and 1 and a new id.
            foreach (var cluster in clusters)
            {
                var currentClusterInds = inds.SubArray(cluster.ToArray());
                var c = new Dictionary<int, HashSet<int>>() {{0, new HashSet<int>()}, {1, new HashSet<int>()}};
                foreach (var t in currentClusterInds)
                {
                    c[0].Add(t.Item1);
                    c[1].Add(t.Item2);
                    // A peak already mapped keeps its first cluster id.
                    if (!clist.slice2Index2Cluster[0].ContainsKey(t.Item1))
                    {
                        clist.slice2Index2Cluster[0].Add(t.Item1, clist.nextClusterInd);
                    }
                    if (!clist.slice2Index2Cluster[1].ContainsKey(t.Item2))
                    {
                        clist.slice2Index2Cluster[1].Add(t.Item2, clist.nextClusterInd);
                    }
                }
                clist.clusters.Add(clist.nextClusterInd, c);
                clist.nextClusterInd++;
            }
        }

        /// <summary>
        /// Positions of every group sharing at least one element with x.
        /// </summary>
        private static int[] GetIndices(ICollection<int> x, List<HashSet<int>> clusters)
        {
            var ret = new List<int>();
            for (int i = 0; i < clusters.Count; i++)
            {
                if (Contains(x, clusters[i]))
                {
                    ret.Add(i);
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// True when any element of ints is in hashSet; an empty ints gives false.
        /// </summary>
        private static bool Contains(ICollection<int> hashSet, IEnumerable<int> ints)
        {
            foreach (int i in ints)
            {
                if (hashSet.Contains(i))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the link file that MatchSlices writes for file index i: a 32-bit count followed by
        /// that many (slice-i peak, next-slice peak) index pairs.
        /// </summary>
        private static Tuple<int,int>[] ReadInds(string basePath, int i)
        {
            var file = basePath + "_" + i + "_" + ".connect";
            var reader = FileUtils.GetBinaryReader(file);
            var count = reader.ReadInt32();
            var inds = new Tuple<int, int>[count];
            for (int ii = 0; ii < count; ii++)
            {
                inds[ii] = new Tuple<int, int>(reader.ReadInt32(), reader.ReadInt32());
            }

            return inds;
        }

        /// <summary>
        /// Links the peaks of one slice to those of the next slice. It requires close m/z,
        /// overlapping time ranges of similar length, enough overlap when the ranges are staggered,
        /// and a profile score of at least 0.75, then writes the accepted index pairs to that
        /// slice's ".connect" file. Example: ind1 2 with step 3 pairs slice files 7 and 10.
        /// </summary>
        internal static void MatchSlices(string mqparFile, int fileIndex, int ind1)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            var rawFilePath = mqpar.RawFilePath(fileIndex);
            var step = param.timsStep;


            var ind01 = ind1 * step;
            var ind1_ = ind01 + 1;
            var run = new Run(rawFilePath);
            var layer = run.GetLayer(true);
            string basePath = layer.BasePath;

            var p1 = new PeakListLayerTimsSlice(basePath, ind1_);
            var p2 = new PeakListLayerTimsSlice(basePath, ind1_ + step);

            // The next slice is sorted by centre m/z for binary search, and ind2 maps a sorted
            // position back to its original peak index.
            int[] ind2 = p2.CenterMz.Order();
            double[] centerMz2 = p2.CenterMz.SubArray(ind2);
            double[] minTim2 = p2.MinTimes.SubArray(ind2);
            double[] maxTim2 = p2.MaxTimes.SubArray(ind2);

            var clusts = new List<Tuple<int, int>>();
            var peakCache = new Cache<int, Peak>() {MaxEntries = 500000};
            // Shows no output type, since this loop runs once per peak of the first slice.
            for (int ind0 = 0; ind0 < p1.CenterMz.Length; ind0++)
            {
                Peak p = null;
                double m = p1.CenterMz[ind0];

                // An absolute tolerance of ±0.008 in m/z at every mass.
                double massFractionTolerance = 8 * 0.001;

                int minInd = centerMz2.CeilIndex(m - massFractionTolerance);
                int maxInd = centerMz2.FloorIndex(m + massFractionTolerance);
                // No peak of the next slice falls inside the window.
                if (minInd < 0 || maxInd < 0 || minInd > maxInd)
                {
                    continue;
                }

                double timeMin = p1.MinTimes[ind0];
                double timeMax = p1.MaxTimes[ind0];

                for (int ind = minInd; ind <= maxInd; ind++)
                {
                    double minTimeOther = minTim2[ind];
                    double maxTimeOther = maxTim2[ind];
                    // Time ranges that do not touch are rejected.
                    if (maxTimeOther < timeMin || minTimeOther > timeMax)
                    {
                        continue;
                    }

                    // The two names are just the two durations, in no set order. If the second
                    // duration is zero and the first is not, the ratio is +Infinity and the pair
                    // is rejected.
                    double longer = timeMax - timeMin;
                    double shorter = maxTimeOther - minTimeOther;
                    double ratio = longer/shorter;
                    // Durations may differ by at most a factor of 4 either way.
                    if (ratio > 4 || ratio < 0.25)
                    {
                        continue;
                    }

                    // When the second range starts inside the first and ends after it, the overlap
                    // must be at least 80% of the shorter duration. Example: 10–20 against 12–25
                    // overlaps by 8, which equals 0.8 × 10, so the pair is kept.
                    if (maxTimeOther > timeMax && timeMax > minTimeOther && minTimeOther > timeMin)
                    {
                        double shorterAll = Math.Min(longer, shorter);
                        double overlap = timeMax - minTimeOther;
                        if (overlap < shorterAll*0.8)
                        {
                            continue;
                        }
                    }

                    // The same rule applies when the second range starts before the first and ends
                    // inside it. Ranges nested inside one another skip both overlap checks.
                    if (timeMax > maxTimeOther && maxTimeOther > timeMin && timeMin > minTimeOther)
                    {
                        double shorterAll = Math.Min(longer, shorter);
                        double overlap = maxTimeOther - timeMin;
                        if (overlap < shorterAll*0.8)
                        {
                            continue;
                        }
                    }

                    // The first-slice peak is loaded only once a candidate has passed the cheap
                    // tests.
                    if (p == null)
                    {
                        p = p1.GetPeak(ind0);
                    } 
                    // Next-slice peaks are cached by original index, up to 500000 entries, since
                    // one peak can be a candidate for many first-slice peaks.
                    Peak rr2 = GetPeak(ind2[ind], peakCache, p2);
                    double distance = CalcCorrelation(rr2, p);

                    // The threshold is applied to the raw score from CalcCorrelation.
                    if (distance < 0.75)
                    {
                        continue;
                    }

                    // Original peak indices are stored on both sides, not sorted positions.
                    clusts.Add(new Tuple<int, int>(ind0, ind2[ind]));
                }
            }
            
            // The file name uses the first slice's file index, the number that ReadInds and
            // Cluster use to find it.
            var file = basePath + "_" + ind1_ + "_" + ".connect";
            var writer = FileUtils.GetBinaryWriter(file);
            writer.Write(clusts.Count);
            foreach (var t in clusts)
            {
                writer.Write(t.Item1);
                writer.Write(t.Item2);
            }
            writer.Close();
        }

        /// <summary>
        /// Returns a cached peak or loads it from the slice and caches it.
        /// </summary>
        private static Peak GetPeak(int ind, ICache<int, Peak> peakCache, PeakListLayerTimsSlice pl2)
        {
            if (peakCache.ContainsKey(ind))
            {
                return peakCache[ind];
            }
            var rr2 = pl2.GetPeak(ind);
            peakCache.Add(ind, rr2);
            return rr2;
        }

        /// <summary>
        /// Scores two peaks by the sum of products of their smoothed intensities at matching scan
        /// indices, with no normalisation. Scans where only one peak has a value add nothing.
        /// Example: scans {5,6} with {0.5,0.5} against scans {6,7} with {1,1} score 0.5.
        /// </summary>
        private static double CalcCorrelation(GenericPeak pI, GenericPeak pJ)
        {
            int[] sIndexI = pI.ScanIndices;
            int[] sIndexJ = pJ.ScanIndices;
            double[] intensitiesI = pI.SmoothIntensities;
            double[] intensitiesJ = pJ.SmoothIntensities;
            // Both scan-index arrays are treated as ascending, so their first and last entries
            // bound the shared range.
            int minScanIndex = Math.Min(sIndexI[0], sIndexJ[0]);
            int maxScanIndex = Math.Max(sIndexI[sIndexI.Length-1], sIndexJ[sIndexJ.Length-1]);
            int intensityLength = maxScanIndex - minScanIndex + 1;
            // Values sit at offset +1 with a spare slot at each end; every index written or read
            // stays within 1 to intensityLength.
            var intensitiesIratio = new double[intensityLength + 2];
            for (int i = 0; i < sIndexI.Length; i++)
            {
                intensitiesIratio[sIndexI[i] - minScanIndex + 1] = intensitiesI[i];
            }

            double result = 0;
            for (int j = 0; j < sIndexJ.Length; j++)
            {
                int ind = sIndexJ[j] - minScanIndex + 1;
                result += intensitiesIratio[ind] * intensitiesJ[j];
            }

            return result;
        }

        /// <summary>
        /// Detects MS1 peaks for one ion-mobility slice. Frames are summed over a window centred on
        /// slice file index ind1*step + 1, and the peaks are written to that index's peak file,
        /// which MatchSlices and Create4DPeaks read.
        /// </summary>
        internal static void DetectFeatures2(string mqparFile, int fileIndex, int ind1)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            var rawFilePath = mqpar.RawFilePath(fileIndex);
            var halfWidth = param.timsHalfWidth;
            var resolution = param.timsResolution;
            var step = param.timsStep;

            var ind01 = ind1 * step;
            var ind1_ = ind01 + 1;
            var run = new Run(rawFilePath);
            var layer = run.GetLayer(true);
            string basePath = layer.BasePath;
            var rawFile = layer.RawFileLayer;
            int numIms = rawFile.Ms1MaxNumIms;
            // The window spans ±timsHalfWidth around the centre, clamped to [1, numIms]. For
            // example, ind1 4, step 2 and half-width 3 give centre 9 and range 6–12, so nearby
            // slices share frames when 2·halfWidth ≥ step.
            int minIms = Math.Max(ind1_ - halfWidth, 1);
            int maxIms = Math.Min(ind1_ + halfWidth, numIms);

            var rawLayer = new RawLayerMs1TimsWindowSummedFrames(rawFile, minIms, maxIms, resolution, double.NaN, double.NaN)
            {
                Buffered = true
            };
            // The output name basePath_n_ with the peaks suffix is the name PeakListLayerTimsSlice
            // is given elsewhere in this class for index n.
            PeakDetection.Detect(param, rawLayer, basePath + "_" + ind1_ + "_" + Suffix.peaks,
                mqpar.fullMinMz, mqpar.fullMaxMz, false, false, false);
        }
    }
}
