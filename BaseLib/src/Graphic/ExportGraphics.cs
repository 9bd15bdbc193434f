using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLibS.Graph;
using iTextSharp.text.pdf;
using PdfDocument = iTextSharp.text.Document;
using PdfImage = iTextSharp.text.Image;
using PdfRectangle = iTextSharp.text.Rectangle;

namespace BaseLib.Graphic {
    /// <summary>
    /// Paints a tree of controls into an IGraphics and saves it as an image file.
    /// </summary>
    public static class ExportGraphics {
        /// <summary>
        /// Paints the visible children of the control, each at its location, into g.
        /// </summary>
        public static void DoPaint(IGraphics g, Control control) {
            for (int i = control.Controls.Count - 1; i >= 0; i--) {
                Control c = control.Controls[i];
                if (!c.Visible || c.Width <= 0 || c.Height <= 0) {
                    continue;
                }
                g.TranslateTransform(c.Left, c.Top);
                PaintControl(g is CGraphics cg ? new CGraphics(cg.Graphics) : g, c);
                g.TranslateTransform(-c.Left, -c.Top);
            }
        }

        private static void PaintControl(IGraphics g, Control c) {
            switch (c) {
                case BasicControl bc:
                    bc.DoPaint(g);
                    break;
                case BaseDrawControl dc:
                    dc.DoPaintBackground(g);
                    dc.DoPaint(g);
                    break;
                case BasicUserControl uc:
                    uc.DoPaintBackground(g);
                    uc.DoPaint(g);
                    break;
                default:
                    if (c.Controls.Count > 0) {
                        DoPaint(g, c);
                    } else if (g is CGraphics cg) {
                        using (Bitmap b = new Bitmap(c.Width, c.Height)) {
                            c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
                            cg.DrawImage(b, 0, 0, c.Width, c.Height);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Renders the control into a bitmap of its size.
        /// </summary>
        public static Bitmap ToBitmap(Control control) {
            Bitmap b = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height));
            using (Graphics gr = Graphics.FromImage(b)) {
                gr.Clear(control.BackColor.A == 255 ? control.BackColor : Color.White);
                CGraphics g = new CGraphics(gr);
                PaintControl(g, control);
            }
            return b;
        }

        /// <summary>
        /// Asks for a file name and saves the control's image there (png, jpg, gif, bmp or tif,
        /// by extension).
        /// </summary>
        public static void ExportGraphic(Control control, string name) {
            ExportGraphic(control, name, true);
        }

        /// <summary>
        /// Saves the control's image to the file name; with showDialog the user confirms or
        /// changes the name first. A name without extension is saved as png, one ending in .pdf as
        /// a PDF page.
        /// </summary>
        public static void ExportGraphic(Control control, string name, bool showDialog) {
            string fileName = string.IsNullOrEmpty(name) ? "image" : name;
            if (showDialog) {
                SaveFileDialog dialog = new SaveFileDialog {
                    Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg|GIF image (*.gif)|*.gif|" +
                             "Bitmap (*.bmp)|*.bmp|TIFF image (*.tif)|*.tif",
                    FileName = fileName
                };
                if (dialog.ShowDialog() != DialogResult.OK) {
                    return;
                }
                fileName = dialog.FileName;
            } else if (!Path.HasExtension(fileName)) {
                fileName += ".png";
            }
            using (Bitmap b = ToBitmap(control)) {
                if (Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) {
                    SavePdf(b, fileName);
                } else {
                    b.Save(fileName, GetFormat(fileName));
                }
            }
        }

        /// <summary>
        /// Writes the picture as a PDF of one page of its size (a pixel to a point).
        /// </summary>
        private static void SavePdf(Bitmap b, string fileName) {
            PdfImage image;
            using (MemoryStream png = new MemoryStream()) {
                b.Save(png, ImageFormat.Png);
                image = PdfImage.GetInstance(png.ToArray());
            }
            PdfDocument document = new PdfDocument(new PdfRectangle(b.Width, b.Height), 0, 0, 0, 0);
            PdfWriter.GetInstance(document, new FileStream(fileName, FileMode.Create));
            document.Open();
            document.Add(image);
            document.Close();
        }

        private static ImageFormat GetFormat(string fileName) {
            switch (Path.GetExtension(fileName).ToLowerInvariant()) {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".gif":
                    return ImageFormat.Gif;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                default:
                    return ImageFormat.Png;
            }
        }
    }
}
