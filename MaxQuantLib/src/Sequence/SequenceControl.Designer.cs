namespace MaxQuantLib.Sequence {
    partial class SequenceControl {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SequenceControl));
            this.buttonPanel = new System.Windows.Forms.ToolStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripLabel();
            this.tracksButton = new System.Windows.Forms.ToolStripButton();
            this.zoomInHorizButton = new System.Windows.Forms.ToolStripButton();
            this.zoomOutHorizButton = new System.Windows.Forms.ToolStripButton();
            this.zoomInVertButton = new System.Windows.Forms.ToolStripButton();
            this.zoomOutVertButton = new System.Windows.Forms.ToolStripButton();
            this.exportButton = new System.Windows.Forms.ToolStripButton();
            this.multiProteinGroupPanelControl = new BaseLib.Forms.Scroll.CompoundScrollableControl();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonPanel
            // 
            this.buttonPanel.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel,
            this.tracksButton,
            this.zoomInHorizButton,
            this.zoomOutHorizButton,
            this.zoomInVertButton,
            this.zoomOutVertButton,
            this.exportButton});
            this.buttonPanel.Location = new System.Drawing.Point(0, 0);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Size = new System.Drawing.Size(605, 25);
            this.buttonPanel.TabIndex = 1;
            this.buttonPanel.Text = "toolStrip1";
            // 
            // statusLabel
            // 
            this.statusLabel.ForeColor = System.Drawing.Color.Black;
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(0, 22);
            // 
            // tracksButton
            // 
            this.tracksButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tracksButton.Image = ((System.Drawing.Image)(resources.GetObject("tracksButton.Image")));
            this.tracksButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tracksButton.Name = "tracksButton";
            this.tracksButton.Size = new System.Drawing.Size(23, 22);
            this.tracksButton.Text = "Select tracks";
            this.tracksButton.Click += new System.EventHandler(this.TracksButtonClick);
            // 
            // zoomInHorizButton
            // 
            this.zoomInHorizButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomInHorizButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomInHorizButton.Image")));
            this.zoomInHorizButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomInHorizButton.Name = "zoomInHorizButton";
            this.zoomInHorizButton.Size = new System.Drawing.Size(23, 22);
            this.zoomInHorizButton.Text = "Zoom in horiz.";
            this.zoomInHorizButton.Click += new System.EventHandler(this.ZoomInHorizButtonClick);
            // 
            // zoomOutHorizButton
            // 
            this.zoomOutHorizButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomOutHorizButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomOutHorizButton.Image")));
            this.zoomOutHorizButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomOutHorizButton.Name = "zoomOutHorizButton";
            this.zoomOutHorizButton.Size = new System.Drawing.Size(23, 22);
            this.zoomOutHorizButton.Text = "Zoom out horiz.";
            this.zoomOutHorizButton.Click += new System.EventHandler(this.ZoomOutHorizButtonClick);
            // 
            // zoomInVertButton
            // 
            this.zoomInVertButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomInVertButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomInVertButton.Image")));
            this.zoomInVertButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomInVertButton.Name = "zoomInVertButton";
            this.zoomInVertButton.Size = new System.Drawing.Size(23, 22);
            this.zoomInVertButton.Text = "Zoom in vert.";
            this.zoomInVertButton.Click += new System.EventHandler(this.ZoomInVertButtonClick);
            // 
            // zoomOutVertButton
            // 
            this.zoomOutVertButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomOutVertButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomOutVertButton.Image")));
            this.zoomOutVertButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomOutVertButton.Name = "zoomOutVertButton";
            this.zoomOutVertButton.Size = new System.Drawing.Size(23, 22);
            this.zoomOutVertButton.Text = "Zoom out vert.";
            this.zoomOutVertButton.Click += new System.EventHandler(this.ZoomOutVertButtonClick);
            // 
            // exportButton
            // 
            this.exportButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.exportButton.Image = ((System.Drawing.Image)(resources.GetObject("exportButton.Image")));
            this.exportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.exportButton.Name = "exportButton";
            this.exportButton.Size = new System.Drawing.Size(23, 22);
            this.exportButton.Text = "Save image";
            this.exportButton.Click += new System.EventHandler(this.ExportButtonClick);
            // 
            // multiProteinGroupPanelControl
            // 
            this.multiProteinGroupPanelControl.ColumnHeaderHeight = 40;
            this.multiProteinGroupPanelControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.multiProteinGroupPanelControl.Location = new System.Drawing.Point(0, 25);
            this.multiProteinGroupPanelControl.Name = "multiProteinGroupPanel";
            this.multiProteinGroupPanelControl.RowHeaderWidth = 40;
            this.multiProteinGroupPanelControl.Size = new System.Drawing.Size(605, 533);
            this.multiProteinGroupPanelControl.TabIndex = 2;
            this.multiProteinGroupPanelControl.VisibleX = 0;
            this.multiProteinGroupPanelControl.VisibleY = 0;
            // 
            // SequenceControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.multiProteinGroupPanelControl);
            this.Controls.Add(this.buttonPanel);
            this.ForeColor = System.Drawing.Color.White;
            this.Name = "SequenceWindow2";
            this.Size = new System.Drawing.Size(605, 558);
            this.buttonPanel.ResumeLayout(false);
            this.buttonPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.ToolStrip buttonPanel;
        private System.Windows.Forms.ToolStripButton exportButton;
        private System.Windows.Forms.ToolStripLabel statusLabel;
        private BaseLib.Forms.Scroll.CompoundScrollableControl multiProteinGroupPanelControl;
        private System.Windows.Forms.ToolStripButton zoomInHorizButton;
        private System.Windows.Forms.ToolStripButton zoomOutHorizButton;
        private System.Windows.Forms.ToolStripButton zoomInVertButton;
        private System.Windows.Forms.ToolStripButton zoomOutVertButton;
        private System.Windows.Forms.ToolStripButton tracksButton;
    }
}
