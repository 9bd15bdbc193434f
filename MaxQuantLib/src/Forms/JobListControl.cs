/*
 * Lays out a toolbar holding a single image-only Properties button above a TableView that fills
 * the rest of the control. The layout is built in InitializeComponent, called from the
 * constructor. The table is added to Controls before the toolbar, so the toolbar is docked first
 * and the table fills the space below it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Table;

namespace MaxQuantLib.Forms {
    public class JobListControl : UserControl {
        private ToolStrip toolStrip1;
        private ToolStripButton propertiesButton;
        private TableView tableView1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public JobListControl(){
            InitializeComponent();
        }

        /// <summary>
        /// Releases all resources used by this control.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer component container, when present, before the base control
            // releases its children.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(JobListControl));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.propertiesButton = new System.Windows.Forms.ToolStripButton();
            this.tableView1 = new BaseLib.Forms.Table.TableView();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.propertiesButton});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(266, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // propertiesButton
            // 
            this.propertiesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.propertiesButton.Image = ((System.Drawing.Image)(resources.GetObject("propertiesButton.Image")));
            this.propertiesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.propertiesButton.Name = "propertiesButton";
            this.propertiesButton.Size = new System.Drawing.Size(23, 22);
            this.propertiesButton.ToolTipText = "Properties";
            // 
            // tableView1
            // 
            this.tableView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableView1.Location = new System.Drawing.Point(0, 25);
            this.tableView1.Margin = new System.Windows.Forms.Padding(0);
            this.tableView1.Name = "tableView1";
            this.tableView1.Size = new System.Drawing.Size(266, 229);
            this.tableView1.TabIndex = 1;
            this.tableView1.Text = "button1";
            // 
            // JobListControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableView1);
            this.Controls.Add(this.toolStrip1);
            this.Name = "JobListControl";
            this.Size = new System.Drawing.Size(266, 254);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
