/*
 * Builds a fan-policy dialog for a group of workers and two services that run multi-step
 * operations on HiveOS workers: taking a worker over from HiveOS, and handing it back and then
 * uninstalling the client. Each service gets a transport per worker from a factory that defaults
 * to an OsSession wrapper. It polls status at a fixed interval under a linked timeout and logs
 * every stage to the LogBook under one operation id per run. It also keeps a per-worker handoff
 * state in Settings, so an interrupted run leaves a marker such as "reclaim_unconfirmed" or
 * "uninstall_unconfirmed". Batch runs go through HiveBatch.RunAsync, which receives the
 * single-worker runner and a Record callback. Uninstall first runs a HiveHandoffService for the
 * same id and sends the uninstall request only after that reports "succeeded".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Bravato.Ui;
using Bravato.Overclock;
namespace Bravato.Controller
{
    /// <summary>
    /// Modal dialog that collects a target temperature and an optional minimum fan speed;
    /// DialogResult becomes OK only after the Apply handler has built Policy without throwing.
    /// </summary>
    public sealed class OsAutoFanDialog : LightForm
    {
        /// <summary>
        /// Stays null until Apply succeeds; the caller reads it after ShowDialog returns OK.
        /// </summary>
        public Dictionary<string, object> Policy;
        readonly TextBox target = new LightTextBox();
        readonly TextBox minimum = new LightTextBox();
        public OsAutoFanDialog(Worker[] workers)
        {
            Text = "自动温控 - OS"; Font = new Font("微软雅黑", UiDpi.Px(12), FontStyle.Regular, GraphicsUnit.Pixel);
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = UiDpi.Size(430, 236); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Text = "应用到 " + workers.Length + " 台矿机的全部 NVIDIA 显卡", Bounds = UiDpi.Rect(16, 16, 398, 22) });
            Controls.Add(new Label { Text = "目标温度（℃）", Bounds = UiDpi.Rect(16, 52, 150, 22) });
            target.Bounds = UiDpi.Rect(180, 48, 226, 25); Controls.Add(target);
            Controls.Add(new Label { Text = "最低风扇（%）", Bounds = UiDpi.Rect(16, 91, 150, 22) });
            minimum.Bounds = UiDpi.Rect(180, 87, 226, 25); Controls.Add(minimum);
            Controls.Add(new Label { Text = "目标温度 5–90℃，0 恢复原温控；最低风扇留空保留。\n目标需低于原过热保护至少 10℃，由客户端核对。\n固定转速请使用六项超频设置中的“风扇”。", Bounds = UiDpi.Rect(16, 123, 398, 58), ForeColor = Color.DimGray });
            // Prefills the target only when every worker reports the same positive oc_temp. For
            // example, 70 and 70 gives "70"; 70 and 75 leaves it blank; all zeros also leave it
            // blank. With no workers, Distinct yields zero items, so workers[0] is never read.
            if (workers.Select(w => J.I(w.Data, "oc_temp", 0)).Distinct().Count() == 1 && J.I(workers[0].Data, "oc_temp", 0) > 0)
                target.Text = J.S(workers[0].Data, "oc_temp", "");
            var cancel = new LightButton { Text = "取消", Bounds = UiDpi.Rect(245, 196, 76, 26), DialogResult = DialogResult.Cancel };
            var apply = new LightButton { Text = "应用", Bounds = UiDpi.Rect(330, 196, 76, 26) };
            apply.Click += delegate { try {
                // The target text is passed untrimmed, and the min_fan key is left out entirely
                // when the field is blank.
                var auto = new Dictionary<string, object>{{"target", target.Text}}; if (minimum.Text.Trim() != "") auto["min_fan"] = minimum.Text.Trim();
                // Turning the profile into a command and parsing it back means anything Parse
                // rejects surfaces as an exception. The catch below shows it in a message box and
                // keeps the dialog open with Policy unchanged.
                Policy = OcProfile.Parse(new OcProfile { All = false, AutoFan = auto }.ToCommand()).AutoFan;
                DialogResult = DialogResult.OK;
            } catch (Exception x) { LightMessageBox.Show(this, UserText.Error(x), Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); } };
            Controls.Add(cancel); Controls.Add(apply); AcceptButton = apply; CancelButton = cancel;
        }
    }
    /// <summary>
    /// Adapter that maps the reclaim transport onto a fresh OsSession for one worker.
    /// </summary>
    public sealed class HiveReclaimTransport : IHiveReclaimTransport
    {
        readonly OsSession session;
        public HiveReclaimTransport(Settings settings, Worker worker) { session = new OsSession(settings, worker); }
        public Dictionary<string, object> Status(CancellationToken token) { return session.Status(token); }
        public void Submit(CancellationToken token) { session.TakeOverHive(token); }
    }

    public sealed class HiveReclaimService
    {
        readonly Settings settings;
        readonly Fleet fleet;
        readonly LogBook logs;
        readonly string actor;
        /// <summary>
        /// Called once per RunOne; when the constructor receives null, this falls back to
        /// HiveReclaimTransport over OsSession.
        /// </summary>
        readonly Func<Worker, IHiveReclaimTransport> connect;
        readonly int pollMilliseconds;
        /// <summary>
        /// Default is 1800000 ms, which is 30 minutes, covering connect, submit and the whole
        /// polling loop.
        /// </summary>
        readonly int timeoutMilliseconds;
        public HiveReclaimService(Settings s, Fleet f, LogBook l, string user,
            Func<Worker, IHiveReclaimTransport> factory = null, int poll = 2000, int timeout = 1800000)
        { settings = s; fleet = f; logs = l; actor = user; connect = factory ?? delegate(Worker w) { return new HiveReclaimTransport(s, w); }; pollMilliseconds = poll; timeoutMilliseconds = timeout; }
        public static string Confirmation(Worker w) { return "将矿机“" + w.Name + "”接管hive？\n\n停止 HiveOS 当前挖矿，按客户端已保存的接管方式交由群控管理。独立接管时会暂停 HiveOS 云端任务同步。\n\n接管后自动恢复轻松矿工上次保存的挖矿任务；没有任务时请使用一键切换设置；显卡超频和风扇设置保留。\n\n执行结果显示在右侧维护日志。"; }
        public static string Confirmation(int eligible, int skipped) { return "将勾选的 " + eligible + " 台在线 Linux 矿机接管hive？\n\n停止这些设备的 HiveOS 当前挖矿，按各客户端已保存的接管方式交由群控管理。独立接管时会暂停 HiveOS 云端任务同步。\n\n每台接管后自动恢复轻松矿工上次保存的挖矿任务；没有任务时请使用一键切换设置；显卡超频和风扇设置保留。" + (skipped > 0 ? "\n\n另有 " + skipped + " 台离线、不支持或忙碌的设备不会执行。" : "") + "\n\n逐台执行并在右侧维护日志显示各自结果，一台失败不影响其他设备。"; }
        /// <summary>
        /// True only when "changing" is present as a bool and false, "bridge_selected" is present
        /// as a bool and true, and either hive_mode is not "exclusive" or cloud_paused is true. For
        /// example, exclusive mode with cloud_paused false is not yet reclaimed.
        /// </summary>
        public static bool Reclaimed(Dictionary<string, object> root)
        {
            return HiveHandoffState.Supported(root)
                && J.Get(root, "changing") is bool && !J.B(root, "changing", false)
                && J.Get(root, "bridge_selected") is bool && J.B(root, "bridge_selected", false)
                && (J.S(J.Map(J.Get(root, "settings")), "hive_mode", "") != "exclusive" || J.B(root, "cloud_paused", false));
        }
        public Task<HiveHandoffResult> RunAsync(string id, CancellationToken token)
        {
            // RunOne blocks on transport calls and WaitOne, so it runs on the thread pool.
            return Task.Run(delegate { return RunOne(id, token); });
        }
        public Task<HiveHandoffResult[]> RunAsync(IEnumerable<string> ids, CancellationToken token)
        {
            // The second delegate lets HiveBatch log results for ids it settles itself, each under
            // a new operation id.
            return HiveBatch.RunAsync(ids, token, delegate(string id) { return RunAsync(id, token); },
                delegate(string id, string state, string message) { return Record(Guid.NewGuid().ToString("N"), id, fleet.Find(id), state, message); });
        }
        /// <summary>
        /// Logs the entry and returns a result carrying the same state and message; intermediate
        /// "pending" entries go through here as well.
        /// </summary>
        HiveHandoffResult Record(string operation, string id, Worker worker, string state, string message)
        { logs.Operation(operation, id, actor, (worker == null ? id : worker.Name) + "：接管hive" + message, state, ""); return new HiveHandoffResult { Id = id, State = state, Message = message }; }
        Dictionary<string, object> Read(IHiveReclaimTransport transport, string id, CancellationToken token)
        {
            Worker worker = fleet.Find(id);
            Dictionary<string, object> root = transport.Status(token);
            Dictionary<string, object> status = J.Map(J.Get(root, "status"));
            // Rejects a reply unless status.os is true and its pcid equals the requested id, so a
            // different machine answering at the same address ends the run.
            if (!J.B(status, "os", false) || J.S(status, "pcid", "") != id) throw new OsIdentityException();
            if (!HiveHandoffState.Supported(root)) throw new InvalidDataException("客户端未提供接管状态，请先升级客户端");
            // The snapshot is merged only for workers known to the fleet, keeping their existing
            // Seen value.
            if (worker != null) fleet.MergeOsSnapshot(id, root, worker.Seen);
            return root;
        }
        HiveHandoffResult RunOne(string id, CancellationToken cancellation)
        {
            Worker worker = fleet.Find(id);
            string operation = Guid.NewGuid().ToString("N");
            bool submitted = false;
            bool started = false;
            // Captured before any change so that a failure before submission can put the stored
            // state back exactly.
            Dictionary<string, object> settingsBefore = HiveHandoffState.Read(settings.Snapshot(), id);
            string skip = HiveHandoffService.SkipReason(worker, settings.Snapshot());
            if (skip != "") return Record(operation, id, worker, "skipped", "已跳过：" + skip);
            // A busy device returns "failed" rather than "skipped", after the skip check has
            // passed.
            if (HiveHandoffState.Busy(settings.Snapshot(), id)) return Record(operation, id, worker, "failed", "失败：设备正在切换管理方式，请稍后重试");
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // Cancels after the timeout, and the caller's token also flows through the linked
                // source.
                deadline.CancelAfter(timeoutMilliseconds);
                CancellationToken token = deadline.Token;
                try
                {
                    token.ThrowIfCancellationRequested();
                    IHiveReclaimTransport transport = connect(worker);
                    Dictionary<string, object> root = Read(transport, id, token);
                    if (J.B(root, "changing", false)) throw new IOException("设备正在执行其他操作，请稍后重试");
                    // When the client sets hive_reclaim_resume, success needs a new hive_reclaim
                    // record whose id differs from previous. Otherwise the Reclaimed state alone
                    // is enough.
                    bool resumed = J.B(root, "hive_reclaim_resume", false);
                    string previous = J.S(J.Map(J.Get(root, "hive_reclaim")), "id", "");
                    // Already reclaimed and no resume support: clears the stored state and reports
                    // success without submitting anything.
                    if (Reclaimed(root) && !resumed)
                    { HiveHandoffState.Restore(settings, id, new Dictionary<string, object>()); return Record(operation, id, worker, "succeeded", "成功：设备已由群控管理；此客户端请使用一键开始恢复挖矿"); }
                    // started tells the catch block that Settings now holds "reclaiming" and must
                    // be reset or marked.
                    HiveHandoffState.Set(settings, id, "reclaiming"); started = true;
                    Record(operation, id, worker, "pending", "正在执行，请稍候");
                    // submitted is set before the call, so an exception thrown after the request
                    // may have gone out still counts as submitted. Identity errors and 4xx other
                    // than 408 reset it. Other API errors (5xx, 408) and IOExceptions wrapping
                    // WebException are swallowed, and polling decides the outcome: a 503 keeps
                    // polling, a 404 fails.
                    try { submitted = true; transport.Submit(token); }
                    catch (OsIdentityException) { submitted = false; throw; }
                    catch (OsApiException x) { if (x.StatusCode >= 400 && x.StatusCode < 500 && x.StatusCode != 408) { submitted = false; throw; } }
                    catch (IOException x) { if (!(x.InnerException is WebException)) throw; }
                    // Leaves only by returning or throwing; the linked token enforces the timeout.
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            root = Read(transport, id, token);
                            Dictionary<string, object> reclaim = J.Map(J.Get(root, "hive_reclaim"));
                            // A resumed run judges only a fresh reclaim record, and only once
                            // "changing" is false.
                            if (resumed && !J.B(root, "changing", false) && J.S(reclaim, "id", "") != "" && J.S(reclaim, "id", "") != previous)
                            {
                                // A failed phase still clears the state if the device ended up
                                // reclaimed; otherwise it is marked reclaim_unconfirmed.
                                if (J.S(reclaim, "phase", "") == "failed")
                                { if (Reclaimed(root)) HiveHandoffState.Restore(settings, id, new Dictionary<string, object>()); else HiveHandoffState.Set(settings, id, "reclaim_unconfirmed"); return Record(operation, id, worker, "failed", "失败：" + J.S(reclaim, "message", "")); }
                                // "completed" counts only with Reclaimed and mining either
                                // "running" or "no_task"; any other combination keeps polling.
                                if (J.S(reclaim, "phase", "") == "completed" && Reclaimed(root) && (J.S(reclaim, "mining", "") == "running" || J.S(reclaim, "mining", "") == "no_task"))
                                { HiveHandoffState.Restore(settings, id, new Dictionary<string, object>()); return Record(operation, id, worker, "succeeded", "成功：" + J.S(reclaim, "message", "")); }
                            }
                            // Path for clients without resume support: the Reclaimed state alone
                            // ends the run.
                            if (!resumed && Reclaimed(root)) { HiveHandoffState.Restore(settings, id, new Dictionary<string, object>()); return Record(operation, id, worker, "succeeded", "成功：已接管设备；自动恢复挖矿需要 Linux 客户端 1.7.5，请升级或使用一键开始"); }
                        }
                        catch (OsIdentityException) { throw; }
                        catch (OsApiException x) { if (x.StatusCode < 500 && x.StatusCode != 408) throw; }
                        catch (IOException x) { if (!(x.InnerException is WebException)) throw; }
                        // WaitOne returns true when the token is cancelled, so the wait also
                        // serves as an early exit; otherwise it sleeps pollMilliseconds.
                        if (token.WaitHandle.WaitOne(pollMilliseconds)) token.ThrowIfCancellationRequested();
                    }
                }
                catch (Exception x)
                {
                    // Before "reclaiming" was set, nothing is touched. After it, a possibly
                    // delivered request is marked unconfirmed, and a refused one restores the
                    // earlier settings.
                    if (started)
                    {
                        if (submitted) HiveHandoffState.Set(settings, id, "reclaim_unconfirmed");
                        else HiveHandoffState.Restore(settings, id, settingsBefore);
                    }
                    // Checks the caller's own token to tell a user cancellation from the internal
                    // timeout.
                    string message = x is OperationCanceledException
                        ? (cancellation.IsCancellationRequested ? "操作已取消，结果尚未确认" : "等待设备完成接管超时")
                        : UserText.Error(x);
                    return Record(operation, id, worker, submitted ? "unconfirmed" : "failed",
                        (submitted ? "确认失败：" : "失败：") + message + (submitted ? "；自动任务仍暂停，请核对矿机状态后重试" : ""));
                }
            }
        }
    }

    /// <summary>
    /// Adapter that maps uninstall submission and operation polling onto a fresh OsSession.
    /// </summary>
    public sealed class HiveUninstallTransport : IHiveUninstallTransport
    {
        readonly OsSession session;
        public HiveUninstallTransport(Settings settings, Worker worker) { session = new OsSession(settings, worker); }
        public Dictionary<string, object> Submit(CancellationToken token) { return session.UninstallClient(token); }
        public Dictionary<string, object> Operation(CancellationToken token) { return session.SystemOperation(token); }
    }

    public sealed class HiveUninstallService
    {
        readonly Settings settings;
        readonly Fleet fleet;
        readonly LogBook logs;
        readonly string actor;
        /// <summary>
        /// Passed through to HiveHandoffService unchanged, including when null.
        /// </summary>
        readonly Func<Worker, IHiveHandoffTransport> handoff;
        readonly Func<Worker, IHiveUninstallTransport> connect;
        readonly int pollMilliseconds;
        readonly int timeoutMilliseconds;
        public HiveUninstallService(Settings s, Fleet f, LogBook l, string user,
            Func<Worker, IHiveHandoffTransport> returnFactory = null,
            Func<Worker, IHiveUninstallTransport> factory = null, int poll = 2000, int timeout = 240000)
        { settings = s; fleet = f; logs = l; actor = user; handoff = returnFactory; connect = factory ?? delegate(Worker w) { return new HiveUninstallTransport(s, w); }; pollMilliseconds = poll; timeoutMilliseconds = timeout; }
        public static string Confirmation(Worker w) { return "将矿机“" + w.Name + "”交还 HiveOS，并卸载轻松矿工客户端？\n\n停止轻松矿工任务，恢复 HiveOS 管理和云端同步，随后删除客户端及其本地配置、网页密码、日志、已保存飞行表和下载的核心。\n\nHiveOS 系统与显卡超频设置保留。卸载后群控和客户端网页会断开，重新使用需重新安装客户端。\n\n此操作无法撤销。是否继续？"; }
        public static string Confirmation(int eligible, int skipped) { return "将勾选的 " + eligible + " 台在线 Linux 矿机交还 HiveOS，并卸载轻松矿工客户端？\n\n每台先确认恢复 HiveOS 管理和云端同步，再删除客户端及其本地配置、网页密码、日志、已保存飞行表和下载的核心。\n\nHiveOS 系统与显卡超频设置保留。卸载后群控和客户端网页会断开，重新使用需重新安装客户端。" + (skipped > 0 ? "\n\n另有 " + skipped + " 台离线、不支持或忙碌的设备不会执行。" : "") + "\n\n右侧维护日志逐台显示结果，一台失败不影响其他设备。\n此操作无法撤销。是否继续？"; }
        public Task<HiveHandoffResult[]> RunAsync(IEnumerable<string> ids, CancellationToken token)
        {
            return HiveBatch.RunAsync(ids, token, delegate(string id) { return RunAsync(id, token); },
                delegate(string id, string state, string message) { return Record(Guid.NewGuid().ToString("N"), id, fleet.Find(id), state, message); });
        }
        HiveHandoffResult Record(string operation, string id, Worker worker, string state, string message)
        { logs.Operation(operation, id, actor, (worker == null ? id : worker.Name) + "：卸载轻松OS" + message, state, ""); return new HiveHandoffResult { Id = id, State = state, Message = message }; }
        /// <summary>
        /// Runs in two phases. First a handoff for this id alone, whose pending and succeeded
        /// updates are logged under this operation as "pending". Then the uninstall runs on the
        /// thread pool.
        /// </summary>
        public async Task<HiveHandoffResult> RunAsync(string id, CancellationToken cancellation)
        {
            Worker worker = fleet.Find(id);
            string operation = Guid.NewGuid().ToString("N");
            string skip = HiveHandoffService.SkipReason(worker, settings.Snapshot());
            if (skip != "") return Record(operation, id, worker, "skipped", "已跳过：" + skip);
            Record(operation, id, worker, "pending", "：正在交还 HiveOS，请稍候");
            var results = await new HiveHandoffService(settings, fleet, logs, actor, handoff,
                pollMilliseconds, timeoutMilliseconds,
                delegate(HiveHandoffResult result) {
                    if (result.State == "pending") Record(operation, id, worker, "pending", "：交还 HiveOS " + result.Message);
                    else if (result.State == "succeeded")
                        Record(operation, id, worker, "pending", "：已交还 HiveOS，准备卸载");
                }, false).RunAsync(new[] { id }, cancellation).ConfigureAwait(false);
            // Any handoff result other than success stops here, so the uninstall is never sent.
            if (results[0].State != "succeeded") return Record(operation, id, worker, "failed", "失败：未卸载；交还 HiveOS " + results[0].Message);
            return await Task.Run(delegate { return Uninstall(operation, id, worker, cancellation); }).ConfigureAwait(false);
        }
        HiveHandoffResult Uninstall(string operation, string id, Worker worker, CancellationToken cancellation)
        {
            bool submitted = false;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                deadline.CancelAfter(timeoutMilliseconds);
                CancellationToken token = deadline.Token;
                try
                {
                    token.ThrowIfCancellationRequested();
                    IHiveUninstallTransport transport = connect(worker);
                    // Set before submitting so that an interruption leaves a marker; the catch
                    // block overwrites it with the final state.
                    HiveHandoffState.Set(settings, id, "uninstalling");
                    Record(operation, id, worker, "pending", "：已交还 HiveOS，正在提交卸载");
                    Dictionary<string, object> res;
                    // Unlike reclaim, every OsApiException is rethrown here. A 4xx other than 408
                    // clears submitted first, and a 5xx or 408 leaves it set because the request
                    // may have run.
                    try { submitted = true; res = transport.Submit(token); }
                    catch (OsIdentityException) { submitted = false; throw; }
                    catch (OsApiException x) { if (x.StatusCode >= 400 && x.StatusCode < 500 && x.StatusCode != 408) submitted = false; throw; }
                    // The receipt must carry an id and action "uninstall"; that id is matched
                    // against every later operation read.
                    string pending = J.S(res, "id", "");
                    if (pending == "" || J.S(res, "action", "") != "uninstall") throw new IOException("未取得有效卸载任务回执");
                    // Counts consecutive transient errors; each successful read resets it to zero.
                    int failures = 0;
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            Dictionary<string, object> last = transport.Operation(token);
                            failures = 0;
                            // A different operation id or action means the record was replaced.
                            // This IOException has no WebException inside, so the catch below
                            // rethrows it and the run ends.
                            if (J.S(last, "id", "") != pending || J.S(last, "action", "") != "uninstall") throw new IOException("卸载任务记录已变化，请在 HiveOS 核对结果");
                            if (J.S(last, "phase", "") == "failed") { HiveHandoffState.Set(settings, id, "uninstall_failed"); return Record(operation, id, worker, "failed", "失败：已交还 HiveOS；" + UserText.Text(J.S(last, "message", "卸载未完成"))); }
                            if (J.S(last, "phase", "") == "completed") { HiveHandoffState.Set(settings, id, "uninstalled"); return Record(operation, id, worker, "succeeded", "成功：已交还 HiveOS，客户端已卸载"); }
                            Record(operation, id, worker, "pending", "：已交还 HiveOS；" + UserText.Text(J.S(last, "message", "正在卸载，请稍候")));
                        }
                        catch (OsIdentityException) { throw; }
                        catch (OsApiException x) { if (x.StatusCode < 500 && x.StatusCode != 408) throw; if (++failures >= 2) throw new IOException("客户端连接已断开，请在 HiveOS 核对卸载结果", x); }
                        catch (IOException x) { if (!(x.InnerException is WebException)) throw; if (++failures >= 2) throw new IOException("客户端连接已断开，请在 HiveOS 核对卸载结果", x); }
                        // Same cancellable sleep as in reclaim polling.
                        if (token.WaitHandle.WaitOne(pollMilliseconds)) token.ThrowIfCancellationRequested();
                    }
                }
                catch (Exception x) { HiveHandoffState.Set(settings, id, submitted ? "uninstall_unconfirmed" : "returned"); string message = x is OperationCanceledException ? (cancellation.IsCancellationRequested ? "操作已取消" : "等待卸载结果超时") : UserText.Error(x); return Record(operation, id, worker, submitted ? "unconfirmed" : "failed", (submitted ? "结果未确认：已交还 HiveOS；" : "失败：已交还 HiveOS；") + message + (submitted ? "。卸载请求可能已执行，不会自动重复发送" : "")); }
            }
        }
    }
}
