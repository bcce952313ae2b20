/*
 * Loads HiveOS flight-sheet JSON, either pasted or read from a file, and asks the first selected
 * worker's transport to list the profiles it contains. It then switches every selected worker to
 * the chosen profile. The field parsed keeps the exact text that was read, and any edit clears the
 * loaded profiles, so Apply stays disabled until the text is read again and the acknowledgement
 * box is ticked. Switching runs one background task per worker, at most four at a time, all
 * sharing one cancellation token. Each task reports into its own grid row through Progress, while
 * busy locks the inputs and turns Close into a stop request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public sealed class FlightSheetDialog : LightForm {
  readonly Settings settings;
  readonly Worker[] workers;
  readonly Fleet fleet;
  readonly LogBook logs;
  readonly string operatorName;
  readonly bool preview;
  readonly TextBox json = new LightTextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 65536, AcceptsReturn = true };
  readonly ComboBox choices = new LightComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
  readonly ComboBox execution = new LightComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
  readonly TextBox wallet = new LightTextBox();
  readonly TextBox details = new LightTextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
  readonly CheckBox autoStart = new CheckBox { Text = "开机自动挖矿", Checked = true };
  readonly CheckBox acknowledged = new CheckBox { Text = "我确认使用所选第三方核心，并允许切换当前挖矿任务。" };
  readonly LightDataGridView results = new LightDataGridView();
  readonly Label status = new Label { AutoEllipsis = true };
  readonly Button browse = new LightButton { Text = "选择文件…" };
  readonly Button inspect = new LightButton { Text = "读取飞行表" };
  readonly Button apply = new LightButton { Text = "一键切换" };
  readonly Button close = new LightButton { Text = "关闭" };
  /// <summary>
  /// Profiles from the last read, index-aligned with the items in choices, so ShowDetails and Apply
  /// look a profile up by the combo's selected index.
  /// </summary>
  Dictionary<string, object>[] profiles = new Dictionary<string, object>[0];
  /// <summary>
  /// The exact JSON text the profiles came from; UpdateEnabled and Apply compare it with json.Text
  /// so a switch never uses profiles from text that has since changed.
  /// </summary>
  string parsed = "";
  bool busy;
  /// <summary>
  /// Created by Busy(true) and disposed by Busy(false), so it is non-null only while busy; the
  /// close handlers call Cancel only when busy is set.
  /// </summary>
  CancellationTokenSource cancellation;
  /// <summary>
  /// Profile index restored from history; ReadProfiles clamps it into the new list, so a saved 5
  /// with three profiles selects index 2.
  /// </summary>
  int savedIndex;

  public FlightSheetDialog(Settings s, Worker[] targets, Fleet f = null, LogBook l = null, string actor = "群控",
      bool offline = false, Dictionary<string, object> history = null) {
    settings = s; workers = targets; fleet = f; logs = l; operatorName = actor; preview = offline;
    Text = "一键切换飞行表 - HiveOS";
    Font = LightStyle.DefaultFont();
    AutoScaleMode = AutoScaleMode.None;
    ClientSize = new Size(UiDpi.Px(640), UiDpi.Px(590));
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
    ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
    this.Add(new Label { Text = "已选择 " + workers.Length + " 台 OS 矿机", TextAlign = ContentAlignment.MiddleLeft }, 16, 12, 488, 26);
    this.Add(new Label { Text = "HiveOS 导出的 JSON（支持 custom 核心）", TextAlign = ContentAlignment.MiddleLeft }, 16, 48, 370, 25);
    this.Add(browse, 410, 48, 102, 26); this.Add(inspect, 522, 48, 102, 26);
    this.Add(json, 16, 82, 608, 80); json.Name = "flightJson";
    this.Add(new Label { Text = "飞行表", TextAlign = ContentAlignment.MiddleLeft }, 16, 176, 70, 25);
    this.Add(choices, 88, 173, 536, 27); choices.Name = "flightChoice";
    this.Add(new Label { Text = "钱包地址", TextAlign = ContentAlignment.MiddleLeft }, 16, 214, 70, 25);
    this.Add(wallet, 88, 211, 536, 26); wallet.Name = "flightWallet";
    this.Add(details, 88, 248, 536, 57);
    this.Add(new Label { Text = "核心 / 矿池", TextAlign = ContentAlignment.MiddleLeft }, 16, 251, 72, 25);
    execution.Items.AddRange(new object[] { "隔离运行", "HiveOS 原生运行（宿主机权限）" });
    execution.Name = "flightExecution";
    this.Add(new Label { Text = "执行环境", TextAlign = ContentAlignment.MiddleLeft }, 16, 313, 72, 25);
    this.Add(execution, 88, 310, 340, 27);
    this.Add(autoStart, 460, 313, 164, 24);
    this.Add(acknowledged, 16, 348, 608, 25); acknowledged.Name = "flightAcknowledged";
    this.Add(new Label { Text = "原生模式使用 HiveOS 接口，核心可直接访问宿主机；矿工名沿用本机设置。",
      ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft }, 16, 377, 608, 22);
    results.Name = "flightResults";
    results.AllowUserToAddRows = false;
    results.AllowUserToDeleteRows = false;
    results.AllowUserToResizeRows = false;
    results.ReadOnly = true;
    results.RowHeadersVisible = false;
    results.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
    results.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
    results.MultiSelect = false;
    results.BackgroundColor = Color.White;
    results.BorderStyle = BorderStyle.FixedSingle;
    results.ColumnHeadersHeight = UiDpi.Px(25);
    results.RowTemplate.Height = UiDpi.Px(24);
    results.Columns.Add(new DataGridViewTextBoxColumn {
      Name = "worker",
      HeaderText = "矿工名",
      Width = UiDpi.Px(140),
      SortMode = DataGridViewColumnSortMode.NotSortable
    });
    results.Columns.Add(new DataGridViewTextBoxColumn {
      Name = "result",
      HeaderText = "切换结果",
      AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
      SortMode = DataGridViewColumnSortMode.NotSortable
    });
    this.Add(results, 16, 408, 608, 120);
    // Rows are added in the same order as workers, so the index each switch task receives is also
    // its row in results.
    foreach (Worker worker in workers)
      results.Rows.Add(worker.Name, "等待切换");
    this.Add(status, 16, 543, 382, 30);
    this.Add(close, 424, 548, 92, 27);
    this.Add(apply, 526, 548, 98, 27); apply.Name = "flightApply";
    CancelButton = close; AcceptButton = apply;

    // An explicit history map wins; otherwise the last_flight_sheet entry from the settings
    // snapshot seeds the inputs.
    Dictionary<string, object> saved = history ?? J.Map(J.Get(settings.Snapshot(), "last_flight_sheet"));
    savedIndex = J.I(saved, "index", 0);
    json.Text = J.S(saved, "json", "");
    // Without a saved wallet, the worker's own wallet is used only when exactly one worker is
    // selected; with several the box stays empty.
    wallet.Text = J.S(saved, "wallet", workers.Length == 1 ? J.S(workers[0].Data, "wallet", "") : "");
    autoStart.Checked = J.B(saved, "auto_start", true);
    // Only the saved value "hive_native" selects the native entry; any other value, including
    // none, selects isolated running.
    execution.SelectedIndex = J.S(saved, "execution", "") == "hive_native" ? 1 : 0;
    status.Text = "导入 JSON，确认后读取飞行表。";
    // Clearing parsed makes it differ from json.Text, which keeps Apply disabled until
    // ReadProfiles runs again on the new text.
    json.TextChanged += delegate { profiles = new Dictionary<string, object>[0]; parsed = ""; choices.Items.Clear();
                                   details.Clear(); UpdateEnabled(); };
    choices.SelectedIndexChanged += delegate { ShowDetails(); UpdateEnabled(); };
    acknowledged.CheckedChanged += delegate { UpdateEnabled(); };
    browse.Click += delegate {
      using (OpenFileDialog dialog = new OpenFileDialog { Filter = "HiveOS 飞行表 (*.json)|*.json|所有文件 (*.*)|*.*", Title = "选择 HiveOS 飞行表" }) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try {
          // The file size is checked before reading; the strict UTF8Encoding makes invalid bytes
          // throw instead of being replaced, and the text is validated before it replaces the box
          // contents.
          if (new FileInfo(dialog.FileName).Length > 65536) throw new ArgumentException("请选择 64 KiB 以内的 JSON 文件");
          string text = File.ReadAllText(dialog.FileName, new UTF8Encoding(false, true));
          FlightSelection.ValidateJson(text);
          json.Text = text;
          status.Text = "文件已导入，请确认并读取飞行表。";
        } catch (Exception ex) { Note(UserText.Error(ex)); }
      }
    };
    inspect.Click += delegate { ReadProfiles(); };
    apply.Click += delegate { Apply(); };
    // While busy, Close only cancels the token; requests already sent to workers are not rolled
    // back, and the dialog stays open until the run clears busy.
    close.Click += delegate { if (busy) { cancellation.Cancel(); status.Text = "正在停止后续下发；已提交的矿机操作不撤销。"; } else Close(); };
    // Closing the window by other means is refused while busy and becomes a cancellation request
    // instead.
    FormClosing += delegate(object sender, FormClosingEventArgs e) {
      if (!busy) return;
      e.Cancel = true; cancellation.Cancel();
      status.Text = "正在停止后续下发，请等待当前请求结束。";
    };
    UpdateEnabled();
  }
  /// <summary>
  /// Positions and sizes are given in unscaled units and converted through UiDpi.Px, since
  /// AutoScaleMode is None.
  /// </summary>
  void Add(Control control, int x, int y, int width, int height) {
    control.SetBounds(UiDpi.Px(x), UiDpi.Px(y), UiDpi.Px(width), UiDpi.Px(height));
    Controls.Add(control);
  }
  void Note(string text) {
    status.Text = text;
    LightMessageBox.Show(this, text, Text, MessageBoxButtons.OK,
      MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
  }
  /// <summary>
  /// Returns false in preview mode or when OsWeb.Configure is not completed, and throws if no
  /// worker is selected or any selected worker is not Linux. Only workers that are not on the cloud
  /// route, are not supported by ControllerSession and have no stored password_dpapi are passed to
  /// configuration; if there are none, it returns true without prompting.
  /// </summary>
  bool Connections() {
    if (preview) { Note("当前为离线预览模式。"); return false; }
    if (workers.Length == 0 || workers.Any(w => !OsCompatibility.IsLinux(w))) throw new ArgumentException("请只勾选 OS 矿机");
    Worker[] missing = workers.Where(w => w.Route != "cloud" && !ControllerSession.Supported(w) &&
      J.S(OsWeb.Connection(settings, w), "password_dpapi", "") == "").ToArray();
    return missing.Length == 0 || OsWeb.Configure(this, settings, missing);
  }
  /// <summary>
  /// Each read or switch run gets a fresh token source, which is disposed when the run ends.
  /// </summary>
  void Busy(bool value) {
    busy = value;
    if (value) cancellation = new CancellationTokenSource();
    else { cancellation.Dispose(); cancellation = null; }
    close.Text = value ? "停止下发" : "关闭";
    UpdateEnabled();
  }
  void UpdateEnabled() {
    foreach (Control c in new Control[] { json, choices, wallet, execution, autoStart, acknowledged, browse, inspect })
      c.Enabled = !busy;
    // Apply needs all four conditions: not busy, acknowledgement ticked, a profile selected, and
    // JSON unchanged since it was read.
    apply.Enabled = !busy && acknowledged.Checked && choices.SelectedIndex >= 0 && parsed == json.Text;
  }
  void ShowDetails() {
    int index = choices.SelectedIndex;
    // Covers no selection (-1) and any index beyond the loaded profiles.
    if (index < 0 || index >= profiles.Length) { details.Clear(); return; }
    Dictionary<string, object> profile = profiles[index];
    details.Text = J.S(profile, "miner") + "  /  " + J.S(profile, "coin") + "  /  " + J.S(profile, "algo") + Environment.NewLine +
      J.S(profile, "pool") + Environment.NewLine + J.S(profile, "url");
    details.SelectionStart = 0;
  }
  /// <summary>
  /// Validation and the acknowledgement check happen before any connection. The text is captured
  /// before going busy, so the loaded profiles are tied to exactly that text. Inspect runs on the
  /// thread pool using only the first worker's transport.
  /// </summary>
  async void ReadProfiles() {
    if (busy) return;
    try {
      FlightSelection.ValidateJson(json.Text);
      if (!acknowledged.Checked) throw new ArgumentException("请先勾选第三方核心及切换任务确认选项");
      if (!Connections()) return;
      string text = json.Text;
      Busy(true); status.Text = "正在读取飞行表…";
      FlightSheetService api = new FlightSheetService(new FlightTransport(settings, workers[0]), 1200, 720);
      CancellationToken token = cancellation.Token;
      Dictionary<string, object>[] values =
        await Task.Run(() => api.Inspect(text, true, token));
      profiles = values; parsed = text;
      choices.Items.Clear();
      foreach (Dictionary<string, object> profile in profiles)
        choices.Items.Add((J.S(profile, "name") == "" ? J.S(profile, "miner") : J.S(profile, "name")) + "  /  " +
          J.S(profile, "coin") + "  /  " + J.S(profile, "miner"));
      // Clamps the saved index into the list: a negative saved index becomes 0, and one past the
      // end becomes the last profile.
      choices.SelectedIndex = Math.Max(0, Math.Min(savedIndex, profiles.Length - 1));
      status.Text = "已读取 " + profiles.Length + " 个任务，选择飞行表和钱包后切换。";
    } catch (OperationCanceledException) { status.Text = "已取消读取。";
    } catch (Exception ex) { Note(UserText.Error(ex)); } finally { if (busy) Busy(false); }
  }
  /// <summary>
  /// Builds a FlightSelection from the current inputs with a cloned copy of the chosen profile and
  /// validates it. The selection is saved to settings and history before any worker is contacted,
  /// then switched on every worker concurrently.
  /// </summary>
  async void Apply() {
    if (busy) return;
    try {
      if (parsed != json.Text) throw new ArgumentException("飞行表已改变，请重新读取");
      var selection = new FlightSelection {
        Json = parsed, Index = choices.SelectedIndex, Wallet = wallet.Text.Trim(),
        Execution = execution.SelectedIndex == 1 ? "hive_native" : "",
        AutoStart = autoStart.Checked,
        Acknowledged = acknowledged.Checked,
        Profile = choices.SelectedIndex < 0 ? null : J.Clone(profiles[choices.SelectedIndex])
      };
      selection.Validate();
      if (!Connections()) return;
      int succeeded = 0, completed = 0;
      // With ten workers selected, four switch at once and six wait on the semaphore.
      const int parallel = 4;
      settings.Update(d => d["last_flight_sheet"] = FlightSheetService.Obj("json", selection.Json,
        "index", selection.Index, "wallet", selection.Wallet, "auto_start", selection.AutoStart,
        "execution", selection.Execution));
      // Re-reads the entry just written, so history receives the same map that the settings now
      // hold.
      FlightHistory.Remember(settings, true, "hive", J.Map(J.Get(settings.Snapshot(), "last_flight_sheet")));
      Busy(true); status.Text = "正在切换 " + workers.Length + " 台矿机…"; CancellationToken token = cancellation.Token;
      using (SemaphoreSlim gate = new SemaphoreSlim(parallel)) {
        Task[] tasks = workers.Select((worker, index) => Task.Run(async delegate {
          bool held = false, switched = false; string result = "";
          try {
            // held records whether a slot was taken, so finally releases it only then; a
            // cancellation while waiting leaves nothing to release.
            await gate.WaitAsync(token); held = true;
            token.ThrowIfCancellationRequested();
            FlightSheetService api = new FlightSheetService(
              new FlightTransport(settings, worker), 1200, 720);
            // Each worker gets its own transport and service, and intermediate messages reach its
            // row through Progress.
            result = api.Switch(selection, text => Progress(index, text), token);
            switched = true;
            // Interlocked because the tasks update the shared counters from pool threads.
            Interlocked.Increment(ref succeeded);
          } catch (OperationCanceledException) { result = "已停止后续下发；已提交操作请在矿机核对";
          } catch (Exception ex) { result = "失败：" + UserText.Error(ex);
          } finally {
            // This block runs for success, failure and cancellation alike, so every row, log entry
            // and fleet record gets a final result. Level 2 is logged when switched, 3 otherwise.
            if (held) gate.Release();
            Progress(index, result);
            if (logs != null) logs.Add(worker.Id, worker.Name, operatorName + " 切换飞行表 " + J.S(selection.Profile, "name", J.S(selection.Profile, "miner")) + "：" + result, switched ? 2 : 3, true, false);
            if (fleet != null) fleet.FlightDelivery(worker.Id, result);
            Interlocked.Increment(ref completed);
          }
        })).ToArray();
        // Awaited on the UI context, so the summary below is set on the UI thread once both
        // counters are final.
        await Task.WhenAll(tasks);
      }
      // completed counts every task that reached its finally, so five workers with two failures
      // show "3 / 5".
      status.Text = "处理完成：已切换 " + succeeded + " / " + completed + " 台，详情见上表。";
    } catch (Exception ex) { Note(UserText.Error(ex)); } finally { if (busy) Busy(false); }
  }
  /// <summary>
  /// BeginInvoke queues the update without blocking the worker task. The disposed check is repeated
  /// inside because the form may close between queuing and running.
  /// </summary>
  void Progress(int index, string message) {
    // 后台切换线程不能直接操作界面控件。
    if (IsDisposed || Disposing) return;
    BeginInvoke(new MethodInvoker(delegate {
      if (IsDisposed) return;
      // Cell 1 is the result column; the same text also goes into the tooltip so long messages can
      // be read in full.
      results.Rows[index].Cells[1].Value = UserText.Text(message);
      results.Rows[index].Cells[1].ToolTipText = UserText.Text(message);
    }));
  }
  public void Preview(string text, Dictionary<string, object>[] values) {
    // 不连接矿机，也不会下发飞行表。
    json.Text = text; profiles = values; parsed = text;
    choices.Items.Clear();
    foreach (Dictionary<string, object> profile in profiles)
      choices.Items.Add(J.S(profile, "name") + "  /  " + J.S(profile, "coin") + "  /  " + J.S(profile, "miner"));
    if (profiles.Length > 0) choices.SelectedIndex = 0;
    wallet.Text = "YOUR_WALLET_ADDRESS";
    status.Text = "离线界面预览，尚未下发任何任务。";
  }
}
}
