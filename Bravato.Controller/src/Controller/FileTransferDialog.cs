/*
 * A Windows Forms dialog that sends one file, either a local file or a download link, to a fixed
 * set of selected machines through a shared transfer queue, and shows the state of every queued
 * transfer. StartTransfer checks the inputs, then either builds a direct-link descriptor or stages
 * the file in the background. It adds the resulting job to network.FileQueue for all ids. A
 * one-second timer re-reads the queue snapshot into the grid through RefreshRows. The busy flag
 * and the preparation token source tie the start, cancel and close actions together while staging
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Transfers;
using Bravato.Ui;

namespace Bravato.Controller
{
    public sealed class FileTransferDialog : LightForm
    {
        private readonly Network network;
        private readonly string[] ids;
        private readonly string actor;
        private readonly ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox source = new LightTextBox();
        private readonly TextBox name = new LightTextBox();
        private readonly TextBox directory = new LightTextBox();
        private readonly CheckBox direct = new LightCheckBox { Text = "由客户端直接下载链接（不经群控缓存）" };
        private readonly CheckBox overwrite = new LightCheckBox { Text = "覆盖同名文件" };
        private readonly Button browse = new LightButton { Text = "选择文件…" };
        private readonly Button start = new LightButton { Text = "开始传输" };
        private readonly Button cancel = new LightButton { Text = "取消所选" };
        private readonly Button retry = new LightButton { Text = "重试所选" };
        private readonly Label note = new Label { AutoSize = true };
        private readonly DataGridView grid = new DataGridView();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Maps each queue item key to its grid row, so RefreshRows can update rows in place and
        /// remove rows whose key has left the snapshot.
        /// </summary>
        private readonly Dictionary<string, DataGridViewRow> displayed = new Dictionary<string, DataGridViewRow>();

        /// <summary>
        /// Non-null only while StartTransfer is running; the cancel button and FormClosing use it
        /// to stop staging.
        /// </summary>
        private CancellationTokenSource preparation;
        /// <summary>
        /// Written by the staging progress callback on a worker thread and read by the timer, so
        /// both sides go through Interlocked. A total of -1 means the size is not known yet.
        /// </summary>
        private long prepared, total = -1;
        /// <summary>
        /// True from the start of staging until StartTransfer's finally block; it blocks a second
        /// start and changes what cancel and close do.
        /// </summary>
        private bool busy;

        public FileTransferDialog(Network network, string[] ids, string actor)
        {
            this.network = network; this.ids = ids; this.actor = actor;
            Text = "一键传输文件 · Windows";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(940, 560);
            MinimumSize = new Size(820, 520);

            TableLayoutPanel page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
                Padding = new Padding(12)
            };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 180F));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            Controls.Add(page);

            TableLayoutPanel form = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 94F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            for (int i = 0; i < 5; i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            Add(form, "文件来源", mode, 0);
            mode.Items.AddRange(new object[] { "发送本地文件", "下发下载链接" });
            mode.SelectedIndex = 0;
            Add(form, "文件 / 链接", source, 1);
            browse.Dock = DockStyle.Fill;
            form.Controls.Add(browse, 2, 1);
            Add(form, "保存文件名", name, 2);
            form.SetColumnSpan(name, 2);
            Add(form, "保存目录", directory, 3);
            directory.Text = ""; // default to each client's Windows Desktop
            Label path = new Label { Text = "留空：客户端桌面", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            form.Controls.Add(path, 2, 3);

            FlowLayoutPanel options = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            overwrite.Size = new Size(136, 29); direct.Size = new Size(360, 29);
            options.Controls.Add(overwrite); options.Controls.Add(direct);
            form.Controls.Add(options, 1, 4);
            form.SetColumnSpan(options, 2);
            page.Controls.Add(form, 0, 0);
            note.Text = "已选 " + ids.Length + " 台矿机；默认保存到各客户端桌面。仅传输文件，不自动运行。";
            note.Dock = DockStyle.Fill;
            page.Controls.Add(note, 0, 1);

            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true; grid.BackgroundColor = Color.White;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            string[][] columns = new[]
            {
                new[] { "矿工名", "105" }, new[] { "文件", "155" }, new[] { "状态", "105" },
                new[] { "进度", "150" }, new[] { "保存位置 / 结果", "360" }
            };
            foreach (string[] c in columns)
            {
                int i = grid.Columns.Add(c[0], c[0]);
                grid.Columns[i].Width = int.Parse(c[1]);
                grid.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            grid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns[4].MinimumWidth = 160;
            page.Controls.Add(grid, 0, 2);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
                Padding = new Padding(0, 6, 0, 0)
            };
            LightButton close = new LightButton { Text = "关闭" };
            // The flow runs right to left, so close ends up rightmost and cancel leftmost.
            foreach (Button b in new Button[] { close, start, retry, cancel })
            {
                b.Size = new Size(108, 30);
                buttons.Controls.Add(b);
            }
            page.Controls.Add(buttons, 0, 3);

            mode.SelectedIndexChanged += (s, e) => UpdateMode();
            browse.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Title = "选择要发送的文件", CheckFileExists = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) { source.Text = dialog.FileName; name.Text = Path.GetFileName(dialog.FileName); }
            };
            // When the user leaves the source box and no save name is set, the name is filled from
            // the local path, or from the unescaped path of the link. A source that fails to parse
            // just leaves the name empty.
            source.Leave += delegate
            {
                if (name.Text.Trim() != "") return;
                try
                {
                    name.Text = mode.SelectedIndex == 0 ? Path.GetFileName(source.Text) : Path.GetFileName(Uri.UnescapeDataString(TransferIO.Url(source.Text).AbsolutePath));
                }
                catch { }
            };
            start.Click += async delegate { await StartTransfer(); };
            retry.Click += delegate { network.FileQueue.Retry(Selected()); RefreshRows(); };
            // During staging this cancels the preparation token; otherwise it cancels the queue
            // jobs of the selected rows.
            cancel.Click += delegate { if (busy && preparation != null) preparation.Cancel(); else network.FileQueue.Cancel(Selected()); RefreshRows(); };
            close.Click += delegate { Close(); };
            timer.Tick += delegate
            {
                // Shows staging progress. While total is still -1, the size part shows whatever
                // TransferIO.Size makes of -1.
                if (busy) note.Text = "群控正在准备文件：" + TransferIO.Size(Interlocked.Read(ref prepared)) + " / " + TransferIO.Size(Interlocked.Read(ref total));
                RefreshRows();
            };
            timer.Start();
            // Closing during staging only requests cancellation and keeps the window open.
            // StartTransfer's finally then clears busy, and a second close goes through.
            FormClosing += delegate(object s, System.Windows.Forms.FormClosingEventArgs e)
            {
                if (busy) { preparation.Cancel(); e.Cancel = true; note.Text = "正在取消文件准备，请稍候…"; }
            };
            FormClosed += delegate { timer.Dispose(); };
            UpdateMode(); RefreshRows();
        }

        private static void Add(TableLayoutPanel form, string text, Control control, int row)
        {
            form.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row);
            control.Dock = DockStyle.Fill; control.Margin = new Padding(3, 4, 3, 4);
            form.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// The browse button only applies to local-file mode and is locked while staging. The
        /// direct-download option only applies to link mode.
        /// </summary>
        private void UpdateMode()
        {
            browse.Enabled = !busy && mode.SelectedIndex == 0;
            direct.Visible = mode.SelectedIndex == 1;
        }

        private string[] Selected()
        {
            // Each row's Tag holds the queue key set in RefreshRows, so this returns the keys that
            // Retry and Cancel expect.
            return grid.SelectedRows.Cast<DataGridViewRow>().Select(r => (string)r.Tag).ToArray();
        }

        private async Task StartTransfer()
        {
            if (busy) return;
            try
            {
                if (ids.Length == 0) throw new InvalidOperationException("请先在矿机列表勾选 Windows 矿机，再打开此窗口下发文件。");
                string filename = TransferIO.FileName(name.Text.Trim()), location = source.Text.Trim();
                string saveDirectory = directory.Text.Trim();
                // These locals shadow the checkbox fields of the same names, which is why the
                // controls are reached through this. until the finally block. Direct download is
                // honoured only in link mode.
                bool url = mode.SelectedIndex == 1, direct = url && this.direct.Checked, overwrite = this.overwrite.Checked;
                // In link mode the URL is only parsed here. Anything TransferIO.Url throws is
                // shown by the general catch before any state changes.
                if (url) TransferIO.Url(location); else if (!File.Exists(location)) throw new IOException("请选择要发送的本地文件");
                // A descriptor with a fixed URL is built and thrown away, only so that Validate
                // checks the file name and save directory before staging starts.
                Dictionary<string, object> validated = FileTransferStore.Direct("https://example.invalid/file", filename);
                validated["save_directory"] = saveDirectory; FileTransferStore.Validate(validated);

                // From here on, the finally block must undo the disabled controls and dispose the
                // token source, whatever the outcome.
                busy = true; prepared = 0; total = -1; preparation = new CancellationTokenSource();
                start.Enabled = false; mode.Enabled = source.Enabled = name.Enabled = directory.Enabled = this.overwrite.Enabled = this.direct.Enabled = false;
                retry.Enabled = false; cancel.Text = "取消准备"; UpdateMode();
                Dictionary<string, object> descriptor;
                // A direct job carries only the link, and each client downloads it itself.
                // Otherwise Stage runs on the thread pool, fetching or reading the file and
                // reporting bytes done and total size through the callback.
                if (direct) descriptor = FileTransferStore.Direct(location, filename);
                else descriptor = await Task.Run(() => network.Files.Stage(location, url, filename, preparation.Token,
                    delegate(long done, long size) { Interlocked.Exchange(ref prepared, done); Interlocked.Exchange(ref total, size); }));
                Dictionary<string, object> job = descriptor;
                // Catches a cancel that arrived after staging finished, so a cancelled preparation
                // is never queued.
                preparation.Token.ThrowIfCancellationRequested();
                job["save_directory"] = saveDirectory;
                job["overwrite"] = overwrite;
                // One job descriptor is shared across all selected ids. The save directory and
                // overwrite flag are set here after staging.
                network.FileQueue.Add(ids, job, actor);
                note.Text = "任务已加入队列，最多同时传输 8 台。关闭窗口后继续传输，可从原入口查看。";
            }
            catch (OperationCanceledException) { note.Text = "文件准备已取消。"; }
            catch (Exception error) { note.Text = UserText.Error(error); LightMessageBox.Show(this, note.Text, "文件传输", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1); }
            finally
            {
                busy = false;
                if (preparation != null) { preparation.Dispose(); preparation = null; }
                // The try-block locals are out of scope here, so these names refer to the checkbox
                // fields again.
                start.Enabled = true; mode.Enabled = source.Enabled = name.Enabled = directory.Enabled = overwrite.Enabled = direct.Enabled = true;
                retry.Enabled = true; cancel.Text = "取消所选"; UpdateMode(); RefreshRows();
            }
        }

        /// <summary>
        /// Turns queue state codes into display labels. An unknown code is shown as it stands.
        /// </summary>
        private static string StateText(string value)
        {
            switch (value)
            {
                case "queued": return "等待传输";
                case "waiting": return "等待确认";
                case "queued_client": return "客户端排队";
                case "downloading": return "正在传输";
                case "verifying": return "正在校验";
                case "succeeded": return "已完成";
                case "failed": return "失败";
                case "cancelled": return "已取消";
                case "cancelling": return "正在取消";
                case "interrupted": return "已中断";
                default: return value;
            }
        }

        /// <summary>
        /// Rebuilds the grid from the current queue snapshot. First it removes rows whose keys are
        /// gone, then it adds or updates one row per snapshot item. Items without a key all share
        /// the empty-string key and therefore a single row.
        /// </summary>
        private void RefreshRows()
        {
            Dictionary<string, object>[] snapshots = network.FileQueue.Snapshot();
            HashSet<string> keys = new HashSet<string>(snapshots.Select(x => J.S(x, "key", "")));
            foreach (string key in displayed.Keys.Where(k => !keys.Contains(k)).ToArray())
            { grid.Rows.Remove(displayed[key]); displayed.Remove(key); }
            foreach (Dictionary<string, object> item in snapshots)
            {
                DataGridViewRow row;
                if (!displayed.TryGetValue(J.S(item, "key", ""), out row))
                {
                    row = grid.Rows[grid.Rows.Add()]; row.Tag = J.S(item, "key", "");
                    displayed[J.S(item, "key", "")] = row;
                }
                long bytes = FileTransferStore.Number(J.Get(item, "bytes"), 0), size = FileTransferStore.Number(J.Get(item, "total"), -1);
                // A missing or non-positive total shows only the bytes; for example, bytes 512 and
                // total 1024 give "50.0% · " followed by the size text for 512.
                string progress = size <= 0 ? TransferIO.Size(bytes) : (100.0 * bytes / size).ToString("0.0") + "% · " + TransferIO.Size(bytes);
                row.SetValues(J.S(item, "name", ""), J.S(item, "file", ""), StateText(J.S(item, "state", "")), progress, J.S(item, "message", ""));
                // The tooltip on the result cell adds the saved path under the message.
                row.Cells[4].ToolTipText = J.S(item, "message", "") + "\n" + J.S(item, "path", "");
            }
        }
    }
}
