/*
 * Lays out and draws the labelled peaks of an MS2 spectrum panel. The first DrawLayout after
 * construction or InvalidateData measures each peak's highest-priority annotation and places its
 * label box centred above the peak in view coordinates. Positioning then moves overlapping labels,
 * and InitObjects fills GraphicObjects with the annotations and peaks. Later calls reuse the
 * cached layout until InvalidateData clears annotationList, silhouette and GraphicObjects and
 * raises both reset flags. Every draw recolours each peak and draws it with its annotation and a
 * dashed connector.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BaseLibS.Graph;
using MaxQuantLibS.Graph;
using BaseLib.Graphic;
using System;
using System.Linq;

namespace MaxQuantPLib.Forms
{
    public class LayoutEngine
    {
        private readonly Ms2SpectrumPanel spectrumPanel;
        /// <summary>
        /// Annotations that received a location; InitObjects and Draw treat an annotation as placed
        /// only if it is in this list.
        /// </summary>
        private readonly List<Annotation> annotationList = new List<Annotation>();
        public List<GraphicObject> GraphicObjects { get; }
        private readonly Pen2 connectPen = new Pen2(connectedLineColor, 0.5f) { DashStyle = DashStyle2.Dash, DashPattern = new[] { 3f, 3f } };

        /// <summary>
        /// Space already taken by placed labels and their connector segments, filled in Positioning
        /// order, so earlier labels keep their spot and later ones move around them.
        /// </summary>
        private readonly List<Rectangle2> silhouette = new List<Rectangle2>();
        private bool resetLocations = true;

        private bool resetObjects = true;

        private static readonly Color2 connectedLineColor = Color2.Gray;
        public LayoutEngine(Ms2SpectrumPanel spectrumPanel)
        {
            GraphicObjects = new List<GraphicObject>();
            this.spectrumPanel = spectrumPanel;
        }

        internal void DrawLayout(IGraphics graphics)
        {
            // Without spectrum info nothing is laid out, and the reset flags stay set for a later
            // call.
            if (spectrumPanel?.SpectrumInfo == null) return;
            Init();
            Draw(graphics);
        }

        private void Init()
        {
            // Locations must come first, because InitObjects only adds annotations that
            // InitLocations put into annotationList.
            if (resetLocations) InitLocations();
            if (resetObjects) InitObjects();
        }

        private Graph Graph => spectrumPanel.Graph;
        private IEnumerable<Ms2Peak> PeakList => Graph?.Peaks;

        private void InitLocations()
        {
            if (PeakList == null) { return; }
            foreach (var peak in PeakList)
            {
                var a = peak.AnnotationWithHighestPriority();
                if (a != null)
                {
                    annotationList.Add(a);
                    a.GetText(out string s1, out string s2, out var f1, out var f2);

                    // A null text line counts as zero size, so a single-line label is sized by one
                    // line.
                    Size s1Size = s1 == null ? Size.Empty : TextRenderer.MeasureText(s1, GraphUtils.ToFont(f1));
                    Size s2Size = s2 == null ? Size.Empty : TextRenderer.MeasureText(s2, GraphUtils.ToFont(f2));

                    float width = s1Size.Width;
                    var height = (s1Size.Height + s2Size.Height) * 0.9f;
                    // Centres the box on the peak: a peak at view x 300 with a 40 px wide label
                    // gives x = 280.
                    var x = spectrumPanel.ModelToViewX(peak.Mz) - width / 2;
                    var y = spectrumPanel.ModelToViewY(peak.Intensity) - height;
                    // Clamping to the panel edge applies only when the annotation's m/z lies
                    // inside the visible range.
                    if (x <= 0 && a.Mz > spectrumPanel.XMin)
                    {
                        x = 1;
                    }
                    if (x + width >= spectrumPanel.Width && a.Mz < spectrumPanel.XMax)
                    {
                        x = spectrumPanel.Width - width;
                    }
                    a.Location = new Rectangle2(x, y, width, height);
                }
            }
            // Runs only after every box has a first location, and the layout is kept until
            // InvalidateData.
            Positioning();
            resetLocations = false;
        }

        private void InitObjects()
        {
            if (PeakList == null)
            {
                return;
            }
            Graph.Sort();
            foreach (var p in PeakList)
            {
                var ob = p.AnnotationWithHighestPriority();
                if (ob != null)
                {
                    // When present, the annotation is added just before its own peak.
                    if (annotationList.Contains(ob))
                        GraphicObjects.Add(ob);
                }
                InitPath(spectrumPanel, p);
                GraphicObjects.Add(p);
            }
            resetObjects = false;
        }

        private static Color2 GetPeakColor(Ms2Peak peak)
        {
            var a = peak.AnnotationWithHighestPriority();
            if (a == null)
            {
                return peak.Pen.Color;
            }
           
                // The chosen colour is also stored on the annotation, so label and peak share it.
                var col = Annotation.GetColor(a);
                a.Color = col;
                return col;
        }

        private void Draw(IGraphics g)
        {
            if (PeakList != null)
                foreach (var p in PeakList)
                {
                    var ob = p.AnnotationWithHighestPriority();
                    Connector connector = null;
                    if (ob != null && annotationList.Contains(ob))
                    {
                        // The connector starts at the annotation's m/z at the peak's height and
                        // ends at the label box.
                        var p1 = new Point2(spectrumPanel.ModelToViewX(ob.Mz), spectrumPanel.ModelToViewY(p.Intensity));
                        connector = new Connector(p1, ob.Location, connectPen);
                        p.Pen.Color = GetPeakColor(p);
                    }
                    else
                    {
                        p.Pen.Color = GetPeakColor(p);
                    }
                    p.Draw(g, ob, connector);
                }
        }

        /// <summary>
        /// For each overlapping label, three searches of up to 1000 steps each are run: upward,
        /// sideways and both together. A search result is kept only if steps remain and the box is
        /// still inside the bounds that search checks. Results are keyed by Distance, and
        /// GetBestLocation picks one. The label and its connector are then added to silhouette.
        /// </summary>
        private void Positioning()
        {
            foreach (var a in annotationList)
            {
                var r = a.Location;
                var p = a.Location.Location;
                // Sorted by distance, so the nearest candidate is tried first; a second candidate
                // with an equal distance is dropped.
                var dict = new SortedDictionary<double, Rectangle2>();
                if (Intersect(a.Location))
                {
                    Rectangle2 r2;
                    var c = 1000;
                    var r1 = r;
                    while (c != 0 && r1.Y > 0 && Intersect(r1))
                    {
                        r1 = MoveTop(r1);
                        c--;
                    }
                    var di = Distance(p, r1.Location);
                    if (!dict.ContainsKey(di) && c > 0 && r1.Y > 0)
                    {
                        dict.Add(di, r1);
                    }
                    r1 = r;
                    c = 1000;
                    while (c != 0 && r1.X > 0 && (r1.X + r1.Width) < spectrumPanel.Width && Intersect(r1, out r2))
                    {
                        r1 = MoveSide(r1, r2, spectrumPanel.Width);
                        c--;
                    }
                    di = Distance(p, r1.Location);
                    if (!dict.ContainsKey(di) && c > 0 && r1.X > 0 && (r1.X + r1.Width) < spectrumPanel.Width)
                    {
                        dict.Add(di, r1);
                    }
                    r1 = r;
                    c = 1000;
                    while (c != 0 && r1.Y > 0 && r1.X - r1.Width > 0 && (r1.X + r1.Width) < spectrumPanel.Width && Intersect(r1, out r2))
                    {
                        r1 = MoveTop(r1);
                        r1 = MoveSide(r1, r2, spectrumPanel.Width);
                        c--;
                    }
                    di = Distance(p, r1.Location);
                    if (!dict.ContainsKey(di) && c > 0 && r1.Y > 0 && r1.X - r1.Width > 0 && (r1.X + r1.Width) < spectrumPanel.Width)
                    {
                        dict.Add(di, r1);
                    }
                    a.Location = GetBestLocation(dict, a.Location);
                }
                // The label and connector enter the silhouette only when a peak whose Index
                // matches the annotation's PeakId is found.
                var x = a.PeakId;
                var peaks = from pk in PeakList where pk.Index == x select pk;
                if (peaks.Any())
                {
                    var peak = peaks.First();
                    var p1 = new Point2(spectrumPanel.ModelToViewX(a.Mz), spectrumPanel.ModelToViewY(peak.Intensity));
                    var connector = new Connector(p1, a.Location, connectPen);
                    var list = connector.List;
                    silhouette.AddRange(list);
                    silhouette.Add(a.Location);
                }
            }
        }

        /// <summary>
        /// Returns the nearest candidate that does not overlap the silhouette, or the original box
        /// if there is none.
        /// </summary>
        private Rectangle2 GetBestLocation(SortedDictionary<double, Rectangle2> dict, Rectangle2 defaultRectangle)
        {
            foreach (var entry in dict)
            {
                if (!Intersect(entry.Value))
                {
                    return entry.Value;
                }
            }
            return defaultRectangle;
        }
        /// <summary>
        /// Horizontal offset counts double: moving 10 px sideways scores 20, while moving 10 px up
        /// scores 10, so upward moves are preferred.
        /// </summary>
        private static double Distance(Point2 p1, Point2 p2)
        {
            var x = p1.X - p2.X;
            var y = p1.Y - p2.Y;
            return 2 * Math.Abs(x) + Math.Abs(y);
        }
        /// <summary>
        /// Also returns the first overlapping rectangle, which MoveSide uses to choose the
        /// direction to move away.
        /// </summary>
        private bool Intersect(Rectangle2 a, out Rectangle2 b)
        {
            foreach (var r in silhouette)
            {
                if (!Rectangle2.Intersect(a, r).Equals(Rectangle2.Empty))
                {
                    b = r;
                    return true;
                }
            }
            b = Rectangle2.Empty;
            return false;
        }
        private bool Intersect(Rectangle2 a)
        {
            foreach (var r in silhouette)
            {
                if (!Rectangle2.Intersect(a, r).Equals(Rectangle2.Empty))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Moves the box away from b by the overlap width plus 2 px, then clamps it to 0..width.
        /// With a.X = 100, b.X = 110 and an overlap 15 wide, a.X becomes 83. If both X values are
        /// equal, only the clamp applies.
        /// </summary>
        private static Rectangle2 MoveSide(Rectangle2 a, Rectangle2 b, int width)
        {
            var intersect = Rectangle2.Intersect(a, b);
            if (b.X > a.X)
            {
                a.X = a.X - intersect.Width - 2;
            }
            else if (b.X < a.X)
            {
                a.X = a.X + intersect.Width + 2;
            }
            if (a.X < 0)
            {
                a.X = 0;
            }
            else if (a.X + a.Width > width)
            {
                a.X = width - a.Width;
            }
            return a;
        }
        private static Rectangle2 MoveTop(Rectangle2 a)
        {
            // Rises by half its height while Y - Height is positive, otherwise snaps to 0. Y = 50
            // with height 20 gives 40, and Y = 15 gives 0. Y = 0 ends the Positioning loops, which
            // require Y > 0.
            a.Y = a.Y - a.Height > 0 ? a.Y - a.Height / 2 : 0;
            return a;
        }

        /// <summary>
        /// Drops all cached layout so that the next DrawLayout measures, places and collects
        /// everything again.
        /// </summary>
        internal void InvalidateData()
        {
            annotationList.Clear();
            silhouette.Clear();
            resetLocations = true;
            resetObjects = true;
            GraphicObjects.Clear();
        }

        private static void InitPath(Ms2SpectrumPanel spectrumPanel, Ms2Peak thisPeak)
        {
            Point2 p1;
            Point2 p2;
            if (thisPeak.Intensity > 0)
            {
                p1 = new Point2(spectrumPanel.ModelToViewX(thisPeak.Mz), spectrumPanel.ModelToViewY(thisPeak.Intensity));
                // The line runs from the peak top down to the panel's bottom pixel row.
                p2 = new Point2(spectrumPanel.ModelToViewX(thisPeak.Mz), spectrumPanel.Height - 1);
            }
            else
            {
                p1 = Point2.Empty;
                p2 = Point2.Empty;
            }
            // The reset comes first, so a peak with no positive intensity ends up with an empty
            // path.
            thisPeak.Path.Reset();
            if (p1 != Point2.Empty && p2 != Point2.Empty)
            {
                thisPeak.Path.AddLine(p1, p2);
            }
        }
    }
}
