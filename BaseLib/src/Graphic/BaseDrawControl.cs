using System.Windows.Forms;
using BaseLibS.Graph;

namespace BaseLib.Graphic {
    /// <summary>
    /// A user control that paints through IGraphics, so the same code draws on screen and into an
    /// exported image.
    /// </summary>
    public class BaseDrawControl : UserControl {
        public BaseDrawControl() {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e) {
            DoPaint(new CGraphics(e.Graphics));
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        public virtual void DoPaint(IGraphics g) { }

        public virtual void DoPaintBackground(IGraphics g) {
            g.FillRectangle(new Brush2(BackColor.ToColor2()), 0, 0, Width, Height);
        }
    }
}
