/*
 * Shows an MS/MS heat map with a slider that steps through precursors one at a time. SetPrecursors
 * stores three parallel arrays and sets the slider range to 1..Length. Moving the slider shows the
 * selected frame index and precursor m/z in the text boxes, then invalidates and repaints the heat
 * map. ZIndMin and ZIndMax read the slider through Invoke so that non-UI threads can call them.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BaseLib.Forms;
using BaseLibS.Graph;
using MaxQuantLibS.Data;

namespace MaxQuantLib.Forms
{

	/// <summary>
	/// Summary description for HeatMapControlMsms.
	/// </summary>
	public class HeatMapControlMsms : UserControl
	{
		internal readonly HeatMapPanel heatMapViewer;
        private double[] precursorMzs;
		private int[] frameIndsMin;
		private int[] frameIndsMax;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
		private BaseLib.Forms.SliderControl msmsSlider;
		private System.Windows.Forms.TextBox frameNumberTextBox;
		private System.Windows.Forms.TextBox precursorMzTextBox;
		private System.Windows.Forms.Panel mainView;
	    private bool hasIonMobility = true;
		private System.ComponentModel.IContainer components = null;

	    public HeatMapControlMsms()
		{
			InitializeComponent();
			heatMapViewer = new HeatMapPanel(44, 35, 37, 37)
			{
				BackColor = Color.White,
				FillColor = Color2.White,
				LabelFont = new Font2("Arial Unicode MS", 10),
				LineColor = Color2.Black,
				LineWidth = 0.5,
				MajorTickLength = 6,
				MajorTickLineWidth = 0.5,
				MinorTickLength = 3,
				MinorTickLineWidth = 0.5,
				NumbersFont = new Font2("Arial", 8),
				XLabel = "m/z",
				YLabel = "Retention time",
				ZLabel = "Retention time",
				Dock = DockStyle.Fill,
				Margin = new Padding(0)
			};
			msmsSlider.ValueChanged += MsmsSlider_OnValueChanged;
			mainView.Controls.Add(heatMapViewer);
			heatMapViewer.heatMap.VisibleData = VisibleData.MsmsHeatMap;
		}

	    public int ZIndMin
	    {
            get
	        {
	            // Returns 0 until SetPrecursors has supplied arrays.
	            if (frameIndsMin == null)
	            {
	                return 0;
	            }
	            else
	            {
	                int zInd = 0;
	                // Invoke runs the lambda on the UI thread and waits for it, so zInd is
	                // assigned before it is returned. The slider is 1-based: a value of 3 reads
	                // frameIndsMin[2].
	                Invoke(new Action(() =>
	                {
	                    zInd = !hasIonMobility ? -1 : frameIndsMin[(int) Math.Round(msmsSlider.Value) - 1];
	                }));
	                return zInd;
	            }
	        }
        }

	    public int ZIndMax
	    {
	        get
	        {
	            if (frameIndsMax == null)
	            {
	                return 0;
	            }
	            else
	            {
	                int zInd = 0;
	                Invoke(new Action(() =>
	                {
	                    zInd = !hasIonMobility ? -1 : frameIndsMax[(int) Math.Round(msmsSlider.Value) - 1];
	                }));
                    return zInd;
	            }
	        }
	    }

	    public void SetVerticalAxis(double minVal, double maxVal, string name)
		{
			heatMapViewer.SetVerticalRange(minVal, maxVal, name);
		}
		public void SetHorizontalAxis(double minVal, double maxVal, string name)
		{
			heatMapViewer.SetHorizontalRange(minVal, maxVal, name);
		}

	    public void SetVerticalZoom(double zoomMin, double zoomMax)
	    {
	        heatMapViewer.SetVerticalZoom(zoomMin, zoomMax);
	    }

        /// <summary>
        /// All three arrays are indexed with the same slider position, so they must have the same
        /// length. With empty arrays the slider range is left unchanged.
        /// </summary>
        public void SetPrecursors(int[] frameIndsMin1, int[] frameIndsMax1, double[] precursorMzs1)
		{
            precursorMzs = precursorMzs1;
		    frameIndsMin = frameIndsMin1;
		    frameIndsMax = frameIndsMax1;
			if (frameIndsMin1.Length > 0)
			{
				msmsSlider.Minimum = 1;
				msmsSlider.Maximum = frameIndsMin1.Length;
			}
		}

	    public void Refresh1()
	    {
	        // Marks the heat map data stale before the repaint, so the newly selected precursor is
	        // drawn.
	        heatMapViewer.heatMap.InvalidateData(true);
	        heatMapViewer.heatMap.Invalidate();
	    }

	    private void MsmsSlider_OnValueChanged(object sender, EventArgs e)
		{
		    // Rounding the slider value and subtracting 1 gives the array index, so a value of 1
		    // selects element 0.
		    int index = (int) Math.Round(msmsSlider.Value) - 1;
		    if (frameIndsMin == null)
		    {
		        return;
		    }
            // The frame index and precursor m/z for the same index are shown side by side.
            frameNumberTextBox.Text = "" + frameIndsMin[index];
            precursorMzTextBox.Text = "" + precursorMzs[index];
		    Refresh1();
		}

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
		    this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
		    this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
		    this.msmsSlider = new BaseLib.Forms.SliderControl();
		    this.frameNumberTextBox = new System.Windows.Forms.TextBox();
		    this.precursorMzTextBox = new System.Windows.Forms.TextBox();
		    this.mainView = new System.Windows.Forms.Panel();
		    this.tableLayoutPanel1.SuspendLayout();
		    this.tableLayoutPanel2.SuspendLayout();
		    this.SuspendLayout();
		    // 
		    // tableLayoutPanel1
		    // 
		    this.tableLayoutPanel1.ColumnCount = 1;
		    this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
		    this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 0);
		    this.tableLayoutPanel1.Controls.Add(this.mainView, 0, 1);
		    this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
		    this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
		    this.tableLayoutPanel1.Name = "tableLayoutPanel1";
		    this.tableLayoutPanel1.RowCount = 2;
		    this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 60F));
		    this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
		    this.tableLayoutPanel1.Size = new System.Drawing.Size(867, 751);
		    this.tableLayoutPanel1.TabIndex = 0;
		    // 
		    // tableLayoutPanel2
		    // 
		    this.tableLayoutPanel2.ColumnCount = 3;
		    this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 160F));
		    this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 160F));
		    this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
		    this.tableLayoutPanel2.Controls.Add(this.msmsSlider, 2, 0);
		    this.tableLayoutPanel2.Controls.Add(this.frameNumberTextBox, 0, 0);
		    this.tableLayoutPanel2.Controls.Add(this.precursorMzTextBox, 1, 0);
		    this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
		    this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(0);
		    this.tableLayoutPanel2.Name = "tableLayoutPanel2";
		    this.tableLayoutPanel2.RowCount = 1;
		    this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
		    this.tableLayoutPanel2.Size = new System.Drawing.Size(867, 60);
		    this.tableLayoutPanel2.TabIndex = 0;
		    // 
		    // msmsSlider
		    // 
		    this.msmsSlider.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.msmsSlider.Location = new System.Drawing.Point(320, 0);
		    this.msmsSlider.Margin = new System.Windows.Forms.Padding(0);
		    this.msmsSlider.Maximum = 0D;
		    this.msmsSlider.Minimum = 0D;
		    this.msmsSlider.Name = "msmsSlider";
		    this.msmsSlider.Orientation = System.Windows.Forms.Orientation.Horizontal;
		    this.msmsSlider.Size = new System.Drawing.Size(547, 60);
		    this.msmsSlider.TabIndex = 0;
		    this.msmsSlider.TickFrequency = 0;
		    this.msmsSlider.TickStyle = System.Windows.Forms.TickStyle.BottomRight;
		    this.msmsSlider.Value = 0D;
		    // 
		    // frameNumberTextBox
		    // 
		    this.frameNumberTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.frameNumberTextBox.Location = new System.Drawing.Point(0, 0);
		    this.frameNumberTextBox.Margin = new System.Windows.Forms.Padding(0);
		    this.frameNumberTextBox.Name = "frameNumberTextBox";
		    this.frameNumberTextBox.Size = new System.Drawing.Size(160, 38);
		    this.frameNumberTextBox.TabIndex = 1;
		    // 
		    // precursorMzTextBox
		    // 
		    this.precursorMzTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.precursorMzTextBox.Location = new System.Drawing.Point(160, 0);
		    this.precursorMzTextBox.Margin = new System.Windows.Forms.Padding(0);
		    this.precursorMzTextBox.Name = "precursorMzTextBox";
		    this.precursorMzTextBox.Size = new System.Drawing.Size(160, 38);
		    this.precursorMzTextBox.TabIndex = 2;
		    // 
		    // mainView
		    // 
		    this.mainView.Dock = System.Windows.Forms.DockStyle.Fill;
		    this.mainView.Location = new System.Drawing.Point(0, 60);
		    this.mainView.Margin = new System.Windows.Forms.Padding(0);
		    this.mainView.Name = "mainView";
		    this.mainView.Size = new System.Drawing.Size(867, 691);
		    this.mainView.TabIndex = 1;
		    // 
		    // HeatMapControlMsms
		    // 
		    this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 31F);
		    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		    this.Controls.Add(this.tableLayoutPanel1);
		    this.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
		    this.Name = "HeatMapControlMsms";
		    this.Size = new System.Drawing.Size(867, 751);
		    this.tableLayoutPanel1.ResumeLayout(false);
		    this.tableLayoutPanel2.ResumeLayout(false);
		    this.tableLayoutPanel2.PerformLayout();
		    this.ResumeLayout(false);

		}
    }
}
