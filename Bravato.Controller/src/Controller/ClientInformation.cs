/*
 * Builds and sends the controller's installation report, and holds helpers that other controller
 * code shares. Host facts are read once from Environment and the registry, then merged with
 * settings and fleet counts in Snapshot. Report trims the result to a fixed key list.
 * ClientInformationReporter.Run sorts and form-encodes the report, compares it with the last
 * acknowledged state, and posts it when it changed or a day has passed, backing off after
 * failures. The rest of the file covers several other jobs: ClientUpgrade repackages a client ZIP
 * with a device-specific migration file, ClockReply answers clock requests, J gives lenient
 * JSON-map access and file helpers, and CoreTransferProgress turns progress lines into status
 * text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Bravato.Controller {
public static class ClientInformation {
	/// <summary>
	/// Allow-list for Report: keys outside it are dropped, and Run adds "type" and "os" only after
	/// filtering.
	/// </summary>
	private static readonly string[] keys = "info_schema info_day device_id product app_ver worker os_name os_ver kernel_ver architecture cpu_model gpu_names gpu_count driver_version management mining_state state_source active_core active_core_ver active_core_revision active_coin controller_devices controller_windows controller_linux".Split(' ');
	/// <summary>
	/// Computed once when the type is first used; Snapshot copies it into a new dictionary, so this
	/// cached map is never changed.
	/// </summary>
	private static readonly Dictionary<string, object> host = Host();
	/// <summary>
	/// Starts from Environment values and then lets the registry override them. For example,
	/// CurrentBuildNumber "22631" and UBR "3007" give "22631.3007", and kernel_ver copies that.
	/// Builds from 22000 up still report a "Windows 10" ProductName, so the name is rewritten. If
	/// registry access is denied, the defaults stay and os_name and cpu_model are absent.
	/// </summary>
	private static Dictionary<string, object> Host() { var h = new Dictionary<string, object> { { "architecture", Environment.Is64BitOperatingSystem ? "amd64" : "386" }, { "os_ver", Environment.OSVersion.Version.ToString() }, { "kernel_ver", Environment.OSVersion.Version.ToString() } }; try { using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")) { if (key != null) { var build = Convert.ToString(key.GetValue("CurrentBuildNumber")); var revision = Convert.ToString(key.GetValue("UBR")); if (build != "") h["os_ver"] = build + (revision != "" ? "." + revision : ""); h["kernel_ver"] = h["os_ver"]; var name = Convert.ToString(key.GetValue("ProductName")); int major; if (int.TryParse(build, out major) && major >= 22000 && name.StartsWith("Windows 10")) name = name.Replace("Windows 10", "Windows 11"); if (name != "") h["os_name"] = name; } } using (var key = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0")) if (key != null) h["cpu_model"] = Convert.ToString(key.GetValue("ProcessorNameString")).Trim(); } catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { } return h; }
	/// <summary>
	/// Counts only workers that are not cloud-routed and were online within 300 seconds. The
	/// Windows and Linux counts use complementary predicates, so together they add up to
	/// controller_devices. info_day is the date at UTC+8, so 17:00 UTC already counts as the next
	/// day.
	/// </summary>
	public static Dictionary<string, object> Snapshot(Settings settings, Fleet fleet, DateTime now) { var server = settings.Snapshot(); var managed = fleet.Snapshot().Where(w => w.Route != "cloud" && w.Online(now, 300)).ToArray(); var h = new Dictionary<string, object>(host) { { "info_schema", 1 }, { "info_day", now.ToUniversalTime().AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }, { "device_id", J.S(server, "portal_identity") }, { "product", "server" }, { "app_ver", "5.0.50" }, { "worker", Environment.MachineName }, { "management", "controller" }, { "mining_state", "not_applicable" }, { "state_source", "native_controller" }, { "controller_devices", managed.Length }, { "controller_windows", managed.Count(w => !OsCompatibility.IsLinux(w)) }, { "controller_linux", managed.Count(OsCompatibility.IsLinux) } }; return h; }
	/// <summary>
	/// Returns the trailing version after "_", "-" or whitespace, with an optional "v":
	/// "core-v6.21.0" gives "6.21.0" and "core_1.2-beta" gives "1.2-beta". A null name or no match
	/// returns "".
	/// </summary>
	public static string AuthorVersion(string core) { var m = Regex.Match(core ?? "", @"(?:_|-|\s)v?(\d+\.\d+(?:\.[0-9A-Za-z]+)*(?:[-+][0-9A-Za-z.]+)?)$", RegexOptions.IgnoreCase); return m.Success ? m.Groups[1].Value : ""; }
	/// <summary>
	/// Keeps listed keys whose value is not null, formatted with invariant culture and cut to 512
	/// characters. gpu_count is removed when gpu_names is empty and gpu_count reads as 0, which J.I
	/// also returns when it is missing or unparseable.
	/// </summary>
	public static Dictionary<string, string> Report(Dictionary<string, object> status) { var r = new Dictionary<string, string>(); foreach (var key in keys) { object v; if (status.TryGetValue(key, out v) && v != null) { var text = Convert.ToString(v, CultureInfo.InvariantCulture); r[key] = text.Length > 512 ? text.Substring(0, 512) : text; } } if (J.S(status, "gpu_names") == "" && J.I(status, "gpu_count") == 0) r.Remove("gpu_count"); return r; }
	/// <summary>
	/// The portal's record of one local rig; age_seconds and data stay out of the sync policy's
	/// meta hash, so only a change of name, group, note, route or online state resends it whole.
	/// </summary>
	public static Dictionary<string, object> Worker(Settings settings, Worker worker) { var now = DateTime.UtcNow; return new Dictionary<string, object> { { "id", worker.Id }, { "name", worker.Name }, { "group", worker.Group }, { "note", worker.Note }, { "route", worker.Route }, { "online", worker.Online(now, J.I(settings.Snapshot(), "offline_seconds", 300)) }, { "age_seconds", Math.Max(0, (int)(now - worker.Seen).TotalSeconds) }, { "data", new Dictionary<string, object> { { "status", worker.Data } } } }; }
}
/// <summary>
/// Holds the scheduling state for one reporting loop; Due and Completed must be called in pairs
/// around each send attempt.
/// </summary>
public sealed class ClientInformationReporter {
	/// <summary>
	/// acknowledged is the last state the portal confirmed; next is the daily resend time, retry is
	/// the earliest attempt after a failure, and failures is capped at 5.
	/// </summary>
	private readonly Settings settings; private readonly Fleet fleet; private string acknowledged = ""; private DateTime next = DateTime.MinValue, retry = DateTime.MinValue; private int failures;
	public ClientInformationReporter(Settings settings, Fleet fleet) { this.settings = settings; this.fleet = fleet; }
	/// <summary>
	/// The failure backoff gates everything. Otherwise a changed state is sent at once and an
	/// unchanged one waits for next. Both times start at MinValue, so the first call is due.
	/// </summary>
	public bool Due(DateTime now, string state) { return now >= retry && (state != acknowledged || now >= next); }
	/// <summary>
	/// On success the next send is 24 hours plus the spread. On failure the delay is 1, 2, 4, 8 and
	/// then 15 minutes (2^4=16 is capped) plus the spread. acknowledged is left unchanged, so the
	/// same state is retried.
	/// </summary>
	public void Completed(DateTime now, string state, int spreadSeconds, bool succeeded) { if (succeeded) { acknowledged = state; next = now.AddHours(24).AddSeconds(spreadSeconds); retry = DateTime.MinValue; failures = 0; } else { failures = Math.Min(failures + 1, 5); retry = now.AddMinutes(Math.Min(15, 1 << (failures - 1))).AddSeconds(spreadSeconds); } }
	/// <summary>
	/// Ordinal key order makes the body deterministic, so it can be compared as part of the state;
	/// {b:"x y", a:"1"} gives "a=1&amp;b=x%20y".
	/// </summary>
	public static string Form(Dictionary<string, string> fields) { return string.Join("&", fields.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))); }
	public static void Send(string origin, string identity, Dictionary<string, string> fields, CancellationToken token) {
		// The identity must be exactly 32 hex characters; it is lowercased below and placed twice
		// in the user agent.
		if (identity.Length != 32 || identity.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("安装标识无效");
		var url = new Uri(origin.TrimEnd('/') + "/logerror.php");
		// Only http and https origins without user info are accepted.
		if ((url.Scheme != "http" && url.Scheme != "https") || url.UserInfo != "") throw new InvalidDataException("服务地址无效");
		// Redirects and proxies are disabled, and both connect and read-write time out after 10
		// seconds.
		var request = (HttpWebRequest)WebRequest.Create(url); request.Method = "POST"; request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.AllowAutoRedirect = false; request.Proxy = null; identity = identity.ToLowerInvariant(); request.UserAgent = "bravato_server_5.0.50_windows_" + identity + "_" + identity; request.ContentType = "application/x-www-form-urlencoded";
		// Cancelling aborts the request. The abort surfaces as WebException, which is turned into
		// cancellation when the token fired. Each read asks for at most 4097 minus what is
		// buffered, so more than 4096 bytes is detected without reading further. Anything but
		// status 200 with body "ok" after trimming is a failure.
		var body = Encoding.UTF8.GetBytes(Form(fields)); request.ContentLength = body.Length; token.ThrowIfCancellationRequested(); using (token.Register(request.Abort)) try { using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length); using (var response = (HttpWebResponse)request.GetResponse()) using (var stream = response.GetResponseStream()) using (var bytes = new MemoryStream()) { if (response.StatusCode != HttpStatusCode.OK) throw new IOException("状态上报未确认"); var buffer = new byte[512]; int count; while ((count = stream.Read(buffer, 0, Math.Min(buffer.Length, 4097 - (int)bytes.Length))) > 0) { token.ThrowIfCancellationRequested(); bytes.Write(buffer, 0, count); if (bytes.Length > 4096) throw new IOException("状态响应过长"); } if (Encoding.UTF8.GetString(bytes.ToArray()).Trim() != "ok") throw new IOException("状态上报未确认"); } } catch (WebException) { token.ThrowIfCancellationRequested(); throw; } }
	/// <summary>
	/// Waits 5 seconds, then checks every 30 seconds. The state joins cloud_url, identity and the
	/// form body with newlines, so a change to any of them triggers a send. The spread is the
	/// identity's first two hex digits in seconds, for example "a3…" gives 163. Any error other
	/// than cancellation records a failure, even one before the send, with state "" and no spread.
	/// Cancellation ends the loop quietly.
	/// </summary>
	public async Task Run(CancellationToken token) { try { await Task.Delay(TimeSpan.FromSeconds(5), token); while (!token.IsCancellationRequested) { var state = ""; var delay = 0; try { var server = settings.Snapshot(); var identity = J.S(server, "portal_identity"); var status = ClientInformation.Report(ClientInformation.Snapshot(settings, fleet, DateTime.UtcNow)); status["type"] = "installation"; status["os"] = "0"; state = J.S(server, "cloud_url") + "\n" + identity + "\n" + ClientInformationReporter.Form(status); if (Due(DateTime.UtcNow, state)) { delay = identity.Length >= 2 && identity.Take(2).All(Uri.IsHexDigit) ? Convert.ToInt32(identity.Substring(0, 2), 16) : 0; Send(J.S(server, "cloud_url"), identity, status, token); Completed(DateTime.UtcNow, state, delay, true); } } catch (OperationCanceledException) { throw; } catch (Exception) { Completed(DateTime.UtcNow, state, delay, false); } await Task.Delay(TimeSpan.FromSeconds(30), token); } } catch (OperationCanceledException) { } }
}
public static class ClientUpgrade {
	public static void Prepare(Settings settings, Worker worker, Dictionary<string, object> command, CancellationToken token) {
		// Applies only to non-OS workers asked to "start_update" to "bravato-client" whose
		// reported app_ver starts with "4."; every other command returns untouched.
		if (J.B(worker.Data, "os") || J.S(command, "cmd") != "start_update" || J.S(command, "ref") != "bravato-client" || !J.S(worker.Data, "app_ver").StartsWith("4.")) return;
		if (J.S(command, "ext") != "zip") throw new InvalidDataException("Windows 客户端需要 ZIP 升级包");
		// The archive must already be stored under the command's hash; otherwise the upgrade stops
		// with an error.
		var packages = new Packages(settings); var archive = packages.Resolve(J.S(command, "hash"), "client"); if (archive == null) throw new IOException("客户端升级包尚未下载");
		var address = "";
		// Connecting a UDP socket sends no packet but selects the local IPv4 address used to reach
		// the worker. Relay-routed workers get an empty address.
		if (worker.Route != "relay") using (var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) { udp.Connect(worker.Address, worker.Port); address = ((IPEndPoint)udp.LocalEndPoint).Address.ToString(); }
		// Ports fall back to 9169, 9164 and 9167 when settings lack them; resume follows the
		// worker's running flag.
		var server = settings.Snapshot(); var payload = new Dictionary<string, object> { { "schema", 1 }, { "id", Guid.NewGuid().ToString("N") }, { "client_id", worker.Id }, { "version", J.S(command, "version") }, { "resume", J.B(worker.Data, "running") }, { "controller_address", address }, { "controller_port", J.I(server, "listen_port", 9169) }, { "controller_log", J.I(server, "log_port", 9164) }, { "controller_http", J.I(server, "http_port", 9167) } };
		// A unique temporary name in the packages folder, so concurrent preparations do not
		// collide.
		var package = Path.Combine(settings.Root, "packages", Guid.NewGuid().ToString("N") + ".migration.part");
		// Rejects a source that already has the migration file, copies every entry, and adds the
		// JSON payload. The finished file is hashed, then moved to "<digest>.bak". The command's
		// hash is replaced so later steps use this package, and its metadata is written atomically
		// with migration_device. finally removes the part file only if the move did not happen.
		try { using (var source = ZipFile.OpenRead(archive)) using (var target = ZipFile.Open(package, ZipArchiveMode.Create)) { if (source.Entries.Any(e => e.FullName == "bravato-migration.json")) throw new InvalidDataException("公共升级包不应包含设备身份"); foreach (var entry in source.Entries) { token.ThrowIfCancellationRequested(); var copy = target.CreateEntry(entry.FullName, CompressionLevel.Optimal); using (var input = entry.Open()) using (var output = copy.Open()) input.CopyTo(output); } using (var output = new StreamWriter(target.CreateEntry("bravato-migration.json").Open())) output.Write(J.Write(payload)); } token.ThrowIfCancellationRequested(); var digest = Packages.Digest(package); var backup = Path.Combine(settings.Root, "packages", digest + ".bak"); File.Move(package, backup); command["hash"] = digest; J.Atomic(Path.Combine(settings.Root, "packages", digest + ".client.json"), J.Write(new Dictionary<string, object> { { "type", "client" }, { "ver", J.S(command, "version") }, { "ref", "bravato-client" }, { "migration_device", worker.Id } })); } finally { if (File.Exists(package)) File.Delete(package); }
	}
}
public static class ClockReply {
	/// <summary>
	/// Replies only to OS reports with a 32-hex-digit nonce, which is echoed back; otherwise it
	/// returns null. Ticks divided by 10000 give milliseconds since the Unix epoch, and a +08:00
	/// offset gives 28800 seconds.
	/// </summary>
	public static Dictionary<string, object> Create(Dictionary<string, object> report, DateTimeOffset now) { var nonce = J.S(report, "clock_nonce"); if (!J.B(report, "os") || nonce.Length != 32 || nonce.Any(c => !Uri.IsHexDigit(c))) return null; var ms = (now.UtcDateTime.Ticks - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).Ticks) / 10000L; return new Dictionary<string, object> { { "cmd", "clock_sync" }, { "qkver", "4.6.1" }, { "pcid", Fleet.Identity(report) }, { "clock_nonce", nonce }, { "utc_ms", ms.ToString(CultureInfo.InvariantCulture) }, { "utc_offset_seconds", (int)now.Offset.TotalSeconds } }; }
}
public static class J {
	/// <summary>
	/// A new serializer on every call, allowing 32 MiB of JSON and nesting 100 deep.
	/// </summary>
	public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 100 }; }
	public static string Write(object o) { return Serializer().Serialize(o); }
	public static object Read(string s) { return Serializer().DeserializeObject(s); }
	/// <summary>
	/// Anything that is not a dictionary becomes an empty map, so lookups can be chained without
	/// null checks.
	/// </summary>
	public static Dictionary<string, object> Map(object o) { return o as Dictionary<string, object> ?? new Dictionary<string, object>(); }
	/// <summary>
	/// Accepts object[] or ArrayList; anything else, including null, gives an empty array.
	/// </summary>
	public static object[] List(object o) { object[] a = o as object[]; if (a == null && o is ArrayList) a = ((ArrayList)o).ToArray(); return a ?? new object[0]; }
	public static object Get(this Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v : null; }
	public static string S(this Dictionary<string, object> d, string k, string fallback = "") { var v = Get(d, k); return v == null ? fallback : Convert.ToString(v, CultureInfo.InvariantCulture); }
	/// <summary>
	/// Parses through S, so 12 and "12" both work, while "1.5" or a missing key gives the fallback.
	/// </summary>
	public static int I(this Dictionary<string, object> d, string k, int fallback = 0) { int n; return int.TryParse(S(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback; }
	/// <summary>
	/// NaN and infinities are treated as unparseable and give the fallback.
	/// </summary>
	public static double D(this Dictionary<string, object> d, string k, double fallback = 0) { double n; return double.TryParse(S(d, k), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && !double.IsNaN(n) && !double.IsInfinity(n) ? n : fallback; }
	/// <summary>
	/// The fallback applies only to a missing or null value; any other non-bool value except "1" or
	/// "true" (any case), such as "yes", is false.
	/// </summary>
	public static bool B(this Dictionary<string, object> d, string k, bool fallback = false) { var v = Get(d, k); if (v == null) return fallback; if (v is bool) return (bool)v; return v.ToString() == "1" || v.ToString().Equals("true", StringComparison.OrdinalIgnoreCase); }
	/// <summary>
	/// A deep copy by JSON round trip; values come back as the serializer's own types.
	/// </summary>
	public static Dictionary<string, object> Clone(Dictionary<string, object> d) { return Map(Read(Write(d))); }
	/// <summary>
	/// Lowercase hex MD5, always 32 characters.
	/// </summary>
	public static string MD5(byte[] b) { using (var md = System.Security.Cryptography.MD5.Create()) return BitConverter.ToString(md.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
	public static string HashFile(string p) { using (var md = System.Security.Cryptography.MD5.Create()) using (var f = File.OpenRead(p)) return BitConverter.ToString(md.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
	public static string Digest(string s) { return MD5(Encoding.UTF8.GetBytes(s)); }
	/// <summary>
	/// Writes a uniquely named temp file next to the target and flushes it to disk. It then
	/// replaces the target, keeping "&lt;path&gt;.bak", or moves the temp file when there is no
	/// target yet. A leftover temp file is deleted.
	/// </summary>
	public static void Atomic(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var b = new UTF8Encoding(false).GetBytes(text); f.Write(b, 0, b.Length); f.Flush(true); } try { if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true); else File.Move(tmp, path); } finally { if (File.Exists(tmp)) File.Delete(tmp); } }
	/// <summary>
	/// Rejects empty, rooted or colon-bearing entries and converts "/" to "\". The resolved path
	/// must stay under root plus "\", so with root C:\cores the entry "a/../../x" resolves to C:\x
	/// and throws.
	/// </summary>
	public static string ChildPath(string root, string entry) { if (string.IsNullOrWhiteSpace(entry) || Path.IsPathRooted(entry) || entry.Contains(":")) throw new InvalidDataException("文件路径不合法：" + entry); var rootPath = Path.GetFullPath(root).TrimEnd('\\') + "\\"; var path = Path.GetFullPath(Path.Combine(rootPath, entry.Replace('/', '\\'))); if (!path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("文件超出核心目录：" + entry); return path; }
	/// <summary>
	/// Windows argument quoting: backslashes before a quote are doubled plus one, and trailing
	/// backslashes are doubled before the closing quote. So a\"b becomes "a\\\"b".
	/// </summary>
	public static string Quote(string s) { var builder = new StringBuilder("\""); var backslashes = 0; foreach (var c in s) { if (c == '\\') backslashes++; else { if (c == '"') { builder.Append('\\', backslashes * 2 + 1); builder.Append(c); } else { builder.Append('\\', backslashes); builder.Append(c); } backslashes = 0; } } builder.Append('\\', backslashes * 2); return builder.Append('"').ToString(); }
}
public sealed class CoreTransferProgress {
	public string Id, Phase; public long Bytes, Total;
	/// <summary>
	/// Needs exactly five "|"-separated fields: an id accepted by Packages.Hash, a known phase, and
	/// three integers. Negative bytes or total, or any parse failure, returns null.
	/// </summary>
	public static CoreTransferProgress Read(string text) { var part = (text ?? "").Split('|'); long bytes, total, megabytes; if (part.Length != 5 || !Packages.Hash(part[0]) || !long.TryParse(part[2], out bytes) || !long.TryParse(part[3], out total) || !long.TryParse(part[4], out megabytes) || bytes < 0 || total < 0 || !(new[] { "catalog", "controller", "peer", "lan", "cloud", "verify", "unpack", "ready", "failed" }).Contains(part[1])) return null; return new CoreTransferProgress { Id = part[0], Phase = part[1], Bytes = bytes, Total = total }; }
	/// <summary>
	/// Binary megabytes to one decimal, with the total omitted when it is 0: 5242880 and 10485760
	/// give "（5.0 / 10.0 MB）".
	/// </summary>
	public static string Size(long bytes, long total) { return "（" + (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + (total > 0 ? " / " + (total / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) : "") + " MB）"; }
	/// <summary>
	/// Each text starts with a full-width colon. Only the four download phases include sizes, and
	/// "failed" falls to the generic waiting text.
	/// </summary>
	public string Message { get { switch (Phase) { case "catalog": return "：正在核对核心清单"; case "controller": return "：群控正在下载核心" + Size(Bytes, Total); case "peer": return "：正在从局域网设备下载核心" + Size(Bytes, Total); case "lan": return "：正在从群控下载核心" + Size(Bytes, Total); case "cloud": return "：正在从云端下载核心" + Size(Bytes, Total); case "verify": return "：正在校验核心文件"; case "unpack": return "：正在解压核心文件"; case "ready": return "：核心已就绪，正在启动任务"; default: return "：正在准备核心，请稍候"; } } }
	/// <summary>
	/// Recognizes the status lines by their fixed Chinese prefixes only.
	/// </summary>
	public static bool IsProgressLog(string text) { return text.StartsWith("正在检查 OS 核心") || text.StartsWith("使用已保存的 OS 核心任务") || text.StartsWith("正在从群控下载核心") || text.StartsWith("正在从云端下载核心") || text.StartsWith("正在校验核心") || text.StartsWith("正在解压核心"); }
}
}
