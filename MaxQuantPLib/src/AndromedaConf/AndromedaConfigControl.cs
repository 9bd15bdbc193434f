/*
 * A WinForms control for viewing and editing one Andromeda configuration table at a time:
 * modifications, proteases, sequence databases or crosslinks. The tables are listed on the left
 * and a parameter panel sits on the right. The visibleTable field decides which
 * AndromedaConfigUtil read, new-row, update and save routine each button calls. Selecting exactly
 * one row builds a Parameters object from that row and shows it in the panel, and the "Modify
 * table" action passes those parameters back with the selected rows. Any edit sets Changed, which
 * enables save and discard and locks the data-type buttons until one of those two is used.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using BaseLibS.Table;
using BaseLibS.Param;
using BaseLib.Forms.Table;
using BaseLibS.Num;
using BaseLib.Param;

using MaxQuantLib.Forms;

using MaxQuantPLib.Properties;

using Utils;

namespace MaxQuantPLib.AndromedaConf {
	/// <summary>
	/// User control for editing Andromeda config parameters.
	/// </summary>
	public class AndromedaConfigControl : UserControl {
		private bool changed;
		/// <summary>
		/// Parameters currently shown in the panel. They are replaced by an empty Parameters
		/// whenever the selection is not exactly one row or the data type is switched.
		/// </summary>
		private Parameters parameters;

		/// <summary>
		/// Starts as Modifications to match the table loaded in the constructor and the first
		/// data-type button, which is created already checked.
		/// </summary>
		private AndromedaConfigTable visibleTable = AndromedaConfigTable.Modifications;

		public AndromedaConfigControl() {
			InitializeComponent();

			// The three ribbon groups must exist before the Create*Buttons calls below, because
			// those methods add their buttons to these groups.
			dataTypeRibbonGroup = new CommandSectionControl {Text = Resources.AndromedaConfigControl_AndromedaConfigControl_Data_type, Dock = DockStyle.Fill, Margin = new Padding(0)};
			tableActionsRibbonGroup = new CommandSectionControl {Text = Resources.AndromedaConfigControl_AndromedaConfigControl_Table_actions, Dock = DockStyle.Fill, Margin = new Padding(0)};
			actionsRibbonGroup = new CommandSectionControl {Text = Resources.AndromedaConfigControl_AndromedaConfigControl_Actions, Dock = DockStyle.Fill, Margin = new Padding(0)};
			CreateDataTypeButtons();
			CreateTableActionButtons();
			CreateActionButtons();

			mainTableView.TableModel = AndromedaConfigUtil.ReadModificationsTable();
			// Row-dependent buttons are enabled only while rows are selected. The parameter panel
			// is rebuilt on every selection change, including the changes that other handlers fire
			// by hand.
			mainTableView.SelectionChanged += delegate {
				if (mainTableView.HasSelectedRows()) {
					ActivateTableOptions();
				} else {
					DeactivateTableOptions();
				}

				UpdateParameters();
			};
		}

		/// <summary>
		/// While unsaved edits exist, save and discard are enabled and the data-type group is
		/// disabled. This matters because switching type replaces the table model with a freshly
		/// read table, which would drop the edits.
		/// </summary>
		private bool Changed {
			set {
				changed = value;
				saveChangesButton.Enabled = value;
				discardChangesButton.Enabled = value;
				dataTypeRibbonGroup.Enabled = !changed;
			}
		}

		private void ActivateTableOptions() {
			removeButton.Enabled = true;
			copyButton.Enabled = true;
			moveUpButton.Enabled = true;
			moveDownButton.Enabled = true;
		}

		private void DeactivateTableOptions() {
			removeButton.Enabled = false;
			copyButton.Enabled = false;
			moveUpButton.Enabled = false;
			moveDownButton.Enabled = false;
		}

		/// <summary>
		/// Passes the panel's parameters together with the selected rows to the matching update
		/// routine, marks the control changed and redraws the table.
		/// </summary>
		private void CreateActionButtons() {
			var b = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateActionButtons_Modify_table};
			b.Click += delegate {
				UpdateTable();
				Changed = true;
				mainTableView.Invalidate(true);
			};

			actionsRibbonGroup.Buttons.Add(b);
		}

		private void UpdateTable() {
			// Returns early when no row's parameters are loaded. UpdateParameters clears them
			// whenever zero or several rows are selected, so in that case nothing is passed on.
			if (parameters == null || parameters.Count == 0) return;

			switch (visibleTable) {
				case AndromedaConfigTable.Crosslinks:
					AndromedaConfigUtil.UpdateCrosslinkTable(parameters, GetSelectedRows());
					break;
				case AndromedaConfigTable.Databases:
					AndromedaConfigUtil.UpdateDatabaseTable(parameters, GetSelectedRows());
					break;
				case AndromedaConfigTable.Modifications:
					AndromedaConfigUtil.UpdateModificationTable(parameters, GetSelectedRows());
					break;
				case AndromedaConfigTable.Proteases:
					AndromedaConfigUtil.UpdateProteaseTable(parameters, GetSelectedRows());
					break;
				default:
					// Reached only for a visibleTable value that none of the four cases lists.
					throw new Exception("Never get here.");
			}
		}

		private void CreateTableActionButtons() {
			addButton = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateTableActionButtons_Add};
			// Remove, Duplicate and the move buttons start disabled until a selection exists. Save
			// and discard start disabled until Changed is set.
			removeButton = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateTableActionButtons_Remove, Enabled = false};
			copyButton = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateTableActionButtons_Duplicate, Enabled = false};
			moveUpButton = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateTableActionButtons_Move_up, Enabled = false};
			moveDownButton = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateTableActionButtons_Move_down, Enabled = false};
			saveChangesButton = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateTableActionButtons_Save_changes, Enabled = false};
			discardChangesButton = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateTableActionButtons_Discard_changes, Enabled = false};


			addButton.Click += delegate {
				var table = (DataTable2)mainTableView.TableModel;
				// The new row gets type-specific defaults, then creation and modification
				// timestamps and the current user name, before it is appended. If visibleTable
				// matches none of the cases, only those stamps are filled.
				var row = table.NewRow();
				switch (visibleTable) {
					case AndromedaConfigTable.Modifications:
						AndromedaConfigUtil.NewModificationRow(row);
						break;
					case AndromedaConfigTable.Proteases:
						AndromedaConfigUtil.NewProteaseRow(row);
						break;
					case AndromedaConfigTable.Databases:
						AndromedaConfigUtil.NewDatabaseRow(row);
						break;
					case AndromedaConfigTable.Crosslinks:
						AndromedaConfigUtil.NewCrosslinkRow(row);
						break;
				}
				row["Creation date"] = DateTime.Now;
				row["Last modified"] = DateTime.Now;
				row["User"] = Environment.UserName;
				table.AddRow(row);
				// The appended row is the last one, at RowCount - 1, so that index selects it.
				mainTableView.SetSelectedRowAndMove(mainTableView.RowCount - 1);
				Changed = true;
			};
			removeButton.Click += delegate {
				var table = (DataTable2)mainTableView.TableModel;
				table.RemoveRows(mainTableView.GetSelectedRows());
				// Clearing the selection and firing the change lets the constructor's handler
				// disable the row buttons and empty the parameter panel.
				mainTableView.SetSelectedRows(new int[0]);
				mainTableView.FireSelectionChange();
				mainTableView.Invalidate(true);
				Changed = true;
			};
			copyButton.Click += delegate {
				var table = (DataTable2)mainTableView.TableModel;
				int[] selected = mainTableView.GetSelectedRows();
				int n = selected.Length;
				foreach (int i in selected) {
					DataRow2 row = table.NewRow();
					// The item array is cloned so the copy does not share its object array with
					// the source row. Column 0 then gets a "Copy of " prefix.
					row.ItemArray = (object[])table.GetRow(i).ItemArray.Clone();
					row.ItemArray[0] = "Copy of " + row.ItemArray[0];
					row["Creation date"] = DateTime.Now;
					row["Last modified"] = DateTime.Now;
					row["User"] = Environment.UserName;
					table.AddRow(row);
				}
				// Selects the appended copies. For example, copying 2 rows into a 10-row table
				// gives RowCount 12, so the selection starts at index 10.
				mainTableView.SetSelectedRowsAndMove(ArrayUtils.ConsecutiveInts(mainTableView.RowCount - n, mainTableView.RowCount));
				Changed = true;
			};
			moveUpButton.Click += delegate {
				var table = (DataTable2)mainTableView.TableModel;
				int[] selected = mainTableView.GetSelectedRows();
				int[] toMoveUp = AndromedaConfigUtil.ToBeMovedUp(selected);
				// Nothing happens when the first row to move is already row 0.
				if (toMoveUp[0] == 0) return;

				// Example with toMoveUp = [3,4,5]: row 2 is saved, rows 3, 4 and 5 shift to 2, 3
				// and 4, and the saved row goes to 5. The ascending loop reads each row before it
				// is overwritten.
				DataRow2 firstRow = table.Rows[toMoveUp[0] - 1];

				foreach (int i in toMoveUp) {
					table.Rows[i - 1] = table.Rows[i];
				}
				table.Rows[toMoveUp[toMoveUp.Length - 1]] = firstRow;

				mainTableView.SetSelectedRow(toMoveUp[0] - 1, true, false);
				mainTableView.SetSelectedRow(toMoveUp[toMoveUp.Length - 1], true, false);
				// Scrolls to two rows above the first selected row, clamped at 0, so some context
				// stays visible above the moved rows.
				mainTableView.ScrollToRow(Math.Max(selected[0] - 2, 0));
				mainTableView.FireSelectionChange();
				mainTableView.Invalidate(true);
				Changed = true;
			};
			moveDownButton.Click += delegate {
				var table = (DataTable2)mainTableView.TableModel;
				int[] selected = mainTableView.GetSelectedRows();
				int[] toMoveDown = AndromedaConfigUtil.ToBeMovedDown(selected);
				// Nothing happens when the last row to move is already the table's last row.
				if (toMoveDown[toMoveDown.Length - 1] == table.RowCount - 1) return;

				// Example with toMoveDown = [3,4,5]: row 6 is saved, and the loop copies row 5 to
				// 6, then 4 to 5, then 3 to 4. It runs backwards so no row is overwritten before
				// it is copied. Finally the saved row goes to 3.
				DataRow2 lastRow = table.Rows[toMoveDown[toMoveDown.Length - 1] + 1];

				for (int i = toMoveDown.Length - 1; i >= 0; i--) {
					table.Rows[toMoveDown[i] + 1] = table.Rows[toMoveDown[i]];
				}
				table.Rows[toMoveDown[0]] = lastRow;

				mainTableView.SetSelectedRow(toMoveDown[0], true, false);
				mainTableView.SetSelectedRow(toMoveDown[toMoveDown.Length - 1] + 1, true, false);
				mainTableView.ScrollToRow(selected[0]);
				mainTableView.FireSelectionChange();
				mainTableView.Invalidate(true);
				Changed = true;
			};
			// Writes the whole visible model through the matching save routine. It then clears the
			// selection and fires the change so the panel empties, and resets Changed.
			saveChangesButton.Click += delegate {
				switch (visibleTable) {
					case AndromedaConfigTable.Modifications:
						AndromedaConfigUtil.SaveModificationsTable((DataTable2)mainTableView.TableModel);
						break;
					case AndromedaConfigTable.Crosslinks:
						AndromedaConfigUtil.SaveCrosslinkTable((DataTable2)mainTableView.TableModel);
						break;
					case AndromedaConfigTable.Databases:
						AndromedaConfigUtil.SaveDatabaseTable((DataTable2)mainTableView.TableModel);
						break;
					case AndromedaConfigTable.Proteases:
						AndromedaConfigUtil.SaveProteasesTable((DataTable2)mainTableView.TableModel);
						break;
				}
				mainTableView.SetSelectedRows(new int[0]);
				mainTableView.Invalidate(true);
				mainTableView.FireSelectionChange();
				Changed = false;
			};
			// Rereads the visible table and replaces the edited model, which drops every unsaved
			// edit, then resets Changed.
			discardChangesButton.Click += delegate {
				switch (visibleTable) {
					case AndromedaConfigTable.Modifications:
						mainTableView.TableModel = AndromedaConfigUtil.ReadModificationsTable();
						break;
					case AndromedaConfigTable.Crosslinks:
						mainTableView.TableModel = AndromedaConfigUtil.ReadCrosslinkTable();
						break;
					case AndromedaConfigTable.Databases:
						mainTableView.TableModel = AndromedaConfigUtil.ReadDatabaseTable();
						break;
					case AndromedaConfigTable.Proteases:
						mainTableView.TableModel = AndromedaConfigUtil.ReadProteasesTable();
						break;
				}
				mainTableView.Invalidate(true);
				mainTableView.FireSelectionChange();
				Changed = false;
			};

			tableActionsRibbonGroup.Buttons.Add(addButton);
			tableActionsRibbonGroup.Buttons.Add(removeButton);
			tableActionsRibbonGroup.Buttons.Add(copyButton);
			tableActionsRibbonGroup.Buttons.Add(moveUpButton);
			tableActionsRibbonGroup.Buttons.Add(moveDownButton);
			tableActionsRibbonGroup.Buttons.Add(saveChangesButton);
			tableActionsRibbonGroup.Buttons.Add(discardChangesButton);
		}


		/// <summary>
		/// Four mutually exclusive type buttons. Each click unchecks the others, disables the row
		/// buttons, empties the panel, sets visibleTable and loads that type's table.
		/// </summary>
		private void CreateDataTypeButtons() {
			var b1 = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateDataTypeButtons_Modifications, Checked = true, Width = 100};
			var b2 = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateDataTypeButtons_Proteases, Width = 100};
			var b3 = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateDataTypeButtons_Sequence_databases, Width = 100};
			var b4 = new ToolStripButton {Text = Resources.AndromedaConfigControl_CreateDataTypeButtons_Crosslinks, Width = 100};
			b1.Click += delegate {
				b1.Checked = true;
				b2.Checked = false;
				b3.Checked = false;
				b4.Checked = false;
				DeactivateTableOptions();
				ClearParams();
				visibleTable = AndromedaConfigTable.Modifications;
				mainTableView.TableModel = AndromedaConfigUtil.ReadModificationsTable();
				mainTableView.Invalidate(true);
			};
			b2.Click += delegate {
				b1.Checked = false;
				b2.Checked = true;
				b3.Checked = false;
				b4.Checked = false;
				DeactivateTableOptions();
				ClearParams();
				visibleTable = AndromedaConfigTable.Proteases;
				mainTableView.TableModel = AndromedaConfigUtil.ReadProteasesTable();
				mainTableView.Invalidate(true);
			};
			b3.Click += delegate {
				b1.Checked = false;
				b2.Checked = false;
				b3.Checked = true;
				b4.Checked = false;
				DeactivateTableOptions();
				ClearParams();
				visibleTable = AndromedaConfigTable.Databases;
				mainTableView.TableModel = AndromedaConfigUtil.ReadDatabaseTable();
				mainTableView.Invalidate(true);
			};
			b4.Click += delegate {
				b1.Checked = false;
				b2.Checked = false;
				b3.Checked = false;
				b4.Checked = true;
				DeactivateTableOptions();
				ClearParams();
				visibleTable = AndromedaConfigTable.Crosslinks;
				mainTableView.TableModel = AndromedaConfigUtil.ReadCrosslinkTable();
				mainTableView.Invalidate(true);
			};

			dataTypeRibbonGroup.Buttons.Add(b1);
			dataTypeRibbonGroup.Buttons.Add(b2);
			dataTypeRibbonGroup.Buttons.Add(b3);
			// The crosslinks button is shown only when the build's version type is Full. Its click
			// handler is wired either way.
			if (BuildType.versionType == VersionType.Full) {
				dataTypeRibbonGroup.Buttons.Add(b4);
			}
		}

		/// <summary>
		/// Rebuilds the panel from the parameters field, so it must be called after that field is
		/// replaced.
		/// </summary>
		private void InitParameterPanel() {
			parameterPanel.Init(parameters, 140, 540);
		}

		private void ClearParams() {
			parameters = new Parameters();
			InitParameterPanel();
		}

		/// <summary>
		/// Returns null unless exactly one row is selected. UpdateParameters relies on that null to
		/// clear the panel.
		/// </summary>
		private DataRow2 GetSelectedRow() {
			var table = (DataTable2)mainTableView.TableModel;
			int[] selections = mainTableView.GetSelectedRows();
			return selections.Length == 1 ? table.GetRow(selections[0]) : null;
		}

		/// <summary>
		/// Maps the selected indices to their rows in the order the view returns them. With no
		/// selection it returns an empty array.
		/// </summary>
		private DataRow2[] GetSelectedRows() {
			var table = (DataTable2)mainTableView.TableModel;
			int[] selections = mainTableView.GetSelectedRows();
			var selRows = new DataRow2[selections.Length];

			for (int i = 0; i < selections.Length; i++) {
				selRows[i] = table.GetRow(selections[i]);
			}

			return selRows;
		}

		/// <summary>
		/// Builds the parameters for the single selected row with the routine that matches
		/// visibleTable and shows them. With no row or several rows selected, the panel is emptied
		/// instead.
		/// </summary>
		private void UpdateParameters() {
			DataRow2 selectedRow = GetSelectedRow();
			if (selectedRow == null) {
				ClearParams();
				return;
			}

			switch (visibleTable) {
				case AndromedaConfigTable.Crosslinks:
					parameters = AndromedaConfigUtil.CreateCrosslinksParamPanel(selectedRow);
					break;
				case AndromedaConfigTable.Databases:
					parameters = AndromedaConfigUtil.CreateDatabasesParamPanel(selectedRow);
					break;
				case AndromedaConfigTable.Modifications:
					parameters = AndromedaConfigUtil.CreateModificationParamPanel(selectedRow);
					break;
				case AndromedaConfigTable.Proteases:
					parameters = AndromedaConfigUtil.CreateProteaseParamPanel(selectedRow);
					break;
				default:
					throw new Exception("Never get here.");
			}

			InitParameterPanel();
		}
		#region Windows Form Designer generated code
		private IContainer components = null;
		internal CommandSectionControl dataTypeRibbonGroup;
		internal CommandSectionControl tableActionsRibbonGroup;
		internal CommandSectionControl actionsRibbonGroup;
		private ToolStripButton addButton;
		private ToolStripButton removeButton;
		private ToolStripButton copyButton;
		private ToolStripButton moveUpButton;
		private ToolStripButton moveDownButton;
		private ToolStripButton saveChangesButton;
		private ToolStripButton discardChangesButton;
		private SplitContainer splitContainer1;
		private TableView mainTableView;
		private ParameterPanel parameterPanel;

		/// <summary>
		/// Disposes the designer component container, when one exists, before the base control
		/// cleans up.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out a split container with the multi-select, non-sortable table on the left and the
		/// collapsible parameter panel on the right.
		/// </summary>
		void InitializeComponent() {
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.mainTableView = new BaseLib.Forms.Table.TableView();
			this.parameterPanel = new BaseLib.Param.ParameterPanel();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.mainTableView);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.parameterPanel);
			this.splitContainer1.Size = new System.Drawing.Size(693, 513);
			this.splitContainer1.SplitterDistance = 342;
			this.splitContainer1.TabIndex = 0;
			// 
			// mainTableView
			// 
			this.mainTableView.ColumnHeaderHeight = 35;
			this.mainTableView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mainTableView.HasSelectionAgent = false;
			this.mainTableView.Location = new System.Drawing.Point(0, 0);
			this.mainTableView.Margin = new System.Windows.Forms.Padding(0);
			this.mainTableView.MultiSelect = true;
			this.mainTableView.Name = "mainTableView";
			this.mainTableView.RowHeaderWidth = 70;
			this.mainTableView.Size = new System.Drawing.Size(342, 513);
			this.mainTableView.Sortable = false;
			this.mainTableView.TabIndex = 4;
			this.mainTableView.TableModel = null;
			this.mainTableView.VisibleX = 0;
			this.mainTableView.VisibleY = 0;
			// 
			// parameterPanel
			// 
			this.parameterPanel.CollapsedDefault = false;
			this.parameterPanel.Collapsible = true;
			this.parameterPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.parameterPanel.Location = new System.Drawing.Point(0, 0);
			this.parameterPanel.Margin = new System.Windows.Forms.Padding(0);
			this.parameterPanel.Name = "parameterPanel";
			this.parameterPanel.Size = new System.Drawing.Size(347, 513);
			this.parameterPanel.TabIndex = 0;
			// 
			// AndromedaConfigControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer1);
			this.Name = "AndromedaConfigControl";
			this.Size = new System.Drawing.Size(693, 513);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
