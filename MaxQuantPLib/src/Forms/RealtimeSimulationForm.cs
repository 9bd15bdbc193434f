/*
 * Steps through the MS1 scans of the viewer's raw file one at a time, either on a timer or by
 * button, and feeds each scan to a real-time analyzer built from the form's settings. Step opens
 * the run and creates the analyzer only when they are missing. It then turns the scan into a
 * two-row mass/intensity array and passes it with its retention and injection time to the
 * analyzer. The first Top N candidates returned are marked as sequenced, and the viewer is
 * repainted. Reset drops the analyzer, the sequenced list and the scan position but keeps the
 * opened run, and closing the form disposes the run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MaxQuantLib.Forms;
using MaxQuantLibS.Realtime;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Realtime;
using MsLib.Raw;

namespace MaxQuantPLib.Forms
{
    /// <summary>
    /// Replays the MS1 scans of the raw file shown in the viewer through a real-time analyzer, as
    /// an instrument would see them during acquisition. After each scan the top N candidates are
    /// taken as sequenced, and the peaks, candidates and sequenced precursors are drawn on the MS
    /// map of the viewer at the scan's retention time.
    /// </summary>
    public class RealtimeSimulationForm : Form
    {
        /// <summary>
        /// The order matters: the selected index picks the class in CreateAnalyzer, with 1 for
        /// SILAC, 2 for SILAC with isotope patterns and any other index for intensity sorted.
        /// </summary>
        private static readonly string[] analyzerNames = { "Intensity sorted", "SILAC", "SILAC, then isotope patterns" };
        /// <summary>
        /// The selected index goes straight to RealtimeRepaint as the coloring mode on every step,
        /// so a change shows at the next scan without a reset.
        /// </summary>
        private static readonly string[] coloringNames = { "Peak state", "Charge", "Label state" };
        private readonly ViewerControl viewer;
        /// <summary>
        /// Runs Step while started; its interval is read from intervalBox only when Start is
        /// pressed, so edits made during a run apply after Stop and Start.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly ComboBox analyzerBox;
        private readonly ComboBox coloringBox;
        private readonly NumericUpDown topxBox;
        private readonly NumericUpDown thresholdBox;
        private readonly NumericUpDown intervalBox;
        private readonly Button startButton;
        private readonly Button stepButton;
        private readonly Button resetButton;
        private readonly Label statusLabel;
        /// <summary>
        /// Candidates taken as sequenced since the last reset, over all scans; all of them are
        /// drawn on each repaint and counted in the status line.
        /// </summary>
        private readonly List<Candidate> sequenced = new List<Candidate>();
        /// <summary>
        /// run and rawFileLayer are set together by Step and cleared by CloseRun; Step reopens the
        /// file when either is null.
        /// </summary>
        private Run run;
        private RawFileLayer rawFileLayer;
        /// <summary>
        /// Null until the first step after construction or a reset, so Top N and threshold edits
        /// take effect only after Reset.
        /// </summary>
        private RealTimeAnalyzer analyzer;
        /// <summary>
        /// Zero-based index of the next MS1 scan to feed; it equals Ms1Count once the run is used
        /// up.
        /// </summary>
        private int ms1Index;

        public RealtimeSimulationForm(ViewerControl viewer)
        {
            this.viewer = viewer;
            Text = "Real-time simulation";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(330, 240);
            analyzerBox = AddCombo("Analyzer", 10, analyzerNames);
            coloringBox = AddCombo("Coloring", 40, coloringNames);
            topxBox = AddNumber("Top N", 70, 1, 100, 10, 0);
            thresholdBox = AddNumber("Intensity threshold", 100, 0, 1e12m, 0, 0);
            intervalBox = AddNumber("Milliseconds per scan", 130, 10, 10000, 100, 0);
            startButton = new Button { Text = "Start", Location = new Point(10, 170), Width = 95 };
            stepButton = new Button { Text = "Step", Location = new Point(115, 170), Width = 95 };
            resetButton = new Button { Text = "Reset", Location = new Point(220, 170), Width = 95 };
            statusLabel = new Label { Location = new Point(10, 205), Width = 310, Height = 30 };
            Controls.Add(startButton);
            Controls.Add(stepButton);
            Controls.Add(resetButton);
            Controls.Add(statusLabel);
            startButton.Click += (sender, args) => StartStop();
            // A manual step first halts a running timer, so timed and manual steps never mix.
            stepButton.Click += (sender, args) =>
            {
                timer.Stop();
                startButton.Text = "Start";
                Step();
            };
            resetButton.Click += (sender, args) => Reset();
            timer.Tick += (sender, args) => Step();
            // A new analyzer type discards the current analyzer and its state and restarts from
            // the first scan.
            analyzerBox.SelectedIndexChanged += (sender, args) => Reset();
            // The timer stops before the run is disposed, and the viewer gets the same call with
            // NaN time and no data that Reset makes.
            FormClosed += (sender, args) =>
            {
                timer.Stop();
                viewer.RealtimeRepaint(double.NaN, null, 0, null, null);
                CloseRun();
            };
        }

        private ComboBox AddCombo(string label, int y, string[] items)
        {
            Controls.Add(new Label { Text = label, Location = new Point(10, y + 3), Width = 130 });
            ComboBox box = new ComboBox { Location = new Point(145, y), Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(items.Cast<object>().ToArray());
            box.SelectedIndex = 0;
            Controls.Add(box);
            return box;
        }

        private NumericUpDown AddNumber(string label, int y, decimal min, decimal max, decimal value, int decimals)
        {
            Controls.Add(new Label { Text = label, Location = new Point(10, y + 3), Width = 130 });
            NumericUpDown box = new NumericUpDown
            {
                Location = new Point(145, y), Width = 170, Minimum = min, Maximum = max, Value = value,
                DecimalPlaces = decimals
            };
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Toggles the timer, and the button caption follows whether it runs.
        /// </summary>
        private void StartStop()
        {
            if (timer.Enabled)
            {
                timer.Stop();
                startButton.Text = "Start";
                return;
            }
            timer.Interval = (int)intervalBox.Value;
            timer.Start();
            startButton.Text = "Stop";
        }

        /// <summary>
        /// The run stays open, so the next Step replays the same file from its first MS1 scan with
        /// a fresh analyzer.
        /// </summary>
        private void Reset()
        {
            timer.Stop();
            startButton.Text = "Start";
            analyzer = null;
            sequenced.Clear();
            ms1Index = 0;
            statusLabel.Text = "";
            viewer.RealtimeRepaint(double.NaN, null, 0, null, null);
        }

        private void CloseRun()
        {
            rawFileLayer = null;
            run?.Dispose();
            run = null;
        }

        /// <summary>
        /// Builds the analyzer chosen in analyzerBox with the current Top N and threshold; without
        /// a first group of multiplicity two or more it gets multiplicity 1 and two empty label
        /// arrays.
        /// </summary>
        private RealTimeAnalyzer CreateAnalyzer()
        {
            // The labels come from the first parameter group of the loaded results, where there is
            // one with at least two label states; otherwise no SILAC partners are searched for. The
            // analyzer takes the light state as unlabelled and labels1 as the labels of the next.
            string[] labels1 = new string[0];
            string[] labels2 = new string[0];
            byte multiplicity = 1;
            if (viewer.ServerSession.GetShotgunMqParams() is MaxQuantParams mqpar && mqpar.groups != null &&
                mqpar.groups.Length > 0 && mqpar.groups[0].Multiplicity >= 2)
            {
                string[][] labels = mqpar.groups[0].GetLabels();
                labels1 = labels[1];
                labels2 = labels[1];
                multiplicity = 2;
            }
            RealTimeAnalyzer a;
            switch (analyzerBox.SelectedIndex)
            {
                case 1:
                    a = new SilacAnalyzer(multiplicity, labels1, labels2);
                    break;
                case 2:
                    a = new SilacIsotopeAnalyzer(multiplicity, labels1, labels2);
                    break;
                default:
                    a = new IntensitySortedAnalyzer(multiplicity, labels1, labels2);
                    break;
            }
            // The same Topx also bounds how many candidates Step takes as sequenced per scan.
            a.Topx = (int)topxBox.Value;
            a.IntensityThreshold = (double)thresholdBox.Value;
            return a;
        }

        /// <summary>
        /// Feeds the next MS1 scan to the analyzer. The raw file is opened at the first step and
        /// again whenever the viewer shows another file.
        /// </summary>
        private void Step()
        {
            // A null or empty path stops the timer and leaves run unset, so the next step tries to
            // open a file again.
            if (run == null || rawFileLayer == null)
            {
                string path = viewer.ServerSession.GetRawFilePath(viewer.SelectedFileIndex);
                if (string.IsNullOrEmpty(path))
                {
                    statusLabel.Text = "No raw file selected.";
                    timer.Stop();
                    return;
                }
                run = new Run(path);
                // The layer follows the viewer's polarity at the moment of opening.
                rawFileLayer = run.GetLayer(viewer.Positive).RawFileLayer;
            }
            if (analyzer == null)
            {
                analyzer = CreateAnalyzer();
            }
            // Past the last scan the step ends before the analyzer is called; only Reset sets
            // ms1Index back to zero.
            if (ms1Index >= rawFileLayer.Ms1Count)
            {
                timer.Stop();
                startButton.Text = "Start";
                statusLabel.Text = "End of the run reached.";
                return;
            }
            double[] masses = null;
            double[] intensities = null;
            // The analyzer centroids profile spectra: the scan's profile, or else its centroids
            // with a zero point between neighbours, so that each stays a peak of its own.
            bool profile = rawFileLayer.HasMs1Profile(ms1Index);
            rawFileLayer.GetMs1SpectrumArray(ms1Index, !profile, ref masses, ref intensities);
            int n = masses?.Length ?? 0;
            // Profile points are copied one to one, while centroids go to every second slot,
            // leaving the odd slots as gap points whose intensity stays at the array default of
            // zero.
            int step = profile ? 1 : 2;
            // The width is step·n − step + 1: 3 centroids give 2·3−2+1 = 5 slots (peaks at 0, 2, 4
            // and gaps at 1, 3), 3 profile points give 3, and Math.Max keeps an empty scan at 0.
            double[,] spec = new double[2, Math.Max(0, step * n - step + 1)];
            for (int i = 0; i < n; i++)
            {
                spec[0, step * i] = masses[i];
                spec[1, step * i] = intensities[i];
                if (!profile && i + 1 < n)
                {
                    // The gap point lies halfway in mass between its neighbours, so 500.0 and
                    // 501.0 give 500.5.
                    spec[0, 2 * i + 1] = (masses[i] + masses[i + 1]) / 2;
                }
            }
            double rt = rawFileLayer.GetMs1Time(ms1Index);
            // Without a stored injection time for this scan, 1 is passed instead.
            double injectionTime = rawFileLayer.Ms1IonInjectionTimes != null && ms1Index < rawFileLayer.Ms1IonInjectionTimes.Length
                ? rawFileLayer.Ms1IonInjectionTimes[ms1Index]
                : 1;
            Candidate[] candidates = analyzer.Next(spec, rt, injectionTime);
            foreach (Candidate c in candidates)
            {
                // Every returned candidate, sequenced or not, is stamped with this scan's
                // retention time before it is drawn or kept.
                c.Time = rt;
            }
            // The first Topx in the analyzer's returned order count as sequenced; fewer candidates
            // simply give fewer picks.
            List<Candidate> top = candidates.Take(analyzer.Topx).ToList();
            analyzer.SetSequencedCandidates(top);
            sequenced.AddRange(top);
            // The repaint gets this scan's peaks and all of its candidates, but the sequenced
            // precursors of every scan so far.
            viewer.RealtimeRepaint(rt, analyzer.Peaks, coloringBox.SelectedIndex, candidates.ToList(), sequenced);
            statusLabel.Text = $"Scan {ms1Index + 1} of {rawFileLayer.Ms1Count}, RT {rt:F2} min, {sequenced.Count} MS/MS";
            // The index advances only after a full step, so an early return leaves the same scan
            // for the next call.
            ms1Index++;
        }
    }
}
