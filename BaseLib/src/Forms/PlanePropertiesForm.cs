/*
 * Collects a plot's appearance settings in a modal dialog laid out as a two-column table of labels
 * and editors. The constructor first copies every argument into the public properties, then builds
 * one editor per setting through the Add helpers. Each helper appends a row via AddRow and returns
 * a closure that reads its editor's value later. Only the OK handler calls those closures and
 * writes the results back, so Cancel, Escape or the close box leave the opening values in place
 * and Ok false. The order of the Add calls is the order of the rows on screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

namespace BaseLib.Forms {
    /// <summary>
    /// Dialog for the look of a plot: grids, zero lines, colors, axis ticks and fonts. The
    /// properties hold the values the dialog was opened with, and after OK (Ok is true) the
    /// edited ones.
    /// </summary>
    public class PlanePropertiesForm : Form {
        /// <summary>
        /// Labels go in column 0 and editors in column 1; the OK and Cancel buttons take the row
        /// after the last editor.
        /// </summary>
        private readonly TableLayoutPanel table;
        /// <summary>
        /// Next free table row; AddRow fills it and advances it, so each Add helper call takes
        /// exactly one row.
        /// </summary>
        private int row;
        public bool Ok { get; private set; }
        public GridType HorizontalGrid { get; private set; }
        public GridType VerticalGrid { get; private set; }
        public Color2 HorizontalGridColor { get; private set; }
        public Color2 VerticalGridColor { get; private set; }
        public int HorizontalGridWidth { get; private set; }
        public int VerticalGridWidth { get; private set; }
        /// <summary>
        /// Unlike the other colors this one is held as a System.Drawing Color: the Color2 argument
        /// is converted on entry and the picked color converted again on OK.
        /// </summary>
        public Color FillColor { get; private set; }
        public Color2 BackgroundColor { get; private set; }
        public Color2 LineColor { get; private set; }
        public int MajorTickLength { get; private set; }
        public float MajorTickLineWidth { get; private set; }
        public int MinorTickLength { get; private set; }
        public float MinorTickLineWidth { get; private set; }
        public bool TopAxesVisible { get; private set; }
        public bool RightAxesVisible { get; private set; }
        public float LineWidth { get; private set; }
        public int NumbersFontSize { get; private set; }
        public bool NumbersFontBold { get; private set; }
        public int TitleFontSize { get; private set; }
        public bool TitleFontBold { get; private set; }
        public Color2 HorizontalZeroColor { get; private set; }
        public Color2 VerticalZeroColor { get; private set; }
        public int HorizontalZeroWidth { get; private set; }
        public int VerticalZeroWidth { get; private set; }
        public bool HorizontalZeroVisible { get; private set; }
        public bool VerticalZeroVisible { get; private set; }

        public PlanePropertiesForm(Color2 horizontalGridColor, Color2 verticalGridColor, GridType horizontalGrid,
            GridType verticalGrid, int horizontalGridWidth, int verticalGridWidth, Color2 fillColor,
            Color2 backgroundColor, Color2 lineColor, int majorTickLength, float majorTickLineWidth,
            int minorTickLength, float minorTickLineWidth, bool topAxesVisible, bool rightAxesVisible, float lineWidth,
            int numbersFontSize, bool numbersFontBold, int titleFontSize, bool titleFontBold,
            Color2 horizontalZeroColor, Color2 verticalZeroColor, int horizontalZeroWidth, int verticalZeroWidth,
            bool horizontalZeroVisible, bool verticalZeroVisible) {
            HorizontalGridColor = horizontalGridColor;
            VerticalGridColor = verticalGridColor;
            HorizontalGrid = horizontalGrid;
            VerticalGrid = verticalGrid;
            HorizontalGridWidth = horizontalGridWidth;
            VerticalGridWidth = verticalGridWidth;
            FillColor = fillColor.ToColor();
            BackgroundColor = backgroundColor;
            LineColor = lineColor;
            MajorTickLength = majorTickLength;
            MajorTickLineWidth = majorTickLineWidth;
            MinorTickLength = minorTickLength;
            MinorTickLineWidth = minorTickLineWidth;
            TopAxesVisible = topAxesVisible;
            RightAxesVisible = rightAxesVisible;
            LineWidth = lineWidth;
            NumbersFontSize = numbersFontSize;
            NumbersFontBold = numbersFontBold;
            TitleFontSize = titleFontSize;
            TitleFontBold = titleFontBold;
            HorizontalZeroColor = horizontalZeroColor;
            VerticalZeroColor = verticalZeroColor;
            HorizontalZeroWidth = horizontalZeroWidth;
            VerticalZeroWidth = verticalZeroWidth;
            HorizontalZeroVisible = horizontalZeroVisible;
            VerticalZeroVisible = verticalZeroVisible;
            Text = "Properties";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // GrowAndShrink sizes the dialog to the table, so adding rows needs no size change
            // here.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table = new TableLayoutPanel {ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(6)};
            // Fixed widths: 170 pixels for labels and 140 for editors.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            Func<GridType> hGrid = AddGrid("Horizontal grid", HorizontalGrid);
            Func<Color2> hGridColor = AddColor("Horizontal grid color", HorizontalGridColor);
            // Integer settings use 0 decimals and step 1; the closure yields a decimal that the OK
            // handler casts back to int, which truncates.
            Func<decimal> hGridWidth = AddNumber("Horizontal grid width", HorizontalGridWidth, 0, 20, 0);
            Func<GridType> vGrid = AddGrid("Vertical grid", VerticalGrid);
            Func<Color2> vGridColor = AddColor("Vertical grid color", VerticalGridColor);
            Func<decimal> vGridWidth = AddNumber("Vertical grid width", VerticalGridWidth, 0, 20, 0);
            Func<bool> hZeroVisible = AddBool("Horizontal zero line", HorizontalZeroVisible);
            Func<Color2> hZeroColor = AddColor("Horizontal zero line color", HorizontalZeroColor);
            Func<decimal> hZeroWidth = AddNumber("Horizontal zero line width", HorizontalZeroWidth, 0, 20, 0);
            Func<bool> vZeroVisible = AddBool("Vertical zero line", VerticalZeroVisible);
            Func<Color2> vZeroColor = AddColor("Vertical zero line color", VerticalZeroColor);
            Func<decimal> vZeroWidth = AddNumber("Vertical zero line width", VerticalZeroWidth, 0, 20, 0);
            // Reads the original Color2 argument, since the FillColor property already holds the
            // converted Color.
            Func<Color2> fill = AddColor("Fill color", fillColor);
            Func<Color2> back = AddColor("Background color", BackgroundColor);
            Func<Color2> line = AddColor("Line color", LineColor);
            // Float widths are edited with one decimal and step 0.5, e.g. 1.5 shows as 1.5 and the
            // arrows move it to 2.0 or 1.0.
            Func<decimal> lineW = AddNumber("Line width", (decimal) LineWidth, 0, 20, 1);
            Func<decimal> majorLen = AddNumber("Major tick length", MajorTickLength, 0, 50, 0);
            Func<decimal> majorW = AddNumber("Major tick line width", (decimal) MajorTickLineWidth, 0, 20, 1);
            Func<decimal> minorLen = AddNumber("Minor tick length", MinorTickLength, 0, 50, 0);
            Func<decimal> minorW = AddNumber("Minor tick line width", (decimal) MinorTickLineWidth, 0, 20, 1);
            Func<bool> topVisible = AddBool("Top axis visible", TopAxesVisible);
            Func<bool> rightVisible = AddBool("Right axis visible", RightAxesVisible);
            // Font sizes are limited to 1..72, so a stored size of 0 opens as 1.
            Func<decimal> numbersSize = AddNumber("Numbers font size", NumbersFontSize, 1, 72, 0);
            Func<bool> numbersBold = AddBool("Numbers font bold", NumbersFontBold);
            Func<decimal> titleSize = AddNumber("Title font size", TitleFontSize, 1, 72, 0);
            Func<bool> titleBold = AddBool("Title font bold", TitleFontBold);
            // The DialogResult values let ShowDialog report which button ended the dialog; Ok
            // itself is set by the Click handlers below.
            Button ok = new Button {Text = "OK", DialogResult = DialogResult.OK};
            Button cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel};
            table.Controls.Add(ok, 0, row);
            table.Controls.Add(cancel, 1, row);
            Controls.Add(table);
            // Enter and Escape click these buttons, so they run the same handlers as mouse clicks.
            AcceptButton = ok;
            CancelButton = cancel;
            // The only place the editors are read back: each closure returns the editor state at
            // click time, so edits count only when OK is pressed.
            ok.Click += (s, e) => {
                HorizontalGrid = hGrid();
                HorizontalGridColor = hGridColor();
                HorizontalGridWidth = (int) hGridWidth();
                VerticalGrid = vGrid();
                VerticalGridColor = vGridColor();
                VerticalGridWidth = (int) vGridWidth();
                HorizontalZeroVisible = hZeroVisible();
                HorizontalZeroColor = hZeroColor();
                HorizontalZeroWidth = (int) hZeroWidth();
                VerticalZeroVisible = vZeroVisible();
                VerticalZeroColor = vZeroColor();
                VerticalZeroWidth = (int) vZeroWidth();
                FillColor = fill().ToColor();
                BackgroundColor = back();
                LineColor = line();
                LineWidth = (float) lineW();
                MajorTickLength = (int) majorLen();
                MajorTickLineWidth = (float) majorW();
                MinorTickLength = (int) minorLen();
                MinorTickLineWidth = (float) minorW();
                TopAxesVisible = topVisible();
                RightAxesVisible = rightVisible();
                NumbersFontSize = (int) numbersSize();
                NumbersFontBold = numbersBold();
                TitleFontSize = (int) titleSize();
                TitleFontBold = titleBold();
                Ok = true;
                Close();
            };
            cancel.Click += (s, e) => {
                Ok = false;
                Close();
            };
        }

        /// <summary>
        /// Puts a label on the left and the editor on the right of the current row, then moves to
        /// the next row.
        /// </summary>
        private void AddRow(string name, Control c) {
            table.Controls.Add(new Label {Text = name, AutoSize = true, Anchor = AnchorStyles.Left}, 0, row);
            table.Controls.Add(c, 1, row);
            row++;
        }

        /// <summary>
        /// The combo item index is used as the GridType value in both directions, so the items must
        /// stay in the enum's order: 0 None, 1 Major, 2 Major and minor. A value outside 0..2 makes
        /// the SelectedIndex assignment throw.
        /// </summary>
        private Func<GridType> AddGrid(string name, GridType value) {
            ComboBox box = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList};
            box.Items.AddRange(new object[] {"None", "Major", "Major and minor"});
            box.SelectedIndex = (int) value;
            AddRow(name, box);
            return () => (GridType) box.SelectedIndex;
        }

        /// <summary>
        /// current is captured by both the button handler and the returned reader, so a color
        /// picked in the ColorDialog is what OK later reads; if nothing is picked, the original
        /// value, empty or not, is returned.
        /// </summary>
        private Func<Color2> AddColor(string name, Color2 value) {
            Color2 current = value;
            // An empty color shows the neutral control color on the button and opens the picker at
            // black.
            Button button = new Button {BackColor = value.IsEmpty ? SystemColors.Control : value.ToColor(), Width = 60};
            button.Click += (s, e) => {
                ColorDialog dialog = new ColorDialog {Color = current.IsEmpty ? Color.Black : current.ToColor()};
                if (dialog.ShowDialog() == DialogResult.OK) {
                    current = dialog.Color.ToColor2();
                    button.BackColor = dialog.Color;
                }
            };
            AddRow(name, button);
            return () => current;
        }

        /// <summary>
        /// The start value is clamped to [min, max] because NumericUpDown rejects a Value outside
        /// its range; e.g. 80 with max 72 opens at 72.
        /// </summary>
        private Func<decimal> AddNumber(string name, decimal value, decimal min, decimal max, int decimals) {
            NumericUpDown upDown = new NumericUpDown {
                Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals > 0 ? 0.5m : 1,
                Value = Math.Max(min, Math.Min(max, value))
            };
            AddRow(name, upDown);
            return () => upDown.Value;
        }

        private Func<bool> AddBool(string name, bool value) {
            CheckBox box = new CheckBox {Checked = value};
            AddRow(name, box);
            return () => box.Checked;
        }
    }
}
