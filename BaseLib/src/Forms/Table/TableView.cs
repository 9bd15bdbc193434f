/*
 * Draws an ITableModel in a grid whose display order can differ from the model's. order maps view
 * positions to model rows and inverseOrder does the reverse; both are null when unsorted.
 * Selection is a bool per model row, so sorting keeps it, while anchorViewRow is a view position
 * and sorting resets it. The model's row count can change between calls, so CheckSize runs before
 * row mapping, painting and selection work. It resizes the selection and drops the order when
 * lengths no longer match. Vertical scrolling counts rows; horizontal scrolling counts pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using BaseLibS.Table;

namespace BaseLib.Forms.Table {
    /// <summary>
    /// Shows an ITableModel as a grid with column and row headers, scroll bars, row selection
    /// (click, ctrl-click toggles, shift-click extends; arrows, ctrl+A) and sorting by a click on a
    /// column header. Row numbers in the public methods are model rows unless named "view".
    /// Ctrl+C copies the selected rows as tab-separated text.
    /// </summary>
    public class TableView : UserControl {
        private ITableModel tableModel;
        private readonly VScrollBar vScroll = new VScrollBar();
        private readonly HScrollBar hScroll = new HScrollBar();
        /// <summary>
        /// Indexed by model row; CheckSize keeps its length equal to RowCount.
        /// </summary>
        private bool[] selected = new bool[0];
        /// <summary>
        /// order[viewRow] = modelRow; null means view and model order are the same.
        /// </summary>
        private int[] order;
        /// <summary>
        /// inverseOrder[modelRow] = viewRow, always rebuilt together with order.
        /// </summary>
        private int[] inverseOrder;
        /// <summary>
        /// Model column shown with a sort arrow, or -1 for none.
        /// </summary>
        private int sortColumn = -1;
        private bool sortDescending;
        /// <summary>
        /// View row of the last plain or ctrl selection; it starts shift ranges and arrow-key
        /// moves, and is -1 when there is none.
        /// </summary>
        private int anchorViewRow = -1;
        private int rowHeight = 18;
        private int columnHeaderHeight = 24;
        private int rowHeaderWidth = 40;

        public event EventHandler SelectionChanged;
        public bool MultiSelect { get; set; } = true;
        public bool Sortable { get; set; } = true;
        public bool HasSelectionAgent { get; set; }

        public TableView() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            vScroll.Dock = DockStyle.Right;
            hScroll.Dock = DockStyle.Bottom;
            vScroll.Scroll += (s, e) => Invalidate();
            hScroll.Scroll += (s, e) => Invalidate();
            vScroll.ValueChanged += (s, e) => Invalidate();
            hScroll.ValueChanged += (s, e) => Invalidate();
            Controls.Add(vScroll);
            Controls.Add(hScroll);
            // Row height follows the font, e.g. a 13-pixel font gives 18, but is never below 16.
            rowHeight = Math.Max(16, Font.Height + 5);
        }

        public ITableModel TableModel {
            get => tableModel;
            set {
                tableModel = value;
                order = null;
                inverseOrder = null;
                sortColumn = -1;
                anchorViewRow = -1;
                // A new model gets no sort, no anchor and an empty selection sized to its rows.
                selected = new bool[value == null ? 0 : (int) value.RowCount];
                // Offsets are reset before UpdateScrollBars so the new ranges start at the top
                // left.
                VisibleX = 0;
                VisibleY = 0;
                UpdateScrollBars();
                Invalidate();
            }
        }

        public int RowCount => tableModel == null ? 0 : (int) tableModel.RowCount;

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
        /// Horizontal scroll offset in pixels.
        /// </summary>
        public int VisibleX {
            get => hScroll.Value;
            // Clamped to the bar's own range; UpdateScrollBars later pulls values above the last
            // page back.
            set => hScroll.Value = Clamp(value, hScroll.Minimum, Math.Max(hScroll.Minimum, hScroll.Maximum));
        }

        /// <summary>
        /// Vertical scroll offset in rows.
        /// </summary>
        public int VisibleY {
            get => vScroll.Value;
            set => vScroll.Value = Clamp(value, vScroll.Minimum, Math.Max(vScroll.Minimum, vScroll.Maximum));
        }

        private static int Clamp(int x, int min, int max) {
            return Math.Max(min, Math.Min(max, x));
        }

        private void CheckSize() {
            int n = RowCount;
            if (selected.Length != n) {
                // Array.Resize keeps the flags of rows that remain and adds unselected ones.
                Array.Resize(ref selected, n);
            }
            // An order of the wrong length cannot be mapped, so the view falls back to model order
            // and drops the sort arrow.
            if (order != null && order.Length != n) {
                order = null;
                inverseOrder = null;
                sortColumn = -1;
            }
        }

        private int ModelToViewRow(int row) {
            CheckSize();
            return inverseOrder == null ? row : inverseOrder[row];
        }

        private int ViewToModelRow(int viewRow) {
            CheckSize();
            return order == null ? viewRow : order[viewRow];
        }

        private int TotalColumnWidth {
            get {
                if (tableModel == null) {
                    return 0;
                }
                int w = 0;
                for (int i = 0; i < tableModel.ColumnCount; i++) {
                    w += ColumnWidth(i);
                }
                return w;
            }
        }

        private int ColumnWidth(int col) {
            int w = tableModel.GetColumnWidth(col);
            // Columns with no positive width from the model get 100 pixels.
            return w > 0 ? w : 100;
        }

        private int DataWidth => Math.Max(0, Width - rowHeaderWidth - (vScroll.Visible ? vScroll.Width : 0));
        private int DataHeight => Math.Max(0, Height - columnHeaderHeight - (hScroll.Visible ? hScroll.Height : 0));
        /// <summary>
        /// Whole rows that fit, at least 1: a DataHeight of 200 with row height 18 gives 11.
        /// </summary>
        private int VisibleRowCount => Math.Max(1, DataHeight / rowHeight);

        private void UpdateScrollBars() {
            int n = RowCount;
            int visibleRows = VisibleRowCount;
            // The row count decides the vertical bar; DataHeight, and so VisibleRowCount, uses the
            // horizontal bar's visibility from before this call.
            vScroll.Visible = n > visibleRows;
            vScroll.Minimum = 0;
            vScroll.LargeChange = Math.Max(1, visibleRows);
            vScroll.SmallChange = 1;
            // Maximum n - 1 with LargeChange = visible rows lets the top row reach n -
            // visibleRows: 100 rows with 11 visible stop at 89.
            vScroll.Maximum = Math.Max(0, n - 1);
            if (vScroll.Value > Math.Max(0, n - visibleRows)) {
                vScroll.Value = Math.Max(0, n - visibleRows);
            }
            int tw = TotalColumnWidth;
            // The horizontal bar follows the same scheme in pixels, using the summed column
            // widths.
            hScroll.Visible = tw > DataWidth;
            hScroll.Minimum = 0;
            hScroll.LargeChange = Math.Max(1, DataWidth);
            hScroll.SmallChange = 20;
            hScroll.Maximum = Math.Max(0, tw - 1);
            if (hScroll.Value > Math.Max(0, tw - DataWidth)) {
                hScroll.Value = Math.Max(0, tw - DataWidth);
            }
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            UpdateScrollBars();
        }

        /// <summary>
        /// Hides Control.Invalidate for calls through this type, so every repaint request first
        /// syncs sizes and scroll bars.
        /// </summary>
        public new void Invalidate(bool invalidateChildren) {
            CheckSize();
            UpdateScrollBars();
            base.Invalidate(invalidateChildren);
        }

        public new void Invalidate() {
            Invalidate(false);
        }

        private static string Format(object o) {
            switch (o) {
                case null:
                    return "";
                case double d:
                    // Up to five decimals in invariant culture with trailing zeros dropped:
                    // 3.14159265 gives 3.14159 and 2.0 gives 2.
                    return double.IsNaN(d) ? "NaN" : d.ToString("0.#####", CultureInfo.InvariantCulture);
                case float f:
                    return float.IsNaN(f) ? "NaN" : f.ToString("0.#####", CultureInfo.InvariantCulture);
                case string[] s:
                    return string.Join(";", s);
                // Other arrays are formatted element by element, so their values follow the same
                // number rules.
                case Array a: {
                    List<string> items = new List<string>();
                    foreach (object x in a) {
                        items.Add(Format(x));
                    }
                    return string.Join(";", items);
                }
                default:
                    return o.ToString();
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (tableModel == null) {
                return;
            }
            CheckSize();
            int n = RowCount;
            int firstRow = VisibleY;
            int dataWidth = DataWidth;
            int right = rowHeaderWidth + dataWidth;
            // Text is cut with an ellipsis rather than wrapped, and centered vertically in the
            // cell.
            StringFormat sf = new StringFormat {Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center};
            using (Brush headerBrush = new SolidBrush(SystemColors.Control))
            using (Brush selBrush = new SolidBrush(SystemColors.Highlight))
            using (Brush textBrush = new SolidBrush(ForeColor))
            using (Brush selTextBrush = new SolidBrush(SystemColors.HighlightText))
            using (Pen gridPen = new Pen(Color.FromArgb(220, 220, 220)))
            using (Pen headerPen = new Pen(SystemColors.ControlDark)) {
                // Rows are drawn first, clipped to the data area; the headers are filled and drawn
                // over them afterwards.
                g.SetClip(new Rectangle(rowHeaderWidth, columnHeaderHeight, dataWidth, DataHeight));
                for (int vr = firstRow, y = columnHeaderHeight; vr < n && y < columnHeaderHeight + DataHeight; vr++, y += rowHeight) {
                    // Maps the view position to a model row; selection and entries are always read
                    // by model row.
                    int row = ViewToModelRow(vr);
                    bool sel = selected[row];
                    if (sel) {
                        g.FillRectangle(selBrush, rowHeaderWidth, y, dataWidth, rowHeight);
                    }
                    // The first column starts left of the data area by the scroll offset; columns
                    // wholly left of it are skipped, and the loop stops at the right edge.
                    int x = rowHeaderWidth - VisibleX;
                    for (int c = 0; c < tableModel.ColumnCount && x < right; c++) {
                        int w = ColumnWidth(c);
                        if (x + w > rowHeaderWidth) {
                            g.DrawString(Format(tableModel.GetEntry(row, c)), Font, sel ? selTextBrush : textBrush,
                                new RectangleF(x + 2, y, w - 4, rowHeight), sf);
                            g.DrawLine(gridPen, x + w - 1, y, x + w - 1, y + rowHeight);
                        }
                        x += w;
                    }
                    g.DrawLine(gridPen, rowHeaderWidth, y + rowHeight - 1, right, y + rowHeight - 1);
                }
                g.ResetClip();
                g.FillRectangle(headerBrush, 0, 0, right, columnHeaderHeight);
                g.SetClip(new Rectangle(rowHeaderWidth, 0, dataWidth, columnHeaderHeight));
                int hx = rowHeaderWidth - VisibleX;
                for (int c = 0; c < tableModel.ColumnCount && hx < right; c++) {
                    int w = ColumnWidth(c);
                    string name = tableModel.GetColumnName(c);
                    // A down triangle marks descending order and an up triangle ascending.
                    if (c == sortColumn) {
                        name += sortDescending ? " \u25BC" : " \u25B2";
                    }
                    g.DrawString(name, Font, textBrush, new RectangleF(hx + 2, 0, w - 4, columnHeaderHeight), sf);
                    g.DrawLine(headerPen, hx + w - 1, 2, hx + w - 1, columnHeaderHeight - 2);
                    hx += w;
                }
                g.ResetClip();
                g.DrawLine(headerPen, 0, columnHeaderHeight - 1, right, columnHeaderHeight - 1);
                if (rowHeaderWidth > 0) {
                    g.FillRectangle(headerBrush, 0, columnHeaderHeight, rowHeaderWidth, DataHeight);
                    for (int vr = firstRow, y = columnHeaderHeight; vr < n && y < columnHeaderHeight + DataHeight; vr++, y += rowHeight) {
                        // Row header numbers show the view position counted from 1, not the model
                        // row.
                        g.DrawString((vr + 1).ToString(), Font, textBrush,
                            new RectangleF(2, y, rowHeaderWidth - 4, rowHeight), sf);
                    }
                    g.DrawLine(headerPen, rowHeaderWidth - 1, 0, rowHeaderWidth - 1, columnHeaderHeight + DataHeight);
                }
            }
        }

        /// <summary>
        /// Column under x, taking the horizontal scroll into account; -1 over the row header or
        /// past the last column.
        /// </summary>
        private int ColumnAt(int x) {
            if (tableModel == null || x < rowHeaderWidth) {
                return -1;
            }
            int cx = rowHeaderWidth - VisibleX;
            for (int c = 0; c < tableModel.ColumnCount; c++) {
                int w = ColumnWidth(c);
                if (x >= cx && x < cx + w) {
                    return c;
                }
                cx += w;
            }
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Focus();
            if (tableModel == null || e.Button != MouseButtons.Left) {
                return;
            }
            if (e.Y < columnHeaderHeight) {
                int c = ColumnAt(e.X);
                if (c >= 0 && Sortable) {
                    SortBy(c);
                }
                return;
            }
            // Converts a pixel to a view row: with VisibleY 10, header 24 and row height 18, y 60
            // gives 10 + 36 / 18 = 12.
            int vr = VisibleY + (e.Y - columnHeaderHeight) / rowHeight;
            // Clicks below the last row do nothing.
            if (vr < 0 || vr >= RowCount) {
                return;
            }
            SelectViewRow(vr, (ModifierKeys & Keys.Control) != 0, (ModifierKeys & Keys.Shift) != 0);
            Invalidate();
            FireSelectionChange();
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // Three rows per wheel event in the direction of the delta; the setter clamps the
            // value, then UpdateScrollBars limits it to the last page.
            VisibleY = VisibleY - Math.Sign(e.Delta) * 3;
            UpdateScrollBars();
        }

        private void SortBy(int col) {
            // Clicking the sorted column flips the direction; another column starts ascending.
            if (col == sortColumn) {
                sortDescending = !sortDescending;
            } else {
                sortColumn = col;
                sortDescending = false;
            }
            int n = RowCount;
            int[] o = new int[n];
            for (int i = 0; i < n; i++) {
                o[i] = i;
            }
            // Entries are read once per row rather than at every comparison.
            object[] keys = new object[n];
            for (int i = 0; i < n; i++) {
                keys[i] = tableModel.GetEntry(i, col);
            }
            Array.Sort(o, (a, b) => {
                int r = CompareEntries(keys[a], keys[b]);
                // Ties keep model order in both directions, so equal keys never swap. Only
                // non-ties are negated, which puts nulls and NaN first when descending.
                if (r == 0) {
                    r = a.CompareTo(b);
                } else if (sortDescending) {
                    r = -r;
                }
                return r;
            });
            order = o;
            // The inverse lets a model row be found in the view.
            inverseOrder = new int[n];
            for (int i = 0; i < n; i++) {
                inverseOrder[o[i]] = i;
            }
            // The anchor is a view position, which no longer points to the same row.
            anchorViewRow = -1;
            Invalidate();
        }

        private static int CompareEntries(object a, object b) {
            // Null and DBNull sort after every other value and equal to each other.
            if (a == null || a is DBNull) {
                return b == null || b is DBNull ? 0 : 1;
            }
            if (b == null || b is DBNull) {
                return -1;
            }
            // Any two numeric types compare as doubles, e.g. int 5 after double 2.5, with NaN
            // after all numbers.
            if (IsNumber(a) && IsNumber(b)) {
                double x = Convert.ToDouble(a);
                double y = Convert.ToDouble(b);
                if (double.IsNaN(x)) {
                    return double.IsNaN(y) ? 0 : 1;
                }
                return double.IsNaN(y) ? -1 : x.CompareTo(y);
            }
            // Values of the same type use their own ordering; mixed types fall back to the
            // displayed text, ignoring case.
            if (a is IComparable ca && a.GetType() == b.GetType()) {
                return ca.CompareTo(b);
            }
            return string.Compare(Format(a), Format(b), StringComparison.CurrentCultureIgnoreCase);
        }

        private static bool IsNumber(object o) {
            return o is double || o is float || o is int || o is long || o is short || o is byte || o is decimal ||
                   o is uint || o is ulong || o is ushort || o is sbyte;
        }

        private void SelectViewRow(int vr, bool ctrl, bool shift) {
            CheckSize();
            if (vr < 0 || vr >= RowCount) {
                return;
            }
            // In single-selection mode every click acts as a plain click.
            if (!MultiSelect) {
                ctrl = false;
                shift = false;
            }
            // Shift selects every view row from the anchor to vr inclusive, replacing the
            // selection unless ctrl is held, and leaves the anchor in place. Example: anchor 3 and
            // a shift-click on 7 select view rows 3 to 7. Without an anchor, shift acts like a
            // plain or ctrl click.
            if (shift && anchorViewRow >= 0) {
                if (!ctrl) {
                    Array.Clear(selected, 0, selected.Length);
                }
                for (int i = Math.Min(anchorViewRow, vr); i <= Math.Max(anchorViewRow, vr); i++) {
                    selected[ViewToModelRow(i)] = true;
                }
                return;
            }
            int row = ViewToModelRow(vr);
            if (ctrl) {
                // Ctrl toggles one row and keeps the rest; a plain click selects only this row.
                // Both move the anchor here.
                selected[row] = !selected[row];
            } else {
                Array.Clear(selected, 0, selected.Length);
                selected[row] = true;
            }
            anchorViewRow = vr;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (tableModel != null) {
                // Masking with KeyCode strips the modifiers, so Shift+Up matches here and the
                // modifiers are tested separately.
                switch (keyData & Keys.KeyCode) {
                    case Keys.Up:
                    case Keys.Down: {
                        // Moves from the anchor; with no anchor, Down goes to the first row and Up
                        // does nothing.
                        int current = anchorViewRow >= 0 ? anchorViewRow : -1;
                        int next = (keyData & Keys.KeyCode) == Keys.Up ? current - 1 : current + 1;
                        if (next >= 0 && next < RowCount) {
                            SelectViewRow(next, false, (keyData & Keys.Shift) != 0);
                            if ((keyData & Keys.Shift) == 0) {
                                anchorViewRow = next;
                            }
                            ScrollToViewRow(next);
                            Invalidate();
                            FireSelectionChange();
                        }
                        // Arrow keys are consumed even at the first or last row.
                        return true;
                    }
                    // Selects all model rows without moving the anchor.
                    case Keys.A when (keyData & Keys.Control) != 0 && MultiSelect:
                        CheckSize();
                        for (int i = 0; i < selected.Length; i++) {
                            selected[i] = true;
                        }
                        Invalidate();
                        FireSelectionChange();
                        return true;
                    case Keys.C when (keyData & Keys.Control) != 0:
                        CopySelection();
                        return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void CopySelection() {
            // The clipboard text is a tab-separated line of column names, then one line per
            // selected row in display order, formatted as on screen.
            int[] rows = GetSelectedRows();
            if (rows.Length == 0) {
                return;
            }
            StringBuilder sb = new StringBuilder();
            List<string> names = new List<string>();
            for (int c = 0; c < tableModel.ColumnCount; c++) {
                names.Add(tableModel.GetColumnName(c));
            }
            sb.AppendLine(string.Join("\t", names));
            foreach (int row in rows) {
                List<string> values = new List<string>();
                for (int c = 0; c < tableModel.ColumnCount; c++) {
                    values.Add(Format(tableModel.GetEntry(row, c)));
                }
                sb.AppendLine(string.Join("\t", values));
            }
            Clipboard.SetText(sb.ToString());
        }

        public void FireSelectionChange() {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The selected model rows in display order.
        /// </summary>
        public int[] GetSelectedRows() {
            // Walks the view positions and maps each to its model row, so a sorted view yields
            // model row numbers in sorted order.
            CheckSize();
            List<int> result = new List<int>();
            for (int vr = 0; vr < selected.Length; vr++) {
                int row = ViewToModelRow(vr);
                if (selected[row]) {
                    result.Add(row);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The first selected model row, or -1.
        /// </summary>
        public int GetSelectedRow() {
            int[] rows = GetSelectedRows();
            return rows.Length > 0 ? rows[0] : -1;
        }

        public bool HasSelectedRows() {
            CheckSize();
            return Array.IndexOf(selected, true) >= 0;
        }

        /// <summary>
        /// Selects only this model row and notifies the listeners.
        /// </summary>
        public void SetSelectedRow(int row) {
            SetSelectedRows(new[] {row});
        }

        /// <summary>
        /// Selects the model row as a click with the given modifier keys would (ctrl toggles, shift
        /// extends from the last clicked row), without notifying the listeners.
        /// </summary>
        public void SetSelectedRow(int row, bool ctrl, bool shift) {
            CheckSize();
            if (row < 0 || row >= RowCount) {
                return;
            }
            SelectViewRow(ModelToViewRow(row), ctrl, shift);
            Invalidate();
        }

        public void SetSelectedRows(IList<int> rows) {
            CheckSize();
            Array.Clear(selected, 0, selected.Length);
            foreach (int row in rows) {
                // Out-of-range rows are skipped and duplicates have no extra effect; listeners are
                // notified even when nothing changed.
                if (row >= 0 && row < selected.Length) {
                    selected[row] = true;
                }
            }
            // The anchor goes to the view position of the first listed row when that row is valid.
            anchorViewRow = rows.Count > 0 && rows[0] >= 0 && rows[0] < selected.Length ? ModelToViewRow(rows[0]) : -1;
            Invalidate();
            FireSelectionChange();
        }

        public void SetSelectedRowAndMove(int row) {
            SetSelectedRowsAndMove(new[] {row});
        }

        public void SetSelectedRowsAndMove(IList<int> rows) {
            SetSelectedRows(rows);
            if (rows.Count > 0) {
                // Scrolls to the first listed row, which is not necessarily the topmost one in the
                // view.
                ScrollToRow(rows[0]);
            }
        }

        /// <summary>
        /// Shows the selected rows first (keeping their order), then the others, and scrolls to
        /// the top.
        /// </summary>
        public void BringSelectionToTop() {
            // Works on the current display order, so selected rows keep their sorted order: view
            // [4,1,3,0,2] with rows 1 and 2 selected becomes [1,2,4,3,0].
            CheckSize();
            int n = RowCount;
            List<int> o = new List<int>(n);
            for (int vr = 0; vr < n; vr++) {
                if (selected[ViewToModelRow(vr)]) {
                    o.Add(ViewToModelRow(vr));
                }
            }
            for (int vr = 0; vr < n; vr++) {
                if (!selected[ViewToModelRow(vr)]) {
                    o.Add(ViewToModelRow(vr));
                }
            }
            order = o.ToArray();
            inverseOrder = new int[n];
            for (int i = 0; i < n; i++) {
                inverseOrder[order[i]] = i;
            }
            // The new order is not a column sort, so no arrow is shown; the anchor lands on the
            // first row when that row is selected.
            sortColumn = -1;
            anchorViewRow = n > 0 && selected[order[0]] ? 0 : -1;
            VisibleY = 0;
            Invalidate();
        }

        public void SetSelection(bool[] mask) {
            List<int> rows = new List<int>();
            // Mask indices are model rows; SetSelectedRows drops entries past RowCount.
            for (int i = 0; i < mask.Length; i++) {
                if (mask[i]) {
                    rows.Add(i);
                }
            }
            SetSelectedRows(rows.ToArray());
        }

        public void SetSelectedIndex(int row) {
            // Takes a model row, as SetSelectedRowAndMove does.
            SetSelectedRowAndMove(row);
        }

        /// <summary>
        /// Selects the row shown at the given position of the (possibly sorted) display.
        /// </summary>
        public void SetSelectedViewIndex(int viewIndex) {
            CheckSize();
            if (viewIndex < 0 || viewIndex >= RowCount) {
                return;
            }
            SetSelectedRows(new[] {ViewToModelRow(viewIndex)});
            ScrollToViewRow(viewIndex);
        }

        /// <summary>
        /// Scrolls so that the model row is visible.
        /// </summary>
        public void ScrollToRow(int row) {
            CheckSize();
            if (row < 0 || row >= RowCount) {
                return;
            }
            ScrollToViewRow(ModelToViewRow(row));
        }

        private void ScrollToViewRow(int vr) {
            // The bars are updated first so VisibleRowCount and the scroll range reflect the
            // current size.
            UpdateScrollBars();
            // A row above the view moves to the top and a row below it moves to the bottom:
            // VisibleY 10 with 11 visible rows and vr 25 gives 15. Rows already visible cause no
            // scroll.
            if (vr < VisibleY) {
                VisibleY = vr;
            } else if (vr >= VisibleY + VisibleRowCount) {
                VisibleY = vr - VisibleRowCount + 1;
            }
            // Calls the base method directly because the bars were just updated.
            base.Invalidate(false);
        }
    }
}
