/*
 * Tracks each command sent to a device from start to a final outcome, such as succeeded, failed,
 * cancelled, sent or unconfirmed. Every state change is written both to a per-operation result
 * snapshot and to the log book. Begin registers an operation, Ready arms it with the request that
 * actually went out, and Sent marks the point after which outcomes are finalised. Device reports
 * and device log lines arriving through Fleet events are matched against armed operations to
 * confirm or fail them. Check runs timeouts, and Dispose closes whatever is still open. All shared
 * state is guarded by one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bravato.Controller {
	public sealed class OperationLog : IDisposable {
		/// <summary>
		/// Per-operation tracking record; it is mutated only under the outer lock.
		/// </summary>
		private sealed class Pending {
			public string Id, Device, Name, Actor, Command, Family, Result, Address;
			public DateTime At, ProgressAt, ProgressWritten;
			public long ProgressBytes, LanBytes;
			/// <summary>
			/// Sent is set once dispatch completes. Observed holds an outcome that arrived before
			/// Sent. Armed means report and log matching may start. TimedOut marks a soft timeout
			/// that later progress can clear. CorePrepared is set when the core transfer reports
			/// phase "ready".
			/// </summary>
			public bool Sent, Observed, Armed, TimedOut, CorePrepared;
			public Dictionary<string, object> Request, Expected;
			/// <summary>
			/// These remember the last progress phase, transfer pair, startup phase and progress
			/// log line, so repeated reports do not rewrite the same message.
			/// </summary>
			public string ProgressPhase = "", State = "pending", TransferSeen = "", StartupSeen = "", ProgressLog = "";
			/// <summary>
			/// Settings keys whose reported value currently equals the expected value; a later
			/// mismatching report removes the key again.
			/// </summary>
			public readonly HashSet<string> Matched = new HashSet<string>();
		}
		private readonly Fleet fleet;
		private readonly LogBook logs;
		private readonly Func<DateTime> clock;
		private readonly object gate = new object();
		/// <summary>
		/// Open operations keyed by their generated id; Finish removes them.
		/// </summary>
		private readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
		/// <summary>
		/// Latest state and message for each operation id, kept after completion so callers can
		/// poll the final outcome.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, object>> results = new Dictionary<string, Dictionary<string, object>>();
		private readonly Queue<string> completedResults = new Queue<string>();
		private bool disposed;
		/// <summary>
		/// Subscribes to fleet events on construction; Dispose must run to detach them. The clock
		/// is injectable so timeouts can be driven in tests.
		/// </summary>
		public OperationLog(Fleet f, LogBook l, Func<DateTime> now = null) { fleet = f; logs = l; clock = now ?? (() => DateTime.UtcNow); fleet.Reported += Report; fleet.LogReceived += DeviceLog; }
		/// <summary>
		/// Returns a clone so callers never hold the dictionary that Write replaces; unknown or
		/// trimmed ids give null.
		/// </summary>
		public Dictionary<string, object> ResultSnapshot(string id) { lock(gate) { Dictionary<string, object> result; return results.TryGetValue(id, out result) ? J.Clone(result) : null; } }
		/// <summary>
		/// Start and stop commands share the "mining" family and the listed setters share
		/// "settings"; any other command is its own family, so only identical commands supersede
		/// each other.
		/// </summary>
		private static string Family(string cmd) { return new[] { "start", "start_batch", "stop", "stop_batch" }.Contains(cmd) ? "mining" : new[] { "set", "set_worker", "set_vmem", "set_params", "set_autorun", "set_autostart", "dyn2static" }.Contains(cmd) ? "settings" : cmd; }
		public string Begin(Worker w, string id, Dictionary<string, object> request, string actor) {
			lock(gate) {
				var cmd = J.S(request, "cmd"); var family = Family(cmd); var expected = Expected(request);
				// A new operation supersedes open ones in the same family on the same device.
				// Settings operations only supersede when their expected keys overlap, so setting
				// two unrelated fields keeps both open.
				foreach(var old in pending.Values.Where(item => item.Device == id && item.Family == family && (family != "settings" || item.Expected.Keys.Intersect(expected.Keys).Any())).ToArray()) Finish(old, "unconfirmed", "确认失败：后续操作已替代此操作，请核对设备当前状态");
				var p = new Pending { Id = Guid.NewGuid().ToString("N"), Device = id, Name = w == null ? id : w.Name, Address = w == null ? "" : w.Address, Actor = actor, Command = cmd, Family = family, At = clock(), ProgressAt = clock(), Request = J.Clone(request), Expected = expected };
				pending[p.Id] = p;
				Write(p, "pending", "正在执行，请稍候");
				return p.Id;
			}
		}
		/// <summary>
		/// Builds the settings values to verify: each known parameter present in the request maps
		/// its status key to the requested value. Non-settings commands get an empty map, which
		/// CanConfirm treats as nothing to check.
		/// </summary>
		private static Dictionary<string, object> Expected(Dictionary<string, object> request) {
			var expected = new Dictionary<string, object>();
			var cmd = J.S(request, "cmd");
			if(Family(cmd) != "settings") return expected;
			foreach(var p in Commands.Parameters) if(request.ContainsKey(p.Key)) expected[p.Status] = request[p.Key];
			if(cmd == "set_params") expected["set_params"] = J.Get(request, "params");
			return expected;
		}
		/// <summary>
		/// True only for commands that have a confirmation path in Report, DeviceLog or
		/// ScreenResult. Everything else is closed as "sent" right after dispatch.
		/// </summary>
		private static bool CanConfirm(Pending p) { return new[] { "start", "start_batch", "stop", "stop_batch", "overclock_v2", "wol", "screen_ctrl" }.Contains(p.Command) || (p.Command == "start_update" && (J.B(p.Request, "os", false) || J.S(p.Request, "ref", "") == "bravato-client")) || p.Expected.Count > 0 || ((p.Command == "install_app" || p.Command == "dyn2static") && J.S(p.Request, "_settings_request") != ""); }
		/// <summary>
		/// Resolves every screen_ctrl operation for the device and reports whether any existed.
		/// </summary>
		public bool ScreenResult(string device, bool success, string message) {
			lock(gate) { var done = false; foreach(var p in pending.Values.Where(p => p.Device == device && p.Command == "screen_ctrl").ToArray()) { Result(p, success ? "succeeded" : "failed", success ? "成功，画面已连接" : "失败：" + message); done = true; } return done; }
		}
		/// <summary>
		/// Replaces the stored request with the payload actually sent, which may carry request ids
		/// used for matching. Until this runs, reports and logs ignore the operation.
		/// </summary>
		public void Ready(string id, Dictionary<string, object> actual) { lock(gate) { Pending p; if(pending.TryGetValue(id, out p)) { p.Request = J.Clone(actual); p.Armed = true; } } }
		/// <summary>
		/// Builds the user message from the device name, a command label (overclock uses its own
		/// label) and the result text. It then overwrites the snapshot and logs the state.
		/// </summary>
		private void Write(Pending p, string state, string result, string raw = "") { p.State = state; p.Result = result; var label = p.Command == "overclock_v2" ? OcMessages.Label(p.Request) + "设置" : UserText.Command(p.Command); var msg = p.Name + "：" + label + result; results[p.Id] = new Dictionary<string, object> { { "operation_id", p.Id }, { "operation_state", state }, { "msg", msg } }; logs.Operation(p.Id, p.Device, p.Actor, msg, state, raw); }
		// 终态后结果快照只保留最近4096条（先完成先删）。
		private void Finish(Pending p, string state, string result, string raw = "") { Write(p, state, result, raw); pending.Remove(p.Id); completedResults.Enqueue(p.Id); while(completedResults.Count > 4096) results.Remove(completedResults.Dequeue()); }
		/// <summary>
		/// An outcome observed during dispatch is finalised here. Progress timing restarts from the
		/// send time so Check measures from dispatch.
		/// </summary>
		public void Sent(string id) { lock(gate) { Pending p; if(!pending.TryGetValue(id, out p)) return; p.Sent = true; p.At = p.ProgressAt = clock(); if(p.Observed) { Finish(p, p.State, p.Result); return; } if(!CanConfirm(p)) { Finish(p, "sent", "命令发送成功；此客户端未提供执行结果，请在设备上确认"); return; } Write(p, "pending", "正在执行，请稍候"); } }
		public void Fail(string id, Exception error) { lock(gate) { Pending p; if(pending.TryGetValue(id, out p)) Finish(p, "failed", "失败：" + UserText.Error(error), error.ToString()); } }
		public void Cancel(string id) { lock(gate) { Pending p; if(pending.TryGetValue(id, out p)) Finish(p, "cancelled", "已取消；已发出的操作请核对设备状态"); } }
		/// <summary>
		/// Before Sent, the outcome is only recorded so a late dispatch acknowledgement cannot
		/// overwrite it; Sent then finishes with it.
		/// </summary>
		private void Result(Pending p, string state, string message) {
			if(p.Sent) { Finish(p, state, message); return; }
			p.Observed = true; p.State = state; p.Result = message;
		}
		private static bool Starting(Pending p) { return p.Command == "start" || p.Command == "start_batch"; }
		/// <summary>
		/// Two stages. Past Timeout the operation is marked unconfirmed but stays open, so progress
		/// can revive it. After 1800 s without progress it is closed with whatever state it holds.
		/// For example, a start with no progress for 600 s becomes unconfirmed, and at 1800 s it is
		/// finished as unconfirmed.
		/// </summary>
		public void Check(DateTime now) { lock(gate) foreach(var p in pending.Values.Where(p => p.Sent).ToArray()) { var seconds = (now - p.ProgressAt).TotalSeconds; if(!p.TimedOut && seconds >= Timeout(p)) { p.TimedOut = true; Write(p, "unconfirmed", Starting(p) ? "确认失败：连续 10 分钟未收到新的下载或启动进展，请检查设备网络和客户端日志" : "确认失败：长时间未收到执行结果，请检查设备状态和客户端日志"); } if(seconds >= 1800) Finish(p, p.State, p.Result); } }
		/// <summary>
		/// Seconds without progress before the soft timeout: 600 for starts, 900 for client updates
		/// and app installs, 120 for everything else.
		/// </summary>
		private static int Timeout(Pending p) { return Starting(p) ? 600 : (p.Command == "start_update" ? 900 : (p.Command == "install_app" ? 900 : 120)); }
		/// <summary>
		/// Within one phase, only growing byte counts count as progress. Writes are throttled to
		/// one every 5 s unless the phase changed or a timed-out operation revived. For example,
		/// bytes 10 then 10 in phase "lan" is ignored, while 10 then 20 updates ProgressAt but may
		/// not write.
		/// </summary>
		private void Progress(Pending p, string phase, long bytes, string message) {
			var phased = p.ProgressPhase != phase;
			if(!phased && bytes <= p.ProgressBytes) return;
			p.ProgressPhase = phase; p.ProgressBytes = bytes; p.ProgressAt = clock();
			var revived = p.TimedOut; p.TimedOut = false;
			if(p.Sent && message != p.Result && (phased || revived || (clock() - p.ProgressWritten).TotalSeconds >= 5)) { p.ProgressWritten = clock(); Write(p, "pending", message); }
		}
		/// <summary>
		/// Reports core download progress before dispatch. It writes at 0 bytes, at completion, and
		/// otherwise at most every 5 s.
		/// </summary>
		public void Preparing(string id, long bytes, long total) { Pending p; lock(gate) { if(pending.TryGetValue(id, out p) && !p.Sent) { var message = "：群控正在下载核心" + CoreTransferProgress.Size(bytes, total); if(message != p.Result && (bytes == 0 || (clock() - p.ProgressWritten).TotalSeconds >= 5 || bytes == total)) { p.ProgressWritten = clock(); Write(p, "pending", message); } } } }
		/// <summary>
		/// LAN transfer chunks are attributed to sent start operations on the same address whose
		/// corehash matches case-insensitively. Counts accumulate, and the total is passed as 0.
		/// </summary>
		public void CoreBytes(string address, string hash, long count) { lock(gate) foreach(var p in pending.Values.Where(p => p.Sent && Starting(p) && p.Address == address && J.S(p.Request, "corehash").Equals(hash, StringComparison.OrdinalIgnoreCase)).ToArray()) { p.LanBytes += count; Progress(p, "lan", p.LanBytes, "：正在通过局域网传送核心" + CoreTransferProgress.Size(p.LanBytes, 0)); } }
		/// <summary>
		/// Booleans compare after J.B normalisation on both sides, numbers compare numerically, and
		/// anything else falls back to string equality. A missing actual value never matches.
		/// </summary>
		private static bool Equal(object expected, object actual) {
			if(actual == null) return false;
			if(expected is bool) return J.B(J.Map(new Dictionary<string, object> { { "v", expected } }), "v", false) == J.B(J.Map(new Dictionary<string, object> { { "v", actual } }), "v", false);
			double a, b; if(OsTelemetry.Number(expected, out a) && OsTelemetry.Number(actual, out b)) return a == b;
			return Convert.ToString(expected) == Convert.ToString(actual);
		}
		/// <summary>
		/// Each task field is compared only when the request sets it, with wallet compared
		/// case-sensitively. Core versions mismatch only when both are positive. A custom task or
		/// differing params never match.
		/// </summary>
		private static bool TaskMatches(Pending p, Worker w) {
			foreach(var k in new[] { new[] { "bill", "bill" }, new[] { "corename", "core_name" }, new[] { "wallet", "wallet" }, new[] { "pool_server", "pool1_server" } }) if(p.Request.ContainsKey(k[0]) && !J.S(p.Request, k[0]).Equals(J.S(w.Data, k[1]), k[0] == "wallet" ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)) return false;
			return !(J.I(p.Request, "corever") > 0 && J.I(w.Data, "core_ver") > 0 && J.I(p.Request, "corever") != J.I(w.Data, "core_ver")) && !J.B(w.Data, "custom_task", false) && (!p.Request.ContainsKey("params") || !w.Data.ContainsKey("set_params") || J.S(p.Request, "params") == J.S(w.Data, "set_params"));
		}
		/// <summary>
		/// Dispatches each device report to armed operations by command. Overclock, update and
		/// install outcomes match on request ids. Wake-on-LAN succeeds on any report. Settings are
		/// confirmed by a client result or by all expected values matching. Mining uses transfer
		/// and startup progress, then errors or the running flag; a start waits for a prepared core
		/// when its core_request passes Packages.Hash, and batch starts must match the task.
		/// </summary>
		private void Report(Worker w, Dictionary<string, object> report) { lock(gate) foreach(var p in pending.Values.Where(p => p.Device == w.Id && p.Armed).ToArray()) { if(p.Command == "overclock_v2") { var oc = J.Map(J.Get(report, "oc_result")); if(J.S(oc, "request_id") == J.S(p.Request, "request_id") && J.S(p.Request, "request_id") != "") { var state = J.S(oc, "state"); var message = UserText.Text(J.S(oc, "message")); if(state == "verified") Result(p, "succeeded", "成功"); else if(state == "failed") Result(p, "failed", "失败：" + message); else if(state == "accepted") Result(p, "succeeded", "成功"); } continue; } if(p.Command == "start_update" && (J.B(p.Request, "os", false) || J.S(p.Request, "ref", "") == "bravato-client")) { var state = J.S(report, "update_state"); if(state == "completed" && J.S(p.Request, "version") != "" && J.S(w.Data, "app_ver") == J.S(p.Request, "version")) Result(p, "succeeded", "成功，当前版本 " + J.S(w.Data, "app_ver")); else if(state == "failed") Result(p, "failed", "失败：" + UserText.Text(J.S(report, "update_message", "请查看客户端升级日志"))); else if(state != "" && p.Sent) { var msg = FleetGrid.UpdateText(report); if(msg != p.Result) Progress(p, "update:" + state + ":" + J.S(report, "update_message"), J.I(report, "update_progress"), msg); } continue; } if(p.Command == "install_app") { var results = J.List(J.Get(report, "settings_results")).Select(J.Map); var result = results.FirstOrDefault(r => J.S(r, "request_id") == J.S(p.Request, "_settings_request") && J.S(r, "cmd") == "install_app"); if(result != null && J.S(p.Request, "_settings_request") != "") { if(J.S(result, "state") == "succeeded") Result(p, "succeeded", "成功，" + UserText.Text(J.S(result, "message", ""))); else if(J.S(result, "state") == "failed") Result(p, "failed", "失败：" + UserText.Text(J.S(result, "message", ""))); else if(J.S(result, "state") == "running") Progress(p, "driver:" + J.S(result, "updated", ""), 0, "：" + UserText.Text(J.S(result, "message", ""))); } continue; } if(p.Command == "wol") { Result(p, "succeeded", "成功，设备已上线"); continue; } if(p.Family == "settings") { string request = J.S(p.Request, "_settings_request"); if(request != "") { var results = J.List(J.Get(report, "settings_results")).Select(J.Map); var result = results.FirstOrDefault(r => J.S(r, "request_id") == request && J.S(r, "cmd") == J.S(p.Request, "cmd")); if(result != null) { var state = J.S(result, "state"); if(state == "succeeded") Result(p, "succeeded", "成功，" + UserText.Text(J.S(result, "message", "设备设置已保存"))); else if(state == "failed") Result(p, "failed", "失败：" + UserText.Text(J.S(result, "message", "请查看客户端日志"))); } continue; } var actual = Fleet.Normalize(report, true); foreach(var expected in p.Expected) if(actual.ContainsKey(expected.Key)) { if(Equal(expected.Value, actual[expected.Key])) p.Matched.Add(expected.Key); else p.Matched.Remove(expected.Key); } if(p.Expected.Count > 0 && p.Expected.Keys.All(p.Matched.Contains)) Result(p, "succeeded", "成功，设备设置已核对"); } else if(p.Family == "mining") { var transfer = CoreTransferProgress.Read(J.S(report, "core_transfer")); bool current = Starting(p) && transfer != null && transfer.Id == J.S(p.Request, "core_request"); if(current) { p.CorePrepared = transfer.Phase == "ready"; if(transfer.Phase == "failed") { Result(p, "failed", "失败：核心准备失败，请查看客户端日志"); continue; } var seen = transfer.Phase + "|" + transfer.Bytes; if(seen != p.TransferSeen) { p.TransferSeen = seen; Progress(p, transfer.Phase, transfer.Bytes, transfer.Message); } } if(Starting(p) && (!Packages.Hash(J.S(p.Request, "core_request")) || p.CorePrepared) && J.S(report, "startup_phase", "") != "" && J.S(report, "startup_phase", "") != p.StartupSeen && (p.Command != "start_batch" || TaskMatches(p, w))) { p.StartupSeen = J.S(report, "startup_phase", ""); Progress(p, "startup:" + J.S(report, "startup_phase"), 0, "：" + OsCompatibility.RuntimeText(report)); } if(!Starting(p) || !Packages.Hash(J.S(p.Request, "core_request")) || p.CorePrepared) { var error = J.S(report, "agent_error", J.S(report, "client_error")); if(error != "") Result(p, "failed", "失败：" + UserText.Text(error)); else if(report.ContainsKey("running")) { if((p.Command == "stop" || p.Command == "stop_batch") && !J.B(report, "running", false)) Result(p, "succeeded", "成功，设备已停止挖矿"); if((p.Command == "start" || p.Command == "start_batch") && J.B(report, "running", false) && (p.Command != "start_batch" || TaskMatches(p, w))) Result(p, "succeeded", "成功，设备已开始运行" + (p.Command == "start_batch" ? "所选任务" : "")); } } } } }
		/// <summary>
		/// Matches free-text device log lines by keywords. Settings failures are attributed only
		/// when exactly one armed settings operation without a request id exists, because the log
		/// cannot say which one failed. Start progress lines reset the timeout directly, bypassing
		/// Progress throttling.
		/// </summary>
		private void DeviceLog(Worker w, string message, int kind) { lock(gate) foreach(var p in pending.Values.Where(p => p.Device == w.Id && p.Armed).ToArray()) { var stop = p.Command == "stop" || p.Command == "stop_batch"; if((p.Family == "mining" && (stop ? message.Contains("停止") : (message.Contains("内核") || message.Contains("核心") || message.Contains("挖矿") || message.Contains("启动")))) || (p.Family == "settings" && J.S(p.Request, "_settings_request") == "" && message.Contains("设置") && pending.Values.Count(item => item.Device == w.Id && item.Armed && item.Family == "settings") == 1)) { if(kind == 3 || message.Contains("失败") || message.Contains("无效") || message.Contains("错误")) { Result(p, "failed", "失败：" + UserText.Text(message)); continue; } } if((p.Command == "stop" || p.Command == "stop_batch") && (message == "停止挖矿" || message == "停止挖矿：核心已退出")) { Result(p, "succeeded", "成功，设备已停止挖矿"); continue; } if(Starting(p) && CoreTransferProgress.IsProgressLog(message) && message != p.ProgressLog) { p.ProgressLog = message; p.ProgressAt = clock(); p.TimedOut = false; if(p.Sent) Write(p, "pending", "：" + UserText.Text(message)); } } }
		/// <summary>
		/// Idempotent; detaches events first so no report reopens work, then closes every open
		/// operation as unconfirmed.
		/// </summary>
		public void Dispose() { lock(gate) { if(disposed) return; disposed = true; fleet.Reported -= Report; fleet.LogReceived -= DeviceLog; foreach(var p in pending.Values.ToArray()) Finish(p, "unconfirmed", "确认失败：群控通信已停止，请核对设备当前状态"); } }
	}
	/// <summary>
	/// Immutable option whose display text is its Name, as returned by ToString; the key, hint and
	/// invert flag are stored as given.
	/// </summary>
	public sealed class ParameterChoice {
		public readonly string Name, Key, Hint;
		public readonly bool Invert;
		public ParameterChoice(string name, string key = "", string hint = "", bool invert = false) { Name = name; Key = key; Hint = hint; Invert = invert; }
		public override string ToString() { return Name; }
	}
}
