using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The server tab: shows the machine the session runs on (processors, memory of this process,
    /// running time) and refreshes it every few seconds while visible.
    /// </summary>
    public class ServerControl : UserControl {
        private readonly ListView listView;
        private readonly Timer timer;

        public ServerControl() {
            listView = new ListView {Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true};
            listView.Columns.Add("Property", 200);
            listView.Columns.Add("Value", 400);
            Controls.Add(listView);
            BackColor = Color.White;
            timer = new Timer {Interval = 3000};
            timer.Tick += (s, e) => RefreshInfo();
            VisibleChanged += (s, e) => {
                if (Visible) {
                    RefreshInfo();
                    timer.Start();
                } else {
                    timer.Stop();
                }
            };
            RefreshInfo();
        }

        public void RefreshInfo() {
            Process p = Process.GetCurrentProcess();
            listView.BeginUpdate();
            listView.Items.Clear();
            Add("Machine", Environment.MachineName);
            Add("Operating system", Environment.OSVersion.ToString());
            Add("Logical processors", "" + Environment.ProcessorCount);
            Add("64 bit process", "" + Environment.Is64BitProcess);
            Add("Working set (MB)", "" + p.WorkingSet64 / (1024 * 1024));
            Add("Managed memory (MB)", "" + GC.GetTotalMemory(false) / (1024 * 1024));
            Add("Threads", "" + p.Threads.Count);
            Add("Running since", p.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
            listView.EndUpdate();
        }

        private void Add(string name, string value) {
            listView.Items.Add(new ListViewItem(new[] {name, value}));
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
