using System;

namespace BaseLibS.Graph.Base {
    /// <summary>
    /// Mouse position relative to the view, together with the view's current size.
    /// </summary>
    public class BasicMouseEventArgs : EventArgs {
        private readonly Action<string> viewToolTip;
        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
        public bool IsMainButton { get; }
        public bool ControlPressed { get; }

        public BasicMouseEventArgs(int x, int y, bool isMainButton, bool controlPressed, int width, int height,
            Action<string> viewToolTip) {
            X = x;
            Y = y;
            IsMainButton = isMainButton;
            ControlPressed = controlPressed;
            Width = width;
            Height = height;
            this.viewToolTip = viewToolTip;
        }

        /// <summary>
        /// Shows the text as tool tip of the hosting control at the mouse position.
        /// </summary>
        public void ViewToolTip(string text) {
            viewToolTip?.Invoke(text);
        }
    }
}
