using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLibS.Mol;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// A user control that displays a symbol in a label.
    /// </summary>
    public class IsotopicLabelControl : UserControl {
        /// <summary>
        /// Symbol is write-only and only sets this label's text.
        /// </summary>
        private Label label1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public IsotopicLabelControl()
        {
            // Element is stored independently and is never used to fill the label, so the caller
            // sets both.
            InitializeComponent();
        }

        /// <summary>
        /// A chemical element
        /// </summary>
        public ChemElement Element { get; set; }

        /// <summary>
        /// The symbol shown in the label
        /// </summary>
        public string Symbol {
            set {
                label1.Text = value;
            }
        }

        /// <summary>
        /// Releases all resources used by this control.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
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
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Margin = new System.Windows.Forms.Padding(8, 0, 8, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 63);
            this.label1.TabIndex = 0;
            // 
            // IsotopicLabelControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 31F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
            this.Name = "IsotopicLabelControl";
            this.Size = new System.Drawing.Size(661, 141);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion


    }
}
