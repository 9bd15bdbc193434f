using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Param;
using BaseLibS.Genome;
using BaseLibS.Param;

namespace MaxQuantPLib.Forms
{
    /// <summary>
    /// Tool dialog for <see cref="SixFrameTranslator"/>: translates the nucleotide sequences of a
    /// fasta file in the chosen reading frames and writes every stretch of at least the minimal
    /// length between stop codons as a protein fasta entry.
    /// </summary>
    public class SixFrameTranslationForm : Form
    {
        // The index of an entry is the frame index SixFrameTranslator expects.
        private static readonly string[] frames = {
            "Forward frame 1", "Forward frame 2", "Forward frame 3", "All forward frames", "Reverse frame 1",
            "Reverse frame 2", "Reverse frame 3", "All reverse frames", "All six frames"
        };

        private readonly ParameterPanel parameterPanel;
        private readonly Parameters parameters;

        public SixFrameTranslationForm()
        {
            Text = "Six-frame translation";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 230);
            // Frames defaults to its last entry, "All six frames"; the genetic code defaults to
            // the first entry of GeneticCode.Codes.
            parameters = new Parameters(
                new FileParam("Nucleotide fasta file") { Filter = "Fasta file (*.fasta;*.fa;*.fna)|*.fasta;*.fa;*.fna|All files (*.*)|*.*" },
                new FileParam("Output file") { Save = true, Filter = "Fasta file (*.fasta)|*.fasta" },
                new SingleChoiceParam("Genetic code", 0) { Values = GeneticCode.Codes.Select(c => c.Name).ToArray() },
                new IntParam("Minimal length", 20) { Help = "Minimal number of amino acids of a translated stretch." },
                new SingleChoiceParam("Frames", frames.Length - 1) { Values = frames });
            // The plain parameters have no controls; their Windows Forms versions show text boxes,
            // browse buttons and choice boxes.
            parameters.Convert(WinFormsParameterFactory.Convert);
            parameterPanel = new ParameterPanel { Dock = DockStyle.Fill };
            parameterPanel.Init(parameters, 160, 540);
            Button okButton = new Button { Text = "Translate", Width = 90 };
            Button cancelButton = new Button { Text = "Cancel", Width = 90 };
            okButton.Click += (sender, args) => Translate();
            cancelButton.Click += (sender, args) => Close();
            // With right-to-left flow the first control added sits rightmost, so Cancel ends up to
            // the right of Translate.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            Controls.Add(parameterPanel);
            Controls.Add(buttons);
            // Escape then clicks Cancel, which closes the form.
            CancelButton = cancelButton;
        }

        private void Translate()
        {
            // Must run before the values are read below, so they are what the panel shows and not
            // the defaults.
            parameterPanel.SetParameters();
            string input = parameters.GetParam<string>("Nucleotide fasta file").Value;
            string output = parameters.GetParam<string>("Output file").Value;
            if (string.IsNullOrEmpty(input) || !File.Exists(input))
            {
                MessageBox.Show("Please specify an existing input file.");
                return;
            }
            if (string.IsNullOrEmpty(output))
            {
                MessageBox.Show("Please specify an output file.");
                return;
            }
            // A negative choice index falls back to the first genetic code instead of indexing out
            // of range.
            GeneticCode code = GeneticCode.Codes[Math.Max(0, parameters.GetParam<int>("Genetic code").Value)];
            int minLen = parameters.GetParam<int>("Minimal length").Value;
            int frameIndex = parameters.GetParam<int>("Frames").Value;
            Cursor = Cursors.WaitCursor;
            try
            {
                // The instance is not kept; only the constructor call is needed here.
                new SixFrameTranslator(input, output, code, minLen, frameIndex);
                MessageBox.Show("Translation finished. Wrote " + output);
                // The dialog closes only on success, so after a failure the entered values remain
                // for another try.
                Close();
            }
            catch (Exception e)
            {
                MessageBox.Show("Translation failed: " + e.Message);
            }
            finally
            {
                // Runs on success and on failure, so the wait cursor never stays on.
                Cursor = Cursors.Default;
            }
        }
    }
}
