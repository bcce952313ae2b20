/*
 * Connects this client to a web portal over JSON POST requests and runs commands the portal sends.
 * `ClientPortal` builds each request, attaches the bearer token and an optional gzip body, and
 * caps the response size. It also keeps the login token DPAPI-encrypted in settings and switches
 * settings between portal mode and a direct LAN controller. `ClientPortalAgent` runs a background
 * loop that repeatedly posts this device's snapshot and finished command results to "sync", then
 * runs the returned commands on at most four concurrent tasks. It records each outcome in a
 * per-account journal file until the portal acknowledges it. Call `Start` once after construction;
 * `Dispose` cancels the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Linq;

namespace Bravato.Client {
    internal static class ClientPortal {
        /// <summary>
        /// Base address used when the portal_url setting is absent; any trailing slash is trimmed
        /// before "/api/agent/" is appended.
        /// </summary>
        internal const string Origin = "https://portal.example";
        /// <summary>
        /// Returns the parsed response map on success. An HTTP error status becomes an IOException
        /// carrying the response's "error" text, a network failure becomes a generic IOException,
        /// and a cancelled token surfaces as OperationCanceledException instead.
        /// </summary>
        internal static Dictionary<string, object> Call(Settings settings, string endpoint, string token, object body, CancellationToken cancel, bool gzip = false) {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(J.S(settings.Snapshot(), "portal_url", Origin).TrimEnd('/') + "/api/agent/" + endpoint);
            // Sync requests carry a version header and get a 35 s timeout, 10 s longer than other
            // endpoints.
            if (endpoint == "sync") rq.Headers["X-Bravato-Sync"] = "2";
            rq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            rq.Method = "POST";
            rq.ContentType = "application/json";
            rq.Timeout = endpoint == "sync" ? 35000 : 25000;
            rq.ReadWriteTimeout = rq.Timeout;
            // A redirect is not followed, so the token and body are sent only to the configured
            // host.
            rq.AllowAutoRedirect = false;
            if (token != "") rq.Headers["Authorization"] = "Bearer " + token;
            byte[] data = Encoding.UTF8.GetBytes(J.Write(body));
            bool compressed;
            // The body may come back replaced; the gzip header is set only when compression
            // actually happened, so the portal decodes it correctly.
            data = Dalnezo.PortalSyncPolicy.Compress(data, gzip, out compressed);
            if (compressed) rq.Headers["Content-Encoding"] = "gzip";
            rq.ContentLength = data.Length;
            // Registering Abort lets cancellation interrupt a blocking stream or response call;
            // the catch then rethrows it as cancellation. The finally block zeroes the serialized
            // body, which holds the password during login.
            using (cancel.Register(rq.Abort))
            try {
                using (Stream st = rq.GetRequestStream()) st.Write(data, 0, data.Length);
                using (WebResponse rs = rq.GetResponse()) return Read(rs);
            } catch (WebException ex) {
                cancel.ThrowIfCancellationRequested();
                if (ex.Response != null) using (WebResponse rs = ex.Response) throw new IOException(J.S(Read(rs), "error", "网页群控暂时无法连接"));
                throw new IOException("网页群控离线，正在自动重连");
            } finally { Array.Clear(data, 0, data.Length); }
        }
        /// <summary>
        /// Copies the body in 8 KB chunks and checks the 4 MiB cap before each write: with
        /// 4,190,000 bytes buffered, a full 8,192-byte chunk gives 4,198,192 &gt; 4,194,304, so it
        /// throws.
        /// </summary>
        private static Dictionary<string, object> Read(WebResponse response) {
            using (Stream st = response.GetResponseStream()) using (MemoryStream mem = new MemoryStream()) {
                byte[] b = new byte[8192]; int n;
                while ((n = st.Read(b, 0, b.Length)) > 0) {
                    if (mem.Length + n > 4 * 1024 * 1024) throw new IOException("网页群控返回数据过大");
                    mem.Write(b, 0, n);
                }
                return J.Map(J.Read(Encoding.UTF8.GetString(mem.ToArray())));
            }
        }
        /// <summary>
        /// Returns "" when no token is stored. A token that DPAPI cannot decrypt for the current
        /// Windows user is reported as an expired login.
        /// </summary>
        internal static string Token(Settings settings) {
            string protectedToken = J.S(settings.Snapshot(), "portal_token", "");
            if (protectedToken == "") return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser)); }
            catch (CryptographicException) { throw new IOException("网页群控登录已失效，请重新登录"); }
        }
        /// <summary>
        /// Posts the trimmed account, password and this client's id with no token. Identity and
        /// token format are both checked before any setting is written. The token must be exactly
        /// 64 hex characters, such as 32 bytes hex-encoded.
        /// </summary>
        internal static int Login(Settings settings, string account, string password, CancellationToken cancel) {
            var before = settings.Snapshot();
            string source = J.S(before, "client_id", "");
            var answer = Call(settings, "login", "", new Dictionary<string, object>{{"account",account.Trim()}, {"password",password}, {"kind","windows"}, {"source",source}}, cancel);
            string token = J.S(answer,"token","");
            int number = PortalLoginDialog.ValidateIdentity(answer);
            if (token.Length != 64 || !token.All(Uri.IsHexDigit)) throw new IOException("网页群控返回的登录凭据无效");
            string encoded = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
            try {
                // Store the enabled portal and its verified DPAPI credential in a
                // single commit.  A timeout during the second write could otherwise
                // leave a fresh token on disk while the controller still believed local
                // mode was active until restart or another settings save.
                settings.Update(d => {
                    // The account number chosen here also names the agent's result journal file.
                    d["portal_enabled"] = true; d["portal_token"] = encoded; d["portal_login_name"] = account.Trim();
                    d["portal_account_id"] = number;
                    // Switching from a direct LAN controller must not leave that
                    // controller's dormant HTTP node authorized to execute an old
                    // raw queue after the operator intentionally chooses the portal.
                    d["qk_user"] = ""; d["DefaultSvrIp"] = ""; d["auto_detect_server"] = false;
                });
            } catch {
                // Never leave a just-created remote token orphaned if the local commit
                // failed (disk full, profile permission loss, etc.).
                try { Call(settings, "logout", token, new Dictionary<string,object>(), cancel); } catch { }
                // The logout attempt's own errors are swallowed so that the original commit
                // failure is what the caller sees.
                throw;
            }
            return number;
        }
        /// <summary>
        /// Turns portal mode off and stores the parsed controller. An empty address leaves the host
        /// blank and enables auto-detection.
        /// </summary>
        internal static void Lan(Settings settings, string address) {
            string host; int port; ParseController(address, out host, out port);
            settings.Update(d => { d["portal_enabled"] = false; d["qk_user"] = ""; d["DefaultSvrIp"] = host; d["controller_port"] = port; d["auto_detect_server"] = host == ""; });
        }
        internal static void ParseController(string value, out string host, out int port) {
            string[] a = (value ?? "").Trim().Split(':'); host=a[0]; port=9169;
            if (host=="" && a.Length==1) return;
            System.Net.IPAddress ip; if (a.Length>2 || !System.Net.IPAddress.TryParse(host,out ip) || ip.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork || (a.Length==2 && (!int.TryParse(a[1],out port) || port<1 || port>65535))) throw new ArgumentException("请填写局域网 IPv4 地址，例如 192.168.1.66 或 192.168.1.66:9169");
            byte[] o=ip.GetAddressBytes(); if (!(o[0]==10 || (o[0]==172 && o[1]>=16 && o[1]<=31) || (o[0]==192 && o[1]==168))) throw new ArgumentException("请填写局域网 IP；直连网页群控请选择账号登录");
            // The stored host is the parsed address's own text form, not the raw input.
            host=ip.ToString();
        }
    }
    internal sealed class ClientPortalAgent : IDisposable {
        /// <summary>
        /// `gate` guards both the log lines and `results`, the journal keyed by command id.
        /// </summary>
        private readonly object gate = new object(); private readonly Queue<string> logs = new Queue<string>(); private readonly Dictionary<string, Dictionary<string, object>> results = new Dictionary<string, Dictionary<string, object>>();
        private readonly CancellationTokenSource source = new CancellationTokenSource(); private readonly Settings settings; private readonly ClientPortalBridge bridge;
        private readonly Action<string> connection; private readonly Action<string,int> log;
        /// <summary>
        /// `slots` limits command execution to four at once. `loop` is the task created by `Start`,
        /// and `journal` is set only once `Run` has read the account id.
        /// </summary>
        private readonly SemaphoreSlim slots = new SemaphoreSlim(4); private System.Threading.Tasks.Task loop; private string journal;
        internal ClientPortalAgent(Settings s, Engine engine, Action<string> state, Action<string,int> report) {
            // The bridge gets callbacks for network status (invalidating HiveNvidia first when
            // refresh is requested), for command submission and for the log text. Submission
            // resolves to the error reported through the engine callback, else the task's fault,
            // else null.
            settings = s; connection = state; log = report; bridge = new ClientPortalBridge(s, new Catalog(s), refresh => { if (refresh) HiveNvidia.Invalidate(); return Network.Status(s, engine); }, command => { Exception failure = null; return engine.Submit(command, e => failure = e).ContinueWith(t => failure ?? (t.IsFaulted ? t.Exception.GetBaseException() : null)); }, delegate { lock(gate) return string.Join("\n", logs.ToArray()); });
        }
        /// <summary>
        /// Keeps only the newest 100 lines, each prefixed with a local timestamp.
        /// </summary>
        internal void AddLog(string text) { lock (gate) { logs.Enqueue(DateTime.Now.ToString("MM-dd HH:mm:ss ") + text); while (logs.Count > 100) logs.Dequeue(); } }
        internal void Start() { loop = System.Threading.Tasks.Task.Run(delegate { Run(source.Token); }); }
        /// <summary>
        /// Every caller holds `gate`, so the journal is written from a consistent view of
        /// `results`.
        /// </summary>
        private void Save() { J.Atomic(journal, J.Write(results.Values.ToArray()), true); }
        /// <summary>
        /// Replaces the command's "running" entry with its final state and persists it immediately.
        /// </summary>
        private void Result(string id, string state, string message, Dictionary<string, object> value) { lock (gate) { results[id] = new Dictionary<string, object>{{"id",id},{"state",state},{"message",message},{"result",value}}; Save(); } }
        private void Run(CancellationToken cancel) {
            // Without a usable token the loop reports the reason and ends without retrying.
            string token; try { token=ClientPortal.Token(settings); if(token=="") throw new IOException("请登录网页群控账号"); }
            catch (Exception ex) { connection(ex.Message); log(ex.Message, 1); return; }
            // One journal per account id keeps results from different logins apart.
            var identity=settings.Snapshot(); journal=Path.Combine(settings.Root,"portal-results-"+J.I(identity,"portal_account_id",0)+".json");
            // Controller commands are an enqueue/ack protocol. Persist already submitted
            // results so a browser refresh, proxy timeout or client restart cannot force
            // the operator to experience the same destructive action a second time.
            // A restart cannot prove a running command finished; expose the uncertainty
            // instead of replaying it.
            if (File.Exists(journal)) try { foreach(var r in J.List(J.Read(File.ReadAllText(journal))).Select(J.Map)){ if(J.S(r,"state","")=="running"){ r["state"]="unconfirmed"; r["message"]="客户端已重启，请核对设备状态；未重复执行"; } results[J.S(r,"id","")]=r; } } catch { connection("操作记录读取失败，请检查客户端目录"); return; }
            // `stoppedSeconds` counts consecutive failed rounds and is reset on success; the
            // warning is logged only when it reaches 5. `noted` makes the online message appear
            // once per recovery.
            int stoppedSeconds = 0; bool noted=false;
            var timing=new Dalnezo.PortalSyncPolicy(J.Write);
            while (!cancel.IsCancellationRequested) {
                try {
                    // Clones are sent so that command tasks can update `results` while the request
                    // is serialized.
                    object[] finished; lock(gate) finished=results.Values.Select(J.Clone).Cast<object>().ToArray();
                    var snapshot=settings.Snapshot(); var observed=DateTime.UtcNow;
                    // Any non-running result is news for the portal, so the policy is forced to
                    // send this round.
                    bool queueChanged = finished.Select(J.Map).Any(x => J.S(x,"state","") != "running");
                    if (queueChanged) timing.Force();
                    // Only this client is reported, and its snapshot is built only when the policy
                    // says it is due.
                    object[] ds = new object[0]; if(timing.Due(observed)) ds = timing.Prepare(new [] { new Dictionary<string,object>{{"id",J.S(snapshot,"client_id","")},{"name",Engine.WorkerName(snapshot)},{"age_seconds",0},{"data",bridge.Snapshot(false)}} }, observed);
                    var request=new Dictionary<string,object>{{"devices",ds},{"results",finished}};
                    // Long-wait is requested only when there is nothing to send.
                    if(timing.DeltaSupported && ds.Length==0 && finished.Length==0) request["wait_seconds"]=timing.WaitSeconds(observed);
                    var answer=ClientPortal.Call(settings, "sync", token, request, cancel, timing.Supported); timing.Accept(answer, observed);
                    // New commands force the next round to report a fresh snapshot.
                    if(J.List(J.Get(answer,"commands")).Length>0) timing.Force(); stoppedSeconds=0;
                    connection("网页群控在线 · "+J.S(snapshot,"portal_login_name","")); if(!noted){noted=true; log("网页群控已在线", 2);}
                    // An acknowledged entry is dropped only if it is no longer running, so an ack
                    // never hides a command still in progress.
                    lock(gate){ foreach(var ack in J.List(J.Get(answer,"ack")).Select(Convert.ToString)) { Dictionary<string,object> done; if(results.TryGetValue(ack,out done) && J.S(done,"state","")!="running") results.Remove(ack); } Save(); }
                    foreach(var command in J.List(J.Get(answer,"commands")).Select(J.Map)) {
                        // Commands for another device, or without an id, are ignored.
                        if(J.S(command,"device","")!=J.S(snapshot,"client_id","") || J.S(command,"id","")=="") continue;
                        var req=J.Clone(command); string id=J.S(req,"id","");
                        // An unconfirmed command retained in the ACK set has already been
                        // executed. A replacement worker must not re-apply it.
                        lock(gate){ if(results.ContainsKey(id)) continue; results[id]=new Dictionary<string,object>{{"id",id},{"state","running"},{"message","正在执行"},{"result",new Dictionary<string,object>()}}; Save(); }
                        // Not awaited: the loop keeps syncing while each command waits for one of
                        // the four slots.
                        System.Threading.Tasks.Task.Run(async delegate {
                            bool acquired=false;
                            // The bridge can flag its own result as unconfirmed; otherwise it
                            // counts as success, with "操作成功" as the default message.
                            try { await slots.WaitAsync(cancel); acquired=true; var answerValue=await bridge.Execute(req,cancel); Result(id,J.B(answerValue,"unconfirmed",false)?"unconfirmed":"success",J.S(answerValue,"message","操作成功"),answerValue); }
                            catch(Exception ex){ Result(id, ex is OperationCanceledException ? "unconfirmed" : "failed", ex is OperationCanceledException ? "连接已切换，请核对设备执行结果" : RuntimeMessages.Explain(ex.Message), new Dictionary<string,object>()); }
                            finally{ if(acquired) slots.Release(); }
                        });
                    }
                } catch(OperationCanceledException) { break; }
                catch (Exception) { timing.Failed(); noted=false; connection("网页群控离线，正在重连"); if(++stoppedSeconds==5) log("网页群控暂时离线，正在自动重连，请检查网络", 1); }
                // Both successful and failed rounds pause for the policy's retry interval; a
                // cancelled wait ends the loop.
                if (cancel.WaitHandle.WaitOne(timing.RetryMilliseconds)) return;
            }
        }
        /// <summary>
        /// Waits at most 3 s for the loop and ignores its fault. Commands still running are not
        /// awaited; their cancellation records them as unconfirmed.
        /// </summary>
        public void Dispose() { source.Cancel(); try { if(loop!=null) loop.Wait(3000); } catch(AggregateException) { } }
    }
}
