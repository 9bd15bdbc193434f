/*
 * Serves the viewer's calls from two places. Images, chromatograms, feature overlays, MS2 counts
 * and scan numbers, spectra and the selection come from heatMapData. Retention times, MS1 scan
 * numbers, TIC, m/z values and index lookups are read directly from a RawFileLayer reached through
 * Run and Layer, which only answer once the source is initialized. Only InitCombinedData, AddRun,
 * the SelectMs2 overload with add and keep, the ShowOnlySelectedMsms setter and the mass trace and
 * peak style calls go through Data and may create the source. Every other call reads heatMapData
 * and returns a neutral value (null, -1, NaN, 0, false or an empty collection) while it is
 * missing. Pane names are folded by ToData before they reach the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Graph;
using MaxQuantLibS.Data;
using MaxQuantLibS.Graph;
using MaxQuantLibS.Realtime;
using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// The viewer's side of the session. The runs and results live in the viewer's data source (a
    /// HeatMapData the workflow model makes; file index = order of AddRun), which computes the
    /// intensity grids and keeps the selection and display state; the scan lists, ranges and time
    /// strips are read here from the runs' raw file layers.
    /// </summary>
    public partial class ServerSessionProxy {
        /// <summary>
        /// PaintRealTimePeaks cycles through these ten colours: colour index i picks peakColors[i %
        /// 10], so indices 3 and 13 both draw Orange.
        /// </summary>
        private static readonly Color2[] peakColors = {
            Color2.Blue, Color2.Red, Color2.Green, Color2.Orange, Color2.Magenta, Color2.Cyan, Color2.DarkRed,
            Color2.DarkBlue, Color2.DarkGreen, Color2.Gray
        };

        private readonly object dataLocker = new object();
        /// <summary>
        /// Written only under dataLocker in Data but read without a lock everywhere else; volatile
        /// makes those unlocked reads see the reference once it has been written.
        /// </summary>
        private volatile HeatMapData heatMapData;

        /// <summary>The viewer's data source, made by the workflow model on first use.</summary>
        private HeatMapData Data {
            get {
                // Double-checked: the outer test skips the lock once the source exists, and the
                // inner test stops two threads that both saw null from each making a source. If
                // Session is null or returns null, heatMapData stays null and the next call tries
                // again.
                if (heatMapData == null) {
                    lock (dataLocker) {
                        if (heatMapData == null) {
                            heatMapData = Session?.CreateHeatMapData();
                        }
                    }
                }
                return heatMapData;
            }
        }

        /// <summary>
        /// Gets the viewer's data source ready for the files; returns the combined folder whose
        /// results the result tables show, or null.
        /// </summary>
        public string InitCombinedData(IList<string> fileNames) {
            // Data makes the source on first use. Null here means there is no session or the
            // workflow model returned no source, and nothing can be loaded without one.
            HeatMapData data = Data;
            if (data == null) {
                throw new InvalidOperationException("The workflow model offers no viewer data.");
            }
            return data.InitCombinedData(fileNames);
        }

        public bool IsInitialized() {
            // Reads the field without creating the source, so this is false while no source
            // exists, and the raw-file reads below then return their neutral values.
            return heatMapData != null && heatMapData.IsInitialized();
        }

        public void AddRun(string rawPath) {
            HeatMapData data = Data;
            if (data == null) {
                throw new InvalidOperationException("The workflow model offers no viewer data.");
            }
            data.AddRun(rawPath);
        }

        public bool HasParams => heatMapData?.HasParams ?? false;

        public BasicParams BasicParams => heatMapData?.BasicParams;

        public string GetRawFilePath(int fileIndex) {
            return heatMapData?.GetRawFilePath(fileIndex);
        }

        private RawFile Run(int fileIndex) {
            // Every raw-file read goes through here, so a source that exists but is not yet
            // initialized counts as having no run. How an out-of-range file index is handled is up
            // to GetRawFile.
            return IsInitialized() ? heatMapData.GetRawFile(fileIndex) : null;
        }

        private RawFileLayer Layer(int fileIndex, bool positive) {
            return Run(fileIndex)?.GetLayer(positive);
        }

        public bool HasIms(int fileIndex) {
            return Run(fileIndex)?.HasIms ?? false;
        }

        public bool HasMultipleResolutions(int fileIndex, bool positive) {
            RawFileLayer layer = Layer(fileIndex, positive);
            // Null or single-entry resolution lists both count as one resolution.
            return layer?.Ms1ResolutionValues != null && layer.Ms1ResolutionValues.Length > 1;
        }

        public bool IsProcessed1(int fileIndex, bool positive) {
            return heatMapData?.IsProcessed1(fileIndex, positive) ?? false;
        }

        public void AbortViewerCalculations() {
            heatMapData?.AbortViewerCalculations();
        }

        /// <summary>
        /// MS1 m/z range, MS2 m/z range, retention time range and the highest intensity of a run.
        /// </summary>
        public Tuple<double, double, double, double, double, double, double> GetRanges(int fileIndex) {
            RawFile raw = Run(fileIndex);
            // Takes the positive layer when it has MS1 scans and the negative layer otherwise. A
            // run whose positive layer has only MS2 scans is therefore read from its negative
            // layer.
            RawFileLayer layer = raw == null ? null : raw.GetLayer(true).Ms1Count > 0 ? raw.GetLayer(true) : raw.GetLayer(false);
            if (layer == null || layer.Ms1Count + layer.Ms2Count == 0) {
                // A run with no scans gets ranges 0..1 for both m/z axes and for time, and a
                // highest intensity of 1, so the viewer always gets ranges of width 1 rather than
                // empty ones.
                return new Tuple<double, double, double, double, double, double, double>(0, 1, 0, 1, 0, 1, 1);
            }
            Tuple<double, double> ms1 = Range(layer.Ms1MassMin, layer.Ms1MassMax);
            // Without MS2 scans, the MS2 range repeats the MS1 range.
            Tuple<double, double> ms2 = layer.Ms2Count > 0 ? Range(layer.Ms2MassMin, layer.Ms2MassMax) : ms1;
            // The time range spans both MS1 and MS2 scans, so MS2 scans before the first MS1 scan
            // widen it.
            double[] times = layer.Ms1Rt.Concat(layer.Ms2Rt).ToArray();
            return new Tuple<double, double, double, double, double, double, double>(ms1.Item1, ms1.Item2, ms2.Item1,
                ms2.Item2, times.Min(), times.Max(), raw.MaxIntensity);
        }

        private static Tuple<double, double> Range(double min, double max) {
            // A NaN at either end replaces the whole range, so (NaN, 800) gives (0, 1).
            return double.IsNaN(min) || double.IsNaN(max) ? new Tuple<double, double>(0, 1) : new Tuple<double, double>(min, max);
        }

        /// <summary>
        /// Retention times and their alignment shifts; without a computed alignment, no points (never
        /// null: the viewer bins the arrays directly).
        /// </summary>
        public Tuple<double[], double[]> GetRtCalibrationFunction(int fileIndex, bool positive) {
            Tuple<double[], double[]> f = heatMapData?.GetRtCalibrationFunction(fileIndex, positive);
            // If either array is missing, both come back empty, even when the other one was
            // present.
            return f?.Item1 != null && f.Item2 != null ? f : new Tuple<double[], double[]>(new double[0], new double[0]);
        }

        /// <summary>
        /// The viewer names its panes (Ms, MsHeatMap, MS1; MS2, MsmsHeatMap; HE_MS2), the data source
        /// the kinds of data it computes on (ms, msms, msmsdia). Everything the session hands to the
        /// data source with a VisibleData goes through this, so that the pane's mass traces and
        /// display settings are kept under the name its computations look them up by.
        /// </summary>
        private static VisibleData ToData(VisibleData v) {
            switch (v) {
                case VisibleData.Ms:
                case VisibleData.MsHeatMap:
                case VisibleData.MS1:
                    return VisibleData.ms;
                case VisibleData.MS2:
                case VisibleData.MsmsHeatMap:
                    return VisibleData.msms;
                case VisibleData.HE_MS2:
                    return VisibleData.msmsdia;
                // Every other value, including the lower-case kinds and dia, passes through
                // unchanged, so folding twice gives the same result as folding once.
                default:
                    return v;
            }
        }

        private static bool IsMs2(VisibleData v) {
            // Accepts both pane names and data kinds, so it answers the same before and after
            // ToData; dia counts as MS2 here although ToData leaves it as it is.
            return v == VisibleData.MS2 || v == VisibleData.HE_MS2 || v == VisibleData.MsmsHeatMap || v == VisibleData.msms ||
                   v == VisibleData.msmsdia || v == VisibleData.dia;
        }

        public double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin,
            double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int calcInd,
            int selectedFileIndex, bool positive, int iresolution, VisibleData visibleData, double imsIndMin,
            double imsIndMax, double resolution, bool dotNetCore, int diaIndex) {
            // The pane name is folded to its data kind first; while not initialized the result is
            // null and nothing is computed.
            return IsInitialized()
                ? heatMapData.GetValues(width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, blur, recalMasses,
                    recalTimes, readCentroids, calcInd, selectedFileIndex, positive, iresolution, ToData(visibleData), imsIndMin,
                    imsIndMax, resolution, dotNetCore, diaIndex)
                : null;
        }

        public double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin,
            double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int runIndex,
            bool positive, int iresolution, VisibleData visibleData, double imsIndMin, double imsIndMax,
            double resolution, bool dotNetCore, int diaIndex) {
            return IsInitialized()
                ? heatMapData.GetValuesAt(width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, blur, recalMasses,
                    recalTimes, readCentroids, runIndex, positive, iresolution, ToData(visibleData), imsIndMin, imsIndMax,
                    resolution, dotNetCore, diaIndex)
                : null;
        }

        public double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime,
            double maxTime, int bins, int selectedFileIndex, bool positive, VisibleData visibleData,
            double imsIndMin, double imsIndMax, double resolution, bool dotNetCore) {
            return IsInitialized()
                ? heatMapData.GetChromatogramValues(blur, recalTimes, readCentroids, minTime, maxTime, bins,
                    selectedFileIndex, positive, ToData(visibleData), imsIndMin, imsIndMax, resolution, dotNetCore)
                : null;
        }

        /// <summary>The lowest (first array) and highest (second array) total ion current of the MS1 scans per time bin.</summary>
        public double[][] GetTicOnGrid(int fileIndex, bool positive, double minTime, double maxTime, int binCount) {
            RawFileLayer layer = Layer(fileIndex, positive);
            // Writing !(maxTime > minTime) also rejects NaN bounds, which a maxTime <= minTime
            // test would let through.
            if (layer == null || binCount <= 0 || !(maxTime > minTime)) {
                return null;
            }
            double[] lower = new double[binCount];
            double[] upper = new double[binCount];
            bool[] seen = new bool[binCount];
            for (int i = 0; i < layer.Ms1Count; i++) {
                double t = layer.Ms1Rt[i];
                if (t < minTime || t > maxTime) {
                    continue;
                }
                // The bin comes from the time's share of the window. With minTime 0, maxTime 10
                // and 5 bins, t = 4.1 gives (int)2.05 = 2. t = maxTime gives 5, which is clamped
                // to the last bin, 4.
                int bin = Math.Min(binCount - 1, (int) ((t - minTime) / (maxTime - minTime) * binCount));
                double tic = layer.Ms1Tic[i];
                // The first scan in a bin sets both ends. A bin that no scan falls into stays 0 in
                // both arrays, so it looks like a TIC of 0.
                lower[bin] = seen[bin] ? Math.Min(lower[bin], tic) : tic;
                upper[bin] = seen[bin] ? Math.Max(upper[bin], tic) : tic;
                seen[bin] = true;
            }
            return new[] {lower, upper};
        }

        /// <summary>Per pixel along the time strip the scan shown there (the scan closest in time), -1 outside the run.</summary>
        public int[] GetScanIndices(int fileIndex, bool positive, int count, VisibleData visibleData, double imsIndMin,
            double imsIndMax, bool horizontal, double zoomMin, double zoomMax, double resolution) {
            RawFileLayer layer = Layer(fileIndex, positive);
            if (layer == null || count <= 0) {
                return null;
            }
            bool ms2 = IsMs2(visibleData);
            int n = ms2 ? layer.Ms2Count : layer.Ms1Count;
            int[] result = new int[count];
            if (n == 0) {
                // With no scans of the chosen level, every pixel counts as outside the run.
                return Enumerable.Repeat(-1, count).ToArray();
            }
            // The run's time bounds are the first and last entries for MS1 but the smallest and
            // largest of all times for MS2.
            double first = ms2 ? layer.Ms2Rt.Min() : layer.Ms1Rt[0];
            double last = ms2 ? layer.Ms2Rt.Max() : layer.Ms1Rt[n - 1];
            for (int i = 0; i < count; i++) {
                // Each pixel samples the middle of its slice: a zoom of 10..20 over 4 pixels gives
                // times 11.25, 13.75, 16.25 and 18.75.
                double t = zoomMin + (i + 0.5) * (zoomMax - zoomMin) / count;
                // For MS2 each pixel does a full nearest-time search, so the cost grows with
                // pixels times MS2 scans.
                result[i] = t < first || t > last ? -1 : ms2 ? ClosestMs2(layer, t) : layer.GetMs1IndexFromRt(t);
            }
            return result;
        }

        private static int ClosestMs2(RawFileLayer layer, double rt) {
            // Ties keep the earlier scan, because only a strictly smaller distance replaces the
            // best one. With no MS2 scans the result is -1.
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < layer.Ms2Count; i++) {
                double d = Math.Abs(layer.Ms2Rt[i] - rt);
                if (d < bestDist) {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Draws onto the map of a run what its results mark there: the detected features (as the
        /// peak show and colour modes choose) and the MS/MS precursors.
        /// </summary>
        public Bitmap2 PaintSpecifics(Bitmap2 bitmap, int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses, int fileIndex, int lineWidth,
            bool positive, int iresolution, VisibleData visibleData, double imsIndMin, double imsIndMax,
            double resolution, int diaInd) {
            return IsInitialized()
                ? heatMapData.PaintSpecifics(bitmap, width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes,
                    recalMasses, fileIndex, lineWidth, positive, iresolution, ToData(visibleData), imsIndMin, imsIndMax,
                    resolution, diaInd)
                : bitmap;
        }

        /// <summary>Draws the trails of the real-time peaks (m/z against the times of their MS1 scans).</summary>
        public Bitmap2 PaintRealTimePeaks(RealTimePeak[] peaks, int coloring, int width, int height, double zoomXMin,
            double zoomXMax, double zoomYMin, double zoomYMax, int fileIndex, bool positive) {
            // The bitmap is at least 1 by 1, so a zero or negative size still yields a bitmap, and
            // every early return hands back this blank one.
            Bitmap2 bitmap = new Bitmap2(Math.Max(1, width), Math.Max(1, height));
            RawFileLayer layer = Layer(fileIndex, positive);
            if (layer == null || peaks == null || !(zoomXMax > zoomXMin) || !(zoomYMax > zoomYMin)) {
                return bitmap;
            }
            foreach (RealTimePeak peak in peaks) {
                // Coloring 0 picks the colour by isotope cluster index, 1 by label index and any
                // other value by Uid. Marked peaks are red and sequenced peaks green whatever
                // their index, and a negative index draws gray.
                int colorIndex = coloring == 0 ? peak.IsotopeClusterIndex : coloring == 1 ? peak.LabelIndex : peak.Uid;
                Color2 color = peak.Marked ? Color2.Red : peak.Sequenced ? Color2.Green :
                    colorIndex < 0 ? Color2.Gray : peakColors[colorIndex % peakColors.Length];
                int[] scans = peak.GetScanIndices();
                double[] mzs = peak.GetMzs();
                for (int k = 0; k < scans.Length; k++) {
                    // Scan indices outside the layer are skipped rather than clamped.
                    if (scans[k] < 0 || scans[k] >= layer.Ms1Count) {
                        continue;
                    }
                    // m/z runs along x and time along y, with y flipped so later times sit higher.
                    // In a map 100 pixels high with a time zoom of 0..10, time 2.5 lands on row
                    // 100 - 1 - 25 = 74.
                    int x = (int) ((mzs[k] - zoomXMin) / (zoomXMax - zoomXMin) * width);
                    int y = height - 1 - (int) ((layer.Ms1Rt[scans[k]] - zoomYMin) / (zoomYMax - zoomYMin) * height);
                    if (x >= 0 && x < width && y >= 0 && y < height) {
                        bitmap.SetPixel(x, y, color);
                    }
                }
            }
            return bitmap;
        }

        // ---- scans

        public int GetMs1ScanNumber(int fileIndex, bool positive, int ms1Index) {
            RawFileLayer layer = Layer(fileIndex, positive);
            return layer != null && ms1Index >= 0 && ms1Index < layer.Ms1Count ? layer.Ms1ScanNumbers[ms1Index] : -1;
        }

        public int GetIndexFromMs1ScanNumber(int fileIndex, bool positive, int scanNumber) {
            RawFileLayer layer = Layer(fileIndex, positive);
            // This is a linear search: it gives -1 when the number is not an MS1 scan of this
            // layer, and with repeated numbers the first one wins.
            return layer == null ? -1 : Array.IndexOf(layer.Ms1ScanNumbers, scanNumber);
        }

        public int GetIndexFromMs2ScanNumber(int fileIndex, bool positive, int scanNumber) {
            return Layer(fileIndex, positive)?.GetMs2IndexFromScanNumber(scanNumber) ?? -1;
        }

        public int GetIndexFromRt(int fileIndex, bool positive, VisibleData visibleData, float rt) {
            RawFileLayer layer = Layer(fileIndex, positive);
            if (layer == null) {
                return -1;
            }
            // MS2 panes use the nearest-time search over all MS2 scans; MS1 panes use the layer's
            // own lookup.
            return IsMs2(visibleData) ? ClosestMs2(layer, rt) : layer.GetMs1IndexFromRt(rt);
        }

        public int GetMs1IndexFromRt(int fileIndex, bool positive, double rt) {
            return Layer(fileIndex, positive)?.GetMs1IndexFromRt(rt) ?? -1;
        }

        public double GetMs1Rt(int fileIndex, bool positive, int ms1Index) {
            RawFileLayer layer = Layer(fileIndex, positive);
            return layer != null && ms1Index >= 0 && ms1Index < layer.Ms1Count ? layer.Ms1Rt[ms1Index] : double.NaN;
        }

        private static bool[] OnGrid(IEnumerable<double> times, double minTime, double step, int count) {
            // A negative count gives an empty array, and a step that is zero, negative or NaN
            // leaves every slot false.
            bool[] result = new bool[Math.Max(0, count)];
            if (!(step > 0)) {
                return result;
            }
            foreach (double t in times) {
                // Slot i covers minTime + i * step up to, but not including, minTime + (i + 1) *
                // step. With minTime 10 and step 2, t = 13.9 goes to slot 1; times before minTime
                // or past the last slot are dropped.
                int i = (int) Math.Floor((t - minTime) / step);
                if (i >= 0 && i < count) {
                    result[i] = true;
                }
            }
            return result;
        }

        public bool[] GetMs1SelectionOnGrid(int fileIndex, bool positive, double minTime, double step, int count,
            int selectedMs1Index) {
            RawFileLayer layer = Layer(fileIndex, positive);
            List<double> times = new List<double>();
            if (layer != null && selectedMs1Index >= 0 && selectedMs1Index < layer.Ms1Count) {
                times.Add(layer.Ms1Rt[selectedMs1Index]);
            }
            return OnGrid(times, minTime, step, count);
        }

        public bool[] GetMs2SelectionOnGrid(int fileIndex, bool positive, double minTime, double step, int count,
            int selectedMs2Index) {
            RawFileLayer layer = Layer(fileIndex, positive);
            List<double> times = new List<double>();
            if (layer != null) {
                // Marks every selected scan plus the given one; -1 and other indices outside the
                // layer are skipped.
                foreach (int i in Selection.Concat(new[] {selectedMs2Index}).ToArray()) {
                    if (i >= 0 && i < layer.Ms2Count) {
                        times.Add(layer.Ms2Rt[i]);
                    }
                }
            }
            return OnGrid(times, minTime, step, count);
        }

        public int GetMs2Count(int fileIndex, bool positive) {
            // MS2 counts and scan numbers come from the data source, while the MS2 m/z and times
            // below come from the layer.
            return IsInitialized() ? heatMapData.GetMs2Count(fileIndex, positive) : 0;
        }

        public int GetMs2ScanNumber(int fileIndex, bool positive, int ms2Index) {
            return IsInitialized() ? heatMapData.GetMs2ScanNumber(fileIndex, positive, ms2Index) : -1;
        }

        public double GetMs2Mz(int fileIndex, bool positive, int ms2Index) {
            RawFileLayer layer = Layer(fileIndex, positive);
            return layer != null && ms2Index >= 0 && ms2Index < layer.Ms2Count ? layer.Ms2Mz[ms2Index] : double.NaN;
        }

        public double GetMs2Rt(int fileIndex, bool positive, int ms2Index) {
            RawFileLayer layer = Layer(fileIndex, positive);
            return layer != null && ms2Index >= 0 && ms2Index < layer.Ms2Count ? layer.Ms2Rt[ms2Index] : double.NaN;
        }

        public List<int> GetMs2InRectangle(int fileIndex, bool positive, double mzMin, double mzMax, double rtMin,
            double rtMax, double ms2PrecShift) {
            return Layer(fileIndex, positive)?.GetMs2InRectangle(mzMin, mzMax, rtMin, rtMax, ms2PrecShift) ?? new List<int>();
        }

        public SpectrumInfo ProvideMs2Data(int fileIndex, bool positive, int selected) {
            return IsInitialized() ? heatMapData.ProvideMs2Data(fileIndex, positive, selected) : null;
        }

        // ---- selection and display state (kept by the viewer's data source; the last selected scan is shown)

        private IList<int> Selection => heatMapData?.SelectedMs2 ?? new List<int>();

        public int GetSelectedMs2Index() {
            return heatMapData?.GetSelectedMs2Index() ?? -1;
        }

        public bool HasMs2Selected() {
            return heatMapData?.HasMs2Selected() ?? false;
        }

        /// <summary>
        /// Selects MS/MS scans, adding to the selection when add is set. With keep the scan shown
        /// before stays shown if it is still selected; else the last new scan is shown.
        /// </summary>
        public void SelectMs2(List<int> indices, bool add, bool keep, int ms2Count) {
            HeatMapData data = Data;
            if (data == null) {
                return;
            }
            // The shown scan is read before the new selection replaces it. With keep it is moved
            // back to the end, where the shown scan is taken from, but only if it is still
            // selected.
            int shown = data.GetSelectedMs2Index();
            data.SelectMs2(indices ?? new List<int>(), add, ms2Count);
            if (keep && data.SelectedMs2.Contains(shown)) {
                Show(shown);
            }
        }

        public bool SelectMs2(IList<int> indices, int fileIndex, bool positive) {
            int count = GetMs2Count(fileIndex, positive);
            // Indices outside 0..count - 1 are dropped; if none remain, the selection is left as
            // it was and false is returned. For example, [-1, 3, 50] with 10 MS2 scans selects
            // only [3].
            List<int> valid = (indices ?? new List<int>()).Where(i => i >= 0 && i < count).ToList();
            if (valid.Count == 0) {
                return false;
            }
            // Replaces the selection rather than adding to it.
            SelectMs2(valid, false, false, count);
            return true;
        }

        /// <summary>Makes a selected scan the one shown (the last of the selection).</summary>
        private void Show(int index) {
            IList<int> sel = Selection;
            // Remove followed by Add moves the index to the end without duplicating it; an index
            // not yet in the list is simply appended.
            sel.Remove(index);
            sel.Add(index);
        }

        /// <summary>Whether the arrows step through the selected scans only.</summary>
        private bool StepInSelection => ShowOnlySelectedMsms && HasMs2Selected();

        public void SelectFirstMs2Scan() {
            if (StepInSelection) {
                // Within the selection, first and last mean the lowest and highest index, not the
                // order in which scans were selected.
                Show(Selection.Min());
            } else {
                heatMapData?.SelectSingleMs2(0, 1);
            }
        }

        public void SelectLastMs2Scan(int fileIndex, bool positive) {
            if (StepInSelection) {
                Show(Selection.Max());
            } else {
                int count = GetMs2Count(fileIndex, positive);
                // With no MS2 scans the count is 0, and -1 is passed on as the index.
                heatMapData?.SelectSingleMs2(count - 1, count);
            }
        }

        public void SelectNextMs2Scan(int fileIndex, bool positive) {
            int current = GetSelectedMs2Index();
            if (StepInSelection) {
                // Steps to the smallest selected index above the shown one; at the end of the
                // selection nothing changes.
                int[] after = Selection.Where(i => i > current).ToArray();
                if (after.Length > 0) {
                    Show(after.Min());
                }
            } else {
                // current + 1 is passed on even past the last scan, and the bounds are left to
                // SelectSingleMs2. With nothing selected, current is -1, so the next scan is 0.
                heatMapData?.SelectSingleMs2(current + 1, GetMs2Count(fileIndex, positive));
            }
        }

        public void SelectPreviousMs2Scan() {
            int current = GetSelectedMs2Index();
            if (StepInSelection) {
                int[] before = Selection.Where(i => i < current).ToArray();
                if (before.Length > 0) {
                    Show(before.Max());
                }
            } else if (current > 0) {
                heatMapData?.SelectSingleMs2(current - 1, current);
            }
        }

        public void ClearMs2Selection() {
            heatMapData?.ClearMs2Selection();
        }

        public bool ShowOnlySelectedMsms {
            get => heatMapData?.ShowOnlySelectedMsms ?? false;
            // Setting creates the source through Data; reading does not, and gives false when
            // there is none.
            set {
                HeatMapData data = Data;
                if (data != null) {
                    data.ShowOnlySelectedMsms = value;
                }
            }
        }

        public List<double> GetMassTraces(VisibleData visibleData) {
            // The getters here also go through Data, so asking for a pane's traces can create the
            // source. Ms and MS1 panes read the same traces because ToData folds them to one kind.
            return Data?.GetMassTraces(ToData(visibleData)) ?? new List<double>();
        }

        public List<Color2> GetMassTraceColors(VisibleData visibleData) {
            return Data?.GetMassTraceColors(ToData(visibleData)) ?? new List<Color2>();
        }

        public void SetMassTraces(VisibleData visibleData, IList<double> masses) {
            // A null list is stored as an empty one rather than being ignored.
            Data?.SetMassTraces(ToData(visibleData), masses ?? new List<double>());
        }

        public int GetPeakLineWidth(VisibleData visibleData) {
            // A width of 1 is the fallback when no source can be made.
            return Data?.GetPeakLineWidth(ToData(visibleData)) ?? 1;
        }

        public void SetPeakLineWidth(int value, VisibleData visibleData) {
            Data?.SetPeakLineWidth(value, ToData(visibleData));
        }

        public void SetShowPeakMode(ShowPeakMode mode, VisibleData visibleData) {
            Data?.SetShowPeakMode(mode, ToData(visibleData));
        }

        public void SetPeakColorMode(PeakColorMode mode, VisibleData visibleData) {
            Data?.SetPeakColorMode(mode, ToData(visibleData));
        }
    }
}
