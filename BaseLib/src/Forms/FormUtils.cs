using System.Drawing;

namespace BaseLib.Forms {
    public static class FormUtils {
        /// <summary>
        /// Screen scale factor relative to 96 dpi (1 on a standard screen).
        /// </summary>
        public static float GetDpiScale(Graphics g) {
            float dpi = g.DpiX;
            g.Dispose();
            return dpi > 0 ? dpi / 96f : 1f;
        }
    }
}
