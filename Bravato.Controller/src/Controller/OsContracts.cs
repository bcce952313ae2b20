/*
 * Checks and rewrites command dictionaries for mining workers based on whether the worker reports
 * a Linux OS client and which app version it runs, and shows a dialog with that client's detailed
 * telemetry. OsCompatibility.Prepare clones the input, gates commands by version, turns some
 * commands into "set", and passes each parameter through Parse. Parse applies Linux hostname and
 * server checks or Windows range checks before Parameter.Parse. OsDetailsDialog redraws
 * OsTelemetry.Details rows for the fleet's current copy of a worker every three seconds. On demand
 * it fetches a full status through OsSession off the UI thread and merges it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
    public static class OsCompatibility {
        /// <summary>
        /// Keys that Linux workers cannot set: Parameters drops them, and Prepare rejects any Linux
        /// "set" command that carries one.
        /// </summary>
        public static readonly string[] UnsupportedParameters = new [] {
            "adv_params","firewall","au","crash_reboot","WorkerIncludeSpecChar"};

        public static bool IsLinux(Worker w) {
            // Linux is detected from the "os" flag in the worker's reported data, and a null
            // worker counts as not Linux.
            return w != null && J.B(w.Data, "os");
        }

        /// <summary>
        /// Returns false when either the reported "app_ver" or the threshold fails to parse, so a
        /// worker with no version passes no version gate; for example "1.6.20" against "1.6.14"
        /// gives true.
        /// </summary>
        public static bool AtLeast(Worker w, string version) {
            var actual = new Version(0, 0);
            var expected = new Version(0, 0);
            return Version.TryParse(J.S(w.Data, "app_ver"), out actual)
                && Version.TryParse(version, out expected)
                && actual >= expected;
        }

        public static Parameter[] Parameters(bool linux) {
            // For Linux, drops unsupported keys and rebuilds wait, vmem_size and qk_user with
            // their last two constructor arguments set to 0/180, 0/256 and 0/999999. Windows gets
            // Commands.Parameters unchanged.
            return Commands.Parameters.Where(p => !linux || !UnsupportedParameters.Contains(p.Key)).Select(p =>
                !linux ? p : p.Key == "wait" ? new Parameter(p.Key, p.Name, p.Status, p.Control, p.Kind, 0, 180)
                : p.Key == "vmem_size" ? new Parameter(p.Key, p.Name, p.Status, p.Control, p.Kind, 0, 256)
                : p.Key == "qk_user" ? new Parameter(p.Key, p.Name, p.Status, p.Control, p.Kind, 0, 999999)
                : p).ToArray();
        }

        public static object ParseWindows(Parameter p, string value) {
            if (p.Key == "computer_name" && value.Length > 15)
                throw new ArgumentException("Windows 计算机名最长 15 个字符");
            // double.Parse throws FormatException on non-numeric text before the range test;
            // numbers under 8 for vmem_size or under 5 for wait are refused.
            if ((p.Key == "vmem_size" && double.Parse(value) < 8) || (p.Key == "wait" && double.Parse(value) < 5))
                throw new ArgumentException(p.Name + "低于 Windows 支持范围");
            return p.Parse(value);
        }

        public static object Parse(Parameter p, string value, bool linux) {
            if (linux && p.Key == "computer_name") {
                // Linux hostnames must be 1–63 letters, digits or hyphens, with no hyphen first or
                // last; "rig-01" passes, while "-rig" and "rig 1" fail.
                if (value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) || !Regex.IsMatch(value, "^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?$"))
                    throw new ArgumentException("计算机名须为 1–63 个字母、数字或连字符，首尾不能为连字符");
                // The name is returned as the raw string without going through Parameter.Parse.
                return value;
            }
            if (linux && p.Key == "server" && value != "") {
                var b = value.Split(':');
                IPAddress a;
                var port = 9169;
                if (b.Length > 2 || !IPAddress.TryParse(b[0], out a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                    || IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) || a.GetAddressBytes()[0] >= 224
                    || (b.Length == 2 && (!int.TryParse(b[1], out port) || port < 1 || port > 65535)))
                    throw new ArgumentException("群控地址须为 IPv4，可带端口，例如 192.168.8.10:9169");
            }
            return !linux ? ParseWindows(p, value) : p.Parse(value);
        }

        public static Dictionary<string, object> Prepare(Worker w, Dictionary<string, object> input) {
            // Every write below goes to the clone d, not to input.
            var d = J.Clone(input);
            var linux = IsLinux(w);
            // Command rewriting starts at 1.6.14 for Linux and 5.0.0 for Windows.
            var supported = linux ? AtLeast(w, "1.6.14") : AtLeast(w, "5.0.0");
            if (supported && J.S(d, "cmd") == "set_worker") { d["cmd"] = "set"; d["usecomputer"] = false; }
            // A "set" aimed at a different worker name also clears usecomputer.
            if (supported && J.S(d, "cmd") == "set" && d.ContainsKey("worker") && J.S(d, "worker") != w.Name)
                d["usecomputer"] = false;
            // Any keep_* flag needs a Linux client at 1.6.7 or newer, so Windows workers are
            // always refused.
            if (new[] { "keep_wallet", "keep_pool", "keep_core" }.Any(k => J.B(d, k)) && (!linux || !AtLeast(w, "1.6.7")))
                throw new ArgumentException("保留当前矿池、钱包或内核需要 OS 1.6.7 或更新版本");
            // The Windows branch only validates: ParseWindows results are discarded and d keeps
            // its original values.
            if (!linux) {
                if (J.S(d, "cmd") == "start_batch" && J.B(d, "catalog_os")) throw new ArgumentException("选中的核心属于 Linux，请重新选择 Windows 核心");
                if (J.Get(d, "autofan") != null) throw new ArgumentException("自动温控仅支持 HiveOS 客户端");
                // Bool parameters are checked as "1" or "0".
                if (J.S(d, "cmd") == "set") foreach (var p in Commands.Parameters.Where(p => d.ContainsKey(p.Key))) ParseWindows(p, p.Kind == "bool" ? (J.B(d, p.Key) ? "1" : "0") : J.S(d, p.Key));
                if (J.S(d, "cmd") == "set_vmem") ParseWindows(Commands.Parameters.First(p => p.Key == "vmem_size"), J.S(d, "vmem_size"));
                return d;
            }
            // cmd keeps the original command name even after the renames below, while the "set"
            // block rereads d.
            var cmd = J.S(d, "cmd");
            if (new[] { "exec", "testsigning", "install_app", "screen_ctrl", "set_params" }.Contains(cmd))
                throw new ArgumentException("OS 客户端不支持此命令；请使用矿机本地网页的对应功能");
            if (J.B(d, "toos") || J.B(d, "towin")) throw new ArgumentException("HiveOS 客户端不支持切换 Windows / OS 启动项");
            // Clients older than 1.6.34 must report neither running nor task_active before an
            // update.
            if (cmd == "start_update" && !AtLeast(w, "1.6.34") && (J.B(w.Data, "running") || J.B(w.Data, "task_active")))
                throw new ArgumentException("请先停止挖矿，确认设备已停止后再升级");
            // Only an explicit false catalog_os marks a Windows core; an absent flag passes.
            if (cmd == "start_batch" && J.Get(d, "catalog_os") != null && !J.B(d, "catalog_os")) throw new ArgumentException("选中的核心属于 Windows，请重新选择 Linux 核心");
            // These commands become "set" and must carry their value, so they then also face the
            // 1.6.14 gate below.
            if (cmd == "set_autorun" || cmd == "set_autostart") {
                d["cmd"] = "set"; var key = cmd == "set_autorun" ? "autorun" : "autostart";
                if (!d.ContainsKey(key)) throw new ArgumentException("缺少设置值：" + key);
            }
            if (cmd == "set_vmem") {
                if (J.B(d, "reboot")) throw new ArgumentException("OS 虚拟内存设置无需重启，请取消重启选项");
                // Reboot is removed because it must already be false for a Linux vmem change.
                d["cmd"] = "set"; d.Remove("reboot");
            }
            if (J.S(d, "cmd") == "set") {
                if (!AtLeast(w, "1.6.14")) throw new ArgumentException("完整单机参数需要 OS 1.6.14 或更新版本");
                foreach (var key in UnsupportedParameters)
                    if (d.ContainsKey(key)) throw new ArgumentException("OS 不支持设置：" + Commands.Parameters.First(p => p.Key == key).Name);
                // Unlike the Windows path, converted values replace the originals in d.
                foreach (var p in Parameters(true).Where(p => d.ContainsKey(p.Key))) d[p.Key] = Parse(p, p.Kind == "bool" ? (J.B(d, p.Key) ? "1" : "0") : J.S(d, p.Key), true);
                // When only autorun is sent, the worker's current set_autostart is added so both
                // values go out together.
                if (d.ContainsKey("autorun") && !d.ContainsKey("autostart")) d["autostart"] = J.B(w.Data, "set_autostart");
            }
            // This autofan version gate applies to every Linux command, not just "set".
            if (J.Get(d, "autofan") != null && !AtLeast(w, "1.6.19")) throw new ArgumentException("自动温控需要 OS 1.6.19 或更新版本");
            return d;
        }

        public static string RuntimeText(Dictionary<string, object> d) {
            return OsTelemetry.Runtime(d);
        }

        public static string FanText(Dictionary<string, object> d) {
            return FanDisplay.Settings(d);
        }
    }

    public sealed class OsDetailsDialog : LightForm {
        readonly Settings settings; readonly Fleet fleet; readonly Worker initial;
        readonly bool preview;
        readonly LightDataGridView grid = new LightDataGridView(); readonly Label status = new Label();
        /// <summary>
        /// Cancelled on close and on dispose, which aborts an in-flight status read.
        /// </summary>
        readonly System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();
        readonly Timer timer = new Timer { Interval = 3000 };
        /// <summary>
        /// Blocks overlapping refreshes and pauses timer redraws while a read runs.
        /// </summary>
        bool loading;
        public OsDetailsDialog(Settings s, Fleet f, Worker w, bool offline = false) {
            settings = s; fleet = f; initial = w; preview = offline;
            Text = "OS 矿机状态 - " + w.Name; Font = LightStyle.DefaultFont();
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(UiDpi.Px(700), UiDpi.Px(520)); FormBorderStyle = FormBorderStyle.Sizable; MinimumSize = new System.Drawing.Size(UiDpi.Px(716), UiDpi.Px(400));
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MaximizeBox = false;
            var top = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = UiDpi.Px(45) };
            var host = new Label {
                Text = w.Name + "  /  " + OsWeb.Host(w), AutoEllipsis = true, Bounds = Rect(14, 12, 440, 24)
            };
            var refresh = new LightButton { Text = "刷新", Bounds = Rect(590, 9, 94, 27), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            top.Controls.AddRange(new Control[] { host, refresh });
            grid.Name = "osDetails"; grid.Dock = DockStyle.Fill; grid.ReadOnly = true;
            grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false; grid.RowTemplate.Height = UiDpi.Px(25); grid.BackgroundColor = System.Drawing.Color.White;
            grid.ColumnHeadersHeight = UiDpi.Px(27);
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "分组", Width = UiDpi.Px(70) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "项目", Width = UiDpi.Px(140) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "客户端上报", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            status.Dock = DockStyle.Bottom; status.Height = UiDpi.Px(30); status.Padding = new Padding(UiDpi.Px(10), 0, 0, 0);
            status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; status.AutoEllipsis = true;
            Controls.Add(grid); Controls.Add(status); Controls.Add(top);
            refresh.Click += (sender, e) => RefreshDetails();
            timer.Tick += (sender, e) => { if (!loading) Display(); };
            Shown += (sender, e) => {
                Display(); timer.Start();
                // Reads full details automatically only for a live worker whose stored connection
                // has a non-empty DPAPI password entry.
                if (!preview && J.S(OsWeb.Connection(settings, Current()), "password_dpapi") != "") RefreshDetails();
            };
            FormClosed += (sender, e) => { cancel.Cancel(); timer.Stop(); };
        }
        static System.Drawing.Rectangle Rect(int x, int y, int w, int h) {
            return new System.Drawing.Rectangle(UiDpi.Px(x), UiDpi.Px(y), UiDpi.Px(w), UiDpi.Px(h));
        }
        /// <summary>
        /// Looks the worker up in the fleet by Id, falling back to initial when there is no fleet
        /// or the worker is gone.
        /// </summary>
        Worker Current() { var w = fleet == null ? initial : fleet.Find(initial.Id); return w ?? initial; }
        void Display() {
            // Saves the scroll position so the rebuild does not jump back to the top; it is
            // restored only if that row still exists.
            var w = Current(); var shown = grid.FirstDisplayedScrollingRowIndex; grid.Rows.Clear();
            foreach (var row in OsTelemetry.Details(w)) {
                // The tooltip holds the full text of the value column, which may be cut off in the
                // grid.
                var i = grid.Rows.Add(row.Cast<object>().ToArray()); grid.Rows[i].Cells[2].ToolTipText = row[2];
            }
            if (shown >= 0 && shown < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = shown;
            status.Text = preview ? "离线演示数据，未连接实体矿机。"
                : "原生状态：" + OsCompatibility.RuntimeText(w.Data) + "；网页明细：" + J.S(w.Data, "os_details_at", "点击“刷新”读取");
        }
        async void RefreshDetails() {
            if (loading || preview) return;
            loading = true; status.Text = "正在读取 OS 完整状态…";
            try {
                var w = Current();
                var s = new OsSession(settings, w);
                // Status runs on a thread-pool thread, and await resumes on the UI thread.
                var value = await System.Threading.Tasks.Task.Run(() => s.Status(cancel.Token));
                // The form may have closed during the await, so nothing is touched afterward.
                if (IsDisposed) return;
                // With a fleet, the snapshot is merged there; otherwise the "status" part is
                // merged straight into the initial worker's data.
                if (fleet != null) fleet.MergeOsSnapshot(w.Id, value, w.Seen);
                else initial.Data = OsTelemetry.Merge(initial.Data, J.Map(J.Get(value, "status")), true);
                Display();
            } catch (OperationCanceledException) { }
            catch (Exception e) { if (!IsDisposed) { status.Text = UserText.Error(e); if (fleet != null) fleet.OsDetailsError(initial.Id, UserText.Error(e)); } }
            finally { loading = false; }
        }
        /// <summary>
        /// Cancels any pending read and disposes the timer before the form's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { cancel.Cancel(); timer.Dispose(); } base.Dispose(disposing); }
    }
}
