using System.Windows.Forms;
using BaseLibS.Graph;

namespace BaseLib.Forms.Base {
    /// <summary>
    /// A composite user control that can paint itself, children included, into an IGraphics
    /// (used for export); on screen its child controls paint themselves.
    /// </summary>
    public class BasicUserControl : UserControl {
        public BasicUserControl() {
            DoubleBuffered = true;
        }

        public virtual void DoPaint(IGraphics g) { }

        public virtual void DoPaintBackground(IGraphics g) { }
    }
}
