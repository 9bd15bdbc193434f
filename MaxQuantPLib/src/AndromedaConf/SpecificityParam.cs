/*
 * Provides two WinForms editing pieces: SpecificityParam, a string parameter that mirrors its
 * Value into a SpecificityControl editor, and TaxonomyControl, which converts between a numeric
 * taxonomy ID and a scientific name using the lookup tables in BaseLibS.Mol.TaxonomyItems. For
 * SpecificityParam, only CreateControl assigns the control field, so it must run before
 * SetValueFromControl. TaxonomyControl keeps no state beyond its two text boxes, which serve as
 * both input and output for the arrow buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLibS.Param;

namespace MaxQuantPLib.AndromedaConf
{
    [Serializable]
    public class SpecificityParam : Parameter<string>
    {

        /// <summary>
        /// Excluded from serialization, so after deserialization it stays null until CreateControl
        /// runs again.
        /// </summary>
        [NonSerialized]
        private SpecificityControl control;

        public SpecificityParam(string name) : this(name, "")
        {
        }

        /// <summary>
        /// Value and Default start equal, so a new parameter begins at its default.
        /// </summary>
        public SpecificityParam(string name, string value) : base(name)
        {
            Value = value;
            Default = value;
        }

        public override string StringValue
        {
            get { return Value; }
            set { Value = value; }
        }


        public override void SetValueFromControl()
        {
            // Requires a prior CreateControl call, because control is null until then.
            Value = control.Value;
        }

        public override void UpdateControlFromValue()
        {
            // The editor may not exist yet, so the value is left unpushed and CreateControl copies
            // it in later.
            if (control == null)
            {
                return;
            }
            control.Value = Value;
        }

        public override void Clear()
        {
            Value = "";
        }

        public override object CreateControl()
        {
            // Keeps the new editor so later sync calls reach it; each call replaces the previously
            // stored control.
            return control = new SpecificityControl {Value = Value};
        }

        public override float Height
        {
            get { return 500.0f; }
        }

    }

    
    public class TaxonomyControl : UserControl
    {
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TextBox taxIdTextBox;
        private System.Windows.Forms.TextBox taxNameTextBox;
        private System.Windows.Forms.Button gtButton;
        private System.Windows.Forms.Button ltButton;
        private System.ComponentModel.IContainer components = null;

        public TaxonomyControl()
        {
            InitializeComponent();
            gtButton.Click += GtButton_OnClick;
            ltButton.Click += LtButton_OnClick;
        }

        /// <summary>
        /// Setting writes the number to the ID box and fills the name box only for a known ID,
        /// otherwise the old name stays. Getting returns -1 when the text does not parse, e.g. ""
        /// or "abc".
        /// </summary>
        public int Id
        {
            set
            {
                taxIdTextBox.Text = "" + value;
                if (BaseLibS.Mol.TaxonomyItems.taxId2Item.ContainsKey(value))
                {
                    string taxName = BaseLibS.Mol.TaxonomyItems.taxId2Item[value].GetScientificName();
                    taxNameTextBox.Text = taxName;
                }
            }
            get
            {
                string test = taxIdTextBox.Text;              
                return BaseLibS.Util.Parser.TryInt(test,out int result) ? result : -1;               
            }
        }
            
           

        
        /// <summary>
        /// Handles the → button by resolving the ID box to a scientific name; an unparsable or
        /// unknown ID shows a message and leaves the name box unchanged.
        /// </summary>
        private void GtButton_OnClick(object sender, EventArgs e)
        {
            string query = taxIdTextBox.Text;
            if (!BaseLibS.Util.Parser.TryInt(query, out int taxId))
            {
                MessageBox.Show(query + " is not a valid taxonomy ID.");
            }
            else if (BaseLibS.Mol.TaxonomyItems.taxId2Item.ContainsKey(taxId))
            {
                string taxName = BaseLibS.Mol.TaxonomyItems.taxId2Item[taxId].GetScientificName();
                taxNameTextBox.Text = taxName;
            }
            else if (String.IsNullOrEmpty(query))
            {
                MessageBox.Show("Please specify a taxonomy ID.");
            }
            else
            {
                MessageBox.Show(query + " is not a valid taxonomy ID.");
            }

        }


        /// <summary>
        /// Handles the ← button by resolving the name box to an ID.
        /// </summary>
        private void LtButton_OnClick(object sender, EventArgs e)
        {
            string query = taxNameTextBox.Text.ToLower();
            if (query.Length == 0)
            {
                MessageBox.Show("Please specify a name");
            }
            else
            {
                query = query.ToLower();
                // Normalises the name to an initial capital, e.g. "homo SAPIENS" becomes "Homo
                // sapiens", and writes it back; the lookup itself uses the lowercase form.
                query = query[0].ToString().ToUpper() + query.Substring(1);
                taxNameTextBox.Text = query;
                if (BaseLibS.Mol.TaxonomyItems.name2Item.ContainsKey(query.ToLower()))
                {
                    taxIdTextBox.Text = "" + BaseLibS.Mol.TaxonomyItems.name2Item[query.ToLower()].TaxId;
                }
                else
                {
                    MessageBox.Show(query + " is not a valid taxonomy name.");
                }
            }            
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's component container together with the control.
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
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.taxIdTextBox = new System.Windows.Forms.TextBox();
            this.taxNameTextBox = new System.Windows.Forms.TextBox();
            this.gtButton = new System.Windows.Forms.Button();
            this.ltButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 4;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 213F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 53F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 53F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.taxIdTextBox, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.taxNameTextBox, 3, 0);
            this.tableLayoutPanel1.Controls.Add(this.gtButton, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.ltButton, 2, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(800, 60);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // taxIdTextBox
            // 
            this.taxIdTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.taxIdTextBox.Location = new System.Drawing.Point(0, 0);
            this.taxIdTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.taxIdTextBox.Name = "taxIdTextBox";
            this.taxIdTextBox.Size = new System.Drawing.Size(213, 38);
            this.taxIdTextBox.TabIndex = 0;
            // 
            // taxNameTextBox
            // 
            this.taxNameTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.taxNameTextBox.Location = new System.Drawing.Point(319, 0);
            this.taxNameTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.taxNameTextBox.Name = "taxNameTextBox";
            this.taxNameTextBox.Size = new System.Drawing.Size(481, 38);
            this.taxNameTextBox.TabIndex = 1;
            // 
            // gtButton
            // 
            this.gtButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gtButton.Location = new System.Drawing.Point(213, 0);
            this.gtButton.Margin = new System.Windows.Forms.Padding(0);
            this.gtButton.Name = "gtButton";
            this.gtButton.Size = new System.Drawing.Size(53, 60);
            this.gtButton.TabIndex = 2;
            this.gtButton.Text = "→";
            this.gtButton.UseVisualStyleBackColor = true;
            // 
            // ltButton
            // 
            this.ltButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ltButton.Location = new System.Drawing.Point(266, 0);
            this.ltButton.Margin = new System.Windows.Forms.Padding(0);
            this.ltButton.Name = "ltButton";
            this.ltButton.Size = new System.Drawing.Size(53, 60);
            this.ltButton.TabIndex = 3;
            this.ltButton.Text = "←";
            this.ltButton.UseVisualStyleBackColor = true;
            // 
            // TaxonomyControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 31F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
            this.Name = "TaxonomyControl";
            this.Size = new System.Drawing.Size(800, 60);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
