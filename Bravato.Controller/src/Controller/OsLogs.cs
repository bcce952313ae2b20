/*
 * Shows a worker's log output in a dialog, fetched either as a live stream or as one search or
 * export request. A live stream runs `OsSession.Stream` on a background task, which pushes
 * event/byte pairs into a queue guarded by `gate`. A 200 ms UI timer drains that queue into a
 * `TerminalText` renderer. A `generation` counter lets each stream tell whether it is still
 * current, so output from a stopped stream is dropped. The file also has a helper that unwraps a
 * maintenance-job envelope only when its tracking id and kind match the route, with self-tests,
 * plus two `IOException` subtypes.
 */
using Bravato.Ui;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bravato.Controller
{
    public sealed class OsLogsDialog : LightForm
    {
        private readonly Settings settings; private readonly Worker worker; private readonly bool preview;
        private readonly RichTextBox text; private readonly TerminalText terminal;
        private readonly ComboBox kind; private readonly TextBox query; private readonly CheckBox follow;
        private readonly Button live; private readonly Label status;
        private readonly DateTimePicker since, until;
        private readonly object gate = new object();
        /// <summary>
        /// Each entry is an event type and its raw bytes, added on the stream thread and removed on
        /// the UI thread; the queue, `buffered` and `streamMessage` are only touched while holding
        /// `gate`.
        /// </summary>
        private readonly Queue<Tuple<string, byte[]>> queue = new Queue<Tuple<string, byte[]>>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private CancellationTokenSource streamCancel;
        /// <summary>
        /// `generation` goes up on every stop and start, and `buffered` counts the queued bytes not
        /// yet drained.
        /// </summary>
        private int generation, buffered;
        private bool streaming, loading; private string streamMessage = "";
        public OsLogsDialog(Settings s, Worker w, bool offline = false)
        {
            settings = s; worker = w; preview = offline;
            Text = "OS 运行日志 - " + w.Name; Font = LightStyle.DefaultFont();
            AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(UiDpi.Px(820), UiDpi.Px(530));
            FormBorderStyle = FormBorderStyle.Sizable; MinimumSize = new Size(UiDpi.Px(836), UiDpi.Px(400));
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MaximizeBox = true;
            var bar = new Panel { Dock = DockStyle.Top, Height = UiDpi.Px(83) };
            kind = new LightComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 maps to "miner" and index 1 to "agent" through `Kind`; `QueryPath` also
            // tests index 1 directly.
            kind.Items.AddRange(new object[] { "核心日志", "客户端日志" }); kind.SelectedIndex = 0;
            Put(bar, kind, 12, 10, 112, 27); Put(bar, query = new LightTextBox { MaxLength = 256 }, 136, 10, 210, 27);
            var search = new LightButton { Text = "检索" }; Put(bar, search, 356, 10, 70, 27);
            Put(bar, live = new LightButton { Text = "实时" }, 438, 10, 70, 27); Put(bar, follow = new CheckBox { Text = "跟随", Checked = true }, 518, 10, 60, 27);
            var export = new LightButton { Text = "导出日志" }; Put(bar, export, 693, 10, 108, 27);
            Put(bar, new Label { Text = "时间范围（客户端日志）", TextAlign = ContentAlignment.MiddleLeft }, 12, 47, 176, 24);
            since = new DateTimePicker { ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Custom, CustomFormat = "MM-dd HH:mm" };
            until = new DateTimePicker { ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Custom, CustomFormat = "MM-dd HH:mm" };
            Put(bar, since, 190, 45, 160, 27); Put(bar, until, 364, 45, 160, 27);
            Put(bar, new Label { Text = "关键词留空可查询保留的全部日志", ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft }, 540, 47, 270, 24);
            text = new RichTextBox { Name = "osLiveLog", ReadOnly = true, DetectUrls = false, WordWrap = false,
                BackColor = Color.White, ForeColor = Color.Black, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", UiDpi.Px(12), FontStyle.Regular, GraphicsUnit.Pixel), Dock = DockStyle.Fill };
            terminal = new TerminalText(text);
            status = new Label { Dock = DockStyle.Bottom, Height = UiDpi.Px(27), Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            Controls.Add(text); Controls.Add(status); Controls.Add(bar);
            kind.SelectedIndexChanged += (sender, e) =>
            {
                // The time range only applies to client logs (index 1), so switching kind clears
                // both pickers and restarts an active stream with the new type.
                since.Enabled = until.Enabled = kind.SelectedIndex == 1; since.Checked = until.Checked = false;
                if (streaming) StartStream();
            };
            since.Enabled = until.Enabled = false;
            live.Click += (sender, e) =>
            {
                if (streaming) { StopStream(); status.Text = "已暂停；再次点击“实时”读取最新日志。"; }
                else StartStream();
            };
            search.Click += (sender, e) => Query(false); export.Click += (sender, e) => Query(true);
            // Closing the form cancels `lifetime`, which also aborts a search or export still
            // waiting on its background task.
            timer.Tick += (sender, e) => Drain(); FormClosed += (sender, e) => { StopStream(); lifetime.Cancel(); timer.Stop(); };
            Shown += (sender, e) =>
            {
                timer.Start();
                // Preview mode feeds sample text with ANSI colour codes, a bare carriage return
                // and an erase-line sequence to show rendering without any connection.
                if (preview)
                {
                    terminal.Feed("[演示] 正在读取客户端核心日志…\r\n\u001b[32mGPU 0: 73.06 MH/s  accepted 12\u001b[0m\r\n下载 10%\r下载 100%\u001b[K\r\n中文与终端颜色按客户端输出显示。\r\n", true);
                    status.Text = "离线界面预览；未连接实体矿机。";
                }
                else if (J.S(OsWeb.Connection(settings, worker), "password_dpapi", "") != "") StartStream();
                else status.Text = "请先升级 Linux 客户端至 1.7.10，连接群控后自动读取日志。";
            };
        }
        /// <summary>
        /// Layout numbers are logical pixels, scaled through `UiDpi.Px` before the bounds are set.
        /// </summary>
        private static void Put(Control parent, Control child, int x, int y, int w, int h)
        { child.SetBounds(UiDpi.Px(x), UiDpi.Px(y), UiDpi.Px(w), UiDpi.Px(h)); parent.Controls.Add(child); }
        private string Kind { get { return kind.SelectedIndex == 0 ? "miner" : "agent"; } }
        private void StopStream()
        {
            // Bumping `generation` before cancelling makes any callback already in flight see a
            // mismatch and discard its data, even if cancellation takes effect late.
            streaming = false; generation++;
            if (streamCancel != null) { streamCancel.Cancel(); streamCancel = null; }
            // Clearing under the lock keeps output queued by the old stream from showing after a
            // restart or query.
            lock (gate) { queue.Clear(); buffered = 0; streamMessage = ""; }
            live.Text = "实时";
        }
        private void StartStream()
        {
            // `StopStream` runs first, so at most one stream token is live at a time.
            if (preview || loading) return; StopStream();
            try
            {
                OsSession session = new OsSession(settings, worker); string type = Kind;
                // The callback captures `current` and compares it to `generation` on each delivery
                // to detect that it has been superseded.
                streamCancel = new CancellationTokenSource(); var token = streamCancel.Token; int current = ++generation;
                streaming = true; live.Text = "暂停"; status.Text = "正在连接日志…";
                Task.Run(() =>
                {
                    try
                    {
                        session.Stream(type, (eventType, data) =>
                        {
                            lock (gate)
                            {
                                if (current != generation) return;
                                // Caps undrained data at 2 MiB; for example, 2,000,000 bytes
                                // buffered plus a 200,000-byte chunk gives more than 2,097,152 and
                                // throws. That exception leaves `Stream` and is turned into the
                                // status message below.
                                if (buffered + data.Length > 2 * 1024 * 1024)
                                    throw new IOException("日志输出过快，请暂停后重新连接或导出日志");
                                queue.Enqueue(Tuple.Create(eventType, data)); buffered += data.Length;
                                streamMessage = "已连接 · " + worker.Name + " · " + (type == "miner" ? "核心日志" : "客户端日志");
                            }
                        }, token);
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { lock (gate) if (current == generation) streamMessage = "连接中断：" + UserText.Error(ex); }
                    finally
                    {
                        // Runs on the UI thread so the button resets only if this stream is still
                        // current; `InvalidOperationException` is ignored when the form's handle
                        // is already gone.
                        if (!IsDisposed) try { BeginInvoke(new MethodInvoker(delegate { if (current == generation) { streaming = false; live.Text = "实时"; } })); } catch (InvalidOperationException) { }
                    }
                });
            }
            catch (Exception ex) { status.Text = UserText.Error(ex); }
        }
        /// <summary>
        /// Runs on each timer tick; a "reset" event clears the terminal instead of writing bytes,
        /// and the latest stream message replaces the status text.
        /// </summary>
        private void Drain()
        {
            lock (gate)
            {
                while (queue.Count > 0)
                {
                    var item = queue.Dequeue(); buffered -= item.Item2.Length;
                    if (item.Item1 == "reset") terminal.Reset();
                    else terminal.Bytes(item.Item2, follow.Checked);
                }
                if (streamMessage != "") status.Text = streamMessage;
            }
        }
        private string QueryPath(bool download)
        {
            // The limit counts UTF-8 bytes, not characters, so 86 CJK characters (258 bytes) fail
            // even though the box's `MaxLength` of 256 characters allows them.
            if (Encoding.UTF8.GetByteCount(query.Text) > 256) throw new ArgumentException("关键词不能超过 256 字节");
            // The order check only applies when both pickers are checked; one open end is allowed.
            if (since.Checked && until.Checked && since.Value > until.Value) throw new ArgumentException("开始时间不能晚于结束时间");
            string path = "api/logs?kind=" + Kind + "&q=" + Uri.EscapeDataString(query.Text);
            if (kind.SelectedIndex == 1)
            {
                // Local picker times are converted to UTC in round-trip "o" format and escaped,
                // and they are only sent for client logs.
                if (since.Checked) path += "&since=" + Uri.EscapeDataString(since.Value.ToUniversalTime().ToString("o"));
                if (until.Checked) path += "&until=" + Uri.EscapeDataString(until.Value.ToUniversalTime().ToString("o"));
            }
            if (download) path += "&download=1"; return path;
        }
        /// <summary>
        /// As an `async void` handler, every failure must be caught here; `loading` blocks both new
        /// queries and `StartStream` until it finishes.
        /// </summary>
        private async void Query(bool download)
        {
            if (preview || loading) return;
            try
            {
                string path = QueryPath(download); string save = null;
                if (download)
                {
                    // The save dialog comes before `StopStream`, so cancelling it leaves a running
                    // stream untouched.
                    using (SaveFileDialog dialog = new SaveFileDialog { Filter = "日志文件|*.log", FileName = Kind + ".log" })
                    { if (dialog.ShowDialog(this) != DialogResult.OK) return; save = dialog.FileName; }
                }
                StopStream(); loading = true; status.Text = "正在读取日志…";
                OsSession session = new OsSession(settings, worker);
                // `Status` is called before `Text`, which reads at most 8 MiB; both use `lifetime`
                // so closing the dialog cancels them.
                string log = await Task.Run(() => { session.Status(lifetime.Token); return session.Text(path, lifetime.Token, 8 * 1024 * 1024); });
                // The form may close while the await is pending, so nothing is written to it once
                // disposed.
                if (IsDisposed) return;
                // The export is written as UTF-8 without a byte-order mark.
                if (download) { File.WriteAllText(save, log, new UTF8Encoding(false)); status.Text = "日志已导出。"; }
                else
                {
                    terminal.Reset(); terminal.Feed(log, follow.Checked);
                    status.Text = "检索完成，点击“实时”继续跟随核心输出。";
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!IsDisposed) status.Text = UserText.Error(ex); }
            finally { loading = false; }
        }
        /// <summary>
        /// Repeats the close-time cleanup in case the form is disposed without `FormClosed` firing.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing) { StopStream(); lifetime.Cancel(); timer.Dispose(); } base.Dispose(disposing); }
    }

    /// <summary>
    /// Checks a maintenance-job envelope and unwraps it to the inner response when the tracking
    /// data matches; otherwise it throws.
    /// </summary>
    static class OsMaintenanceReceipt
    {
        /// <summary>
        /// Strips leading slashes and any query string, then adds one slash, so "api/updates?x=1"
        /// and "/api/updates" both match.
        /// </summary>
        internal static bool Supports(string path) { string value = "/" + path.TrimStart('/').Split('?')[0]; return value == "/api/system-tools" || value == "/api/updates"; }
        internal static Dictionary<string, object> Read(string path, Dictionary<string, object> value)
        {
            // Other routes, and values with neither "response" nor "tracking", come back as the
            // same instance unchanged.
            if (!Supports(path) || (!value.ContainsKey("response") && !value.ContainsKey("tracking"))) return value;
            string route = "/" + path.TrimStart('/').Split('?')[0]; var response = J.Map(J.Get(value, "response")); var tracking = J.Map(J.Get(value, "tracking"));
            string expected = route == "/api/system-tools" ? "system" : "update";
            // The tracking id must be non-empty and equal the response id, and its kind must be
            // either the short name or the route itself; for example, kind "update" on
            // /api/system-tools throws.
            if (J.S(tracking, "id", "") == "" || J.S(tracking, "id", "") != J.S(response, "id", "") || (J.S(tracking, "kind", "") != expected && J.S(tracking, "kind", "") != route))
                throw new IOException("矿机维护回执不完整或任务编号不一致，请核对设备状态；未重复下发");
            return response;
        }
    }
    /// <summary>
    /// Each case reports a name and a pass flag to the supplied callback.
    /// </summary>
    static class OsMaintenanceReceiptTests
    {
        internal static void Run(Action<string, bool> check)
        {
            var job = J.Map(J.Read("{\"id\":\"101191-1793948221183314190\",\"action\":\"driver-list\",\"phase\":\"queued\",\"message\":\"操作已提交，正在启动后台服务\"}"));
            var direct = OsMaintenanceReceipt.Read("api/system-tools", job);
            // A plain job with no envelope keys must come back as the very same object.
            check("LAN driver job retains its receipt", ReferenceEquals(direct, job));
            // The second pass uses the route itself as the tracking kind, covering the alternative
            // form that `Read` accepts.
            foreach (string kind in new[] { "system", "/api/system-tools" })
            {
                var envelope = new Dictionary<string, object> { { "response", job }, { "tracking", new Dictionary<string, object> { { "kind", kind }, { "id", J.S(job, "id", "") } } }, { "unconfirmed", true } };
                var unwrapped = OsMaintenanceReceipt.Read("/api/system-tools", envelope);
                check("cloud driver receipt unwraps matching " + kind, J.S(unwrapped, "id", "") == J.S(job, "id", "") && J.S(unwrapped, "action", "") == "driver-list");
                check("accepted driver job is not reported as completed " + kind, J.S(unwrapped, "phase", "") == "queued");
                check("ordinary status response remains unchanged " + kind, ReferenceEquals(OsMaintenanceReceipt.Read("/api/status", envelope), envelope));
                // These steps change the envelope in place, so each later check depends on the
                // ones before it.
                J.Map(J.Get(envelope, "tracking"))["id"] = "another-task";
                bool mismatch = false;
                try { OsMaintenanceReceipt.Read("/api/system-tools", envelope); } catch (IOException) { mismatch = true; }
                check("different cloud driver task cannot be followed " + kind, mismatch);
                // With the id restored and the kind set to "update", the system-tools route must
                // reject the envelope, yet the updates route below accepts it.
                J.Map(J.Get(envelope, "tracking"))["id"] = J.S(job, "id", ""); J.Map(J.Get(envelope, "tracking"))["kind"] = "update";
                mismatch = false;
                try { OsMaintenanceReceipt.Read("/api/system-tools", envelope); } catch (IOException) { mismatch = true; }
                check("driver task cannot be mistaken for software update " + kind, mismatch);
                check("software update envelope also retains task id", J.S(OsMaintenanceReceipt.Read("api/updates", envelope), "id", "") == J.S(job, "id", ""));
                // Without "response", the test expects `Read` to throw rather than return the
                // envelope.
                envelope.Remove("response"); mismatch = false;
                try { OsMaintenanceReceipt.Read("/api/updates", envelope); } catch (IOException) { mismatch = true; }
                check("incomplete maintenance receipt cannot report success " + kind, mismatch);
            }
        }
    }

    public sealed class OsApiException : IOException
    {
        /// <summary>
        /// Holds the status code passed in alongside the message.
        /// </summary>
        public readonly int StatusCode;
        public OsApiException(int code, string message) : base(message) { StatusCode = code; }
    }
    public sealed class OsIdentityException : IOException
    {
        public OsIdentityException() : base("矿机身份与群控记录不一致，请检查 IP 地址") { }
    }
}
