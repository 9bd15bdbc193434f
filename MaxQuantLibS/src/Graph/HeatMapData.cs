/*
 * Holds the display settings, the MS/MS scan selection and the running background computations
 * that the viewer's heat maps share, and leaves all data access to subclasses through abstract
 * members. Settings live in dictionaries keyed by VisibleData, and each getter falls back to a
 * fixed default for a key that was never set. The selection feeds PaintMsms, which reads scan
 * positions from the subclass's raw file layer, can recalibrate their times, and maps them to
 * pixels with ModelToViewX and ModelToViewY. AbortViewerCalculations stops and forgets every grid
 * and chromatogram computation, so new ones can be started afterwards.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Data;
using BaseLibS.Graph;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MsLib.Raw;
using MsLib.Search;
using Utils.Util;

namespace MaxQuantLibS.Graph {
    /// <summary>
    /// The data behind the viewer's heat maps, chromatograms and spectra for a set of runs, with
    /// the combined results of the analysis those runs belong to.
    /// </summary>
    public abstract class HeatMapData : ICombinedDataProvider {
        /// <summary>Running grid computations by calculation index (main view) and by run (small maps).</summary>
        protected readonly Dictionary<int, WorkDispatcher> gridValues = new Dictionary<int, WorkDispatcher>();
        protected readonly Dictionary<int, WorkDispatcher> gridValuesMulti = new Dictionary<int, WorkDispatcher>();
        /// <summary>The running chromatogram computation, if any.</summary>
        protected WorkDispatcher massTraceValues;
        /// <summary>Names the temporary files of the computations.</summary>
        protected readonly Random3 random = new Random3();

        /// <summary>
        /// Per-view settings. A key missing from these dictionaries stands for the default its
        /// getter returns: nothing for the peak mode, multiplet for the colour mode and 1 for the
        /// line width.
        /// </summary>
        private readonly Dictionary<VisibleData, ShowPeakMode> showPeakModes = new Dictionary<VisibleData, ShowPeakMode>();
        private readonly Dictionary<VisibleData, PeakColorMode> peakColorModes = new Dictionary<VisibleData, PeakColorMode>();
        private readonly Dictionary<VisibleData, int> peakLineWidths = new Dictionary<VisibleData, int>();
        private readonly Dictionary<VisibleData, List<double>> massTraces = new Dictionary<VisibleData, List<double>>();
        private readonly Dictionary<VisibleData, List<Color2>> massTraceColors = new Dictionary<VisibleData, List<Color2>>();
        private readonly List<int> selectedMs2 = new List<int>();

        public bool ShowOnlySelectedMsms { get; set; }

        public ShowPeakMode GetShowPeakMode(VisibleData visibleData) {
            return showPeakModes.TryGetValue(visibleData, out ShowPeakMode m) ? m : ShowPeakMode.nothing;
        }

        public void SetShowPeakMode(ShowPeakMode mode, VisibleData visibleData) {
            showPeakModes[visibleData] = mode;
        }

        public PeakColorMode GetPeakColorMode(VisibleData visibleData) {
            return peakColorModes.TryGetValue(visibleData, out PeakColorMode m) ? m : PeakColorMode.multiplet;
        }

        public void SetPeakColorMode(PeakColorMode mode, VisibleData visibleData) {
            peakColorModes[visibleData] = mode;
        }

        public int GetPeakLineWidth(VisibleData visibleData) {
            return peakLineWidths.TryGetValue(visibleData, out int w) ? w : 1;
        }

        public void SetPeakLineWidth(int value, VisibleData visibleData) {
            peakLineWidths[visibleData] = value;
        }

        /// <summary>The m/z values whose traces are drawn; the list is live, edits show at once.</summary>
        public List<double> GetMassTraces(VisibleData visibleData) {
            // The list is created and stored on first request, so every caller gets the same
            // instance and can edit it in place.
            if (!massTraces.TryGetValue(visibleData, out List<double> list)) {
                list = new List<double>();
                massTraces.Add(visibleData, list);
            }
            return list;
        }

        /// <summary>One colour per mass trace, parallel to GetMassTraces.</summary>
        public List<Color2> GetMassTraceColors(VisibleData visibleData) {
            // Brings the colour list to the trace count on each call. With 3 traces and 1 colour,
            // the colours for positions 1 and 2 are appended; with 2 traces and 4 colours, the
            // last 2 are removed. Colours already present keep their position.
            List<double> traces = GetMassTraces(visibleData);
            if (!massTraceColors.TryGetValue(visibleData, out List<Color2> list)) {
                list = new List<Color2>();
                massTraceColors.Add(visibleData, list);
            }
            while (list.Count < traces.Count) {
                list.Add(GraphUtil.GetPredefinedColor(list.Count));
            }
            if (list.Count > traces.Count) {
                list.RemoveRange(traces.Count, list.Count - traces.Count);
            }
            return list;
        }

        /// <summary>Replaces the mass traces; each gets a predefined colour by its position.</summary>
        public void SetMassTraces(VisibleData visibleData, IList<double> masses) {
            List<double> traces = GetMassTraces(visibleData);
            traces.Clear();
            traces.AddRange(masses);
            // Emptying the colours makes the next GetMassTraceColors refill them from position 0.
            // Without this, old colours would stay attached by position to the new masses.
            if (massTraceColors.TryGetValue(visibleData, out List<Color2> colors)) {
                colors.Clear();
            }
        }

        /// <summary>Indices of the selected MS/MS scans, in selection order.</summary>
        public IList<int> SelectedMs2 => selectedMs2;

        public bool HasMs2Selected() {
            return selectedMs2.Count > 0;
        }

        /// <summary>The most recently selected MS/MS scan index, -1 without a selection.</summary>
        public int GetSelectedMs2Index() {
            // The last element is the latest addition, because SelectMs2 only appends and never
            // moves an index that is already selected.
            return selectedMs2.Count == 0 ? -1 : selectedMs2[selectedMs2.Count - 1];
        }

        /// <summary>
        /// Selects the given MS/MS scans, replacing the selection unless add is set. Indices
        /// outside 0..ms2Count-1 are ignored.
        /// </summary>
        public void SelectMs2(IEnumerable<int> indices, bool add, int ms2Count) {
            // With add set, the existing selection stays and new indices are appended after it.
            if (!add) {
                selectedMs2.Clear();
            }
            foreach (int i in indices) {
                // Duplicates are skipped, so selecting a scan that is already selected changes
                // neither the list nor GetSelectedMs2Index.
                if (i >= 0 && i < ms2Count && !selectedMs2.Contains(i)) {
                    selectedMs2.Add(i);
                }
            }
        }

        public void ClearMs2Selection() {
            selectedMs2.Clear();
        }

        /// <summary>Moves the selection to one scan: the given one clamped to 0..ms2Count-1.</summary>
        public void SelectSingleMs2(int index, int ms2Count) {
            selectedMs2.Clear();
            // With no scans, the selection stays empty. With 10 scans, index 12 becomes 9 and
            // index -3 becomes 0.
            if (ms2Count > 0) {
                selectedMs2.Add(Math.Max(0, Math.Min(ms2Count - 1, index)));
            }
        }

        public void AbortViewerCalculations() {
            // Null entries are skipped, and each dictionary is cleared after its computations are
            // aborted, so no finished or aborted dispatcher remains.
            foreach (WorkDispatcher d in gridValues.Values) {
                d?.Abort();
            }
            gridValues.Clear();
            foreach (WorkDispatcher d in gridValuesMulti.Values) {
                d?.Abort();
            }
            gridValuesMulti.Clear();
            // Reset to null so that a later abort does nothing and a new computation can be
            // stored.
            massTraceValues?.Abort();
            massTraceValues = null;
        }

        /// <summary>Pixel column of an m/z: zoomXMin maps to 0, zoomXMax to width.</summary>
        public static int ModelToViewX(double mz, int width, double zoomXMin, double zoomXMax) {
            // Example: m/z 550 with zoom 500 to 600 and width 200 gives (50 / 100) * 200 = column
            // 100. An m/z outside the zoom gives a column outside 0 to width.
            return (int)Math.Round((mz - zoomXMin) / (zoomXMax - zoomXMin) * width);
        }

        /// <summary>Pixel row of a retention time; the smallest time is at the bottom (row height - 1).</summary>
        public static int ModelToViewY(double rt, int height, double zoomYMin, double zoomYMax) {
            // The row is flipped so that time grows upward. Example: rt 10 with zoom 0 to 20 and
            // height 100 gives y = 50 and row 49; rt 0 gives row 99.
            int y = (int)Math.Round((rt - zoomYMin) / (zoomYMax - zoomYMin) * height);
            return height - y - 1;
        }

        /// <summary>
        /// Pixel offsets around the point passed to DrawPath, read as X/Y pairs, so each X array
        /// must match its Y array in length. The plain symbol is a plus with arms of 2 pixels (9
        /// points). The identified symbol is the 24-point outline of a 7 by 7 square.
        /// </summary>
        private static readonly int[] msmsSymbolX = { -2, -1, 0, 1, 2, 0, 0, 0, 0 };
        private static readonly int[] msmsSymbolY = { 0, 0, 0, 0, 0, -2, -1, 1, 2 };
        private static readonly int[] identifiedMsmsSymbolX = { -3, -3, -3, -3, -3, -3, -3, -2, -1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0, -1, -2 };
        private static readonly int[] identifiedMsmsSymbolY = { -3, -2, -1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0, -1, -2, -3, -3, -3, -3, -3, -3 };

        /// <summary>
        /// Marks each MS/MS scan of the run inside the zoom window at its precursor m/z (shifted by
        /// ms2PrecShift) and retention time: a square where the scan was identified, else a small
        /// cross; selected scans in red, the others in blue, and only the selected ones when
        /// ShowOnlySelectedMsms is set.
        /// </summary>
        public void PaintMsms(Bitmap2 bitmap, int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, bool recalTimes, int fileIndex, bool positive, double ms2PrecShift) {
            // If the subclass returns no layer for this run and polarity, nothing is drawn.
            RawFileLayer layer = GetRawFileLayer(fileIndex, positive);
            if (layer == null) {
                return;
            }
            // A hash set gives a constant-time membership test for each scan, instead of a list
            // search per scan.
            HashSet<int> selected = new HashSet<int>(selectedMs2);
            for (int i = 0; i < layer.Ms2Count; i++) {
                bool isSelected = selected.Contains(i);
                if (ShowOnlySelectedMsms && !isSelected) {
                    continue;
                }
                double mz = layer.GetMs2ParentMz(i, ms2PrecShift);
                double rt = layer.GetMs2Time(i);
                // Recalibration happens before the zoom test, so the time bounds are compared
                // against the same time scale that is drawn.
                if (recalTimes) {
                    rt = GetCalibratedRtFromRt(rt, fileIndex, positive);
                }
                // The bounds are inclusive, so a scan lying exactly on the zoom edge is still
                // drawn.
                if (mz < zoomXMin || mz > zoomXMax || rt < zoomYMin || rt > zoomYMax) {
                    continue;
                }
                // MsmsFound is given the scan number of the MS/MS index, not the index itself.
                bool identified = MsmsFound(fileIndex, layer.Ms2ScanNumbers[i]);
                bitmap.DrawPath(isSelected ? Color2.Red : Color2.Blue, ModelToViewX(mz, width, zoomXMin, zoomXMax),
                    ModelToViewY(rt, height, zoomYMin, zoomYMax), identified ? identifiedMsmsSymbolX : msmsSymbolX,
                    identified ? identifiedMsmsSymbolY : msmsSymbolY);
            }
        }

        protected abstract RawFileLayer GetRawFileLayer(int fileIndex, bool positive);

        public abstract double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids,
            int runIndex, bool positive, int iresolution, VisibleData visibleData, double imsIndMin,
            double imsIndMax, double resolution, bool dotNetCore, int diaIndex);

        public abstract double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids,
            int calcInd, int selectedFileIndex, bool positive, int iresolution, VisibleData visibleData,
            double imsIndMin, double imsIndMax, double resolution, bool dotNetCore, int diaIndex);

        public abstract double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids,
            double minTime, double maxTime, int bins, int selectedFileIndex, bool positive,
            VisibleData visibleData, double imsIndMin, double imsIndMax, double resolution, bool dotNetCore);

        public abstract Bitmap2 PaintSpecifics(Bitmap2 bitmap, int width, int height, double zoomXMin,
            double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses, int fileIndex,
            int lineWidth, bool positive, int iresolution, VisibleData visibleData, double imsIndMin,
            double imsIndMax, double resolution, int diaInd);

        public abstract string InitCombinedData(IList<string> fileNames);
        public abstract bool IsInitialized();
        public abstract void AddRun(string path);
        public abstract void LoadCombinedFolder(string combinedFolder);
        public abstract RawFile GetRawFile(int fileIndex);
        public abstract RawFile GetRawFile(string filename);
        public abstract string GetRawFileName(int index);
        public abstract string GetRawFilePath(int index);
        public abstract Tuple<double[], double[]> GetRtCalibrationFunction(int fileIndex, bool positive);
        public abstract int GetImsStep(int index);
        public abstract bool IsBoxCar(int index);
        public abstract bool NeucodeInSilicoLowRes(int index);
        public abstract double NeucodeResolution(int index);
        public abstract bool NeucodeResolutionInMda(int index);
        public abstract bool IsProcessed1(int fileIndex, bool positive);
        /// <summary>
        /// PaintMsms passes raw MS/MS times through this method when recalTimes is set.
        /// </summary>
        public abstract double GetCalibratedRtFromRt(double time, int fileIndex, bool positive);
        public abstract double GetDecalibratedRt(double time, int fileIndex, bool positive);
        /// <summary>
        /// Takes a scan number, as PaintMsms passes it from Ms2ScanNumbers.
        /// </summary>
        public abstract bool MsmsFound(int fileIndex, int scanNumber);
        public abstract int GetMs2Count(int fileIndex, bool positive);
        /// <summary>
        /// Maps an MS/MS index of a run and polarity to its scan number.
        /// </summary>
        public abstract int GetMs2ScanNumber(int fileIndex, bool positive, int ms2Index);
        public abstract SpectrumInfo ProvideMs2Data(int fileIndex, bool positive, int selected);
        public abstract void ClearTables();

        public abstract bool HasParams { get; }
        public abstract BasicParams BasicParams { get; }
        public abstract int TotalMaxCharge { get; }
        public abstract bool HasTims { get; }

        public abstract bool HasGeneNames { get; }
        public abstract bool HasProteinNames { get; }
        public abstract bool HasMsms { get; }
        public abstract bool IsCustomQuantification { get; }
        public abstract byte MaxMultiplicity { get; }
        public abstract char[] AllAas { get; }
        public abstract string[] AllVarMods { get; }
        public abstract EquatableArray<string>[] AllEnzymes { get; }
        public abstract LabelFreeQuantResult[] LabelFreeResult { get; }
        public abstract string[] GetInternalModifications();
        public abstract void ReadFileInfo();
    }
}
