/*
 * Builds a Windows Forms browser for the result tables of a shotgun run: scan tables,
 * identification tables (protein groups, peptides, modification-specific peptides, evidence,
 * MS/MS, plus one site table per internal modification), a features table and metadata tables. The
 * constructor lays out the fixed tabs and toolbars, SetResultTables later loads every table from
 * serialized files under the combined folder and wires the selection handlers, and AddModButtons
 * appends per-modification buttons whose handlers index the site views that SetResultTables
 * creates. Toolbar toggles flip boolean properties, and selection handlers read them to turn
 * selected rows into per-raw-file lists of scan indices, which SelectMs2 hands to ViewerMainPanel
 * and its server session. "Show in ..." buttons move a selection between tables by reading ID
 * columns, and peak lists and annotated spectrum images can be copied or exported.
 */
namespace MaxQuantPLib.Forms
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using BaseLib.Forms.Table;
    using BaseLibS.Mol;
    using BaseLibS.Ms;
    using BaseLibS.Num;
    using BaseLibS.Table;
    using MaxQuantLib;
    using MaxQuantLib.Forms;
    using MaxQuantLib.Sequence;
    using MaxQuantLibS.Base;
    using MaxQuantLibS.Data;
    using MaxQuantPLibS.Basic;
    using MaxQuantPLibS.Data;
    using MaxQuantPLibS.Table;
    using MsLib;
    using MsLib.Data.Evidence;
    using MsLib.Data.Protein;
    using MsLib.Fragment;
    using MsLib.Sequence;
    using MsLib.Search;

    /// <summary>
    /// User control that owns every table view as a readonly field created once in the constructor;
    /// only the table models, the per-modification arrays and the parameter object are replaced
    /// when results are loaded. The per-modification arrays (siteTables, siteViews,
    /// showMsmsFromSite, showProteinSequencesFromSite) are parallel and indexed by position in the
    /// server session's internal modification list.
    /// </summary>
    public class ShotgunTableControl : UserControl
    {
        /// <summary>
        /// The five identification toolstrips are fields rather than locals because they are filled
        /// in two passes: PrepareButtons adds the fixed buttons in the constructor, and
        /// AddModButtons later appends one site button per modification to the same strips.
        /// </summary>
        private readonly ToolStrip proteinGroupToolStrip = new ToolStrip();
        private readonly ToolStrip peptidesToolStrip = new ToolStrip();
        private readonly ToolStrip modificationSpecificToolStrip = new ToolStrip();
        private readonly ToolStrip evidenceToolStrip = new ToolStrip();
        private readonly ToolStrip msmsToolStrip = new ToolStrip();
        /// <summary>
        /// Factory for the protein set that reads from the combined folder; it stays null until
        /// SetResultTables assigns it, and UpdateSequenceWindow passes it on to the sequence
        /// window.
        /// </summary>
        private Func<ProteinSet> createProteinSet;

        /// <summary>
        /// Parallel to the internal modification list: entry i holds the model and the view of the
        /// site table for modification i. Both arrays are null until AddSiteTabPages sizes them, so
        /// any site button clicked before results are loaded has no view to index.
        /// </summary>
        private VirtualDataTable[] siteTables;
        private TableView[] siteViews;

        /// <summary>
        /// The MS/MS identification model and the MS/MS scan model are kept as fields, while most
        /// other models are only reachable through their views' TableModel.
        /// </summary>
        private VirtualDataTable msmsTable;
        private VirtualDataTable msmsScansTable;

        private VirtualDataTable proteinGroupTable;
        

        /// <summary>
        /// Run parameters, assigned by SetResultTables after the site tab pages exist;
        /// ExportPeakList reads its precursor shift and ShowEvidenceInMap1 uses it to turn a raw
        /// file index into a file name.
        /// </summary>
        private MaxQuantParams mqpar;

        /// <summary>
        /// Per-site choice of which MS/MS spectrum, if any, follows the site table selection (None,
        /// best identified or best localized); the split-button items write it and the site
        /// selection handler reads it.
        /// </summary>
        private ShowMsmsFromSite[] showMsmsFromSite;
        private readonly TabControl scansTabControl;
        private readonly TableView msScansTableView;
        private readonly TableView msmsScansTableView;
        private readonly TableView ms3ScansTableView;

        private readonly TabControl identificationsTabControl;
        private readonly TableView proteinGroupsTableView;
        private readonly TableView peptidesTableView;
        private readonly TableView modifiedPeptidesTableView;
        private readonly TableView evidenceTableView;
        private readonly TableView msmsTableView;
        private readonly TableView allPeptidesTableView;

        private readonly TableView summaryTableView;
        private readonly TableView parametersTableView;

        private readonly TableView mzRangeTableView;

        /// <summary>
        /// Per-site toggle: when on, a site selection also selects the matching protein groups and
        /// refreshes the sequence window; when off, that selection change clears the sequence
        /// window instead.
        /// </summary>
        private bool[] showProteinSequencesFromSite;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Must be assigned before SetResultTables runs, since that method calls Init on it, and
        /// before any protein sequence display is switched on.
        /// </summary>
        public SequenceControl SequenceWindow { get; set; }

        public ShotgunTableControl()
        {
            // Runs first because it creates toplevelTabControl, which the page setup below adds
            // to.
            InitializeComponent();

            // Every fixed table view shares a 33-pixel header and fill docking; the site views
            // created later instead get a 47-pixel header in SetSiteTables.
            msScansTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };
            msmsScansTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };
            ms3ScansTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };

            proteinGroupsTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };
            peptidesTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };
            modifiedPeptidesTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };
            evidenceTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };
            msmsTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };
            allPeptidesTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };

            summaryTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };
            parametersTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };

            mzRangeTableView = new TableView { ColumnHeaderHeight = 33, Dock = DockStyle.Fill, Margin = new Padding(0) };

            scansTabControl = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(0) };

            identificationsTabControl = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(0) };

            // The features and metadata tab controls stay local because nothing outside the
            // constructor adds pages to them again; the scans and identifications tab controls are
            // fields because Enable and AddTabPage reach them later.
            TabControl featureMatchFindingTabControl = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(0) };

            TabControl metaDataTabControl = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(0) };


            // Top-level order is Scans, Identifications, Features, Metadata; these containers
            // carry no toolbar of their own, which is why null is passed.
            toplevelTabControl.Controls.Add(CreateTabPage("Scans", scansTabControl, null));
            toplevelTabControl.Controls.Add(CreateTabPage("Identifications", identificationsTabControl, null));
            toplevelTabControl.Controls.Add(CreateTabPage("Features", featureMatchFindingTabControl, null));
            toplevelTabControl.Controls.Add(CreateTabPage("Metadata", metaDataTabControl, null));

            // Scan-page toolstrips are built fresh by the Get...Buttons methods and are not kept
            // in fields, so nothing can add buttons to them after construction.
            scansTabControl.Controls.Add(CreateTabPage("MS scans", msScansTableView, GetMsScansButtons()));
            scansTabControl.Controls.Add(CreateTabPage("MS/MS scans", msmsScansTableView, GetMsmsScansButtons()));
            scansTabControl.Controls.Add(CreateTabPage("MS3 scans", ms3ScansTableView, GetMs3ScansButtons()));
            
            // Fills the five identification toolstrip fields with their fixed buttons before those
            // strips are placed on the identification pages below.
            PrepareButtons();

            // The site pages added later by AddTabPage land after these five pages in the
            // identifications tab control.
            identificationsTabControl.Controls.Add(CreateTabPage("Protein groups", proteinGroupsTableView, proteinGroupToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("Peptides", peptidesTableView, peptidesToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("Modification-specific peptides", modifiedPeptidesTableView, modificationSpecificToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("Evidence", evidenceTableView, evidenceToolStrip));
            identificationsTabControl.Controls.Add(CreateTabPage("MS/MS", msmsTableView, msmsToolStrip));

            featureMatchFindingTabControl.Controls.Add(CreateTabPage("All features", allPeptidesTableView, GetAllFeaturesButtons()));

            metaDataTabControl.Controls.Add(CreateTabPage("Summary", summaryTableView, GetSummaryButtons()));
            metaDataTabControl.Controls.Add(CreateTabPage("Parameters", parametersTableView, GetParametersButtons()));
            metaDataTabControl.Controls.Add(CreateTabPage("m/z range", mzRangeTableView, GetMzRangeButtons()));

            // Protein sequence display starts switched off, so selecting protein groups leaves the
            // sequence window alone until the toolbar toggle is pressed.
            ShowProteinSequences = false;
        }

        /// <summary>
        /// Adds only the modification-independent buttons; the per-modification "Show in ... sites
        /// table" buttons come from AddModButtons once the modification list is known.
        /// </summary>
        private void PrepareButtons()
        {
            AddProteinGroupButtons();

            AddPeptidesButtons();

            AddModificationSpecificButtons();

            AddEvidenceButtons();

            AddMsmsButtons();
        }

        /// <summary>
        /// Created in InitializeComponent rather than by an initializer, so it is available when
        /// the constructor body starts adding pages.
        /// </summary>
        private TabControl toplevelTabControl;

        /// <summary>
        /// Reads the internal modifications from ViewerMainPanel.ServerSession, so that panel and
        /// session must be set first. Each of the five identification toolstrips gains one button
        /// per modification, in list order, and each click handler indexes siteViews by that
        /// position; the list must therefore match the one AddSiteTabPages used. Every call appends
        /// a further set of buttons.
        /// </summary>
        public void AddModButtons()
        {
            string[] mods = ViewerMainPanel.ServerSession.GetInternalModifications();
            AddProteinGroupButtonsMod(mods);
            AddPeptidesButtonsMod(mods);
            AddModificationSpecificButtonsMod(mods);
            AddEvidenceButtonsMod(mods);
            AddMsmsButtonsMod(mods);
        }

        /// <summary>
        /// The metadata tabs get empty strips so that every page is built the same way by
        /// CreateTabPage.
        /// </summary>
        private ToolStrip GetMzRangeButtons()
        {
            return new ToolStrip();
        }
        private ToolStrip GetParametersButtons()
        {
            return new ToolStrip();
        }
        private ToolStrip GetSummaryButtons()
        {
            return new ToolStrip();
        }
        private ToolStrip GetMatchedFeaturesButtons()
        {
            return new ToolStrip();
        }
        
        /// <summary>
        /// Builds the features toolbar. The toggle flips DisplayMs2SpectrumFromAllPeptides; when it
        /// turns on and a viewer panel is attached, the current features selection is sent to
        /// SelectMs2 at once, so the user does not have to reselect rows. Later selection changes
        /// are followed by AllPeptidesTableViewSelectionChanged while the flag stays on.
        /// </summary>
        private ToolStrip GetAllFeaturesButtons()
        {
            // Show Ms/Ms
            var msmsButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Display best spectrum" };
            msmsButton.Click += (sender, args) =>
                                 {
                                     // The property is flipped rather than read from the button's
                                     // Checked state, so the flag and the checked look only agree
                                     // while this button is the only thing that changes the flag.
                                     DisplayMs2SpectrumFromAllPeptides = !DisplayMs2SpectrumFromAllPeptides;
                                     if (ViewerMainPanel == null)
                                     {
                                         
                                     }
                                     else if (DisplayMs2SpectrumFromAllPeptides)
                                     {
                                         if (ViewerMainPanel != null)
                                         {
                                             SelectMs2(GetMs2ScansFromAllPeptidesSelection());
                                         }
                                     }
                                 };

            ToolStrip toolStrip = new ToolStrip();
            toolStrip.Items.Add(msmsButton);
            return toolStrip;
        }

        /// <summary>
        /// Builds the MS/MS identification toolbar: a spectrum toggle, image and peak-list export,
        /// clipboard copy, and buttons that carry the selection into the other identification
        /// tables by ID columns of the MS/MS table.
        /// </summary>
        private void AddMsmsButtons()
        {
            // Show Ms/Ms
            var msmsButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Display selected spectrum" };
            // This toggle shares DisplaySelectedSpectrumButtonClick with the image export button,
            // so both drive the same DisplaySelectedMs2Spectrum2 flag.
            msmsButton.Click += (sender, args) => DisplaySelectedSpectrumButtonClick();

            var exportImagesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Export annotated spectra" };
            // ExportMsms reselects rows one by one and relies on MsmsTableViewSelectionChanged to
            // load each spectrum before the image is written, so the display flag is switched on
            // first when it is off. If it is already on, it is left as it is, because another flip
            // would turn it off.
            exportImagesButton.Click += (sender, args) =>
                                           {
                                               if(!DisplaySelectedMs2Spectrum2)
                                               {
                                                   DisplaySelectedSpectrumButtonClick();
                                               }
                                               ExportMsms();
                                           };

            var copyPeakListButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Copy peak list to clipboard" };
            // The dictionary is keyed by raw file, so Count counts raw files, not rows: two rows
            // from the same raw file pass this check, and CopyPeakList then copies only the first
            // scan of that file.
            copyPeakListButton.Click += (sender, args) =>
                                            {
                                                Dictionary<string, List<int>> toSelect = GetMsmsTableViewSelection();
                                                if(toSelect == null || toSelect.Count != 1)
                                                {
                                                    MessageBox.Show("Please select exactly one.");
                                                }
                                                else
                                                {
                                                    CopyPeakList(toSelect);
                                                }
                                            };
            var exportPeakListButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Export peak list" };
            // Exports every selected MS/MS row, grouped by raw file; a selection with no rows
            // still opens the save dialog and writes a file with zero entries.
            exportPeakListButton.Click += (sender, args) =>
                                              {
                                                  Dictionary<string, List<int>> toSelect = GetMsmsTableViewSelection();
                                                  ExportPeakList(toSelect);
                                              };

            var showInProteinGroupsTable = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in protein groups table" };
            // Reads the "Protein group IDs" column of the selected MS/MS rows and selects those
            // IDs as rows of the protein groups view.
            showInProteinGroupsTable.Click += (sender, args) =>
                                                  TransferSelectedIds(msmsTableView, "Protein group IDs",
                                                                      proteinGroupsTableView);

            var showInPeptideTable = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in peptide table" };
            showInPeptideTable.Click += (sender, args) =>
                                            TransferSelectedIds(msmsTableView, "Peptide ID",
                                                                peptidesTableView);

            msmsToolStrip.Items.Add(msmsButton);
            msmsToolStrip.Items.Add(exportImagesButton);
            msmsToolStrip.Items.Add(copyPeakListButton);
            msmsToolStrip.Items.Add(exportPeakListButton);
            msmsToolStrip.Items.Add(showInProteinGroupsTable);
            msmsToolStrip.Items.Add(showInPeptideTable);
            // GetStandardButon builds the same plain button as the explicit ones above, so these
            // two entries differ only in how they are written.
            msmsToolStrip.Items.Add(GetStandardButon("Show in mod. spec. pep. table", () => TransferSelectedIds(msmsTableView, "Mod. peptide ID",
                                                                modifiedPeptidesTableView)));

            msmsToolStrip.Items.Add(GetStandardButon("Show in evidence table", () => TransferSelectedIds(msmsTableView, "Evidence ID",
                                                                evidenceTableView)));

        }

        /// <summary>
        /// Adds one "Show in &lt;mod&gt; sites table" button per modification; the column read is
        /// the modification name followed by " site IDs". A null list adds nothing.
        /// </summary>
        private void AddMsmsButtonsMod(IList<string> mods)
        {
            if (mods != null)
            {
                for (int i = 0; i < mods.Count; i++)
                {
                    var showInSiteTable = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in " + mods[i] + " sites table" };
                    // A for-loop variable is shared by every closure created in the loop, so the
                    // index is copied first; without the copy, each button would use the final
                    // value of i and index past the end of siteViews.
                    int i1 = i;
                    showInSiteTable.Click += (sender, args) =>
                                                 TransferSelectedIds(msmsTableView, mods[i1] + " site IDs",
                                                                     siteViews[i1]);
                    msmsToolStrip.Items.Add(showInSiteTable);
                }
            }
        }

        /// <summary>
        /// Builds the evidence toolbar: a best-spectrum toggle, a map toggle, and transfer buttons
        /// that read the evidence table's ID columns ("Best MS/MS" for the best spectrum).
        /// </summary>
        private void AddEvidenceButtons()
        {
            // Show Ms/Ms
            var msmsButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Display best spectrum" };
            // When switched on with a viewer panel attached, the best MS/MS of each selected
            // evidence row is sent to SelectMs2 at once; afterwards EvidenceTableSelectionChanged
            // follows the selection.
            msmsButton.Click += (sender, args) =>
                                    {
                                        DisplayMs2SpectrumFromEvidence = !DisplayMs2SpectrumFromEvidence;
                                        if (ViewerMainPanel == null)
                                        {
                                            
                                        }
                                        else if (DisplayMs2SpectrumFromEvidence)
                                        {
                                            if (ViewerMainPanel != null)
                                            {
                                                SelectMs2(GetMs2ScansFromEvidenceSelection());
                                            }
                                        }
                                    };

            var showInMap = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Show in map" };
            // Map toggle: when switched on with a viewer panel and at least one selected row,
            // ShowEvidence maps only the first selected evidence row; afterwards
            // EvidenceTableSelectionChanged repeats this on each selection change.
            showInMap.Click += (sender, args) =>
                                    {
                                        ShowEvidenceInMap = !ShowEvidenceInMap;
                                        if (ViewerMainPanel == null)
                                        {
                                            
                                        }
                                        else if (ShowEvidenceInMap)
                                        {
                                            if (evidenceTableView.GetSelectedRows().Length != 0)
                                            {
                                                ShowEvidence();
                                            }
                                        }
                                    };

            var showInProteinGroupsButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in protein groups table" };
            showInProteinGroupsButton.Click += (sender, args) =>
                                                    TransferSelectedIds(evidenceTableView, "Protein group IDs",
                                                                        proteinGroupsTableView);

            var showInPeptidesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in peptide table" };
            showInPeptidesButton.Click += (sender, args) =>
                                              TransferSelectedIds(evidenceTableView, "Peptide ID",
                                                                  peptidesTableView);

            var showInModifiedPeptidesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in mod. spec. pep. table" };
            showInModifiedPeptidesButton.Click += (sender, args) =>
                                                     TransferSelectedIds(evidenceTableView, "Mod. peptide ID",
                                                                         modifiedPeptidesTableView);

            var showInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in MS/MS table" };
            showInMsms.Click += (sender, args) =>
                                    TransferSelectedIds(evidenceTableView, "MS/MS IDs",
                                                        msmsTableView);

            var showBestInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show best in MS/MS table" };
            // "Best MS/MS" holds a single MS/MS ID, so this selects at most one MS/MS row per
            // selected evidence row.
            showBestInMsms.Click += (sender, args) =>
                                        TransferSelectedIds(evidenceTableView, "Best MS/MS",
                                                            msmsTableView);


            evidenceToolStrip.Items.Add(msmsButton);
            evidenceToolStrip.Items.Add(showInMap);
            evidenceToolStrip.Items.Add(showInProteinGroupsButton);
            evidenceToolStrip.Items.Add(showInPeptidesButton);
            evidenceToolStrip.Items.Add(showInModifiedPeptidesButton);
            evidenceToolStrip.Items.Add(showInMsms);
            evidenceToolStrip.Items.Add(showBestInMsms);
        }

        /// <summary>
        /// Same per-modification pattern as AddMsmsButtonsMod, with the evidence view as the source
        /// table.
        /// </summary>
        private void AddEvidenceButtonsMod(IList<string> mods)
        {
            if (mods != null)
            {
                for (int i = 0; i < mods.Count; i++)
                {
                    var showInSiteTable = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in " + mods[i] + " sites table" };
                    int i1 = i;
                    showInSiteTable.Click += (sender, args) =>
                                                 TransferSelectedIds(evidenceTableView, mods[i1] + " site IDs",
                                                                     siteViews[i1]);
                    evidenceToolStrip.Items.Add(showInSiteTable);
                }
            }
        }

        /// <summary>
        /// Builds the modification-specific peptides toolbar; the transfer buttons read the column
        /// names this table uses, such as the plural "Evidence IDs" and "MS/MS IDs".
        /// </summary>
        private void AddModificationSpecificButtons()
        {
            // Show Ms/Ms
            var msmsButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Display best spectrum" };
            // When switched on with a viewer panel attached, the "Best MS/MS" of the selected rows
            // is shown at once; ModPeptideGridViewSelectionChanged keeps following the selection
            // while the flag is on.
            msmsButton.Click += (sender, args) =>
                                  {
                                      DisplayMs2SpectrumFromModPeptide = !DisplayMs2SpectrumFromModPeptide;
                                      if (!DisplayMs2SpectrumFromModPeptide)
                                      {
                                          
                                      }
                                      else if (ViewerMainPanel != null)
                                      {
                                          SelectMs2(GetMs2ScansFromModPeptideSelection());
                                      }
                                  };

            var showInProteinGroupsButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in protein groups table" };
            showInProteinGroupsButton.Click += (sender, args) =>
                                                   TransferSelectedIds(modifiedPeptidesTableView, "Protein group IDs",
                                                                       proteinGroupsTableView);

            var showInPeptidesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in peptide table" };
            showInPeptidesButton.Click += (sender, args) =>
                                               TransferSelectedIds(modifiedPeptidesTableView, "Peptide ID",
                                                                   peptidesTableView);

            var showInEvidenceButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in evidence table" };
            showInEvidenceButton.Click += (sender, args) =>
                                             TransferSelectedIds(modifiedPeptidesTableView, "Evidence IDs",
                                                                 evidenceTableView);

            var showInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in MS/MS table" };
            showInMsms.Click += (sender, args) =>
                                    TransferSelectedIds(modifiedPeptidesTableView, "MS/MS IDs",
                                                        msmsTableView);

            var showBestInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show best in MS/MS table" };
            showBestInMsms.Click += (sender, args) =>
                                        TransferSelectedIds(modifiedPeptidesTableView, "Best MS/MS",
                                                            msmsTableView);

            modificationSpecificToolStrip.Items.Add(msmsButton);
            modificationSpecificToolStrip.Items.Add(showInProteinGroupsButton);
            modificationSpecificToolStrip.Items.Add(showInPeptidesButton);
            modificationSpecificToolStrip.Items.Add(showInEvidenceButton);
            modificationSpecificToolStrip.Items.Add(showInMsms);
            modificationSpecificToolStrip.Items.Add(showBestInMsms);
        }

        /// <summary>
        /// Same per-modification pattern, with the modification-specific peptides view as the
        /// source table.
        /// </summary>
        private void AddModificationSpecificButtonsMod(IList<string> mods)
        {
            if (mods != null)
            {
                for (int i = 0; i < mods.Count; i++)
                {
                    var showInSiteTable = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in " + mods[i] + " sites table" };
                    int i1 = i;
                    showInSiteTable.Click += (sender, args) =>
                                                 TransferSelectedIds(modifiedPeptidesTableView, mods[i1] + " site IDs",
                                                                     siteViews[i1]);
                    modificationSpecificToolStrip.Items.Add(showInSiteTable);
                }
            }
        }

        /// <summary>
        /// Builds the peptides toolbar; its transfer to the modification-specific table reads the
        /// plural "Mod. peptide IDs" column, whereas the evidence and MS/MS tables use the singular
        /// "Mod. peptide ID".
        /// </summary>
        private void AddPeptidesButtons()
        {
            // Show Ms/Ms
            var msmsButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Display best spectrum" };
            // When switched on with a viewer panel attached, the "Best MS/MS" of the selected
            // peptides is shown at once; PeptideGridViewSelectionChanged follows later selections
            // while the flag is on.
            msmsButton.Click += (sender, args) =>
                                 {
                                     DisplayMs2SpectrumFromPeptide = !DisplayMs2SpectrumFromPeptide;
                                     if (!DisplayMs2SpectrumFromPeptide)
                                     {
                                         
                                     }
                                     else if (ViewerMainPanel != null)
                                     {
                                         SelectMs2(GetMs2ScansFromPeptideSelection());
                                     }
                                 };

            var showInProteinGroupsButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in protein groups table" };
            showInProteinGroupsButton.Click += (sender, args) =>
                                                    TransferSelectedIds(peptidesTableView, "Protein group IDs",
                                                                        proteinGroupsTableView);

            var showInModifiedPeptidesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in mod. spec. pep. table" };
            showInModifiedPeptidesButton.Click += (sender, args) =>
                                                     TransferSelectedIds(peptidesTableView, "Mod. peptide IDs",
                                                                         modifiedPeptidesTableView);

            var showInEvidenceButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in evidence table" };
            showInEvidenceButton.Click += (sender, args) =>
                                             TransferSelectedIds(peptidesTableView, "Evidence IDs",
                                                                 evidenceTableView);

            var showInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in MS/MS table" };
            showInMsms.Click += (sender, args) =>
                                    TransferSelectedIds(peptidesTableView, "MS/MS IDs",
                                                        msmsTableView);

            var showBestInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show best in MS/MS table" };
            showBestInMsms.Click += (sender, args) =>
                                        TransferSelectedIds(peptidesTableView, "Best MS/MS",
                                                            msmsTableView);

            peptidesToolStrip.Items.Add(msmsButton);
            peptidesToolStrip.Items.Add(showInProteinGroupsButton);
            peptidesToolStrip.Items.Add(showInModifiedPeptidesButton);

            peptidesToolStrip.Items.Add(showInEvidenceButton);
            peptidesToolStrip.Items.Add(showInMsms);
            peptidesToolStrip.Items.Add(showBestInMsms);
        }

        /// <summary>
        /// Same per-modification pattern, with the peptides view as the source table.
        /// </summary>
        private void AddPeptidesButtonsMod(IList<string> mods)
        {
            if (mods != null)
            {
                for (int i = 0; i < mods.Count; i++)
                {
                    var showInSiteTable = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in " + mods[i] + " sites table" };
                    int i1 = i;
                    showInSiteTable.Click += (sender, args) =>
                                                 TransferSelectedIds(peptidesTableView, mods[i1] + " site IDs",
                                                                     siteViews[i1]);
                    peptidesToolStrip.Items.Add(showInSiteTable);
                }
            }
        }

        private ToolStrip GetMs3ScansButtons()
        {
            var toolStrip = new ToolStrip();

            return toolStrip;
        }

        /// <summary>
        /// Builds the MS/MS scans toolbar. Its toggle drives DisplaySelectedMs2Spectrum, a flag
        /// separate from the one used by the MS/MS identification table, and the peak-list buttons
        /// read the scan table's own "Scan index" and "Raw file" columns through
        /// GetMs2ScansTableSelection.
        /// </summary>
        private ToolStrip GetMsmsScansButtons()
        {
            var toolStrip = new ToolStrip();

            // Show Ms/Ms
            var showSelectedScanButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Display selected spectrum" };
            showSelectedScanButton.Click += (sender, args) =>
                                              {
                                                  DisplaySelectedMs2Spectrum = !DisplaySelectedMs2Spectrum;
                                                  if (!DisplaySelectedMs2Spectrum)
                                                  {
                                                      
                                                  }
                                                  else if (ViewerMainPanel != null)
                                                  {
                                                      SelectMs2(GetMs2ScansTableSelection());
                                                  }
                                              };

            var exportScanImagesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Export images" };
            exportScanImagesButton.Click += (sender, args) => ExportMsmsScans();

            var copyPeakListButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Copy peak list to clipboard" };
            copyPeakListButton.Click += (sender, args) =>
                                            {
                                                Dictionary<string, List<int>> toSelect = GetMs2ScansTableSelection();
                                                // As in the MS/MS table toolbar, the check counts
                                                // raw files: a multi-row selection within one file
                                                // passes, and only its first scan is copied.
                                                if (toSelect == null || toSelect.Count != 1)
                                                {
                                                    MessageBox.Show("Please select exactly one.");
                                                }
                                                else
                                                {
                                                    CopyPeakList(toSelect);
                                                }
                                            };
            var exportPeakListButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Export peak list" };
            exportPeakListButton.Click += (sender, args) =>
                                              {
                                                  Dictionary<string, List<int>> toSelect = GetMs2ScansTableSelection();
                                                  ExportPeakList(toSelect);
                                              };

            var showInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in MS/MS table" };
            // "MS/MS IDs" of the selected scans are selected as rows of the MS/MS identification
            // table.
            showInMsms.Click += (sender, args) =>
                                    TransferSelectedIds(msmsScansTableView, "MS/MS IDs",
                                                        msmsTableView);

            toolStrip.Items.Add(showSelectedScanButton);
            toolStrip.Items.Add(exportScanImagesButton);
            toolStrip.Items.Add(copyPeakListButton);
            toolStrip.Items.Add(exportPeakListButton);
            toolStrip.Items.Add(showInMsms);

            return toolStrip;
        }

        /// <summary>
        /// Builds the MS scans toolbar. Its toggle drives DisplaySelectedMs1Spectrum and sends the
        /// selection to ViewerMainPanel.SelectMs1 directly, because MS1 display does not go through
        /// SelectMs2; the null-conditional call makes it a no-op while no panel is attached.
        /// </summary>
        private ToolStrip GetMsScansButtons()
        {
            var toolStrip = new ToolStrip();

            // Show MS
            var showSelectedScanButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Display selected spectrum" };
            showSelectedScanButton.Click += (sender, args) =>
                                              {
                                                  DisplaySelectedMs1Spectrum = !DisplaySelectedMs1Spectrum;
                                                  if (!DisplaySelectedMs1Spectrum)
                                                  {
                                                      
                                                  }
                                                  else
                                                      ViewerMainPanel?.SelectMs1(GetMs1ScansTableSelection());
                                              };

            toolStrip.Items.Add(showSelectedScanButton);
            return toolStrip;
        }


        /// <summary>
        /// Builds the protein groups toolbar. Turning the sequence toggle on re-runs the selection
        /// handler so that the current selection appears at once; turning it off clears the
        /// sequence window when a viewer panel is attached.
        /// </summary>
        private void AddProteinGroupButtons()
        {
            // Show protein sequences
            var showProteinSequencesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Show protein sequences" };
            showProteinSequencesButton.Click += (sender, args) =>
                                                 {
                                                     ShowProteinSequences = !ShowProteinSequences;
                                                     // The background is reset to the unselected colour
                                                     // on every click, so the checked look comes only
                                                     // from CheckOnClick.
                                                     showProteinSequencesButton.BackColor = MaxQuantUtil.unselectedColor;
                                                     if (ShowProteinSequences)
                                                     {
                                                         ProteinGroupsTableSelectionChanged();
                                                     }
                                                     else
                                                     {
                                                         if (ViewerMainPanel != null)
                                                         {
                                                             // Five empty parallel arrays make the sequence
                                                             // window show nothing, since it is given zero
                                                             // groups.
                                                             UpdateSequenceWindow(new int[0], new string[0][],new int[0][],new bool[0][], new int[0][]);
                                                         }
                                                     }
                                                 };
            var showInPeptidesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in peptide table" };
            showInPeptidesButton.Click += (sender, args) =>
                                            TransferSelectedIds(proteinGroupsTableView, "Peptide IDs",
                                                                peptidesTableView);

            var showInModifiedPeptidesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in mod. spec. pep. table" };
            showInModifiedPeptidesButton.Click += (sender, args) =>
                                                     TransferSelectedIds(proteinGroupsTableView, "Mod. peptide IDs",
                                                                         modifiedPeptidesTableView);

            var showInEvidenceButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in evidence table" };
            showInEvidenceButton.Click += (sender, args) =>
                                             TransferSelectedIds(proteinGroupsTableView, "Evidence IDs",
                                                                 evidenceTableView);

            var showInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in MS/MS table" };
            showInMsms.Click += (sender, args) =>
                                    TransferSelectedIds(proteinGroupsTableView, "MS/MS IDs",
                                                        msmsTableView);
    
            var showBestInMsms = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show best in MS/MS table" };
            showBestInMsms.Click += (sender, args) =>
                                    TransferSelectedIds(proteinGroupsTableView, "Best MS/MS",
                                                        msmsTableView);

            proteinGroupToolStrip.Items.Add(showProteinSequencesButton);
            proteinGroupToolStrip.Items.Add(showInPeptidesButton);
            proteinGroupToolStrip.Items.Add(showInModifiedPeptidesButton);
            proteinGroupToolStrip.Items.Add(showInEvidenceButton);
            proteinGroupToolStrip.Items.Add(showInMsms);
            proteinGroupToolStrip.Items.Add(showBestInMsms);
        }

        private void AddProteinGroupButtonsMod(IList<string> mods)
        {
            if (mods != null)
            {
                for (int i = 0; i < mods.Count; i++)
                {
                    var showInSiteTable = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = "Show in " + mods[i] + " sites table" };
                    int i1 = i;
                    showInSiteTable.Click += (sender, args) =>
                                                 TransferSelectedIds(proteinGroupsTableView, mods[i1] + " site IDs",
                                                                     siteViews[i1]);
                    proteinGroupToolStrip.Items.Add(showInSiteTable);
                }
            }
        }

        /// <summary>
        /// Adds the content before the toolstrip. In Windows Forms, the control added last sits at
        /// the back of the z-order and is docked first, so the strip, docked to the top by default,
        /// takes the top edge and the filled view takes the remaining space. A null strip leaves
        /// the content alone on the page.
        /// </summary>
        private static TabPage CreateTabPage(string text, Control content, ToolStrip toolStrip)
        {
            var tabPage = new TabPage
                                          {
                                              Text = text,
                                              Dock = DockStyle.Fill,
                                              Margin = new Padding(0)
                                          };
            tabPage.Controls.Add(content);
            if (toolStrip != null)
            {
                tabPage.Controls.Add(toolStrip);
            }
            return tabPage;
        }


        /// <summary>
        /// Enables the pages of the top-level and scans tab controls only; pages inside the
        /// identifications, features and metadata tab controls are not touched here.
        /// </summary>
        public void Enable()
        {
            foreach (TabPage page in toplevelTabControl.Controls)
            {
                page.Enabled = true;
            }
            foreach (TabPage page in scansTabControl.Controls)
            {
                page.Enabled = true;
            }
        }

        /// <summary>
        /// The viewer that displays spectra and maps. Most handlers check it for null, but
        /// SelectMs2(Dictionary), the export and copy paths, ShowEvidenceInMap1 and ClearTables use
        /// it without a check.
        /// </summary>
        public ViewerControl ViewerMainPanel { get; set; }

        
        /// <summary>
        /// Shared factory for a plain, non-toggling toolbar button that runs the given action on
        /// click.
        /// </summary>
        private static ToolStripButton GetStandardButon(string text, Action action)
        {
            var showInPeptidesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, Text = text };
            showInPeptidesButton.Click += (sender, args) => action();
            return showInPeptidesButton;
        }

        /// <summary>
        /// Flips DisplaySelectedMs2Spectrum2, the flag that MsmsTableViewSelectionChanged checks;
        /// when it turns on with a viewer panel attached, the current MS/MS table selection is
        /// shown at once.
        /// </summary>
        private void DisplaySelectedSpectrumButtonClick()
        {
            DisplaySelectedMs2Spectrum2 = !DisplaySelectedMs2Spectrum2;
            if (!DisplaySelectedMs2Spectrum2)
            {
                
            }
            else if (ViewerMainPanel != null)
            {
                SelectMs2(GetMsmsTableViewSelection());
            }
        }


        /// <summary>
        /// Selects, in the MS/MS scans view, every row whose raw file equals fileName exactly
        /// (case-sensitive) and whose scan index is in inds, then moves the view to them. For
        /// example, with inds {5, 9} and rows (A,5), (B,5), (A,9), calling it for file A selects
        /// rows 0 and 2. Rows with a null or "nan" scan index, or a null raw file, are skipped.
        /// When the scans view has no model, nothing happens.
        /// </summary>
        internal void SelectMs2(string fileName, int[] inds)
        {
            // A hash set makes the membership test constant time per row; duplicate indices
            // collapse.
            HashSet<int> hash = new HashSet<int>(inds);
            List<int> selection = new List<int>();
            ITableModel scansTableModel = msmsScansTableView.TableModel;
            if (scansTableModel == null)
            {
                
            }
            else
            {
                for (int row = 0; row < scansTableModel.RowCount; row++)
                {
                    object value = scansTableModel.GetEntry(row, "Scan index");
                    if (value == null)
                    {
                        continue;
                    }
                    // The text check runs before Convert.ToInt32, which would throw on "nan";
                    // ToLower makes "NaN" and "NAN" match as well.
                    if (value.ToString().ToLower().Equals("nan"))
                    {
                        continue;
                    }
                    int ind = Convert.ToInt32(value);
                    value = scansTableModel.GetEntry(row, "Raw file");
                    if (value == null)
                    {
                        continue;
                    }
                    string rawFile = Convert.ToString(value);
                    if (!fileName.Equals(rawFile))
                    {
                        continue;
                    }
                    
                    if (hash.Contains(ind))
                    {
                        selection.Add(row);
                    }
                }
                msmsScansTableView.SetSelectedRowsAndMove(selection);
            }
        }

        /// <summary>
        /// Shows one raw file's scans from a per-file selection. The file currently selected in the
        /// viewer wins when it is among the keys; otherwise the sole key is used when there is
        /// exactly one. With several keys and none of them current, nothing is selected, so
        /// {"A":[3], "B":[7]} while file C is shown returns without change. The MS/MS tab is made
        /// visible before that choice, even when it ends in an early return.
        /// </summary>
        internal void SelectMs2(Dictionary<string, List<int>> toSelect)
        {
            if (toSelect == null)
            {
                return;
            }
            ViewerMainPanel.EnsureMs2TabVisible();
            string fileName;
            if (toSelect.ContainsKey(ViewerMainPanel.GetSelectedFileName()))
            {
                fileName = ViewerMainPanel.GetSelectedFileName();
            }
            else
                if (toSelect.Count == 1)
                {
                    string s = null;
                    // Takes the only key; the loop exits on its first pass.
                    foreach (string str in toSelect.Keys)
                    {
                        s = str;
                        break;
                    }
                    fileName = s;
                }
                else
                {
                    return;
                }

            // An empty key selects no file, so the method stops before touching the session.
            if (String.IsNullOrEmpty(fileName))
            {
                return;
            }
            // The file is selected before SelectedFileIndex is read below, so the session receives
            // the index of the file that was just chosen; the old selection is cleared so only
            // these scans remain selected.
            ViewerMainPanel.SelectFile(fileName);
            ViewerMainPanel.ServerSession.ClearMs2Selection();

            bool sel = ViewerMainPanel.ServerSession.SelectMs2(toSelect[fileName], ViewerMainPanel.SelectedFileIndex,
                                                               ViewerMainPanel.Positive);
            // The viewer refreshes only when the session reports that a selection was made.
            if (sel)
            {
                ViewerMainPanel.Ms2SelectionChanged();
            }
        }

        /// <summary>
        /// Needs SequenceWindow and ViewerMainPanel to be set. A new display model over the current
        /// server session is built on each call, and the protein set factory is passed on so the
        /// window can create proteins itself.
        /// </summary>
        private void UpdateSequenceWindow(int[] groupIndices, string[][] proteinIds, int[][] pepIds, bool[][] razor, int[][] proteinLengths)
        {
            SequenceWindow.UpdateSequenceDisplay(groupIndices, proteinIds, pepIds, razor, proteinLengths, createProteinSet,
                                                   new SequenceDisplayModel(ViewerMainPanel.ServerSession));
        }


        /// <summary>
        /// Loads all result tables for a combined folder. It returns without changing anything when
        /// the session has no shotgun parameters or no variable-modification list. The site tab
        /// pages are created before FillTables because SetSiteTables loops over siteViews, and
        /// SequenceWindow.Init runs after the tables are filled. Invalidate(true) repaints the
        /// child controls as well.
        /// </summary>
        public void SetResultTables(string combinedFolder, IServerSessionProxy serverSession)
        {
            // A direct cast: a parameter object of another type throws InvalidCastException here,
            // before any tab page is added.
            MaxQuantParams mqpar1 = (MaxQuantParams) serverSession.GetShotgunMqParams();
            if (mqpar1 == null)
            {
                return;
            }
            if (serverSession.AllVarMods == null)
            {
                return;
            }

            AddSiteTabPages(serverSession);

            mqpar = mqpar1;

            // The lambda defers creation: nothing is opened until the sequence window calls it,
            // and the path is the combined folder plus the "ps" entry.
            createProteinSet = () =>
                               new ProteinSet(combinedFolder + Path.DirectorySeparatorChar + "ps");

            FillTables(combinedFolder, serverSession, mqpar1);
           
            SequenceWindow.Init(serverSession.ShotgunGetAllFeatureTypes());

            Invalidate(true);
        }

        /// <summary>
        /// Sizes the four parallel per-modification arrays to the modification count, starts every
        /// site at ShowMsmsFromSite.None with sequences off, and appends one tab page with a table
        /// view per modification. With zero modifications the arrays are empty and no site page is
        /// added.
        /// </summary>
        private void AddSiteTabPages(ICombinedDataProvider combinedData)
        {
            string[] mods = combinedData.GetInternalModifications();
            this.showMsmsFromSite = new ShowMsmsFromSite[mods.Length];
            this.showProteinSequencesFromSite = new bool[mods.Length];
            for (int i = 0; i < showMsmsFromSite.Length; i++)
            {
                showMsmsFromSite[i] = ShowMsmsFromSite.None;
            }
            this.siteTables = new VirtualDataTable[mods.Length];
            this.siteViews = new TableView[mods.Length];
            for (int i = 0; i < mods.Length; i++)
            {
                this.siteViews[i] = AddTabPage(mods[i], i);
            }
        }

        /// <summary>
        /// Creates one site tab with its table view and toolbar and returns the view; the caller
        /// stores it at siteIndex. TabIndex is the keyboard focus order, not the page position. The
        /// split button offers three mutually exclusive spectrum modes, and every transfer button
        /// reads a column of the site table at click time through siteViews[siteIndex].
        /// </summary>
        private TableView AddTabPage(string mod, int siteIndex)
        {
            var tabPage = new TabPage
                            {
                                TabIndex = siteIndex, 
                                Text = mod,
                                Margin = new Padding(0),
                                Dock = DockStyle.Fill
                            };
            TableView tableView = new TableView { Margin = new Padding(0), Dock = DockStyle.Fill };
            this.identificationsTabControl.Controls.Add(tabPage);
            tabPage.Controls.Add(tableView);
            ToolStrip toolStrip = new ToolStrip();
            // The button text mirrors the chosen mode, and the "None" item starts checked to match
            // the initial ShowMsmsFromSite.None.
            var dropDownButton = new ToolStripSplitButton { Width = 113, Height = 20, Text = "None", Margin = new Padding(0, 1, 1, 1), ToolTipText = "Which peaks to show" };

            var noneItem = new ToolStripMenuItem { Text = "None", Checked = true};
            var bestIdItem = new ToolStripMenuItem { Text = "Best identified" };
            var bestLocItem = new ToolStripMenuItem { Text = "Best localized" };
            noneItem.Click += (sender, args) =>
                                  {
                                      dropDownButton.Text = "None";
                                      noneItem.Checked = true;
                                      bestIdItem.Checked = false;
                                      bestLocItem.Checked = false;
                                      // Firing the selection change re-runs the site selection
                                      // handler so that the new mode takes effect on the current
                                      // selection without reselecting.
                                      showMsmsFromSite[siteIndex] = ShowMsmsFromSite.None;
                                      siteViews[siteIndex].FireSelectionChange();
                                  };
            bestIdItem.Click += (sender, args) =>
                                    {
                                        dropDownButton.Text = "Best identified";
                                        noneItem.Checked = false;
                                        bestIdItem.Checked = true;
                                        bestLocItem.Checked = false;
                                        showMsmsFromSite[siteIndex] = ShowMsmsFromSite.BestIdentified;
                                        siteViews[siteIndex].FireSelectionChange();

                                    };
            bestLocItem.Click += (sender, args) =>
                                    {
                                        dropDownButton.Text = "Best localized";
                                        noneItem.Checked = false;
                                        bestIdItem.Checked = false;
                                        bestLocItem.Checked = true;
                                        showMsmsFromSite[siteIndex] = ShowMsmsFromSite.BestLocalized;
                                        siteViews[siteIndex].FireSelectionChange();
                                    };
            dropDownButton.DropDownItems.Add(noneItem);
            dropDownButton.DropDownItems.Add(bestIdItem);
            dropDownButton.DropDownItems.Add(bestLocItem);

            toolStrip.Items.Add(dropDownButton);

            var showProteinSequencesButton = new ToolStripButton { Width = 150, Height = 22, BackColor = MaxQuantUtil.unselectedColor, CheckOnClick = true, Text = "Show protein sequences" };
            // Per-site version of the protein sequence toggle: switching on re-runs the site
            // selection handler, and switching off clears the sequence window when a viewer panel
            // is attached.
            showProteinSequencesButton.Click += (sender, args) =>
                                                  {
                                                      showProteinSequencesFromSite[siteIndex] = !showProteinSequencesFromSite[siteIndex];
                                                      if (showProteinSequencesFromSite[siteIndex])
                                                      {
                                                          siteViews[siteIndex].FireSelectionChange();
                                                      }
                                                      else
                                                      {
                                                          if (ViewerMainPanel != null)
                                                          {
                                                              UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][]);
                                                          }
                                                      }
                                                  };
            toolStrip.Items.Add(showProteinSequencesButton);

            toolStrip.Items.Add(GetStandardButon("Show in protein groups table", () => TransferSelectedIds(siteViews[siteIndex], "Protein group IDs",
                                                                proteinGroupsTableView)));

            toolStrip.Items.Add(GetStandardButon("Show in peptide table", () => TransferSelectedIds(siteViews[siteIndex], "Peptide IDs",
                                                                peptidesTableView)));

            toolStrip.Items.Add(GetStandardButon("Show in mod. spec. pep. table", () => TransferSelectedIds(siteViews[siteIndex], "Mod. peptide IDs",
                                                                modifiedPeptidesTableView)));

            toolStrip.Items.Add(GetStandardButon("Show in evidence table", () => TransferSelectedIds(siteViews[siteIndex], "Evidence IDs",
                                                                evidenceTableView)));

            toolStrip.Items.Add(GetStandardButon("Show in msms table", () => TransferSelectedIds(siteViews[siteIndex], "MS/MS IDs",
                                                                msmsTableView)));

            // "Best score MS/MS ID" and "Best localization MS/MS ID" are the same columns the
            // selection handler reads for the best identified and best localized modes.
            toolStrip.Items.Add(GetStandardButon("Show best identified in msms table", () => TransferSelectedIds(siteViews[siteIndex], "Best score MS/MS ID",
                                                                msmsTableView)));

            toolStrip.Items.Add(GetStandardButon("Show best localized in msms table", () => TransferSelectedIds(siteViews[siteIndex], "Best localization MS/MS ID",
                                                                msmsTableView)));

            tabPage.Controls.Add(toolStrip);
            return tableView;
        }

        /// <summary>
        /// Builds the protein groups model only when proteinGroups.ser exists under serFolder; any
        /// exception during construction is swallowed, and the view keeps the model it had. The
        /// selection handler is attached in every case, so it runs even without a model;
        /// GroupIndices handles that by returning empty arrays.
        /// </summary>
        private void SetProteinGroupTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "proteinGroups.ser"))
                {
                    this.proteinGroupTable = new ProteinGroupTable(serverSession);
                    ProteinGroupTable.CreateColumns(this.proteinGroupTable, serverSession, mqpar1,
                                                    serverSession.HasProteinNames, serverSession.HasGeneNames,
                                                    serverSession.GetInternalModifications());
                    this.proteinGroupsTableView.TableModel = this.proteinGroupTable;
                }
            }
            catch (Exception)
            {
            }
            // Attached outside the try, so a failed or missing table still gets the handler. Each
            // call to this method adds another subscription.
            proteinGroupsTableView.SelectionChanged += (sender, e) => ProteinGroupsTableSelectionChanged();
        }
        
        /// <summary>
        /// Same pattern for peptides.ser; the handler only acts while DisplayMs2SpectrumFromPeptide
        /// is on.
        /// </summary>
        private void SetPeptideTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "peptides.ser"))
                {
                    VirtualDataTable peptideGridView = new PeptideTable(serverSession);
                    PeptideTable.CreateColumns(peptideGridView, serverSession, mqpar1);
                    this.peptidesTableView.TableModel = peptideGridView;
                }
            }
            catch (Exception)
            {
            }
            peptidesTableView.SelectionChanged += (sender, e) => PeptideGridViewSelectionChanged();
        }

        /// <summary>
        /// Same pattern for modificationSpecificPeptides.ser.
        /// </summary>
        private void SetModifiedPeptideTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "modificationSpecificPeptides.ser"))
                {
                    VirtualDataTable peptideGridView = new ModificationSpecificPeptideTable(serverSession);
                    ModificationSpecificPeptideTable.CreateColumns(peptideGridView, serverSession, mqpar1);
                    this.modifiedPeptidesTableView.TableModel = peptideGridView;
                }
            }
            catch (Exception)
            {
            }
            modifiedPeptidesTableView.SelectionChanged += (sender, e) => ModPeptideGridViewSelectionChanged();
        }
        
        /// <summary>
        /// Same pattern for evidence.ser; its handler serves both the spectrum toggle and the map
        /// toggle.
        /// </summary>
        private void SetEvidenceTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "evidence.ser"))
                {
                    VirtualDataTable evidenceGridView = new EvidenceTable(serverSession);
                    EvidenceTable.CreateColumns(evidenceGridView, serverSession, mqpar1);
                    this.evidenceTableView.TableModel = evidenceGridView;
                }
            }
            catch (Exception)
            {}
            this.evidenceTableView.SelectionChanged += (sender, e) => EvidenceTableSelectionChanged();
        }
        
        /// <summary>
        /// Same pattern for msms.ser; the model is also kept in msmsTable.
        /// </summary>
        private void SetMsmsTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "msms.ser"))
                {
                    this.msmsTable = new MsmsTable(serverSession);
                    MsmsTable.CreateColumns(this.msmsTable, serverSession, mqpar1);
                    this.msmsTableView.TableModel = this.msmsTable;
                }
            }
            catch (Exception)
            {
            }
            this.msmsTableView.SelectionChanged += MsmsTableViewSelectionChanged;
        }

        /// <summary>
        /// Chooses the model type from HasTims: a TIMS run gets AllPeptidesTimsTable, whose columns
        /// are built from the parameters only, and any other run gets AllPeptidesTable, whose
        /// columns also need the amino acid list parsed from the session letters.
        /// </summary>
        private void SetAllPeptidesTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "allPeptides.ser"))
                {
                    AminoAcid[] aas = AminoAcids.FromLetters(serverSession.AllAas);
                    VirtualDataTable allPeptidesTable = mqpar1.HasTims ? (VirtualDataTable)new AllPeptidesTimsTable("AllPeptides", serverSession) : new AllPeptidesTable("AllPeptides", serverSession);
                    if (mqpar1.HasTims)
                    {
                        AllPeptidesTimsTable.CreateColumns(allPeptidesTable, mqpar1);
                    }
                    else
                    {
                        AllPeptidesTable.CreateColumns(allPeptidesTable, serverSession, aas, mqpar1);
                    }
                    allPeptidesTableView.TableModel = allPeptidesTable;
                }
                
                // Unlike most Set... methods, the subscription sits inside the try: it is added
                // whether or not the file exists, but it is skipped when table construction
                // throws.
                allPeptidesTableView.SelectionChanged += AllPeptidesTableViewSelectionChanged;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The MS scans handler is subscribed only when msScans.ser exists and the model was built
        /// without an exception.
        /// </summary>
        private void SetMsScansTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "msScans.ser"))
                {
                    VirtualDataTable msScansTable = new MsScansTable("MsScans", serverSession);
                    MsScansTable.CreateColumns(msScansTable, serverSession, mqpar1);
                    msScansTableView.TableModel = msScansTable;
                    msScansTableView.SelectionChanged += MsScansTableViewSelectionChanged;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same pattern for msmsScans.ser; the model is kept in msmsScansTable, and
        /// SelectMs2(fileName, inds) searches it through the view.
        /// </summary>
        private void SetMsMsScansTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "msmsScans.ser"))
                {
                    this.msmsScansTable = new MsmsScansTable("MsmsScans", serverSession);
                    MsmsScansTable.CreateColumns(msmsScansTable, serverSession, mqpar1);
                    msmsScansTableView.TableModel = msmsScansTable;
                }
            }
            catch (Exception)
            {
            }
            this.msmsScansTableView.SelectionChanged += (sender, e) => MsmsScansTableSelectionChanged();
        }

        /// <summary>
        /// Same pattern for ms3Scans.ser; the handler attached here does nothing.
        /// </summary>
        private void SetMs3ScansTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                if (File.Exists(serFolder + Path.DirectorySeparatorChar + "ms3Scans.ser"))
                {
                    VirtualDataTable ms3ScansTable = new Ms3ScansTable("Ms3Scans", serverSession);
                    Ms3ScansTable.CreateColumns(ms3ScansTable, serverSession, mqpar1);
                    ms3ScansTableView.TableModel = ms3ScansTable;
                }
            }
            catch (Exception)
            {}
            ms3ScansTableView.SelectionChanged += (sender, e) => Ms3ScansGridViewSelectionChanged();
        }

        /// <summary>
        /// Builds one site model per site view, using the modification at the same index and
        /// telling the columns whether that modification is an LFQ occupancy modification. An
        /// exception for one site is swallowed, so the remaining sites still load, but the failed
        /// site gets no selection handler.
        /// </summary>
        private void SetSiteTables(IServerSessionProxy serverSession, IList<string> mods, MaxQuantParams mqpar1)
        {
            for (int i = 0; i < this.siteViews.Length; i++)
            {
                // Copied so that each handler captures its own site index rather than the shared
                // loop variable.
                int i2 = i;
                try
                {
                    this.siteTables[i] = new SiteTable(serverSession, mods[i], i);
                    SiteTable.CreateColumns(this.siteTables[i], serverSession, mods[i], mqpar1, mqpar1.IsLfqOccModification(mods[i]));
                    this.siteViews[i].TableModel = this.siteTables[i];
                    this.siteViews[i].ColumnHeaderHeight = 47;
                    // The site selection handler. When a spectrum mode is set, the chosen
                    // best-MS/MS column is read and those IDs are used as row indices of the MS/MS
                    // table to build the scan selection. When sequences are on for this site, the
                    // "Protein group IDs" are selected as rows of the protein groups view, and the
                    // sequence window is refreshed only if the protein groups toggle is also on.
                    // Otherwise the sequence window is cleared.
                    siteViews[i2].SelectionChanged += (o, args) =>
                                                         {
                                                             if (showMsmsFromSite[i2] != ShowMsmsFromSite.None)
                                                             {
                                                                 if (ViewerMainPanel != null)
                                                                 {
                                                                     int[] bestFit =
                                                                         GetSelectedIds(siteViews[i2], showMsmsFromSite[i2] == ShowMsmsFromSite.BestIdentified ? 
                                                                          "Best score MS/MS ID" : "Best localization MS/MS ID"
                                                                         );
                                                                     SelectMs2(GetMsmsTableViewSelection(bestFit));
                                                                 }
                                                             }
                                                             if (showProteinSequencesFromSite[i2])
                                                             {
                                                                 int[] ids = GetSelectedIds(siteViews[i2], "Protein group IDs");
                                                                 // The IDs are passed as row indices, which relies on
                                                                 // row i of the protein groups table holding group ID
                                                                 // i.
                                                                 proteinGroupsTableView.SetSelectedRowsAndMove(ids);
                                                                 ProteinGroupsTableSelectionChanged();
                                                             }
                                                             else
                                                             {
                                                                 if (ViewerMainPanel != null)
                                                                 {
                                                                     UpdateSequenceWindow(new int[0], new string[0][], new int[0][],new bool[0][],  new int[0][]);
                                                                 }
                                                             }
                                                         };
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Loads every table from the "ser" subfolder of the combined folder. Each Set... call
        /// checks its own file and swallows its own errors, so a missing or broken file leaves only
        /// that view without data. The site tables come after the identification tables and use the
        /// modification list fetched here.
        /// </summary>
        private void FillTables(string combinedFolder, IServerSessionProxy serverSession, MaxQuantParams mqpar1)
        {
            string[] mods = serverSession.GetInternalModifications();
            var serFolder = Path.Combine(combinedFolder, "ser");

            this.SetProteinGroupTable(serverSession, mqpar1, serFolder);
            this.SetPeptideTable(serverSession, mqpar1, serFolder);
            this.SetModifiedPeptideTable(serverSession, mqpar1, serFolder);
            this.SetEvidenceTable(serverSession, mqpar1, serFolder);
            this.SetMsmsTable(serverSession, mqpar1, serFolder);
            this.SetAllPeptidesTable(serverSession, mqpar1, serFolder);
            
            this.SetMsScansTable(serverSession, mqpar1, serFolder);
            this.SetMsMsScansTable(serverSession, mqpar1, serFolder);
            this.SetMs3ScansTable(serverSession, mqpar1, serFolder);
            
            SetSiteTables(serverSession, mods, mqpar1);

            this.SetSummaryTable(serverSession, mqpar1, serFolder);
            this.SetMzRangeTable(serverSession, serFolder);
            this.SetParameterTable(serverSession, serFolder);
        }

        /// <summary>
        /// Loads parameters.ser; its columns are built without the session or run parameters.
        /// </summary>
        private void SetParameterTable(IServerSessionProxy serverSession, string serFolder)
        {
            try
            {
                if (File.Exists(Path.Combine(serFolder, "parameters.ser")))
                {
                    VirtualDataTable parameterGridView = new ParameterTable("Parameters", serverSession);
                    ParameterTable.CreateColumns(parameterGridView);
                    this.parametersTableView.TableModel = parameterGridView;
                }
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Loads summary.ser into the summary view; a missing file or an exception leaves the view
        /// as it was.
        /// </summary>
        private void SetSummaryTable(IServerSessionProxy serverSession, MaxQuantParams mqpar1, string serFolder)
        {
            try
            {
                var path = Path.Combine(serFolder, "summary.ser");
                if (File.Exists(path))
                {
                    VirtualDataTable summary = new SummaryTable("Summary", serverSession);
                    SummaryTable.CreateColumns(summary, serverSession, mqpar1);
                    this.summaryTableView.TableModel = summary;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Loads mzRange.ser; as with the other metadata tables, no selection handler is attached.
        /// </summary>
        private void SetMzRangeTable(IServerSessionProxy serverSession, string serFolder)
        {
            try
            {
                var path = Path.Combine(serFolder, "mzRange.ser");
                if (File.Exists(path))
                {
                    VirtualDataTable mzRange = new MzRangeTable("MzRange", serverSession);
                    MzRangeTable.CreateColumns(mzRange, serverSession);
                    this.mzRangeTableView.TableModel = mzRange;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Turns MS/MS table rows into a map from raw file to "Scan index" values, keeping the row
        /// order and any duplicates. For example, rows (R1, 12), (R2, 7), (R1, 40) give {"R1":[12,
        /// 40], "R2":[7]}. Rows with a null raw file or scan index are skipped; other values are
        /// cast directly, so they must already be a string and an int. The caller supplies the
        /// rows, which lets the site handler pass MS/MS IDs in place of selected rows.
        /// </summary>
        private Dictionary<string, List<int>> GetMsmsTableViewSelection(IEnumerable<int> rows)
        {
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            ITableModel gridView = msmsTableView.TableModel;
            foreach (int row in rows)
            {
                object value = gridView.GetEntry(row, "Raw file");
                if (value == null)
                {
                    continue;
                }
                var rawfile = (string) value;
                value = gridView.GetEntry(row, "Scan index");
                if (value == null)
                {
                    continue;
                }
                var scanNumber = (int) value;
                if (!toSelect.ContainsKey(rawfile))
                {
                    toSelect.Add(rawfile, new List<int>());
                }
                toSelect[rawfile].Add(scanNumber);
            }
            return toSelect;
        }


        /// <summary>
        /// Like the method above, but it reads "Scan number" instead of "Scan index" and keeps each
        /// row together with its scan number, so ExportMsms can reselect that row and name the file
        /// after the scan number.
        /// </summary>
        private Dictionary<string, List<Tuple<int,int>>> GetMsmsTableSelection()
        {
            int[] rows = msmsTableView.GetSelectedRows();
            Dictionary<string, List<Tuple<int, int>>> toSelect = new Dictionary<string, List<Tuple<int, int>>>();
            ITableModel gridView = msmsTableView.TableModel;
            foreach (int row in rows)
            {
                object value = gridView.GetEntry(row, "Raw file");
                if (value == null)
                {
                    continue;
                }
                var rawfile = (string)value;
                value = gridView.GetEntry(row, "Scan number");
                if (value == null)
                {
                    continue;
                }
                var scanNumber = (int)value;
                if (!toSelect.ContainsKey(rawfile))
                {
                    toSelect.Add(rawfile, new List<Tuple<int, int>>());
                }
                toSelect[rawfile].Add(new Tuple<int, int>(row, scanNumber));
            }
            return toSelect;
        }

        /// <summary>
        /// Shorthand that uses the MS/MS view's current selection.
        /// </summary>
        private Dictionary<string, List<int>> GetMsmsTableViewSelection()
        {
            return GetMsmsTableViewSelection(msmsTableView.GetSelectedRows());
        }


        /// <summary>
        /// Groups the selected MS/MS scan rows by raw file, reading "Scan index" with Convert so
        /// numeric column types other than int are accepted; rows with a null value in either
        /// column are skipped.
        /// </summary>
        public Dictionary<string, List<int>> GetMs2ScansTableSelection()
        {
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            ITableModel scansTableModel = msmsScansTableView.TableModel;
            foreach (int row in msmsScansTableView.GetSelectedRows())
            {
                object value = scansTableModel.GetEntry(row, "Scan index");
                if (value == null)
                {
                    continue;
                }
                int ind = Convert.ToInt32(value);

                value = scansTableModel.GetEntry(row, "Raw file");
                if (value == null)
                {
                    continue;
                }
                string rawFile = Convert.ToString(value);

                if (!toSelect.ContainsKey(rawFile))
                {
                    toSelect.Add(rawFile, new List<int>());
                }
                toSelect[rawFile].Add(ind);
            }
            return toSelect;
        }


        /// <summary>
        /// MS1 counterpart of GetMs2ScansTableSelection, reading the MS scans view; the result goes
        /// to ViewerMainPanel.SelectMs1.
        /// </summary>
        public Dictionary<string, List<int>> GetMs1ScansTableSelection()
        {
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            ITableModel scansTableModel = msScansTableView.TableModel;
            foreach (int row in msScansTableView.GetSelectedRows())
            {
                object value = scansTableModel.GetEntry(row, "Scan index");
                if (value == null)
                {
                    continue;
                }
                int ind = Convert.ToInt32(value);

                value = scansTableModel.GetEntry(row, "Raw file");
                if (value == null)
                {
                    continue;
                }
                string rawFile = Convert.ToString(value);

                if (!toSelect.ContainsKey(rawFile))
                {
                    toSelect.Add(rawFile, new List<int>());
                }
                toSelect[rawFile].Add(ind);
            }
            return toSelect;
        }

        /// <summary>
        /// Collects the IDs held in one column over the selected rows. A cell may be an int or a
        /// semicolon-separated string; null, DBNull, empty strings and negative IDs are skipped,
        /// and duplicates are removed by ArrayUtils.UniqueValues. For example, cells "3;5", 5 and
        /// -1 give {3, 5}. Every string part must parse as an integer, and a cell of any other type
        /// fails the string cast.
        /// </summary>
        private static int[] GetSelectedIds(TableView gridView, string name)
        {
            ITableModel model = gridView.TableModel;
            List<int> ids = new List<int>();
            foreach (int row in gridView.GetSelectedRows())
            {
                object value = model.GetEntry(row, name);
                if (value == null || value is DBNull)
                {
                    continue;
                }
                if (value is int)
                {
                    int id1 = (int)value;
                    if (id1 < 0)
                    {
                        continue;
                    }
                    ids.Add(id1);
                }
                else
                {
                    string ids1 = (string)value;
                    if (ids1.Length == 0)
                    {
                        continue;
                    }
                    string[] splitIds = ids1.Split(';');
                    foreach (string id in splitIds)
                    {
                        int i = Int32.Parse(id);
                        if (i < 0)
                        {
                            continue;
                        }
                        ids.Add(i);
                    }
                }
            }
            return ArrayUtils.UniqueValues(ids.ToArray());
        }

        /// <summary>
        /// The collected IDs are selected as row indices of the destination view, which relies on
        /// row i holding ID i there; BringSelectionToTop then shows the selected rows.
        /// </summary>
        private static void TransferSelectedIds(TableView source, string name, TableView dest)
        {
            int[] sel = GetSelectedIds(source, name);
            dest.SetSelectedRows(sel);
            dest.BringSelectionToTop();
        }

        /// <summary>
        /// Writes the chosen scans to a peak list file in two passes. The first pass opens each raw
        /// file once, maps each scan index to its scan number, reads precursor charge, m/z, type
        /// and fragmentation, and files a comma-joined record under the Molecule.ConvertToMass key
        /// of a SortedList, so records come out ordered by that key (845.3 before 1200.6). The
        /// second pass parses each record back, reopens its raw file, reads the filtered spectrum
        /// and writes one block. A cancelled dialog returns before any file is touched.
        /// </summary>
        private void ExportPeakList(Dictionary<string, List<int>> toSelect)
        {
            SaveFileDialog saveDlg = new SaveFileDialog {Filter = "Andromeda peak list (*.apl)|*.apl"};
            string fileName = null;
            if (saveDlg.ShowDialog() == DialogResult.OK)
            {
                fileName = saveDlg.FileName;
            }
            if (fileName == null) return;
            // An existing file is deleted so that FileMode.CreateNew, which fails on an existing
            // file, can create it again.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            System.IO.FileStream stream = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.Write);
            StreamWriter writer = new StreamWriter(stream);

            // Copying the keys into a list gives each raw file a stable index, which the records
            // store instead of the file name.
            List<string> rawFiles = new List<string>();
            foreach (string rawFile in toSelect.Keys)
            {
                rawFiles.Add(rawFile);
            }
            SortedList<double, List<string>> selectedMs2Scans = new SortedList<double, List<string>>();

            for (int i = 0; i < rawFiles.Count; i++)
            {
                string rf = rawFiles[i];
                // Always reads through GetPosLayer, independent of ViewerMainPanel.Positive.
                RunLayer posFiles = new Run(ViewerMainPanel.GetRawfilePath(rf)).GetPosLayer();
                for (int j = 0; j < toSelect[rf].Count; j++)
                {
                    int ind = toSelect[rf][j];
                    int scanNumber = posFiles.RawFileLayer.Ms2ScanNumbers[ind];
                    byte charge;
                    double mz;
                    byte precursorType;
                    posFiles.GetPrecursorInfo(out charge, out mz, out precursorType, scanNumber, mqpar.ms2PrecursorShift);
                    FragmentationTypeEnum fragType = posFiles.RawFileLayer.GetMs2FragmentationType(posFiles.RawFileLayer.GetMs2IndexFromScanNumber(scanNumber));
                    string precString;
                    // Precursor types 0, 1 and 2 map to the tags "_multi_", "_iso_" and "_peak_";
                    // any other value throws and stops the whole export with the file left open.
                    switch (precursorType)
                    {
                        case 0:
                            precString = "_multi_";
                            break;
                        case 1:
                            precString = "_iso_";
                            break;
                        case 2:
                            precString = "_peak_";
                            break;
                        default:
                            throw new Exception("Never get here.");
                    }
                    // Records whose precursors give the same key share one list and are written in
                    // the order they were added.
                    double key = Molecule.ConvertToMass(mz, charge);
                    if (!selectedMs2Scans.ContainsKey(key))
                        selectedMs2Scans.Add(key, new List<string>());

                    // Fields are scan number, a fixed 0, precursor tag, m/z, charge, fragmentation
                    // type name and raw-file index. Invariant culture keeps the m/z decimal point
                    // from becoming a comma, which would break the comma split below.
                    selectedMs2Scans[key].Add(String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}", scanNumber, 0, precString, mz, charge, fragType, i));
                }
                posFiles.Dispose();
            }
            int count = 0;
            foreach (List<string> l in selectedMs2Scans.Values)
            {
                foreach (string s in l)
                {
                    string[] items = s.Split(new char[] { ',' });
                    int scanNumber = Convert.ToInt32(items[0]);
                    string precString = items[2];
                    double mz = Convert.ToDouble(items[3], CultureInfo.InvariantCulture);
                    int z = Convert.ToInt32(items[4]);
                    // The fragmentation type was written with its enum name, so it parses back
                    // case-insensitively by name.
                    FragmentationTypeEnum fragType = (FragmentationTypeEnum)Enum.Parse(typeof(FragmentationTypeEnum), items[5], true);
                    string rawFile = rawFiles[Convert.ToInt32(items[6])];
                    // Each record reopens its raw file and disposes it after writing, so only one
                    // run and one spectrum are held at a time.
                    RunLayer run = new Run(ViewerMainPanel.GetRawfilePath(rawFile)).GetPosLayer();
                    MsLib.Search.MsmsSpectrum ms2spec = GetMsmsPeakList(run, scanNumber);
                    // The title carries the raw file name without extension, the scan number and
                    // the fixed precursor number 0 together with the precursor tag.
                    string title = $"RawFile: {Path.GetFileNameWithoutExtension(rawFile)} Index: {scanNumber} Precursor: 0 {precString}";
                    AplParser.WriteBlock(writer, mz, fragType, z, title, ms2spec.masses, ms2spec.intensities);
                    ms2spec.Dispose();
                    run.Dispose();
                    count++;
                }
                // Flushing and a forced collection after each mass group keep the memory held by
                // the disposed runs from piling up over large exports.
                writer.Flush();
                GC.Collect();
            }
            writer.Close();
            MessageBox.Show("Export of PeakList finished. Wrote to " + fileName + " " + count + " entries");
        }

        /// <summary>
        /// Returns the filtered MS/MS spectrum for a scan number (not a scan index), taken from the
        /// run's MS/MS data; callers dispose it.
        /// </summary>
        public MsmsSpectrum GetMsmsPeakList(RunLayer run, int scanNumber)
        {
            return Ms2SpectrumPlot.GetFilteredMs2Spectrum(scanNumber, run.MsmsData);
        }

        /// <summary>
        /// Copies one spectrum to the clipboard as one "mass&lt;TAB&gt;intensity" line per peak,
        /// each ending in "\n". Only the first raw file in the dictionary and its first scan index
        /// are used, and the loop breaks after it; the layer follows ViewerMainPanel.Positive.
        /// </summary>
        private void CopyPeakList(Dictionary<string, List<int>> toSelect)
        {
            foreach (string rawFile in toSelect.Keys)
            {
                RunLayer posFiles = new Run(ViewerMainPanel.GetRawfilePath(rawFile)).GetLayer(this.ViewerMainPanel.Positive);
                int ind = toSelect[rawFile][0];
                int scanNumber = posFiles.RawFileLayer.Ms2ScanNumbers[ind];
                MsmsSpectrum ms2spec = GetMsmsPeakList(posFiles, scanNumber);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < ms2spec.Count; i++)
                {
                    sb.Append($"{ms2spec.GetMass(i)}\t{ms2spec.GetIntensity(i)}\n");
                }
                Clipboard.SetText(sb.ToString());
                break;
            }
        }

        /// <summary>
        /// Does nothing unless the protein groups sequence toggle is on and a viewer panel is
        /// attached; otherwise it passes the parsed rows of the current selection to the sequence
        /// window.
        /// </summary>
        private void ProteinGroupsTableSelectionChanged()
        {
            if (!ShowProteinSequences)
            {
                return;
            }

            if (ViewerMainPanel != null)
            {
                string[][] proteinIds;
                int[][] lengths;
                int[][] pepIds;
                bool[][] razor;
                int[] groupIndices = GroupIndices(out proteinIds, out lengths, out pepIds, out razor);
                UpdateSequenceWindow(groupIndices, proteinIds, pepIds, razor, lengths);
            }
        }

        /// <summary>
        /// Parses the selected protein group rows into parallel arrays, one entry per selected row:
        /// the group id, and the split lists "Protein IDs", "Sequence lengths", "Peptide IDs" and
        /// "Peptide is razor". For example, Protein IDs "A;B" with lengths "350;412" give ["A","B"]
        /// and [350, 412]. Without a model, all five outputs are empty.
        /// </summary>
        private int[] GroupIndices(out string[][] proteinIds, out int[][] lengths, out int[][] pepIds, out bool[][] razor)
        {
            ITableModel tableModel = this.proteinGroupsTableView.TableModel;
            if (tableModel == null)
            {
                proteinIds = new string[0][];
                lengths = new int[0][];
                pepIds = new int[0][];
                razor = new bool[0][];
                return new int[0];
            }
            // Column positions are looked up once by name rather than on every row.
            int indId = tableModel.GetColumnIndex("id");
            int indProteinIds = tableModel.GetColumnIndex("Protein IDs");
            int indLengths = tableModel.GetColumnIndex("Sequence lengths");
            int indPepIds = tableModel.GetColumnIndex("Peptide IDs");
            int indRazor = tableModel.GetColumnIndex("Peptide is razor");
            int[] rows = proteinGroupsTableView.GetSelectedRows();
            int[] groupIndices = new int[rows.Length];
            proteinIds = new string[rows.Length][];
            lengths = new int[rows.Length][];
            pepIds = new int[rows.Length][];
            razor = new bool[rows.Length][];
            for (int i = 0; i < rows.Length; i++)
            {
                int row = rows[i];
                object value = tableModel.GetEntry(row, indId);
                // A missing id becomes -1 in the group index list.
                groupIndices[i] = value == null ? -1 : (int)value;

                value = tableModel.GetEntry(row, indProteinIds);
                if (value != null)
                {
                    string ids = (string)value;
                    // Splitting an empty string would give one empty element, which int.Parse or
                    // bool.Parse would reject further down, so empty cells become empty arrays
                    // instead.
                    proteinIds[i] = ids.Length > 0 ? ids.Split(';') : new string[0];
                }
                else
                {
                    proteinIds[i] = new string[0];
                }

                value = tableModel.GetEntry(row, indLengths);
                if (value != null)
                {
                    string idx = (string)value;
                    string[] idxs = idx.Length > 0 ? idx.Split(';') : new string[0];
                    lengths[i] = new int[idxs.Length];
                    for (int j = 0; j < idxs.Length; j++)
                    {
                        lengths[i][j] = int.Parse(idxs[j]);
                    }
                }
                else
                {
                    lengths[i] = new int[0];
                }

                value = tableModel.GetEntry(row, indPepIds);
                if (value != null)
                {
                    string idx = (string)value;
                    string[] idxs = idx.Length > 0 ? idx.Split(';') : new string[0];
                    pepIds[i] = new int[idxs.Length];
                    for (int j = 0; j < idxs.Length; j++)
                    {
                        pepIds[i][j] = int.Parse(idxs[j]);
                    }
                }
                else
                {
                    pepIds[i] = new int[0];
                }

                value = tableModel.GetEntry(row, indRazor);
                if (value != null)
                {
                    string idx = (string)value;
                    string[] idxs = idx.Length > 0 ? idx.Split(';') : new string[0];
                    razor[i] = new bool[idxs.Length];
                    for (int j = 0; j < idxs.Length; j++)
                    {
                        // Each razor flag must be text bool.Parse accepts, such as "True" or
                        // "false"; any other text throws.
                        razor[i][j] = bool.Parse(idxs[j]);
                    }
                }
                else
                {
                    razor[i] = new bool[0];
                }
            }
            return groupIndices;
        }


        /// <summary>
        /// Follows the peptide selection only while the peptides best-spectrum toggle is on and a
        /// viewer panel is attached.
        /// </summary>
        private void PeptideGridViewSelectionChanged()
        {
            if (!DisplayMs2SpectrumFromPeptide)
            {
                return;
            }
            if (ViewerMainPanel != null)
            {
                SelectMs2(GetMs2ScansFromPeptideSelection());
            }
        }

        /// <summary>
        /// Modification-specific counterpart of PeptideGridViewSelectionChanged.
        /// </summary>
        private void ModPeptideGridViewSelectionChanged()
        {
            if (!DisplayMs2SpectrumFromModPeptide)
            {
                return;
            }
            if (ViewerMainPanel != null)
            {
                SelectMs2(GetMs2ScansFromModPeptideSelection());
            }
        }

        /// <summary>
        /// Collects MS/MS scan numbers and raw file names from the all features table and returns them as dictionary.
        /// </summary>
        /// <returns>A dictionary with MS/MS ids and raw file names.</returns>
        public Dictionary<string, List<int>> GetMs2ScansFromAllPeptidesSelection()
        {
            // The features table holds an MS/MS scan number per row, which is stored under the raw
            // file as given, with no lookup in the MS/MS table; rows where either value is null or
            // DBNull are skipped.
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            ITableModel allPeptidesTableModel = this.allPeptidesTableView.TableModel;
            ITableModel msmsTableModel = this.msmsTableView.TableModel;
            foreach (int row in this.allPeptidesTableView.GetSelectedRows())
            {
                object value = allPeptidesTableModel.GetEntry(row, "MS/MS scan number");
                if (value == null || value is DBNull)
                {
                    continue;
                }
                int ind = Convert.ToInt32(value);

                value = allPeptidesTableModel.GetEntry(row, "Raw file");
                if (value == null || value is DBNull)
                {
                    continue;
                }
                string rawFile = Convert.ToString(value);

                if (!toSelect.ContainsKey(rawFile))
                {
                    toSelect.Add(rawFile, new List<int>());
                }
                toSelect[rawFile].Add(ind);
            }
            return toSelect;
        }

        /// <summary>
        /// Collects MS/MS ids and raw file names from evidenceGridView and returns them as dictionary.
        /// </summary>
        /// <returns>A dictionary with MS/MS ids and raw file names.</returns>
        public Dictionary<string, List<int>> GetMs2ScansFromEvidenceSelection()
        {
            // Each selected evidence row's "Best MS/MS" ID is used as a row index of the MS/MS
            // table, and that row's "Scan index" and "Raw file" are collected. For example, Best
            // MS/MS 42 whose MS/MS row holds scan index 1530 of file R1 gives {"R1":[1530]}. A
            // null at any of the three steps skips the row.
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            ITableModel evidenceTableModel = this.evidenceTableView.TableModel;
            ITableModel msmsTableModel = this.msmsTableView.TableModel;
            foreach (int row in this.evidenceTableView.GetSelectedRows())
            {
                object value = evidenceTableModel.GetEntry(row, "Best MS/MS");
                if (value == null)
                {

                    continue;
                }
                int msmsId = Convert.ToInt32(value);

                value = msmsTableModel.GetEntry(msmsId, "Scan index");
                if (value == null)
                {
                    continue;
                }
                int ind = Convert.ToInt32(value);

                value = msmsTableModel.GetEntry(msmsId, "Raw file");
                if (value == null)
                {
                    continue;
                }
                string rawFile = Convert.ToString(value);

                if (!toSelect.ContainsKey(rawFile))
                {
                    toSelect.Add(rawFile, new List<int>());
                }
                toSelect[rawFile].Add(ind);
            }
            return toSelect;
        }

        /// <summary>
        /// Collects MS/MS ids and raw file names from modifiedPeptidesGridView and returns them as dictionary.
        /// </summary>
        /// <returns>A dictionary with MS/MS ids and raw file names.</returns>
        public Dictionary<string, List<int>> GetMs2ScansFromModPeptideSelection()
        {
            // Same lookup as for evidence, starting from the modification-specific peptides view.
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            ITableModel evidenceTableModel = this.modifiedPeptidesTableView.TableModel;
            ITableModel msmsTableModel = this.msmsTableView.TableModel;
            foreach (int row in this.modifiedPeptidesTableView.GetSelectedRows())
            {
                object value = evidenceTableModel.GetEntry(row, "Best MS/MS");
                if (value == null)
                {
                    continue;
                }
                int msmsId = Convert.ToInt32(value);

                value = msmsTableModel.GetEntry(msmsId, "Scan index");
                if (value == null)
                {
                    continue;
                }
                int ind = Convert.ToInt32(value);

                value = msmsTableModel.GetEntry(msmsId, "Raw file");
                if (value == null)
                {
                    continue;
                }
                string rawFile = Convert.ToString(value);

                if (!toSelect.ContainsKey(rawFile))
                {
                    toSelect.Add(rawFile, new List<int>());
                }
                toSelect[rawFile].Add(ind);
            }
            return toSelect;
        }

        /// <summary>
        /// Collects MS/MS ids and raw file names from peptideGridView and returns them as dictionary.
        /// </summary>
        /// <returns>A dictionary with MS/MS ids and raw file names.</returns>
        public Dictionary<string, List<int>> GetMs2ScansFromPeptideSelection()
        {
            // Same lookup as for evidence, starting from the peptides view.
            Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
            ITableModel peptideTableModel = peptidesTableView.TableModel;
            ITableModel msmsTableModel = this.msmsTableView.TableModel;
            foreach (int row in peptidesTableView.GetSelectedRows())
            {
                object value = peptideTableModel.GetEntry(row, "Best MS/MS");
                if (value == null)
                {
                    continue;
                }
                int msmsId = Convert.ToInt32(value);

                value = msmsTableModel.GetEntry(msmsId, "Scan index");
                if (value == null)
                {
                    continue;
                }
                int ind = Convert.ToInt32(value);

                value = msmsTableModel.GetEntry(msmsId, "Raw file");
                if (value == null)
                {
                    continue;
                }
                string rawFile = Convert.ToString(value);

                if (!toSelect.ContainsKey(rawFile))
                {
                    toSelect.Add(rawFile, new List<int>());
                }
                toSelect[rawFile].Add(ind);
            }
            return toSelect;
        }

        /// <summary>
        /// Selects measured MS/MS which belong to an clicked item in msmsGridView.
        /// </summary>
        /// <param name="sender">Object which raised the event.</param>
        /// <param name="e">An EventArgs that contains the event data.</param>
        private void MsmsTableViewSelectionChanged(object sender, EventArgs e)
        {
            // ExportMsms relies on this handler: each row it selects loads that spectrum here,
            // provided the flag is on.
            if (!DisplaySelectedMs2Spectrum2)
            {
                return;
            }
            if (ViewerMainPanel != null)
            {
                SelectMs2(GetMsmsTableViewSelection());
            }
        }

        /// <summary>
        /// Selects the MS/MS spectra belonging to the selected features.
        /// </summary>
        /// <param name="sender">Object which raised the event.</param>
        /// <param name="e">An EventArgs that contains the event data.</param>
        private void AllPeptidesTableViewSelectionChanged(object sender, EventArgs e)
        {
            // Follows the features selection only while its best-spectrum toggle is on and a
            // viewer panel is attached.
            if (!DisplayMs2SpectrumFromAllPeptides)
            {
                return;
            }
            if (ViewerMainPanel != null)
            {
                SelectMs2(GetMs2ScansFromAllPeptidesSelection());
            }
        }

        /// <summary>
        /// Displays the selected MS scans.
        /// </summary>
        /// <param name="sender">Object which raised the event.</param>
        /// <param name="e">An EventArgs that contains the event data.</param>
        private void MsScansTableViewSelectionChanged(object sender, EventArgs e)
        {
            // The null-conditional call makes this a no-op while no viewer panel is attached.
            if (!DisplaySelectedMs1Spectrum)
            {
                return;
            }
            ViewerMainPanel?.SelectMs1(GetMs1ScansTableSelection());
        }

        /// <summary>
        /// A preparation for ms/ms display of selected ms/ms scans.
        /// </summary>
        private void MsmsScansTableSelectionChanged()
        {
            // Tied to DisplaySelectedMs2Spectrum, the MS/MS scans toggle, which is separate from
            // the MS/MS identification table's flag.
            if (!DisplaySelectedMs2Spectrum)
            {
                return;
            }
            if (ViewerMainPanel != null)
            {
                SelectMs2(GetMs2ScansTableSelection());
            }
        }

        private void Ms3ScansGridViewSelectionChanged()
        {
        }

        /// <summary>
        /// Updates the spectrum and map display for the selected evidence.
        /// </summary>
        private void EvidenceTableSelectionChanged()
        {
            // One selection change can both show the best spectrum and update the map, each under
            // its own toggle; the map part needs at least one selected row because ShowEvidence
            // reads the first one.
            if (ViewerMainPanel == null)
            {
                return;
            }
            if (DisplayMs2SpectrumFromEvidence)
            {
                if (ViewerMainPanel != null)
                {
                    SelectMs2(GetMs2ScansFromEvidenceSelection());
                }
            }

            if (ShowEvidenceInMap)
            {
                if (evidenceTableView.GetSelectedRows().Length != 0)
                {
                    ShowEvidence();
                }
            }
        }

        /// <summary>
        /// This method calls required methods in ViewerMainPanel to display the morpher image depending an the selected evidence
        /// </summary>
        private void ShowEvidence()
        {
            // Uses only the first selected row; the callers check that the selection is not empty.
            // A table without an "id" column throws, and a null id returns without changing the
            // map.
            ITableModel table = evidenceTableView.TableModel;
            int sel = evidenceTableView.GetSelectedRows()[0];
            int indId = table.GetColumnIndex("id");
            if (indId == -1)
            {
                throw new Exception("Could not find Column 'id'.");
            }
            object value = table.GetEntry(sel, indId);
            if (value == null)
            {
                return;
            }
            var evidenceId = (int)(value);
            ShowEvidenceInMap1(evidenceId);
        }

        internal void ShowEvidenceInMap1(int evidenceId)
        {
            // Maps one evidence item: selects its raw file, asks the session for the m/z traces at
            // the current polarity, and widens the m/z window by 1/charge on each side of the
            // first and last trace. For example, traces 600.30 to 601.80 at charge 2 give 599.80
            // to 602.30. The retention time window is the evidence's own range, and the MS1 scan
            // is the one for its retention time.
            AbstractEvidence ev = ViewerMainPanel.ServerSession.GetShotgunEvidenceAt(evidenceId);

            string fileName = mqpar.GetFileNameWithoutExtension(ev.RawFileIndex);
            // The file must be selected before SelectedFileIndex is read for the trace and MS1
            // lookups below.
            ViewerMainPanel.SelectFile(fileName);
            int charge = ev.Charge;
            var masses = ViewerMainPanel.ServerSession.ShotgunCalcMzTracesForEvidence(evidenceId, ViewerMainPanel.SelectedFileIndex, ViewerMainPanel.Positive);
            if (masses == null)
            {
                return;
            }
            double massMin = masses[0] - (1.0 / charge);
            double massMax = masses[masses.Count - 1] + (1.0 / charge);
            double rtMin = ev.RetentionTimeMin;
            double rtMax = ev.RetentionTimeMax;
            double rt = ev.RetentionTime;
            int ms1Index = ViewerMainPanel.ServerSession.GetMs1IndexFromRt(ViewerMainPanel.SelectedFileIndex, ViewerMainPanel.Positive, rt);
            ViewerMainPanel.SelectedMs1Index = ms1Index;
            ViewerMainPanel.SetWindow(massMin, massMax, rtMin, rtMax);
            ViewerMainPanel.ServerSession.SetMassTraces(VisibleData.Spectrum, masses);
            // The traces are set before the heatmap is invalidated, so the redraw uses them.
            ViewerMainPanel.InvalidateMsHeatmapData();
        }
        /// <summary>
        /// The display flags below have private setters and change only when their toolbar buttons
        /// flip them; the selection handlers read them to decide whether to follow the selection.
        /// </summary>
        public bool DisplaySelectedMs1Spectrum { get; private set; }

        public bool DisplaySelectedMs2Spectrum { get; private set; }

        public bool DisplaySelectedMs2Spectrum2 { get; private set; }

        public bool DisplayMs2SpectrumFromPeptide { get; private set; }

        public bool DisplayMs2SpectrumFromModPeptide { get; private set; }

        public bool DisplayMs2SpectrumFromEvidence { get; private set; }

        public bool DisplayMs2SpectrumFromAllPeptides { get; private set; }

        public bool ShowEvidenceInMap { get; private set; }


        /// <summary>
        /// Saves each selected MS/MS row as a PDF named "&lt;raw file&gt;_&lt;scan number&gt;.pdf"
        /// in the chosen folder; raw file R1 and scan 2048 give R1_2048.pdf. The row-and-scan pairs
        /// are read before the dialog opens, and the folder must be non-empty and exist.
        /// </summary>
        private void ExportMsms()
        {
            Dictionary<string, List<Tuple<int, int>>> toSelect = GetMsmsTableSelection();

            ExportImagesForm exportForm = new ExportImagesForm();
            exportForm.ShowDialog();
            if (!exportForm.Ok)
            {
                return;
            }
            string folder = exportForm.Folder;

            if (string.IsNullOrEmpty(folder))
            {
                MessageBox.Show("Please specify an output folder");
                return;
            }

            if (!Directory.Exists(folder))
            {
                MessageBox.Show("The folder " + folder + " does not exist.");
                return;
            }

            // The original selection is saved because the loop reselects rows one by one; it is
            // restored at the end.
            int[] rows = msmsTableView.GetSelectedRows();
            foreach (string rawFile in toSelect.Keys)
            {
                List<Tuple<int,int>> rowsAndIds = toSelect[rawFile];
                foreach (Tuple<int, int> rowAndId in rowsAndIds)
                {
                    int row = rowAndId.Item1;
                    int scanNumber = rowAndId.Item2;
                    // Selecting the single row fires MsmsTableViewSelectionChanged, which loads
                    // that spectrum into the viewer before it is exported.
                    msmsTableView.SetSelectedRow(row);
                    string fname = Path.Combine(folder, rawFile + "_" + scanNumber + ".pdf");
                    this.ViewerMainPanel.ExportSpectrumImage(fname, false);
                }
            }
            msmsTableView.SetSelectedRows(rows);
        }

        private void ExportMsmsScans()
        {
            MessageBox.Show("Not implemented.");
        }

        /// <summary>
        /// Gates ProteinGroupsTableSelectionChanged; only the protein groups toolbar toggle changes
        /// it after construction.
        /// </summary>
        private bool ShowProteinSequences { get; set; }

        /// <summary>
        /// Delegates to the server session and needs ViewerMainPanel to be set.
        /// </summary>
        public void ClearTables()
        {
            this.ViewerMainPanel.ServerSession.ClearTables();
        }

        /// <summary>
        /// Standard Windows Forms disposal: the component container is released only on an explicit
        /// dispose, and then the base class disposes the child controls.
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
        /// Creates the top-level tab control and adds it to this control; layout is suspended while
        /// the properties are set and resumed without forcing a layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.toplevelTabControl = new TabControl();
            this.SuspendLayout();
            toplevelTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            toplevelTabControl.Location = new System.Drawing.Point(0, 0);
            toplevelTabControl.Margin = new System.Windows.Forms.Padding(0);
            toplevelTabControl.Name = "toplevelTabControl";
            toplevelTabControl.SelectedIndex = 0;
            toplevelTabControl.Size = new System.Drawing.Size(663, 476);
            toplevelTabControl.TabIndex = 0;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(toplevelTabControl);
            this.Name = "ShotgunTableControl";
            this.Size = new System.Drawing.Size(663, 476);
            this.ResumeLayout(false);

        }
    }
}
