/*
 * Shows a 20 by 20 grid of toggle buttons, one per ordered amino acid pair, with the row giving
 * the first residue and the column the second. Whether a pair is selected is stored only in its
 * button's back colour; no separate flag array exists. Init builds the grid, per-row and
 * per-column set and clear buttons, and a clear-all button, and must run before Value is read or
 * set, since pairButtons is null until then. Value turns the selected colours into two-letter
 * strings and back.
 */
using MaxQuantLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Button = System.Windows.Forms.Button;
namespace MaxQuantPLib.AndromedaConf
{
    public partial class EnzymeControl
    {
        const string aminoAcids = "ARNDCEQGHILKMFPSTWYV";
        /// <summary>
        /// Selection is read by comparing BackColor to these two values, so changing either changes
        /// what counts as selected.
        /// </summary>
        private static readonly Color falseColor = MaxQuantUtil.unselectedColor;
        private static readonly Color trueColor = MaxQuantUtil.selectedColor;
        private static readonly Dictionary<char, int> indexOf = CreateMap(aminoAcids);


        /// <summary>
        /// Maps each residue letter to its position; a repeated letter would make Add throw, which
        /// the string above avoids.
        /// </summary>
        private static Dictionary<char, int> CreateMap(string aas)
        {
            Dictionary<char, int> result = new Dictionary<char, int>();
            for (int i = 0; i < aas.Length; i++)
            {
                result.Add(aas[i], i);
            }
            return result;
        }

        Button[,] pairButtons;

        public string[] Value
        {
            get
            {
                List<string> result = new List<string>();
                for (int ii = 0; ii < aminoAcids.Length; ii++)
                {
                    for (int jj = 0; jj < aminoAcids.Length; jj++)
                    {
                        // Any colour other than trueColor counts as unselected here.
                        if (pairButtons[ii, jj].BackColor.Equals(trueColor))
                        {
                            // Row-major loops give pairs ordered by first residue, then second, in
                            // aminoAcids order, not alphabetically.
                            result.Add(aminoAcids[ii].ToString() + aminoAcids[jj]);
                        }
                    }
                }
                return result.ToArray();
            }
            set
            {
                // Clears every pair first, so the result reflects only the given array, not
                // earlier selections.
                for (int ii = 0; ii < aminoAcids.Length; ii++)
                    for (int jj = 0; jj < aminoAcids.Length; jj++)
                        pairButtons[ii, jj].BackColor = falseColor;
                foreach (string pair in value)
                {
                    // Only the first two characters are used. For "KP", K maps to 11 and P to 14,
                    // selecting pairButtons[11, 14]. A letter outside aminoAcids throws
                    // KeyNotFoundException, and a string shorter than two characters throws
                    // IndexOutOfRangeException.
                    int i = indexOf[pair[0]];
                    int j = indexOf[pair[1]];
                    pairButtons[i, j].BackColor = trueColor;
                }
            }
        }

        private void Init()
        {
            TableLayoutPanel tlp = new TableLayoutPanel() { Dock = DockStyle.Fill, Margin = new Padding(0) };
            Controls.Add(tlp);
            // Columns 0 and 1 hold the row set and clear buttons, column 2 is a 3-pixel spacer,
            // and pair columns start at 3; rows use the same layout.
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 5));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 5));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 3));
            for (int i = 0; i < aminoAcids.Length; i++)
            {
                tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 5));
            }

            tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 5));
            tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 5));
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 3));
            for (int i = 0; i < aminoAcids.Length; i++)
            {
                tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 5));

            }
            pairButtons = new Button[aminoAcids.Length, aminoAcids.Length];
            for (int ii = 0; ii < aminoAcids.Length; ii++)
            {
                for (int jj = 0; jj < aminoAcids.Length; jj++)
                {
                    pairButtons[ii, jj] = GetNewButton(aminoAcids[ii] + "." + aminoAcids[jj]);
                    // TableLayoutPanel.Controls.Add takes column then row, so jj is the column.
                    tlp.Controls.Add(pairButtons[ii, jj], jj + 3, ii + 3);
                    // Copies the loop indices because a for-loop variable is shared across
                    // iterations; without them every handler would see the final value 20 and
                    // index out of range.
                    int j = jj;
                    int i = ii;
                    pairButtons[ii, jj].Click += new EventHandler((sender, e) => Toggle(pairButtons[i, j]));
                }
            }
            // The clear-all button sits at cell (1, 1), where the clear column meets the clear
            // row.
            Button b = GetNewButton("-");
            tlp.Controls.Add(b, 1, 1);
            b.Click += new EventHandler((sender, e) => SetAll(falseColor));
            for (int i = 0; i < aminoAcids.Length; i++)
            {
                Button b1 = GetNewButton(aminoAcids[i] + "+");
                tlp.Controls.Add(b1, 0, i + 3);
                int ii = i;
                b1.Click += new EventHandler((sender, e) => SetRow(ii, trueColor));

                b1 = GetNewButton(aminoAcids[i] + "-");
                tlp.Controls.Add(b1, 1, i + 3);
                b1.Click += new EventHandler((sender, e) => SetRow(ii, falseColor));

                b1 = GetNewButton(aminoAcids[i] + "+");
                tlp.Controls.Add(b1, i + 3, 0);
                b1.Click += new EventHandler((sender, e) => SetColumn(ii, trueColor));

                b1 = GetNewButton(aminoAcids[i] + "-");
                tlp.Controls.Add(b1, i + 3, 1);
                b1.Click += new EventHandler((sender, e) => SetColumn(ii, falseColor));
            }

        }

        private void SetAll(Color c)
        {
            for (int ii = 0; ii < aminoAcids.Length; ii++)
            {
                for (int jj = 0; jj < aminoAcids.Length; jj++)
                {
                    pairButtons[ii, jj].BackColor = c;
                }
            }
        }

        private void SetRow(int i, Color c)
        {
            for (int jj = 0; jj < aminoAcids.Length; jj++)
            {
                pairButtons[i, jj].BackColor = c;
            }
        }
        private void SetColumn(int i, Color c)
        {
            for (int ii = 0; ii < aminoAcids.Length; ii++)
            {
                pairButtons[ii, i].BackColor = c;
            }
        }

        private static void Toggle(Control button)
        {
            // Anything not exactly falseColor, including trueColor, becomes falseColor.
            button.BackColor = button.BackColor.Equals(falseColor) ? trueColor : falseColor;
        }

        private static Button GetNewButton(string text)
        {
            // The 4-point font keeps labels like "K.P" readable in the small cells of a 23 by 23
            // grid.
            Button b = new Button()
            {
                Text = text,
                Font = new System.Drawing.Font(FontFamily.GenericSansSerif, 4),
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            return b;
        }
    }
}
