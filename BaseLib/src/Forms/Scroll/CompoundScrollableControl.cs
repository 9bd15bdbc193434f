/*
 * Splits the control into four regions: a corner at the top left, a column header to its right, a
 * row header below it and the main view, sized by ColumnHeaderHeight and RowHeaderWidth. Setting
 * Client registers the control with the model; the paint callbacks and the TotalWidth and
 * TotalHeight functions are public for the model to set. All scrolling is in pixels, and both
 * scroll bars are recomputed from those totals before every repaint. Scroll bar changes repaint
 * through the class's own Invalidate, which keeps the bars in range.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;

namespace BaseLib.Forms.Scroll {
    /// <summary>
    /// A scrollable view made of a corner, a column header (scrolls horizontally), a row header
    /// (scrolls vertically) and the main view (scrolls both ways). What is drawn comes from the
    /// client model through the paint callbacks it registers; the control owns the scroll bars,
    /// the mouse wheel (shift: horizontal) and forwards keys and size changes to the client.
    /// </summary>
    public class CompoundScrollableControl : UserControl, ICompoundScrollableControl {
        private readonly VScrollBar vScroll = new VScrollBar {Dock = DockStyle.Right};
        private readonly HScrollBar hScroll = new HScrollBar {Dock = DockStyle.Bottom};
        private ICompoundScrollableControlModel client;
        private int columnHeaderHeight = 20;
        private int rowHeaderWidth = 40;
        public Action<IGraphics, int, int> OnPaintColumnHeaderView { get; set; }
        public Action<IGraphics, int, int> OnPaintRowHeaderView { get; set; }
        public Action<IGraphics> OnPaintCornerView { get; set; }
        public Action<IGraphics, int, int, int, int, bool> OnPaintMainView { get; set; }
        /// <summary>
        /// Content size in pixels; the default 0 keeps both scroll bars hidden until sizes are
        /// supplied.
        /// </summary>
        public Func<int> TotalWidth { get; set; } = () => 0;
        public Func<int> TotalHeight { get; set; } = () => 0;

        public CompoundScrollableControl() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            // These call the class's own Invalidate, so every scroll also refreshes the scroll bar
            // ranges.
            vScroll.ValueChanged += (s, e) => Invalidate();
            hScroll.ValueChanged += (s, e) => Invalidate();
            Controls.Add(vScroll);
            Controls.Add(hScroll);
        }

        public ICompoundScrollableControlModel Client {
            get => client;
            set {
                client = value;
                using (Graphics g = CreateGraphics()) {
                    // Passes the display scale relative to 96 DPI, e.g. 1.5 at 144 DPI;
                    // CreateGraphics needs the window handle and creates it. A null model is
                    // stored without registration.
                    client?.Register(this, g.DpiX > 0 ? g.DpiX / 96f : 1f);
                }
                UpdateScrollBars();
                Invalidate();
            }
        }

        public int ColumnHeaderHeight {
            get => columnHeaderHeight;
            set {
                columnHeaderHeight = value;
                UpdateScrollBars();
                Invalidate();
            }
        }

        public int RowHeaderWidth {
            get => rowHeaderWidth;
            set {
                rowHeaderWidth = value;
                UpdateScrollBars();
                Invalidate();
            }
        }

        /// <summary>
        /// Size of the main view: the control minus the row header and the vertical bar when it is
        /// shown, never negative.
        /// </summary>
        public int Width1 => Math.Max(0, Width - rowHeaderWidth - (vScroll.Visible ? vScroll.Width : 0));
        public int Height1 => Math.Max(0, Height - columnHeaderHeight - (hScroll.Visible ? hScroll.Height : 0));

        public int VisibleX {
            get => hScroll.Value;
            // Clamped so the view never scrolls past the content end: with TotalWidth 1000 and
            // Width1 300, values run from 0 to 700.
            set => hScroll.Value = Math.Max(0, Math.Min(value, Math.Max(0, TotalWidth() - Width1)));
        }

        public int VisibleY {
            get => vScroll.Value;
            set => vScroll.Value = Math.Max(0, Math.Min(value, Math.Max(0, TotalHeight() - Height1)));
        }

        private void UpdateScrollBars() {
            int tw = TotalWidth();
            int th = TotalHeight();
            // Visibility compares the content with the area beside the header alone, without
            // subtracting the other bar.
            hScroll.Visible = tw > Width - rowHeaderWidth;
            vScroll.Visible = th > Height - columnHeaderHeight;
            hScroll.Minimum = 0;
            hScroll.LargeChange = Math.Max(1, Width1);
            hScroll.SmallChange = 20;
            // With Maximum = total - 1 and LargeChange = visible size, the highest value a bar can
            // reach is total - visible: 999 - 300 + 1 = 700, matching the VisibleX clamp.
            hScroll.Maximum = Math.Max(0, tw - 1);
            // Pulls the offset back after a resize or a smaller content so the view does not stay
            // scrolled past the end.
            if (hScroll.Value > Math.Max(0, tw - Width1)) {
                hScroll.Value = Math.Max(0, tw - Width1);
            }
            vScroll.Minimum = 0;
            vScroll.LargeChange = Math.Max(1, Height1);
            vScroll.SmallChange = 20;
            vScroll.Maximum = Math.Max(0, th - 1);
            if (vScroll.Value > Math.Max(0, th - Height1)) {
                vScroll.Value = Math.Max(0, th - Height1);
            }
        }

        /// <summary>
        /// Hides Control.Invalidate for calls made through this type; the bars are updated first
        /// and child controls are invalidated too.
        /// </summary>
        public new void Invalidate() {
            UpdateScrollBars();
            base.Invalidate(true);
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            // The model hears about the new size before the bars are recomputed from TotalWidth
            // and TotalHeight.
            client?.OnSizeChanged();
            UpdateScrollBars();
        }

        private static void PaintPart(Graphics gr, int x, int y, int width, int height, Action<IGraphics> paint) {
            // Nothing is drawn into a zero or negative area, e.g. when a header size is set to 0.
            if (width <= 0 || height <= 0) {
                return;
            }
            // Each part draws in its own coordinates from 0,0 and cannot spill out; restoring the
            // state undoes both the translation and the clip before the next part.
            System.Drawing.Drawing2D.GraphicsState state = gr.Save();
            gr.TranslateTransform(x, y);
            gr.IntersectClip(new Rectangle(0, 0, width, height));
            paint(new CGraphics(gr));
            gr.Restore(state);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            PaintAll(e.Graphics, VisibleX, VisibleY, Width1, Height1);
        }

        /// <summary>
        /// Paints corner, headers and main view for the given scroll offsets and main view size.
        /// </summary>
        public void PaintAll(Graphics gr, int x, int y, int width, int height) {
            PaintPart(gr, 0, 0, rowHeaderWidth, columnHeaderHeight, g => OnPaintCornerView?.Invoke(g));
            // Headers get the scroll offset and visible length along their own axis only; the main
            // view gets both.
            PaintPart(gr, rowHeaderWidth, 0, width, columnHeaderHeight, g => OnPaintColumnHeaderView?.Invoke(g, x, width));
            PaintPart(gr, 0, columnHeaderHeight, rowHeaderWidth, height, g => OnPaintRowHeaderView?.Invoke(g, y, height));
            PaintPart(gr, rowHeaderWidth, columnHeaderHeight, width, height,
                g => OnPaintMainView?.Invoke(g, x, y, width, height, false));
            using (Pen p = new Pen(SystemColors.ControlDark)) {
                // Separator lines on the last pixel row and column of the headers, drawn after the
                // parts so they stay on top.
                gr.DrawLine(p, 0, columnHeaderHeight - 1, rowHeaderWidth + width, columnHeaderHeight - 1);
                gr.DrawLine(p, rowHeaderWidth - 1, 0, rowHeaderWidth - 1, columnHeaderHeight + height);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // A fixed 60 pixels per event, whatever the size of the delta; a positive delta
            // scrolls up, or left with Shift.
            int step = Math.Sign(e.Delta) * 60;
            if ((ModifierKeys & Keys.Shift) != 0) {
                VisibleX -= step;
            } else {
                VisibleY -= step;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Takes focus so keys reach ProcessCmdKey and the client.
            Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // keyData includes modifiers, so only the plain keys match; these four are handled
            // here and not forwarded.
            switch (keyData) {
                case Keys.PageDown:
                    VisibleY += Height1;
                    return true;
                case Keys.PageUp:
                    VisibleY -= Height1;
                    return true;
                case Keys.Home:
                    VisibleY = 0;
                    return true;
                case Keys.End:
                    // The VisibleY setter clamps this to TotalHeight - Height1, the last full
                    // page.
                    VisibleY = TotalHeight();
                    return true;
            }
            // Other keys go to the model and then to normal processing, whose result is returned.
            client?.ProcessCmdKey(keyData.ToKeys2());
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
