/*
 * Shows a table in a dialog and passes the rule string for the row the user selects to a
 * caller-supplied callback, using the selected row index to look it up in a parallel list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLibS.Table;

namespace MaxQuantPLib.AndromedaConf
{
    public class SelectParseRuleForm : Form
    {
        private readonly Action<string> select;
        /// <summary>
        /// Looked up by the table's selected row index, so its order must match the rows of the
        /// table model passed in.
        /// </summary>
        private readonly IList<string> rules;
        private TableView mainTable;
        private IContainer components = null;

        public SelectParseRuleForm(string title, ITableModel t, Action<string> select, IList<string> rules) {
            InitializeComponent();
            Text = title;
            mainTable.TableModel = t;
            this.select = select;
            this.rules = rules;
            mainTable.SelectionChanged += MainTable_OnSelectionChanged;
        }

        private void MainTable_OnSelectionChanged(object sender, EventArgs e) {
            int id = mainTable.GetSelectedRow();
            // A negative index means nothing is selected; returning avoids looking up rules with
            // it.
            if (id < 0) {
                return;
            }
            select(rules[id]);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds one sortable, single-select table that fills the form; the constructor then
        /// replaces the null model and the default title.
        /// </summary>
        private void InitializeComponent() {
            mainTable = new TableView();
            SuspendLayout();
            mainTable.ColumnHeaderHeight = 22;
            mainTable.Dock = DockStyle.Fill;
            mainTable.HasSelectionAgent = false;
            mainTable.Location = new Point(0, 0);
            mainTable.Margin = new Padding(0);
            mainTable.MultiSelect = false;
            mainTable.Name = "mainTable";
            mainTable.RowHeaderWidth = 70;
            mainTable.Size = new Size(435, 337);
            mainTable.Sortable = true;
            mainTable.TabIndex = 4;
            mainTable.TableModel = null;
            mainTable.VisibleX = 0;
            mainTable.VisibleY = 0;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(435, 337);
            Controls.Add(mainTable);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SelectParseRuleForm";
            Text = "Select parse rule";
            ResumeLayout(false);
        }
    }
}
