/*
 * Edits a list of sites, each an amino acid letter or '-' with its own ordered lists of neutral
 * losses and diagnostic peaks, and converts the whole set to and from one text string through
 * Value. A one-column site table drives the editor: selecting a site swaps the two lower table
 * views to that site's loss and peak tables, which are held in two dictionaries keyed by the site
 * text. Buttons add, remove, copy, reorder and edit rows, and a mass is recomputed from the
 * composition whenever a composition is set. Each path that adds or removes a site changes the
 * site table and both dictionaries together, and the lookups by site text rely on that.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using BaseLibS.Table;
using BaseLibS.Util;
using BaseLibS.Num;
using BaseLib.Forms.Table;
using BaseLib.Query;
using BaseLibS.Mol;

namespace MaxQuantPLib.AndromedaConf
{
    public class SpecificityControl : UserControl
    {
        /// <summary>
        /// Full pick list for new sites: '-' plus the letter of every entry in
        /// AminoAcids.aminoAcids, sorted. It is also the cap on how many sites can exist.
        /// </summary>
        private readonly char[] aas;
        /// <summary>
        /// One row per site, with the site text in column "AA". Its rows and the keys of the two
        /// dictionaries below are added and removed together.
        /// </summary>
        private readonly DataTable2 aaTable;
        /// <summary>
        /// Per-site neutral loss tables, keyed by the same string stored in aaTable's "AA" column.
        /// The selection handler indexes this directly, so a site row without a key here would
        /// throw.
        /// </summary>
        private readonly Dictionary<string, DataTable2> neutralLossTables =
            new Dictionary<string, DataTable2>();
        /// <summary>
        /// Per-site diagnostic peak tables, keyed and kept in step exactly like neutralLossTables.
        /// </summary>
        private readonly Dictionary<string, DataTable2> diagnosticPeakTables =
            new Dictionary<string, DataTable2>();

        /// <summary>
        /// Builds the layout, attaches the empty site table to its view, builds the pick list and
        /// wires every button and selection handler. The table views start with no model, so until
        /// a site is selected the loss and peak buttons take the all-disabled branch of the
        /// enabling methods.
        /// </summary>
        public SpecificityControl()
        {
            InitializeComponent();
            aaTable = CreateAminoAcidsTable();
            aminoAcidsTableView.TableModel = aaTable;
            // '-' is added next to the amino acid letters so it can be chosen as a site too; after
            // the sort it comes first, since its code (45) is below any letter's.
            var a = new List<char> {'-'};
            foreach (var aaa in AminoAcids.aminoAcids)
            {
                a.Add(aaa.Letter);
            }
            a.Sort();
            aas = a.ToArray();
            // Changing the selected site points the loss and peak views at that site's own tables
            // and selects their first rows when they have any. The enabling methods run even when
            // no site is selected, so the buttons follow whatever model the views still hold.
            aminoAcidsTableView.SelectionChanged += (sender, args) => 
            {
                string aa = GetSelectedAa();
                if (aa != null)
                {
                    neutralLossTableView.TableModel = neutralLossTables[aa];
                    if (neutralLossTableView.TableModel.RowCount > 0)
                    {
                        neutralLossTableView.SetSelectedRow(0);
                    }
                    diagnosticPeakTableView.TableModel = diagnosticPeakTables[aa];
                    if (diagnosticPeakTableView.TableModel.RowCount > 0)
                    {
                        diagnosticPeakTableView.SetSelectedRow(0);
                    }
                }
                AdjustButtonEnablingLoss();
                AdjustButtonEnablingDiag();
            };
            // Reordering buttons depend on the selected row, so every selection change in the
            // lower views refreshes their enabling.
            diagnosticPeakTableView.SelectionChanged += (sender, args) => AdjustButtonEnablingDiag();
            neutralLossTableView.SelectionChanged += (sender, args) => AdjustButtonEnablingLoss();
            addAaButton.Click += AddAaButton_OnClick;
            removeAaButton.Click += RemoveAaButton_OnClick;
            addLossButton.Click += AddRowLossButton_OnClick;
            removeLossButton.Click += RemoveRowLossButton_OnClick;
            copyLossButton.Click += CopyRowLossButton_OnClick;
            moveUpLossButton.Click += MoveUpRowLossButton_OnClick;
            moveDownLossButton.Click += MoveDownRowLossButton_OnClick;
            editNameLossButton.Click += EditNameLossButton_OnClick;
            editShortNameLossButton.Click += EditShortNameLossButton_OnClick;
            editCompositionLossButton.Click += EditCompositionLossButton_OnClick;
            addDiagButton.Click += AddRowDiagButton_OnClick;
            removeDiagButton.Click += RemoveRowDiagButton_OnClick;
            copyDiagButton.Click += CopyRowDiagButton_OnClick;
            moveUpDiagButton.Click += MoveUpRowDiagButton_OnClick;
            moveDownDiagButton.Click += MoveDownRowDiagButton_OnClick;
            editNameDiagButton.Click += EditNameDiagButton_OnClick;
            editShortNameDiagButton.Click += EditShortNameDiagButton_OnClick;
            editCompositionDiagButton.Click += EditCompositionDiagButton_OnClick;
        }

        /// <summary>
        /// Sets the diagnostic peak buttons from the view's current model and selection. With no
        /// model nothing is usable, not even add. With an empty table only add is enabled. With one
        /// row, remove, copy and edit are enabled but the row cannot move. With more rows, up needs
        /// a row above and down a row below: for n = 3 and the last row selected (sel = 2), up is
        /// on and down is off because 2 &lt; 2 fails.
        /// </summary>
        public void AdjustButtonEnablingDiag()
        {
            var t = (DataTable2)diagnosticPeakTableView.TableModel;
            if (t == null)
            {
                addDiagButton.Enabled = false;
                removeDiagButton.Enabled = false;
                copyDiagButton.Enabled = false;
                moveUpDiagButton.Enabled = false;
                moveDownDiagButton.Enabled = false;
                editNameDiagButton.Enabled = false;
                editShortNameDiagButton.Enabled = false;
                editCompositionDiagButton.Enabled = false;
                return;
            }
            long n = t.RowCount;
            switch (n)
            {
                case 0:
                    addDiagButton.Enabled = true;
                    removeDiagButton.Enabled = false;
                    copyDiagButton.Enabled = false;
                    moveUpDiagButton.Enabled = false;
                    moveDownDiagButton.Enabled = false;
                    editNameDiagButton.Enabled = false;
                    editShortNameDiagButton.Enabled = false;
                    editCompositionDiagButton.Enabled = false;
                    break;
                case 1:
                    addDiagButton.Enabled = true;
                    removeDiagButton.Enabled = true;
                    copyDiagButton.Enabled = true;
                    moveUpDiagButton.Enabled = false;
                    moveDownDiagButton.Enabled = false;
                    editNameDiagButton.Enabled = true;
                    editShortNameDiagButton.Enabled = true;
                    editCompositionDiagButton.Enabled = true;
                    break;
                default:
                    int sel = diagnosticPeakTableView.GetSelectedRow();
                    addDiagButton.Enabled = true;
                    removeDiagButton.Enabled = true;
                    copyDiagButton.Enabled = true;
                    moveUpDiagButton.Enabled = sel > 0;
                    moveDownDiagButton.Enabled = sel < n - 1;
                    editNameDiagButton.Enabled = true;
                    editShortNameDiagButton.Enabled = true;
                    editCompositionDiagButton.Enabled = true;
                    break;
            }
        }

        /// <summary>
        /// Same rules as AdjustButtonEnablingDiag, applied to the neutral loss view and its
        /// buttons; for example, with two rows and the first selected (sel = 0), up is off and down
        /// is on.
        /// </summary>
        public void AdjustButtonEnablingLoss()
        {
            var t = (DataTable2)neutralLossTableView.TableModel;
            if (t == null)
            {
                addLossButton.Enabled = false;
                removeLossButton.Enabled = false;
                copyLossButton.Enabled = false;
                moveUpLossButton.Enabled = false;
                moveDownLossButton.Enabled = false;
                editNameLossButton.Enabled = false;
                editShortNameLossButton.Enabled = false;
                editCompositionLossButton.Enabled = false;
                return;
            }
            long n = t.RowCount;
            switch (n)
            {
                case 0:
                    addLossButton.Enabled = true;
                    removeLossButton.Enabled = false;
                    copyLossButton.Enabled = false;
                    moveUpLossButton.Enabled = false;
                    moveDownLossButton.Enabled = false;
                    editNameLossButton.Enabled = false;
                    editShortNameLossButton.Enabled = false;
                    editCompositionLossButton.Enabled = false;
                    break;
                case 1:
                    addLossButton.Enabled = true;
                    removeLossButton.Enabled = true;
                    copyLossButton.Enabled = true;
                    moveUpLossButton.Enabled = false;
                    moveDownLossButton.Enabled = false;
                    editNameLossButton.Enabled = true;
                    editShortNameLossButton.Enabled = true;
                    editCompositionLossButton.Enabled = true;
                    break;
                default:
                    int sel = neutralLossTableView.GetSelectedRow();
                    addLossButton.Enabled = true;
                    removeLossButton.Enabled = true;
                    copyLossButton.Enabled = true;
                    moveUpLossButton.Enabled = sel > 0;
                    moveDownLossButton.Enabled = sel < n - 1;
                    editNameLossButton.Enabled = true;
                    editShortNameLossButton.Enabled = true;
                    editCompositionLossButton.Enabled = true;
                    break;
            }
        }

        /// <summary>
        /// Returns the site text of the selected row in the site view, or null when there is no
        /// table or no selection (a negative row index).
        /// </summary>
        private string GetSelectedAa()
        {
            if (aaTable == null)
            {
                return null;
            }
            int row = aminoAcidsTableView.GetSelectedRow();
            if (row < 0)
            {
                return null;
            }
            return (string) aaTable.GetEntry(row, "AA");
        }

        /// <summary>
        /// Returns the loss table of the selected site, or null when no site is selected or the
        /// site has no table. Every loss button handler starts here and does nothing on null.
        /// </summary>
        private DataTable2 GetNeutralLossTable()
        {
            string aa = GetSelectedAa();
            if (aa == null)
            {
                return null;
            }
            return neutralLossTables.ContainsKey(aa) ? neutralLossTables[aa] : null;
        }

        /// <summary>
        /// Diagnostic peak counterpart of GetNeutralLossTable, used the same way by every peak
        /// button handler.
        /// </summary>
        private DataTable2 GetDiagnosticPeakTable()
        {
            string aa = GetSelectedAa();
            if (aa == null)
            {
                return null;
            }
            return diagnosticPeakTables.ContainsKey(aa) ? diagnosticPeakTables[aa] : null;
        }

        /// <summary>
        /// Collects the first character of each site text. Site texts come from single-character
        /// choices, so this yields the set of letters already taken.
        /// </summary>
        private HashSet<char> GetAminoAcidsInUse()
        {
            HashSet<char> inUse = new HashSet<char>();
            if (aaTable == null)
            {
                return inUse;
            }
            for (int i = 0; i < aaTable.RowCount; i++)
            {
                var s = (string) aaTable.GetEntry(i, "AA");
                char c = s[0];
                inUse.Add(c);
            }
            return inUse;
        }

        /// <summary>
        /// Text form of all sites. Each site becomes one bracketed block from SiteToString, and the
        /// blocks are joined with commas; for example "[S,NL,a,b,c,DP,d,e,f],[T]" holds site S with
        /// one loss and one peak, and site T with no entries.
        /// </summary>
        public string Value
        {
            get
            {
                // Sites are written in table order, so the order shown in the site view is the
                // order in the string.
                var blocks = new string[aaTable.RowCount];
                for (int i = 0; i < aaTable.RowCount; i++)
                {
                    blocks[i] = SiteToString((string)aaTable.GetEntry(i, "AA"));
                }
                return StringUtils.Concat(",", blocks);
            }
            set
            {
                // Parsing replaces the current content: the site table and both dictionaries are
                // emptied first, so nothing from earlier edits survives.
                aaTable.Clear();
                neutralLossTables.Clear();
                diagnosticPeakTables.Clear();
                // SplitSpecs strips the outer brackets and splits between blocks. Splitting each
                // block on commas then gives the site text at index 0 and four-field groups after
                // it; "S,NL,a,b,c,DP,d,e,f" yields 9 entries.
                IEnumerable<string> specs = SplitSpecs(value);
                foreach (string spec in specs)
                {
                    string[] entries = spec.Split(',');
                    DataRow2 row = aaTable.NewRow();
                    string aa = entries[0];
                    row["AA"] = aa;
                    aaTable.AddRow(row);
                    // Both tables are created for every site, even one with no entries, because
                    // the selection handler and SiteToString look them up without checking. A site
                    // text that appears twice makes Add throw here.
                    diagnosticPeakTables.Add(aa, CreateDiagnosticPeakTable());
                    neutralLossTables.Add(aa, CreateNeutralLossTable());
                    // A block holding only the site text, such as "T", leaves the site with two
                    // empty tables.
                    if (entries.Length <= 1)
                    {
                        continue;
                    }
                    // With the 9 entries above, GetBlocks gives [NL,a,b,c] and [DP,d,e,f]. The tag
                    // picks the target table, and the other three fields are name, short name and
                    // composition.
                    IEnumerable<string[]> blocks = GetBlocks(entries);
                    foreach (string[] block in blocks)
                    {
                        switch (block[0])
                        {
                            case "NL":
                                AddNeutralLoss(aa, block[1], block[2], block[3]);
                                break;
                            case "DP":
                                AddDiagnosticPeak(aa, block[1], block[2], block[3]);
                                break;
                            default:
                                // Any tag other than NL or DP aborts parsing with an exception,
                                // leaving the site tables and dictionaries built only up to that
                                // point.
                                throw new Exception("Never get here");
                        }
                    }
                }
                // Selecting the first site goes through the site view's selection handler, which
                // attaches that site's tables to the lower views. The two checks below read the
                // views' current models.
                if (aaTable.RowCount > 0)
                {
                    aminoAcidsTableView.SetSelectedRow(0);
                }
                if (diagnosticPeakTableView.RowCount > 0)
                {
                    diagnosticPeakTableView.SetSelectedRow(0);
                }
                if (neutralLossTableView.RowCount > 0)
                {
                    neutralLossTableView.SetSelectedRow(0);
                }
            }
        }

        /// <summary>
        /// Writes one site as "[" + site text, then every loss as ",NL,name,short
        /// name,composition", then every peak as ",DP,...", then "]". Losses always come before
        /// peaks, and the setter dispatches on the tag, so the split into the two tables is kept.
        /// Masses are not written; they are recomputed from composition when read back.
        /// </summary>
        private string SiteToString(string aa)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[" + aa);
            DataTable2 nl = neutralLossTables[aa];
            for (int i = 0; i < nl.RowCount; i++)
            {
                DataRow2 row = nl.GetRow(i);
                sb.Append(",NL," + row["Name"] + "," + row["Short name"] + "," + row["Composition"]);
            }
            DataTable2 dp = diagnosticPeakTables[aa];
            for (int i = 0; i < dp.RowCount; i++)
            {
                DataRow2 row = dp.GetRow(i);
                sb.Append(",DP," + row["Name"] + "," + row["Short name"] + "," + row["Composition"]);
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Text fields are written between commas, so a field holding a comma cannot be read back.
        /// </summary>
        private static bool IsStorableField(string s)
        {
            // Null counts as storable. The name and short-name edit handlers drop a rejected value
            // without a message and keep the old text.
            return s == null || s.IndexOf(',') < 0;
        }

        /// <summary>
        /// Appends a peak to the site's table. The neutral mass comes from the composition string,
        /// and "M + H+" adds one proton mass to it. The site must already have a table, or the
        /// dictionary lookup throws.
        /// </summary>
        private void AddDiagnosticPeak(string aa, string name, string shortName, string composition)
        {
            DataTable2 t = diagnosticPeakTables[aa];
            DataRow2 row = t.NewRow();
            row["Name"] = name;
            row["Short name"] = shortName;
            row["Composition"] = composition;
            double m = ChemElements.GetMassFromComposition(composition);
            row["Neutral mass"] = m;
            row["M + H+"] = m + Molecule.massProton;
            t.AddRow(row);
        }

        /// <summary>
        /// Appends a loss to the site's table, with its mass computed from the composition string.
        /// As with peaks, the site must already be a key in neutralLossTables.
        /// </summary>
        private void AddNeutralLoss(string aa, string name, string shortName, 
            string composition)
        {
            DataTable2 t = neutralLossTables[aa];
            DataRow2 row = t.NewRow();
            row["Name"] = name;
            row["Short name"] = shortName;
            row["Composition"] = composition;
            row["Mass"] = ChemElements.GetMassFromComposition(composition);
            t.AddRow(row);
        }

        /// <summary>
        /// Groups the entries after the first into slices of four, taken from positions 1 + 4i up
        /// to 5 + 4i. The count uses integer division, so leftover entries that cannot fill a group
        /// are dropped: 7 entries give (7 - 1) / 4 = 1 group, from positions 1 to 4.
        /// </summary>
        internal static IEnumerable<string[]> GetBlocks(IList<string> q)
        {
            int count = (q.Count - 1) / 4;
            var result = new string[count][];
            for (int i = 0; i < count; i++)
            {
                result[i] = ArrayUtils.SubArray(q, 1 + 4 * i, 5 + 4 * i);
            }
            return result;
        }

        /// <summary>
        /// Splits the full Value string into per-site texts without their brackets. An empty string
        /// gives no sites. A string with one block only has its first and last characters cut, so
        /// "[T]" gives "T".
        /// </summary>
        public static string[] SplitSpecs(string s)
        {
            if (s.Length == 0) 
            {
                return new string[] {};
            }
            if (!s.Contains("],["))
            {
                // This branch assumes the string starts with '[' and ends with ']'; a string of
                // length 1 makes Substring throw because the length would be -1.
                return new string[]{s.Substring(1, s.Length - 2)};
            }
            // With several blocks the outer brackets are cut first, so splitting on "],[" leaves
            // clean texts: "[S,NL,a,b,c],[T]" becomes "S,NL,a,b,c],[T" and then "S,NL,a,b,c" and
            // "T".
            s = s.Substring(1, s.Length - 2);
            return s.Split(new string[] {"],["}, 
                StringSplitOptions.None);
        }

        /// <summary>
        /// Returns the entries of aas that no site uses yet, in aas order, so the add dialog offers
        /// only unused letters and a site text cannot be added twice from it.
        /// </summary>
        private char[] GetRemainingAminoAcids()
        {
            var inUse = GetAminoAcidsInUse();
            var remaining = new List<char>();
            foreach (char c in aas)
            {
                if (!inUse.Contains(c))
                {
                    remaining.Add(c);
                }
            }
            return remaining.ToArray();
        }

        /// <summary>
        /// Column layout for a site's peak table: three text columns, then neutral mass and the
        /// mass plus one proton. The numbers are column widths passed to AddColumn.
        /// </summary>
        private static DataTable2 CreateDiagnosticPeakTable()
        {
            var t = new DataTable2("Neutral losses");
            t.AddColumn("Name", 79, ColumnType.String);
            t.AddColumn("Short name", 79, ColumnType.String);
            t.AddColumn("Composition", 80, ColumnType.String);
            t.AddColumn("Neutral mass", 79, ColumnType.Double);
            t.AddColumn("M + H+", 79, ColumnType.Double);
            return t;
        }

        /// <summary>
        /// Column layout for a site's loss table: the same three text columns as the peak table and
        /// a single "Mass" column.
        /// </summary>
        private static DataTable2 CreateNeutralLossTable()
        {
            var t = new DataTable2("Neutral losses");
            t.AddColumn("Name", 79, ColumnType.String);
            t.AddColumn("Short name", 79, ColumnType.String);
            t.AddColumn("Composition", 80, ColumnType.String);
            t.AddColumn("Mass", 79, ColumnType.Double);
            return t;
        }

        /// <summary>
        /// The site table has a single text column "AA" holding the site text.
        /// </summary>
        private static DataTable2 CreateAminoAcidsTable()
        {
            var t = new DataTable2("AAs");
            t.AddColumn("AA", 36, ColumnType.String);
            return t;
        }

        #region AA table

        /// <summary>
        /// Offers the unused letters in a single-choice dialog placed just below the add button,
        /// with its right edge near the button's right edge. On OK the choice becomes a new site
        /// with two empty tables. Add is disabled once every entry of aas is in use, because
        /// nothing would be left to offer.
        /// </summary>
        private void AddAaButton_OnClick(object sender, EventArgs e)
        {
            char[] remaining = GetRemainingAminoAcids();
            string[] items = ArrayUtils.ToStrings(remaining);
            var aaQueryForm = new SingleChoiceQueryForm(items) {Label = "Amino acid"};
            Point pos = addAaButton.PointToScreen(new Point(0, 0));
            aaQueryForm.Top = pos.Y + 24;
            aaQueryForm.Left = pos.X - aaQueryForm.Width + 24;
            if (aaQueryForm.ShowDialog() == DialogResult.OK)
            {
                DataRow2 row = aaTable.NewRow();
                string aa = aaQueryForm.SelectedText;
                row["AA"] = aa;
                aaTable.AddRow(row);
                if (aaTable.RowCount >= aas.Length)
                {
                    addAaButton.Enabled = false;
                }
                diagnosticPeakTables.Add(aa, CreateDiagnosticPeakTable());
                neutralLossTables.Add(aa, CreateNeutralLossTable());
                removeAaButton.Enabled = true;
                // The first site is selected, not the new one. The enabling methods are then
                // called directly, because the selection may not change and the handler would then
                // not run.
                aminoAcidsTableView.SetSelectedRow(0);
                aminoAcidsTableView.Invalidate(true);
                AdjustButtonEnablingDiag();
                AdjustButtonEnablingLoss();
            }
            aminoAcidsTableView.Invalidate(true);
        }

        /// <summary>
        /// Removes the selected site together with both of its tables. Add is enabled again, since
        /// at least one letter is free.
        /// </summary>
        private void RemoveAaButton_OnClick(object sender, EventArgs e)
        {
            int sel = aminoAcidsTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            var aa = (string) aaTable.GetRow(sel)["AA"];
            aaTable.RemoveRow(sel);
            diagnosticPeakTables.Remove(aa);
            neutralLossTables.Remove(aa);
            addAaButton.Enabled = true;
            if (aaTable.RowCount == 0)
            {
                removeAaButton.Enabled = false;
            }
            // When the last site goes, the lower views lose their models, so the enabling methods
            // below take their all-disabled branch instead of acting on tables that no longer
            // belong to any site.
            if (aaTable.RowCount == 0)
            {
                diagnosticPeakTableView.TableModel = null;
                neutralLossTableView.TableModel = null;
                diagnosticPeakTableView.Invalidate(true);
                neutralLossTableView.Invalidate(true);
            }
            // Otherwise the first remaining site is selected, so the lower views show tables that
            // still exist.
            if (aaTable.RowCount > 0)
            {
                aminoAcidsTableView.SetSelectedRow(0);
            }
            aminoAcidsTableView.Invalidate(true);
            AdjustButtonEnablingDiag();
            AdjustButtonEnablingLoss();
            aminoAcidsTableView.Invalidate(true);
        }

        #endregion

        #region Neutral loss table

        /// <summary>
        /// Appends a placeholder loss with an empty composition and mass 0, selects it and
        /// refreshes the buttons so the new row can be edited at once.
        /// </summary>
        private void AddRowLossButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 nl = GetNeutralLossTable();
            if (nl == null)
            {
                return;
            }
            DataRow2 row = nl.NewRow();
            row["Name"] = "New entry";
            row["Short name"] = "X";
            row["Composition"] = "";
            row["Mass"] = 0;
            nl.AddRow(row);
            neutralLossTableView.SetSelectedRow((int)(nl.RowCount - 1));
            AdjustButtonEnablingLoss();
            neutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Duplicates the selected loss at the end of the table. "_Copy" is added to the name so
        /// the two rows can be told apart. The stored mass is copied, not recomputed, which matches
        /// as long as it was last set from the same composition.
        /// </summary>
        private void CopyRowLossButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 nl = GetNeutralLossTable();
            if (nl == null)
            {
                return;
            }
            int sel = neutralLossTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            DataRow2 oldRow = nl.GetRow(sel);
            DataRow2 row = nl.NewRow();
            row["Name"] = oldRow["Name"] + "_Copy";
            row["Short name"] = oldRow["Short name"];
            row["Composition"] = oldRow["Composition"];
            row["Mass"] = oldRow["Mass"];
            nl.AddRow(row);
            neutralLossTableView.SetSelectedRow((int)(nl.RowCount - 1));
            AdjustButtonEnablingLoss();
            neutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Deletes the selected loss and then selects the last remaining row, not the neighbour of
        /// the deleted one; with no rows left the selection is not changed.
        /// </summary>
        private void RemoveRowLossButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 nl = GetNeutralLossTable();
            if (nl == null)
            {
                return;
            }
            int sel = neutralLossTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            nl.RemoveRow(sel);
            if (nl.RowCount > 0)
            {
                neutralLossTableView.SetSelectedRow((int)(nl.RowCount - 1));
            }
            AdjustButtonEnablingLoss();
            neutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Opens a text dialog seeded with the current name. The new value is stored only on OK and
        /// only if it holds no comma, which would split the field when Value is read back.
        /// </summary>
        private void EditNameLossButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 nl = GetNeutralLossTable();
            if (nl == null)
            {
                return;
            }
            int sel = neutralLossTableView.GetSelectedRow();
            if (sel < 0) 
            {
                return;
            }
            var old = (string) nl.GetEntry(sel, "Name");
            var editQueryForm = new StringQueryForm(old);
            Point pos = editNameLossButton.PointToScreen(new Point(0, 0));
            editQueryForm.Top = pos.Y + 24;
            editQueryForm.Left = pos.X - editQueryForm.Width + 23;
            if (editQueryForm.ShowDialog() == DialogResult.OK && IsStorableField(editQueryForm.Value))
            {
                nl.SetEntry(sel, "Name", editQueryForm.Value);
            }
            neutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Same flow as EditNameLossButton_OnClick, for the short name, with the same comma check.
        /// </summary>
        private void EditShortNameLossButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 nl = GetNeutralLossTable();
            if (nl == null)
            {
                return;
            }
            int sel = neutralLossTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            var old = (string)nl.GetEntry(sel, "Short name");
            var editQueryForm = new StringQueryForm(old);
            Point pos = editShortNameLossButton.PointToScreen(new Point(0, 0));
            editQueryForm.Top = pos.Y + 24;
            editQueryForm.Left = pos.X - editQueryForm.Width + 23;
            if (editQueryForm.ShowDialog() == DialogResult.OK && IsStorableField(editQueryForm.Value))
            {
                nl.SetEntry(sel, "Short name", editQueryForm.Value);
            }
            neutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Opens a composition dialog seeded with the current composition. On OK both the
        /// composition and the mass recomputed from it are stored, so the two columns stay
        /// consistent.
        /// </summary>
        private void EditCompositionLossButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 nl = GetNeutralLossTable();
            if (nl == null)
            {
                return;
            }
            int sel = neutralLossTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            var old = (string)nl.GetEntry(sel, "Composition");
            var editQueryForm = new CompositionQueryForm(old);
            Point pos = editCompositionLossButton.PointToScreen(new Point(0, 0));
            editQueryForm.Top = pos.Y + 24;
            editQueryForm.Left = pos.X - editQueryForm.Width + 23;
            if (editQueryForm.ShowDialog() == DialogResult.OK)
            {
                old = editQueryForm.Composition;
                double m = ChemElements.GetMassFromComposition(old);
                nl.SetEntry(sel, "Composition", old);
                nl.SetEntry(sel, "Mass", m);
            }
            neutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Swaps the selected loss with the row below it, directly in the table's Rows list, so the
        /// whole row object moves with all its columns. The last row or no selection returns early.
        /// </summary>
        private void MoveDownRowLossButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 nl = GetNeutralLossTable();
            if (nl == null)
            {
                return;
            }
            int index = neutralLossTableView.GetSelectedRow();
            if (index < 0)
            {
                return;
            }
            if (index >= nl.RowCount - 1)
            {
                return;
            }
            // Swap through a temporary: for index 1, Rows[1] and Rows[2] exchange places, and the
            // selection calls that follow track the moved rows.
            DataRow2 x = nl.Rows[index + 1];
            nl.Rows[index + 1] = nl.Rows[index];
            nl.Rows[index] = x;
            neutralLossTableView.SetSelectedRow(index, true, false);
            neutralLossTableView.SetSelectedRow(index + 1, true, false);
            neutralLossTableView.ScrollToRow(index);
            neutralLossTableView.FireSelectionChange();
            neutralLossTableView.Invalidate(true);
        }

        /// <summary>
        /// Swaps the selected loss with the row above it; a check of index &lt; 1 covers both no
        /// selection (negative) and the first row.
        /// </summary>
        private void MoveUpRowLossButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 nl = GetNeutralLossTable();
            if (nl == null)
            {
                return;
            }
            int index = neutralLossTableView.GetSelectedRow();
            if (index < 1)
            {
                return;
            }
            DataRow2 x = nl.Rows[index - 1];
            nl.Rows[index - 1] = nl.Rows[index];
            nl.Rows[index] = x;
            neutralLossTableView.SetSelectedRow(index - 1, true, false);
            neutralLossTableView.SetSelectedRow(index, true, false);
            neutralLossTableView.ScrollToRow(index - 1);
            neutralLossTableView.FireSelectionChange();
            neutralLossTableView.Invalidate(true);
        }

        #endregion

        #region Diag table

        /// <summary>
        /// Appends a placeholder peak with an empty composition. "M + H+" starts at one proton
        /// mass, the value the composition formula gives for a neutral mass of 0.
        /// </summary>
        private void AddRowDiagButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 dp = GetDiagnosticPeakTable();
            if (dp == null)
            {
                return;
            }
            DataRow2 row = dp.NewRow();
            row["Name"] = "New entry";
            row["Short name"] = "X";
            row["Composition"] = "";
            row["Neutral mass"] = 0;
            row["M + H+"] = Molecule.massProton;
            dp.AddRow(row);
            diagnosticPeakTableView.SetSelectedRow((int)(dp.RowCount - 1));
            diagnosticPeakTableView.Invalidate(true);
            AdjustButtonEnablingDiag();
        }

        /// <summary>
        /// Duplicates the selected peak at the end with "_Copy" added to the name, copying both
        /// stored masses rather than recomputing them.
        /// </summary>
        private void CopyRowDiagButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 dp = GetDiagnosticPeakTable();
            if (dp == null)
            {
                return;
            }
            int sel = diagnosticPeakTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            DataRow2 oldRow = dp.GetRow(sel);
            DataRow2 row = dp.NewRow();
            row["Name"] = oldRow["Name"] + "_Copy";
            row["Short name"] = oldRow["Short name"];
            row["Composition"] = oldRow["Composition"];
            row["Neutral mass"] = oldRow["Neutral mass"];
            row["M + H+"] = oldRow["M + H+"];
            dp.AddRow(row);
            diagnosticPeakTableView.SetSelectedRow((int)(dp.RowCount - 1));
            diagnosticPeakTableView.Invalidate(true);
            AdjustButtonEnablingDiag();
        }

        /// <summary>
        /// Deletes the selected peak and selects the last remaining row, matching the loss table's
        /// remove handler.
        /// </summary>
        private void RemoveRowDiagButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 dp = GetDiagnosticPeakTable();
            if (dp == null)
            {
                return;
            }
            int sel = diagnosticPeakTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            dp.RemoveRow(sel);
            if (dp.RowCount > 0)
            {
                diagnosticPeakTableView.SetSelectedRow((int)(dp.RowCount - 1));
            }
            diagnosticPeakTableView.Invalidate(true);
            AdjustButtonEnablingDiag();
        }

        /// <summary>
        /// Swaps the selected peak with the row above it, directly in the Rows list; index &lt; 1
        /// means no selection or already first.
        /// </summary>
        private void MoveUpRowDiagButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 dp = GetDiagnosticPeakTable();
            if (dp == null)
            {
                return;
            }
            int index = diagnosticPeakTableView.GetSelectedRow();
            if (index < 1)
            {
                return;
            }
            DataRow2 x = dp.Rows[index - 1];
            dp.Rows[index - 1] = dp.Rows[index];
            dp.Rows[index] = x;
            diagnosticPeakTableView.SetSelectedRow(index - 1, true, false);
            diagnosticPeakTableView.SetSelectedRow(index, true, false);
            diagnosticPeakTableView.ScrollToRow(index - 1);
            diagnosticPeakTableView.FireSelectionChange();
            diagnosticPeakTableView.Invalidate(true);
        }

        /// <summary>
        /// Swaps the selected peak with the row below it; no selection or the last row returns
        /// early.
        /// </summary>
        private void MoveDownRowDiagButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 dp = GetDiagnosticPeakTable();
            if (dp == null)
            {
                return;
            }
            int index = diagnosticPeakTableView.GetSelectedRow();
            if (index < 0)
            {
                return;
            }
            if (index >= dp.RowCount - 1)
            {
                return;
            }
            DataRow2 x = dp.Rows[index + 1];
            dp.Rows[index + 1] = dp.Rows[index];
            dp.Rows[index] = x;
            diagnosticPeakTableView.SetSelectedRow(index, true, false);
            diagnosticPeakTableView.SetSelectedRow(index + 1, true, false);
            diagnosticPeakTableView.ScrollToRow(index);
            diagnosticPeakTableView.FireSelectionChange();
            diagnosticPeakTableView.Invalidate(true);
        }

        /// <summary>
        /// Edits the peak name through a text dialog. A value containing a comma is dropped, so the
        /// Value string can still be split back into fields.
        /// </summary>
        private void EditNameDiagButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 dp = GetDiagnosticPeakTable();
            if (dp == null)
            {
                return;
            }
            int sel = diagnosticPeakTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            var old = (string) dp.GetEntry(sel, "Name");
            var editQueryForm = new StringQueryForm(old);
            Point pos = editNameDiagButton.PointToScreen(new Point(0, 0));
            editQueryForm.Top = pos.Y + 24;
            editQueryForm.Left = pos.X - editQueryForm.Width + 23;
            if (editQueryForm.ShowDialog() == DialogResult.OK && IsStorableField(editQueryForm.Value))
            {
                dp.SetEntry(sel, "Name", editQueryForm.Value);
            }
            diagnosticPeakTableView.Invalidate(true);
        }

        /// <summary>
        /// Edits the peak short name, with the same OK and comma rules as the name.
        /// </summary>
        private void EditShortNameDiagButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 dp = GetDiagnosticPeakTable();
            if (dp == null)
            {
                return;
            }
            int sel = diagnosticPeakTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            var old = (string)dp.GetEntry(sel, "Short name");
            var editQueryForm = new StringQueryForm(old);
            Point pos = editShortNameDiagButton.PointToScreen(new Point(0, 0));
            editQueryForm.Top = pos.Y + 24;
            editQueryForm.Left = pos.X - editQueryForm.Width + 23;
            if (editQueryForm.ShowDialog() == DialogResult.OK && IsStorableField(editQueryForm.Value))
            {
                dp.SetEntry(sel, "Short name", editQueryForm.Value);
            }
            diagnosticPeakTableView.Invalidate(true);
        }

        /// <summary>
        /// On OK stores the new composition and recomputes both masses from it: the neutral mass,
        /// and that mass plus one proton for "M + H+".
        /// </summary>
        private void EditCompositionDiagButton_OnClick(object sender, EventArgs e)
        {
            DataTable2 dp = GetDiagnosticPeakTable();
            if (dp == null)
            {
                return;
            }
            int sel = diagnosticPeakTableView.GetSelectedRow();
            if (sel < 0)
            {
                return;
            }
            var old = (string)dp.GetEntry(sel, "Composition");
            var editQueryForm = new CompositionQueryForm(old);
            Point pos = editCompositionDiagButton.PointToScreen(new Point(0, 0));
            editQueryForm.Top = pos.Y + 24;
            editQueryForm.Left = pos.X - editQueryForm.Width + 23;
            if (editQueryForm.ShowDialog() == DialogResult.OK)
            {
                old = editQueryForm.Composition;
                double m = ChemElements.GetMassFromComposition(old);
                dp.SetEntry(sel, "Composition", old);
                dp.SetEntry(sel, "Neutral mass", m);
                dp.SetEntry(sel, "M + H+", m + Molecule.massProton);
            }
            diagnosticPeakTableView.Invalidate(true);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Container that owns toolTip1; disposing it releases the tooltip with the control.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Releases the owned components only on an explicit dispose, then lets the base class
        /// release the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: a 60-pixel left column with the +/- strip above the site view, and a
        /// right column stacking the loss header strip, loss view, peak header strip and peak view,
        /// with the two views sharing the height equally. Only the layout and tooltips are set
        /// here; all event wiring is in the constructor, which calls this first.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.aminoAcidsTableView = new BaseLib.Forms.Table.TableView();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.addAaButton = new System.Windows.Forms.Button();
            this.removeAaButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel4 = new System.Windows.Forms.TableLayoutPanel();
            this.neutralLossTableView = new BaseLib.Forms.Table.TableView();
            this.diagnosticPeakTableView = new BaseLib.Forms.Table.TableView();
            this.tableLayoutPanel5 = new System.Windows.Forms.TableLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.addLossButton = new System.Windows.Forms.Button();
            this.removeLossButton = new System.Windows.Forms.Button();
            this.copyLossButton = new System.Windows.Forms.Button();
            this.moveUpLossButton = new System.Windows.Forms.Button();
            this.moveDownLossButton = new System.Windows.Forms.Button();
            this.editNameLossButton = new System.Windows.Forms.Button();
            this.editShortNameLossButton = new System.Windows.Forms.Button();
            this.editCompositionLossButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel6 = new System.Windows.Forms.TableLayoutPanel();
            this.label2 = new System.Windows.Forms.Label();
            this.addDiagButton = new System.Windows.Forms.Button();
            this.removeDiagButton = new System.Windows.Forms.Button();
            this.copyDiagButton = new System.Windows.Forms.Button();
            this.moveUpDiagButton = new System.Windows.Forms.Button();
            this.moveDownDiagButton = new System.Windows.Forms.Button();
            this.editNameDiagButton = new System.Windows.Forms.Button();
            this.editShortNameDiagButton = new System.Windows.Forms.Button();
            this.editCompositionDiagButton = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.tableLayoutPanel4.SuspendLayout();
            this.tableLayoutPanel5.SuspendLayout();
            this.tableLayoutPanel6.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel4, 1, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(360, 300);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.aminoAcidsTableView, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.tableLayoutPanel3, 0, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(60, 300);
            this.tableLayoutPanel2.TabIndex = 0;
            // 
            // aminoAcidsTableView
            // 
            this.aminoAcidsTableView.ColumnHeaderHeight = 26;
            this.aminoAcidsTableView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.aminoAcidsTableView.HasSelectionAgent = false;
            this.aminoAcidsTableView.Location = new System.Drawing.Point(0, 22);
            this.aminoAcidsTableView.Margin = new System.Windows.Forms.Padding(0);
            this.aminoAcidsTableView.MultiSelect = false;
            this.aminoAcidsTableView.Name = "aminoAcidsTableView";
            this.aminoAcidsTableView.RowHeaderWidth = 0;
            this.aminoAcidsTableView.Size = new System.Drawing.Size(60, 278);
            this.aminoAcidsTableView.Sortable = false;
            this.aminoAcidsTableView.TabIndex = 4;
            this.aminoAcidsTableView.TableModel = null;
            this.aminoAcidsTableView.VisibleX = 0;
            this.aminoAcidsTableView.VisibleY = 0;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 3;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Controls.Add(this.addAaButton, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.removeAaButton, 1, 0);
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel3.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Size = new System.Drawing.Size(60, 22);
            this.tableLayoutPanel3.TabIndex = 0;
            // 
            // addAaButton
            // 
            this.addAaButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.addAaButton.Location = new System.Drawing.Point(0, 0);
            this.addAaButton.Margin = new System.Windows.Forms.Padding(0);
            this.addAaButton.Name = "addAaButton";
            this.addAaButton.Size = new System.Drawing.Size(22, 22);
            this.addAaButton.TabIndex = 0;
            this.addAaButton.Text = "+";
            this.toolTip1.SetToolTip(this.addAaButton, "Add amino acid");
            this.addAaButton.UseVisualStyleBackColor = true;
            // 
            // removeAaButton
            // 
            this.removeAaButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.removeAaButton.Location = new System.Drawing.Point(22, 0);
            this.removeAaButton.Margin = new System.Windows.Forms.Padding(0);
            this.removeAaButton.Name = "removeAaButton";
            this.removeAaButton.Size = new System.Drawing.Size(22, 22);
            this.removeAaButton.TabIndex = 1;
            this.removeAaButton.Text = "-";
            this.toolTip1.SetToolTip(this.removeAaButton, "Remove amino acid");
            this.removeAaButton.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel4
            // 
            this.tableLayoutPanel4.ColumnCount = 1;
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel4.Controls.Add(this.neutralLossTableView, 0, 1);
            this.tableLayoutPanel4.Controls.Add(this.diagnosticPeakTableView, 0, 3);
            this.tableLayoutPanel4.Controls.Add(this.tableLayoutPanel5, 0, 0);
            this.tableLayoutPanel4.Controls.Add(this.tableLayoutPanel6, 0, 2);
            this.tableLayoutPanel4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel4.Location = new System.Drawing.Point(60, 0);
            this.tableLayoutPanel4.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel4.Name = "tableLayoutPanel4";
            this.tableLayoutPanel4.RowCount = 4;
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel4.Size = new System.Drawing.Size(300, 300);
            this.tableLayoutPanel4.TabIndex = 1;
            // 
            // neutralLossTableView
            // 
            this.neutralLossTableView.ColumnHeaderHeight = 26;
            this.neutralLossTableView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.neutralLossTableView.HasSelectionAgent = false;
            this.neutralLossTableView.Location = new System.Drawing.Point(0, 22);
            this.neutralLossTableView.Margin = new System.Windows.Forms.Padding(0);
            this.neutralLossTableView.MultiSelect = false;
            this.neutralLossTableView.Name = "neutralLossTableView";
            this.neutralLossTableView.RowHeaderWidth = 0;
            this.neutralLossTableView.Size = new System.Drawing.Size(300, 128);
            this.neutralLossTableView.Sortable = false;
            this.neutralLossTableView.TabIndex = 6;
            this.neutralLossTableView.TableModel = null;
            this.neutralLossTableView.VisibleX = 0;
            this.neutralLossTableView.VisibleY = 0;
            // 
            // diagnosticPeakTableView
            // 
            this.diagnosticPeakTableView.ColumnHeaderHeight = 26;
            this.diagnosticPeakTableView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.diagnosticPeakTableView.HasSelectionAgent = false;
            this.diagnosticPeakTableView.Location = new System.Drawing.Point(0, 172);
            this.diagnosticPeakTableView.Margin = new System.Windows.Forms.Padding(0);
            this.diagnosticPeakTableView.MultiSelect = false;
            this.diagnosticPeakTableView.Name = "diagnosticPeakTableView";
            this.diagnosticPeakTableView.RowHeaderWidth = 0;
            this.diagnosticPeakTableView.Size = new System.Drawing.Size(300, 128);
            this.diagnosticPeakTableView.Sortable = false;
            this.diagnosticPeakTableView.TabIndex = 6;
            this.diagnosticPeakTableView.TableModel = null;
            this.diagnosticPeakTableView.VisibleX = 0;
            this.diagnosticPeakTableView.VisibleY = 0;
            // 
            // tableLayoutPanel5
            // 
            this.tableLayoutPanel5.ColumnCount = 10;
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel5.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel5.Controls.Add(this.addLossButton, 1, 0);
            this.tableLayoutPanel5.Controls.Add(this.removeLossButton, 2, 0);
            this.tableLayoutPanel5.Controls.Add(this.copyLossButton, 3, 0);
            this.tableLayoutPanel5.Controls.Add(this.moveUpLossButton, 4, 0);
            this.tableLayoutPanel5.Controls.Add(this.moveDownLossButton, 5, 0);
            this.tableLayoutPanel5.Controls.Add(this.editNameLossButton, 6, 0);
            this.tableLayoutPanel5.Controls.Add(this.editShortNameLossButton, 7, 0);
            this.tableLayoutPanel5.Controls.Add(this.editCompositionLossButton, 8, 0);
            this.tableLayoutPanel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel5.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel5.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel5.Name = "tableLayoutPanel5";
            this.tableLayoutPanel5.RowCount = 1;
            this.tableLayoutPanel5.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel5.Size = new System.Drawing.Size(300, 22);
            this.tableLayoutPanel5.TabIndex = 7;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Location = new System.Drawing.Point(3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(73, 22);
            this.label1.TabIndex = 0;
            this.label1.Text = "Neutral losses";
            // 
            // addLossButton
            // 
            this.addLossButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.addLossButton.Location = new System.Drawing.Point(79, 0);
            this.addLossButton.Margin = new System.Windows.Forms.Padding(0);
            this.addLossButton.Name = "addLossButton";
            this.addLossButton.Size = new System.Drawing.Size(22, 22);
            this.addLossButton.TabIndex = 1;
            this.addLossButton.Text = "+";
            this.toolTip1.SetToolTip(this.addLossButton, "Add");
            this.addLossButton.UseVisualStyleBackColor = true;
            // 
            // removeLossButton
            // 
            this.removeLossButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.removeLossButton.Location = new System.Drawing.Point(101, 0);
            this.removeLossButton.Margin = new System.Windows.Forms.Padding(0);
            this.removeLossButton.Name = "removeLossButton";
            this.removeLossButton.Size = new System.Drawing.Size(22, 22);
            this.removeLossButton.TabIndex = 2;
            this.removeLossButton.Text = "-";
            this.toolTip1.SetToolTip(this.removeLossButton, "Remove");
            this.removeLossButton.UseVisualStyleBackColor = true;
            // 
            // copyLossButton
            // 
            this.copyLossButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.copyLossButton.Location = new System.Drawing.Point(123, 0);
            this.copyLossButton.Margin = new System.Windows.Forms.Padding(0);
            this.copyLossButton.Name = "copyLossButton";
            this.copyLossButton.Size = new System.Drawing.Size(22, 22);
            this.copyLossButton.TabIndex = 3;
            this.copyLossButton.Text = "Cp";
            this.toolTip1.SetToolTip(this.copyLossButton, "Copy");
            this.copyLossButton.UseVisualStyleBackColor = true;
            // 
            // moveUpLossButton
            // 
            this.moveUpLossButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.moveUpLossButton.Location = new System.Drawing.Point(145, 0);
            this.moveUpLossButton.Margin = new System.Windows.Forms.Padding(0);
            this.moveUpLossButton.Name = "moveUpLossButton";
            this.moveUpLossButton.Size = new System.Drawing.Size(22, 22);
            this.moveUpLossButton.TabIndex = 4;
            this.moveUpLossButton.Text = "↑";
            this.toolTip1.SetToolTip(this.moveUpLossButton, "Move up");
            this.moveUpLossButton.UseVisualStyleBackColor = true;
            // 
            // moveDownLossButton
            // 
            this.moveDownLossButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.moveDownLossButton.Location = new System.Drawing.Point(167, 0);
            this.moveDownLossButton.Margin = new System.Windows.Forms.Padding(0);
            this.moveDownLossButton.Name = "moveDownLossButton";
            this.moveDownLossButton.Size = new System.Drawing.Size(22, 22);
            this.moveDownLossButton.TabIndex = 5;
            this.moveDownLossButton.Text = "↓";
            this.toolTip1.SetToolTip(this.moveDownLossButton, "Move down");
            this.moveDownLossButton.UseVisualStyleBackColor = true;
            // 
            // editNameLossButton
            // 
            this.editNameLossButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editNameLossButton.Location = new System.Drawing.Point(189, 0);
            this.editNameLossButton.Margin = new System.Windows.Forms.Padding(0);
            this.editNameLossButton.Name = "editNameLossButton";
            this.editNameLossButton.Size = new System.Drawing.Size(22, 22);
            this.editNameLossButton.TabIndex = 6;
            this.editNameLossButton.Text = "N";
            this.toolTip1.SetToolTip(this.editNameLossButton, "Edit name");
            this.editNameLossButton.UseVisualStyleBackColor = true;
            // 
            // editShortNameLossButton
            // 
            this.editShortNameLossButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editShortNameLossButton.Location = new System.Drawing.Point(211, 0);
            this.editShortNameLossButton.Margin = new System.Windows.Forms.Padding(0);
            this.editShortNameLossButton.Name = "editShortNameLossButton";
            this.editShortNameLossButton.Size = new System.Drawing.Size(22, 22);
            this.editShortNameLossButton.TabIndex = 7;
            this.editShortNameLossButton.Text = "S";
            this.toolTip1.SetToolTip(this.editShortNameLossButton, "Edit short name");
            this.editShortNameLossButton.UseVisualStyleBackColor = true;
            // 
            // editCompositionLossButton
            // 
            this.editCompositionLossButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editCompositionLossButton.Location = new System.Drawing.Point(233, 0);
            this.editCompositionLossButton.Margin = new System.Windows.Forms.Padding(0);
            this.editCompositionLossButton.Name = "editCompositionLossButton";
            this.editCompositionLossButton.Size = new System.Drawing.Size(22, 22);
            this.editCompositionLossButton.TabIndex = 8;
            this.editCompositionLossButton.Text = "Edit composition";
            this.toolTip1.SetToolTip(this.editCompositionLossButton, "S");
            this.editCompositionLossButton.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel6
            // 
            this.tableLayoutPanel6.ColumnCount = 10;
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel6.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel6.Controls.Add(this.label2, 0, 0);
            this.tableLayoutPanel6.Controls.Add(this.addDiagButton, 1, 0);
            this.tableLayoutPanel6.Controls.Add(this.removeDiagButton, 2, 0);
            this.tableLayoutPanel6.Controls.Add(this.copyDiagButton, 3, 0);
            this.tableLayoutPanel6.Controls.Add(this.moveUpDiagButton, 4, 0);
            this.tableLayoutPanel6.Controls.Add(this.moveDownDiagButton, 5, 0);
            this.tableLayoutPanel6.Controls.Add(this.editNameDiagButton, 6, 0);
            this.tableLayoutPanel6.Controls.Add(this.editShortNameDiagButton, 7, 0);
            this.tableLayoutPanel6.Controls.Add(this.editCompositionDiagButton, 8, 0);
            this.tableLayoutPanel6.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel6.Location = new System.Drawing.Point(0, 150);
            this.tableLayoutPanel6.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel6.Name = "tableLayoutPanel6";
            this.tableLayoutPanel6.RowCount = 1;
            this.tableLayoutPanel6.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel6.Size = new System.Drawing.Size(300, 22);
            this.tableLayoutPanel6.TabIndex = 8;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label2.Location = new System.Drawing.Point(3, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(89, 22);
            this.label2.TabIndex = 0;
            this.label2.Text = "Diagnostic peaks";
            // 
            // addDiagButton
            // 
            this.addDiagButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.addDiagButton.Location = new System.Drawing.Point(95, 0);
            this.addDiagButton.Margin = new System.Windows.Forms.Padding(0);
            this.addDiagButton.Name = "addDiagButton";
            this.addDiagButton.Size = new System.Drawing.Size(22, 22);
            this.addDiagButton.TabIndex = 1;
            this.addDiagButton.Text = "+";
            this.toolTip1.SetToolTip(this.addDiagButton, "Add");
            this.addDiagButton.UseVisualStyleBackColor = true;
            // 
            // removeDiagButton
            // 
            this.removeDiagButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.removeDiagButton.Location = new System.Drawing.Point(117, 0);
            this.removeDiagButton.Margin = new System.Windows.Forms.Padding(0);
            this.removeDiagButton.Name = "removeDiagButton";
            this.removeDiagButton.Size = new System.Drawing.Size(22, 22);
            this.removeDiagButton.TabIndex = 2;
            this.removeDiagButton.Text = "-";
            this.toolTip1.SetToolTip(this.removeDiagButton, "Remove");
            this.removeDiagButton.UseVisualStyleBackColor = true;
            // 
            // copyDiagButton
            // 
            this.copyDiagButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.copyDiagButton.Location = new System.Drawing.Point(139, 0);
            this.copyDiagButton.Margin = new System.Windows.Forms.Padding(0);
            this.copyDiagButton.Name = "copyDiagButton";
            this.copyDiagButton.Size = new System.Drawing.Size(22, 22);
            this.copyDiagButton.TabIndex = 3;
            this.copyDiagButton.Text = "Cp";
            this.toolTip1.SetToolTip(this.copyDiagButton, "Copy");
            this.copyDiagButton.UseVisualStyleBackColor = true;
            // 
            // moveUpDiagButton
            // 
            this.moveUpDiagButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.moveUpDiagButton.Location = new System.Drawing.Point(161, 0);
            this.moveUpDiagButton.Margin = new System.Windows.Forms.Padding(0);
            this.moveUpDiagButton.Name = "moveUpDiagButton";
            this.moveUpDiagButton.Size = new System.Drawing.Size(22, 22);
            this.moveUpDiagButton.TabIndex = 4;
            this.moveUpDiagButton.Text = "↑";
            this.toolTip1.SetToolTip(this.moveUpDiagButton, "Move up");
            this.moveUpDiagButton.UseVisualStyleBackColor = true;
            // 
            // moveDownDiagButton
            // 
            this.moveDownDiagButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.moveDownDiagButton.Location = new System.Drawing.Point(183, 0);
            this.moveDownDiagButton.Margin = new System.Windows.Forms.Padding(0);
            this.moveDownDiagButton.Name = "moveDownDiagButton";
            this.moveDownDiagButton.Size = new System.Drawing.Size(22, 22);
            this.moveDownDiagButton.TabIndex = 5;
            this.moveDownDiagButton.Text = "↓";
            this.toolTip1.SetToolTip(this.moveDownDiagButton, "Move down");
            this.moveDownDiagButton.UseVisualStyleBackColor = true;
            // 
            // editNameDiagButton
            // 
            this.editNameDiagButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editNameDiagButton.Location = new System.Drawing.Point(205, 0);
            this.editNameDiagButton.Margin = new System.Windows.Forms.Padding(0);
            this.editNameDiagButton.Name = "editNameDiagButton";
            this.editNameDiagButton.Size = new System.Drawing.Size(22, 22);
            this.editNameDiagButton.TabIndex = 6;
            this.editNameDiagButton.Text = "N";
            this.toolTip1.SetToolTip(this.editNameDiagButton, "Edit name");
            this.editNameDiagButton.UseVisualStyleBackColor = true;
            // 
            // editShortNameDiagButton
            // 
            this.editShortNameDiagButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editShortNameDiagButton.Location = new System.Drawing.Point(227, 0);
            this.editShortNameDiagButton.Margin = new System.Windows.Forms.Padding(0);
            this.editShortNameDiagButton.Name = "editShortNameDiagButton";
            this.editShortNameDiagButton.Size = new System.Drawing.Size(22, 22);
            this.editShortNameDiagButton.TabIndex = 7;
            this.editShortNameDiagButton.Text = "S";
            this.toolTip1.SetToolTip(this.editShortNameDiagButton, "Edit short name");
            this.editShortNameDiagButton.UseVisualStyleBackColor = true;
            // 
            // editCompositionDiagButton
            // 
            this.editCompositionDiagButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.editCompositionDiagButton.Location = new System.Drawing.Point(249, 0);
            this.editCompositionDiagButton.Margin = new System.Windows.Forms.Padding(0);
            this.editCompositionDiagButton.Name = "editCompositionDiagButton";
            this.editCompositionDiagButton.Size = new System.Drawing.Size(22, 22);
            this.editCompositionDiagButton.TabIndex = 8;
            this.editCompositionDiagButton.Text = "Edit composition";
            this.editCompositionDiagButton.UseVisualStyleBackColor = true;
            // 
            // SpecificityControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "SpecificityControl";
            this.Size = new System.Drawing.Size(360, 300);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.tableLayoutPanel4.ResumeLayout(false);
            this.tableLayoutPanel5.ResumeLayout(false);
            this.tableLayoutPanel5.PerformLayout();
            this.tableLayoutPanel6.ResumeLayout(false);
            this.tableLayoutPanel6.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Outer grid splitting the control into the site column and the loss and peak column.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.Windows.Forms.Button addAaButton;
        private System.Windows.Forms.Button removeAaButton;
        /// <summary>
        /// View whose selection decides which site's tables the two lower views show.
        /// </summary>
        private BaseLib.Forms.Table.TableView aminoAcidsTableView;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel4;
        /// <summary>
        /// Shows the loss table of the selected site, or nothing when no site exists; its model is
        /// swapped, not refilled.
        /// </summary>
        private BaseLib.Forms.Table.TableView neutralLossTableView;
        /// <summary>
        /// Shows the peak table of the selected site, swapped in the same way as the loss view.
        /// </summary>
        private BaseLib.Forms.Table.TableView diagnosticPeakTableView;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel5;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel6;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button addLossButton;
        private System.Windows.Forms.Button removeLossButton;
        private System.Windows.Forms.Button copyLossButton;
        private System.Windows.Forms.Button moveUpLossButton;
        private System.Windows.Forms.Button moveDownLossButton;
        private System.Windows.Forms.Button editNameLossButton;
        private System.Windows.Forms.Button editShortNameLossButton;
        private System.Windows.Forms.Button editCompositionLossButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button addDiagButton;
        private System.Windows.Forms.Button removeDiagButton;
        private System.Windows.Forms.Button copyDiagButton;
        private System.Windows.Forms.Button moveUpDiagButton;
        private System.Windows.Forms.Button moveDownDiagButton;
        private System.Windows.Forms.Button editNameDiagButton;
        private System.Windows.Forms.Button editShortNameDiagButton;
        private System.Windows.Forms.Button editCompositionDiagButton;
        /// <summary>
        /// Supplies the hover texts for the small buttons whose captions are only symbols or single
        /// letters.
        /// </summary>
        private System.Windows.Forms.ToolTip toolTip1;

        #endregion
    }
}
