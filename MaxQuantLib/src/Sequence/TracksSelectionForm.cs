/*
 * Keeps a two-column table of track names and visibility flags. Init adds four fixed tracks in a
 * set order, followed by one row per UniProt feature type. GetTracks turns each checked row into a
 * display track, keeping the row order. The add and remove buttons set the flag for the selected
 * rows and then tell the owning SequenceControl to recompute its layout.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLibS.Param;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Table;
using BaseLibS.Util;
using MsLib.Sequence;

namespace MaxQuantLib.Sequence {
    public partial class TracksSelectionForm : Form {
        /// <summary>
        /// Column 0 holds the name and column 1 the visible flag; GetEntry(row, 1) reads that flag.
        /// </summary>
        private readonly DataTable2 table;
        /// <summary>
        /// Number of rows Init adds before the UniProt rows; GetTracks starts its UniProt loop at
        /// this index.
        /// </summary>
        public static int numFixedItems = 4;

        /// <summary>
        /// Must be set before either button is clicked, because both call TracksChanged on it.
        /// </summary>
        public SequenceControl SequenceWindow { get; set; }

        public TracksSelectionForm() {
            InitializeComponent();
            addButton.Click += AddButton_OnClick;
            removeButton.Click += RemoveButton_OnClick;
            tableView1.ColumnHeaderHeight = 22;
            tableView1.Sortable = false;
            table = CreateTableModel();
            tableView1.TableModel = table;
        }

        private static DataTable2 CreateTableModel() {
            DataTable2 model = new DataTable2("TracksTable", "");
            model.AddColumn("Name", 215, ColumnType.String, "");
            model.AddColumn("Visible", 50, ColumnType.Bool, "");
            return model;
        }

        /// <summary>
        /// Closing is cancelled and the form is hidden, so the instance and its table survive for
        /// later use.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            e.Cancel = true;
            Visible = false;
        }

        public TableView TracksTableView1 {
            get { return tableView1; }
        }

        /// <summary>
        /// Counts rows whose flag is set. This matches the length of GetTracks, because each
        /// checked row yields exactly one track.
        /// </summary>
        public int TrackCount {
            get {
                int count = 0;
                for (int trackIndex = 0; trackIndex < table.RowCount; trackIndex++) {
                    if ((bool) table.GetEntry(trackIndex, 1)) {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Fixed tracks start visible and UniProt tracks start hidden; the "UniProt:" prefix is
        /// stripped again by GetUniprotFeatureInfo.
        /// </summary>
        public void Init(FeatureType[] allFeatureTypes1) {
            AddRow("Sequence", true);
            AddRow("Known mods", true);
            AddRow("Measured mods", true);
            AddRow("Domains", true);
            foreach (FeatureType uniprotFeatureType in allFeatureTypes1) {
                AddRow("UniProt:" + uniprotFeatureType.UniprotName, false);
            }
        }

        public void AddRow(string name, bool visible) {
            DataRow2 row = table.NewRow();
            row["Name"] = name;
            row["Visible"] = visible;
            table.AddRow(row);
        }

        /// <summary>
        /// Rows 0 to 3 map by position to the fixed track kinds, so at least four rows must exist.
        /// A UniProt track receives the full row name, including its prefix.
        /// </summary>
        internal DisplayTrack[] GetTracks() {
            List<DisplayTrack> tracks = new List<DisplayTrack>();
            if ((bool) table.GetEntry(0, 1)) {
                tracks.Add(new DisplayTrackSequence());
            }
            if ((bool) table.GetEntry(1, 1)) {
                tracks.Add(new DisplayTrackKnownMods());
            }
            if ((bool) table.GetEntry(2, 1)) {
                tracks.Add(new DisplayTrackMeasuredMods());
            }
            if ((bool) table.GetEntry(3, 1)) {
                tracks.Add(new DisplayTrackPfamDomains());
            }
            for (int trackIndex = numFixedItems; trackIndex < table.RowCount; trackIndex++) {
                if ((bool) table.GetEntry(trackIndex, 1)) {
                    tracks.Add(new DisplayTrackUniprotFeature((string) table.GetEntry(trackIndex, 0)));
                }
            }
            return tracks.ToArray();
        }
    
        /// <summary>
        /// An empty selection only shows a message and changes nothing; otherwise layout is
        /// recomputed after the flags are set.
        /// </summary>
        void AddButton_OnClick(object sender, EventArgs e) {
            int[] rows = tableView1.GetSelectedRows();
            if (rows.Length == 0) {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
            } else {
                foreach (int rowIndex in rows) {
                    table.SetEntry(rowIndex, 1, true);
                }
                SequenceWindow.TracksChanged();
            }
        }

        /// <summary>
        /// Same as adding, except the selected rows are set to hidden.
        /// </summary>
        void RemoveButton_OnClick(object sender, EventArgs e) {
            int[] rows = tableView1.GetSelectedRows();
            if (rows.Length == 0) {
                MessageBox.Show(Loc.PleaseSelectSomeRows);
            } else {
                foreach (int rowIndex in rows) {
                    table.SetEntry(rowIndex, 1, false);
                }
                SequenceWindow.TracksChanged();
            }
        }
    }
}
