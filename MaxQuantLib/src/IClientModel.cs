/*
 * Declares factory methods for viewer and configuration UI parts, each returning a control and
 * handing back actions through out parameters that the caller keeps to drive the created parts
 * later, plus the icon and the tools headers and actions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MaxQuantLib.Forms;

namespace MaxQuantLib {
    public interface IClientModel {
        Action<ViewerControl> CreateRealtimeSimulationForm { get; }
        Control CreateMs2Viewer(ViewerControl viewerControl, out Action invalidateMs2Data, out Action<string, bool> exportSpectrumImage);
        Control CreateRightSideOld(ViewerControl viewerControl, out Action<string> loadCombinedFolder, out Action clearTables, out Action enable, out Control lowerPanel,
            out Action<string, int[]> selectMs2);
        /// <summary>
        /// The out configPanel has the same type as IMainFormData.configPanel.
        /// </summary>
        TabPage CreateConfig(out Control configPanel, IMaxQuantMainForm window);
        Icon GetIcon();
        string[] GetToolsHeaders();
        Action[] GetToolsActions();
    }
}
