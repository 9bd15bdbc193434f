/*
 * Adapts Windows Forms painting and mouse events into calls on a BasicView, wrapping the native
 * Graphics in CGraphics and each mouse event in a BasicMouseEventArgs that carries the control
 * size and a tooltip callback. Activate connects the view's invalidate callback back to this
 * control, so the view can ask for repaints from any thread. The mouseDown flag decides whether a
 * move reaches the view as a drag or as a plain move, and lastToolTip stops the tooltip from being
 * shown again for unchanged text. Colors flow both ways: the control takes the view's colors on
 * activation and pushes later changes to the view.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

namespace BaseLib.Forms.Base {
    /// <summary>
    /// Windows Forms host of a platform-neutral BasicView: forwards painting and mouse input to the
    /// view and repaints when the view asks for it.
    /// </summary>
    public class BasicControl : Control {
        private readonly ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Last text passed to ShowToolTip; null at first and again after the mouse leaves the
        /// control.
        /// </summary>
        private string lastToolTip;
        /// <summary>
        /// Set from a mouse down until the next mouse up on this control; OnMouseMove uses it to
        /// choose drag over move.
        /// </summary>
        private bool mouseDown;
        public BasicView view;

        public BasicControl() {
            // OnPaint repaints the whole view each time, so double buffering and painting
            // everything in WM_PAINT prevent flicker; ResizeRedraw repaints on every size change
            // because the view is laid out from Width and Height.
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.SupportsTransparentBackColor, true);
        }

        public static BasicControl CreateControl(BasicView view) {
            BasicControl result = new BasicControl {Dock = DockStyle.Fill, Margin = new Padding(0)};
            result.Activate(view);
            return result;
        }

        public void Activate(BasicView view1) {
            view = view1;
            // The view may call this from a worker thread, so BeginInvoke posts the repaint to the
            // UI thread; a disposed control is skipped because calls on its handle would fail.
            view.invalidate = () => {
                if (IsDisposed) {
                    return;
                }
                if (InvokeRequired) {
                    BeginInvoke(new Action(Invalidate));
                } else {
                    Invalidate();
                }
            };
            // An empty view color falls back to the system control color; this assignment goes
            // through the BackColor override below and writes the color back into the view.
            BackColor = view.BackColor.IsEmpty ? SystemColors.Control : view.BackColor.ToColor();
            Invalidate();
        }

        public override Color BackColor {
            get => base.BackColor;
            set {
                base.BackColor = value;
                // Null until Activate has run.
                if (view != null) {
                    view.BackColor = value.ToColor2();
                }
            }
        }

        public override Color ForeColor {
            get => base.ForeColor;
            set {
                base.ForeColor = value;
                if (view != null) {
                    view.ForeColor = value.ToColor2();
                }
            }
        }

        /// <summary>
        /// Paints the view into g, as on screen (used for export).
        /// </summary>
        public void DoPaint(IGraphics g) {
            if (view == null || !view.Visible) {
                return;
            }
            view.OnPaintBackground(g, Width, Height);
            view.OnPaint(g, Width, Height);
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (view == null) {
                base.OnPaint(e);
                return;
            }
            // A hidden view leaves only the background color.
            if (!view.Visible) {
                e.Graphics.Clear(BackColor);
                return;
            }
            CGraphics g = new CGraphics(e.Graphics);
            view.OnPaintBackground(g, Width, Height);
            view.OnPaint(g, Width, Height);
        }

        private BasicMouseEventArgs Args(MouseEventArgs e) {
            // Only the left button counts as the main button, and Control is read from the current
            // keyboard state rather than from the event.
            return new BasicMouseEventArgs(e.X, e.Y, e.Button == MouseButtons.Left,
                (ModifierKeys & Keys.Control) == Keys.Control, Width, Height, ShowToolTip);
        }

        private void ShowToolTip(string text) {
            // Skipping unchanged text keeps the tooltip from flickering while the mouse moves over
            // the same item; a null or empty text hides it.
            if (text == lastToolTip) {
                return;
            }
            lastToolTip = text;
            if (string.IsNullOrEmpty(text)) {
                toolTip.Hide(this);
            } else {
                Point p = PointToClient(Cursor.Position);
                // Offset from the cursor so the tip does not sit under the pointer.
                toolTip.Show(text, this, p.X + 12, p.Y + 16);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Taking focus on press lets the control receive keyboard input afterwards.
            Focus();
            mouseDown = true;
            view?.OnMouseIsDown(Args(e));
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            mouseDown = false;
            view?.OnMouseIsUp(Args(e));
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (view == null) {
                return;
            }
            if (mouseDown) {
                view.OnMouseDragged(Args(e));
            } else {
                view.OnMouseMoved(Args(e));
            }
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            view?.OnMouseClick(Args(e));
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            view?.OnMouseDoubleClick(Args(e));
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            // Clearing lastToolTip here means the same text shows again when the mouse comes back.
            ShowToolTip(null);
            view?.OnMouseLeave(e);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                toolTip.Dispose();
                // The control owns its view and disposes it together with itself.
                view?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
