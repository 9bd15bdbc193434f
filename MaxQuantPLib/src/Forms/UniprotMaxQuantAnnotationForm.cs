/*
 * Builds a tab-separated protein annotation file from UniProt XML and a Pfam file for the species
 * chosen in a table, and keeps that species table up to date. The table is filled from a species
 * list in the conf folder under the executable. "Update table" rebuilds that list by parsing both
 * UniProt files and counting entries per organism. Creating the file runs three parses in a fixed
 * order: a UniProt pass that collects accessions of the selected species, a Pfam pass that keeps
 * entries only for those accessions, and a second UniProt pass that writes one row per matching
 * entry with its Pfam text attached. These passes share accessionForPfam, pfamPositionMap and the
 * sorted selectedSpecies array, all held on the form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLibS.Num;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Table;
using Utils.Parsing.Misc;
using BaseLibS.Util;
using System.Text;
using System.IO;
using MaxQuantLib;
using System.Linq;

namespace MaxQuantPLib.Forms
{
    public class UniprotMaxQuantAnnotationForm : Form
    {
        /// <summary>
        /// Species patterns that start out selected. PleaseSelect matches them case-insensitively
        /// as substrings, so a table row such as "Escherichia coli (strain K12)" is selected by the
        /// "Escherichia coli" pattern.
        /// </summary>
        private static readonly HashSet<string> defaultSelection = new HashSet<string>(new[]
        {
            "Homo sapiens",
            "Mus musculus",
            "Saccharomyces cerevisiae",
            "Drosophila melanogaster",
            "Rattus norvegicus",
            "Escherichia coli",
            "Bacillus subtilis",
            "Caenorhabditis elegans",
            "Macaca mulatta",
            "Plasmodium falciparum",
            "Xenopus laevis",
            "Danio rerio",
            "Schizosaccharomyces pombe",
            "Arabidopsis thaliana",
            "Xenopus tropicalis"
        });

        /// <summary>
        /// Maps an accession to its Pfam text, which HandlePfam builds and HandleUniprot2 reads.
        /// Within one value, ';' separates Pfam entries and ',' separates the fields of an entry.
        /// </summary>
        private readonly Dictionary<string, string> pfamPositionMap = new Dictionary<string, string>();
        /// <summary>
        /// Accessions of selected-species entries, collected in the first UniProt pass. HandlePfam
        /// stores Pfam data only for accessions in this set.
        /// </summary>
        private readonly HashSet<string> accessionForPfam = new HashSet<string>();

        /// <summary>
        /// Per-organism results for Swiss-Prot entries, filled only while the table is being
        /// updated.
        /// </summary>
        private Dictionary<string, UniprotCounter> spCount;
        /// <summary>
        /// Per-organism results for TrEMBL entries, filled alongside spCount.
        /// </summary>
        private Dictionary<string, UniprotCounter> trCount;
        /// <summary>
        /// Must stay sorted, because TaxonomyMatch uses binary search on it.
        /// </summary>
        private string[] selectedSpecies;

        /// <summary>
        /// Open only between CreateWriters and CloseWriters. HandleUniprot2 and WriteFirstLine
        /// write through it.
        /// </summary>
        private StreamWriter annotWriter;

        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel2;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private TextBox swissprotTextBox;
        private TextBox tremblTextBox;
        private TextBox pfamTextBox;
        private TextBox outputFolderTextBox;
        private Button selectSwissprotButton;
        private Button selectTremblButton;
        private Button selectPfamButton;
        private Button selectOutputFolderButton;
        private TableLayoutPanel tableLayoutPanel3;
        private Button creaeFileButton;
        private Button updateTableButton;
        private Button selectFolderButton;
        private TableView tableView1;

        public UniprotMaxQuantAnnotationForm()
        {
            // The table model must be assigned before FillTable casts it to IDataTable. The
            // default selection is applied only after the rows exist.
            InitializeComponent();
            swissprotTextBox.Text = @"\\annotation-server.example\annotation-pool\AnnotationData\uniprot\uniprot_sprot.xml";
            tremblTextBox.Text = @"\\annotation-server.example\annotation-pool\AnnotationData\uniprot\uniprot_trembl.xml";
            pfamTextBox.Text = @"\\annotation-server.example\annotation-pool\AnnotationData\pfam\Pfam-A.full";
            // Same conf folder from which FillTable reads the species list.
            outputFolderTextBox.Text = FileUtils.executablePath + Path.DirectorySeparatorChar + "conf";
            tableView1.TableModel = CreateTable();
            selectSwissprotButton.Click += SelectSwissprotButton_OnClick;
            selectTremblButton.Click += SelectTremblButton_OnClick;
            selectPfamButton.Click += SelectPfamButton_OnClick;
            selectOutputFolderButton.Click += OutputButton_OnClick;
            updateTableButton.Click += UpdateTableButton_OnClick;
            creaeFileButton.Click += CreateFileButton_OnClick;
            selectFolderButton.Click += SelectFolderButton_OnClick;
            FillTable((IDataTable) tableView1.TableModel);
            SetDefaultSelection();
            
        }

        /// <summary>
        /// Pfam callback. For each member id, the part before the first ';' is the accession and
        /// the next two parts are appended. For example, id "A1;10;50" in entry "X" named "N"
        /// yields "X,N,,10,50". A second matching entry is joined on with ';'.
        /// </summary>
        public void HandlePfam(PfamEntry entry)
        {
            foreach (string id in entry.Uniprots)
            {
                string[] fields = id.Split(';');
                string accession = fields[0];
                string cleanId = entry.Identifier;
                // ';' and ',' are the delimiters inside pfamPositionMap values, so they are
                // replaced with '|' to keep the fields parseable.
                cleanId = cleanId.Replace(';', '|');//csv save character
                cleanId = cleanId.Replace(',', '|');//csv save character
                string name = entry.Name;
                name = name.Replace(';', '|');//csv save character
                name = name.Replace(',', '|');//csv save character
                // Accessions outside the selected species are dropped. This only works if
                // HandleUniprot1 has already run for this selection.
                if (!accessionForPfam.Contains(accession))
                {
                    continue;
                }
                if (pfamPositionMap.ContainsKey(accession))
                {
                    pfamPositionMap[accession] = pfamPositionMap[accession] + ";" + cleanId + "," + name + "," + "," + fields[1] + "," + fields[2];
                }
                else
                {
                    pfamPositionMap[accession] = cleanId + "," + name + "," + "," + fields[1] + "," + fields[2];
                }
            }
        }

        /// <summary>
        /// Marks each row whose species name matches a default pattern. Any existing selection is
        /// replaced.
        /// </summary>
        private void SetDefaultSelection()
        {
            var model = tableView1.TableModel;
            var mask = new bool[model.RowCount];
            int speciesC = model.GetColumnIndex("Species");
            for (int i = 0; i < model.RowCount; i++)
            {
                var spec = (string) model.GetEntry(i, speciesC);
                if (PleaseSelect(spec))
                {
                    mask[i] = true;
                }
            }
            tableView1.SetSelection(mask);
        }

        private static bool PleaseSelect(string s)
        {
            foreach (var sd in defaultSelection)
            {
                if (s.ToLower().Contains(sd.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads uniprotSpecies.txt.gz if it exists, otherwise the plain file. If neither exists,
        /// it returns and the table stays empty. The first line is a header and is skipped. Columns
        /// are read by position, so a malformed count makes int.Parse throw.
        /// </summary>
        private static void FillTable(IDataTable ft)
        {
            var file = FileUtils.executablePath + Path.DirectorySeparatorChar + "conf" + Path.DirectorySeparatorChar + "uniprotSpecies.txt";
            StreamReader sr;
            if (File.Exists(file + ".gz"))
            {
                // When a .gz copy is present it is read in preference to the plain file that
                // UpdateTableButton_OnClick writes.
                sr = FileUtils.GetReader(file + ".gz");
            }
            else
            {
                if (File.Exists(file))
                {
                    sr = new StreamReader(file);
                }
                else
                {
                    return;
                }
            }
            sr.ReadLine();
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.Length == 0)
                {
                    continue;
                }
                var split = line.Split('\t');
                DataRow2 dataRow2 = ft.NewRow();
                dataRow2["Species"] = split[0];
                dataRow2["Total"] = int.Parse(split[1]);
                dataRow2["Swiss-Prot"] = int.Parse(split[2]);
                dataRow2["TrEMBL"] = int.Parse(split[3]);
                ft.AddRow(dataRow2);
            }
            sr.Close();
        }

        private static ITableModel CreateTable()
        {
            var table = new DataTable2("Species", "List of species for which at least one protein sequence is present in the uniprot cml files.");
            table.AddColumn("Species", 160, ColumnType.Char, "The species name as it appears in the xml File.");
            table.AddColumn("Total", 80, ColumnType.Int, "Total number of proteins.");
            table.AddColumn("Swiss-Prot", 80, ColumnType.Int, "Number of proteins in Swiss-Prot.");
            table.AddColumn("TrEMBL", 80, ColumnType.Int, "Number of proteins in TrEMBL.");
            return table;
        }

        /// <summary>
        /// Hides the form instead of closing it, so the same instance and its table and paths can
        /// be shown again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Visible = false;
        }

        /// <summary>
        /// Files each entry under every one of its organism names, so an entry with two names shows
        /// up for both. A dictionary slot is created on first sight of a name.
        /// </summary>
        private static void Count(UniprotEntry entry, IDictionary<string, UniprotCounter> dic)
        {
            foreach (var organismName in entry.OrganismNames)
            {
                if (!dic.ContainsKey(organismName))
                {
                    dic.Add(organismName, new UniprotCounter());
                }
                dic[organismName].Add(false, false, false, false);
            }
        }

        private void CreateWriters(string outFolder)
        {
            if (!Directory.Exists(outFolder))
            {
                Directory.CreateDirectory(outFolder);
            }
            // StreamWriter with a path overwrites any existing maxquantAnnot.txt.
            annotWriter = new StreamWriter(Path.Combine(outFolder, "maxquantAnnot.txt"));
        }

        /// <summary>
        /// Header column order must match HandleUniprot2: six fixed columns, then one column per
        /// FeatureType.allFeatureTypes in the same order.
        /// </summary>
        private void WriteFirstLine()
        {

            annotWriter.Write("Uniprot\tGene name\tProtein name\tPfam\tPDB\tReviewed");
            foreach (var featureType in FeatureType.allFeatureTypes)
            {
                annotWriter.Write("\tUniprotFeature:" + featureType.UniprotName);
            }
            annotWriter.WriteLine();
        }

        private void CloseWriters()
        {
            annotWriter.Close();
        }

        /// <summary>
        /// Collects accessions of selected-species entries so that the Pfam pass can filter by
        /// them.
        /// </summary>
        public void HandleUniprot1(UniprotEntry entry)//first pass though files
        {
            if (!TaxonomyMatch(entry.OrganismNames))
            {
                return;
            }
            foreach (var acc in entry.Accessions)
            {
                accessionForPfam.Add(acc);
            }
        }

        /// <summary>
        /// Second pass. It writes one row for each entry of a selected species, using the Pfam map
        /// completed by HandlePfam.
        /// </summary>
        public void HandleUniprot2(UniprotEntry entry)
        {
            if (!TaxonomyMatch(entry.OrganismNames))
            {
               return;
            }
            // "F" for TrEMBL entries and "T" for all others, which means Swiss-Prot in the parsers
            // used here.
            string reviewed = entry.IsTrembl ? "F" : "T";
            string[] acc = entry.Accessions;
            string[] pn = entry.ProteinNames;
            string[] pdb = entry.Get(DbReferenceType.pdb);
            string gn = entry.GeneName;
            string pos = "";
            // Only the first accession that has Pfam data is used. If none has any, the Pfam
            // column stays empty.
            foreach (string a in acc)
            {
                if (pfamPositionMap.ContainsKey(a))
                {
                    pos = pfamPositionMap[a];
                    break;
                }
            }
            string accStr = StringUtils.Concat(";", acc);
            string pnStr = pn.Length != 0 ? StringUtils.Concat(";", pn) : "";
            string pdbStr = pdb.Length != 0 ? StringUtils.Concat(";", pdb) : "";
            annotWriter.Write(accStr + "\t" + gn + "\t" + pnStr + "\t" + pos + "\t" + pdbStr + "\t" + reviewed);
            foreach (var featureType in FeatureType.allFeatureTypes)
            {
                List<UniprotFeature> ft = entry.GetFeatures(featureType);
                string s = GetFeatureString(ft);
                annotWriter.Write("\t" + s);
            }
            annotWriter.WriteLine();
        }

        /// <summary>
        /// Joins the ToString form of each feature with ';', giving one cell per feature type.
        /// </summary>
        private static string GetFeatureString(IList<UniprotFeature> ut)
        {
            string[] res = new string[ut.Count];
            for(int i = 0; i < res.Length; i++)
            {
                res[i] = ut[i].ToString();
            }
            return StringUtils.Concat(";", res);
        }

        /// <summary>
        /// Requires exact string equality with a selected species name, unlike the substring match
        /// in PleaseSelect. It relies on selectedSpecies having been sorted by Array.Sort with the
        /// same default comparer.
        /// </summary>
        private bool TaxonomyMatch(IEnumerable<string> organismNames)
        {
            foreach (string s in organismNames)
            {
                if (Array.BinarySearch(selectedSpecies, s) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void SelectSwissprotButton_OnClick(object sender, EventArgs e)
        {
            var openFileDialog1 = new OpenFileDialog { Filter = "XML File (*.xml)|*.xml" };
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                swissprotTextBox.Text = openFileDialog1.FileName;
            }
        }

        private void SelectTremblButton_OnClick(object sender, EventArgs e)
        {
            var openFileDialog1 = new OpenFileDialog { Filter = "XML File (*.xml)|*.xml" };
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                tremblTextBox.Text = openFileDialog1.FileName;
            }
        }

        private void SelectPfamButton_OnClick(object sender, EventArgs e)
        {
            var openFileDialog1 = new OpenFileDialog { Filter = "Pfam File (*.full)|*.full" };
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                pfamTextBox.Text = openFileDialog1.FileName;
            }
        }

        private void OutputButton_OnClick(object sender, EventArgs e)
        {
            var folderBrowserDialog1 = new FolderBrowserDialog();
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                outputFolderTextBox.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// The order matters. Species are sorted before any TaxonomyMatch call. State is cleared so
        /// that a previous run's accessions do not leak in. Pfam is parsed after the first UniProt
        /// pass and before the second, because HandlePfam filters on accessionForPfam and
        /// HandleUniprot2 reads the finished pfamPositionMap.
        /// </summary>
        private void CreateFileButton_OnClick(object sender, EventArgs e)
        {
            int[] rows = tableView1.GetSelectedRows();
            if (rows.Length == 0)
            {
                MessageBox.Show("Please selecct at least one row in the table");
                return;
            }
            selectedSpecies = new string[rows.Length];
            var model = tableView1.TableModel;
            int speciesC = model.GetColumnIndex("Species");
            for (int i = 0; i < rows.Length; i++)
            {
                selectedSpecies[i] = (string) model.GetEntry(rows[i], speciesC);
            }
            Array.Sort(selectedSpecies);
            accessionForPfam.Clear();
            pfamPositionMap.Clear();
            // The parser object is not kept; its work shows only through the callback.
            new UniprotParser(swissprotTextBox.Text, tremblTextBox.Text, true, HandleUniprot1, false);
            string pf = pfamTextBox.Text;
            new PfamParser(pf, HandlePfam);
            string outFolder = outputFolderTextBox.Text;
            CreateWriters(outFolder);
            WriteFirstLine();
            new UniprotParser(swissprotTextBox.Text, tremblTextBox.Text, true, HandleUniprot2, false);
            CloseWriters();
            MessageBox.Show("Done");
        }

        /// <summary>
        /// Counts entries per organism in Swiss-Prot and TrEMBL separately, rewrites the species
        /// list, and reloads the table. If parsing throws, the message is shown and the existing
        /// file and table are left untouched.
        /// </summary>
        private void UpdateTableButton_OnClick(object sender, EventArgs e)
        {
            spCount = new Dictionary<string, UniprotCounter>();
            trCount = new Dictionary<string, UniprotCounter>();
            try
            {
                // The lambda sends each entry to the TrEMBL or Swiss-Prot dictionary according to
                // IsTrembl.
                new UniprotParser(swissprotTextBox.Text, tremblTextBox.Text, true, entry => Count(entry, entry.IsTrembl ? trCount : spCount), false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // Union of organism names from both sources, deduplicated and sorted, so each species
            // gets exactly one line.
            var speciesNames = ArrayUtils.UniqueValuesSorted(ArrayUtils.Concat(spCount.Keys.ToArray(), trCount.Keys.ToArray()));
            var speciesFile = FileUtils.executablePath + Path.DirectorySeparatorChar + "conf" + Path.DirectorySeparatorChar + "uniprotSpecies.txt";
            var sw = new StreamWriter(speciesFile);
            sw.WriteLine("Species\tTotal\tSwiss-prot\tTrEMBL");
            foreach (string s in speciesNames)
            {
                var sb = new StringBuilder();
                sb.Append(s);
                int spC = spCount.ContainsKey(s) ? spCount[s].count : 0;
                int trC = trCount.ContainsKey(s) ? trCount[s].count : 0;
                // A species with 3 Swiss-Prot and 5 TrEMBL entries is written as "name\t8\t3\t5".
                // A species found in only one source gets 0 for the other.
                sb.Append("\t" + (spC + trC) + "\t" + spC + "\t" + trC);
                sw.WriteLine(sb.ToString());
            }
            sw.Close();
            // A fresh model replaces the old one, so any user selection is lost and the default
            // selection is applied again.
            tableView1.TableModel = CreateTable();
            FillTable((IDataTable) tableView1.TableModel);
            SetDefaultSelection();
        }

        /// <summary>
        /// Looks only at files directly in the chosen folder. Matching is case-insensitive and by
        /// substring, so a name like "uniprot_sprot.xml.gz" also qualifies. If several files match,
        /// the last one in the listing wins.
        /// </summary>
        private void SelectFolderButton_OnClick(object sender, EventArgs e)
        {
            var folderBrowserDialog1 = new FolderBrowserDialog();
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                string folder = folderBrowserDialog1.SelectedPath;
                string[] files = Directory.GetFiles(folder);
                foreach (string file in files)
                {
                    if (file.ToLower().Contains(".xml") && file.ToLower().Contains("uniprot_sprot"))
                    {
                        swissprotTextBox.Text = file;
                    }
                    if (file.ToLower().Contains(".xml") && file.ToLower().Contains("uniprot_trembl"))
                    {
                        tremblTextBox.Text = file;
                    }
                }
            }
        }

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableView1 = new BaseLib.Forms.Table.TableView();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.swissprotTextBox = new System.Windows.Forms.TextBox();
            this.tremblTextBox = new System.Windows.Forms.TextBox();
            this.pfamTextBox = new System.Windows.Forms.TextBox();
            this.outputFolderTextBox = new System.Windows.Forms.TextBox();
            this.selectSwissprotButton = new System.Windows.Forms.Button();
            this.selectTremblButton = new System.Windows.Forms.Button();
            this.selectPfamButton = new System.Windows.Forms.Button();
            this.selectOutputFolderButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.creaeFileButton = new System.Windows.Forms.Button();
            this.updateTableButton = new System.Windows.Forms.Button();
            this.selectFolderButton = new System.Windows.Forms.Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.tableView1, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel3, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 92F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(644, 448);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // tableView1
            // 
            this.tableView1.ColumnHeaderHeight = 26;
            this.tableView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableView1.HasSelectionAgent = false;
            this.tableView1.Location = new System.Drawing.Point(0, 114);
            this.tableView1.Margin = new System.Windows.Forms.Padding(0);
            this.tableView1.MultiSelect = true;
            this.tableView1.Name = "tableView1";
            this.tableView1.RowHeaderWidth = 70;
            this.tableView1.Size = new System.Drawing.Size(644, 334);
            this.tableView1.Sortable = true;
            this.tableView1.TabIndex = 4;
            this.tableView1.TableModel = null;
            this.tableView1.VisibleX = 0;
            this.tableView1.VisibleY = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 3;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
            this.tableLayoutPanel2.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.label2, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.label3, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.label4, 0, 3);
            this.tableLayoutPanel2.Controls.Add(this.swissprotTextBox, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.tremblTextBox, 1, 1);
            this.tableLayoutPanel2.Controls.Add(this.pfamTextBox, 1, 2);
            this.tableLayoutPanel2.Controls.Add(this.outputFolderTextBox, 1, 3);
            this.tableLayoutPanel2.Controls.Add(this.selectSwissprotButton, 2, 0);
            this.tableLayoutPanel2.Controls.Add(this.selectTremblButton, 2, 1);
            this.tableLayoutPanel2.Controls.Add(this.selectPfamButton, 2, 2);
            this.tableLayoutPanel2.Controls.Add(this.selectOutputFolderButton, 2, 3);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 4;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(644, 92);
            this.tableLayoutPanel2.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Location = new System.Drawing.Point(3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(94, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "SwissProt xml file";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label2.Location = new System.Drawing.Point(3, 23);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(94, 23);
            this.label2.TabIndex = 1;
            this.label2.Text = "TrEMBL xml file";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label3.Location = new System.Drawing.Point(3, 46);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(94, 23);
            this.label3.TabIndex = 2;
            this.label3.Text = "Pfam file";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label4.Location = new System.Drawing.Point(3, 69);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(94, 23);
            this.label4.TabIndex = 3;
            this.label4.Text = "Output folder";
            // 
            // swissprotTextBox
            // 
            this.swissprotTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.swissprotTextBox.Location = new System.Drawing.Point(100, 0);
            this.swissprotTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.swissprotTextBox.Name = "swissprotTextBox";
            this.swissprotTextBox.Size = new System.Drawing.Size(464, 20);
            this.swissprotTextBox.TabIndex = 4;
            // 
            // tremblTextBox
            // 
            this.tremblTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tremblTextBox.Location = new System.Drawing.Point(100, 23);
            this.tremblTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.tremblTextBox.Name = "tremblTextBox";
            this.tremblTextBox.Size = new System.Drawing.Size(464, 20);
            this.tremblTextBox.TabIndex = 5;
            // 
            // pfamTextBox
            // 
            this.pfamTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pfamTextBox.Location = new System.Drawing.Point(100, 46);
            this.pfamTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.pfamTextBox.Name = "pfamTextBox";
            this.pfamTextBox.Size = new System.Drawing.Size(464, 20);
            this.pfamTextBox.TabIndex = 6;
            // 
            // outputFolderTextBox
            // 
            this.outputFolderTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.outputFolderTextBox.Location = new System.Drawing.Point(100, 69);
            this.outputFolderTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.outputFolderTextBox.Name = "outputFolderTextBox";
            this.outputFolderTextBox.Size = new System.Drawing.Size(464, 20);
            this.outputFolderTextBox.TabIndex = 7;
            // 
            // selectSwissprotButton
            // 
            this.selectSwissprotButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.selectSwissprotButton.Location = new System.Drawing.Point(564, 0);
            this.selectSwissprotButton.Margin = new System.Windows.Forms.Padding(0);
            this.selectSwissprotButton.Name = "selectSwissprotButton";
            this.selectSwissprotButton.Size = new System.Drawing.Size(80, 23);
            this.selectSwissprotButton.TabIndex = 8;
            this.selectSwissprotButton.Text = "Select";
            this.selectSwissprotButton.UseVisualStyleBackColor = true;
            // 
            // selectTremblButton
            // 
            this.selectTremblButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.selectTremblButton.Location = new System.Drawing.Point(564, 23);
            this.selectTremblButton.Margin = new System.Windows.Forms.Padding(0);
            this.selectTremblButton.Name = "selectTremblButton";
            this.selectTremblButton.Size = new System.Drawing.Size(80, 23);
            this.selectTremblButton.TabIndex = 9;
            this.selectTremblButton.Text = "Select";
            this.selectTremblButton.UseVisualStyleBackColor = true;
            // 
            // selectPfamButton
            // 
            this.selectPfamButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.selectPfamButton.Location = new System.Drawing.Point(564, 46);
            this.selectPfamButton.Margin = new System.Windows.Forms.Padding(0);
            this.selectPfamButton.Name = "selectPfamButton";
            this.selectPfamButton.Size = new System.Drawing.Size(80, 23);
            this.selectPfamButton.TabIndex = 10;
            this.selectPfamButton.Text = "Select";
            this.selectPfamButton.UseVisualStyleBackColor = true;
            // 
            // selectOutputFolderButton
            // 
            this.selectOutputFolderButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.selectOutputFolderButton.Location = new System.Drawing.Point(564, 69);
            this.selectOutputFolderButton.Margin = new System.Windows.Forms.Padding(0);
            this.selectOutputFolderButton.Name = "selectOutputFolderButton";
            this.selectOutputFolderButton.Size = new System.Drawing.Size(80, 23);
            this.selectOutputFolderButton.TabIndex = 11;
            this.selectOutputFolderButton.Text = "Select";
            this.selectOutputFolderButton.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 4;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 156F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
            this.tableLayoutPanel3.Controls.Add(this.creaeFileButton, 1, 0);
            this.tableLayoutPanel3.Controls.Add(this.updateTableButton, 2, 0);
            this.tableLayoutPanel3.Controls.Add(this.selectFolderButton, 3, 0);
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(0, 92);
            this.tableLayoutPanel3.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Size = new System.Drawing.Size(644, 22);
            this.tableLayoutPanel3.TabIndex = 1;
            // 
            // creaeFileButton
            // 
            this.creaeFileButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.creaeFileButton.Location = new System.Drawing.Point(328, 0);
            this.creaeFileButton.Margin = new System.Windows.Forms.Padding(0);
            this.creaeFileButton.Name = "creaeFileButton";
            this.creaeFileButton.Size = new System.Drawing.Size(156, 22);
            this.creaeFileButton.TabIndex = 0;
            this.creaeFileButton.Text = "Create protein annotation file";
            this.creaeFileButton.UseVisualStyleBackColor = true;
            // 
            // updateTableButton
            // 
            this.updateTableButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.updateTableButton.Location = new System.Drawing.Point(484, 0);
            this.updateTableButton.Margin = new System.Windows.Forms.Padding(0);
            this.updateTableButton.Name = "updateTableButton";
            this.updateTableButton.Size = new System.Drawing.Size(80, 22);
            this.updateTableButton.TabIndex = 1;
            this.updateTableButton.Text = "Update table";
            this.updateTableButton.UseVisualStyleBackColor = true;
            // 
            // selectFolderButton
            // 
            this.selectFolderButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this.selectFolderButton.Location = new System.Drawing.Point(564, 0);
            this.selectFolderButton.Margin = new System.Windows.Forms.Padding(0);
            this.selectFolderButton.Name = "selectFolderButton";
            this.selectFolderButton.Size = new System.Drawing.Size(80, 22);
            this.selectFolderButton.TabIndex = 2;
            this.selectFolderButton.Text = "Select folder";
            this.selectFolderButton.UseVisualStyleBackColor = true;
            // 
            // UniprotMaxQuantAnnotationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(644, 448);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "UniprotMaxQuantAnnotationForm";
            this.Text = "Uniprot annotation";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.tableLayoutPanel3.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
