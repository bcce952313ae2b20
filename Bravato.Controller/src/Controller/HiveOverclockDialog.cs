/*
 * Shows the overclock editor in a fixed-size dialog for a worker selection that the caller's
 * delegate returns, and re-reads that selection on each use. Reload refreshes each worker's
 * overclock data at most four at a time. RenderCards turns the workers' data into GPU cards and a
 * status line. Edits come back from the editor through Submit into ApplySettingsAsync, which sends
 * them through the network service and shows progress for each device. One loading flag keeps a
 * reload and an apply from overlapping, and disposing cancels all pending work through one shared
 * token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Overclock;
using Bravato.Ui;
using static Bravato.Controller.J;
using Timer = System.Windows.Forms.Timer;

namespace Bravato.Controller {
	public sealed class HiveOverclockDialog : LightForm {
		public readonly HiveOcEditor Editor = new HiveOcEditor();
		readonly Func<Worker[]> workers;
		readonly Settings settings;
		readonly Fleet fleet;
		readonly bool preview;
		readonly Network network;
		readonly Timer timer = new Timer { Interval = 4000 };
		/// <summary>
		/// Holds the refresh error for each worker id. Reload fills it, each reload or apply clears
		/// it first, and RenderCards reads it to report a worker whose older readings are still
		/// shown.
		/// </summary>
		readonly Dictionary<string, string> errors = new Dictionary<string, string>();
		readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		/// <summary>
		/// MinValue makes the first timer check count as overdue.
		/// </summary>
		DateTime refreshed = DateTime.MinValue;
		bool loading;
		/// <summary>
		/// This check runs before every apply, after the preview, busy and network checks.
		/// </summary>
		public Func<bool> CanApply = () => true;
		public OcApplyResult[] LastApplyResults { get; private set; }

		public HiveOverclockDialog(Func<Worker[]> workers, bool preview, Action<string[], Dictionary<string, object>> send, Settings settings = null, Fleet fleet = null, Network network = null) {
			this.workers = workers;
			this.settings = settings;
			this.fleet = fleet;
			this.preview = preview;
			this.network = network;
			Text = "显卡超频 - NVIDIA";
			AutoScaleMode = AutoScaleMode.None;
			Font = new Font("微软雅黑", UiDpi.Px(12), FontStyle.Regular, GraphicsUnit.Pixel);
			ClientSize = UiDpi.Size(800, 420);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Editor.BackColor = Color.White;
			Editor.Dock = DockStyle.Fill;
			Editor.Preview = preview;
			Controls.Add(Editor);
			Editor.EnableClose(() => Close());
			// The action is added only if some worker is on Linux when the dialog is built. On
			// click the selection is read again, and it is rejected if any worker is not Linux or
			// is below the required OS version.
			if (workers.Invoke().Any(OsCompatibility.IsLinux))
				Editor.AddAction("自动温控", () => {
					Worker[] selected = workers.Invoke();
					if (selected.Any(w => !OsCompatibility.IsLinux(w) || !OsCompatibility.AtLeast(w, "1.6.19"))) {
						LightMessageBox.Show(this, "请选择 OS 1.6.19 或更新版本的矿机设置自动温控。", "");
						return;
					}
					using (OsAutoFanDialog dialog = new OsAutoFanDialog(selected)) {
						if (dialog.ShowDialog(this) != DialogResult.OK) return;
						if (preview) { Editor.Status("离线预览：温控参数已校验，未下发。"); return; }
						// Every selected worker gets the same profile, with All false and only the
						// fan policy set.
						Submit(selected.ToDictionary(w => w.Id, w => new OcProfile { All = false, AutoFan = dialog.Policy }.ToCommand()));
					}
				});
			Editor.Reload = () => Reload();
			Editor.Submit = Submit;
			Editor.ModeChanged += ResizeForMode;
			Editor.EnableModes(workers.Invoke().Length);
			RenderCards();
			// The first reload waits until the dialog is shown so its progress can be seen, and
			// polling starts only then.
			Shown += (s, e) => { Reload(); timer.Start(); };
			timer.Tick += (s, e) => {
				// A poll is skipped while another form is active or a card is being edited, so a
				// reload never replaces cards during an edit.
				if (Form.ActiveForm != this || Editor.EditingCard) return;
				// A pending overclock id forces a reload on every 4-second tick. Otherwise a
				// reload runs only once 15 seconds have passed, in practice on the fourth tick, 16
				// seconds in.
				if (workers.Invoke().Any(w => w.PendingOcId != "") || (DateTime.UtcNow - refreshed).TotalSeconds >= 15) Reload();
			};
		}

		/// <summary>
		/// The height is the client height the mode needs plus the window frame, capped at the
		/// screen's working area and kept centred on the old middle. For example, a window of
		/// Height 460 with client 420 has a 40 px frame. Switching to all gives 168+40=208, and top
		/// moves down by (460-208)/2=126, clamped to the working area.
		/// </summary>
		void ResizeForMode(bool all) {
			int wanted = UiDpi.Px(all ? 168 : 420);
			if (!Visible) { ClientSize = new Size(ClientSize.Width, wanted); return; }
			Rectangle area = Screen.FromControl(this).WorkingArea;
			int height = Math.Min(area.Height, wanted + Height - ClientSize.Height);
			int top = Math.Max(area.Top, Math.Min(area.Bottom - height, Top + (Height - height) / 2));
			if (Height != height || Top != top) SetBounds(Left, top, Width, height, BoundsSpecified.Y | BoundsSpecified.Height);
		}

		/// <summary>
		/// Because this is async void, every failure is caught here and shown as status, while
		/// cancellation stays silent.
		/// </summary>
		async void Submit(Dictionary<string, Dictionary<string, object>> commands) {
			try { await ApplySettingsAsync(commands); }
			catch (OperationCanceledException) { }
			catch (Exception ex) { if (!IsDisposed && !Disposing) Editor.Status(UserText.Error(ex)); }
		}

		/// <summary>
		/// In preview it returns an empty array without sending anything. Otherwise each command
		/// key must be the id of a currently selected worker, or it throws.
		/// </summary>
		public async Task<OcApplyResult[]> ApplySettingsAsync(Dictionary<string, Dictionary<string, object>> commands) {
			if (preview) { Editor.Status("离线预览：未下发。"); return new OcApplyResult[0]; }
			if (loading) throw new InvalidOperationException("上一项操作仍在执行，请稍后重试");
			if (network == null) throw new InvalidOperationException("群控通信服务未连接");
			if (!CanApply()) throw new UnauthorizedAccessException("没有超频设置权限");
			HashSet<string> allowed = new HashSet<string>(workers.Invoke().Select(w => w.Id));
			if (commands.Count == 0 || commands.Keys.Any(id => !allowed.Contains(id))) throw new InvalidOperationException("设备选择已变化，请重新打开超频设置");
			loading = true;
			errors.Clear();
			Editor.ClearDeviceResults();
			Editor.Busy(true);
			LastApplyResults = null;
			// The closures below capture completed and message. Progress<T> posts each report to
			// the context it was created on, so they are changed on the UI thread.
			int completed = 0;
			string message = "正在下发设置";
			Stopwatch watch = Stopwatch.StartNew();
			// Ticking every 250 ms keeps the elapsed seconds moving even while no report arrives.
			using (Timer progressTimer = new Timer { Interval = 250 }) {
				Action update = () => Editor.ApplyProgress(completed, commands.Count, (int)watch.Elapsed.TotalSeconds, message);
				EventHandler timerTick = (s, e) => update();
				IProgress<OcApplyResult> progress = new Progress<OcApplyResult>(r => {
					// Reports that arrive after dispose, after cancellation or after the finally
					// block has cleared loading are dropped.
					if (IsDisposed || Disposing || cancellation.IsCancellationRequested || !loading) return;
					if (r.Completed) completed++;
					message = r.Name + "：" + r.Message;
					Editor.SetDeviceResult(r.Id, r.Message);
					if (r.Completed) RenderCards();
					update();
				});
				update();
				progressTimer.Tick += timerTick;
				progressTimer.Start();
				try {
					OcApplyResult[] result = LastApplyResults = await network.ApplyOverclocksAsync(commands, cancellation.Token, progress);
					if (!IsDisposed && !Disposing && !cancellation.IsCancellationRequested) {
						foreach (OcApplyResult item in result) Editor.SetDeviceResult(item.Id, item.Message);
						// All edits are accepted only when every command returned a success and
						// every one was scoped to all. Successes scoped to single are accepted by
						// id. Failed devices keep their edits.
						if (result.Length == commands.Count && result.All(r => r.Success && J.S(commands[r.Id], "_oc_scope", "") == "all")) Editor.AcceptAllEdits();
						Editor.AcceptEdits(result.Where(r => r.Success && J.S(commands[r.Id], "_oc_scope", "") == "single").Select(r => r.Id));
						RenderCards();
						// Setting completed to the result count makes the bar show the full count
						// even if some progress reports were missing.
						completed = result.Length;
						message = "成功 " + result.Count(r => r.Success) + " 台，失败或未确认 " + result.Count(r => !r.Success) + " 台";
						update();
						Editor.Status(message + "；" + string.Join("；", result.Select(r => r.Name + "：" + r.Message)));
						// Resetting the timestamp delays the next poll-driven reload by 15
						// seconds.
						refreshed = DateTime.UtcNow;
					}
					return result;
				}
				finally {
					progressTimer.Stop();
					loading = false;
					if (!IsDisposed && !Disposing) Editor.Busy(false);
				}
			}
		}

		/// <summary>
		/// If an apply or reload is already running this returns at once. In preview, or with no
		/// workers, no refresh is done, but the cards are still rendered.
		/// </summary>
		async void Reload() {
			if (loading || IsDisposed) return;
			loading = true;
			int completed = 0, failed = 0;
			Worker[] targets = workers.Invoke();
			Stopwatch watch = Stopwatch.StartNew();
			using (Timer progressTimer = new Timer { Interval = 250 }) {
				Action progress = () => Editor.RefreshProgress(completed, targets.Length, failed, (int)watch.Elapsed.TotalSeconds, completed < targets.Length);
				progressTimer.Tick += (s, e) => progress();
				try {
					if (!preview && targets.Length > 0) {
						errors.Clear();
						Editor.Busy(true);
						progress();
						progressTimer.Start();
						// The semaphore lets at most four refreshes run at once, each on the
						// thread pool. Awaiting without ConfigureAwait resumes on the UI context,
						// so the counters and errors change there.
						using (SemaphoreSlim limit = new SemaphoreSlim(4)) {
							Task[] tasks = targets.Select(async w => {
								await limit.WaitAsync(cancellation.Token);
								try {
									await Task.Run(() => {
										if (network != null) network.RefreshOverclock(w, cancellation.Token);
										else if (OsCompatibility.IsLinux(w) && settings != null && fleet != null) fleet.MergeOsDetails(w.Id, OsWeb.Read(settings, w, cancellation.Token));
										else throw new InvalidOperationException("群控通信服务未连接，无法刷新显卡");
									});
								}
								catch (OperationCanceledException) { throw; }
								catch (Exception ex) { errors[w.Id] = UserText.Error(ex); failed++; }
								finally { limit.Release(); completed++; if (!IsDisposed && !Disposing && !cancellation.IsCancellationRequested) progress(); }
							}).ToArray();
							await Task.WhenAll(tasks);
						}
					}
					// The refresh summary replaces RenderCards' status only when some worker
					// failed.
					if (!IsDisposed && !Disposing) { refreshed = DateTime.UtcNow; RenderCards(); if (!preview) { progress(); if (errors.Count > 0) Editor.Status("刷新完成：成功 " + (completed - failed) + " 台，失败 " + failed + " 台；" + string.Join("；", targets.Where(w => errors.ContainsKey(w.Id)).Select(w => w.Name + "：" + errors[w.Id]))); } }
				}
				catch (OperationCanceledException) { }
				catch (Exception ex) { if (!IsDisposed && !Disposing) Editor.Status(UserText.Error(ex)); }
				finally {
					progressTimer.Stop();
					loading = false;
					if (!IsDisposed && !Disposing) Editor.Busy(false);
				}
			}
		}

		/// <summary>
		/// The card list is rebuilt from scratch on each call. A worker with a refresh error is
		/// still shown from its last data. A wrong schema, a reported error or an empty GPU list
		/// skips that worker.
		/// </summary>
		void RenderCards() {
			List<OcCard> cards = new List<OcCard>();
			List<string> problems = new List<string>();
			Worker[] selected = workers.Invoke();
			Text = selected.Length == 1 ? "显卡超频 - " + selected[0].Name : "批量超频 - " + selected.Length + " 台矿机";
			foreach (Worker worker in selected) {
				string err;
				if (errors.TryGetValue(worker.Id, out err)) problems.Add(worker.Name + "：" + err + "（保留上次读数）");
				if (J.I(worker.Data, "oc_schema") != 2) { problems.Add(worker.Name + "：需升级客户端后设置六项超频"); continue; }
				if (J.S(worker.Data, "oc_error") != "") { problems.Add(worker.Name + "：" + J.S(worker.Data, "oc_error")); continue; }
				object[] gpus = List(J.Get(worker.Data, "oc_gpus"));
				if (gpus.Length == 0) { problems.Add(worker.Name + "：" + (OsCompatibility.IsLinux(worker) ? "请刷新读取显卡明细" : "未读取到显卡")); continue; }
				foreach (object item in gpus) {
					// Copying the map keeps the keys added below out of the worker's own data.
					Dictionary<string, object> gpu = new Dictionary<string, object>(Map(item));
					if (J.B(worker.Data, "stats_valid")) {
						// Live stats are merged only when flagged valid. The defaults -1 and -2
						// keep two missing indices from matching each other, and existing keys are
						// never overwritten.
						Dictionary<string, object> stats = List(J.Get(worker.Data, "gpu")).Select(Map).FirstOrDefault(g => J.I(g, "i", -1) == J.I(gpu, "i", -2));
						if (stats != null) foreach (string[] pair in new[] { new[] { "t", "temperature" }, new[] { "f", "fan_current" }, new[] { "p", "power_draw_w" } }) if (J.Get(stats, pair[0]) != null && !gpu.ContainsKey(pair[1])) gpu[pair[1]] = stats[pair[0]];
					}
					// For Linux the support flags come from which keys are present. A plan is
					// seeded from the current value unless a plan or a saved value already exists.
					if (OsCompatibility.IsLinux(worker)) {
						foreach (string key in new[] { "core_offset", "memory_offset", "fan" }) gpu[key + "_supported"] = gpu.ContainsKey(key);
						foreach (string key in new[] { "core_lock", "memory_lock" }) gpu[key + "_api"] = gpu.ContainsKey(key);
						foreach (OcField field in OcProfile.Fields)
							if (!gpu.ContainsKey(field.Key + "_plan") && !gpu.ContainsKey(field.Key + "_saved") && gpu.ContainsKey(field.Key)) gpu[field.Key + "_plan"] = gpu[field.Key];
					}
					cards.Add(new OcCard { WorkerId = worker.Id, WorkerName = worker.Name, Index = J.I(gpu, "i"), Name = J.S(gpu, "name"), Pci = J.S(gpu, "pci"), Info = gpu });
				}
			}
			Editor.SetCards(cards);
			string[] deliveries = selected.Where(w => w.Command == "overclock_v2").Select(w => w.Name + "：" + UserText.Delivery(w.Delivery)).ToArray();
			// The status shows problems first, then the delivery state of workers with an
			// overclock_v2 command, then the mode hint.
			Editor.Status(problems.Count > 0 ? string.Join("；", problems) : deliveries.Length > 0 ? string.Join("；", deliveries) : Editor.ModeHint);
		}

		/// <summary>
		/// Cancelling the shared token stops pending reloads and applies, and their guards then
		/// ignore any late results.
		/// </summary>
		protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); cancellation.Cancel(); } base.Dispose(disposing); }
	}
}
