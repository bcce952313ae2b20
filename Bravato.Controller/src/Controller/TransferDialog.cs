using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    /// <summary>
    /// Runs a download or staging job off the UI thread with a progress bar. It closes with OK when
    /// the job finishes; a failure is shown and closes with Abort. Cancel asks the job to stop and
    /// the window stays until it has.
    /// </summary>
    public sealed class TransferDialog : LightForm
    {
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly ProgressBar bar = new ProgressBar { Maximum = 1000, Style = ProgressBarStyle.Marquee };
        readonly Label state = new Label { AutoEllipsis = true, UseMnemonic = false };
        Task job;

        public TransferDialog(string title, string name, Action<CancellationToken, Action<long, long>> run)
        {
            Text = title; AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            ClientSize = UiDpi.Size(400, 120);
            var label = new Label { Text = name, AutoEllipsis = true, UseMnemonic = false, Bounds = UiDpi.Rect(14, 12, 372, 20) };
            state.Bounds = UiDpi.Rect(14, 60, 372, 20); state.Text = "正在准备…";
            bar.Bounds = UiDpi.Rect(14, 36, 372, 18);
            var stop = new LightButton { Text = "取消", Bounds = UiDpi.Rect(311, 86, 75, 25) };
            stop.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { label, bar, state, stop });
            Shown += async (s, e) =>
            {
                Action<long, long> progress = (done, total) => { if (!IsDisposed) BeginInvoke((Action)(() => Progress(done, total))); };
                job = Task.Run(() => run(cancel.Token, progress));
                try { await job; DialogResult = DialogResult.OK; }
                catch (Exception x)
                {
                    // A cancelled job closes quietly; any other failure is reported first.
                    if (!cancel.IsCancellationRequested) LightMessageBox.Show(this, UserText.Error(x), title);
                    DialogResult = cancel.IsCancellationRequested ? DialogResult.Cancel : DialogResult.Abort;
                }
                Close();
            };
            FormClosing += (s, e) =>
            {
                if (job == null || job.IsCompleted) return;
                e.Cancel = true; cancel.Cancel(); state.Text = "正在取消…";
            };
        }

        void Progress(long done, long total)
        {
            if (IsDisposed) return;
            bar.Style = total > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            if (total > 0) bar.Value = (int)Math.Max(0, Math.Min(1000, done * 1000 / total));
            if (!cancel.IsCancellationRequested) state.Text = CoreTransferProgress.Size(done, total).Trim('（', '）');
        }

        protected override void Dispose(bool disposing) { if (disposing) cancel.Dispose(); base.Dispose(disposing); }
    }
}
