/*
 * Collects the inputs for a mutation-calling run in a Windows Forms dialog, saves them as an XML
 * parameter file and runs the Calling steps on a background thread. Alignment paths are kept only
 * as item texts of AlignmentListView. Reference, annotation, variant and output paths sit in
 * read-only text boxes that the pickers fill, and thresholds sit in numeric controls.
 * GetCallingParams gathers all of these into one CallingParams, which WriteXml serialises for both
 * Save parameters and Start, and Load parameters reads the same format back. Every picker handler
 * re-checks IsCompleted to gate the Start button, and Disable/Enable bracket a run.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Utils;
using Utils.Ngs.Calling;
using CallingParams = Utils.Ngs.Calling.CallingParams;

namespace MaxQuantPLib.Forms
{
    public class MutationExtractionForm : Form
    {
        /// <summary>
        /// Worker started by StartButton_Click and aborted in OnClosing; it stays null until the
        /// first run and keeps the last thread afterwards.
        /// </summary>
        private Thread _workThread;
        private System.Windows.Forms.Label AnnotationLabel;

        private System.Windows.Forms.Label SeqFileLabel;

        private System.Windows.Forms.Button AnnotationButton;

        private System.Windows.Forms.TextBox AnnotationTextBox;

        private System.Windows.Forms.Button SeqFileButton;

        private System.Windows.Forms.TextBox SeqFileTextBox;

        private System.Windows.Forms.Label TemporaryDirectoryLabel;

        private System.Windows.Forms.Button TemporaryDirectoryButton;

        private System.Windows.Forms.TextBox TemporaryDirectoryTextBox;

        private System.Windows.Forms.Button StartButton;

        private System.Windows.Forms.NumericUpDown NumberOfThreadNumericUpDown;

        private System.Windows.Forms.GroupBox RefSeqInfoGroupBox;

        private System.Windows.Forms.GroupBox OutputGroupBox;

        private System.Windows.Forms.GroupBox NumberOfThreadsGroupBox;

        private System.Windows.Forms.GroupBox VariantAnnotationGroupBox;

        private System.Windows.Forms.Label VariantAnnotationFileLabel;

        private System.Windows.Forms.Button VariantAnnotationFileButton;

        private System.Windows.Forms.TextBox VariantAnnotationFileTextBox;

        private System.Windows.Forms.GroupBox CallingParametersGroupBox;

        private System.Windows.Forms.Label MinAlternativeDepthLabel;

        private System.Windows.Forms.NumericUpDown MinTotalDepthNumericUpDown;

        private System.Windows.Forms.Label MinTotalDepthLabel;

        private System.Windows.Forms.Label MinAltFreqLabel;

        private System.Windows.Forms.Label MinBaseLabel;

        private System.Windows.Forms.NumericUpDown MinAltFreqNumericUpDown;

        private System.Windows.Forms.NumericUpDown MinAlternativeDepthNumericUpDown;

        private System.Windows.Forms.NumericUpDown MinBaseNumericUpDown;

        private System.Windows.Forms.Button LoadAlignmentButton;
        private System.Windows.Forms.Button ReadAlignmentTable;
        private System.Windows.Forms.Button WriteAlignmentTable;

        private System.Windows.Forms.MenuStrip menuStrip;

        private System.Windows.Forms.ToolStripMenuItem aaaToolStripMenuItem;

        private System.Windows.Forms.ToolStripMenuItem loadParametersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveParametersToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem quitToolStripMenuItem;


        private System.Windows.Forms.TabControl tabControl;

        private System.Windows.Forms.TabPage rawFilesPage;

        private System.Windows.Forms.TabPage globalParametersPage;

        private System.Windows.Forms.GroupBox NgsGroupBox;

        public ColumnHeader columnHeader1;

        public ColumnHeader columnHeader2;

        private ColumnHeader columnHeader3;

        private ColumnHeader columnHeader4;

        private ColumnHeader columnHeader5;

        private TabPage perfomancePage;

        public ColumnHeader columnHeader6;

        public ColumnHeader columnHeader7;

        private ColumnHeader columnHeader8;

        private ColumnHeader columnHeader9;

        private ColumnHeader columnHeader10;

        /// <summary>
        /// Each item's Text is a full alignment path; only the first column is filled, and
        /// GetFilesListView reads the list back in display order.
        /// </summary>
        public ListView AlignmentListView;
        public ColumnHeader FileName;
        public ColumnHeader FileSize;
        private ColumnHeader ExistState;

        private IContainer components = null;

        private Label FinalDirectoryLabel;
        private TextBox FinalDirectoryTextBox;
        private Button FinalDirectoryButton;
        private Label MinAlignmentQualityLabel;
        private NumericUpDown MinAlignmentQualityNumericUpDown;
        private Label label1;
        private CheckBox ParseAsSeCheckBox;


        public MutationExtractionForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds a snapshot of the current UI state; each decimal control value is narrowed by an
        /// explicit cast, so the default alternative frequency of 0.15 reaches CallingParams as the
        /// double 0.15 and the base quality 13 as a byte.
        /// </summary>
        private CallingParams GetCallingParams()
        {
            return new CallingParams(GetFilesListView(), SeqFileTextBox.Text, AnnotationTextBox.Text,
                VariantAnnotationFileTextBox.Text, TemporaryDirectoryTextBox.Text, FinalDirectoryTextBox.Text,
                (int)NumberOfThreadNumericUpDown.Value, (int)MinTotalDepthNumericUpDown.Value, (int)MinAlternativeDepthNumericUpDown.Value,
                (double)MinAltFreqNumericUpDown.Value, (byte)MinBaseNumericUpDown.Value, (byte)MinAlignmentQualityNumericUpDown.Value,
                ParseAsSeCheckBox.Checked);
        }

        /// <summary>
        /// Disables the inputs first so nothing changes while the run is in progress.
        /// </summary>
        private void StartButton_Click(object sender, EventArgs e)
        {
            Disable();
            // The parameter file goes into the final directory, and this one path is the only
            // input handed to the three Calling steps.
            string path = Path.Combine(FinalDirectoryTextBox.Text, "callparam.xml");
            // Written synchronously before the thread starts, so the steps always read the
            // parameters as they were at the moment Start was clicked.
            WriteXml(path);


            _workThread = new Thread(()=>
            {
    
                try
                {
                    // The steps run in this fixed order on the same file, and an exception in one
                    // skips the steps after it.
                    Calling.Extract(path);
                    Calling.Merge(path);
                    Calling.Annotate(path);
                    MessageBox.Show("Mutation extraction: done.");
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    MessageBox.Show("Mutation extraction failed: " + ex.Message);
                }
                // Control state must be changed on the UI thread, so Enable is marshalled there;
                // it runs after both success and a reported failure.
                BeginInvoke((Action)Enable);

            });
          
            _workThread.Start();

        }

        /// <summary>
        /// Start requires a sequence file, an annotation file and at least one alignment; the
        /// variant file and both directories are not checked here.
        /// </summary>
        private bool IsCompleted()
        {
            return !string.IsNullOrEmpty(SeqFileTextBox.Text) && !string.IsNullOrEmpty(AnnotationTextBox.Text) &&
                   AlignmentListView.Items.Count != 0;
        }

        private string[] GetFilesListView()
        {
            var str = new string[AlignmentListView.Items.Count];
            for (int i = 0; i < str.Length; i++)
            {
                str[i] = AlignmentListView.Items[i].Text;
            }

            return str;
        }

        /// <summary>
        /// Adds every file under the chosen folder and its subfolders whose extension is exactly
        /// ".bam"; the comparison is case-sensitive, so ".BAM" is skipped. New paths are appended,
        /// and existing items are neither cleared nor deduplicated.
        /// </summary>
        private void LoadFolderButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                foreach (string fileName in Directory.GetFiles(dialog.SelectedPath, ".", SearchOption.AllDirectories))
                {
                    if (Path.GetExtension(fileName) == ".bam")
                    {
                        AlignmentListView.Items.Add(new ListViewItem(fileName));
                    }
                }
            }

            StartButton.Enabled = IsCompleted();
        }

        /// <summary>
        /// Writes one path per line joined with "\n", with no trailing newline, in the format
        /// ReadTableButton_Click reads back.
        /// </summary>
        private void WriteTableButton_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = "Write experimental design...";
            dialog.Filter = "Tab-separated text files|*.txt";
            if (dialog.ShowDialog() != DialogResult.OK) return;

            using (StreamWriter sw = new StreamWriter(dialog.FileName))
            {
                sw.Write(string.Join("\n", GetFilesListView()));
            }

            MessageBox.Show(string.Format("Done writing a template File to \n{0}", dialog.FileName));
        }

        /// <summary>
        /// Reading stops at end of file or at the first empty line, and each line read is appended
        /// as a new item after any already listed.
        /// </summary>
        private void ReadTableButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Read experimental design...";
            dialog.Filter = "Tab-separated text files|*.txt";
            if (dialog.ShowDialog() != DialogResult.OK) return;

            using (StreamReader sr = new StreamReader(dialog.FileName))
            {
                string str;
                while (!string.IsNullOrEmpty(str = sr.ReadLine()))
                {
                    AlignmentListView.Items.Add(new ListViewItem(str));
                }
            }

            StartButton.Enabled = IsCompleted();
        }

        private void SeqFileButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog {Filter = "Fasta File (*.fa)|*.fa"};
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                SeqFileTextBox.Text = dialog.FileName;
            }

            StartButton.Enabled = IsCompleted();
        }

        private void AnnotationButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog {Filter = "Gtf File (*.gtf)|*.gtf"};
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                AnnotationTextBox.Text = dialog.FileName;
            }

            StartButton.Enabled = IsCompleted();
        }

        private void VariantAnnotationFileButton_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "VCF File (*.vcf.gz)|*.vcf.gz";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                VariantAnnotationFileTextBox.Text = dialog.FileName;
            }

            StartButton.Enabled = IsCompleted();
        }

        private void TemporaryDirectoryButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                TemporaryDirectoryTextBox.Text = dialog.SelectedPath;
            }

            StartButton.Enabled = IsCompleted();
        }

        private void FinalDirectoryButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                FinalDirectoryTextBox.Text = dialog.SelectedPath;
            }

            StartButton.Enabled = IsCompleted();
        }

        /// <summary>
        /// Files from the XML are appended to the current list. Each NumericUpDown Value setter
        /// throws if the stored number is outside that control's Minimum/Maximum (threads must be
        /// at least 1, for example), which leaves the later fields unchanged.
        /// </summary>
        private void LoadParametersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "XML File (*.xml)|*.xml";

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                CallingParams xml = new CallingParams();
                xml.ReadXml(XmlReader.Create(dialog.FileName, new XmlReaderSettings { IgnoreWhitespace = true }));

                foreach (string fileName in xml.Files)
                {
                    AlignmentListView.Items.Add(new ListViewItem(fileName));
                }

                NumberOfThreadNumericUpDown.Value = xml.Threads;
                MinTotalDepthNumericUpDown.Value = xml.MinTotalDepth;
                MinAlternativeDepthNumericUpDown.Value = xml.MinAltDepth;
                MinAltFreqNumericUpDown.Value = (decimal) xml.MinAltFrequency;
                MinBaseNumericUpDown.Value = xml.MinBaseQuality;
                MinAlignmentQualityNumericUpDown.Value = xml.MinAlignmentQuality;
                ParseAsSeCheckBox.Checked = xml.ParseAsSingleEndReads;
                SeqFileTextBox.Text = xml.GenomeFasta;
                AnnotationTextBox.Text = xml.GenomeAnnotation;
                VariantAnnotationFileTextBox.Text = xml.VariantsAnnotation;
                TemporaryDirectoryTextBox.Text = xml.TmpFolder;
                FinalDirectoryTextBox.Text = xml.FinalFolder;
            }

            StartButton.Enabled = IsCompleted();


        }

        /// <summary>
        /// Produces the same file layout that Start writes to callparam.xml, so a saved file can be
        /// reloaded with Load parameters.
        /// </summary>
        private void SaveParametersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "XML File (*.xml)|*.xml";

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                WriteXml(dialog.FileName);
            }
        }

        /// <summary>
        /// Emits the XML declaration, lets CallingParams write its own elements, then closes the
        /// document; the using block flushes and closes the file even if serialisation throws.
        /// </summary>
        private void WriteXml(string fileName)
        {
            using (XmlTextWriter writer = new XmlTextWriter(fileName, Encoding.UTF8))
            {
                writer.Formatting = System.Xml.Formatting.Indented;
                writer.Indentation = 4;
                writer.WriteStartDocument();
                
                GetCallingParams().WriteXml(writer);

                writer.WriteEndDocument();
            }

        }

        /// <summary>
        /// Calls OnClosing directly instead of Close, so this hides the form and aborts any run
        /// without going through the normal close sequence.
        /// </summary>
        private void QuitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OnClosing(new CancelEventArgs());
        }

        /// <summary>
        /// base.OnClosing is not called, so handlers on the Closing event are not raised from here;
        /// Cancel is forced to false whatever a caller passed.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = false;
            Visible = false;
            _workThread?.Abort();
        }

        /// <summary>
        /// Releases the designer container when there is one, then lets Form dispose its controls.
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
        /// Builds and lays out the controls. The decimal constructors use the standard bits layout,
        /// where the fourth int carries the scale: 131072 is scale 2, so {15,0,0,131072} is 0.15
        /// and the increment {5,0,0,131072} is 0.05. Start begins disabled, single-end parsing
        /// begins checked, and the window is fixed at 497×475.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources =
                new ComponentResourceManager(typeof(MutationExtractionForm));
            this.AnnotationLabel = new System.Windows.Forms.Label();
            this.SeqFileLabel = new System.Windows.Forms.Label();
            this.AnnotationButton = new System.Windows.Forms.Button();
            this.AnnotationTextBox = new System.Windows.Forms.TextBox();
            this.SeqFileButton = new System.Windows.Forms.Button();
            this.SeqFileTextBox = new System.Windows.Forms.TextBox();
            this.TemporaryDirectoryLabel = new System.Windows.Forms.Label();
            this.TemporaryDirectoryButton = new System.Windows.Forms.Button();
            this.TemporaryDirectoryTextBox = new System.Windows.Forms.TextBox();
            this.StartButton = new System.Windows.Forms.Button();
            this.NumberOfThreadNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.RefSeqInfoGroupBox = new System.Windows.Forms.GroupBox();
            this.VariantAnnotationGroupBox = new System.Windows.Forms.GroupBox();
            this.VariantAnnotationFileTextBox = new System.Windows.Forms.TextBox();
            this.VariantAnnotationFileButton = new System.Windows.Forms.Button();
            this.VariantAnnotationFileLabel = new System.Windows.Forms.Label();
            this.OutputGroupBox = new System.Windows.Forms.GroupBox();
            this.FinalDirectoryLabel = new System.Windows.Forms.Label();
            this.FinalDirectoryTextBox = new System.Windows.Forms.TextBox();
            this.FinalDirectoryButton = new System.Windows.Forms.Button();
            this.NumberOfThreadsGroupBox = new System.Windows.Forms.GroupBox();
            this.ReadAlignmentTable = new System.Windows.Forms.Button();
            this.WriteAlignmentTable = new System.Windows.Forms.Button();
            this.CallingParametersGroupBox = new System.Windows.Forms.GroupBox();
            this.ParseAsSeCheckBox = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.MinAlignmentQualityLabel = new System.Windows.Forms.Label();
            this.MinAlignmentQualityNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.MinAlternativeDepthLabel = new System.Windows.Forms.Label();
            this.MinTotalDepthNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.MinTotalDepthLabel = new System.Windows.Forms.Label();
            this.MinAltFreqLabel = new System.Windows.Forms.Label();
            this.MinBaseLabel = new System.Windows.Forms.Label();
            this.MinAltFreqNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.MinAlternativeDepthNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.MinBaseNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.LoadAlignmentButton = new System.Windows.Forms.Button();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.aaaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadParametersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveParametersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.quitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.rawFilesPage = new System.Windows.Forms.TabPage();
            this.NgsGroupBox = new System.Windows.Forms.GroupBox();
            this.AlignmentListView = new System.Windows.Forms.ListView();
            this.FileName = new System.Windows.Forms.ColumnHeader();
            this.FileSize = new System.Windows.Forms.ColumnHeader();
            this.ExistState = new System.Windows.Forms.ColumnHeader();
            this.globalParametersPage = new System.Windows.Forms.TabPage();
            this.perfomancePage = new System.Windows.Forms.TabPage();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
            this.NumberOfThreadNumericUpDown.BeginInit();
            this.RefSeqInfoGroupBox.SuspendLayout();
            this.VariantAnnotationGroupBox.SuspendLayout();
            this.OutputGroupBox.SuspendLayout();
            this.NumberOfThreadsGroupBox.SuspendLayout();
            this.CallingParametersGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MinAlignmentQualityNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MinTotalDepthNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MinAltFreqNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MinAlternativeDepthNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MinBaseNumericUpDown)).BeginInit();
            this.menuStrip.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.rawFilesPage.SuspendLayout();
            this.NgsGroupBox.SuspendLayout();
            this.globalParametersPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // AnnotationLabel
            // 
            this.AnnotationLabel.AutoSize = true;
            this.AnnotationLabel.Location = new System.Drawing.Point(44, 45);
            this.AnnotationLabel.Name = "AnnotationLabel";
            this.AnnotationLabel.Size = new System.Drawing.Size(58, 13);
            this.AnnotationLabel.TabIndex = 28;
            this.AnnotationLabel.Text = "Annotation";
            this.AnnotationLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // SeqFileLabel
            // 
            this.SeqFileLabel.AutoSize = true;
            this.SeqFileLabel.Location = new System.Drawing.Point(30, 19);
            this.SeqFileLabel.Name = "SeqFileLabel";
            this.SeqFileLabel.Size = new System.Drawing.Size(75, 13);
            this.SeqFileLabel.TabIndex = 27;
            this.SeqFileLabel.Text = "Sequence File";
            this.SeqFileLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // AnnotationButton
            // 
            this.AnnotationButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.AnnotationButton.Location = new System.Drawing.Point(356, 45);
            this.AnnotationButton.Name = "AnnotationButton";
            this.AnnotationButton.Size = new System.Drawing.Size(75, 20);
            this.AnnotationButton.TabIndex = 26;
            this.AnnotationButton.Text = "Select";
            this.AnnotationButton.UseVisualStyleBackColor = true;
            this.AnnotationButton.Click += new System.EventHandler(this.AnnotationButton_Click);
            // 
            // AnnotationTextBox
            // 
            this.AnnotationTextBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.AnnotationTextBox.Location = new System.Drawing.Point(115, 45);
            this.AnnotationTextBox.Name = "AnnotationTextBox";
            this.AnnotationTextBox.ReadOnly = true;
            this.AnnotationTextBox.Size = new System.Drawing.Size(235, 20);
            this.AnnotationTextBox.TabIndex = 25;
            // 
            // SeqFileButton
            // 
            this.SeqFileButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.SeqFileButton.Location = new System.Drawing.Point(356, 19);
            this.SeqFileButton.Name = "SeqFileButton";
            this.SeqFileButton.Size = new System.Drawing.Size(75, 20);
            this.SeqFileButton.TabIndex = 24;
            this.SeqFileButton.Text = "Select";
            this.SeqFileButton.UseVisualStyleBackColor = true;
            this.SeqFileButton.Click += new System.EventHandler(this.SeqFileButton_Click);
            // 
            // SeqFileTextBox
            // 
            this.SeqFileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SeqFileTextBox.Location = new System.Drawing.Point(115, 19);
            this.SeqFileTextBox.Name = "SeqFileTextBox";
            this.SeqFileTextBox.ReadOnly = true;
            this.SeqFileTextBox.Size = new System.Drawing.Size(235, 20);
            this.SeqFileTextBox.TabIndex = 23;
            // 
            // TemporaryDirectoryLabel
            // 
            this.TemporaryDirectoryLabel.AutoSize = true;
            this.TemporaryDirectoryLabel.Location = new System.Drawing.Point(6, 19);
            this.TemporaryDirectoryLabel.Name = "TemporaryDirectoryLabel";
            this.TemporaryDirectoryLabel.Size = new System.Drawing.Size(100, 13);
            this.TemporaryDirectoryLabel.TabIndex = 35;
            this.TemporaryDirectoryLabel.Text = "Temporary directory";
            this.TemporaryDirectoryLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // TemporaryDirectoryButton
            // 
            this.TemporaryDirectoryButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.TemporaryDirectoryButton.Location = new System.Drawing.Point(356, 19);
            this.TemporaryDirectoryButton.Name = "TemporaryDirectoryButton";
            this.TemporaryDirectoryButton.Size = new System.Drawing.Size(75, 20);
            this.TemporaryDirectoryButton.TabIndex = 32;
            this.TemporaryDirectoryButton.Text = "Select";
            this.TemporaryDirectoryButton.UseVisualStyleBackColor = true;
            this.TemporaryDirectoryButton.Click += new System.EventHandler(this.TemporaryDirectoryButton_Click);
            // 
            // TemporaryDirectoryTextBox
            // 
            this.TemporaryDirectoryTextBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TemporaryDirectoryTextBox.Location = new System.Drawing.Point(115, 19);
            this.TemporaryDirectoryTextBox.Name = "TemporaryDirectoryTextBox";
            this.TemporaryDirectoryTextBox.ReadOnly = true;
            this.TemporaryDirectoryTextBox.Size = new System.Drawing.Size(235, 20);
            this.TemporaryDirectoryTextBox.TabIndex = 31;
            // 
            // StartButton
            // 
            this.StartButton.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.StartButton.Enabled = false;
            this.StartButton.Location = new System.Drawing.Point(141, 376);
            this.StartButton.Name = "StartButton";
            this.StartButton.Size = new System.Drawing.Size(328, 50);
            this.StartButton.TabIndex = 47;
            this.StartButton.Text = "Start";
            this.StartButton.UseVisualStyleBackColor = true;
            this.StartButton.Click += new System.EventHandler(this.StartButton_Click);
            // 
            // NumberOfThreadNumericUpDown
            // 
            this.NumberOfThreadNumericUpDown.Location = new System.Drawing.Point(15, 19);
            this.NumberOfThreadNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.NumberOfThreadNumericUpDown.Name = "NumberOfThreadNumericUpDown";
            this.NumberOfThreadNumericUpDown.Size = new System.Drawing.Size(91, 20);
            this.NumberOfThreadNumericUpDown.TabIndex = 56;
            this.NumberOfThreadNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // RefSeqInfoGroupBox
            // 
            this.RefSeqInfoGroupBox.Controls.Add(this.AnnotationLabel);
            this.RefSeqInfoGroupBox.Controls.Add(this.SeqFileLabel);
            this.RefSeqInfoGroupBox.Controls.Add(this.AnnotationButton);
            this.RefSeqInfoGroupBox.Controls.Add(this.AnnotationTextBox);
            this.RefSeqInfoGroupBox.Controls.Add(this.SeqFileButton);
            this.RefSeqInfoGroupBox.Controls.Add(this.SeqFileTextBox);
            this.RefSeqInfoGroupBox.Location = new System.Drawing.Point(6, 6);
            this.RefSeqInfoGroupBox.Name = "RefSeqInfoGroupBox";
            this.RefSeqInfoGroupBox.Size = new System.Drawing.Size(437, 71);
            this.RefSeqInfoGroupBox.TabIndex = 61;
            this.RefSeqInfoGroupBox.TabStop = false;
            this.RefSeqInfoGroupBox.Text = "Reference Sequence Information";
            // 
            // VariantAnnotationGroupBox
            // 
            this.VariantAnnotationGroupBox.Controls.Add(this.VariantAnnotationFileTextBox);
            this.VariantAnnotationGroupBox.Controls.Add(this.VariantAnnotationFileButton);
            this.VariantAnnotationGroupBox.Controls.Add(this.VariantAnnotationFileLabel);
            this.VariantAnnotationGroupBox.Location = new System.Drawing.Point(6, 83);
            this.VariantAnnotationGroupBox.Name = "VariantAnnotationGroupBox";
            this.VariantAnnotationGroupBox.Size = new System.Drawing.Size(437, 45);
            this.VariantAnnotationGroupBox.TabIndex = 63;
            this.VariantAnnotationGroupBox.TabStop = false;
            this.VariantAnnotationGroupBox.Text = "Variant annotation";
            // 
            // VariantAnnotationFileTextBox
            // 
            this.VariantAnnotationFileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.VariantAnnotationFileTextBox.Location = new System.Drawing.Point(115, 19);
            this.VariantAnnotationFileTextBox.Name = "VariantAnnotationFileTextBox";
            this.VariantAnnotationFileTextBox.ReadOnly = true;
            this.VariantAnnotationFileTextBox.Size = new System.Drawing.Size(235, 20);
            this.VariantAnnotationFileTextBox.TabIndex = 58;
            // 
            // VariantAnnotationFileButton
            // 
            this.VariantAnnotationFileButton.Location = new System.Drawing.Point(356, 19);
            this.VariantAnnotationFileButton.Name = "VariantAnnotationFileButton";
            this.VariantAnnotationFileButton.Size = new System.Drawing.Size(75, 20);
            this.VariantAnnotationFileButton.TabIndex = 51;
            this.VariantAnnotationFileButton.Text = "Select";
            this.VariantAnnotationFileButton.Click += new System.EventHandler(this.VariantAnnotationFileButton_Click);
            // 
            // VariantAnnotationFileLabel
            // 
            this.VariantAnnotationFileLabel.AutoSize = true;
            this.VariantAnnotationFileLabel.Location = new System.Drawing.Point(46, 19);
            this.VariantAnnotationFileLabel.Name = "VariantAnnotationFileLabel";
            this.VariantAnnotationFileLabel.Size = new System.Drawing.Size(59, 13);
            this.VariantAnnotationFileLabel.TabIndex = 54;
            this.VariantAnnotationFileLabel.Text = "Variant File";
            this.VariantAnnotationFileLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // OutputGroupBox
            // 
            this.OutputGroupBox.Controls.Add(this.FinalDirectoryLabel);
            this.OutputGroupBox.Controls.Add(this.FinalDirectoryTextBox);
            this.OutputGroupBox.Controls.Add(this.FinalDirectoryButton);
            this.OutputGroupBox.Controls.Add(this.TemporaryDirectoryLabel);
            this.OutputGroupBox.Controls.Add(this.TemporaryDirectoryTextBox);
            this.OutputGroupBox.Controls.Add(this.TemporaryDirectoryButton);
            this.OutputGroupBox.Location = new System.Drawing.Point(6, 134);
            this.OutputGroupBox.Name = "OutputGroupBox";
            this.OutputGroupBox.Size = new System.Drawing.Size(437, 71);
            this.OutputGroupBox.TabIndex = 64;
            this.OutputGroupBox.TabStop = false;
            this.OutputGroupBox.Text = "Output";
            // 
            // FinalDirectoryLabel
            // 
            this.FinalDirectoryLabel.AutoSize = true;
            this.FinalDirectoryLabel.Location = new System.Drawing.Point(33, 45);
            this.FinalDirectoryLabel.Name = "FinalDirectoryLabel";
            this.FinalDirectoryLabel.Size = new System.Drawing.Size(72, 13);
            this.FinalDirectoryLabel.TabIndex = 38;
            this.FinalDirectoryLabel.Text = "Final directory";
            this.FinalDirectoryLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // FinalDirectoryTextBox
            // 
            this.FinalDirectoryTextBox.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.FinalDirectoryTextBox.Location = new System.Drawing.Point(115, 45);
            this.FinalDirectoryTextBox.Name = "FinalDirectoryTextBox";
            this.FinalDirectoryTextBox.ReadOnly = true;
            this.FinalDirectoryTextBox.Size = new System.Drawing.Size(235, 20);
            this.FinalDirectoryTextBox.TabIndex = 36;
            // 
            // FinalDirectoryButton
            // 
            this.FinalDirectoryButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.FinalDirectoryButton.Location = new System.Drawing.Point(356, 45);
            this.FinalDirectoryButton.Name = "FinalDirectoryButton";
            this.FinalDirectoryButton.Size = new System.Drawing.Size(75, 20);
            this.FinalDirectoryButton.TabIndex = 37;
            this.FinalDirectoryButton.Text = "Select";
            this.FinalDirectoryButton.UseVisualStyleBackColor = true;
            this.FinalDirectoryButton.Click += new System.EventHandler(this.FinalDirectoryButton_Click);
            // 
            // NumberOfThreadsGroupBox
            // 
            this.NumberOfThreadsGroupBox.Controls.Add(this.NumberOfThreadNumericUpDown);
            this.NumberOfThreadsGroupBox.Location = new System.Drawing.Point(12, 376);
            this.NumberOfThreadsGroupBox.Name = "NumberOfThreadsGroupBox";
            this.NumberOfThreadsGroupBox.Size = new System.Drawing.Size(123, 50);
            this.NumberOfThreadsGroupBox.TabIndex = 65;
            this.NumberOfThreadsGroupBox.TabStop = false;
            this.NumberOfThreadsGroupBox.Text = "Number of threads";
            // 
            // ReadAlignmentTable
            // 
            this.ReadAlignmentTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.ReadAlignmentTable.Location = new System.Drawing.Point(365, 82);
            this.ReadAlignmentTable.Name = "ReadAlignmentTable";
            this.ReadAlignmentTable.Size = new System.Drawing.Size(70, 23);
            this.ReadAlignmentTable.TabIndex = 67;
            this.ReadAlignmentTable.Text = "Read table";
            this.ReadAlignmentTable.UseVisualStyleBackColor = true;
            this.ReadAlignmentTable.Click += new System.EventHandler(this.ReadTableButton_Click);
            // 
            // WriteAlignmentTable
            // 
            this.WriteAlignmentTable.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.WriteAlignmentTable.Location = new System.Drawing.Point(365, 53);
            this.WriteAlignmentTable.Name = "WriteAlignmentTable";
            this.WriteAlignmentTable.Size = new System.Drawing.Size(70, 23);
            this.WriteAlignmentTable.TabIndex = 66;
            this.WriteAlignmentTable.Text = "Write table";
            this.WriteAlignmentTable.UseVisualStyleBackColor = true;
            this.WriteAlignmentTable.Click += new System.EventHandler(this.WriteTableButton_Click);
            // 
            // CallingParametersGroupBox
            // 
            this.CallingParametersGroupBox.Controls.Add(this.ParseAsSeCheckBox);
            this.CallingParametersGroupBox.Controls.Add(this.label1);
            this.CallingParametersGroupBox.Controls.Add(this.MinAlignmentQualityLabel);
            this.CallingParametersGroupBox.Controls.Add(this.MinAlignmentQualityNumericUpDown);
            this.CallingParametersGroupBox.Controls.Add(this.MinAlternativeDepthLabel);
            this.CallingParametersGroupBox.Controls.Add(this.MinTotalDepthNumericUpDown);
            this.CallingParametersGroupBox.Controls.Add(this.MinTotalDepthLabel);
            this.CallingParametersGroupBox.Controls.Add(this.MinAltFreqLabel);
            this.CallingParametersGroupBox.Controls.Add(this.MinBaseLabel);
            this.CallingParametersGroupBox.Controls.Add(this.MinAltFreqNumericUpDown);
            this.CallingParametersGroupBox.Controls.Add(this.MinAlternativeDepthNumericUpDown);
            this.CallingParametersGroupBox.Controls.Add(this.MinBaseNumericUpDown);
            this.CallingParametersGroupBox.Location = new System.Drawing.Point(73, 158);
            this.CallingParametersGroupBox.Name = "CallingParametersGroupBox";
            this.CallingParametersGroupBox.Size = new System.Drawing.Size(283, 150);
            this.CallingParametersGroupBox.TabIndex = 61;
            this.CallingParametersGroupBox.TabStop = false;
            this.CallingParametersGroupBox.Text = "Calling Parameters";
            // 
            // ParseAsSeCheckBox
            // 
            this.ParseAsSeCheckBox.AutoSize = true;
            this.ParseAsSeCheckBox.Checked = true;
            this.ParseAsSeCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ParseAsSeCheckBox.Location = new System.Drawing.Point(213, 127);
            this.ParseAsSeCheckBox.Name = "ParseAsSeCheckBox";
            this.ParseAsSeCheckBox.Size = new System.Drawing.Size(15, 14);
            this.ParseAsSeCheckBox.TabIndex = 49;
            this.ParseAsSeCheckBox.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 128);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(131, 13);
            this.label1.TabIndex = 48;
            this.label1.Text = "Parse reads as Single End";
            // 
            // MinAlignmentQualityLabel
            // 
            this.MinAlignmentQualityLabel.AutoSize = true;
            this.MinAlignmentQualityLabel.Location = new System.Drawing.Point(15, 106);
            this.MinAlignmentQualityLabel.Name = "MinAlignmentQualityLabel";
            this.MinAlignmentQualityLabel.Size = new System.Drawing.Size(105, 13);
            this.MinAlignmentQualityLabel.TabIndex = 46;
            this.MinAlignmentQualityLabel.Text = "Min alignment quality";
            // 
            // MinAlignmentQualityNumericUpDown
            // 
            this.MinAlignmentQualityNumericUpDown.Location = new System.Drawing.Point(213, 104);
            this.MinAlignmentQualityNumericUpDown.Maximum = new decimal(new int[] {
            256,
            0,
            0,
            0});
            this.MinAlignmentQualityNumericUpDown.Name = "MinAlignmentQualityNumericUpDown";
            this.MinAlignmentQualityNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.MinAlignmentQualityNumericUpDown.TabIndex = 47;
            this.MinAlignmentQualityNumericUpDown.Value = new decimal(new int[] {
            13,
            0,
            0,
            0});
            // 
            // MinAlternativeDepthLabel
            // 
            this.MinAlternativeDepthLabel.AutoSize = true;
            this.MinAlternativeDepthLabel.Location = new System.Drawing.Point(15, 40);
            this.MinAlternativeDepthLabel.Name = "MinAlternativeDepthLabel";
            this.MinAlternativeDepthLabel.Size = new System.Drawing.Size(106, 13);
            this.MinAlternativeDepthLabel.TabIndex = 41;
            this.MinAlternativeDepthLabel.Text = "Min alternative depth";
            this.MinAlternativeDepthLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MinTotalDepthNumericUpDown
            // 
            this.MinTotalDepthNumericUpDown.Location = new System.Drawing.Point(213, 16);
            this.MinTotalDepthNumericUpDown.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.MinTotalDepthNumericUpDown.Name = "MinTotalDepthNumericUpDown";
            this.MinTotalDepthNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.MinTotalDepthNumericUpDown.TabIndex = 38;
            this.MinTotalDepthNumericUpDown.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            // 
            // MinTotalDepthLabel
            // 
            this.MinTotalDepthLabel.AutoSize = true;
            this.MinTotalDepthLabel.Location = new System.Drawing.Point(15, 18);
            this.MinTotalDepthLabel.Name = "MinTotalDepthLabel";
            this.MinTotalDepthLabel.Size = new System.Drawing.Size(77, 13);
            this.MinTotalDepthLabel.TabIndex = 39;
            this.MinTotalDepthLabel.Text = "Min total depth";
            // 
            // MinAltFreqLabel
            // 
            this.MinAltFreqLabel.AutoSize = true;
            this.MinAltFreqLabel.Location = new System.Drawing.Point(15, 62);
            this.MinAltFreqLabel.Name = "MinAltFreqLabel";
            this.MinAltFreqLabel.Size = new System.Drawing.Size(126, 13);
            this.MinAltFreqLabel.TabIndex = 40;
            this.MinAltFreqLabel.Text = "Min alternative frequency";
            // 
            // MinBaseLabel
            // 
            this.MinBaseLabel.AutoSize = true;
            this.MinBaseLabel.Location = new System.Drawing.Point(15, 84);
            this.MinBaseLabel.Name = "MinBaseLabel";
            this.MinBaseLabel.Size = new System.Drawing.Size(83, 13);
            this.MinBaseLabel.TabIndex = 42;
            this.MinBaseLabel.Text = "Min base quality";
            // 
            // MinAltFreqNumericUpDown
            // 
            this.MinAltFreqNumericUpDown.DecimalPlaces = 2;
            this.MinAltFreqNumericUpDown.Increment = new decimal(new int[] {
            5,
            0,
            0,
            131072});
            this.MinAltFreqNumericUpDown.Location = new System.Drawing.Point(213, 60);
            this.MinAltFreqNumericUpDown.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.MinAltFreqNumericUpDown.Name = "MinAltFreqNumericUpDown";
            this.MinAltFreqNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.MinAltFreqNumericUpDown.TabIndex = 43;
            this.MinAltFreqNumericUpDown.Value = new decimal(new int[] {
            15,
            0,
            0,
            131072});
            // 
            // MinAlternativeDepthNumericUpDown
            // 
            this.MinAlternativeDepthNumericUpDown.Location = new System.Drawing.Point(213, 38);
            this.MinAlternativeDepthNumericUpDown.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.MinAlternativeDepthNumericUpDown.Name = "MinAlternativeDepthNumericUpDown";
            this.MinAlternativeDepthNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.MinAlternativeDepthNumericUpDown.TabIndex = 45;
            this.MinAlternativeDepthNumericUpDown.Tag = "";
            this.MinAlternativeDepthNumericUpDown.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // MinBaseNumericUpDown
            // 
            this.MinBaseNumericUpDown.Location = new System.Drawing.Point(213, 82);
            this.MinBaseNumericUpDown.Maximum = new decimal(new int[] {
            256,
            0,
            0,
            0});
            this.MinBaseNumericUpDown.Name = "MinBaseNumericUpDown";
            this.MinBaseNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.MinBaseNumericUpDown.TabIndex = 44;
            this.MinBaseNumericUpDown.Value = new decimal(new int[] {
            13,
            0,
            0,
            0});
            // 
            // LoadAlignmentButton
            // 
            this.LoadAlignmentButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.LoadAlignmentButton.Location = new System.Drawing.Point(365, 24);
            this.LoadAlignmentButton.Name = "LoadAlignmentButton";
            this.LoadAlignmentButton.Size = new System.Drawing.Size(70, 23);
            this.LoadAlignmentButton.TabIndex = 59;
            this.LoadAlignmentButton.Text = "Load folder";
            this.LoadAlignmentButton.UseVisualStyleBackColor = true;
            this.LoadAlignmentButton.Click += new System.EventHandler(this.LoadFolderButton_Click);
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aaaToolStripMenuItem});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(481, 24);
            this.menuStrip.TabIndex = 70;
            this.menuStrip.Text = "menuStrip";
            // 
            // aaaToolStripMenuItem
            // 
            this.aaaToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.loadParametersToolStripMenuItem,
            this.saveParametersToolStripMenuItem,
            this.helpToolStripMenuItem,
            this.quitToolStripMenuItem});
            this.aaaToolStripMenuItem.Name = "aaaToolStripMenuItem";
            this.aaaToolStripMenuItem.Size = new System.Drawing.Size(50, 20);
            this.aaaToolStripMenuItem.Text = "Menu";
            // 
            // loadParametersToolStripMenuItem
            // 
            this.loadParametersToolStripMenuItem.Name = "loadParametersToolStripMenuItem";
            this.loadParametersToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
            this.loadParametersToolStripMenuItem.Text = "Load parameters";
            this.loadParametersToolStripMenuItem.Click += new System.EventHandler(this.LoadParametersToolStripMenuItem_Click);
            // 
            // saveParametersToolStripMenuItem
            // 
            this.saveParametersToolStripMenuItem.Name = "saveParametersToolStripMenuItem";
            this.saveParametersToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
            this.saveParametersToolStripMenuItem.Text = "Save parameters";
            this.saveParametersToolStripMenuItem.Click += new System.EventHandler(this.SaveParametersToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // quitToolStripMenuItem
            // 
            this.quitToolStripMenuItem.Name = "quitToolStripMenuItem";
            this.quitToolStripMenuItem.Size = new System.Drawing.Size(162, 22);
            this.quitToolStripMenuItem.Text = "Exit";
            this.quitToolStripMenuItem.Click += new System.EventHandler(this.QuitToolStripMenuItem_Click);
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.rawFilesPage);
            this.tabControl.Controls.Add(this.globalParametersPage);
            this.tabControl.Controls.Add(this.perfomancePage);
            this.tabControl.Location = new System.Drawing.Point(12, 24);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(457, 346);
            this.tabControl.TabIndex = 71;
            // 
            // rawFilesPage
            // 
            this.rawFilesPage.Controls.Add(this.NgsGroupBox);
            this.rawFilesPage.Location = new System.Drawing.Point(4, 22);
            this.rawFilesPage.Name = "rawFilesPage";
            this.rawFilesPage.Padding = new System.Windows.Forms.Padding(3);
            this.rawFilesPage.Size = new System.Drawing.Size(449, 320);
            this.rawFilesPage.TabIndex = 0;
            this.rawFilesPage.Text = "Raw files";
            this.rawFilesPage.UseVisualStyleBackColor = true;
            // 
            // NgsGroupBox
            // 
            this.NgsGroupBox.Controls.Add(this.CallingParametersGroupBox);
            this.NgsGroupBox.Controls.Add(this.ReadAlignmentTable);
            this.NgsGroupBox.Controls.Add(this.WriteAlignmentTable);
            this.NgsGroupBox.Controls.Add(this.LoadAlignmentButton);
            this.NgsGroupBox.Controls.Add(this.AlignmentListView);
            this.NgsGroupBox.Location = new System.Drawing.Point(3, 3);
            this.NgsGroupBox.Name = "NgsGroupBox";
            this.NgsGroupBox.Size = new System.Drawing.Size(440, 314);
            this.NgsGroupBox.TabIndex = 68;
            this.NgsGroupBox.TabStop = false;
            // 
            // AlignmentListView
            // 
            this.AlignmentListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.FileName,
            this.FileSize,
            this.ExistState});
            this.AlignmentListView.Cursor = System.Windows.Forms.Cursors.Default;
            this.AlignmentListView.GridLines = true;
            this.AlignmentListView.Location = new System.Drawing.Point(6, 19);
            this.AlignmentListView.Name = "AlignmentListView";
            this.AlignmentListView.Size = new System.Drawing.Size(350, 133);
            this.AlignmentListView.TabIndex = 65;
            this.AlignmentListView.UseCompatibleStateImageBehavior = false;
            this.AlignmentListView.View = System.Windows.Forms.View.Details;
            // 
            // FileName
            // 
            this.FileName.Text = "File";
            this.FileName.Width = 200;
            // 
            // FileSize
            // 
            this.FileSize.Text = "Size, gb";
            // 
            // ExistState
            // 
            this.ExistState.Text = "Exists";
            // 
            // globalParametersPage
            // 
            this.globalParametersPage.Controls.Add(this.RefSeqInfoGroupBox);
            this.globalParametersPage.Controls.Add(this.VariantAnnotationGroupBox);
            this.globalParametersPage.Controls.Add(this.OutputGroupBox);
            this.globalParametersPage.Location = new System.Drawing.Point(4, 22);
            this.globalParametersPage.Name = "globalParametersPage";
            this.globalParametersPage.Padding = new System.Windows.Forms.Padding(3);
            this.globalParametersPage.Size = new System.Drawing.Size(449, 320);
            this.globalParametersPage.TabIndex = 1;
            this.globalParametersPage.Text = "Global parameters";
            this.globalParametersPage.UseVisualStyleBackColor = true;
            // 
            // perfomancePage
            // 
            this.perfomancePage.Location = new System.Drawing.Point(4, 22);
            this.perfomancePage.Name = "perfomancePage";
            this.perfomancePage.Size = new System.Drawing.Size(449, 320);
            this.perfomancePage.TabIndex = 2;
            this.perfomancePage.Text = "Perfomance";
            this.perfomancePage.UseVisualStyleBackColor = true;
            // 
            // MutationExtractionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(481, 436);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.StartButton);
            this.Controls.Add(this.NumberOfThreadsGroupBox);
            this.Controls.Add(this.menuStrip);
            // The form's .resx with its icon is not part of the sources; the library's icon is used.
            this.Icon = MaxQuantPLib.Properties.Resources.Icon;
            this.MainMenuStrip = this.menuStrip;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(497, 475);
            this.MinimumSize = new System.Drawing.Size(497, 475);
            this.Name = "MutationExtractionForm";
            this.Text = "Mutation extraction";
            this.NumberOfThreadNumericUpDown.EndInit();
            this.RefSeqInfoGroupBox.ResumeLayout(false);
            this.RefSeqInfoGroupBox.PerformLayout();
            this.VariantAnnotationGroupBox.ResumeLayout(false);
            this.VariantAnnotationGroupBox.PerformLayout();
            this.OutputGroupBox.ResumeLayout(false);
            this.OutputGroupBox.PerformLayout();
            this.NumberOfThreadsGroupBox.ResumeLayout(false);
            this.CallingParametersGroupBox.ResumeLayout(false);
            this.CallingParametersGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MinAlignmentQualityNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MinTotalDepthNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MinAltFreqNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MinAlternativeDepthNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MinBaseNumericUpDown)).EndInit();
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.rawFilesPage.ResumeLayout(false);
            this.NgsGroupBox.ResumeLayout(false);
            this.globalParametersPage.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Locks both input tab pages, the thread count and Start, while the menu stays usable
        /// during a run.
        /// </summary>
        private void Disable()
        {
            rawFilesPage.Enabled = false;
            globalParametersPage.Enabled = false;
            NumberOfThreadNumericUpDown.Enabled = false;
            StartButton.Enabled = false;

        }

        /// <summary>
        /// Reverses Disable; Start is turned back on directly rather than through IsCompleted.
        /// </summary>
        private void Enable()
        {
            rawFilesPage.Enabled = true;
            globalParametersPage.Enabled = true;
            NumberOfThreadNumericUpDown.Enabled = true;
            StartButton.Enabled = true;
        }
    }
}
