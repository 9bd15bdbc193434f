/*
 * Hosts an MS heat map under a toolbar, with a third-dimension selector above it that is shown
 * only when ion mobility is present. The constructor builds the designer layout, and
 * InitializeComponent2 must be called after it: that call creates heatMapViewer, adds it to
 * mainPanel and binds each toolbar button to it. SetVerticalAxis and SetHorizontalAxis use
 * heatMapViewer, so they need that call first. With ion mobility on, vertical zoom changes are
 * passed to a linked HeatMapControlMsms so both views keep the same vertical range.
 */
using BaseLibS.Graph;
using BaseLibS.Util;
using Font = System.Drawing.Font;
using Color = System.Drawing.Color;
using System.Windows.Forms;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;

namespace MaxQuantLib.Forms
{   
	/// <summary>
	/// Summary description for HeatMapControlMs.
	/// </summary>
	public class HeatMapControlMs : UserControl
	{
		internal HeatMapPanel heatMapViewer;
	    private bool hasIonMobility;
        public IServerSessionProxy serverSession;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		internal ThirdDimensionSelectorControl slider;
		private System.Windows.Forms.Panel mainPanel;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton defineWindowButton;
		private System.Windows.Forms.ToolStripButton zoomToWindowButton;
		private System.Windows.Forms.ToolStripButton setWindowToCurrentZoomButton;
		private System.Windows.Forms.ToolStripButton deleteWindowButton;
		private System.Windows.Forms.ToolStripButton showTracesButton;
		private System.Windows.Forms.ToolStripButton clearTracesButton;
		private System.Windows.Forms.ToolStripButton massInfoButton;
		private System.Windows.Forms.ToolStripButton logarithmicIntensitiesButton;
		private System.Windows.Forms.ToolStripButton colorScaleButton;
		private System.Windows.Forms.ToolStripButton overlayPointsButton;
		private System.Windows.Forms.ToolStripButton propertiesButton;
		private System.Windows.Forms.ToolStripButton exportGraphicsButton;
		private System.Windows.Forms.ToolStripButton killProcessesButton;
		private System.ComponentModel.IContainer components = null;

        public HeatMapControlMs()
		{   
			InitializeComponent();
			// The kill button is shown only when the build's version type is nonzero.
			killProcessesButton.Visible = ((int) Utils.BuildType.versionType) != 0;
		}

	    public void InitializeComponent2()
	    {
            // Gives the selector a back-reference to this control before any other setup.
            slider.HeatMapControlMs = this;
			// HeatMapViewer
			heatMapViewer = new HeatMapPanel(37, 37, 37, 37){
				BackColor =  Color.White,
				FillColor = Color2.White ,
				LabelFont = new Font2("Arial Unicode MS", 10),
				LineColor = Color2.Black ,
				LineWidth = 0.5,
				MajorTickLength = 6,
				MajorTickLineWidth = 0.5,
				MinorTickLength = 3,
				MinorTickLineWidth = 0.5,
				NumbersFont = new Font2("Arial", 8 ),
				XLabel = "m/z",
				YLabel = "Retention time",
				ZLabel = "Retention time",
			    Dock = DockStyle.Fill,
			    Margin = new Padding(0)
			};
            // Subscribes before the panel is added, so zoom changes made after it appears are
            // forwarded.
            heatMapViewer.OnVerticalZoomChange += HeatMapViewer_OnVerticalZoomChange;
            mainPanel.Controls.Add(heatMapViewer);
			// Other
			heatMapViewer.heatMap.VisibleData = VisibleData.MsHeatMap;
			slider.Visible = false;
			defineWindowButton.Click += (sender, args) => heatMapViewer.DefineWindow();
			zoomToWindowButton.Click += (sender, args) => heatMapViewer.ZoomToWindow();
			setWindowToCurrentZoomButton.Click += (sender, args) => heatMapViewer.SetWindowToZoom();
			deleteWindowButton.Click += (sender, args) => heatMapViewer.DeleteWindow();
			// Flipping ShowTraces is followed by InvalidateImage and then Invalidate, so the image
			// is rebuilt with the new setting before the control repaints.
			showTracesButton.Click += (sender, args) => {
				heatMapViewer.heatMap.ShowTraces = !heatMapViewer.heatMap.ShowTraces;
				heatMapViewer.heatMap.InvalidateImage();
				heatMapViewer.heatMap.Invalidate();
			};
			// Traces and their colours are cleared together so the two lists stay in step. The
			// mass info strip and ViewerControl are then told that the traces changed.
			clearTracesButton.Click += (sender, args) => {
				heatMapViewer.heatMap.MassTraces.Clear();
				heatMapViewer.heatMap.MassTraceColors.Clear();
				heatMapViewer.heatMap.InvalidateImage();
				heatMapViewer.heatMap.Invalidate();
				heatMapViewer.massInfoStrip.Invalidate();
				heatMapViewer.heatMap.ViewerControl.MassTracesChanged();
			};
			massInfoButton.Click += (sender, args) => {
				MassInfoForm massInfoForm = new MassInfoForm(heatMapViewer.heatMap.ViewerControl.MassInfoData,
				    heatMapViewer.heatMap.ViewerControl.Wmodel);
				// The strip is refreshed only if the dialog returns OK and the form reports a
				// change. Cancelling, or OK with nothing edited, leaves everything as it was.
				if (massInfoForm.ShowDialog() == DialogResult.OK && massInfoForm.Changed)
				{
				    heatMapViewer.massInfoStrip.InvalidateData();
				    heatMapViewer.massInfoStrip.Invalidate();
				    // Mass lists are shown if any mass info is enabled and hidden otherwise.
				    if (heatMapViewer.heatMap.ViewerControl.MassInfoData.ShowAnything)
				    {
				        heatMapViewer.heatMap.ViewerControl.ShowMassLists();
				    }
				    else
				    {
				        heatMapViewer.heatMap.ViewerControl.HideMassLists();
				    }
				}
			};
			logarithmicIntensitiesButton.Click += (sender, args) =>
			{
				// The heat map flag is flipped first and then copied into the colour scale, so the
				// two always agree.
				heatMapViewer.heatMap.isLog = !heatMapViewer.heatMap.isLog;
				heatMapViewer.heatMap.ColorScale.IsLogarithmic = heatMapViewer.heatMap.isLog;
				heatMapViewer.colorsForm.BringToFront();
				heatMapViewer.colorsForm.Invalidate(true);
			};
			colorScaleButton.Click += (sender, args) => heatMapViewer.colorsForm.ShowDialog();
			overlayPointsButton.Click += (sender, args) =>
			{
				OpenFileDialog openFileDialog = new OpenFileDialog {
					Multiselect = false,
					Filter = Properties.Resources.HeatMapControlMs_HeatMapControlMs_Tab_Separated_Files____txt____txt
				};
				// Nothing is loaded unless a file was chosen and confirmed.
				if(openFileDialog.ShowDialog() == DialogResult.OK){
					heatMapViewer.heatMap.AddPointList(openFileDialog.FileName);
				}
			};
			propertiesButton.Click += (sender, args) => heatMapViewer.Configure();
			exportGraphicsButton.Click += (sender, args) => heatMapViewer.SaveAs();
			// Uses the public serverSession field, which the owner assigns.
			killProcessesButton.Click += (sender, args) => serverSession.AbortViewerCalculations();
        }
        
	    internal void HeatMapViewer_OnVerticalZoomChange(object sender, double min, double max)
	    {
	        // Without ion mobility there is no linked vertical axis, so nothing is forwarded. The
	        // range comes from the left axis's current zoom, and the forward is skipped when no
	        // MS/MS control is linked.
	        if (hasIonMobility)
	        {
	            HeatMapControlMsms?.SetVerticalZoom(heatMapViewer.leftAxis.ZoomMin, heatMapViewer.leftAxis.ZoomMax);
	        }
	    }
	    /// <summary>
	    /// Sets slider visibility and the flag together. The flag decides Resolution, ZIndMin,
	    /// ZIndMax and zoom forwarding.
	    /// </summary>
	    internal void SetHasIonMobility(bool hasIonMobility1)
        {
            slider.Visible = hasIonMobility1;
            hasIonMobility = hasIonMobility1;
        }

        /// <summary>
        /// Set by the owner to link the MS/MS view that receives vertical zoom.
        /// </summary>
        internal HeatMapControlMsms HeatMapControlMsms { get; set; }

	    /// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{   
			if( disposing )
			{   
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
		    System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HeatMapControlMs));
		    this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
		    this.slider = new MaxQuantLib.Forms.ThirdDimensionSelectorControl();
		    this.mainPanel = new System.Windows.Forms.Panel();
		    this.toolStrip1 = new System.Windows.Forms.ToolStrip();
		    this.defineWindowButton = new System.Windows.Forms.ToolStripButton();
		    this.zoomToWindowButton = new System.Windows.Forms.ToolStripButton();
		    this.setWindowToCurrentZoomButton = new System.Windows.Forms.ToolStripButton();
		    this.deleteWindowButton = new System.Windows.Forms.ToolStripButton();
		    this.showTracesButton = new System.Windows.Forms.ToolStripButton();
		    this.clearTracesButton = new System.Windows.Forms.ToolStripButton();
		    this.massInfoButton = new System.Windows.Forms.ToolStripButton();
		    this.logarithmicIntensitiesButton = new System.Windows.Forms.ToolStripButton();
		    this.colorScaleButton = new System.Windows.Forms.ToolStripButton();
		    this.overlayPointsButton = new System.Windows.Forms.ToolStripButton();
		    this.propertiesButton = new System.Windows.Forms.ToolStripButton();
		    this.exportGraphicsButton = new System.Windows.Forms.ToolStripButton();
		    this.killProcessesButton = new System.Windows.Forms.ToolStripButton();
		    this.tableLayoutPanel1.SuspendLayout();
		    this.toolStrip1.SuspendLayout();
		    this.SuspendLayout();
		    // 
		    // tableLayoutPanel1
		    // 
		    this.tableLayoutPanel1.ColumnCount = 1;
		    this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
		    this.tableLayoutPanel1.Controls.Add(this.slider, 0, 0);
		    this.tableLayoutPanel1.Controls.Add(this.mainPanel, 0, 1);
		    this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 47);
		    this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
		    this.tableLayoutPanel1.Name = "tableLayoutPanel1";
		    this.tableLayoutPanel1.RowCount = 2;
		    this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 150F));
		    this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
		    this.tableLayoutPanel1.Size = new System.Drawing.Size(1160, 876);
		    this.tableLayoutPanel1.TabIndex = 0;
		    // 
		    // slider
		    // 
		    this.slider.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.slider.Location = new System.Drawing.Point(0, 0);
		    this.slider.Margin = new System.Windows.Forms.Padding(0);
		    this.slider.Name = "slider";
		    this.slider.SelectedIndex = 0;
		    this.slider.Size = new System.Drawing.Size(1160, 150);
		    this.slider.TabIndex = 0;
		    // 
		    // mainPanel
		    // 
		    this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.mainPanel.Location = new System.Drawing.Point(0, 150);
		    this.mainPanel.Margin = new System.Windows.Forms.Padding(0);
		    this.mainPanel.Name = "mainPanel";
		    this.mainPanel.Size = new System.Drawing.Size(1160, 726);
		    this.mainPanel.TabIndex = 1;
		    // 
		    // toolStrip1
		    // 
		    this.toolStrip1.ImageScalingSize = new System.Drawing.Size(19, 19);
		    this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
		    this.defineWindowButton,
		    this.zoomToWindowButton,
		    this.setWindowToCurrentZoomButton,
		    this.deleteWindowButton,
		    this.showTracesButton,
		    this.clearTracesButton,
		    this.massInfoButton,
		    this.logarithmicIntensitiesButton,
		    this.colorScaleButton,
		    this.overlayPointsButton,
		    this.propertiesButton,
		    this.exportGraphicsButton,
		    this.killProcessesButton});
		    this.toolStrip1.Location = new System.Drawing.Point(0, 0);
		    this.toolStrip1.Name = "toolStrip1";
		    this.toolStrip1.Padding = new System.Windows.Forms.Padding(0, 0, 3, 0);
		    this.toolStrip1.Size = new System.Drawing.Size(1160, 23);
		    this.toolStrip1.TabIndex = 1;
		    this.toolStrip1.Text = "toolStrip1";
		    // 
		    // defineWindowButton
		    // 
		    this.defineWindowButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.defineWindowButton.Image = global::MaxQuantLib.Properties.Resources.windowButton;
		    this.defineWindowButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.defineWindowButton.Name = "defineWindowButton";
		    this.defineWindowButton.Size = new System.Drawing.Size(44, 45);
		    this.defineWindowButton.Text = "defineWindowButton";
		    this.defineWindowButton.ToolTipText = "Define window";
		    // 
		    // zoomToWindowButton
		    // 
		    this.zoomToWindowButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.zoomToWindowButton.Image = global::MaxQuantLib.Properties.Resources.windowButton;
		    this.zoomToWindowButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.zoomToWindowButton.Name = "zoomToWindowButton";
		    this.zoomToWindowButton.Size = new System.Drawing.Size(44, 45);
		    this.zoomToWindowButton.Text = "toolStripButton2";
		    this.zoomToWindowButton.ToolTipText = "Zoom to window";
		    // 
		    // setWindowToCurrentZoomButton
		    // 
		    this.setWindowToCurrentZoomButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.setWindowToCurrentZoomButton.Image = global::MaxQuantLib.Properties.Resources.windowButton;
		    this.setWindowToCurrentZoomButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.setWindowToCurrentZoomButton.Name = "setWindowToCurrentZoomButton";
		    this.setWindowToCurrentZoomButton.Size = new System.Drawing.Size(44, 45);
		    this.setWindowToCurrentZoomButton.Text = "toolStripButton3";
		    this.setWindowToCurrentZoomButton.ToolTipText = "Set window to curent zoom";
		    // 
		    // deleteWindowButton
		    // 
		    this.deleteWindowButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.deleteWindowButton.Image = global::MaxQuantLib.Properties.Resources.windowButton;
		    this.deleteWindowButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.deleteWindowButton.Name = "deleteWindowButton";
		    this.deleteWindowButton.Size = new System.Drawing.Size(44, 45);
		    this.deleteWindowButton.Text = "toolStripButton4";
		    this.deleteWindowButton.ToolTipText = "Delete window";
		    // 
		    // showTracesButton
		    // 
		    this.showTracesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.showTracesButton.Image = global::MaxQuantLib.Properties.Resources.showTracesButton;
		    this.showTracesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.showTracesButton.Name = "showTracesButton";
		    this.showTracesButton.Size = new System.Drawing.Size(44, 45);
		    this.showTracesButton.Text = "toolStripButton5";
		    this.showTracesButton.ToolTipText = "Show traces";
		    // 
		    // clearTracesButton
		    // 
		    this.clearTracesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.clearTracesButton.Image = global::MaxQuantLib.Properties.Resources.clearTracesButton;
		    this.clearTracesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.clearTracesButton.Name = "clearTracesButton";
		    this.clearTracesButton.Size = new System.Drawing.Size(44, 45);
		    this.clearTracesButton.Text = "toolStripButton6";
		    this.clearTracesButton.ToolTipText = "Clear traces";
		    // 
		    // massInfoButton
		    // 
		    this.massInfoButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.massInfoButton.Image = global::MaxQuantLib.Properties.Resources.massInfoButton_Image;
		    this.massInfoButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.massInfoButton.Name = "massInfoButton";
		    this.massInfoButton.Size = new System.Drawing.Size(44, 45);
		    this.massInfoButton.Text = "toolStripButton7";
		    this.massInfoButton.ToolTipText = "Mass info";
		    // 
		    // logarithmicIntensitiesButton
		    // 
		    this.logarithmicIntensitiesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.logarithmicIntensitiesButton.Image = global::MaxQuantLib.Properties.Resources.logButton;
		    this.logarithmicIntensitiesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.logarithmicIntensitiesButton.Name = "logarithmicIntensitiesButton";
		    this.logarithmicIntensitiesButton.Size = new System.Drawing.Size(44, 45);
		    this.logarithmicIntensitiesButton.Text = "toolStripButton8";
		    this.logarithmicIntensitiesButton.ToolTipText = "Logarithmic intensities";
		    // 
		    // colorScaleButton
		    // 
		    this.colorScaleButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.colorScaleButton.Image = global::MaxQuantLib.Properties.Resources.colorzc;
		    this.colorScaleButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.colorScaleButton.Name = "colorScaleButton";
		    this.colorScaleButton.Size = new System.Drawing.Size(44, 45);
		    this.colorScaleButton.Text = "toolStripButton9";
		    this.colorScaleButton.ToolTipText = "Color scale";
		    // 
		    // overlayPointsButton
		    // 
		    this.overlayPointsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.overlayPointsButton.Image = global::MaxQuantLib.Properties.Resources.loadPointsButton;
		    this.overlayPointsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.overlayPointsButton.Name = "overlayPointsButton";
		    this.overlayPointsButton.Size = new System.Drawing.Size(44, 45);
		    this.overlayPointsButton.Text = "toolStripButton10";
		    this.overlayPointsButton.ToolTipText = "Overlay points";
		    // 
		    // propertiesButton
		    // 
		    this.propertiesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.propertiesButton.Image = global::MaxQuantLib.Properties.Resources.propertiesButton_Image;
		    this.propertiesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.propertiesButton.Name = "propertiesButton";
		    this.propertiesButton.Size = new System.Drawing.Size(44, 45);
		    this.propertiesButton.Text = "toolStripButton11";
		    this.propertiesButton.ToolTipText = "Properties";
		    // 
		    // exportGraphicsButton
		    // 
		    this.exportGraphicsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.exportGraphicsButton.Image = global::MaxQuantLib.Properties.Resources.pdf_icon_small;
		    this.exportGraphicsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.exportGraphicsButton.Name = "exportGraphicsButton";
		    this.exportGraphicsButton.Size = new System.Drawing.Size(44, 45);
		    this.exportGraphicsButton.Text = "toolStripButton12";
		    this.exportGraphicsButton.ToolTipText = "Export graphics";
		    // 
		    // killProcessesButton
		    // 
		    this.killProcessesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		    this.killProcessesButton.Image = ((System.Drawing.Image)(resources.GetObject("killProcessesButton.Image")));
		    this.killProcessesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
		    this.killProcessesButton.Name = "killProcessesButton";
		    this.killProcessesButton.Size = new System.Drawing.Size(44, 44);
		    this.killProcessesButton.ToolTipText = "Kill sub-processes";
		    // 
		    // HeatMapControlMs
		    // 
		    this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 31F);
		    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		    this.Controls.Add(this.tableLayoutPanel1);
		    this.Controls.Add(this.toolStrip1);
		    this.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
		    this.Name = "HeatMapControlMs";
		    this.Size = new System.Drawing.Size(1160, 923);
		    this.tableLayoutPanel1.ResumeLayout(false);
		    this.toolStrip1.ResumeLayout(false);
		    this.toolStrip1.PerformLayout();
		    this.ResumeLayout(false);
		    this.PerformLayout();

		}

        /// <summary>
        /// Returns 0 when there is no ion mobility, and otherwise the selector's resolution.
        /// </summary>
        public float Resolution => hasIonMobility ? slider.Resolution : 0;

        /// <summary>
        /// Returns -1 without ion mobility, the same as ZIndMax.
        /// </summary>
        public double ZIndMin => hasIonMobility ? slider.ZIndMin : -1;

        public double ZIndMax => hasIonMobility ? slider.ZIndMax : -1;

        public void SetValues(IServerSessionProxy serverSession1, int fileIndex)
        {
            slider.SetValues(serverSession1, fileIndex);
        }
        public void SetVerticalAxis(double minVal, double maxVal, string name)
		{
			heatMapViewer.SetVerticalRange(minVal, maxVal, name);
		}
		public void SetHorizontalAxis(double minVal, double maxVal, string name)
		{
			heatMapViewer.SetHorizontalRange(minVal, maxVal, name);
		}
	}
}
