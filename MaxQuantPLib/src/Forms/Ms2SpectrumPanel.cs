/*
 * Draws an MS2 spectrum as a Windows Forms control and labels its peaks with theoretical fragment
 * ions. On paint, RunGraphFactory lazily fetches a SpectrumInfo from the linked Ms2SpectrumPlot
 * and builds a sorted peak Graph from it. It computes regular or expert annotations for the
 * spectrum's best peptide hit and attaches each one to the closest observed peak within the match
 * tolerance. The RunAnnotationFactory flag is the shared state that drives re-annotation: changing
 * AnnotationStyle or assigning a non-null Graph raises it, and RunGraphFactory clears it once
 * annotations are redone. The background pass draws grid and zero lines by mapping the plot's tics
 * through ModelToViewX and ModelToViewY.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using MaxQuantLibS.Graph;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Search;
using MsLib.Util;
using Annotation = MaxQuantLibS.Graph.Annotation;
using FragmentationType = MsLib.Fragment.FragmentationType;

namespace MaxQuantPLib.Forms
{
    /// <summary>
    /// A simple plot control.
    /// </summary>
    public class Ms2SpectrumPanel : BaseDrawControl
    {
        /// <summary>
        /// Receives this control; its InvalidateData is the only way the panel forces a relayout.
        /// </summary>
        private readonly LayoutEngine layout;
        /// <summary>
        /// Backing field for RunAnnotationFactory; true means annotations must be recomputed on the
        /// next RunGraphFactory.
        /// </summary>
        private bool runAnnotationFactory;
        private AnnotationStyle annotationStyle;

        /// <summary>
        /// Stays null until RunGraphFactory pulls it from SpectrumPlot; InvalidateData sets it back
        /// to null to force a refetch.
        /// </summary>
        internal SpectrumInfo SpectrumInfo { get; private set; }
        /// <summary>
        /// Cached peak graph; read it through the Graph property so that it is built lazily from
        /// SpectrumInfo.
        /// </summary>
        internal Graph graph;

        /// <summary>
        /// NaN while no graph exists; RunGraphFactory relies on that NaN to decide whether to call
        /// SetFullMassRange.
        /// </summary>
        public double XMin { get { return Graph != null ? Graph.MinMz : double.NaN; } }
        public double XMax { get { return Graph != null ? Graph.MaxMz : double.NaN; } }

        /// <summary>
        /// Bounds for the absolute intensity mapping in ModelToViewY; equal values make every y map
        /// to 0.
        /// </summary>
        public double YMin { private get; set; }
        public double YMax { private get; set; }

        /// <summary>
        /// Bounds for the relative mapping used when LeftInPercent is true.
        /// </summary>
        public double LeftMin { private get; set; }
        public double LeftMax { private get; set; }

        /// <summary>
        /// Starts at -1, so the first DoPaint always sees a width change and only invalidates the
        /// layout.
        /// </summary>
        public int OldWidth { private get; set; }

        public bool ShowSecondPeptide { get; set; }

        public Color2 HorizontalGridColor { get; set; }
        public Color2 VerticalGridColor { get; set; }

        public int HorizontalGridWidth { get; set; }
        public int VerticalGridWidth { get; set; }

        public Color2 HorizontalZeroColor { get; set; }
        public Color2 VerticalZeroColor { get; set; }

        public int HorizontalZeroWidth { get; set; }
        public int VerticalZeroWidth { get; set; }

        public bool HorizontalZeroVisible { get; set; }
        public bool VerticalZeroVisible { get; set; }

        public GridType HorizontalGrid { get; set; }
        public GridType VerticalGrid { get; set; }

        /// <summary>
        /// Specifies the source spectrum plot control, which is commonly manipulated.
        /// </summary>
        public Ms2SpectrumPlot SpectrumPlot { private get; set; }

        /// <summary>
        /// AnnotationStyle is assigned before layout exists, which is why RunAnnotationFactory
        /// null-checks layout.
        /// </summary>
        public Ms2SpectrumPanel()
        {
            AnnotationStyle = AnnotationStyle.Off;

            OldWidth = -1;
            layout = new LayoutEngine(this);

            // Both buffering styles are set so that painting goes through an off-screen buffer.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
        }

        /// <summary>
        /// Raising the flag also invalidates the layout; lowering it only clears the field.
        /// </summary>
        private bool RunAnnotationFactory
        {
            get { return runAnnotationFactory; }
            set
            {
                runAnnotationFactory = value;
                if (runAnnotationFactory)
                {
                    if (layout != null) layout.InvalidateData();
                }
            }
        }

        /// <summary>
        /// Setting any value, even the current one, schedules a full re-annotation.
        /// </summary>
        public AnnotationStyle AnnotationStyle
        {
            get { return annotationStyle; }
            set
            {
                annotationStyle = value;
                // This is a static field on Ms2Peak, so every panel's peaks share the most
                // recently set style.
                Ms2Peak.annotationStyle = value;
                RunAnnotationFactory = true;
            }
        }

        /// <summary>
        /// Lazily builds the graph from SpectrumInfo; if SetupGraph returns null, the build is
        /// retried on each read.
        /// </summary>
        internal Graph Graph
        {
            get
            {
                if (graph == null && SpectrumInfo != null)
                    graph = SetupGraph(SpectrumInfo);

                return graph;
            }
            set
            {
                graph = value;
                // Assigning null leaves the annotation flag unchanged.
                if (graph != null) RunAnnotationFactory = true;
            }
        }

        /// <summary>
        /// Returns null when there is no info or no spectrum; each peak gets a 4-decimal m/z
        /// (500.123456 becomes 500.1235) plus the unrounded mass, grouped under the scan number as
        /// a string.
        /// </summary>
        internal static Graph SetupGraph(SpectrumInfo spectrumInfo)
        {
            if (spectrumInfo == null) return null;

            var graph = new Graph();

            var info = spectrumInfo;
            string group = "" + info.ScanNumber;

            var spectrum = info.spectrum;
            if (spectrum == null) return null;

            for (int i = 0; i < spectrum.Count; i++)
            {
                double mz = Math.Round(spectrum.GetMass(i), 4);
                graph.AddPeak(
                    mz,
                    spectrum.GetMass(i),
                    (float)spectrum.GetIntensity(i),
                    group);
            }
            // FindBestMatch later reads graph.Peaks in the order this sort leaves them.
            graph.Sort();
            return graph;
        }

        /// <summary>
        /// Determines whether the given axis values are absolute or relative to min and max values.
        /// </summary>
        private bool LeftInPercent { get { return !XMin.Equals(LeftMin) && !XMax.Equals(LeftMax); } }


        /// <summary>
        /// Wraps the GDI+ Graphics in CGraphics so that drawing goes through the IGraphics-based
        /// DoPaint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            try
            {
                DoPaint(new CGraphics(e.Graphics));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hidden controls draw nothing, and a pass that detects a width change only invalidates
        /// the layout and then stops.
        /// </summary>
        public override void DoPaint(IGraphics graphics)
        {
            if (!Visible) return;

            // OnResize normally keeps OldWidth current, so this branch mainly catches the first
            // paint, when OldWidth is -1.
            if (Width != OldWidth)
            {
                InvalidateLayout();
                OldWidth = Width;
                return;
            }

            // Refreshes spectrum, annotations and axis ranges before the layout is drawn.
            RunGraphFactory();

            layout.DrawLayout(graphics);
        }

        /// <summary>
        /// Pads the spectrum's mass range by 50 on each side and clamps the lower bound at 0, e.g.
        /// masses 120–1800 give 70–1850 and 30–1800 give 0–1850.
        /// </summary>
        private void SetFullMassRange()
        {
            if (SpectrumInfo != null)
            {
                double min = SpectrumInfo.MinMass();
                double max = SpectrumInfo.MaxMass();

                // A NaN min stays NaN here, and the next line then leaves max unpadded.
                min = !double.IsNaN(min) && min - 50 < 0 ? 0 : min - 50;
                max = !double.IsNaN(min) ? max + 50 : max;

                // Skips the plot update when the padded range already equals the current
                // XMin/XMax.
                if (XMin.Equals(min) && XMax.Equals(max)) return;

                SpectrumPlot.UpdateRange(min, max);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// Fills the background, then draws vertical grid lines from x tics, horizontal grid lines
        /// from y tics, and the optional zero lines.
        /// </summary>
        public override void DoPaintBackground(IGraphics g)
        {
            // draw background color
            g.FillRectangle(new Brush2(GraphUtils.ToColor2(BackColor)), Location.X, Location.Y, Width, Height);

            // go on if coordinate grid should be visible
            if (SpectrumPlot != null && VerticalGrid != GridType.None)
            {
                var pen = new Pen2(VerticalGridColor, VerticalGridWidth);
                // Index 0 tics are drawn for any grid type other than None; index 1 tics are drawn
                // only for MajorMinor.
                var tics = SpectrumPlot.GetXTic();
                foreach (float x in tics[0].Select(ModelToViewX))
                    g.DrawLine(pen, x, 0, x, Height - 1);
                if (VerticalGrid == GridType.MajorMinor)
                    foreach (float x in tics[1].Select(ModelToViewX))
                        g.DrawLine(pen, x, 0, x, Height - 1);
            }
            // go on if coordinate grid should be visible
            if (SpectrumPlot != null && HorizontalGrid != GridType.None)
            {
                var pen = new Pen2(HorizontalGridColor, HorizontalGridWidth);
                var tics = SpectrumPlot.GetYTic();
                // Horizontal lines use the relative LeftMin/LeftMax mapping whenever LeftInPercent
                // holds.
                foreach (float x in tics[0].Select(tic => ModelToViewY(tic, LeftInPercent)))
                    g.DrawLine(pen, 0, x, Width - 1, x);
                if (HorizontalGrid == GridType.MajorMinor)
                    foreach (float x in tics[1].Select(tic => ModelToViewY(tic, LeftInPercent)))
                        g.DrawLine(pen, 0, x, Width - 1, x);
            }
            if (HorizontalZeroVisible)
            {
                // Intensity 0 is mapped the same way as the horizontal grid, so the zero line
                // lines up with it.
                float x = ModelToViewY(0, LeftInPercent);
                g.DrawLine(
                    new Pen2(HorizontalZeroColor, HorizontalZeroWidth), 0, x, Width - 1, x
                );
            }
            if (VerticalZeroVisible)
            {
                // Marks m/z 0, which falls left of the view whenever XMin is positive.
                float y = ModelToViewX(0);
                g.DrawLine(
                    new Pen2(VerticalZeroColor, VerticalZeroWidth), y, 0, y, Height - 1
                );
            }
        }

        /// <summary>
        /// Recording the new width here lets the next DoPaint draw instead of taking the
        /// width-change early return.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            InvalidateLayout();
            OldWidth = Width;
            Invalidate(true);
        }
        /// <summary>
        /// Fetches the spectrum if needed, re-annotates when flagged, sets the mass range, and then
        /// pushes axis and header updates to the plot.
        /// </summary>
        public void RunGraphFactory()
        {
            // setup new spectrum
            bool extractPeptides = false;
            // extractPeptides becomes true on every pass that tries a fetch, even if the plot
            // returns no spectrum.
            if (SpectrumInfo == null)
            {
                extractPeptides = true;

                // extract directly all needed information from the spectrum-plot
                if ((SpectrumInfo = SpectrumPlot.ProvideMs2Spectrum()) != null)
                {
                    // The field is cleared rather than the property, so the Graph getter rebuilds
                    // from the new spectrum on its next read.
                    RunAnnotationFactory = true;
                    graph = null;
                }
            }

            // Annotation needs a non-empty graph; clearing the flag afterwards keeps later
            // repaints from recomputing fragments.
            if (RunAnnotationFactory && Graph != null && Graph.Count > 0)
            {
                // update annotations and update peaks
                bool exActiveTypes = annotationStyle == AnnotationStyle.Expert;

                // update annotation of spectrum info
                UpdateAnnotations(SpectrumInfo, Graph, exActiveTypes);

                // reflect changes to peaks
                Run(SpectrumInfo, Graph);

                RunAnnotationFactory = false;
            }

            // set plot range
            if (double.IsNaN(XMin) || double.IsNaN(XMax))
                SetFullMassRange();

            // The intensity axis spans 0 to the graph's highest peak intensity.
            if (SpectrumPlot != null)
            {
                SpectrumPlot.AdjustXAxis();
                if (Graph != null)
                    SpectrumPlot.AdjustIntensityAxis(0, Graph.MaxIntensity);
                // The peptide panel is refreshed only on a pass that fetched the spectrum.
                if (extractPeptides) SpectrumPlot.UpdatePeptidePanel(SpectrumInfo);
                SpectrumPlot.SpectrumHeader.OnChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Uses the spectrum's current annotation list and a tolerance taken from its fragment
        /// settings, in ppm or Th.
        /// </summary>
        internal static IEnumerable<Annotation> Run(SpectrumInfo spectrumInfo, Graph graph)
        {
            var annotations = new List<Annotation>();

            Tolerance tolerance = null;
            var info = spectrumInfo;
            if (info != null)
            {
                annotations.AddRange(info.AllAnnotations);
                tolerance = new Tolerance(info.FragmentSpectrumSettings.MatchTolerance,
                    info.FragmentSpectrumSettings.MatchToleranceInPpm ? Unit.ppm : Unit.Th);
            }

            // With no info the list is empty, so the null tolerance is never read.
            return Run(annotations, graph, tolerance);
        }

        /// <summary>
        /// Fills the peak-annotation list and the peaks
        /// annotation list with new Annotation objects.
        /// </summary>
        private static IEnumerable<Annotation> Run(IEnumerable<Annotation> annotations, Graph graph, Tolerance tolerance)
        {
            // Every peak is reset (annotations cleared, pen black) before matching, so stale
            // labels never survive a rerun.
            if (graph.Peaks == null) return null;

            foreach (Ms2Peak peak in graph.Peaks)
            {
                peak.Annotations.Clear();
                peak.Pen.Color = Color2.Black;
            }

            IList<Annotation> result = new List<Annotation>();

            if (annotations != null)
            {
                // Iterates over a copy of the incoming sequence.
                var colist = new List<Annotation>(annotations);

                foreach (Annotation annotation in colist)
                {
                    // A matched annotation gets the peak index, the signed deviation and its unit,
                    // and is attached to the peak; unmatched ones are left out of the result but
                    // stay in the source list.
                    var peak = FindBestMatch(annotation, graph, tolerance);
                    if (peak != null)
                    {
                        annotation.PeakId = peak.Index;
                        annotation.Deviation = CalcDeviation(tolerance.Unit, annotation.Mz, peak.Mz);
                        annotation.DeviationUnit = tolerance.Unit;
                        peak.AddPeakAnnotation(annotation);

                        result.Add(annotation);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// mz-difference between theoretical and observed peak. In ppm or Dalton.
        /// </summary>
        public static double CalcDeviation(Unit unit, double theoretic, double observed)
        {
            if (unit == Unit.ppm)
            {
                return (observed - theoretic) / theoretic * 1e6;
            }
            return (observed - theoretic);
        }

        /// <summary>
        /// Finds the peak which is best matching with the submitted annotation.
        /// </summary>
        private static Ms2Peak FindBestMatch(Annotation annotation, Graph graph, Tolerance tolerance)
        {
            // At most one candidate is considered: the peak whose m/z is closest to the
            // annotation.
            List<Ms2Peak> range = new List<Ms2Peak>();

            if (graph.Peaks.Select(a => a.Mz).Any())
            {
                int idx = ArrayUtils.ClosestIndex(graph.Peaks.Select(a => a.Mz).ToArray(), annotation.Mz);
                if (idx != -1)
                {
                    var peak = graph.Peaks[idx];
                    if (peak != null) range.Add(peak);
                }
            }

            Ms2Peak optimal = null;
            // Starting at the tolerance means a peak is accepted only if strictly inside it, e.g.
            // at 20 ppm around 500, 500.005 (10 ppm) matches but 500.015 (30 ppm) does not.
            var optval = tolerance.Value;
            foreach (var graphicObject in range)
            {
                double dif = CalcAbs(tolerance.Unit, annotation.Mz, graphicObject.Mz);
                if (dif < optval)
                {
                    optimal = graphicObject;
                    optval = dif;
                }
            }
            return optimal;
        }

        /// <summary>
        /// absolute value -> no difference to which type one belongs
        /// </summary>
        public static double CalcAbs(Unit unit, double theoretic, double observed)
        {
            if (unit == Unit.ppm)
            {
                return Math.Abs(theoretic - observed) / theoretic * 1e6;
            }
            return Math.Abs(theoretic - observed);
        }

        /// <summary>
        /// Replaces, rather than appends to, the spectrum's annotation list.
        /// </summary>
        internal static void UpdateAnnotations(SpectrumInfo spectrumInfo, Graph graph, bool expertAnnotation)
        {
            if (spectrumInfo != null)
            {
                spectrumInfo.AllAnnotations.Clear();
                spectrumInfo.AllAnnotations.AddRange(GetAnnotations(spectrumInfo, graph, expertAnnotation));
            }
        }

        /// <remarks>The spectrum-info peptide-hit has to be set (BestHit).</remarks>
        private static IEnumerable<Annotation> GetAnnotations(SpectrumInfo spectrumInfo, Graph graph, bool expertAnnotation)
        {
            // No best hit yields an empty list, so that peaks end up without labels.
            var list = new List<Annotation>();

            var peptide = spectrumInfo.BestHit;
            if (peptide == null) return list;

            PeakAnnotation[] annotation;

            if (expertAnnotation)
            {
                annotation = ProvideExpertAnnotation(
                    peptide, graph.Masses, MsmsMassAnalyzer.ToEnum(spectrumInfo.MassAnalyzer),
                    FragmentationType.ToEnum(spectrumInfo.FragmentationType),
                    spectrumInfo.FragmentSpectrumSettings
                    );
            }
            else
            {
                annotation = ProvideRegularAnnotation(
                    peptide, spectrumInfo.FragmentationType, spectrumInfo.FragmentSpectrumSettings);
            }

            // Each fragment annotation is wrapped and marked with the mode that produced it.
            foreach (var pa in annotation)
                list.Add(new Annotation(pa) { Expert = expertAnnotation });
            return list;
        }

        /// <summary>
        /// Provides observed fragment-ion-masses and labels of ion-types 
        /// matching to regular annotation parameters.
        /// </summary>
        private static PeakAnnotation[] ProvideRegularAnnotation(PeptideHit peptide, FragmentationType fragmentation, FragmentSpectrumSettings settings)
        {
            // An empty modification lookup that GetQueryMasses receives; without recorded variable
            // mods, a default state is sized to sequence length + 1.
            var hash = new Dictionary<ushort, Modification2>();

            // get variable modifications saved with peptide hit
            var varmodstate = peptide.VarMods ?? new PeptideModificationState(peptide.Sequence.Length + 1);

            // conflicting fixed modification masses
            var ambiguousfixedmods =
                MolUtil.GetConflictingModMasses(Tables.FromIndices(peptide.FixedMods.GetAllInternalModifications()));

            // Characters are sorted and the masses are filled in the same order, so index i of
            // both arrays describes the same modification.
            var fixedmodchars = ambiguousfixedmods.Keys.ToArray();
            Array.Sort(fixedmodchars);
            var fixedconflictmods = new double[fixedmodchars.Length];
            for (int i = 0; i < fixedconflictmods.Length; i++)
                fixedconflictmods[i] = ambiguousfixedmods[fixedmodchars[i]];

            // Filled with the fixed N- and C-terminal modifications of the peptide.
            Modification cutermodN;
            Modification cutermodC;
            MolUtil.GetTerminalModifications(Tables.FromIndices(peptide.FixedMods.GetAllModifications()),
                out cutermodN, out cutermodC);

            PeakAnnotation[] pas;
            short[] ionindices, seriesnumber, neutrallosssize;
            short[] charge;
            // Uses an empty intensity model, so only the ion masses and their labels matter;
            // masses is returned parallel to pas.
            var masses = fragmentation.GetQueryMasses(new EmptyIntensityPredictionModel(), peptide.Sequence,
                null, null, null, null, new PeptideModificationInfo(peptide.FixedMods),
                varmodstate, fragmentation, peptide.Charge, false, true, true,
                settings.HigherCharges, settings.IncludeWater, settings.IncludeAmmonia,
                settings.DependentLosses,
                fixedconflictmods, fixedmodchars, cutermodN, cutermodC, hash,
                out pas, out ionindices, out seriesnumber, out charge, out neutrallosssize);
            // Copies each computed mass into its annotation, then gives a loss annotation's parent
            // the m/z of the first annotation whose text matches the parent's.
            for (int i = 0; i < masses.Length; i++)
            {
                pas[i].Mz = masses[i];

                // correct precision loss problem in ion-parent deviations
                var pa = pas[i] as LossPeakAnnotation;
                if (pa != null)
                {
                    LossPeakAnnotation loss = pa;
                    var s = pas.Where(a => a.ToString() == loss.Parent.ToString()).Select(a => a.Mz);
                    if (s.Any()) loss.Parent.Mz = s.First();
                }
            }
            return pas;
        }

        /// <summary>
        /// Utilizes the WorkingMemory module to determine exact
        /// annotations for submitted spectrum precursors.
        /// </summary>
        /// <returns>Returns null if a required input is invalid or has no valid data.</returns>
        private static PeakAnnotation[] ProvideExpertAnnotation(PeptideHit peptide, IList<double> observedMasses, MassAnalyzerEnum massanalyzer, FragmentationTypeEnum fragmentation, FragmentSpectrumSettings settings)
        {
            // Returns null when the sequence is empty or there are no observed masses.
            if (string.IsNullOrEmpty(peptide.Sequence) || observedMasses == null ||
                observedMasses.Count == 0) return null;

            // The WorkingMemory is built from the observed masses and the settings tolerance,
            // cleared, and run, and its results are returned as an array.
            var mem = new WorkingMemory(peptide, observedMasses, massanalyzer,
                fragmentation, peptide.Sequence,
                new Tolerance(settings.MatchTolerance,
                settings.MatchToleranceInPpm ? Unit.ppm : Unit.Th));
            mem.Clear();

            mem.Run();

            var result = mem.Results;

            return ArrayUtils.ToArray(result);
        }

        #region coordinate systems

        /// <summary>
        /// translate model- into view-coords
        /// </summary>
        public float ModelToViewY(double t)
        {
            // Public form that always uses the absolute YMin/YMax range.
            return ModelToViewY(t, false);
        }

        /// <summary>
        /// YMin maps to Height-1 and the maximum to -1, e.g. Height 200, range 0–1000 and t=500
        /// give 99.
        /// </summary>
        private float ModelToViewY(double t, bool relative)
        {
            if (relative)
            {
                if (LeftMin == LeftMax) return 0;
                return
                    Height - (float)Math.Round((t - LeftMin) / (LeftMax - LeftMin) * Height) - 1;
            }
            if (YMin == YMax) return 0;
            return Height - (float)Math.Round((t - YMin) / (YMax - YMin) * Height) - 1;
        }


        /// <summary>
        /// XMin maps to 0 and XMax to Width-1, e.g. Width 801, range 100–900 and val 500 give 400;
        /// a NaN range yields NaN.
        /// </summary>
        public float ModelToViewX(double val)
        {
            if (XMin == 0 && XMax == 0) return 0;
            return (float)Math.Round((val - XMin) / (XMax - XMin) * (Width - 1));
        }

        #endregion

        #region new methods

        /// <summary>
        /// Only marks the layout for recomputation; cached spectrum data is kept.
        /// </summary>
        public void InvalidateLayout()
        {
            if (layout != null) layout.InvalidateData();
        }

        /// <summary>
        /// Invalidates cached data. New data will be load when draw. Time consuming.
        /// </summary>
        public void InvalidateData()
        {
            // Clearing SpectrumInfo makes the next RunGraphFactory refetch it and reset the graph
            // field.
            InvalidateLayout();

            if (SpectrumInfo != null) SpectrumInfo.Dispose();
            SpectrumInfo = null;

            if (graph != null)
                graph.Dispose();
        }

        #endregion
    }
}
