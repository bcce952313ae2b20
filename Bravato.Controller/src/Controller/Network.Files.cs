/*
 * Serves controller-side file and feed work for the fleet: it stages install packages and cores
 * into a shared download job, caches cloud feeds, and answers two LAN-only HTTP routes from that
 * cache and from package status. It also sends file-transfer commands to LAN Windows clients and
 * runs an overclock request from send through receipt polling to a final refresh. The portal
 * members build authenticated HTTPS calls to the portal agent API. Download jobs are guarded by
 * downloadGate, feeds by feedGate, and the portal token and sync state by portalGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Bravato.Downloads;

namespace Bravato.Controller {
    public sealed partial class Network : IDisposable {
        /// <summary>
        /// Stages one package or core for a job, limited by the downloadSlots semaphore. entered is
        /// set only after Wait returns, so a cancelled Wait never releases a slot it did not take.
        /// A local file is reused only when its digest matches the requested hash
        /// case-insensitively; otherwise it is downloaded again.
        /// </summary>
        private void FillPackage(string kind, string hash, int os, DownloadJob job) {
            var token = cancellation == null ? CancellationToken.None : cancellation.Token;
            bool entered = false;
            try {
                downloadSlots.Wait(token);
                entered = true;
                var packages = new Packages(settings);
                var path = packages.Resolve(hash, kind);
                if (path == null || !Packages.Digest(path).Equals(hash, StringComparison.OrdinalIgnoreCase)) {
                    // Progress callbacks change the shared job only under downloadGate, so readers
                    // never see a half-updated byte count.
                    Action<long, long> progress = (n, t) => { lock (downloadGate) { job.State = "downloading"; job.Bytes = n; job.Total = t; job.At = DateTime.UtcNow; job.Message = "群控正在下载文件"; } };
                    if (kind == "core") {
                        // os 0 uses the shared catalog; any other value builds a separate Catalog
                        // with the second argument set to true.
                        var source = os == 0 ? catalog : new Catalog(settings, true);
                        var item = source.Cores("").FirstOrDefault(c => J.S(c, "hash", "").Equals(hash, StringComparison.OrdinalIgnoreCase));
                        // A missing core triggers one catalog refresh and one retry before it is
                        // rejected.
                        if (item == null) { source.RefreshCores(token); item = source.Cores("").FirstOrDefault(c => J.S(c, "hash", "").Equals(hash, StringComparison.OrdinalIgnoreCase)); }
                        if (item == null) throw new InvalidDataException("此内核不在群控清单中");
                        path = packages.StageCore(item, token, progress);
                    } else {
                        var item = packages.List(kind, os == 1, token).FirstOrDefault(p => J.S(p, "hash", "").Equals(hash, StringComparison.OrdinalIgnoreCase));
                        if (item == null) throw new InvalidDataException("此安装包不在发布清单中");
                        path = packages.Stage(kind, item, token, progress);
                    }
                }
                // Bytes and Total are both set to the staged file's length, so a finished job
                // reports 100%.
                lock (downloadGate) { job.State = "ready"; job.Bytes = job.Total = new FileInfo(path).Length; job.At = DateTime.UtcNow; job.Message = "群控文件已就绪"; }
            } catch (Exception ex) { lock (downloadGate) { job.State = "unavailable"; job.Message = UserText.Error(ex); job.At = DateTime.UtcNow; } }
            finally { if (entered) downloadSlots.Release(); }
        }
        /// <summary>
        /// Returns feed bytes for a known name, or null for an unknown one. Results are cached per
        /// cloud URL and name for 30 seconds: a fetch at t answers a repeat at t+10s from the
        /// cache, and one at t+31s goes back to the cloud. fresh=true always skips the cache.
        /// </summary>
        private byte[] SharedFeed(string name, bool fresh = false) {
            var paths = new Dictionary<string, string> {
                {"cores", "cores.php?os=0&ver=0&app_ver=461&n=1&a=0"}, {"cores-linux", "cores.php?os=1&ver=0&app_ver=461&n=1&a=0"}, {"drivers-linux", "os/drivers.json"}, {"pools", "pools.php?ver=0"},
                {"client", "clientver.php?os=0&channel=replica"}, {"news", "news2.php"}, {"help", "help2.php"}
            };
            string path;
            if (!paths.TryGetValue(name, out path)) return null;
            var cloud = J.S(settings.Snapshot(), "cloud_url", "").TrimEnd('/');
            var key = cloud + "|" + name;
            lock (feedGate) {
                FeedEntry entry;
                if (!fresh && sharedFeeds.TryGetValue(key, out entry) && (DateTime.UtcNow - entry.At).TotalSeconds < 30) return entry.Bytes;
                // A random _fresh parameter is added to each fetch so intermediate caches cannot
                // serve an older copy.
                var target = cloud + "/" + path + (path.Contains("?") ? "&" : "?") + "_fresh=" + Guid.NewGuid().ToString("N");
                var bytes = Packages.DownloadBytes(target, 16 * 1024 * 1024, cancellation == null ? CancellationToken.None : cancellation.Token);
                // The catalog feeds must decode to at least one entry. Other feeds only have to
                // parse, so a bad body throws before it is cached.
                if (name == "cores" || name == "cores-linux" || name == "pools") {
                    if (Wire.Catalog(bytes).Length == 0) throw new InvalidDataException("清单为空");
                } else J.Read(Encoding.UTF8.GetString(bytes));
                // The size check runs before the insert, so the cache can reach 33 entries before
                // it is cleared.
                if (sharedFeeds.Count > 32) sharedFeeds.Clear();
                sharedFeeds[key] = new FeedEntry { At = DateTime.UtcNow, Bytes = bytes };
                return bytes;
            }
        }
        /// <summary>
        /// Returns false for any other route so other handlers can take the request. Callers that
        /// are not local get 404, a failing lookup gets 503, and a null body gets 404.
        /// </summary>
        private bool DownloadHttp(TcpClient client, string target, bool head) {
            var route = target.Split('?')[0];
            if (route != "/package-status" && route != "/shared-feed") return false;
            var stream = client.GetStream(); byte[] body = null; var status = "404 Not Found";
            if (LanPackages.Local(((IPEndPoint)client.Client.RemoteEndPoint).Address)) try {
                    var query = HttpUtility.ParseQueryString(target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : "");
                    int os;
                    if (route == "/shared-feed") body = SharedFeed(query["name"] ?? "", query["fresh"] == "1");
                    else body = PackageStatus(query["type"] ?? "", query["hash"] ?? "", int.TryParse(query["os"], out os) ? os : -1);
                    if (body != null) status = "200 OK";
                } catch { status = "503 Service Unavailable"; }
            body = body ?? new byte[0];
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/octet-stream\r\nCache-Control: no-store\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            // HEAD gets the same headers, including Content-Length, but no body.
            stream.Write(response, 0, response.Length); if (!head) stream.Write(body, 0, body.Length);
            return true;
        }

        public FileTransferStore Files { get; private set; }
        public FileTransferQueue FileQueue { get; private set; }
        /// <summary>
        /// Sends one file command per distinct id, ignoring case, so "A1" and "a1" give one row.
        /// Each device's failure is written to its own row and does not stop the rest.
        /// </summary>
        public List<Dictionary<string, object>> DispatchFiles(IEnumerable<string> ids, Dictionary<string, object> command, string actor = null, bool quiet = false) {
            FileTransferStore.Validate(command);
            actor = actor ?? Operator;
            var rows = new List<Dictionary<string, object>>();
            foreach (var id in ids.Distinct(StringComparer.OrdinalIgnoreCase)) {
                var row = new Dictionary<string, object> { { "id", id }, { "sent", false } };
                var worker = fleet.Find(id);
                try {
                    if (worker == null) throw new InvalidOperationException("设备不存在");
                    // Only LAN devices that are not Linux are accepted.
                    if (worker.Route != "lan" || OsCompatibility.IsLinux(worker)) throw new InvalidOperationException("文件传输目前仅支持局域网 Windows 客户端");
                    if (!worker.Online(DateTime.UtcNow, J.I(settings.Snapshot(), "offline_seconds", 0))) throw new InvalidOperationException("设备离线");
                    if (J.I(worker.Data, "file_transfer_schema", 0) < 1) throw new InvalidOperationException("请先升级支持文件传输的 Windows 客户端");
                    // The payload is rebuilt per device, with its id, client version and HTTP port
                    // (9167 by default); the _controller_address key is removed.
                    var payload = J.Clone(command); payload["pcid"] = id; payload["qkver"] = "4.6.1"; payload["httpport"] = J.I(settings.Snapshot(), "http_port", 9167); payload.Remove("_controller_address");
                    // A controller-sourced receive_file is granted to the worker's address before
                    // the packet is sent.
                    if (J.S(command, "cmd", "") == "receive_file" && J.S(payload, "file_source", "") == "controller") Files.Grant(payload, worker.Address);
                    SendBytes(Wire.Encode(payload), new IPEndPoint(IPAddress.Parse(worker.Address), worker.Port));
                    row["sent"] = true; row["state"] = "等待客户端确认";
                    if (!quiet) logs.Add(id, actor, worker.Name + "：" + (J.S(command, "cmd", "") == "cancel_file" ? "已请求取消文件传输" : "已下发文件任务：" + J.S(command, "file_name", "")), 2, true, false, "");
                } catch (Exception ex) { row["error"] = UserText.Error(ex); }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Sends one overclock_v2 request tagged with a new request id, then waits up to 120
        /// seconds for a receipt carrying that id. After that it refreshes the readings. The
        /// caller's token marks the result cancelled; expiry of the linked timeout alone marks it
        /// timeout. Every exit reports a final result with Completed set.
        /// </summary>
        private OcApplyResult ApplyOverclock(string id, Dictionary<string, object> input, CancellationToken token, IProgress<OcApplyResult> progress) {
            var worker = fleet.Find(id);
            var result = new OcApplyResult { Id = id, Name = worker == null ? id : worker.Name, RequestId = Guid.NewGuid().ToString("N") };
            Action<string> progressTo = message => { if (progress != null) progress.Report(new OcApplyResult { Id = id, Name = result.Name, RequestId = result.RequestId, Message = message }); };
            try {
                if (worker == null) throw new IOException("设备已移除");
                if (J.S(input, "cmd", "") != "overclock_v2") throw new ArgumentException("超频命令无效");
                input["request_id"] = result.RequestId;
                progressTo("正在下发超频设置");
                // Single expects Dispatch to return exactly one row for the single id.
                var send = Dispatch(new[] { id }, input, token).Single();
                if (!J.B(send, "sent", false)) throw new IOException(J.S(send, "error", "下发失败"));
                result.Sent = true;
                progressTo("正在确认设备执行结果");
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    timeout.CancelAfter(TimeSpan.FromSeconds(120));
                    var wait = timeout.Token;
                    var nextRefresh = DateTime.UtcNow.AddSeconds(1);
                    while (true) {
                        wait.ThrowIfCancellationRequested();
                        worker = fleet.Find(id);
                        if (worker == null) throw new IOException("设备已移除");
                        var receipt = J.Map(J.Get(worker.Data, "oc_result"));
                        // Receipts from earlier requests are ignored because their request_id
                        // differs.
                        if (J.S(receipt, "request_id", "") == result.RequestId && new[] { "verified", "accepted", "failed" }.Contains(J.S(receipt, "state", ""))) {
                            result.State = J.S(receipt, "state", ""); result.Applied = result.State != "failed"; result.Message = UserText.Text(J.S(receipt, "message", "")); break;
                        }
                        // Linux and cloud workers are actively refreshed: first about 1 second
                        // after sending, then every 3 seconds. Refresh errors other than
                        // cancellation are ignored so polling continues.
                        if ((OsCompatibility.IsLinux(worker) || worker.Route == "cloud") && DateTime.UtcNow >= nextRefresh) {
                            try { RefreshOverclock(worker, wait); } catch (OperationCanceledException) { throw; } catch (Exception) { }
                            nextRefresh = DateTime.UtcNow.AddSeconds(3);
                        }
                        // Polls every 100 ms. A cancellation that arrives during the wait ends the
                        // loop at once.
                        if (wait.WaitHandle.WaitOne(100)) wait.ThrowIfCancellationRequested();
                    }
                }
                progressTo(result.Applied ? "设备已执行，正在刷新显卡读数" : "设备执行失败，正在刷新实际状态");
                try {
                    // After a successful apply, waits 2 seconds before reading the cards, unless
                    // the caller cancels first.
                    if (result.Applied && token.WaitHandle.WaitOne(2000)) token.ThrowIfCancellationRequested();
                    RefreshOverclock(fleet.Find(id), token); result.Refreshed = true;
                } catch (OperationCanceledException) { throw; } catch (Exception ex) { result.Message = (result.Applied ? OcMessages.Success(input) + "，但刷新失败：" : "设置失败；刷新也失败：") + UserText.Error(ex); }
                // Once the refresh succeeds, the message is replaced: success text, or the
                // receipt's message prefixed as a failure.
                if (result.Refreshed) result.Message = result.Applied ? OcMessages.Success(input) : "设置失败：" + result.Message;
            } catch (OperationCanceledException) {
                if (token.IsCancellationRequested) { result.State = "cancelled"; result.Message = result.Applied ? "设置已执行，已取消后续刷新" : result.Sent ? "已取消等待，请核对设备实际状态" : "已取消下发"; }
                else { result.State = "timeout"; result.Message = "结果确认超时：未收到本次设置结果，请核对设备；未重复下发"; }
            } catch (Exception ex) { result.State = "failed"; result.Message = "设置失败：" + UserText.Error(ex); }
            result.Completed = true;
            if (progress != null) progress.Report(result);
            return result;
        }

        public string PortalStatus { get { return "网页群控：" + (PortalConnected ? "在线" : "离线"); } }
        public Task<string> PortalLoginResult { get { return portalLoginResult.Task; } }
        /// <summary>
        /// Connected only when a token is held and the connection is online. Monitor.Enter with the
        /// ref flag ensures Exit runs only if the lock was taken.
        /// </summary>
        public bool PortalConnected { get { bool entered = false; try { Monitor.Enter(portalGate, ref entered); return portalToken != "" && portalConnection.IsOnline(DateTime.UtcNow); } finally { if (entered) Monitor.Exit(portalGate); } } }

        /// <summary>
        /// True for the legacy leader or when the last sync is over 60 seconds old. Example: a sync
        /// at t makes this true from t+61s.
        /// </summary>
        private bool UseLegacyRelay { get { bool entered = false; try { Monitor.Enter(portalGate, ref entered); return portalLegacyLeader || (DateTime.UtcNow - portalSyncAt).TotalSeconds > 60; } finally { if (entered) Monitor.Exit(portalGate); } } }

        /// <summary>
        /// Re-read from settings on each use. The value must be an absolute https URI with no user
        /// info, query or fragment; otherwise an IOException is thrown.
        /// </summary>
        private string PortalBase {
            get {
                var value = J.S(settings.Snapshot(), "portal_url", "https://portal.example").TrimEnd('/');
                Uri uri;
                if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") throw new IOException("网页群控地址必须使用 HTTPS");
                return value;
            }
        }

        /// <summary>
        /// Calls one agent endpoint. body null means GET, otherwise a JSON POST. The token is
        /// copied under portalGate so the lock is not held during network I/O.
        /// </summary>
        private Dictionary<string, object> PortalRequest(string path, Dictionary<string, object> body, CancellationToken token) {
            var request = (HttpWebRequest)WebRequest.Create(PortalBase + "/api/agent/" + path);
            if (path == "sync") request.Headers["X-Bravato-Sync"] = "2";
            request.Proxy = null;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.AllowAutoRedirect = false;
            if (path == "sync" || path.StartsWith("devices")) request.Headers["X-Bravato-Viewing"] = Dalnezo.PortalSyncPolicy.Viewing() ? "1" : "0";
            // sync gets 35 seconds and other paths 20, for both the connection and reads.
            request.Timeout = path == "sync" ? 35000 : 20000;
            request.ReadWriteTimeout = request.Timeout;
            request.Method = body == null ? "GET" : "POST";
            bool entered = false;
            string currentToken;
            try { Monitor.Enter(portalGate, ref entered); currentToken = portalToken; } finally { if (entered) Monitor.Exit(portalGate); }
            if (currentToken != "") request.Headers["Authorization"] = "Bearer " + currentToken;
            // Cancelling the token aborts the request. The WebException that follows is turned
            // into an OperationCanceledException at the top of the catch.
            var registration = token.Register(() => request.Abort());
            try {
                if (body != null) {
                    var bytes = Encoding.UTF8.GetBytes(J.Write(body));
                    bool compressed;
                    // Compression is allowed only for sync when the policy is supported. The out
                    // flag tells whether it was applied.
                    bytes = Dalnezo.PortalSyncPolicy.Compress(bytes, path == "sync" && syncPolicy.Supported, out compressed);
                    if (compressed) request.Headers["Content-Encoding"] = "gzip";
                    request.ContentType = "application/json";
                    request.ContentLength = bytes.Length;
                    using (var output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse()) using (var input = response.GetResponseStream()) using (var captured = new MemoryStream()) {
                    var chunk = new byte[8192]; int read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0) {
                        // Reading stops with an error once the body would exceed 8 MiB.
                        if (captured.Length + read > 8388608L) throw new IOException("网页群控返回的数据过大");
                        captured.Write(chunk, 0, read);
                    }
                    return J.Map(J.Read(Encoding.UTF8.GetString(captured.ToArray())));
                }
            } catch (WebException ex) {
                token.ThrowIfCancellationRequested();
                var failure = ex.Response as HttpWebResponse;
                if (failure != null) using (failure) {
                        // A 401 clears the token, so PortalConnected turns false and later
                        // requests go out without Authorization.
                        if (failure.StatusCode == HttpStatusCode.Unauthorized) lock (portalGate) { portalToken = ""; }
                        if (path == "login") {
                            if (failure.StatusCode == HttpStatusCode.Unauthorized || failure.StatusCode == HttpStatusCode.Forbidden) portalLoginRejected = true;
                        }
                        using (var failureBody = failure.GetResponseStream())
                        using (var reader = new StreamReader(failureBody, Encoding.UTF8)) {
                            var text = reader.ReadToEnd();
                            // A readable error field is thrown as an IOException. An
                            // ArgumentException while reading the body is swallowed and falls
                            // through to the generic failure below.
                            try { throw new IOException(J.S(J.Map(J.Read(text)), "error", "网页群控请求失败")); } catch (ArgumentException) { }
                        }
                    }
                throw new IOException("网页群控连接失败，请检查网络", ex);
            } finally { registration.Dispose(); }
        }

        /// <summary>
        /// Refuses to send unless the portal is connected.
        /// </summary>
        internal Dictionary<string, object> ReleaseMailRequest(Dictionary<string, object> body, CancellationToken token) {
            if (!PortalConnected) throw new IOException("等待连接网页群控确认发送记录");
            return PortalRequest("release-mail", body, token);
        }

        private static Dictionary<string, object> PortalDeviceData(Worker worker) {
            var data = J.Clone(worker.Data);
            // Linux workers are flagged with custom_native_relay = 1 in the returned data.
            if (OsCompatibility.IsLinux(worker)) data["custom_native_relay"] = 1;
            return data;
        }
    }
}
