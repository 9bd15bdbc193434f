using System;
using System.Drawing;
using System.Windows.Forms;
using MaxQuantLib;
using MaxQuantLib.Forms;
using MaxQuantLib.Sequence;
using MaxQuantPLib.AndromedaConf;
using MaxQuantPLib.Forms;
using MaxQuantPLib.Properties;

namespace MaxQuantPLib {
    /// <summary>
    /// The views of this library for the main window: the MS/MS spectrum viewer, the protein
    /// sequence view above the result tables, the search-engine configuration tab, the real-time
    /// simulation and the tools menu.
    /// </summary>
    public class ClientModel : IClientModel {
        public Action<ViewerControl> CreateRealtimeSimulationForm => viewer => {
            RealtimeSimulationForm form = new RealtimeSimulationForm(viewer) {Icon = GetIcon()};
            form.Show(viewer.FindForm());
        };

        public Control CreateMs2Viewer(ViewerControl viewerControl, out Action invalidateMs2Data,
            out Action<string, bool> exportSpectrumImage) {
            ShotgunMs2SpectrumViewer viewer = new ShotgunMs2SpectrumViewer {
                Dock = DockStyle.Fill, Margin = new Padding(0), ViewerMainPanel = viewerControl
            };
            viewer.KeyDown += (sender, e) => viewer.KeyDownImpl(e);
            invalidateMs2Data = () => {
                viewer.InvalidateData();
                viewer.UpdateScanNumber();
            };
            exportSpectrumImage = viewer.ExportSpectrumImage;
            return viewer;
        }

        /// <summary>
        /// The right side shows the protein sequences of the selected protein groups; the lower panel
        /// holds the result tables, which fill that sequence view.
        /// </summary>
        public Control CreateRightSideOld(ViewerControl viewerControl, out Action<string> loadCombinedFolder,
            out Action clearTables, out Action enable, out Control lowerPanel, out Action<string, int[]> selectMs2) {
            SequenceControl sequenceControl = new SequenceControl {Dock = DockStyle.Fill, Margin = new Padding(0)};
            ShotgunTableControl tables = new ShotgunTableControl {
                Dock = DockStyle.Fill, Margin = new Padding(0), ViewerMainPanel = viewerControl,
                SequenceWindow = sequenceControl
            };
            // The modification-specific buttons are made once, for the modifications of the first
            // folder loaded.
            bool modButtonsAdded = false;
            loadCombinedFolder = folder => {
                tables.SetResultTables(folder, viewerControl.ServerSession);
                // SetResultTables loads nothing without parameters or modifications, and the
                // buttons need the site views it creates.
                if (!modButtonsAdded && viewerControl.ServerSession.GetShotgunMqParams() != null &&
                    viewerControl.ServerSession.AllVarMods != null) {
                    tables.AddModButtons();
                    modButtonsAdded = true;
                }
            };
            clearTables = tables.ClearTables;
            enable = tables.Enable;
            lowerPanel = tables;
            selectMs2 = tables.SelectMs2;
            return sequenceControl;
        }

        /// <summary>
        /// The tab's command bar holds the ribbon groups of the configuration control; the control
        /// itself is the panel shown while the tab is selected.
        /// </summary>
        public TabPage CreateConfig(out Control configPanel, IMaxQuantMainForm window) {
            AndromedaConfigControl config = new AndromedaConfigControl {Dock = DockStyle.Fill, Margin = new Padding(0)};
            CommandTabControl commands = new CommandTabControl {Dock = DockStyle.Fill, Margin = new Padding(0)};
            commands.Panels.Add(config.dataTypeRibbonGroup);
            commands.Panels.Add(config.tableActionsRibbonGroup);
            commands.Panels.Add(config.actionsRibbonGroup);
            TabPage page = new TabPage {Text = "Andromeda configuration"};
            page.Controls.Add(commands);
            configPanel = config;
            return page;
        }

        public Icon GetIcon() {
            return Resources.Icon;
        }

        public string[] GetToolsHeaders() {
            return new[] {"Mutation extraction", "UniProt annotation", "Six-frame translation"};
        }

        public Action[] GetToolsActions() {
            return new Action[] {
                () => ShowTool(new MutationExtractionForm()),
                () => ShowTool(new UniprotMaxQuantAnnotationForm()),
                () => ShowTool(new SixFrameTranslationForm())
            };
        }

        private void ShowTool(Form form) {
            form.Icon = GetIcon();
            form.Show();
        }
    }
}
