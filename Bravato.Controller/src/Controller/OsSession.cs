/*
 * Wraps calls to one Linux OS-client worker's web API over one of three transports: a LAN
 * controller session, a cloud portal, or direct HTTP to the worker with a password recovered
 * through ProtectedData. The constructor picks the transport once, and Request is the single
 * funnel every call passes through, checking the path and then dispatching. Operations that change
 * state call Status first, so they stop if the remote is not an OS client whose pcid matches this
 * worker. Stream either polls status for log text or reads a live frame stream, depending on the
 * transport.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Bravato.Controller {
    public sealed class OsSession {
        /// <summary>
        /// Only one transport's fields get set per instance. Request tests lanWorker, then
        /// cloudWorker, then falls back to address and password.
        /// </summary>
        private readonly Settings cloudSettings, lanSettings;
        private readonly Worker cloudWorker, lanWorker;
        private readonly Uri address;
        private readonly string identity, password;
        /// <summary>
        /// Shared by every direct HTTP request of this session, so cookies set by one response are
        /// sent with later requests.
        /// </summary>
        private readonly CookieContainer cookies = new CookieContainer();
        public OsSession(Settings settings, Worker worker) {
            if (!OsCompatibility.IsLinux(worker)) throw new ArgumentException("仅支持 OS 客户端");
            identity = worker.Id;
            // The order decides the transport: LAN if the controller session supports the worker,
            // else cloud if the route is "cloud", else direct HTTP.
            if (ControllerSession.Supported(worker)) { lanSettings = settings; lanWorker = worker.Copy(); return; }
            if (worker.Route == "cloud") { cloudSettings = settings; cloudWorker = worker.Copy(); return; }
            var connection = OsWeb.Connection(settings, worker);
            // Direct HTTP needs a stored protected password; without one the constructor throws
            // before resolving the address.
            if (J.S(connection, "password_dpapi", "") == "") throw new System.IO.IOException("请先升级 Linux 客户端至 1.7.10，已连接群控后无需另填网页密码");
            // Uses port 9999 when the connection record has no port.
            address = OsWeb.Address(worker, J.I(connection, "port", 9999));
            byte[] protectedPassword = Convert.FromBase64String(J.S(connection, "password_dpapi", ""));
            // Unprotect with CurrentUser scope and no entropy succeeds only for the Windows user
            // account that protected the bytes; otherwise it throws and no session is built.
            password = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedPassword, null, DataProtectionScope.CurrentUser));
        }
        /// <summary>
        /// Fetches status without logs and checks the nested "status" map: os must be true and pcid
        /// must equal the worker id. Otherwise it throws OsIdentityException. It returns the whole
        /// response, not the nested map.
        /// </summary>
        public Dictionary<string, object> Status(CancellationToken token) {
            var response = Get("api/status?logs=0", token);
            var status = J.Map(J.Get(response, "status"));
            if (!J.B(status, "os", false) || J.S(status, "pcid", "") != identity) throw new OsIdentityException();
            return response;
        }
        public Dictionary<string, object> Details() { return Status(CancellationToken.None); }
        /// <summary>
        /// With the reboot argument the body has three keys. Request's action check accepts that
        /// only for deactivate with a bool reboot.
        /// </summary>
        public void ReturnToHive(CancellationToken token, bool reboot = true) {
            Status(token);
            // The reply body is read, up to 4096 bytes, and discarded.
            Request("api/action", new Dictionary<string, object> { {"action", "deactivate" }, { "confirm", true }, { "reboot", reboot } }, token, response => ReadBody(response, 4096));
        }
        public void TakeOverHive(CancellationToken token) {
            Status(token);
            Request("api/action", new Dictionary<string, object> { { "action", "activate" }, { "confirm", true } }, token, response => ReadBody(response, 4096));
        }
        public Dictionary<string, object> UninstallClient(CancellationToken token) {
            // Uninstall is sent only after HiveHandoffState.Returned accepts a freshly fetched
            // status.
            if (!HiveHandoffState.Returned(Status(token))) throw new System.IO.IOException("尚未确认已交还 HiveOS，未发送卸载请求");
            var result = Request("api/system-tools", new Dictionary<string, object> { { "action", "uninstall" }, { "confirm", true } }, token, response => ReadBody(response, 4096));
            return J.Map(J.Read(result));
        }
        public Dictionary<string, object> SystemOperation(CancellationToken token) {
            Status(token); return J.Map(J.Get(Get("api/system-tools", token), "operation"));
        }
        /// <summary>
        /// Performs no identity check and caps the reply at 4 MiB (4,194,304 bytes). The cap
        /// applies only on the direct HTTP path, because the LAN and cloud transports never call
        /// the read delegate.
        /// </summary>
        public Dictionary<string, object> Get(string path, CancellationToken token) {
            return J.Map(J.Read(Text(path, token, 4096 * 1024)));
        }
        public string Text(string path, CancellationToken token, int maxBytes = 8192 * 1024) {
            return Request(path, null, token, response => ReadBody(response, maxBytes));
        }
        public Dictionary<string, object> Post(string path, Dictionary<string, object> body, CancellationToken token) {
            var status = Status(token);
            // The custom-debug endpoint requires status.custom_protocol to equal 1.
            if (path == "api/custom-debug" && J.I(J.Map(J.Get(status, "status")), "custom_protocol", 0) != 1)
                throw new System.IO.IOException("请先升级到支持飞行表接口的 OS 客户端（1.6.28 或更新版本）");
            return J.Map(J.Read(Request(path, body, token, response => ReadBody(response, 4096 * 1024))));
        }
        public void Stream(string kind, Action<string, byte[]> receive, CancellationToken token) {
            if (kind != "miner" && kind != "agent") throw new ArgumentException("日志类型无效");
            // LAN and cloud transports have no live stream, so logs are polled and diffed. For
            // example, with previous "ab" and value "abcd", "cd" is sent. With value "xy", "reset"
            // is sent and then "xy". The first non-empty value always triggers a reset, because
            // previous starts empty.
            if (cloudWorker != null || lanWorker != null) {
                var previous = "";
                while (true) {
                    token.ThrowIfCancellationRequested();
                    var response = Get("api/status?logs=1", token);
                    var value = J.S(response, kind == "miner" ? "miner_log" : "log", "");
                    if (value != previous) {
                        var appended = previous != "" && value.StartsWith(previous, StringComparison.Ordinal);
                        if (!appended) receive("reset", new byte[0]);
                        receive("data", Encoding.UTF8.GetBytes(appended ? value.Substring(previous.Length) : value));
                        previous = value;
                    }
                    // WaitOne returns true only when the token is cancelled, which turns the wait
                    // into an exception. Otherwise the loop repeats every 2.5 s and exits only by
                    // throwing.
                    if (token.WaitHandle.WaitOne(2500)) token.ThrowIfCancellationRequested();
                }
            }
            Status(token);
            // The live endpoint sends newline-delimited JSON frames. Frames whose type is not
            // reset or data are skipped, and data is base64, with empty data passed on as an empty
            // array.
            Request("api/logs/live?kind=" + kind, null, token, response => {
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    var line = new StringBuilder();
                    while (true) {
                        token.ThrowIfCancellationRequested();
                        int c = reader.Read();
                        if (c < 0) throw new IOException("日志连接已结束");
                        if (c == '\n') {
                            var frame = J.Map(J.Read(line.ToString())); line.Clear();
                            var type = J.S(frame, "type", "");
                            if (type != "reset" && type != "data") continue;
                            receive(type, J.S(frame, "data", "") == "" ? new byte[0] : Convert.FromBase64String(J.S(frame, "data", "")));
                        } else if (c != '\r') { line.Append((char)c); if (line.Length > 131072) break; }
                    }
                    throw new IOException("日志数据帧过大");
                }
            });
        }
        private string Request(string path, Dictionary<string, object> body, CancellationToken token, Func<HttpWebResponse, string> read) {
            // The allowlist is matched on the path before any query string.
            string route = path.Split('?')[0];
            bool arbitraryOperation = path == "api/action" && body != null
                && (body.Count == 2 || (body.Count == 3 && J.S(body, "action", "") == "deactivate" && J.Get(body, "reboot") is bool))
                && new[] { "activate", "deactivate" }.Contains(J.S(body, "action", "")) && J.Get(body, "confirm") is bool && J.B(body, "confirm", false);
            // Both flags demand confirm to be a bool true. The action body may have exactly action
            // and confirm, or reboot as a third key only for deactivate.
            bool systemOperation = path == "api/system-tools" && (body == null || (body.Count == 2 && J.S(body, "action", "") == "uninstall" && J.Get(body, "confirm") is bool && J.B(body, "confirm", false)));
            // The check passes when either flag holds or the route is listed. A path containing
            // '#' or a backslash is rejected in every case.
            if (!arbitraryOperation && !systemOperation && !new[] { "api/status", "api/custom-debug", "api/logs", "api/logs/live", "api/updates", "api/history", "api/cache", "api/watchdog", "api/settings", "api/update-mining", "api/mining", "api/catalog", "api/overclock", "api/system-tools", "api/action", "api/password", "api/terminal", "api/terminal/poll" }.Contains(route) || path.Contains("#") || path.Contains("\\"))
                throw new ArgumentException("OS 接口路径无效");
            token.ThrowIfCancellationRequested();
            if (lanWorker != null) {
                var response = ControllerSession.Call(lanSettings, lanWorker, path, body, token);
                // Transport replies carrying a "text" key return that string. Other replies are
                // reserialized to JSON so callers parse them the same way as HTTP bodies.
                return response.ContainsKey("text") ? J.S(response, "text", "") : J.Write(response);
            }
            if (cloudWorker != null) {
                var response = PortalTransport.Call(cloudSettings, cloudWorker, path, body, token);
                return response.ContainsKey("text") ? J.S(response, "text", "") : J.Write(response);
            }
            var request = (HttpWebRequest)WebRequest.Create(new Uri(address, path));
            request.Method = body == null ? "GET" : "POST";
            // No proxy and no redirect following, so a redirect cannot carry the Authorization
            // header elsewhere.
            request.Proxy = null; request.AllowAutoRedirect = false;
            // 12 s to get a response and 15 s per stream read or write.
            request.Timeout = 12000; request.ReadWriteTimeout = 15000; request.CookieContainer = cookies;
            request.Headers["Authorization"] = "DALNEZO " + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
            // Cancellation aborts the request. The registration is disposed in finally whatever
            // the outcome.
            var registration = token.Register(() => request.Abort());
            try {
                if (body != null) {
                    byte[] raw = Encoding.UTF8.GetBytes(J.Write(body));
                    // The encoded body is limited to 98304 bytes, checked before the request
                    // stream is opened.
                    if (raw.Length > 98304) throw new ArgumentException("请求超过 OS 接口限制");
                    request.ContentType = "application/json; charset=utf-8";
                    request.Headers["X-DALNEZO-Request"] = "1";
                    // Origin is scheme, host and port of the worker address.
                    request.Headers["Origin"] = address.GetLeftPart(UriPartial.Authority);
                    request.ContentLength = raw.Length;
                    using (var stream = request.GetRequestStream()) stream.Write(raw, 0, raw.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    // Any status other than 200 that reaches here becomes an OsApiException.
                    if (response.StatusCode != HttpStatusCode.OK) throw new OsApiException((int)response.StatusCode, "OS 网页返回 HTTP " + (int)response.StatusCode);
                    return read(response);
                }
            } catch (WebException error) {
                // An abort caused by cancellation surfaces as WebException; this turns it back
                // into OperationCanceledException.
                token.ThrowIfCancellationRequested();
                if (error.Response is HttpWebResponse response) using (response) {
                    int code = (int)response.StatusCode;
                    if (code == (int)HttpStatusCode.Unauthorized) throw new OsApiException(code, "矿机管理连接已失效，请更新客户端并刷新");
                    if (code == 429) throw new OsApiException(code, "请求过多，请稍后重新连接");
                    var message = ReadBody(response, 4096).Trim();
                    // The error body is trimmed and cut to 500 chars.
                    throw new OsApiException(code, "矿机返回 " + code + "：" + (message.Length > 500 ? message.Substring(0, 500) : message));
                }
                // With no HTTP response, a POST gets a different message, since the worker may
                // already have applied it.
                throw new IOException(body == null
                    ? "无法读取矿机网页，请检查局域网 / VPN 连接"
                    : "未确认矿机是否收到请求，请先核对矿机状态再重试", error);
            } finally { registration.Dispose(); }
        }
        /// <summary>
        /// Reads 8 KiB chunks and throws as soon as the total would pass the limit. With limit
        /// 4096, a first chunk of 5000 bytes throws before anything is buffered.
        /// </summary>
        private static string ReadBody(HttpWebResponse response, int limit) {
            using (Stream stream = response.GetResponseStream()) using (var buffer = new MemoryStream()) {
                var chunk = new byte[8192]; int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) {
                    if (buffer.Length + count > limit) throw new IOException("矿机响应过大");
                    buffer.Write(chunk, 0, count);
                }
                return Encoding.UTF8.GetString(buffer.ToArray());
            }
        }
    }
}
