using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using BaseLib.Forms.Scroll;

namespace BaseLib.Forms.Base {
    public static class Printing {
        /// <summary>
        /// Prints the whole content of the scrollable control (not only the visible part), scaled
        /// down to fit the page, after the user confirmed the print dialog.
        /// </summary>
        public static void PrintFullSize(CompoundScrollableControl control, string title) {
            PrintDocument doc = new PrintDocument {DocumentName = title};
            doc.PrintPage += (s, e) => {
                int w = control.RowHeaderWidth + control.TotalWidth();
                int h = control.ColumnHeaderHeight + control.TotalHeight();
                float scale = Math.Min(1f, Math.Min(e.MarginBounds.Width / (float) Math.Max(1, w),
                    e.MarginBounds.Height / (float) Math.Max(1, h)));
                Graphics g = e.Graphics;
                g.TranslateTransform(e.MarginBounds.Left, e.MarginBounds.Top);
                g.ScaleTransform(scale, scale);
                control.PaintAll(g, 0, 0, control.TotalWidth(), control.TotalHeight());
                e.HasMorePages = false;
            };
            PrintDialog dialog = new PrintDialog {Document = doc, UseEXDialog = true};
            if (dialog.ShowDialog() == DialogResult.OK) {
                doc.Print();
            }
        }
    }
}
