using System;

namespace BaseLibS.Graph.Base {
    /// <summary>
    /// Platform-neutral view: paints on an IGraphics and reacts to mouse events. A hosting control
    /// of the UI toolkit forwards its paint and mouse events here and sets invalidate to its own
    /// repaint request.
    /// </summary>
    public class BasicView : IDisposable {
        /// <summary>
        /// Repaint request of the hosting control; null while the view is not hosted.
        /// </summary>
        public Action invalidate;

        public Color2 BackColor { get; set; } = Color2.White;
        public Color2 ForeColor { get; set; } = Color2.Black;
        public Font2 Font { get; set; } = GraphUtil.defaultFont;
        public bool Visible { get; set; } = true;
        public bool Debug { get; set; }

        public void Invalidate() {
            invalidate?.Invoke();
        }

        /// <summary>
        /// Fills the view with BackColor.
        /// </summary>
        public virtual void OnPaintBackground(IGraphics g, int width, int height) {
            g.FillRectangle(new Brush2(BackColor), 0, 0, width, height);
        }

        public virtual void OnPaint(IGraphics g, int width, int height) { }
        public virtual void OnMouseIsDown(BasicMouseEventArgs e) { }
        public virtual void OnMouseIsUp(BasicMouseEventArgs e) { }
        public virtual void OnMouseDragged(BasicMouseEventArgs e) { }
        public virtual void OnMouseMoved(BasicMouseEventArgs e) { }
        public virtual void OnMouseClick(BasicMouseEventArgs e) { }
        public virtual void OnMouseDoubleClick(BasicMouseEventArgs e) { }
        public virtual void OnMouseLeave(EventArgs e) { }

        public virtual void Dispose(bool disposing) { }

        public void Dispose() {
            Dispose(true);
        }
    }
}
