using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Qualator
{
    // The main window: shows what Patcher reports, and runs it off the UI
    // thread as soon as the window is up.
    internal sealed class MainForm : Form
    {
        readonly Patcher _patcher;
        readonly bool    _checkOnly;

        readonly Label       _version = new Label();
        readonly Label       _status  = new Label();
        readonly Label       _detail  = new Label();
        readonly ProgressBar _overall = new ProgressBar();
        readonly ProgressBar _current = new ProgressBar();

        public MainForm(Patcher patcher, bool checkOnly)
        {
            _patcher   = patcher;
            _checkOnly = checkOnly;

            Text = "Patcher";
            ClientSize = new Size(480, 170);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            Control[] rows = { _version, _status, _detail, _current, _overall };
            for (int i = 0; i < rows.Length; ++i)
            {
                rows[i].SetBounds(12, 12 + 30 * i, 456, 22);
                Controls.Add(rows[i]);
            }

            // Reports arrive on download threads: hop onto ours.
            _patcher.Progress += delegate (ProgressInfo p) {
                BeginInvoke((Action)delegate { Apply(p); });
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Thread worker = new Thread(delegate () {
                try { _patcher.Run(_checkOnly); }
                catch (Exception ex)
                {
                    BeginInvoke((Action)delegate { _status.Text = "Update failed: " + ex.Message; });
                }
            });
            worker.IsBackground = true;          // closing the window ends the run
            worker.Name = "zpatch-run";
            worker.Start();
        }

        /// -1 leaves a bar where it is; null leaves a line as it is.
        internal void Apply(ProgressInfo p)
        {
            if (p.Overall >= 0) _overall.Value = p.Overall;
            if (p.Current >= 0) _current.Value = p.Current;
            if (p.Status  != null) _status.Text  = p.Status;
            if (p.Detail  != null) _detail.Text  = p.Detail;
            if (p.Version != null) _version.Text = p.Version;
        }
    }
}
